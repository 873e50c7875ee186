/*
 * Creates or updates one of the caller's stores and the list of books shown in it, and answers the
 * store id. A parsable id must match a store owned by userID, or the request throws. Without one,
 * a new store gets a fresh Guid and the caller's userID. Both paths apply the same name, path,
 * postal code, contact and social settings, and both read books and bookPaths as two comma lists
 * matched by position. Each path commits once, and only updates invalidate the cache.
 */
using System;
using System.Linq;
using System.Data.Linq;

using VellevanX.Core;
using VellevanX.Core.DBContext;
using Model = ServerYB.Model;

namespace ServerYB.Handlers
{
    public class SaveStoreHandler : HandlerBase<Guid>
    {
        public SaveStoreHandler()
        {
            tokenRequired = true;
        }

        protected override void UpdateResponse(System.Web.HttpContext context)
        {
            Guid id;
            UserStore store = null;

            if (Guid.TryParse(parameter["id"], out id))
            {
                using (VellevanXDataContext db = VellevanXDataContext.GetInstance())
                {
                    store = db.UserStores.FirstOrDefault(m => m.id.Equals(id) && m.userID == userID);
                    
                    if (store != null)
                    {
                        id = UpdateStore(store, db);
                    }
                    else
                    {
                        throw new Exception("Store could not be found");
                    }
                }
            }
            else
            {
                // A missing or unparsable id creates a new store instead of failing.
                id = Guid.NewGuid();

                store = new UserStore()
                {
                    id = id,
                    creationTimestamp = DateTime.Now,
                    userID = userID
                };

                using (VellevanXDataContext db = VellevanXDataContext.GetInstance())
                {
                    CreateStore(store, db);
                }
            }

            response.data = id;
        }

        private void CreateStore(UserStore store, VellevanXDataContext db)
        {
            ApplyValues(store);

            db.UserStores.InsertOnSubmit(store);

            // Book links are queued after the store insert, and both go in the one SubmitChanges
            // below.
            Model.Pair<String[]> books = BookList();

            for (int i = 0; i < books.First.Length; i++)
            {
                // long.Parse throws on a non-numeric book id before SubmitChanges, so nothing from
                // this request is saved.
                CreateBook(store.id, long.Parse(books.First[i]), books.Second[i], db);
            }

            db.SubmitChanges(ConflictMode.FailOnFirstConflict);
        }

        private Guid UpdateStore(UserStore store, VellevanXDataContext db)
        {
            Model.Pair<String[]> books = BookList();

            // Queues deletion of links whose book key is not in the new list, compared as strings.
            // For example, books "12,15" removes a link for 14.
            db.UserProjectStores.DeleteAllOnSubmit(db.UserProjectStores.Where(m => m.storeID == store.id && !books.First.Contains(m.projectPK.ToString())));

            // The deletions queued above are not yet submitted, so a book that stays is found by
            // UpdateBook and keeps its row.
            for (int i = 0; i < books.First.Length; i++)
            {
                UpdateBook(store.id, long.Parse(books.First[i]), books.Second[i], db);
            }

            ApplyValues(store);

            db.SubmitChanges(ConflictMode.FailOnFirstConflict);

            if (Global.UseCache)
            {
                // Drops the whole store entry (book key 0) and the caller's user entry in one
                // chain.
                Global.Cache.Invalidate(store.id, 0).Invalidate(userID);
            }

            return store.id;
        }

        private void ApplyValues(UserStore s)
        {
            s.name = parameter["name"];
            s.path = parameter["path"];
            s.postalCode = parameter["postalCode"];
            s.modificationTimestamp = DateTime.Now;
            // socialDisabled becomes true only for the exact text "0". Any other value, or none,
            // makes it false.
            s.socialDisabled = parameter["socialDisabled"] == "0";
            s.contactInfo = parameter["contactInfo"];
        }

        /// <summary>
        /// Splits books and bookPaths on commas into parallel arrays; for example, "12,15" and
        /// "a,b" pair book 12 with path a. Empty input gives empty arrays, and unequal counts throw
        /// before any change is submitted.
        /// </summary>
        private Model.Pair<String[]> BookList()
        {
            Model.Pair<String[]> split = new Model.Pair<String[]>();
            string books = parameter["books"];
            string bookPaths = parameter["bookPaths"];

            split.First = string.IsNullOrEmpty(books) ? new string[0] : books.Split(',');
            split.Second = string.IsNullOrEmpty(bookPaths) ? new string[0] : bookPaths.Split(',');

            if (split.First.Length != split.Second.Length)
            {
                throw new Exception("Book-paths mismatch");
            }

            return split;
        }

        private void CreateBook(Guid storeID, long bookID, string path, VellevanXDataContext db)
        {
            db.UserProjectStores.InsertOnSubmit(new UserProjectStore()
            {
                storeID = storeID,
                projectPK = bookID,
                path = path,
                creationTimestamp = DateTime.Now,
            });
        }

        /// <summary>
        /// Looks for an existing link by store and book. A missing link is queued as new, and an
        /// existing one gets the new path.
        /// </summary>
        private void UpdateBook(Guid storeID, long bookID, string path, VellevanXDataContext db)
        {
            UserProjectStore book = db.UserProjectStores.FirstOrDefault(m => m.storeID.Equals(storeID) && m.projectPK == bookID);

            if (book == null)
            {
                CreateBook(storeID, bookID, path, db);
            }
            else
            {
                book.path = path;
            }
        }
    }
}
