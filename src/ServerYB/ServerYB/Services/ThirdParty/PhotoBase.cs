namespace ServerYB.Services.ThirdParty
{
    /// <summary>The base of the pages that third-party photo services call.</summary>
    public class PhotoBase : System.Web.UI.Page
    {
        protected void ReturnJsonResponse(bool success)
        {
            throw new System.NotImplementedException();
        }
    }
}
