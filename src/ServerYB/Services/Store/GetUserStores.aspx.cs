/*
 * Returns the signed-in user's stores as an XML element for the YearbookPage envelope, which has
 * already checked the token before calling GetResult.
 */
using System.Linq;
using System.Linq.Expressions;
using System.Xml.Linq;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;

using VellevanX.Core.DBContext;
using VellevanX.Core.Utility;
using VellevanX.Core.Security;
using VellevanX.Core.DataAccessServices;

namespace ServerYB.Services.Store { 
    public partial class GetUserStores : YearbookPage {
        protected HtmlForm form1;

        protected override XElement GetResult() {
            // The XElement constructor enumerates the query, so it runs against the database
            // before the using block disposes the context. Deleted stores are left out.
            using (VellevanXDataContext db = VellevanXDataContext.GetInstance()) {
                // get the stores from the user, sorted by name
                return new XElement("stores",
                    from s in db.UserStores
                        where s.userID == accountToken.accountID && s.isDeleted == false
                        orderby s.name
                        select s.ToXDoc(Server, accountToken));
            }
        }
    }
}
