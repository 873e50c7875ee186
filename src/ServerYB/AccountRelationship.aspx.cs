/*
 * Records an account's relationship to a school when the request names one, then returns all of
 * that account's relationships as result XML. IsValidPostFormat fills the fields from the request
 * and checks the token, and Page_Load then writes, reads and replies. Every path, including early
 * returns and exceptions, ends in the finally block, which writes resultXML as text/xml.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using VellevanX.Core;
using VellevanX.Core.DataAccessServices;
using SystemEventLog = VellevanX.Core.Logger.Logger.SystemEventLog;

public partial class AccountRelationship : System.Web.UI.Page
{
    protected void Page_Load(object sender, EventArgs e)
    {
        // Preset to FAILURE so that a validation exception thrown before the token check still
        // sends a failure reply.
        resultXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.FAILURE);

        try
        {
            if (!IsValidPostFormat())
                return;

            DALAccount acct = new DALAccount();
            // -1 is the field's start value and stays when no schoolID parameter came, so the
            // request then only reads the list.
            if (this.schoolID != -1)
            {
                if (!acct.SetAccountRelationship(accountTokenUnEncrypted.token.accountID, schoolID, relationship))
                {
                	this.resultXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.FAILURE);
                    return;
                }
            }

            string relationshipList = acct.GetAccountRelationships(accountTokenUnEncrypted.token.accountID);

            this.resultXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.SUCCESS, relationshipList);
        }
        catch (Exception exc)
        {
            try
            {
                SystemEventLog.WriteException("Vellevan Server, Version 0.1.0", exc);
                this.resultXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.FAILURE);
            }
            catch { }
        }
        finally
        {
            // Runs after every return inside the try block as well. Response.End stops any further
            // page processing.
            this.Response.Clear();
            this.Response.ContentType = "text/xml";
            this.Response.Write(resultXML);
            this.Response.End();
        }
    }

    private bool IsValidPostFormat()
    {
        try
        {
            this._installationID = new Guid(Request.Params["installationID"]);

            if (TokenHelper.CheckToken(Request.Params["token"], this._installationID,
                out this.accountTokenUnEncrypted, out this.resultXML) != ReturnCodes.SUCCESS)
                return false;

            // relationship is read only together with schoolID. "12" gives schoolID 12, while
            // "abc" makes int.Parse throw and validation fail.
            if (Request.Params["schoolID"] != null)
            {
                this.schoolID = int.Parse(Request.Params["schoolID"]);
                this.relationship = Request.Params["relationship"];
            }

            return true;
        }
        catch (Exception e)
        {
            try
            {
                SystemEventLog.WriteException("Vellevan Server, Version 0.1.0", Request.Url.PathAndQuery, e);
            }
            catch { }

            return false;
        }
    }

    #region Private data members
    private Guid _installationID = Guid.Empty;
    private AccountToken accountTokenUnEncrypted = null;
    private int schoolID = -1;
    private string relationship = string.Empty;

    #endregion

    private string resultXML = String.Empty;
}
