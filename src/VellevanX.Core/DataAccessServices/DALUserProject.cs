using System;
using System.Linq;
using VellevanX.Core.DBContext;
using VellevanX.Core.Schemas.PublishedUserProject;
using VellevanX.Core.Schemas.UserProject;

namespace VellevanX.Core.DataAccessServices
{
    public class DALUserProject
    {
        /// <summary>The project's stored XML.</summary>
        public string GetUserProjectFromCache(long pk, out ReturnCodes code)
        {
            using (var db = VellevanXDataContext.GetInstance())
            {
                UserProject project = db.UserProjects.FirstOrDefault(p => p.pk == pk);
                code = project == null || project.projectXML == null ? ReturnCodes.FAILURE : ReturnCodes.SUCCESS;
                return project == null ? null : project.projectXML;
            }
        }

        public Project GetUserProjectXML(long projectID, out int result, ref ReturnCodes returnCode)
        {
            string xml = GetUserProjectFromCache(projectID, out returnCode);
            result = (int)returnCode;
            if (returnCode != ReturnCodes.SUCCESS)
                throw new ApplicationException("Project " + projectID + " could not be found");
            return XMLValidator.FromXML<Project>(xml);
        }

        public t_section[] GetProjectSections(long projectID)
        {
            int result;
            ReturnCodes code = ReturnCodes.FAILURE;
            Project project = GetUserProjectXML(projectID, out result, ref code);
            return project.sections == null || project.sections.section == null ? new t_section[0] : project.sections.section;
        }

        /// <summary>The prices of the book in the store that sells it, or null where no store does.</summary>
        public pricing GetUserProjectStorePricing(long projectID)
        {
            using (var db = VellevanXDataContext.GetInstance())
            {
                UserProjectStore book = db.UserProjectStores.Where(b => b.projectPK == projectID).OrderBy(b => b.creationTimestamp).FirstOrDefault();
                if (book == null)
                    return null;
                return new pricing
                {
                    storeID = book.storeID.ToString(),
                    hardCover = book.hardRetail ?? 0,
                    softCover = book.softRetail ?? 0,
                    eBook = book.eBookRetail ?? 0
                };
            }
        }

        public PublishedUserProject GetPersonalizedPages(out long id, string accountID, Guid installationID, long parentProjectID,
            string clientID, string title, string thumbnail, string storeID, out ReturnCodes returnCode)
        {
            throw new NotImplementedException();
        }

        public bool FinalizePersonalizedPages(long projectID, string accountID, out int orderType)
        {
            throw new NotImplementedException();
        }
    }
}
