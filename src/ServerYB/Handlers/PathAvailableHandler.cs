/*
 * Checks whether a lower-cased path is free. With a parsable storeID and pk, it checks book paths
 * within that store, ignores the book with that key, and rejects "create" and "settings".
 * Otherwise it checks store paths among undeleted stores and rejects "store".
 */
using System;
using System.Linq;
using System.Collections.Generic;

using VellevanX.Core.DBContext;
using System.Web;

namespace ServerYB.Handlers
{
    public class PathAvailableHandler : HandlerBase<Boolean>
    {
        protected override void UpdateResponse(HttpContext context)
        {
            Guid storeID = Guid.Empty;
            int projectKey = 0;
            // Lower-casing here matches the pathLowerCase columns queried below.
            string path = parameter["path"].ToLower();

            response.data = false;

            if (Guid.TryParse(parameter["storeID"], out storeID) && int.TryParse(parameter["pk"], out projectKey))
            {
                List<string> reserved = new List<string>() { "create", "settings" };

                using (VellevanXDataContext db = VellevanXDataContext.GetInstance())
                {
                    // Excluding projectKey lets a book keep its own current path; for example, pk
                    // 5 re-saving its path "spring" still counts as available.
                    response.data = !reserved.Contains(path) && !db.UserProjectStores.Any(m => m.storeID.Equals(storeID) && m.projectPK != projectKey && m.pathLowerCase == path);
				}
            }
            else
            {
				List<string> reserved = new List<string>() { "store" };

                using (VellevanXDataContext db = VellevanXDataContext.GetInstance())
                {
                    response.data = !reserved.Contains(path) && !db.UserStores.Any(m => m.pathLowerCase == path && !m.isDeleted);
                }
            }
        }
    }
}
