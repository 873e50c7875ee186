/*
 * Covers personalized copies of a store book. Fetching the personalized pages makes one copy per
 * user and returns that same copy afterwards. Once its user finalizes it, the copy shows as that
 * user's personal book in book and store details, and deleting it hides it again. StoreBook lists
 * a fresh book in a fresh store with personalization on or off, and Pages fetches the page XML,
 * optionally gzip-compressed.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ServerYB.Tests
{
    public class PersonalTests
    {
        static (string owner, Guid store, long book) StoreBook(bool personalize = true)
        {
            string owner = Host.Account().id;
            Guid store = Host.Store(owner, "Store", Host.Unique("st"));
            long book = Host.Book(owner, "Seniors", store);
            Host.Sql("UPDATE \"UserProjectStores\" SET \"enablePersonalization\" = @p0 WHERE \"projectPK\" = @p1", personalize, book);
            return (owner, store, book);
        }

        static XElement Pages(string token, long book, Guid store, bool gzip = false)
        {
            // Uses its own client rather than the host's shared one, so this request can carry its
            // own Accept-Encoding header.
            var request = new HttpRequestMessage(HttpMethod.Get, Host.Url + "GetPersonalizedPages.aspx?installationID=" + Host.InstallationID + "&token=" + token + "&parentProjectID=" + book + "&storeID=" + store);
            if (gzip) request.Headers.Add("Accept-Encoding", "gzip");
            using (var client = new HttpClient())
            {
                Stream body = client.SendAsync(request).Result.Content.ReadAsStreamAsync().Result;
                // A plain HttpClient doesn't decompress by default, so a gzip answer is unpacked
                // here before parsing.
                return XElement.Load(gzip ? new GZipStream(body, CompressionMode.Decompress) : body);
            }
        }

        [Fact]
        public void GetPersonalizedPagesMakesTheUsersCopyOnce()
        {
            var (owner, store, book) = StoreBook();
            var (user, token) = Host.Account();

            XElement first = Pages(token, book, store);
            Assert.Equal("0", (string)first.Element("Result"));
            long id = (long)first.Element("id");
            // The copy is a new project owned by the requesting user, with the store book as its
            // parent.
            Assert.Equal(user, Host.Sql("SELECT \"userID\" FROM \"UserProjects\" WHERE pk = @p0 AND \"parentProjectPK\" = @p1", id, book));
            Assert.Equal("Sports & Clubs", (string)first.Element("publishedUserProject").Element("sections").Element("section").Attribute("title"));
            UpdateTests.Update(token, id, 0, UpdateTests.AddBand);
            XElement again = Pages(token, book, store, true);
            // The second call returns the same copy, now holding the edit made through
            // UpdateTests, so no new copy was made.
            Assert.Equal(id, (long)again.Element("id"));
            Assert.Equal(new[] { "s1", "s9" }, again.Element("publishedUserProject").Element("sections").Elements().Select(s => (string)s.Attribute("id")));

            // A book key that isn't expected to exist gives Result 1; a store book with
            // personalization off gives 20.
            Assert.Equal("1", (string)Pages(token, book + 1000000, store).Element("Result"));
            var (_, closed, closedBook) = StoreBook(false);
            Assert.Equal("20", (string)Pages(token, closedBook, closed).Element("Result"));
        }

        [Fact]
        public void FinalizedBookIsShownAsPersonalUntilItIsDeleted()
        {
            var (owner, store, book) = StoreBook();
            var (user, token) = Host.Account();
            long id = (long)Pages(token, book, store).Element("id");
            // Reads data.personal[book] for this user; a missing entry comes back as null.
            Func<string, JToken> personal = q => JObject.Parse(Host.Get(q + "&token=" + token))["data"]["personal"][book.ToString()];

            // A different account's token is refused with Result 1, and the copy stays out of the
            // personal list.
            XElement refused = XElement.Parse(Host.Get("FinalizeUserProjectPersonalization.aspx?projectID=" + id + "&token=" + Host.Account().token));
            Assert.Equal("1", (string)refused.Element("Result"));
            Assert.Null(personal("BookDetailHandler.ashx?bookID=" + book));

            // This time the user's token is passed as tokenData. Order type 1 and the hard-cover
            // price of 40 come from the listing made by Host.Book.
            XElement done = XElement.Parse(Host.Get("FinalizeUserProjectPersonalization.aspx?projectID=" + id + "&tokenData=" + token));
            Assert.Equal("0", (string)done.Element("Result"));
            Assert.Equal("1", (string)done.Element("orderType"));
            Assert.Equal(id, (long)personal("BookDetailHandler.ashx?bookID=" + book)["id"]);
            Assert.Equal(40, (double)personal("StoreDetailHandler.ashx?includeBooks=true&path=" + Host.Sql("SELECT path FROM \"UserStores\" WHERE id = @p0", store))["prices"]["hardCover"]);

            Assert.True((bool)JObject.Parse(Host.Get("DeletePersonalBookHandler.ashx?bookID=" + book + "&token=" + token))["data"]);
            Assert.Null(personal("BookDetailHandler.ashx?bookID=" + book));
        }
    }
}
