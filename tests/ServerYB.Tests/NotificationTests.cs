/*
 * Checks the upload notification page. It queues one email for each collaborator in the
 * photo-editor and advisor roles of a project, filled from the review template, and queues nothing
 * when the template row or the id is missing. Project builds the fixture, Notify calls the page,
 * and Queued reads back what was queued for that project.
 */
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ServerYB.Tests
{
    public class NotificationTests
    {
        const string Template = "Hi @@recipientName@@, @@contibutorName@@ added photos to @@BookTitle@@: @@reviewLink@@";

        static long Project()
        {
            long pk = Host.Book(Host.Account().id, Host.Unique("Book"));
            // Four accepted requests whose names are suffixed with the project key, so the
            // expected recipients belong to this run only. The EDITOR row shows that this role is
            // not mailed.
            foreach (var (role, name) in new[] { ("PHOTOEDITOR", "Pat"), ("PHOTOEDITOR", "Quinn"), ("ADVISOR", "Rae"), ("EDITOR", "Sam") })
                Host.Sql("INSERT INTO \"UserProjectCollaborationRequests\" (\"userProjectPK\", \"requestStatus\", \"userRole\", \"firstName\", \"emailAddress\") VALUES (@p0, true, @p1, @p2, @p3)",
                    pk, role, name + pk, name + "@example.org");
            return pk;
        }

        static bool Notify(long pk)
        {
            return (bool)JObject.Parse(Host.Get("Services/ThirdParty/UploadNotification.aspx?name=Kim%20%26%20Co&email=kim@example.org&id=" + pk))["success"];
        }

        static string Queued(long pk)
        {
            // Finds mail by the review link that ends its body, orders it by address and joins
            // each as address|subject|body. Answers an empty string when nothing was queued.
            return (string)Host.Sql("SELECT coalesce(string_agg(\"toAddresses\" || '|' || subject || '|' || \"bodyText\", ';' ORDER BY \"toAddresses\"), '') FROM \"UserEmails\" WHERE \"bodyText\" LIKE @p0", "%/review/" + pk);
        }

        [Fact]
        public void PhotoEditorsAndAdvisorsAreMailedTheReviewLink()
        {
            // Upserts the template row so the test works whether or not an earlier run left one
            // behind.
            Host.Sql("INSERT INTO \"DBEmailTemplates\" VALUES ('3PReview', @p0) ON CONFLICT (pk) DO UPDATE SET \"bodyText\" = @p0", Template);
            long pk = Project();
            string title = (string)Host.Sql("SELECT \"projectTitle\" FROM \"UserProjects\" WHERE pk = @p0", pk);

            Assert.True(Notify(pk));
            // The subject keeps the decoded ampersand from the name parameter, while the body
            // carries it escaped as &amp;.
            Assert.Equal(string.Join(";", new[] { "Pat", "Quinn", "Rae" }.Select(n => n + "@example.org|Kim & Co added photos to " + title
                + "|Hi " + n + pk + ", Kim &amp; Co added photos to " + title + ": http://127.0.0.1:8080/review/" + pk)), Queued(pk));
        }

        [Fact]
        public void WithoutATemplateOrAnIdNothingIsQueued()
        {
            Host.Sql("DELETE FROM \"DBEmailTemplates\" WHERE pk = '3PReview'");
            long pk = Project();

            Assert.False(Notify(pk));
            Assert.Equal("", Queued(pk));
            // A request with no id also answers success false.
            Assert.False((bool)JObject.Parse(Host.Get("Services/ThirdParty/UploadNotification.aspx?name=Kim"))["success"]);
        }
    }
}
