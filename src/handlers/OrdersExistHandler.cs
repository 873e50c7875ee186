using System;

using VellevanX.Core;
using VellevanX.Core.DBContext;

namespace ServerYB.Handlers
{
    public class OrdersExistHandler : HandlerBase<Boolean>
    {
        protected override void UpdateResponse(System.Web.HttpContext context)
        {
            throw new NotImplementedException();
        }
    }
}
