/*
 * Answers a book-detail request by choosing one lookup mode from the request parameters and then
 * building three JSON segments (common, personal and management), which are joined into the
 * response. UpdateResponse stores the parsed parameters in instance fields and builds a base
 * CacheKey. Each segment method derives its own key from that base with For. When Global.UseCache
 * is on and that key is present, the method returns the cached JSON; otherwise it runs the
 * matching query against one shared data context and caches the result. The three query methods
 * apply the same five filters to different sources and read the fields set by UpdateResponse, so
 * UpdateResponse must run first.
 */
using VellevanX.Core.DBContext;
using ServerYB.Model;
using System.Linq;
using System.Collections.Specialized;
using System.Web;

namespace ServerYB.Handlers
{
    public class BookDetailHandler : HandlerBase<string>, IHttpHandler
    {
        private string _bookPath;
        private string _storePath;
        /// <summary>
        /// Both are overwritten by TryParse in UpdateResponse: _bookID becomes 0 and _storeID
        /// becomes Guid.Empty when the parameter is absent or unparsable.
        /// </summary>
        private int _bookID = 0;
        private System.Guid _storeID = System.Guid.Empty;
        private bool _includeSections = false;

        /// <summary>
        /// None means no parameter matched, and every query method then returns null.
        /// </summary>
        public enum MatchTo { None, BookID, BookPath, StoreID, StorePath, User }

        protected override void UpdateResponse(HttpContext context)
        {
            MatchTo matchTo = MatchTo.None;
            string
                common, personal, management;
            CacheKey basicKey = null;

            // The query lambdas read these fields when the queries execute, so they must hold this
            // request's values before any segment is built.
            _bookPath = parameter["bookPath"];
            _storePath = parameter["storePath"];
            _includeSections = parameter.IsTrue("includeSections");
            // Modes are tried in priority order. A numeric bookID wins over everything: bookID=7
            // together with storePath=x matches only book 7. A bookPath counts only when storePath
            // is also present; otherwise storePath alone selects a whole store.
            if (int.TryParse(parameter["bookID"], out _bookID))
            {
                matchTo = MatchTo.BookID;
                basicKey = new CacheKey(CacheBasis.Book, parameter.Spawn("bookID"));
            }
            else if (_bookPath != null && _storePath != null)
            {
                matchTo = MatchTo.BookPath;
                basicKey = new CacheKey(CacheBasis.Book, parameter.Spawn("bookPath", "storePath"));
            }
            else if (System.Guid.TryParse(parameter["storeID"], out _storeID))
            {
                matchTo = MatchTo.StoreID;
                basicKey = new CacheKey(CacheBasis.Store, parameter.Spawn("storeID"));
            }
            else if (_storePath != null)
            {
                matchTo = MatchTo.StorePath;
                basicKey = new CacheKey(CacheBasis.Store, parameter.Spawn("storePath"));
            }
            else if (userID != null)
            {
                // The user-basis key already carries userID, which is why the personal and
                // management keys do not add it again in this mode.
                matchTo = MatchTo.User;
                basicKey = new CacheKey(CacheBasis.User, new NameValueCollection { { "userID", userID } });
            }

            // One context serves all three segments and is disposed before the strings are joined.
            using (VellevanXDataContext db = VellevanXDataContext.GetInstance())
            {
                common = CommonJSON(basicKey, matchTo, context.Server, db);
                personal = PersonalJSON(basicKey, matchTo, db);
                management = ManagementJSON(basicKey, matchTo, db);
            }

            response.joinJson(common, personal, management);
        }

        private string CommonJSON(CacheKey basicKey, MatchTo matchTo, HttpServerUtility server, VellevanXDataContext db)
        {
            string js = null;
            // The common key holds no userID outside User mode, so its cached JSON is shared by
            // every caller asking for the same book or store.
            CacheKey key = basicKey.For(CacheSegment.Common);
            if (!Global.UseCache || !Global.Cache.Contains(key, out js))
            {
                System.Collections.Generic.List<BookCommon> books =
                    CommonQuery(matchTo, db).ToBookList(server, key);

                // With includeSections, each book gets its parsed section list; otherwise
                // CheckBookOptions is applied to the whole list instead.
                if (_includeSections)
                {
                    foreach (BookCommon b in books)
                    {
                        AddSections(b, db);
                    }
                }
                else CheckBookOptions(books);

                js = Newtonsoft.Json.JsonConvert.SerializeObject(books);
                if (Global.UseCache) Global.Cache.Add(key, js);
            }
            else response.cacheHits++;

            return js;
        }

