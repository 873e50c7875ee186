/*
 * Exercises the account handlers end to end through HTTP requests and direct SQL checks: creating
 * accounts, logging in, token checks, school relationships and store lists. Create and LogIn post
 * form fields and parse the JSON answer; the other tests read JSON or XML answers and compare
 * return codes, messages and rows. Each test makes its own accounts and unique names, so tests do
 * not depend on one another's data.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ServerYB.Tests
{
    public class AccountTests
    {
        static JObject Create(string email, string password, string tempToken = null)
        {
            // emailSignup is sent as "0", so the new account is expected to store false.
            var form = new Dictionary<string, string> { ["email"] = email, ["password"] = password, ["firstName"] = "Ann", ["lastName"] = "Lee", ["emailSignup"] = "0", ["siteID"] = "web" };
            if (tempToken != null) form["tempToken"] = tempToken;
            return JObject.Parse(Host.Post("CreateAccountHandler.ashx", form));
        }

        static JObject LogIn(string email, string password)
        {
            return JObject.Parse(Host.Post("AccountDetailHandler.ashx", new Dictionary<string, string> { ["email"] = email, ["password"] = password }));
        }

        [Fact]
        public void CreatedAccountLogsInAndItsTokenAnswersItsDetails()
        {
            // The address has upper-case letters so that the later lower-case login checks the
            // matching and the stored spelling.
            string email = Host.Unique("Ann") + "@Example.org";
            Create(email, "secret12");
            Assert.Equal(false, Host.Sql("SELECT \"emailSignup\" FROM \"Accounts\" WHERE \"emailAddress\" = @p0", email));
            // The account from Host.Account is checked for the opposite value, so the false above
            // is the form field's effect.
            Assert.Equal(true, Host.Sql("SELECT \"emailSignup\" FROM \"Accounts\" WHERE id = @p0", Host.Account().id));
            // The password must not be stored as given.
            Assert.NotEqual("secret12", Host.Sql("SELECT \"passwordHash\" FROM \"Accounts\" WHERE \"emailAddress\" = @p0", email));

            JObject login = LogIn(email.ToLower(), "secret12");
            // Logging in with the lower-case address still answers the address spelled as it was
            // created.
            Assert.Equal(email, (string)login["data"]["email"]);
            Assert.Equal("Lee", (string)login["data"]["lastName"]);
            string id = (string)login["data"]["userID"], token = (string)login["data"]["token"];
            Assert.NotNull(Host.Sql("SELECT \"lastLogin\" FROM \"Accounts\" WHERE id = @p0", id));

            JObject details = JObject.Parse(Host.Get("AccountDetailHandler.ashx?token=" + token));
            Assert.Equal(id, (string)details["data"]["userID"]);
            // A token with its first character removed must be refused with code 100.
            Assert.Equal(100, (int)JObject.Parse(Host.Get("AccountDetailHandler.ashx?token=" + token.Substring(1)))["returnCode"]);

            JObject wrong = LogIn(email, "secret13");
            // A wrong password gives code 101 and a message that does not say which of the two was
            // wrong.
            Assert.Equal(101, (int)wrong["returnCode"]);
            Assert.Equal("E-mail address or password could not be verified", (string)wrong["message"]);
        }

        /// <summary>
        /// Empty values give code 2 with a message; a malformed address gives 11 and a short or
        /// letters-only password 13, all without a message.
        /// </summary>
        [Theory]
        [InlineData("", "secret12", 2, "Cannot register an empty e-mail address")]
        [InlineData("not-an-address", "secret12", 11, null)]
        [InlineData("new@example.org", "", 2, "Password cannot be blank")]
        [InlineData("new@example.org", "abc", 13, null)]
        [InlineData("new@example.org", "lettersonly", 13, null)]
        public void CreateAccountChecksEmailAndPassword(string email, string password, int code, string message)
        {
            JObject answer = Create(email, password);
            Assert.Equal(code, (int)answer["returnCode"]);
            Assert.Equal(message, (string)answer["message"]);
        }

        [Fact]
        public void CreateAccountRefusesATemporaryAddressAgainAndABadTempToken()
        {
            string email = Host.Unique("tmp") + "@example.org";
            Create(email, "secret12");
            // Registering the same address again in upper case gives 12, so the duplicate check
            // ignores case.
            Assert.Equal(12, (int)Create(email.ToUpper(), "secret12")["returnCode"]);
            // A tempToken that cannot be read gives 10 even for a new address.
            Assert.Equal(10, (int)Create(Host.Unique("other") + "@example.org", "secret12", "not-a-token")["returnCode"]);
        }

        [Fact]
        public void HandlersThatNeedATokenRefuseNoneAndABadOne()
        {
            // No token, a malformed token and a second handler all give the same code 20.
            Assert.Equal(20, (int)JObject.Parse(Host.Get("DeleteStoreHandler.ashx?storePath=x"))["returnCode"]);
            Assert.Equal(20, (int)JObject.Parse(Host.Get("DeleteStoreHandler.ashx?storePath=x&token=abc"))["returnCode"]);
            Assert.Equal(20, (int)JObject.Parse(Host.Get("RemoveBookHandler.ashx?storePath=x&bookID=1"))["returnCode"]);
        }

        [Fact]
        public void AccountRelationshipStoresAndListsTheAccountsSchools()
        {
            var (id, token) = Host.Account();
            long a = (long)Host.Sql("INSERT INTO \"Schools\" (name) VALUES ('Alder High') RETURNING id");
            long b = (long)Host.Sql("INSERT INTO \"Schools\" (name) VALUES ('Birch Academy') RETURNING id");
            string query = "AccountRelationship.aspx?installationID=" + Host.InstallationID + "&token=" + token;

            // Birch is linked first so that the answer's order shows sorting by school name, not
            // by insertion.
            Host.Get(query + "&schoolID=" + b + "&relationship=alumni");
            XElement answer = XElement.Parse(Host.Get(query + "&schoolID=" + a + "&relationship=parent"));

            Assert.Equal("0", (string)answer.Element("Result"));
            Assert.Equal(new[] { "Alder High:parent", "Birch Academy:alumni" },
                answer.Descendants("relationship").Select(r => (string)r.Element("schoolName") + ":" + (string)r.Element("type")));
            // A bad token gives Result 10, and a schoolID that is not a number gives 1.
            Assert.Equal("10", (string)XElement.Parse(Host.Get("AccountRelationship.aspx?installationID=" + Host.InstallationID + "&token=x"))
                .Element("Result"));
            Assert.Equal("1", (string)XElement.Parse(Host.Get(query + "&schoolID=abc")).Element("Result"));
        }

        [Fact]
        public void GetUserStoresAnswersTheAccountsStoresByName()
        {
            var (id, token) = Host.Account();
            string apple = Host.Unique("Apple");
            // Three stores for one account, one of them deleted; only Apple gets the path that the
            // logo is uploaded to.
            foreach (var (name, deleted) in new[] { ("Zebra", false), ("Apple", false), ("Gone", true) })
                Host.Sql("INSERT INTO \"UserStores\" (id, \"userID\", name, path, \"isDeleted\") VALUES (@p0, @p1, @p2, @p3, @p4)",
                    System.Guid.NewGuid(), id, name, name == "Apple" ? apple : Host.Unique(name), deleted);
            UploadTests.Upload(apple, "logo.png", 30, 20);

            XElement answer = XElement.Parse(Host.Get("Services/Store/GetUserStores.aspx?token=" + token));

            // The deleted store is left out and the others come back sorted by name.
            Assert.Equal(new[] { "Apple", "Zebra" }, answer.Descendants("store").Select(s => (string)s.Element("name")));
            string logo = (string)answer.Descendants("logoURL").First();
            // The logo URL matches StoreDetailHandler's for the same store, and fetching it gives
            // back the uploaded 30 by 20 image.
            Assert.Equal((string)JObject.Parse(Host.Get("StoreDetailHandler.ashx?token=" + token))["data"][0]["logoURL"], logo);
            Assert.Equal(new System.Drawing.Size(30, 20), UploadTests.Fetch(logo));
            // A store without a logo answers an empty logoURL, and a call with no token gives
            // Result 10.
            Assert.Equal("", (string)answer.Descendants("logoURL").Last());
            Assert.Equal("10", (string)XElement.Parse(Host.Get("Services/Store/GetUserStores.aspx")).Element("Result"));
        }
    }
}
