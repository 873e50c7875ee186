namespace ServerYB.Services.ThirdParty
{
    /// <summary>The base of the pages that third-party photo services call.</summary>
    public class PhotoBase : System.Web.UI.Page
    {
        /// <summary>Answers {"success":true|false} and ends the response.</summary>
        protected void ReturnJsonResponse(bool success)
        {
            Response.Clear();
            Response.ContentType = "application/json";
            Response.Write(Newtonsoft.Json.JsonConvert.SerializeObject(new { success = success }));
            // End throws to stop the page, so no code after a call to this method runs.
            Response.End();
        }
    }
}
