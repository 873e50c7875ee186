/*
 * Applies a client's uploaded change request to a user project and replies with the resulting
 * changes. Page_Load validates the request, reads the posted changeRequestXML file, decodes it
 * from gzip or plain UTF-8, hashes the raw bytes with MD5 and hands both to ProcessUpdateRequest.
 * That method calls ProjectUpdater.UpdateUserProjectXML, passes a log to SaveLogs.SaveLogToS3 on
 * any failure, and on CPS_CALL_COMPLETION_ERROR_1 still collects the changes made so far.
 * GetStringFromXML turns each result object into a UTF-8 fragment, and the finally block always
 * writes resultXML.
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
using System.Security.Cryptography;
using System.Runtime.InteropServices; //for QueryPerformanceCounter
using System.Data.SqlClient;


public partial class UserProjectUpdate : System.Web.UI.Page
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
            monitoring.ProjectUpdateCall();

            // Validation must come first, because it fills the project ID, client XML version,
            // last update and token used below.
            if (!this.IsValidPostFormat())
            {
                try
                {
                    SystemEventLog.WriteMessage("Vellevan Server, Version 0.1.0",
                        "UserProjectUpdate.Page_Load: invalid post format: <" + Request.RawUrl + ">",
                        System.Diagnostics.EventLogEntryType.Warning);
                }
                catch { }

                return;
            }

            // A request with no file part gives null here, and the resulting exception lands in
            // the catch, which replies FAILURE.
            HttpPostedFile objFileSent = Request.Files["changeRequestXML"];
            byte[] bytes = new byte[objFileSent.ContentLength];
            objFileSent.InputStream.Read(bytes, 0,bytes.Length);

            System.Text.UTF8Encoding encoding = new System.Text.UTF8Encoding();
            
            String contentEncoding = Request.Headers["Content-Encoding"];
            // Only an exact "gzip" Content-Encoding triggers decompression; any other value, or
            // none, decodes the bytes as plain UTF-8.
            sContent = contentEncoding == "gzip" ? Core.Helpers.CompressHelper.GZipDecompressToString(bytes, Core.Helpers.CompressHelper.TextEncoding.UTF8) : encoding.GetString(bytes);

            MD5 md5Hasher = new MD5CryptoServiceProvider();
            // The hash covers the bytes as received, so for gzip uploads it is taken over the
            // compressed data.
            byte[] hashArray = md5Hasher.ComputeHash(bytes);
            StringBuilder sb = new StringBuilder(hashArray.Length);
            for (int i = 0; i < hashArray.Length; i++)
            {
                // X2 renders each byte as two uppercase hex digits, so 10 becomes "0A" and the
                // 16-byte MD5 gives a 32-character string.
                sb.Append(hashArray[i].ToString("X2"));
            }

            ReturnCodes rc = ReturnCodes.FAILURE;
            string versionID = string.Empty;

            String res = this.ProcessUpdateRequest(sContent, sb.ToString(), ref _projectID, out versionID, out rc);

            // A CPS_CALL_COMPLETION_ERROR_1 result is not counted as a success, even though
            // changes may be returned with it.
            if (rc == ReturnCodes.SUCCESS)
                monitoring.ProjectUpdateSuccessCall();
            QueryPerformanceCounter(ref timerEnd);
            monitoring.ProjectUpdateResponseTime(timerEnd - timerStart);
            resultXML = ReturnCodesHelper.BuildResultXML(rc, res);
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
    /// Updates the project named by the _projectID field, passing the token's account and
    /// installation, the client's last received update and its XML version. It returns the
    /// serialized changes on success or on ERROR_1 and an empty string otherwise; returnCode is the
    /// updater's code.
    /// </summary>
    private string ProcessUpdateRequest(string xmlContent, string fileHash, ref long userProjectPK, out string versionID, out ReturnCodes returnCode)
    {
        ProjectUpdater updater = new ProjectUpdater();
        Project updatedProject = null;
        returnCode = ReturnCodes.FAILURE;
        versionID = string.Empty;
        changeList returnedChanges = null;
        publishedImages returnedImages = null;
        missingAssetsList missingAssets = null;

        updater.UpdateUserProjectXML(
            xmlContent,
            _projectID,
            this.accountTokenUnEncrypted.token.accountID,
            this.accountTokenUnEncrypted.token.installationID,
            this._lastUpdateReceived,
            this._clientXMLVersion,
            out updatedProject,
            out returnedChanges,
            out missingAssets,
            out returnedImages,
            out returnCode);

        if (returnCode != ReturnCodes.SUCCESS)
        {
            // Every failed update, ERROR_1 and ERROR_2 included, is passed to SaveLogToS3. The log
            // holds a timestamp, then a line with the project, error, account, URL and query
            // string, then the updater's own sbLog.
            VellevanX.Core.Utility.SaveLogs logs = new VellevanX.Core.Utility.SaveLogs();
            StringBuilder sbLog = new StringBuilder();
            sbLog.Append(string.Format("{0:MM/dd/yy H:mm:ss zzz}", DateTime.Now));
            if (returnCode != ReturnCodes.SUCCESS)
                sbLog.Append(string.Format("Failed to update project {0} with error {1} for token {2}, URL: <{3}> <{4}>\r\n", _projectID, returnCode.ToString(), this.accountTokenUnEncrypted.token.accountID, Request.RawUrl, Request.QueryString.ToString()));
            else
                sbLog.Append(string.Format("Returning from update project {0} for token {2}, URL: <{3}> <{4}>\r\n", _projectID, returnCode.ToString(), this.accountTokenUnEncrypted.token.accountID, Request.RawUrl, Request.QueryString.ToString()));
            sbLog.Append(updater.sbLog.ToString());
            logs.SaveLogToS3(sbLog.ToString(), _projectID, this.accountTokenUnEncrypted.token.accountID, this.accountTokenUnEncrypted.token.installationID, Request.RawUrl, false);
        }

        // With ERROR_1, the changes so far are fetched and returned. extraReturnCode is not
        // checked, and returnCode stays ERROR_1 for the reply.
        if (returnCode == ReturnCodes.CPS_CALL_COMPLETION_ERROR_1)
        {
            // Get response with returned changes so far
            ReturnCodes extraReturnCode = ReturnCodes.FAILURE;
            updater.GetUserProjectChanges(
                _projectID,
                this.accountTokenUnEncrypted.token.accountID,
                this.accountTokenUnEncrypted.token.installationID,
                this._lastUpdateReceived,
                out updatedProject,
                out returnedChanges,
                out missingAssets,
                out returnedImages,
                out extraReturnCode);
        }
        else if (returnCode != ReturnCodes.SUCCESS)
        {
            // ERROR_2 returns without an event-log entry, while other failures add a warning
            // naming the project and account.
            if(returnCode != ReturnCodes.CPS_CALL_COMPLETION_ERROR_2)
                SystemEventLog.WriteMessage("Vellevan Server, Version 0.1.0",
                                            "Error while updating UserProject " + _projectID.ToString() + " for user " + this.accountTokenUnEncrypted.token.accountID.ToString() + ". Error code: " + returnCode.ToString(),
                                            System.Diagnostics.EventLogEntryType.Warning);
            return string.Empty;
        }

        StringBuilder sb = new StringBuilder();
        // The change list is always included; missing assets and then images follow only when
        // non-empty.
        sb.Append(this.GetStringFromXML<changeList>(returnedChanges));
        if ((missingAssets != null) && (missingAssets.missingAssets != null) && (missingAssets.missingAssets.Length > 0))
            sb.Append(this.GetStringFromXML<missingAssetsList>(missingAssets));
        if ((returnedImages != null) && (returnedImages.imageData != null) && (returnedImages.imageData.Length > 0))
            sb.Append(this.GetStringFromXML<publishedImages>(returnedImages));

        return sb.ToString();
    }

    /// <summary>
    /// Same serialization as the changes handler: UTF-8, no declaration, no xsi or xsd namespaces,
    /// and the text trimmed to the bytes between the first '&lt;' and the first zero byte.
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

        // Skips the byte-order mark, so a three-byte mark gives startIndex 3.
        int startIndex = Array.IndexOf<byte>(serializedResult, (byte)'<');
        if (startIndex < 0)
            startIndex = 0;

        // With '<' at 3 and the first zero at 300 this gives 297. With no zero, -1 - 3 = -4 falls
        // back to the rest of the array.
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
            this._installationID = new Guid(Request.Params["installationID"]);
            // installationID and projectID are required; a missing or malformed value throws, and
            // the catch replies FAILURE.
            this._projectID = long.Parse(Request.Params["projectID"]);

            try
            {
                // xmlVersion is optional: a missing or non-numeric value gives 4, replacing the
                // field's start value of -1.
                this._clientXMLVersion = int.Parse(Request.Params["xmlVersion"]);
            }
            catch (Exception fe)
            {
                this._clientXMLVersion = 4;
            }

            try
            {
                // lastUpdateReceived is optional; an absent or non-numeric value becomes 0.
                this._lastUpdateReceived = long.Parse(Request.Params["lastUpdateReceived"]);
            }
            catch (Exception formatexc)
            {
                this._lastUpdateReceived = 0;
            }

            if (TokenHelper.CheckToken(Request.Params["token"], this._installationID, out this.accountTokenUnEncrypted, out this.resultXML) != VellevanX.Core.ReturnCodes.SUCCESS)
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
    private long _lastUpdateReceived = 0;
    private int _clientXMLVersion = -1;

    #endregion
}
