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
        static readonly HttpClient Client = new HttpClient();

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

        public static string Unique(string prefix)
        {
            return prefix + Guid.NewGuid().ToString("N").Substring(0, 8);
        }
    }
}
