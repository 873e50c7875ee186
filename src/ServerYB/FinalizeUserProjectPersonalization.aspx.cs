/*
 * Completes personalization of a user project for the token's account and replies with the result
 * code and the order type the data layer reports. The installation ID comes from configuration,
 * not from the request, and the token may arrive as "token" or "tokenData". IsValidPostFormat sets
 * the fields and, on failure, the reply. Page_Load does the work, and its finally block always
 * writes resultXML.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Xml.Serialization;
using VellevanX.Core;
using VellevanX.Core.DataAccessServices;
using SystemEventLog = VellevanX.Core.Logger.Logger.SystemEventLog;
using VellevanX.Core.Schemas.UserProject;
using VellevanX.Core.UpdateProject;
using VellevanX.Core.Utility;
using System.Security.Cryptography;

public partial class FinalizeUserProjectPersonalization : System.Web.UI.Page
{
    protected void Page_Load(object sender, EventArgs e)
    {
        
        Response.ContentType = "text/xml";

        try
        {

            // On failure, resultXML already holds either the token check's output or the FAILURE
            // result built in IsValidPostFormat's catch.
            if (!this.IsValidPostFormat())
            {
                try
                {
                    SystemEventLog.WriteMessage("Vellevan Server, Version 0.1.0",
                        "FinalizeUserProjectPersonalization.Page_Load: invalid post format: <" + Request.RawUrl + ">",
                        System.Diagnostics.EventLogEntryType.Warning);
                }
                catch { }

                return;
            }

            DALUserProject userProject = new DALUserProject();

            int orderType;
            bool res = userProject.FinalizePersonalizedPages(_projectID, accountTokenUnEncrypted.token.accountID, out orderType);

            // orderType is sent on failure too, carrying whatever value the out parameter was
            // given.
            resultXML = ReturnCodesHelper.BuildResultXML(res ? ReturnCodes.SUCCESS : ReturnCodes.FAILURE, string.Format("<orderType>{0}</orderType>", orderType));
        }
        catch (Exception ex)
        {
        	// This only logs and does not reset resultXML, so the reply carries whatever resultXML
        	// held before the exception, possibly the empty initial string.
        	SystemEventLog.WriteMessage("Vellevan Server, Version 0.1.0", string.Format("FinalizeUserProjectPersonalization.Page_Load: Failed with exception: <{0}>", ex.Message), System.Diagnostics.EventLogEntryType.Error);
        }
        finally
        {
            Response.Clear();
            Response.ContentType = "text/xml";
            Response.Write(resultXML);
            Response.End();
        }
    }


    private bool IsValidPostFormat()
    {
        try
        {
        	_installationID = new Guid(VellevanX.Core.Utility.Pilot.Access["vellevanInstallationID"]);
            // A missing or non-numeric projectID throws here and lands in the catch, which gives a
            // FAILURE reply.
            _projectID = long.Parse(Request.Params["projectID"]);

            // ?? falls back to tokenData only when the token parameter is absent (null), not when
            // it is empty.
            if (TokenHelper.CheckToken(Request.Params["token"] ?? Request["tokenData"], this._installationID, out this.accountTokenUnEncrypted, out this.resultXML) != ReturnCodes.SUCCESS)
                return false;

            return true;
        }
        catch (Exception ex)
        {
        	try
            {
            	SystemEventLog.WriteMessage("Vellevan Server, Version 0.1.0", string.Format("FinalizeUserProjectPersonalization.Page_Load: Failed IsValidPostFormat with exception: <{0}>", ex.Message),
                                         System.Diagnostics.EventLogEntryType.Warning);
            }
            catch { }
        	
            resultXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.FAILURE);
            return false;
        }
    }

    #region Web Form Designer generated code
    /// <summary>
    /// InitializeComponent runs before base.OnInit, so anything it wires is in place before the
    /// Init event is raised.
    /// </summary>
    override protected void OnInit(EventArgs e)
    {
        //
        // CODEGEN: This call is required by the ASP.NET Web Form Designer.
        //
        InitializeComponent();
        base.OnInit(e);
    }
    
    /// <summary>
    ///		Required method for Designer support - do not modify
    ///		the contents of this method with the code editor.
    /// </summary>
    private void InitializeComponent()
    {

    }
    #endregion


    #region Private data members
    private Guid _installationID = Guid.Empty;
    private AccountToken accountTokenUnEncrypted = null;
    private long _projectID = -1;
    #endregion

    private string resultXML = String.Empty;
}
