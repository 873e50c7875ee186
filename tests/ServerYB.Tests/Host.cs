/*
 * Gives the integration tests one place to reach the running server and its PostgreSQL database.
 * Blocking HTTP helpers post forms or raw content to paths under the local base URL, and Sql runs
 * one parameterised statement on a fresh connection each time. Account, Store and Book build
 * fixtures: Account goes through the server's own handlers, while Store and Book insert rows
 * directly. Unique adds a random suffix to names so repeated runs don't collide. A usual setup
 * calls Account first, then Store with the new user id, then Book with the store id.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using Npgsql;

namespace ServerYB.Tests
{
    /// <summary>The started host and its database, as a client and a test see them.</summary>
    public static class Host
    {
        public const string Url = "http://127.0.0.1:8080/";
        public const string Db = "Host=127.0.0.1;Port=5432;Database=yearbook;Username=yearbook;Password=yearbook";
        /// <summary>
        /// Five directory levels above the test assembly's base directory, resolved to an absolute
        /// path.
        /// </summary>
        public static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../.."));
        /// <summary>
        /// With cookies off, cookies from responses are neither kept nor resent, so no call
        /// inherits a session from an earlier one.
        /// </summary>
        static readonly HttpClient Client = new HttpClient(new HttpClientHandler { UseCookies = false });

        public static string Get(string path)
        {
            // GetStringAsync throws on a non-success status, while both Post overloads read the
            // body whatever the status is.
            return Client.GetStringAsync(Url + path).Result;
        }

        public static string Post(string path, Dictionary<string, string> form)
        {
            return Client.PostAsync(Url + path, new FormUrlEncodedContent(form)).Result.Content.ReadAsStringAsync().Result;
        }

        public static string Post(string path, HttpContent content)
        {
            return Client.PostAsync(Url + path, content).Result.Content.ReadAsStringAsync().Result;
        }

        /// <summary>Runs sql with @p0, @p1, … and answers the first column of the first row.</summary>
        public static object Sql(string sql, params object[] args)
        {
            using (var conn = new NpgsqlConnection(Db))
            {
                conn.Open();
                using (var cmd = new NpgsqlCommand(sql, conn))
                {
                    // A null argument is sent as DBNull so it becomes SQL NULL. ExecuteScalar
                    // answers null when the statement yields no row.
                    for (int i = 0; i < args.Length; i++)
                        cmd.Parameters.AddWithValue("p" + i, args[i] ?? DBNull.Value);
                    return cmd.ExecuteScalar();
                }
            }
        }

        public const string InstallationID = "6f1c2b0e-4a57-4c1e-9d38-2b7f0e5a9c11";

        /// <summary>Creates an account through CreateAccountHandler and logs it in: answers its id and token.</summary>
        public static (string id, string token) Account(string first = "Ann", string last = "Lee")
        {
            // The name is lower-cased and given eight random hex digits, so every call registers
            // an email that isn't taken.
            string email = Unique(first.ToLower()) + "@example.org";
            Post("CreateAccountHandler.ashx", new Dictionary<string, string> { ["email"] = email, ["password"] = "secret12", ["firstName"] = first, ["lastName"] = last });
            // Logs in with the same credentials; the answer's data object carries the new user's
            // id and token.
            var data = Newtonsoft.Json.Linq.JObject.Parse(Post("AccountDetailHandler.ashx", new Dictionary<string, string> { ["email"] = email, ["password"] = "secret12" }))["data"];
            return ((string)data["userID"], (string)data["token"]);
        }

        public static System.Guid Store(string ownerID, string name, string path)
        {
            var id = System.Guid.NewGuid();
            Sql("INSERT INTO \"UserStores\" (id, \"userID\", name, path, \"modificationTimestamp\") VALUES (@p0, @p1, @p2, @p3, now())", id, ownerID, name, path);
            return id;
        }

        /// <summary>
        /// {0} takes the project name. The escaped ampersand makes the first section title read
        /// back as "Sports &amp; Clubs", and the two sections have types 2 and 5.
        /// </summary>
        public const string ProjectXml = "<project><name>{0}</name><preferences><coverType hard=\"true\" soft=\"false\" eBook=\"true\"/></preferences>"
            + "<sections><section type=\"2\" id=\"s1\" title=\"Sports &amp; Clubs\"/><section type=\"5\" id=\"s2\" title=\"Portraits\"/></sections></project>";

        /// <summary>A project of ownerID, listed in store at path when store is given.</summary>
        public static long Book(string ownerID, string title, System.Guid? store = null, string path = null, int flags = 0)
        {
            long pk = (long)Sql("INSERT INTO \"UserProjects\" (\"userID\", \"clientID\", \"projectTitle\", \"projectXML\", flags) VALUES (@p0, @p1, @p2, @p3, @p4) RETURNING pk",
                ownerID, Unique("c"), title, string.Format(ProjectXml, title), flags);
            // The listing turns ordering on, with order type 1 and a hard-cover retail price of
            // 40, which later tests read back. Its path defaults to the lower-cased title.
            if (store != null)
                Sql("INSERT INTO \"UserProjectStores\" (\"storeID\", \"projectPK\", path, \"orderEnabled\", \"orderType\", \"hardRetail\") VALUES (@p0, @p1, @p2, true, 1, 40)",
                    store.Value, pk, path ?? title.ToLower());
            return pk;
        }

        public static string Unique(string prefix)
        {
            // Eight hex digits of a new GUID, e.g. prefix "st" gives a ten-character name.
            return prefix + Guid.NewGuid().ToString("N").Substring(0, 8);
        }
    }
}
