/*
 * Returns the changes to a user project since the client's last update, as result XML. Page_Load
 * reads the LogInvalidCalls setting first, because IsValidPostFormat consults it when logging. It
 * then validates the request, asks ProjectUpdater for changes since lastUpdateReceived, and
 * serializes the change list plus any missing assets and published images. Monitoring counts calls
 * and successes and records response time in raw performance-counter ticks. The finally block
 * always writes resultXML, so every return inside the try still produces a reply.
 */
using System;
using System.Data;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Xml;
using System.Xml.Serialization;
using VellevanX.Core;
using VellevanX.Core.DataAccessServices;
using SystemEventLog = VellevanX.Core.Logger.Logger.SystemEventLog;
using VellevanX.Core.Schemas.UserProject;
using VellevanX.Core.UpdateProject;
using VellevanX.Core.Utility;
using System.Text;
using System.IO;
using System.Runtime.InteropServices; //for QueryPerformanceCounter
using System.Data.SqlClient;

public partial class UserProjectChanges : System.Web.UI.Page
{
    #region Web Form Designer generated code
    protected void Page_Load(object sender, EventArgs e)
    {
        Int64 timerStart = 0;
        Int64 timerEnd = 0;
        
        Response.ContentType = "text/xml";
        string sContent = " ";
        try
        {
            QueryPerformanceCounter(ref timerStart);
            MonitoringClass monitoring = new MonitoringClass();
            monitoring.ProjectChangesCall();

            try
            {
                // A missing or non-boolean setting makes bool.Parse throw, which turns logging of
                // invalid calls off.
                this._logInvalidCalls = bool.Parse(VellevanX.Core.Utility.Pilot.Access["LogInvalidCalls"]);
            }
            catch (Exception ex)
            {
                this._logInvalidCalls = false;
            }
            
            // On failure, resultXML was filled either by the token check or by the catch in
            // IsValidPostFormat.
            if (!this.IsValidPostFormat())
            {
                // The warning is written only when the setting is on; the reply is sent either
                // way.
                if (this._logInvalidCalls)
                {
                    try
                    {
                        SystemEventLog.WriteMessage("Vellevan Server, Version 0.1.0",
                            "UserProjectChanges.Page_Load: invalid post format: <" + Request.RawUrl + ">",
                            System.Diagnostics.EventLogEntryType.Warning);
                    }
                    catch { }
                }

                return;
            }

            ReturnCodes rc = ReturnCodes.FAILURE;
            String versionID = string.Empty;
            // ProcessChangesRequest returns an empty string on failure, so a failing rc is replied
            // with no content.
            sContent = ProcessChangesRequest(ref _projectID, ref versionID, out rc);

            if (rc == ReturnCodes.SUCCESS)
                monitoring.ProjectChangesSuccessCall();
            // Time is recorded whether or not rc is SUCCESS; only the success counter depends on
            // it.
            QueryPerformanceCounter(ref timerEnd);
            monitoring.ProjectChangesResponseTime(timerEnd - timerStart);
            resultXML = ReturnCodesHelper.BuildResultXML(rc, sContent);

        }
        catch (Exception ex)
        {
            try
            {
                // FAILURE is built before logging, so a throwing logger still leaves a failure
                // reply.
                resultXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.FAILURE);
                SystemEventLog.WriteException("Vellevan Server, Version 0.1.0", Request.Url.PathAndQuery, ex);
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

    /// <summary>
    /// Queries with the _projectID field and the token's account and installation ID. On success it
    /// returns the concatenated XML fragments; on failure it returns an empty string, with
    /// returnCode left as the updater set it.
    /// </summary>
    private string ProcessChangesRequest(ref long userProjectPK, ref String versionID, out ReturnCodes returnCode)
    {
        ProjectUpdater updater = new ProjectUpdater();
        Project updatedProject = null;
        returnCode = ReturnCodes.FAILURE;
        versionID = string.Empty;
        changeList returnedChanges = null;
        publishedImages returnedImages = null;
        missingAssetsList missingAssets = null;

        updater.GetUserProjectChanges(
            _projectID,
            this.accountTokenUnEncrypted.token.accountID,
            this.accountTokenUnEncrypted.token.installationID,
            this._lastUpdateReceived,
            out updatedProject,
            out returnedChanges,
            out missingAssets,
            out returnedImages,
            out returnCode);

        if (returnCode != ReturnCodes.SUCCESS)
        {	
        	// CPS_CALL_COMPLETION_ERROR_2 goes back to the client without a log entry, while every
        	// other failure is logged as a warning.
        	if(returnCode != ReturnCodes.CPS_CALL_COMPLETION_ERROR_2)
            SystemEventLog.WriteMessage("Vellevan Server, Version 0.1.0",
                                        "Error while updating UserProject. Error code: " + returnCode.ToString(),
                                        System.Diagnostics.EventLogEntryType.Warning);
            return string.Empty;
        }

        StringBuilder sb = new StringBuilder();
        // The change list is always serialized. The two optional parts follow only when they hold
        // at least one element, so the order is changes, then missing assets, then images.
        sb.Append(this.GetStringFromXML<changeList>(returnedChanges));
        if ((missingAssets != null) && (missingAssets.missingAssets != null) && (missingAssets.missingAssets.Length > 0))
            sb.Append(this.GetStringFromXML<missingAssetsList>(missingAssets));
        if ((returnedImages != null) && (returnedImages.imageData != null) && (returnedImages.imageData.Length > 0))
            sb.Append(this.GetStringFromXML<publishedImages>(returnedImages));

        return sb.ToString();
    }

    /// <summary>
    /// Serializes obj to UTF-8 text with no XML declaration. The empty prefix-to-namespace mapping
    /// keeps the serializer from adding xsi and xsd declarations, so the fragment can be embedded
    /// in the result XML.
    /// </summary>
    private string GetStringFromXML<T>(T obj)
    {
        // Serialize user project to a new stream because there's no indication that things are written according to UTF8 code page
        XmlSerializer serializer = new XmlSerializer(typeof(T));
        MemoryStream memoryStream = new MemoryStream();
        XmlWriterSettings xws = new XmlWriterSettings();
        xws.OmitXmlDeclaration = true;
        xws.Encoding = Encoding.UTF8;
        XmlWriter writer = XmlWriter.Create(memoryStream, xws);
        XmlSerializerNamespaces xsNameSpace = new XmlSerializerNamespaces();
        xsNameSpace.Add("", "");
        serializer.Serialize(writer, obj, xsNameSpace);
        writer.Close();
        memoryStream.Close();
        // Now convert it back to string
        byte[] serializedResult = memoryStream.GetBuffer();

        // Skips the byte-order mark or anything else before the first '<'; a three-byte mark gives
        // startIndex 3.
        int startIndex = Array.IndexOf<byte>(serializedResult, (byte)'<');
        if (startIndex < 0)
            startIndex = 0;

        // Cuts at the first zero byte of GetBuffer's padded array, so '<' at 3 and the first zero
        // at 500 give 497 bytes. When no zero exists, -1 - 3 = -4 falls back to the remaining
        // array length.
        int dataLength = Array.IndexOf<byte>(serializedResult, 0) - startIndex;
        if (dataLength <= startIndex)
            dataLength = serializedResult.Length - startIndex;

        return UTF8Encoding.UTF8.GetString(serializedResult, startIndex, dataLength);
    }

    #endregion


    private bool IsValidPostFormat()
    {
        try
        {
            // installationID and projectID are required: a missing or malformed value throws, and
            // the catch replies FAILURE.
            this._installationID = new Guid(Request.Params["installationID"]);
            this._projectID = long.Parse(Request.Params["projectID"]);

            try
            {
                // lastUpdateReceived is optional; an absent or non-numeric value becomes 0.
                this._lastUpdateReceived = long.Parse(Request.Params["lastUpdateReceived"]);
            }
            catch (Exception formatexc)
            {
                this._lastUpdateReceived = 0;
            }

            if (TokenHelper.CheckToken(Request.Params["token"], this._installationID, out this.accountTokenUnEncrypted, out this.resultXML) != ReturnCodes.SUCCESS)
                return false;

            return true;
        }
        catch (Exception e)
        {
            // The flag was set by Page_Load before validation ran.
            if (this._logInvalidCalls)
            {
                try
                {
                    SystemEventLog.WriteException("Vellevan Server, Version 0.1.0", Request.Url.PathAndQuery, e);
                }
                catch { }
            }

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
    private long _lastUpdateReceived = 0;
    private bool _logInvalidCalls = false;

    #endregion
}
