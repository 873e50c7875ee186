/*
 * Web endpoint that lists the section titles of a project as JSON or XML. It loads the project and
 * its sections through DALUserProject, then writes a success envelope in the requested format. If
 * loading fails, it writes an error envelope with the exception message instead.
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
	public partial class Sections : System.Web.UI.Page
	{
		private t_section[] _sections; 

		protected void Page_Load(object sender, EventArgs e)
		{
			if (!this.IsPostBack) {				
				// An absent or empty ID becomes -1. A non-numeric one throws here, before the try
				// block.
				long projectid = ((Request["ID"] != null) && (Request["ID"] != string.Empty)) ? long.Parse(Request["ID"]) : -1;

				DALUserProject objProj = new DALUserProject();
                VellevanX.Core.ReturnCodes returnCode = (VellevanX.Core.ReturnCodes)(-1);
				int result = 0;

				try	{					
					Project pr = objProj.GetUserProjectXML(projectid, out result, ref returnCode);	
					
					// The sections are kept in the _sections field, which both reply formats read.
					_sections = objProj.GetProjectSections(projectid);
	
					if (Request["format"] == "json") {
						List<string> names = new List<string>();
						foreach (t_section s in _sections) {
							// The JSON list leaves out Unassigned and Portrait sections, so three
							// sections of which one is Portrait give two names. The XML list below
							// keeps every section.
							if (s.type != (int)Model.SectionType.Unassigned && s.type != (int)Model.SectionType.Portrait)
								names.Add(HttpUtility.HtmlEncode(s.title));
						}

						// The serializer writes the names as a JSON array under "sections". The
						// titles in it are already HTML-encoded, so an ampersand arrives as &amp;.
						JavaScriptSerializer oSerializer = new JavaScriptSerializer();
						Dictionary<string, object> dict = new Dictionary<string, object>();
						dict["success"] = true;
						dict["sections"] = names;						
						string sJSON = oSerializer.Serialize(dict);						
						Response.Clear();
						Response.ContentType = "application/json";						
						Response.AddHeader("Content-Disposition", "inline; filename=\"files.json\"");						
						Response.Write(sJSON);

					} else {
						string xml = "<ServiceResult><success>true</success><sections>";
						foreach (t_section s in _sections) {
							xml += string.Format("<section>{0}</section>", HttpUtility.HtmlEncode(s.title));
						}
						xml += "</sections></ServiceResult>";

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
				
				// Ends the response after either reply.
				Response.End();				
			}


		}		
	}
}
