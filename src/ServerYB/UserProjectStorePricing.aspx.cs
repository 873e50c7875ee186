/*
 * Returns the store pricing of a user project for the token's account as result XML.
 * IsValidPostFormat reads installationID and projectID and checks the token. Page_Load fetches the
 * pricing object, serializes it with XMLValidator.ToXML and replies SUCCESS, with empty content
 * when no pricing exists. Monitoring counts calls and successes and records response time in raw
 * performance-counter ticks. On an exception it replies FAILURE and saves sContent to a uniquely
 * named file before logging, and the finally block always writes resultXML.
 */
using System;
using System.IO;
using System.Web;
using System.Web.Security;
using System.Web.SessionState;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Xml.Serialization;
using System.Runtime.InteropServices; //for QueryPerformanceCounter

using VellevanX.Core;
using VellevanX.Core.DataAccessServices;
using SystemEventLog = VellevanX.Core.Logger.Logger.SystemEventLog;
using VellevanX.Core.Schemas.UserProject;

public partial class UserProjectStorePricing : System.Web.UI.Page
{
    #region Web Form Designer generated code
    protected void Page_Load(object sender, EventArgs e)
    {
        Int64 timerStart = 0;
        Int64 timerEnd = 0;

        Response.ContentType = "text/xml";
        // sContent is read only by the catch block, which writes it to the saved file.
        string sContent = string.Empty;

        try
        {
            QueryPerformanceCounter(ref timerStart);
            MonitoringClass monitoring = new MonitoringClass();
            monitoring.ProjectStorePricingCall();

            // On failure, resultXML holds the token check's output or the FAILURE set in
            // IsValidPostFormat's catch.
            if (!this.IsValidPostFormat())
            {
                try
                {
                    SystemEventLog.WriteMessage("Vellevan Server, Version 0.1.0",
                        "UserProjectStorePricing.Page_Load: invalid post format: <" + Request.RawUrl + ">",
                        System.Diagnostics.EventLogEntryType.Warning);
                }
                catch { }

                return;
            }
            DALUserProject userProject = new DALUserProject();
            VellevanX.Core.Schemas.UserProject.pricing pricingData = userProject.GetUserProjectStorePricing(_projectID, accountTokenUnEncrypted.token.accountID);

            string priceQuote = string.Empty;

            // A null pricing still counts as a success and yields a SUCCESS reply with empty
            // content.
            if (pricingData != null)
                priceQuote = XMLValidator.ToXML<VellevanX.Core.Schemas.UserProject.pricing>(pricingData);

            monitoring.ProjectStorePricingSuccessCall();
            QueryPerformanceCounter(ref timerEnd);
            monitoring.ProjectStorePricingResponseTime(timerEnd - timerStart);
            resultXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.SUCCESS, priceQuote);
        }
        catch (Exception ex)
        {
            try
            {
                // Built first, so the reply is a failure even if the file write or logging below
                // throws.
                resultXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.FAILURE);

                // The FailedProjects folder under the configured tempStoragePath is created on
                // first use.
                string pathString = System.IO.Path.Combine(VellevanX.Core.Utility.Pilot.Access["tempStoragePath"], "FailedProjects");
                if (!System.IO.Directory.Exists(pathString))
                {
                    System.IO.Directory.CreateDirectory(pathString);
                }
                // The "N" format gives 32 hex digits without hyphens, so each failure gets its own
                // file name.
                pathString = System.IO.Path.Combine(pathString, System.Guid.NewGuid().ToString("N"));
                System.IO.File.WriteAllText(pathString, sContent);

                // The log entry names both the request URL and the path of the saved file.
                SystemEventLog.WriteException("Vellevan Server, Version 0.1.0", "URL <" + Request.RawUrl + "> saved to File <" + pathString + ">", ex); 
            }
            catch { }
        }
        finally
        {
            Response.Clear();
            Response.ContentType = "text/xml";
            Response.Write(resultXML);
            Response.End();
        }
    }

    #endregion


    private bool IsValidPostFormat()
    {
        try
        {
            this._installationID = new Guid(Request.Params["installationID"]);
            // Both parameters are required: a missing or malformed value throws, and the catch
            // replies FAILURE.
            this._projectID = long.Parse(Request.Params["projectID"]);

            if (TokenHelper.CheckToken(Request.Params["token"], this._installationID, out this.accountTokenUnEncrypted, out this.resultXML) != ReturnCodes.SUCCESS)
                return false;

            return true;
        }
        catch (Exception e)
        {
            try
            {
                SystemEventLog.WriteException("Vellevan Server, Version 0.1.0", Request.Url.PathAndQuery, e);
            }
            catch { }

            // This overwrites any partial output of the token check, so an exception always yields
            // FAILURE.
            resultXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.FAILURE);
            return false;
        }
    }

    /// <summary>
    /// InitializeComponent runs before base.OnInit raises the Init event.
    /// </summary>
    override protected void OnInit(EventArgs e)
    {
        InitializeComponent();
        base.OnInit(e);
    }

    private void InitializeComponent()
    {
    }

    #region Private data members

    [DllImport("Kernel32.dll")]
    public static extern void QueryPerformanceCounter(ref Int64 ticks); 

    private Guid _installationID = Guid.Empty;
    private AccountToken accountTokenUnEncrypted = null;
    private long _projectID = -1;
    private string resultXML = String.Empty;

    #endregion
}
