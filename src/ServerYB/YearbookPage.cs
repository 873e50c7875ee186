/*
 * Base class for XML service pages. On the first load it reads an optional token from the query
 * string, asks the subclass for its result through GetResult, and wraps that result in a
 * ServiceResult envelope with a numeric return code. A missing token or a thrown exception
 * produces an error envelope instead of the subclass's content.
 */
using System;
using System.Xml.Linq;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;

using VellevanX;
using VellevanX.Core;
using VellevanX.Core.Helpers;
using VellevanX.Core.Objects;
using VellevanX.Core.Utility;
using VellevanX.Core.Logger;
using VellevanX.Core.Security;
using VellevanX.Core.DataAccessServices;


namespace ServerYB {
    public abstract class YearbookPage : System.Web.UI.Page {
        protected System.Guid installationID
        {
            get
            {
                // The ID is parsed from configuration on first use and then kept. An empty Guid
                // counts as not yet loaded.
                if (_installationID.Equals(System.Guid.Empty))
                {
                    _installationID = new System.Guid(Pilot.Access["vellevanInstallationID"]);
                }
                return _installationID;
            }
        }

        protected ReturnCodes defaultError = (ReturnCodes)(-1);
        /// <summary>
        /// When this is false, GetResult runs even without a token, and accountToken is then null.
        /// </summary>
        protected bool requireToken = true;
        protected AccountTokenToken accountToken = null;

        private System.Guid _installationID = System.Guid.Empty;
        private S3Helper _s3 = null;

        protected abstract XElement GetResult();
        protected virtual void Page_Load(object sender, EventArgs e) {
            if(!IsPostBack) {
                XDocument doc;
                var token = Request.QueryString["token"];
                if (!string.IsNullOrEmpty(token)) {
                    // If the decrypted result is null, accountToken stays null and is treated like
                    // a missing token.
                    var t = Account.GetDecryptedToken(token);
                    accountToken = t == null ? null : t.token;
                }
                if (requireToken && accountToken == null) {
                    doc = makeResponse(ReturnCodes.InvalidToken);
                }
                else {
                    try { 
                        doc = makeResponse(ReturnCodes.Success,
                            GetResult());
                    }
                    catch (Exception ex) {
                        Logger.SystemEventLog.WriteException("Yearbook Server, Version 0.1.0", ex);
                        // The exception is logged, but the caller sees only a generic message with
                        // defaultError's code.
                        doc = makeResponse(defaultError,
                            new XElement("error",
                                new XElement("message", "Server Error")));
                    }
                }
                Response.Clear();
                Response.ContentType = "text/xml";
                Response.Cache.SetLastModified(DateTime.Now); 
                
                // XDocument.ToString omits the XML declaration, so the declaration is written by
                // hand first.
                Response.Write("<?xml version=\"1.0\"?>");
                Response.Write(doc.ToString(SaveOptions.DisableFormatting));
                Response.End();
            }
        }
        /// <summary>
        /// Null content adds nothing, so an InvalidToken reply holds only the Result element.
        /// </summary>
        private XDocument makeResponse(ReturnCodes returnCode, XElement content = null) {
            return new XDocument(
                new XElement("ServiceResult",
                    new XElement("Result", (int)returnCode),
                    content));
        }
    }
}
