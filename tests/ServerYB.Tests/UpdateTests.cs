/*
 * Sends XML change lists to UserProjectUpdate.aspx and checks how the server numbers each change,
 * what it returns for lastUpdateReceived, and how it refuses bad input. Update builds the
 * multipart request, optionally gzipped, and Versions reduces each XML answer to a short
 * "result:versions" string for comparison. Each test creates its own account and book through
 * Host, then reads the book's version back from the database or through the changes and project
 * pages.
 */
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Xml.Linq;
using Xunit;

namespace ServerYB.Tests
{
    public class UpdateTests
    {
        /// <summary>
        /// Holds one change that sets the book's name.
        /// </summary>
        const string Rename = "<changeList><change action=\"set\"><name>Renamed</name></change></changeList>";
        /// <summary>
        /// Holds two changes, which get two consecutive version numbers: an added section s9 and a
        /// removed section s2.
        /// </summary>
        internal const string AddBand = "<changeList><change action=\"add\"><section type=\"2\" id=\"s9\" title=\"Band\"/></change><change action=\"remove\"><section id=\"s2\"/></change></changeList>";

        /// <summary>
        /// A null last leaves lastUpdateReceived out of the query entirely, while 0 sends it
        /// explicitly.
        /// </summary>
        internal static XElement Update(string token, long pk, long? last, string changes, bool gzip = false)
        {
            byte[] body = Encoding.UTF8.GetBytes(changes);
            if (gzip)
            {
                var zipped = new MemoryStream();
                // The GZipStream is disposed before ToArray so its final block and trailer are
                // written into the buffer.
                using (var zip = new GZipStream(zipped, CompressionMode.Compress)) zip.Write(body, 0, body.Length);
                body = zipped.ToArray();
            }
            var form = new MultipartFormDataContent { { new ByteArrayContent(body), "changeRequestXML", "changes.xml" } };
            var request = new HttpRequestMessage(HttpMethod.Post, Host.Url + "UserProjectUpdate.aspx?xmlVersion=4&installationID=" + Host.InstallationID
                + "&token=" + token + "&projectID=" + pk + (last == null ? "" : "&lastUpdateReceived=" + last)) { Content = form };
            // The encoding header goes on the form content, not the request, so it describes the
            // uploaded body.
            if (gzip) form.Headers.Add("Content-Encoding", "gzip");
            using (var client = new HttpClient())
                return XElement.Parse(client.SendAsync(request).Result.Content.ReadAsStringAsync().Result);
        }

        /// <summary>
        /// Each change contributes its version followed by its name text or section id, for example
        /// "0:2s9,3s2" for result 0 and the two AddBand changes.
        /// </summary>
        static string Versions(XElement answer)
        {
            return (string)answer.Element("Result") + ":" + string.Join(",", answer.Descendants("change").Select(c => (string)c.Attribute("version") + (string)c.Element("name") + (string)c.Element("section")?.Attribute("id")));
        }

        [Fact]
        public void UpdateAppliesTheChangesAndNumbersThem()
        {
            var (user, token) = Host.Account();
            long pk = Host.Book(user, "Seniors");

            // With no lastUpdateReceived the rename becomes version 1 and is echoed back.
            Assert.Equal("0:1Renamed", Versions(Update(token, pk, null, Rename)));
            // Reporting version 1 as received means only the two new changes, numbered 2 and 3,
            // come back.
            Assert.Equal("0:2s9,3s2", Versions(Update(token, pk, 1, AddBand, true)));
            Assert.Equal(3L, Host.Sql("SELECT version FROM \"UserProjects\" WHERE pk = @p0", pk));
        }

        [Fact]
        public void ChangesAreSeenByAnotherClientAndTheProjectPages()
        {
            var (user, token) = Host.Account();
            long pk = Host.Book(user, "Seniors");
            Update(token, pk, 0, Rename);
            Update(token, pk, 1, AddBand);

            string changes = "UserProjectChanges.aspx?installationID=" + Host.InstallationID + "&token=" + token + "&projectID=" + pk;
            // lastUpdateReceived=1 filters out the rename, which is version 1.
            Assert.Equal("0:2s9,3s2", Versions(XElement.Parse(Host.Get(changes + "&lastUpdateReceived=1"))));
            Assert.Equal("0:1Renamed,2s9,3s2", Versions(XElement.Parse(Host.Get(changes))));
            // A wrong token gives result code 10.
            Assert.Equal("10", (string)XElement.Parse(Host.Get("UserProjectChanges.aspx?installationID=" + Host.InstallationID + "&token=x&lastUpdateReceived=0&projectID=" + pk)).Element("Result"));
            Assert.Contains("<name>Renamed</name>", Host.Get("Services/ProjectData.aspx?ID=" + pk));
            // The removed section s2 is gone, the added Band section follows the remaining one,
            // and the ampersand is escaped.
            Assert.Contains("<sections><section>Sports &amp; Clubs</section><section>Band</section></sections>", Host.Get("Services/Sections.aspx?ID=" + pk));
        }

        [Fact]
        public void AClientThatIsBehindGetsTheOtherChangesWithItsOwn()
        {
            var (user, token) = Host.Account();
            long pk = Host.Book(user, "Seniors");
            Update(token, pk, 0, AddBand);

            // The client still reports 0, so it receives the earlier changes 1 and 2 and its own
            // rename, numbered 3.
            Assert.Equal("0:1s9,2s2,3Renamed", Versions(Update(token, pk, 0, Rename)));
        }

        [Fact]
        public void BadOrUnappliableChangesAreRefusedAndLogged()
        {
            var (user, token) = Host.Account();
            long pk = Host.Book(user, "Seniors");
            // The log folder path uses the installation ID without dashes, then the project key.
            string logs = Path.Combine(Host.Root, ".run/s3/logs", Host.InstallationID.Replace("-", ""), pk.ToString());

            // An unparsable body gives code 41, applies nothing and leaves the version at 0.
            Assert.Equal("41:", Versions(Update(token, pk, 0, "<changeList><change")));
            Assert.Equal(0L, Host.Sql("SELECT version FROM \"UserProjects\" WHERE pk = @p0", pk));
            Assert.Contains("does not parse", File.ReadAllText(Directory.GetFiles(logs).Single()));

            string partial = "<changeList><change action=\"set\"><name>Renamed</name></change><change action=\"remove\"><section id=\"none\"/></change></changeList>";
            // The rename applies as version 1, but the removal of an unknown section turns the
            // result into 40.
            Assert.Equal("40:1Renamed", Versions(Update(token, pk, 0, partial)));
        }
    }
}
