/*
 * Checks the store and book detail handlers, path availability, book transactions and order
 * existence through HTTP requests against rows made with Host helpers and SQL. Each test builds
 * its own account, stores and books under unique paths and reads the JSON answers. One test polls
 * the database because the handler writes cover options after it has already answered.
 */
using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ServerYB.Tests
{
    public class DetailTests
    {
        [Fact]
        public void StoreDetailJoinsCommonPersonalAndManageOrFallsBackToTheStores()
        {
            var (user, token) = Host.Account();
            string path = Host.Unique("st");
            Guid store = Host.Store(user, "Zulu Store", path);
            // A second store without books, named so it sorts first, checks which lists leave out
            // stores that have no books.
            Guid empty = Host.Store(user, "Alpha Store", Host.Unique("em"));
            // Beta is made before Alpha so the expected order a, b shows sorting by name.
            long b = Host.Book(user, "Beta", store), a = Host.Book(user, "Alpha", store);
            Host.Sql("UPDATE \"UserStores\" SET \"thumbUrl\" = 'logo.png' WHERE id = @p0", store);

            JObject all = JObject.Parse(Host.Get("StoreDetailHandler.ashx?includeBooks=true&token=" + token));
            var common = (JArray)all["data"]["common"];
            // With includeBooks only the store holding books is in common.
            Assert.Equal(store.ToString(), (string)common.Single()["id"]);
            Assert.Equal(new[] { a, b }, common[0]["books"].Select(x => (long)x["id"]));
            // The stored thumbUrl is answered as a full URL under the assets prefix with a t query
            // parameter.
            Assert.StartsWith("http://127.0.0.1:8080/assets/logo.png?t=", (string)common[0]["logoURL"]);
            Assert.True((bool)all["data"]["manage"][a.ToString()]["userHasAnyStore"]);
            Assert.Empty((JObject)all["data"]["personal"]);

            // An unknown path or a userID with no token gives an empty common list.
            JObject none = JObject.Parse(Host.Get("StoreDetailHandler.ashx?includeBooks=true&path=" + Host.Unique("x")));
            Assert.Empty((JArray)none["data"]["common"]);
            Assert.Empty((JArray)JObject.Parse(Host.Get("StoreDetailHandler.ashx?includeBooks=true&userID=" + user))["data"]["common"]);

            JObject stores = JObject.Parse(Host.Get("StoreDetailHandler.ashx?token=" + token));
            // Without includeBooks, data is the plain list of stores, sorted by name, including
            // the one without books.
            Assert.Equal(new[] { empty, store }, stores["data"].Select(s => (Guid)s["id"]));
        }

        [Theory]
        [InlineData("bookID={a}")]
        [InlineData("bookPath=ALPHA&storePath={path}")]
        [InlineData("storeID={store}")]
        [InlineData("storePath={path}")]
        [InlineData("token={token}")]
        public void BookDetailMatchesEachWayOfNamingBooks(string query)
        {
            var (user, token) = Host.Account();
            string path = Host.Unique("st");
            Guid store = Host.Store(user, "Store", path);
            long a = Host.Book(user, "Alpha", store);
            long b = Host.Book(user, "Beta", store);
            Host.Book(Host.Account().id, "Other", Host.Store(Host.Account().id, "Other", Host.Unique("o")));
            bool one = query.StartsWith("book");

            // The store path is sent in upper case to check that matching ignores case.
            JObject answer = JObject.Parse(Host.Get("BookDetailHandler.ashx?" + query.Replace("{a}", a.ToString())
                .Replace("{path}", path.ToUpper()).Replace("{store}", store.ToString()).Replace("{token}", token)));

            // Ids are sorted before comparing, so the answer's order does not matter here.
            Assert.Equal(one ? new[] { a } : new[] { a, b }, answer["data"]["common"].Select(x => (long)x["id"]).OrderBy(x => x));
        }

        [Fact]
        public void BookDetailGivesSectionsOrStoresTheCoverOptionsOfABookWithoutCovers()
        {
            var (user, token) = Host.Account();
            long a = Host.Book(user, "Alpha", Host.Store(user, "Store", Host.Unique("st")));
            // The book starts with a coverOptions row of 0.
            Host.Sql("INSERT INTO \"UserProjectOptions\" VALUES (@p0, 0)", a);

            JObject sections = JObject.Parse(Host.Get("BookDetailHandler.ashx?includeSections=true&bookID=" + a));
            Assert.Equal(new[] { "Sports & Clubs", "Portraits" }, sections["data"]["common"][0]["sections"].Select(s => (string)s["name"]));

            JObject plain = JObject.Parse(Host.Get("BookDetailHandler.ashx?bookID=" + a));
            // The plain answer reports cover 3 at once.
            Assert.Equal(3, (int)plain["data"]["common"][0]["cover"]);
            object options = null;
            // Polls at most 50 times, 100 ms apart, about 5 seconds, because the stored options
            // are updated after the answer.
            for (int i = 0; i < 50 && !Equals(options, 5); i++, System.Threading.Thread.Sleep(100))
                options = Host.Sql("SELECT \"coverOptions\" FROM \"UserProjectOptions\" WHERE \"userProjectPK\" = @p0", a);
            Assert.Equal(5, options); // hard cover and eBook, from the project's preferences
        }

        [Fact]
        public void PathAvailableChecksReservedAndUsedPaths()
        {
            string user = Host.Account().id, path = Host.Unique("st"), gone = Host.Unique("gone");
            Guid store = Host.Store(user, "Store", path);
            Host.Sql("UPDATE \"UserStores\" SET \"isDeleted\" = true WHERE id = @p0", Host.Store(user, "Gone", gone));
            long a = Host.Book(user, "Alpha", store, "alpha");
            Func<string, bool> free = q => (bool)JObject.Parse(Host.Get("PathAvailableHandler.ashx?" + q))["data"];

            // A used path is taken in any case, the word Store is refused, and a deleted store's
            // path is free again.
            Assert.False(free("path=" + path.ToUpper()));
            Assert.False(free("path=Store"));
            Assert.True(free("path=" + gone));
            string json = Host.Get("PathAvailableHandler.ashx?path=" + gone);
            // A callback wraps the JSON as cb(...); while a callback containing a space is ignored
            // and plain JSON comes back.
            Assert.Equal("cb(" + json + ");", Host.Get("PathAvailableHandler.ashx?callback=cb&path=" + gone));
            Assert.Equal(json, Host.Get("PathAvailableHandler.ashx?callback=cb%20x&path=" + gone));
            Assert.True(free("path=" + Host.Unique("new")));
            // Inside a store, a book path is taken unless pk is that book's own key, and settings
            // is refused even though no book has it.
            Assert.False(free("path=ALPHA&storeID=" + store + "&pk=0"));
            Assert.True(free("path=alpha&storeID=" + store + "&pk=" + a));
            Assert.False(free("path=settings&storeID=" + store + "&pk=0"));
        }

        [Fact]
        public void BookTransactionsAnswerTheOrdersOfTheBookOrTheError()
        {
            var (user, token) = Host.Account();
            string path = Host.Unique("st");
            long a = Host.Book(user, "Alpha", Host.Store(user, "Store", path), "alpha");
            string order = Host.Unique("O");
            Host.Sql("INSERT INTO \"Orders\" (\"orderNumber\", \"projectPK\", \"firstName\") VALUES (@p0, @p1, 'Kim')", order, a);
            // The expected amounts 80 and 10 equal the product of each row's last two values.
            Host.Sql("INSERT INTO \"OrderItems\" VALUES (@p0, 1, 'YBHARD', 1, 2, 40), (@p0, 2, 'YBEBOOK', 4, 1, 10)", order);

            JArray rows = JArray.Parse(Host.Get("BookTransactionsHandler.ashx?bookPath=Alpha&storePath=" + path + "&token=" + token));
            Assert.Equal(new[] { "YBHARD:80", "YBEBOOK:10" }, rows.Select(r => (string)r["vellevanSKU"] + ":" + (double)r["amount"]));
            // A missing bookPath and a missing token each give an error text instead of rows.
            Assert.Contains("'bookPath' parameters are required", Host.Get("BookTransactionsHandler.ashx?storePath=" + path + "&token=" + token));
            Assert.Contains("not logged in", Host.Get("BookTransactionsHandler.ashx?bookPath=alpha&storePath=" + path));
        }

        [Fact]
        public void OrdersExistForOrdersOrPreOrders()
        {
            string user = Host.Account().id;
            Guid store = Host.Store(user, "Store", Host.Unique("st"));
            long ordered = Host.Book(user, "A", store), preOrdered = Host.Book(user, "B", store), neither = Host.Book(user, "C", store);
            Host.Sql("INSERT INTO \"Orders\" (\"orderNumber\", \"projectPK\") VALUES (@p0, @p1)", Host.Unique("O"), ordered);
            Host.Sql("INSERT INTO \"UserProjectStorePreOrders\" (\"preOrderNumber\", \"storeID\", \"projectPK\") VALUES (@p0, @p1, @p2)", Host.Unique("P"), store, preOrdered);
            Func<long, bool> exist = pk => (bool)JObject.Parse(Host.Get("OrdersExistHandler.ashx?bookID=" + pk))["data"];

            // A row in Orders or in UserProjectStorePreOrders makes the answer true; a book with
            // neither gives false.
            Assert.True(exist(ordered));
            Assert.True(exist(preOrdered));
            Assert.False(exist(neither));
        }
    }
}
