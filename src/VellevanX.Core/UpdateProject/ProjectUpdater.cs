using System;
using System.Text;
using VellevanX.Core.Schemas.UserProject;

namespace VellevanX.Core.UpdateProject
{
    public class changeList { }
    public class missingAssetsList { public string[] missingAssets { get; set; } }
    public class publishedImages { public string[] imageData { get; set; } }

    public class ProjectUpdater
    {
        public StringBuilder sbLog = new StringBuilder();

        public void UpdateUserProjectXML(string xml, long projectID, string accountID, Guid installationID, long lastUpdateReceived, int clientXMLVersion,
            out Project project, out changeList changes, out missingAssetsList missingAssets, out publishedImages images, out ReturnCodes returnCode)
        {
            throw new NotImplementedException();
        }

        public void GetUserProjectChanges(long projectID, string accountID, Guid installationID, long lastUpdateReceived,
            out Project project, out changeList changes, out missingAssetsList missingAssets, out publishedImages images, out ReturnCodes returnCode)
        {
            throw new NotImplementedException();
        }
    }
}
