/*
 * Drives the store and book management handlers through form posts and checks the rows they leave.
 * The tests cover saving and deleting stores, a book's ordering options and addresses, removing a
 * book from a store, deleting a personal copy, and the data context's cache-currency checks. Post
 * adds the token to alternating name and value arguments. Books lists a store's listings as
 * key:path so membership and paths compare as one string.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using VellevanX.Core.DBContext;
using Xunit;

namespace ServerYB.Tests
{
    public class SaveTests
    {
        static JObject Post(string handler, string token, params string[] pairs)
        {
            var form = new Dictionary<string, string> { ["token"] = token };
            // Pairs alternate name, then value; a later duplicate name overwrites the earlier one,
            // including token.
            for (int i = 0; i < pairs.Length; i += 2) form[pairs[i]] = pairs[i + 1];
            return JObject.Parse(Host.Post(handler, form));
        }

        static string Books(Guid store)
        {
            // Ordered by project key so expected strings follow creation order, e.g. "12:a,13:b".
            // Empty when the store lists nothing.
            return (string)Host.Sql("SELECT coalesce(string_agg(\"projectPK\" || ':' || path, ',' ORDER BY \"projectPK\"), '') FROM \"UserProjectStores\" WHERE \"storeID\" = @p0", store);
        }

        [Fact]
        public void SaveStoreCreatesAndUpdatesTheStoreAndItsBooks()
        {
            var (user, token) = Host.Account();
            long a = Host.Book(user, "A"), b = Host.Book(user, "B"), c = Host.Book(user, "C");
            string path = Host.Unique("st");

            // Without an id the handler creates the store and answers its new id. Books and
            // bookPaths pair up by position.
            Guid id = (Guid)Post("SaveStoreHandler.ashx", token, "name", "Club Store", "path", path, "postalCode", "10001", "socialDisabled", "0",
                "contactInfo", "office", "books", a + "," + b, "bookPaths", "a,b")["data"];
            Assert.Equal(user, Host.Sql("SELECT \"userID\" FROM \"UserStores\" WHERE id = @p0 AND name = 'Club Store' AND \"socialDisabled\" AND \"contactInfo\" = 'office'", id));
            Assert.Equal(a + ":a," + b + ":b", Books(id));

            // Saving with the id replaces the store's books, so a drops out and b takes its new
            // path.
            Assert.Equal(id, (Guid)Post("SaveStoreHandler.ashx", token, "id", id.ToString(), "name", "Renamed", "path", path, "books", b + "," + c, "bookPaths", "bee,c")["data"]);
            // Another account can't update the store, and the name stays as the owner saved it.
            Assert.Equal("Store could not be found", (string)Post("SaveStoreHandler.ashx", Host.Account().token, "id", id.ToString(), "name", "Taken", "path", path)["message"]);
            Assert.Equal("Renamed", Host.Sql("SELECT name FROM \"UserStores\" WHERE id = @p0", id));
            Assert.Equal(b + ":bee," + c + ":c", Books(id));

            // One book with two paths is refused.
            JObject mismatch = Post("SaveStoreHandler.ashx", token, "name", "X", "path", Host.Unique("x"), "books", a.ToString(), "bookPaths", "a,b");
            Assert.Equal("Book-paths mismatch", (string)mismatch["message"]);
        }

        [Fact]
        public void DeleteStoreMarksItDeletedFreesItsPathAndDropsItsBooks()
        {
            var (user, token) = Host.Account();
            string path = Host.Unique("st");
            Guid store = Host.Store(user, "Store", path);
            Host.Book(user, "A", store);

            // The path is sent upper-cased, so the lookup ignores case.
            Assert.True((bool)Post("DeleteStoreHandler.ashx", token, "storePath", path.ToUpper())["data"]);
            // The deleted store's path is replaced by its own id, which frees the original path.
            Assert.Equal(store.ToString(), Host.Sql("SELECT path FROM \"UserStores\" WHERE id = @p0 AND \"isDeleted\"", store));
            Assert.Equal("", Books(store));
            // A second delete finds no store at that path.
            Assert.Equal("No store was found for your account at '" + path + "'", (string)Post("DeleteStoreHandler.ashx", token, "storePath", path)["message"]);
        }

        [Fact]
        public void SaveBookSetsOrderingLaminationAndAddressesByItsRules()
        {
            var (user, token) = Host.Account();
            string path = Host.Unique("st");
            Guid store = Host.Store(user, "Store", path);
            long a = Host.Book(user, "A", store);
            string[] book = { "id", a.ToString(), "storePath", path, "canOrder", "true", "orderType", "2" };

            Assert.Equal("Book could not be found", (string)Post("SaveBookHandler.ashx", Host.Account().token, book)["message"]);
            // The owner is refused immediate ordering while the project flags are 0. Setting flags
            // to 1 below lets the same request through.
            Assert.Equal("Cannot enable immediate ordering on books with unlocked sections", (string)Post("SaveBookHandler.ashx", token, book)["message"]);

            Host.Sql("UPDATE \"UserProjects\" SET flags = 1 WHERE pk = @p0", a);
            Post("SaveBookHandler.ashx", token, book.Concat(new[] { "canBulkShip", "true", "coverLamination", "2", "payName", "Ann", "payCity", "Omaha", "shipName", "School", "shipCountry", "US" }).ToArray());
            // Reads order type, lamination and bulk shipping as one text; the boolean is
            // normalized so it reads "2 2 True".
            Assert.Equal("2 2 True", string.Join(" ", Host.Sql("SELECT \"orderType\" || ' ' || \"coverLamination\" || ' ' || \"enableBulkShipping\" FROM \"UserProjectStores\" WHERE \"projectPK\" = @p0", a)).Replace("true", "True"));
            // Pay fields become a type-1 address and ship fields a type-2 one; fields not sent
            // read back as empty.
            Assert.Equal("1:Ann:Omaha:,2:School::US", Host.Sql("SELECT string_agg(type || ':' || name || ':' || coalesce(city, '') || ':' || coalesce(\"countryISOCode\", ''), ',' ORDER BY type) FROM \"UserStoreAddresses\" WHERE \"projectPK\" = @p0", a));

            Host.Sql("INSERT INTO \"UserProjectStorePreOrders\" (\"preOrderNumber\", \"storeID\", \"projectPK\") VALUES (@p0, @p1, @p2)", Host.Unique("P"), store, a);
            // Without canOrder the request turns ordering off, which an outstanding pre-order
            // blocks.
            Assert.Equal("Cannot disable ordering while there are outstanding pre-orders", (string)Post("SaveBookHandler.ashx", token, "id", a.ToString(), "storePath", path)["message"]);
        }

        [Fact]
        public void RemoveBookTakesTheBookOutOfTheStore()
        {
            var (user, token) = Host.Account();
            string path = Host.Unique("st");
            Guid store = Host.Store(user, "Store", path);
            long a = Host.Book(user, "A", store), b = Host.Book(user, "B", store);

            Assert.Equal("Book " + b + " in " + path + " could not be found", (string)Post("RemoveBookHandler.ashx", Host.Account().token, "storePath", path, "bookID", b.ToString())["message"]);
            Assert.True((bool)Post("RemoveBookHandler.ashx", token, "storePath", path, "bookID", a.ToString())["data"]);
            // Only b remains, with the path Host.Book derived from its lower-cased title.
            Assert.Equal(b + ":b", Books(store));
            JObject unknown = Post("RemoveBookHandler.ashx", token, "storePath", path, "bookID", a.ToString());
            // Removing the same book again answers return code 2 with the not-found message.
            Assert.Equal(2, (int)unknown["returnCode"]);
            Assert.Equal("Book " + a + " in " + path + " could not be found", (string)unknown["message"]);
        }

        [Fact]
        public void DeletePersonalBookUnpublishesTheUsersCopies()
        {
            var (owner, _) = Host.Account();
            var (user, token) = Host.Account();
            Guid store = Host.Store(owner, "Store", Host.Unique("st"));
            long a = Host.Book(owner, "A", store);
            // A published copy of the owner's book for the second user, inserted directly.
            Host.Sql("INSERT INTO \"UserProjects\" (\"userID\", \"parentProjectPK\", \"storeID\", \"publishedTimestamp\") VALUES (@p0, @p1, @p2, now())", user, a, store);

            Assert.True((bool)Post("DeletePersonalBookHandler.ashx", token, "bookID", a.ToString())["data"]);
            Assert.Equal(0L, Host.Sql("SELECT count(*) FROM \"PersonalBookDetails\"(@p0)", user));
            // With no copy left, a second delete answers false.
            Assert.False((bool)Post("DeletePersonalBookHandler.ashx", token, "bookID", a.ToString())["data"]);
        }

        [Fact]
        public void CacheCurrencyFollowsTheModificationTimes()
        {
            var db = new VellevanXDataContext(Host.Db);
            string user = Host.Account().id;
            Guid store = Host.Store(user, "Store", Host.Unique("st"));
            long a = Host.Book(user, "A", store);
            // The cutoff comes from the database clock, the same clock that now() uses for the
            // timestamps compared below.
            DateTime asOf = (DateTime)Host.Sql("SELECT now()::timestamp");

            Assert.True(db.IsBookDataCurrentForStore(store, asOf));
            // Each later change makes the matching check report stale data: a store modification
            // here, then a new copy of the book, then a new order.
            Host.Sql("UPDATE \"UserStores\" SET \"modificationTimestamp\" = now() WHERE id = @p0", store);
            Assert.False(db.IsBookDataCurrentForStore(store, asOf));
            Assert.False(db.IsBookDataCurrentForUser(user, asOf));

            Assert.True(db.IsBookPersonalizationCurrentForID(a, asOf));
            Host.Sql("INSERT INTO \"UserProjects\" (\"userID\", \"parentProjectPK\", \"storeID\") VALUES ('someone', @p0, @p1)", a, store);
            Assert.False(db.IsBookPersonalizationCurrentForID(a, asOf));

            Assert.True(db.IsBookManagementCurrentForUser(user, asOf));
            Host.Sql("INSERT INTO \"Orders\" (\"orderNumber\", \"projectPK\", \"storeID\") VALUES (@p0, @p1, @p2)", Host.Unique("O"), a, store);
            Assert.False(db.IsBookManagementCurrentForUser(user, asOf));
        }
    }
}
