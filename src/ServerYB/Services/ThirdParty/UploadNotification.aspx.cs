/*
 * Notifies a project's reviewers that a contributor uploaded photos. It reads the project ID and
 * the contributor's name and email, then loads the project, its accepted collaboration requests
 * and the 3PReview email template. It queues one email per photo editor and adviser. It answers
 * true through ReturnJsonResponse when all three lookups succeed, and false, with a warning in the
 * event log, when any is missing or something throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Text;
using System.Data;
using System.Data.SqlClient;

using System.Web.Script.Serialization;

using System.Net.Mail;
using System.Web.Mail;


using VellevanX.Core.Helpers;
using VellevanX.Core.DataAccessServices;
using VellevanX.Core.DBContext;
using VellevanX.Core.Schemas.UserProject;
using VellevanX.Core.Objects;
using VellevanX.Core.Utility;
using VellevanX.Core.Logger;
using VellevanX.Core.Security;

namespace ServerYB.Services.ThirdParty
{
    public partial class UploadNotification : PhotoBase
    {
        #region Event Handlers

        protected void Page_Load(object sender, System.EventArgs e)
        {
            string contributorName = "";
            string contributorEmail = "";
            try
            {
                // A missing or non-numeric id throws here and ends in the general catch below,
                // which logs the error and answers false.
                long projectId = long.Parse(Request.Params["id"]);
                contributorName = Request.Params["name"];
                contributorEmail = Request.Params["email"];
                UserProject bookPlan;
                List<UserProjectCollaborationRequest> list;
                DBEmailTemplate emailTemplate;
                // All three lookups are read into memory with FirstOrDefault or ToList inside the
                // using block, so they stay usable after the context is disposed.
                using (VellevanXDataContext db = new VellevanXDataContext(Pilot.Access["VellevanX"]))
                {
                    bookPlan = db.UserProjects.Where(userProject => userProject.pk == projectId).FirstOrDefault();
                    // Only requests whose requestStatus is true count as team members.
                    list = db.UserProjectCollaborationRequests.Where(request => request.userProjectPK == projectId && request.requestStatus == true).ToList();
                    emailTemplate = db.DBEmailTemplates.Where(template => template.pk == "3PReview").FirstOrDefault();
                }
                if (bookPlan != null && list.Count > 0 && emailTemplate != null)
                {
                    //Send email to all reviewers
                    string url = Pilot.Access["ThirdPartyImageReviewURL"] + projectId.ToString();
                    string photoeditor = Enum.GetName(typeof(UserRole.UserRoleTypes), UserRole.UserRoleTypes.PHOTOEDITOR);
                    List<UserProjectCollaborationRequest> recipients = new List<UserProjectCollaborationRequest>();
                    // Photo editors come first, then advisers; requests with any other role get no
                    // email. Roles are compared by the enum member's name, such as PHOTOEDITOR.
                    recipients.AddRange(list.Where(r => r.userRole == photoeditor));
                    string advisor = Enum.GetName(typeof(UserRole.UserRoleTypes), UserRole.UserRoleTypes.ADVISOR);
                    recipients.AddRange(list.Where(r => r.userRole == advisor));
                    foreach (UserProjectCollaborationRequest recipient in recipients)
                    {
                        string subject = contributorName + " added photos to " + bookPlan.projectTitle;
                        // Each recipient gets a fresh copy of the template body, so the
                        // replacements for one recipient do not carry over to the next.
                        StringBuilder sb = new StringBuilder(emailTemplate.bodyText);
                        sb.Replace("@@recipientName@@", recipient.firstName);
                        sb.Replace("@@contibutorName@@", HttpUtility.HtmlEncode(contributorName));
                        sb.Replace("@@BookTitle@@", HttpUtility.HtmlEncode(bookPlan.projectTitle));
                        sb.Replace("@@reviewLink@@", url);
                        UserEmail email = new UserEmail();
                        email.bodyText = sb.ToString();
                        email.creationTimestamp = System.DateTime.Now;
                        email.fromAddress = "Yearbook Notifications<noreply@yearbooks.example>";
                        email.senderAddress = contributorName + "<" + contributorEmail + ">";
                        email.toAddresses = recipient.emailAddress;
                        email.htmlBody = true;
                        email.subject = subject;
                        email.emailType = "Third Party Image Upload";
                        email.QueueEmail();
                    }
                    // This answers true even when no request has either role, in which case no
                    // email was queued.
                    ReturnJsonResponse(true);
                }
                else
                {
                    string sBreak = System.Environment.NewLine;
                    string project = (bookPlan == null) ? "NULL" : bookPlan.projectTitle;
                    string countList = list.Count.ToString(System.Globalization.CultureInfo.InvariantCulture);
                    // string.Format writes a null template as an empty string; otherwise the
                    // template's ToString appears in the message.
                    string message = string.Format("Unable to send ThirdParty Email Notify: {0}(project = {1}) {2}(projectTeam count = {3}) {4}{5}", sBreak, project, sBreak, countList, sBreak, emailTemplate);
                    Logger.SystemEventLog.WriteMessage("Yearbook Server, Version 0.1.0", message, System.Diagnostics.EventLogEntryType.Warning);
                    ReturnJsonResponse(false);
                } 
            }
            catch (System.Threading.ThreadAbortException)
            {
            }
            catch (Exception exception)
            {
                // A ThreadAbortException, which ASP.NET raises when a response is ended, is caught
                // separately above and ignored, so it never reaches this logging path.
                string message = "Unable to send ThirdParty Email Notify with Exception: " + exception.Message;
                Logger.SystemEventLog.WriteMessage("Yearbook Server, Version 0.1.0", message, System.Diagnostics.EventLogEntryType.Warning);
                ReturnJsonResponse(false);
            }
        }

        #endregion
    }
}
