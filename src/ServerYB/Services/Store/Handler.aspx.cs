/*
 * Dispatches on the posted handler field. Only UploadImage is handled; it writes that handler's
 * JSON and ends the response. Any other or missing value writes nothing explicit.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Net.Mail;
using VellevanX.Core.Logger;
using VellevanX.Core.Helpers;
using VellevanX.Core.DBContext;
using VellevanX.Core.Utility;
using ServerYB.Handlers;

namespace ServerYB.Services.Store
{
    public partial class Handler : System.Web.UI.Page
    {
    
        protected string json { get; set; }
        
        protected void Page_Load(object sender, EventArgs e)
        {
            
            switch (Request.Form["handler"])
            {
                case "UploadImage":
                    {
                        UploadImageHandler objUpload = new UploadImageHandler();
                        // Each backslash in the handler's output is doubled, so a path a\b is
                        // written as a\\b.
                        json = objUpload.GetJSON(this.Context).Replace(@"\", @"\\");
                        Response.Clear();
                        Response.ContentType = "application/json";
                        Response.Write(json);
                        Response.End();
                        break;
                    }
            }
        }
    }
}
