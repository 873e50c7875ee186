/*
 * Removes one book from one of the caller's stores by deleting its UserProjectStore row, found by
 * lower-cased store path, owner userID and book key. On success the store/book cache entry is
 * invalidated and data is true. Otherwise the message names the book and path, and the code is
 * UnknownError.
 */
using System;
using System.Linq;

using VellevanX.Core;
using VellevanX.Core.DBContext;

namespace ServerYB.Handlers
{
    public class RemoveBookHandler : HandlerBase<Boolean>
    {
        public RemoveBookHandler()
        {
            tokenRequired = true;
        }

        protected override void UpdateResponse(System.Web.HttpContext context)
        {
            string storePath = parameter["storePath"];
            // Uses the inherited DataContext instead of a new instance, so it is not disposed
            // here.
            VellevanXDataContext db = DataContext;
            int bookID = 0;

            response.data = false;
			
			UserProjectStore book = null;
		    // A null storePath or non-numeric bookID leaves book null and falls to the not-found
		    // branch, where bookID shows as 0.
		    if (storePath != null && int.TryParse(parameter["bookID"], out bookID))
		    {
				book = db.UserProjectStores.FirstOrDefault(m => m.Store.pathLowerCase == storePath.ToLower() && m.Store.userID == userID && m.projectPK == bookID);
			}
			
			if (book != null)
			{
                db.UserProjectStores.DeleteOnSubmit(book);
				
				db.SubmitChanges();

                if (Global.UseCache)
                {
                    Global.Cache.Invalidate(book.storeID, book.projectPK);
                }

                response.data = true;
            }
            else
            {
                response.message = string.Format("Book {0} in {1} could not be found", bookID, storePath);
                response.returnCode = ReturnCodes.UnknownError;
            }
        }
    }
}