        private void AddSections(BookCommon b, VellevanXDataContext db)
        {
            // The book id is used as the project primary key. A book with no project row, or whose
            // XML fails to load, keeps its sections unchanged.
            UserProject project = db.UserProjects.FirstOrDefault(p => p.pk == b.id);
            if (project != null)
            {
                VellevanX.Core.Schemas.UserProject.Project xml = LoadBookXML(project.pk);
                if (xml != null)
                    b.sections = Section.ParseList(xml.sections);
            }
        }

        private string PersonalJSON(CacheKey basicKey, MatchTo matchTo, VellevanXDataContext db)
        {
            string js = null;
            CacheKey key = basicKey.For(CacheSegment.Personal);
            // Personal data differs per caller, so userID joins the key unless the User basis
            // already holds it.
            if (matchTo != MatchTo.User) key.Parameters.Add("userID", userID);
            if (!Global.UseCache || !Global.Cache.Contains(key, out js))
            {
                js = PersonalQuery(matchTo, db).ToJSON(key);
                if (Global.UseCache) Global.Cache.Add(key, js);
            }
            else response.cacheHits++;

            return js;
        }

        private string ManagementJSON(CacheKey basicKey, MatchTo matchTo, VellevanXDataContext db)
        {
            string js = null;

            CacheKey key = basicKey.For(CacheSegment.Management);
            if (matchTo != MatchTo.User) key.Parameters.Add("userID", userID);
            if (!Global.UseCache || !Global.Cache.Contains(key, out js))
            {
                // This is true when the caller owns any store at all, not only the store being
                // viewed.
                bool isStoreManager = db.StoreDetails.Any(x => x.ownerID == userID);
                js = ManagementQuery(matchTo, db).ToJSON(key, isStoreManager);
                if (Global.UseCache) Global.Cache.Add(key, js);
            }
            else response.cacheHits++;

            return js;
        }

        private System.Linq.IQueryable<BookDetail> CommonQuery(MatchTo matchTo, VellevanXDataContext db)
        {
            switch (matchTo)
            {
                case MatchTo.BookID: return db.BookDetails.Where(b => b.projectPK == _bookID);
                // Paths match case-insensitively by comparing the lowercased input to the stored
                // lowercase columns.
                case MatchTo.BookPath: return db.BookDetails.Where(b => b.bookPathLowerCase == _bookPath.ToLower() && b.storePathLowerCase == _storePath.ToLower());
                case MatchTo.StoreID: return db.BookDetails.Where(b => b.storeID == _storeID);
                case MatchTo.StorePath: return db.BookDetails.Where(b => b.storePathLowerCase == _storePath.ToLower());
                case MatchTo.User: return db.BookDetails.Where(b => b.bookOwnerID == userID);
                default: return null;
            }
        }

        private System.Linq.IQueryable<PersonalBookDetailsResult> PersonalQuery(MatchTo matchTo, VellevanXDataContext db)
        {
            // Rows come from a per-user source and are then narrowed by the same mode filters as
            // CommonQuery.
            System.Linq.IQueryable<PersonalBookDetailsResult> q = db.PersonalBookDetails(userID);
            switch (matchTo)
            {
                case MatchTo.BookID: return q.Where(b => b.projectPK == _bookID);
                case MatchTo.BookPath: return q.Where(b => b.bookPathLowerCase == _bookPath.ToLower() && b.storePathLowerCase == _storePath.ToLower());
                case MatchTo.StoreID: return q.Where(b => b.storeID == _storeID);
                case MatchTo.StorePath: return q.Where(b => b.storePathLowerCase == _storePath.ToLower());
                case MatchTo.User: return q.Where(b => b.bookOwnerID == userID);
                default: return null;
            }
        }

        private System.Linq.IQueryable<ManageBookDetail> ManagementQuery(MatchTo matchTo, VellevanXDataContext db)
        {
            // The management segment sees only rows whose store or book the caller owns.
            System.Linq.IQueryable<ManageBookDetail> q =
                db.ManageBookDetails.Where(b => b.storeOwnerID == userID || b.bookOwnerID == userID);
            switch (matchTo)
            {
                case MatchTo.BookID: return q.Where(b => b.projectPK == _bookID);
                case MatchTo.BookPath: return q.Where(b => b.bookPathLowerCase == _bookPath.ToLower() && b.storePathLowerCase == _storePath.ToLower());
                case MatchTo.StoreID: return q.Where(b => b.storeID == _storeID);
                case MatchTo.StorePath: return q.Where(b => b.storePathLowerCase == _storePath.ToLower());
                // User mode starts again from the full table and keeps only books the caller owns,
                // which leaves out books that merely sit in a store the caller owns.
                case MatchTo.User: return db.ManageBookDetails.Where(b => b.bookOwnerID == userID);
                default: return null;
            }
        }
    }
}
