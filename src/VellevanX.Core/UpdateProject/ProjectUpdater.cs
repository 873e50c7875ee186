/*
 * Serializable change lists and a service that applies them to a stored project.
 * UpdateUserProjectXML parses the client's changes, loads the project row that belongs to the
 * account, applies each change in turn, stamps it with the next row version and queues it in
 * UserProjectChanges. It then saves the project XML, and on full success calls
 * GetUserProjectChanges to return the fresh project and every change after the client's last seen
 * version. Failures are explained only in sbLog, which the instance keeps across calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Serialization;
using VellevanX.Core.DBContext;
using VellevanX.Core.Schemas.UserProject;

namespace VellevanX.Core.UpdateProject
{
    /// <summary>
    /// Changes to a project, as a client sends them and as it gets them back, each with the version number that the
    /// server gave it: &lt;changeList&gt;&lt;change action="set|add|remove"&gt;one of &lt;name&gt;, &lt;coverType&gt;, &lt;section&gt;&lt;/change&gt;…
    /// </summary>
    public class changeList
    {
        /// <summary>
        /// Null when the list has no &lt;change&gt; elements.
        /// </summary>
        [XmlElement("change")] public change[] change { get; set; }
    }

    public class change
    {
        /// <summary>
        /// Set by the server as it stores the change; any value the client sends is overwritten.
        /// </summary>
        [XmlAttribute] public long version { get; set; }
        /// <summary>
        /// Apply only accepts "set", "add" and "remove"; any other value makes the change fail.
        /// </summary>
        [XmlAttribute] public string action { get; set; }
        public string name { get; set; }
        public ProjectCoverType coverType { get; set; }
        public t_section section { get; set; }
    }

    public class missingAssetsList
    {
        [XmlElement("missingAsset")] public string[] missingAssets { get; set; }
    }

    public class publishedImages
    {
        [XmlElement("image")] public string[] imageData { get; set; }
    }

    public class ProjectUpdater
    {
        /// <summary>
        /// Never cleared here, so messages from every call on the same instance build up.
        /// </summary>
        public StringBuilder sbLog = new StringBuilder();

        /// <summary>
        /// Applies the client's changes in order, each under the project's next version, and answers the changes after
        /// lastUpdateReceived. A change list that does not parse answers CPS_CALL_COMPLETION_ERROR_2 and changes nothing;
        /// a change that does not apply stops there, keeping those before it, and answers CPS_CALL_COMPLETION_ERROR_1.
        /// </summary>
        public void UpdateUserProjectXML(string xml, long projectID, string accountID, Guid installationID, long lastUpdateReceived, int clientXMLVersion,
            out Project project, out changeList changes, out missingAssetsList missingAssets, out publishedImages images, out ReturnCodes returnCode)
        {
            // Out parameters must be assigned before any of the early returns below.
            project = null;
            changes = null;
            missingAssets = null;
            images = null;
            changeList request;
            try
            {
                // Parse errors are caught as InvalidOperationException, and the inner exception's
                // message is logged when there is one.
                request = XMLValidator.FromXML<changeList>(xml);
            }
            catch (InvalidOperationException ex)
            {
                sbLog.AppendLine("Change list does not parse: " + (ex.InnerException ?? ex).Message);
                returnCode = ReturnCodes.CPS_CALL_COMPLETION_ERROR_2;
                return;
            }

            using (var db = VellevanXDataContext.GetInstance())
            {
                // Filtering on userID means an account can only change its own project; a missing
                // row, or one without XML, answers FAILURE and writes nothing.
                UserProject row = db.UserProjects.FirstOrDefault(p => p.pk == projectID && p.userID == accountID);
                if (row == null || row.projectXML == null)
                {
                    sbLog.AppendLine("Project " + projectID + " of " + accountID + " could not be found");
                    returnCode = ReturnCodes.FAILURE;
                    return;
                }
                project = XMLValidator.FromXML<Project>(row.projectXML);
                returnCode = ReturnCodes.SUCCESS;
                // An empty list applies nothing but still saves the project and its modification
                // time below.
                foreach (change c in request.change ?? new change[0])
                {
                    if (!Apply(project, c))
                    {
                        sbLog.AppendLine("Change " + XMLValidator.ToXML(c) + " does not apply to project " + projectID);
                        returnCode = ReturnCodes.CPS_CALL_COMPLETION_ERROR_1;
                        break;
                    }
                    // Pre-increment: a row at version 7 that takes two changes stamps them 8 and 9
                    // and ends at 9. The version is set before the change is serialized, so the
                    // stored XML carries it.
                    c.version = ++row.version;
                    db.UserProjectChanges.InsertOnSubmit(new UserProjectChange
                    {
                        projectPK = projectID,
                        version = c.version,
                        accountID = accountID,
                        installationID = installationID,
                        changeXML = XMLValidator.ToXML(c),
                        creationTimestamp = DateTime.Now
                    });
                }
                // Runs even after a failed change, so the changes before it are saved together
                // with their records in the single SubmitChanges.
                row.projectXML = XMLValidator.ToXML(project);
                row.modificationTimestamp = DateTime.Now;
                db.SubmitChanges();
            }
            // On CPS_CALL_COMPLETION_ERROR_1 the outs keep the in-memory project and null lists.
            // On success every out is replaced from the database, so with lastUpdateReceived 7 and
            // new versions 8 and 9 the client gets both of its own changes back.
            if (returnCode == ReturnCodes.SUCCESS)
                GetUserProjectChanges(projectID, accountID, installationID, lastUpdateReceived, out project, out changes, out missingAssets, out images, out returnCode);
        }

        /// <summary>
        /// Branch order matters: a "set" with a name wins even if it also holds a cover type or
        /// section. An "add" of an ID already present, a "set" or "remove" of an unknown ID, an
        /// unknown action, or a change holding nothing returns false and leaves the project as it
        /// was.
        /// </summary>
        private static bool Apply(Project project, change c)
        {
            // Creates project.sections up front because the add and set/remove branches assign
            // into it; a null section array is read as empty. IDs are compared case-sensitively.
            var sections = (project.sections ?? (project.sections = new ProjectSections())).section ?? new t_section[0];
            if (c.action == "set" && c.name != null)
                project.name = c.name;
            else if (c.action == "set" && c.coverType != null)
                (project.preferences ?? (project.preferences = new ProjectPreferences())).coverType = c.coverType;
            else if (c.action == "add" && c.section != null && !sections.Any(s => s.id == c.section.id))
                project.sections.section = sections.Concat(new[] { c.section }).ToArray();
            else if ((c.action == "set" || c.action == "remove") && c.section != null && sections.Any(s => s.id == c.section.id))
                project.sections.section = sections.Select(s => s.id != c.section.id ? s : c.action == "set" ? c.section : null).Where(s => s != null).ToArray();
            else
                return false;
            return true;
        }

        /// <summary>The project and its changes after lastUpdateReceived, in version order.</summary>
        public void GetUserProjectChanges(long projectID, string accountID, Guid installationID, long lastUpdateReceived,
            out Project project, out changeList changes, out missingAssetsList missingAssets, out publishedImages images, out ReturnCodes returnCode)
        {
            project = null;
            changes = null;
            // Returned as empty objects, not null; nothing here fills them.
            missingAssets = new missingAssetsList();
            images = new publishedImages();
            using (var db = VellevanXDataContext.GetInstance())
            {
                // The same ownership filter as the update, so another account's project answers
                // FAILURE.
                UserProject row = db.UserProjects.FirstOrDefault(p => p.pk == projectID && p.userID == accountID);
                if (row == null || row.projectXML == null)
                {
                    returnCode = ReturnCodes.FAILURE;
                    return;
                }
                project = XMLValidator.FromXML<Project>(row.projectXML);
                changes = new changeList
                {
                    change = db.UserProjectChanges.Where(c => c.projectPK == projectID && c.version > lastUpdateReceived)
                        .OrderBy(c => c.version).Select(c => XMLValidator.FromXML<change>(c.changeXML)).ToArray()
                };
                returnCode = ReturnCodes.SUCCESS;
            }
        }
    }
}
