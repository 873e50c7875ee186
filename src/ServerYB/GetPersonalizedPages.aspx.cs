/*
 * Returns the personalized pages of a parent project for the token's account and store. They are
 * serialized as UTF-8 XML with no declaration or namespaces and wrapped in result XML together
 * with the record's id. Validation reads parentProjectID, storeID and installationID and checks
 * the token, and the data layer then builds a PublishedUserProject. Monitoring counts each call
 * and each success, and records the elapsed performance-counter ticks on success. The reply is
 * gzip-compressed when the client accepts it, and the finally block always writes resultXML.
 */
using System;
using System.Data;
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
using VellevanX.Core.Schemas.PublishedUserProject;
using System.Runtime.InteropServices; //for QueryPerformanceCounter
using System.Data.SqlClient;

public partial class GetPersonalizedPages : System.Web.UI.Page
{
    #region Web Form Designer generated code
    protected void Page_Load(object sender, EventArgs e)
    {
        Int64 timerStart = 0;
        Int64 timerEnd = 0; 
        Response.ContentType = "text/xml";
        XmlSerializer serializer;
        MemoryStream memoryStream;
        XmlWriterSettings xws;
        XmlSerializerNamespaces xsNameSpace;
        XmlWriter writer;
        byte[] serializedResult;
        int startIndex;
        int dataLength;

        // The filter and header are set before any work, so they cover the single write in the
        // finally block.
        if (Core.Helpers.CompressHelper.IsGZipSupported(HttpContext.Current.Request.Headers["Accept-Encoding"]))
        {
            Response.Filter = new System.IO.Compression.GZipStream(Response.Filter, System.IO.Compression.CompressionMode.Compress);
            Response.AppendHeader("Content-Encoding", "gzip");
        }

        try
        {
            // Timing starts before validation, yet a response time is recorded only when the
            // request succeeds.
            QueryPerformanceCounter(ref timerStart);
            MonitoringClass monitoring = new MonitoringClass();
            monitoring.ProjectGetPersonalizedPagesCall();
            if (!this.IsValidPostFormat())
            {
                try
                {
                    SystemEventLog.WriteMessage("Vellevan Server, Version 0.1.0",
                        "GetPersonalizedPages.Page_Load: invalid post format: <" + Request.RawUrl + ">",
                        System.Diagnostics.EventLogEntryType.Warning);

                    // resultXML is empty only when validation failed in its catch before the token
                    // check could fill it, so a plain FAILURE is built.
                    if (resultXML == String.Empty)
                        resultXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.FAILURE);
                }
                catch { }

                return;
            }

            ReturnCodes retcode = ReturnCodes.FAILURE;
            DALUserProject userProject = new DALUserProject();
            string sContent = " ";
            long id = -1;

            PublishedUserProject pagesDataStructure = userProject.GetPersonalizedPages(out id,
                               accountTokenUnEncrypted.token.accountID,
                               this._installationID,
                               _parentProjectID,
                               String.Empty,
                               String.Empty,
                               String.Empty,
                               this._storeID, out retcode);
            
            // A non-success code from the data layer is passed straight to the client, and no id
            // or pages are sent.
            if (retcode != ReturnCodes.SUCCESS)
            {
                this.resultXML = ReturnCodesHelper.BuildResultXML(retcode);
                return;
            }

            // Serialize user project to a new stream because there's no indication that things are written according to UTF8 code page
            serializer = new XmlSerializer(typeof(PublishedUserProject));
            
            memoryStream = new MemoryStream();
            xws = new XmlWriterSettings();
            xws.OmitXmlDeclaration = true;
            xws.Encoding = Encoding.UTF8;
            writer = XmlWriter.Create(memoryStream, xws);
            xsNameSpace = new XmlSerializerNamespaces();
            xsNameSpace.Add("", "");
            serializer.Serialize(writer, pagesDataStructure, xsNameSpace);
            writer.Close();
            // GetBuffer, read next, returns the stream's whole internal array. That array can be
            // longer than the written data, and its unused tail is left as zero bytes.
            memoryStream.Close();
            // Now convert it back to string
            serializedResult = memoryStream.GetBuffer();

            // Skips any bytes before the first '<', such as the byte-order mark that Encoding.UTF8
            // makes the writer emit. With a three-byte mark, startIndex is 3.
            startIndex = Array.IndexOf<byte>(serializedResult, (byte)'<');
            if (startIndex < 0)
                startIndex = 0;

            // Ends the text at the first zero byte, so '<' at 3 and the first zero at 203 give
            // dataLength 200. With no zero byte, IndexOf returns -1 and gives -4, so the length
            // falls back to the rest of the array.
            dataLength = Array.IndexOf<byte>(serializedResult, 0) - startIndex;
            if (dataLength <= startIndex)
                dataLength = serializedResult.Length - startIndex;

            sContent = UTF8Encoding.UTF8.GetString(serializedResult, startIndex, dataLength);
            retcode = ReturnCodes.SUCCESS;

            monitoring.ProjectGetPersonalizedPagesSuccessCall();
            QueryPerformanceCounter(ref timerEnd);
            monitoring.ProjectGetPersonalizedPagesResponseTime(timerEnd - timerStart);
            // The content is the id element followed by the pages XML; an id of 42 gives
            // "<id>42</id>" and then the serialized project.
            resultXML = ReturnCodesHelper.BuildResultXML(retcode, "<id>" + id.ToString() + "</id>" + sContent);
              
        }
        catch (Exception ex)
        {
            try
            {
                SystemEventLog.WriteException("Vellevan Server, Version 0.1.0", ex);
                // Logging comes first, so if it throws, the FAILURE result is not built and
                // resultXML keeps its earlier value.
                resultXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.FAILURE);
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
            // Any missing or malformed parameter throws and makes validation fail with resultXML
            // still empty, which Page_Load turns into FAILURE.
            this._parentProjectID = long.Parse(Request.Params["parentProjectID"]);
            this._storeID = Request.Params["storeID"];
            this._installationID = new Guid(Request.Params["installationID"]);

            if (TokenHelper.CheckToken(Request.Params["token"], this._installationID, out this.accountTokenUnEncrypted, out this.resultXML) != ReturnCodes.SUCCESS)
                return false;

            return true;
        }
        catch (Exception e)
        {
            try
            {
                SystemEventLog.WriteException("Vellevan Server, Version 0.1.0", e);
            }
            catch { }

            return false;
        }
    }

    #region Private data members
    private Guid _installationID = Guid.Empty;
    private long _parentProjectID = -1;
    private string _storeID = string.Empty;
    private AccountToken accountTokenUnEncrypted = null;

    #endregion

    private string resultXML = String.Empty;

    //timing
    [DllImport("Kernel32.dll")]
    public static extern void QueryPerformanceCounter(ref Int64 ticks); 
    protected HtmlForm form1;
}
