/*
 * Checks the project services. ProjectData answers the project name from its stored XML, Sections
 * answers the section titles, and the store pricing page gives a listed book's prices to its owner
 * only. Each test builds its project through Host.Book, so it starts from the shared ProjectXml.
 */
using System.Linq;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ServerYB.Tests
{
    public class ProjectTests
    {
        [Fact]
        public void ProjectDataAnswersTheNameAsXmlOrJson()
        {
            long pk = Host.Book(Host.Account().id, "Seniors");
            // Writes the escaped form into the stored XML, so both formats must answer the decoded
            // name.
            Host.Sql("UPDATE \"UserProjects\" SET \"projectXML\" = replace(\"projectXML\", 'Seniors', 'Seniors &amp; &lt;Band&gt;') WHERE pk = @p0", pk);

            Assert.Equal("Seniors & <Band>", (string)XElement.Parse(Host.Get("Services/ProjectData.aspx?ID=" + pk)).Element("name"));
            Assert.Equal("Seniors & <Band>", (string)JObject.Parse(Host.Get("Services/ProjectData.aspx?format=json&ID=" + pk))["name"]);
            // An unknown ID answers success false in both formats.
            Assert.Equal("false", (string)XElement.Parse(Host.Get("Services/ProjectData.aspx?ID=0")).Element("success"));
            Assert.False((bool)JObject.Parse(Host.Get("Services/ProjectData.aspx?format=json&ID=0"))["success"]);
        }

        [Fact]
        public void SectionsAnswerTitlesAndJsonLeavesOutUnassignedAndPortraits()
        {
            long pk = Host.Book(Host.Account().id, "Seniors");

            Assert.Equal(new[] { "Sports & Clubs", "Portraits" }, XElement.Parse(Host.Get("Services/Sections.aspx?ID=" + pk)).Element("sections").Elements().Select(s => (string)s));
            // The JSON list drops the type-5 section and keeps the title's &amp; exactly as
            // stored.
            Assert.Equal(new[] { "Sports &amp; Clubs" }, JObject.Parse(Host.Get("Services/Sections.aspx?format=json&ID=" + pk))["sections"].Select(s => (string)s));
        }

        [Fact]
        public void StorePricingAnswersTheBooksPricesInItsStore()
        {
            var (user, token) = Host.Account();
            long pk = Host.Book(user, "Seniors", Host.Store(user, "Store", Host.Unique("st")));
            Host.Sql("UPDATE \"UserProjectStores\" SET \"softRetail\" = 25.5 WHERE \"projectPK\" = @p0", pk);
            string query = "UserProjectStorePricing.aspx?installationID=" + Host.InstallationID + "&projectID=" + pk + "&token=";

            XElement answer = XElement.Parse(Host.Get(query + token));
            Assert.Equal("0", (string)answer.Element("Result"));
            // Hard cover 40 comes from Host.Book, soft cover from the update above, and the unset
            // eBook price answers 0.
            Assert.Equal(new[] { "40", "25.5", "0" }, new[] { "hardCover", "softCover", "eBook" }.Select(e => (string)answer.Element("pricing").Element(e)));
            // An unknown token gives Result 10.
            Assert.Equal("10", (string)XElement.Parse(Host.Get(query + "x")).Element("Result"));
            // A valid token of another account gets an answer without a pricing element.
            Assert.Null(XElement.Parse(Host.Get(query + Host.Account().token)).Element("pricing"));
        }
    }
}
