/*
 * Invalidates cache entries named by any mix of storeID, bookID and userID, and answers true if at
 * least one was invalidated. With caching off nothing happens and the answer is false.
 */
using System;

using VellevanX.Core;
using VellevanX.Core.DBContext;
using System.Web;

namespace ServerYB.Handlers
{
    public class UpdateCacheHandler : HandlerBase<Boolean>
    {
        protected override void UpdateResponse(HttpContext context)
        {
            Guid storeID;
            long bookID;
            string userID = parameter["userID"];

            response.data = false;

            if (Global.UseCache)
            {
                if (Guid.TryParse(parameter["storeID"], out storeID))
                {
                    Global.Cache.Invalidate(storeID, 0);
                    response.data = true;
                }

                if (long.TryParse(parameter["bookID"], out bookID))
                {
                    // Passes Guid.Empty for the store, mirroring the store call above, which
                    // passes book 0.
                    Global.Cache.Invalidate(Guid.Empty, bookID);
                    response.data = true;
                }

                // Any non-null userID, even an empty one, triggers an invalidation.
                if (userID != null)
                {
                    Global.Cache.Invalidate(userID);
                    response.data = true;
                }
            }
        }
    }
}
