/*
 * Web endpoint that returns a project's name as JSON or XML. It parses the ID from the request,
 * loads the project through DALUserProject, and writes a success or error envelope in the format
 * chosen by the format parameter. It then ends the response.
 */
using System;
using System.Collections.Generic;
using System.Web.Services;
using System.Web;
using System.IO.Compression;

using VellevanX.Core.Schemas.UserProject;
using VellevanX.Core.DataAccessServices;
using System.Web.Script.Serialization;

namespace ServerYB.Services
{
	public partial class ProjectData : System.Web.UI.Page
	{
		private t_section[] _sections; 

		protected void Page_Load(object sender, EventArgs e)
		{
			// Work happens only on the first load, not on postbacks.
			if (!this.IsPostBack) {				
				// An absent or empty ID becomes -1 and is passed on to the loader as is. A
				// non-numeric one throws here, before the try block.
				long projectid = ((Request["ID"] != null) && (Request["ID"] != string.Empty)) ? long.Parse(Request["ID"]) : -1;

				DALUserProject objProj = new DALUserProject();
                VellevanX.Core.ReturnCodes returnCode = (VellevanX.Core.ReturnCodes)(-1);
				int result = 0;
				
				try	{
					Project pr = objProj.GetUserProjectXML(projectid, out result, ref returnCode);
	
					// Any value other than exactly "json", including no value, selects the XML
					// reply.
					if (Request["format"] == "json") {
						JavaScriptSerializer oSerializer = new JavaScriptSerializer();
						Dictionary<string, object> dict = new Dictionary<string, object>();
						dict["success"] = true;
						dict["name"] = pr.name;
						string sJSON = oSerializer.Serialize(dict);						
						Response.Clear();
						Response.ContentType = "application/json";						
						Response.AddHeader("Content-Disposition", "inline; filename=\"files.json\"");						
						Response.Write(sJSON);
					}
					else {
						string xml = "<ServiceResult><success>true</success><name>";
						// The name is HTML-encoded, so characters such as < and & cannot break the
						// XML envelope.
						xml += HttpUtility.HtmlEncode(pr.name);
						xml += "</name></ServiceResult>";

						Response.Clear();
						Response.ContentType = "text/xml";						
						Response.Write(xml);
					}			 
        }
      catch (Exception ex) {
          if (Request["format"] == "json")
          {
              JavaScriptSerializer oSerializer = new JavaScriptSerializer();
              Dictionary<string, object> dict = new Dictionary<string, object>();
              dict["success"] = false;
              dict["error"] = ex.Message;
              string sJSON = oSerializer.Serialize(dict);
              Response.Clear();
              Response.ContentType = "application/json";
              Response.AddHeader("Content-Disposition", "inline; filename=\"files.json\"");
              Response.Write(sJSON);
          }
          else
          {
              string xml = "<ServiceResult><success>false</success><error>";
              xml += ex.Message;
              xml += "</error></ServiceResult>";
              Response.Clear();
              Response.ContentType = "text/xml";
              Response.Write(xml);
          }			 
				}
				
				// Response.End stops page processing after either reply, so nothing else from the
				// page is written.
				Response.End();				
			}
		}		
	}
}
