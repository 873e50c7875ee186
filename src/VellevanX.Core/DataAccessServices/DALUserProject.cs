/*
 * Reads a user project's stored XML by key and turns it into a Project or its list of sections. It
 * also gives the pricing of a book in the store that sells it, and makes and publishes a user's
 * personal copy of a store book. Each method opens its own data context and disposes of it before
 * returning, so nothing is held between calls. GetPersonalizedPages makes the copy, with a parent
 * key and a store id, that FinalizePersonalizedPages later looks up; a project that was not made
 * that way can't be finalized.
 */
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
            // The project is read straight from the UserProjects table on every call; nothing is
            // kept between calls.
            using (var db = VellevanXDataContext.GetInstance())
            {
                UserProject project = db.UserProjects.FirstOrDefault(p => p.pk == pk);
                // A missing row and a row with null XML both give FAILURE and a null result, so
                // callers can't tell the two apart.
                code = project == null || project.projectXML == null ? ReturnCodes.FAILURE : ReturnCodes.SUCCESS;
                return project == null ? null : project.projectXML;
            }
        }

        public Project GetUserProjectXML(long projectID, out int result, ref ReturnCodes returnCode)
        {
            // The out argument overwrites whatever the caller passed in through ref, and result
            // then holds the same code as an int.
            string xml = GetUserProjectFromCache(projectID, out returnCode);
            result = (int)returnCode;
            // Throwing here means callers never get a null Project back; any code other than
            // SUCCESS ends in an exception.
            if (returnCode != ReturnCodes.SUCCESS)
                throw new ApplicationException("Project " + projectID + " could not be found");
            return XMLValidator.FromXML<Project>(xml);
        }

        public t_section[] GetProjectSections(long projectID)
        {
            int result;
            // The starting value does not matter because the next call always overwrites it; it is
            // set only because a ref argument must be assigned first.
            ReturnCodes code = ReturnCodes.FAILURE;
            Project project = GetUserProjectXML(projectID, out result, ref code);
            // A project without sections, or with an empty sections element, gives an empty array
            // instead of null.
            return project.sections == null || project.sections.section == null ? new t_section[0] : project.sections.section;
        }

        /// <summary>The prices of the account's book in the store that sells it, or null where no store does.</summary>
        public pricing GetUserProjectStorePricing(long projectID, string accountID)
        {
            using (var db = VellevanXDataContext.GetInstance())
            {
                // When several store rows hold the account's project, the one created first is
                // used; the userID check goes through the owning project.
                UserProjectStore book = db.UserProjectStores.Where(b => b.projectPK == projectID && b.UserProject.userID == accountID).OrderBy(b => b.creationTimestamp).FirstOrDefault();
                if (book == null)
                    return null;
                // Missing retail prices become 0, so 0 in the answer can mean either no price or a
                // price of zero.
                return new pricing
                {
                    storeID = book.storeID.ToString(),
                    hardCover = book.hardRetail ?? 0,
                    softCover = book.softRetail ?? 0,
                    eBook = book.eBookRetail ?? 0
                };
            }
        }

        /// <summary>
        /// The user's personal copy of the book that the store sells, made on the first call. A store that does not sell
        /// the book answers FAILURE, one that does not let it be personalized AYB_NOT_ALLOWED.
        /// </summary>
        public PublishedUserProject GetPersonalizedPages(out long id, string accountID, Guid installationID, long parentProjectID,
            string clientID, string title, string thumbnail, string storeID, out ReturnCodes returnCode)
        {
            id = -1;
            Guid store;
            using (var db = VellevanXDataContext.GetInstance())
            {
                // A storeID that is not a Guid skips the query and gives a null row, which the
                // next line turns into FAILURE.
                UserProjectStore book = Guid.TryParse(storeID, out store) ? db.UserProjectStores.FirstOrDefault(b => b.storeID == store && b.projectPK == parentProjectID) : null;
                // FAILURE is checked before AYB_NOT_ALLOWED, so a store that does not sell the
                // book answers FAILURE whatever its personalization setting.
                returnCode = book == null ? ReturnCodes.FAILURE : !book.enablePersonalization ? ReturnCodes.AYB_NOT_ALLOWED : ReturnCodes.SUCCESS;
                if (returnCode != ReturnCodes.SUCCESS)
                    return null;

                UserProject parent = book.UserProject;
                // An existing copy for the same account, parent and store is reused, so repeated
                // calls give the same id and keep the user's edits.
                UserProject personal = db.UserProjects.FirstOrDefault(p => p.userID == accountID && p.parentProjectPK == parentProjectID && p.storeID == store);
                if (personal == null)
                {
                    // A new copy starts from the parent's XML, and an empty clientID, title or
                    // thumbnail falls back to a new Guid or to the parent's value.
                    personal = new UserProject
                    {
                        userID = accountID,
                        clientID = string.IsNullOrEmpty(clientID) ? Guid.NewGuid().ToString() : clientID,
                        projectTitle = string.IsNullOrEmpty(title) ? parent.projectTitle : title,
                        thumbnailURL = string.IsNullOrEmpty(thumbnail) ? parent.thumbnailURL : thumbnail,
                        yearbookYearEnding = parent.yearbookYearEnding,
                        projectXML = parent.projectXML,
                        parentProjectPK = parent.pk,
                        storeID = store,
                        creationTimestamp = DateTime.Now,
                        modificationTimestamp = DateTime.Now
                    };
                    db.UserProjects.InsertOnSubmit(personal);
                    // Submitting here gives the new row its key, which the next lines read.
                    db.SubmitChanges();
                }
                id = personal.pk;
                // A copy with null XML gives an empty Project, whose sections are then null in the
                // answer.
                Project xml = personal.projectXML == null ? new Project() : XMLValidator.FromXML<Project>(personal.projectXML);
                return new PublishedUserProject { id = personal.pk, parentID = parent.pk, name = personal.projectTitle, sections = xml.sections };
            }
        }

        /// <summary>Publishes the account's personal book; orderType is that of the store book it was made from.</summary>
        public bool FinalizePersonalizedPages(long projectID, string accountID, out int orderType)
        {
            orderType = 0;
            using (var db = VellevanXDataContext.GetInstance())
            {
                // Only a project that the account owns and that has a parent can match, so a plain
                // project or another user's copy returns false.
                UserProject personal = db.UserProjects.FirstOrDefault(p => p.pk == projectID && p.userID == accountID && p.parentProjectPK != null);
                // The store row is found again from the copy's store and parent; if that row is
                // gone, nothing is published and orderType stays 0.
                UserProjectStore book = personal == null ? null : db.UserProjectStores.FirstOrDefault(b => b.storeID == personal.storeID && b.projectPK == personal.parentProjectPK);
                if (book == null)
                    return false;
                // Both timestamps get the same instant.
                personal.publishedTimestamp = personal.modificationTimestamp = DateTime.Now;
                db.SubmitChanges();
                orderType = book.orderType;
                return true;
            }
        }
    }
}
