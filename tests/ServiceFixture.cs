/*
 * Builds the shared environment for the HTTP tests: a SQLite database rebuilt from the schema and
 * stub scripts, and a BackEndHost listening on a free loopback port. xUnit creates one
 * ServiceFixture for the "services" collection and passes it to each test class's constructor, so
 * every such test shares the host and the database, and rows added by one test stay for the rest.
 * Send makes one request with an optional body, bearer token, cookie and Accept header, and
 * buffers the reply; Json reads the reply back as an object. TestData also serves tests directly,
 * running SQL with positional @p0, @p1 parameters.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using Microsoft.Practices.EnterpriseLibrary.Data;
using WCFLib.Start;
using Xunit;

namespace WCFLib.Tests
{
    /// <summary>A fresh database from the shipped schema files, and the three services started in-process on a loopback port.</summary>
    public class ServiceFixture : IDisposable
    {
        public readonly BackEndHost Host;
        public readonly Uri BaseAddress;

        public ServiceFixture()
        {
            TestData.CreateDatabase();
            // Binding to port 0 makes the OS pick a free port, which is read and released so the
            // host can listen on it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            BaseAddress = new Uri("http://127.0.0.1:" + port + "/");
            Host = new BackEndHost(BaseAddress);
            Host.Open();
        }

        public HttpResponseMessage Send(HttpMethod method, string path, string body = null, string contentType = "application/json", string bearer = null, string cookie = null, string accept = "application/json")
        {
            // Cookie handling is off so that a Cookie header given here is sent exactly as
            // written.
            using (var client = new HttpClient(new HttpClientHandler { UseCookies = false }))
            {
                var request = new HttpRequestMessage(method, new Uri(BaseAddress, path));
                if (body != null)
                    request.Content = new StringContent(body, Encoding.UTF8);
                // A content type is set only when there is a body; passing null keeps
                // StringContent's default of text/plain in UTF-8.
                if (body != null && contentType != null)
                    request.Content.Headers.ContentType = System.Net.Http.Headers.MediaTypeHeaderValue.Parse(contentType);
                // TryAddWithoutValidation lets tests send malformed tokens and cookies that typed
                // headers would reject.
                if (bearer != null)
                    request.Headers.TryAddWithoutValidation("Authorization", "Bearer " + bearer);
                if (cookie != null)
                    request.Headers.TryAddWithoutValidation("Cookie", cookie);
                if (accept != null)
                    request.Headers.TryAddWithoutValidation("Accept", accept);
                HttpResponseMessage response = client.SendAsync(request).Result;
                // Buffering the content before the client is disposed keeps the body readable by
                // the caller afterwards.
                response.Content.LoadIntoBufferAsync().Wait();
                return response;
            }
        }

        /// <summary>The reply's JSON; a mobile reply is a JSON string holding the JSON, read through.</summary>
        public static Newtonsoft.Json.Linq.JObject Json(HttpResponseMessage response)
        {
            var token = Newtonsoft.Json.Linq.JToken.Parse(response.Content.ReadAsStringAsync().Result);
            // A body that is a JSON string is parsed a second time; a body that is neither an
            // object nor such a string makes the cast throw.
            return (Newtonsoft.Json.Linq.JObject)(token.Type == Newtonsoft.Json.Linq.JTokenType.String ? Newtonsoft.Json.Linq.JToken.Parse((string)token) : token);
        }

        public void Dispose()
        {
            Host.Dispose();
        }
    }

    /// <summary>
    /// Ties the collection name used by [Collection("services")] to the fixture, so those test
    /// classes share one instance and do not run in parallel with each other.
    /// </summary>
    [CollectionDefinition("services")]
    public class ServiceCollection : ICollectionFixture<ServiceFixture> { }

    /// <summary>The test database: created from src/schema.sql and stubs/stubs.sql, filled by each test's own SQL.</summary>
    public static class TestData
    {
        static readonly object gate = new object();
        /// <summary>
        /// The lock and the flag build the database once per AppDomain, however many fixtures or
        /// test classes call CreateDatabase.
        /// </summary>
        static bool created;

        public static void CreateDatabase()
        {
            lock (gate)
            {
                if (created) return;
                string dir = AppDomain.CurrentDomain.BaseDirectory;
                var db = Database.FromConfiguration();
                string file = new Mono.Data.Sqlite.SqliteConnectionStringBuilder(db.ConnectionString).DataSource;
                // Deleting the SQLite file first makes each run start from an empty database.
                if (File.Exists(file)) File.Delete(file);
                // Both scripts are joined and sent as one command.
                Execute(File.ReadAllText(Path.Combine(dir, "schema.sql")) + File.ReadAllText(Path.Combine(dir, "stubs.sql")));
                created = true;
            }
        }

        public static void Execute(string sql, params object[] values)
        {
            var db = Database.FromConfiguration();
            var cmd = db.GetSqlStringCommand(sql);
            // Parameters are positional: values[0] becomes @p0, values[1] becomes @p1, all typed
            // as Object.
            for (int i = 0; i < values.Length; i++)
                db.AddInParameter(cmd, "@p" + i, System.Data.DbType.Object, values[i]);
            db.ExecuteNonQuery(cmd);
        }

        public static object Scalar(string sql, params object[] values)
        {
            var db = Database.FromConfiguration();
            var cmd = db.GetSqlStringCommand(sql);
            for (int i = 0; i < values.Length; i++)
                db.AddInParameter(cmd, "@p" + i, System.Data.DbType.Object, values[i]);
            return db.ExecuteScalar(cmd);
        }
    }
}
