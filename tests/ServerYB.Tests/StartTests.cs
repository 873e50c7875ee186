/*
 * Checks, through HTTP calls to the running host, that application start registered an event
 * source whose folder appears in the file-backed event log and that a refused handler call adds a
 * log entry. It also checks that the School page answers with one school by id or a list of
 * schools by name pattern. Test data is inserted straight into the database through Host.Sql
 * before each request.
 */
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace ServerYB.Tests
{
    public class StartTests
    {
        [Fact]
        public void ApplicationStartReadsSettingsAndLogsToTheEventLog()
        {
            // Application_Start created the event source; the connection string came from the settings file
            Assert.True(Directory.Exists(Path.Combine(Host.Root, ".run/eventlog/Application/Yearbook Server, Version 0.1.0")));
            string log = Path.Combine(Host.Root, ".run/eventlog/Application");
            // The file list is taken before the request so the new entry can be found as the set
            // difference afterwards.
            string[] before = Directory.GetFiles(log);

            string answer = Host.Get("BookTransactionsHandler.ashx");

            Assert.Contains("The user token is invalid", answer);
            // Single fails unless the request wrote exactly one new file in the log folder.
            string entry = File.ReadAllText(Directory.GetFiles(log).Except(before).Single());
            Assert.Contains("Source: Vellevan Server, Version 0.1.0", entry);
            Assert.Contains("The user token is invalid", entry);
        }

        [Fact]
        public void SchoolAnswersOneSchoolOrTheSchoolsMatchingAPattern()
        {
            // The unique tag keeps these rows apart from schools left by other tests, so the
            // pattern matches only the two rows inserted here.
            string tag = Host.Unique("Zq");
            long first = (long)Host.Sql("INSERT INTO \"Schools\" (name, city) VALUES (@p0, 'Omaha') RETURNING id", tag + " High");
            Host.Sql("INSERT INTO \"Schools\" (name, city) VALUES (@p0, 'Boise')", "Academy " + tag.ToLower());
            Host.Sql("INSERT INTO \"Schools\" (name, city) VALUES ('Other School', 'Boise')");

            XElement one = XElement.Parse(Host.Get("School.aspx?id=" + first));
            Assert.Equal(tag + " High", (string)one.Element("name"));
            Assert.Equal("Omaha", (string)one.Element("city"));

            // The upper-cased pattern still matches both the "High" row and the lower-cased
            // "Academy" row, so matching ignores case; the expected order puts "Academy" first.
            XElement list = XElement.Parse(Host.Get("School.aspx?pattern=" + tag.ToUpper()));
            Assert.Equal(new[] { "Academy " + tag.ToLower(), tag + " High" }, list.Elements("school").Select(s => (string)s.Element("name")));

            // An id with no row gives a root element with no children rather than an error.
            Assert.Empty(XElement.Parse(Host.Get("School.aspx?id=0")).Elements());
        }
    }
}
