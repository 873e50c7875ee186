/*
 * Serves school data as XML on non-postback requests: a single school when an id is given,
 * otherwise the available schools matching a pattern.
 */
using System;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;

using VellevanX.Core;
using VellevanX.Core.DataAccessServices;

public partial class School : System.Web.UI.Page
{
    protected void Page_Load(object sender, EventArgs e)
    {
        if (!IsPostBack)
        {
            string schoolID = Request["id"];
            DALSchool dalSchool = new DALSchool();
            string result = string.Empty;

            // The id must parse as a long. A null or empty id falls through to the pattern search,
            // and a missing pattern is sent as empty.
            if ((schoolID != null) && (schoolID != string.Empty))
            {
                result = dalSchool.GetSchoolXML(long.Parse(schoolID));
            }
            else
            {
                string pattern = Request["pattern"];
                result = dalSchool.GetAvailableSchoolsXML(pattern != null ? pattern : string.Empty);
            }

            Response.Clear();
            Response.ContentType = "text/xml";
            // Last-Modified is stamped with the current server time on each reply.
            Response.Cache.SetLastModified(DateTime.Now);
            Response.Write(result);
            Response.End();
        }
    }

    /// <summary>
    /// Builds a per-language key: "en" gives "schools_en_timestamp", while GetSchoolKey gives
    /// "schools_en".
    /// </summary>
    private string GetSchoolTimestampKey(string lang)
    {
        return "schools_" + lang + "_timestamp";
    }

    private string GetSchoolKey(string lang)
    {
        return "schools_" + lang;
    }
}
