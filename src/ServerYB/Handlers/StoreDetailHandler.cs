/*
 * Returns store details in one of two forms: three joined JSON segments with per-book data when
 * includeBooks is true, or a plain store list for a signed-in caller. The cache key is based on
 * includeBooks plus either the requested path or, when no path is given, the caller's userID. With
 * books, the common segment is built first. If it finds no book rows, it falls back to the store
 * records alone and marks the other two segments as empty arrays.
 */
using VellevanX.Core.DBContext;
using ServerYB.Model;
using System.Linq;
using System.Collections.Specialized;
using System.Web;

namespace ServerYB.Handlers
{
    public class StoreDetailHandler : HandlerBase<System.Collections.Generic.List<ServerYB.Model.Store>>, IHttpHandler
    {
        protected override void UpdateResponse(HttpContext context)
        {
            string path = parameter["path"];
            CacheKey basicKey = new CacheKey(CacheBasis.Store, parameter.Spawn("includeBooks"));
            CacheKey key;

            bool includeBooks = parameter.IsTrue("includeBooks");
            bool empty = false;

            // A missing path means the caller's own stores, so the key becomes unique per user
            // instead of per path.
            basicKey.Parameters.Add(path == null ?
                new NameValueCollection { { "userID", userID } } :
                parameter.Spawn("path")
            );

            using (VellevanXDataContext db = VellevanXDataContext.GetInstance())
            {
                if (includeBooks)
                {
                    string common = null, management, personal;

                    key = basicKey.For(CacheSegment.Common);

                    if (!Global.UseCache || !Global.Cache.Contains(key, out common))
                    {
                        // This needs to query BookDetails to get different info than what
                        // is provided by the StoreDetails query.
                        System.Collections.Generic.List<Store> stores = (
                            path == null ?
                            db.BookDetails.Where(b => b.storeOwnerID == userID) :
                            db.BookDetails.Where(b => b.storePathLowerCase == path.ToLower())
                        ).OrderBy(b => b.storeName)
                         .ThenBy(b => b.projectTitle)
                         .ToStoreList(context.Server, key);

                        // There are no book rows here, for example for a store with no books yet,
                        // so the store records themselves are serialized instead of an empty list.
                        if (stores.Count == 0)
                        {
                            // empty is set only when the common segment was rebuilt. After a cache
                            // hit it stays false, and the other segments go through their own
                            // cache checks.
                            empty = true;
                            common = (
                                path == null ?
                                db.StoreDetails.Where(s => s.ownerID == userID) :
                                db.StoreDetails.Where(s => s.pathLowerCase == path.ToLower())
                            ).OrderBy(s => s.name)
                             .ToJSON(context.Server, key);
                        }
                        else
                        {
                            CheckBookOptions(stores);
                            // Don't need any more data, so just convert to JSON
                            common = Newtonsoft.Json.JsonConvert.SerializeObject(stores);
                        }

                        if (Global.UseCache) Global.Cache.Add(key, common);
                    }
                    else response.cacheHits++;

                    key = basicKey.For(CacheSegment.Management);
                    // With a path, the base key lacks userID, and management data depends on the
                    // caller, so userID is added here.
                    if (path != null) key.Parameters.Add("userID", userID);
                    if (empty) management = "[]";
                    else if (!Global.UseCache || !Global.Cache.Contains(key, out management))
                    {
                        // Only books in stores the caller owns are included, optionally narrowed
                        // to the requested store.
                        System.Linq.IQueryable<ManageBookDetail> manage = db.ManageBookDetails.Where(
                            b => b.storeOwnerID == userID
                        );
                        if (path != null)
                            manage = manage.Where(b => b.storePathLowerCase == path.ToLower());

                        // This tells the serializer whether the caller owns at least one store.
                        bool isStoreManager = db.StoreDetails.Any(x => x.ownerID == userID);
                        management = manage.ToJSON(key, isStoreManager);
                        if (Global.UseCache) Global.Cache.Add(key, management);
                    }
                    else response.cacheHits++;

                    key = basicKey.For(CacheSegment.Personal);
                    if (path != null) key.Parameters.Add("userID", userID);
                    if (empty) personal = "[]";
                    else if (!Global.UseCache || !Global.Cache.Contains(key, out personal))
                    {
                        // Without a path, the rows cover the caller's own stores; with a path,
                        // they cover the named store, still as seen by this caller.
                        personal = (
                            path == null ?
                            db.PersonalBookDetails(userID).Where(b => b.storeOwnerID == userID) :
                            db.PersonalBookDetails(userID).Where(b => b.storePathLowerCase == path.ToLower())
                        ).ToJSON(key);
                        if (Global.UseCache) Global.Cache.Add(key, personal);
                    }
                    else response.cacheHits++;

                    response.joinJson(common, personal, management);
                }
                else if (userID != null)
                {
                    // personalized only, logged in

                    System.Linq.IQueryable<StoreDetail> q =
                        path == null ?
                            db.StoreDetails.Where(s => s.ownerID == userID) :
                            db.StoreDetails.Where(s => s.pathLowerCase == path.ToLower());

                    // This branch bypasses the cache and writes the list to response.data. With
                    // includeBooks off and no signed-in caller, nothing is written.
                    response.data = q.OrderBy(s => s.name)
                                     .ToStoreList(context.Server);
                }
            }
        }
    }
}
