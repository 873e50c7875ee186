/*
 * Soft-deletes a store owned by the calling user, found by its lower-cased path among stores that
 * are not already deleted. The store is flagged deleted and its book links are removed in one
 * SubmitChanges, and then its cache entry is dropped. The data is true only on that path;
 * otherwise a message names the path.
 */
using System;
using System.Linq;
using System.Data.Linq;

using VellevanX.Core;
using VellevanX.Core.DBContext;

namespace ServerYB.Handlers
{
    public class DeleteStoreHandler : HandlerBase<Boolean>
    {
        public DeleteStoreHandler()
        {
            tokenRequired = true;
        }

        protected override void UpdateResponse(System.Web.HttpContext context)
        {
            string path = parameter["storePath"];
            response.data = false;

            using (VellevanXDataContext db = VellevanXDataContext.GetInstance())
            {
                UserStore store = db.UserStores.FirstOrDefault(s => s.pathLowerCase == path.ToLower() && s.isDeleted == false && s.userID == userID);

                if (store != null)
                {
                    store.isDeleted = true;

                    // Set the path to something that will be available
                    store.path = store.id.ToString();

                    // Every UserProjectStore linked through StoreBooks is deleted outright, not
                    // just flagged.
                    db.UserProjectStores.DeleteAllOnSubmit(store.StoreBooks);

                    db.SubmitChanges(ConflictMode.FailOnFirstConflict);

                    if (Global.UseCache)
                    {
                        // Book key 0 is passed with the store id, as in the other handlers that
                        // drop a whole store.
                        Global.Cache.Invalidate(store.id, 0);
                    }

                    response.data = true;
                }
                else
                {
                    response.message = "No store was found for your account at '" + path + "'";
                }
            }
        }
    }
}
