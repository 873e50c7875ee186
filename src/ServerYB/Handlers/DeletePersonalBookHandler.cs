/*
 * Unpublishes one of the caller's books through the UnPublishUserProject stored procedure for the
 * inherited userID. The answer is true only when the procedure returns a result code of 0.
 */
using System;

using VellevanX.Core;
using VellevanX.Core.DBContext;

namespace ServerYB.Handlers
{
    public class DeletePersonalBookHandler : HandlerBase<Boolean>
    {
        public DeletePersonalBookHandler()
        {
            tokenRequired = true;
        }

        protected override void UpdateResponse(System.Web.HttpContext context)
        {
            string bookID = parameter["bookID"];

            // An empty bookID skips the database call and answers false.
            response.data = false;

            if (!string.IsNullOrEmpty(bookID))
            {
                using (VellevanXDataContext db = VellevanXDataContext.GetInstance())
                {
                    // The procedure's output replaces this starting 0. If the procedure writes
                    // null, the answer is false.
                    int? resultCode = 0;

                    // Stored procedure identifies all dependent stores and unpublishes
                    db.UnPublishUserProject(userID, bookID, ref resultCode);

                    if (Global.UseCache)
                    {
                        // The user's cache entry is invalidated whatever result code came back.
                        Global.Cache.Invalidate(userID);
                    }

                    response.data = resultCode.HasValue && resultCode.Value == 0;
                }
            }
        }
    }
}
