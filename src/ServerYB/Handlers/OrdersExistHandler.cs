/*
 * Answers whether any BookDetails row for the given book has orders or pre-orders. A missing or
 * non-numeric bookID answers false without a query.
 */
using System;
using System.Linq;

using VellevanX.Core;
using VellevanX.Core.DBContext;

namespace ServerYB.Handlers
{
    public class OrdersExistHandler : HandlerBase<Boolean>
    {
        protected override void UpdateResponse(System.Web.HttpContext context)
        {
            long bookID;
            response.data = false;

            if (long.TryParse(parameter["bookID"], out bookID))
            {
                using (VellevanXDataContext db = VellevanXDataContext.GetInstance())
                {
                    // Comparing to true treats null flags as false.
                    response.data = db.BookDetails.Any(b => b.projectPK == bookID && (b.hasOrders == true || b.hasPreOrders == true));
                }
            }
        }
    }
}
