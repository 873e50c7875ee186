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
        public static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../.."));
        static readonly HttpClient Client = new HttpClient(new HttpClientHandler { UseCookies = false });

        public static string Get(string path)
        {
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
            string email = Unique(first.ToLower()) + "@example.org";
            Post("CreateAccountHandler.ashx", new Dictionary<string, string> { ["email"] = email, ["password"] = "secret12", ["firstName"] = first, ["lastName"] = last });
            var data = Newtonsoft.Json.Linq.JObject.Parse(Post("AccountDetailHandler.ashx", new Dictionary<string, string> { ["email"] = email, ["password"] = "secret12" }))["data"];
            return ((string)data["userID"], (string)data["token"]);
        }

        public static string Unique(string prefix)
        {
            return prefix + Guid.NewGuid().ToString("N").Substring(0, 8);
        }
    }
}
