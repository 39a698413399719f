/*
 * Connects the server's virtual-connection layer to two back ends that are not driven by plain
 * SQL: Google BigQuery over its REST API, and MongoDB through its .NET driver. For BigQuery,
 * Connect checks the settings and fetches an OAuth token, BqCommand.Run sends the command text to
 * either Datasets or Query, and every REST request goes through Call, which attaches a token from
 * a cache keyed by key file. Query posts the job, polls until it finishes, builds typed columns
 * from the returned schema and pages rows in through Cell. For MongoDB, MongoDialect builds the
 * connection URI and reads databases, collections and sampled fields from the client that
 * MongoConnection creates and pings.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using MongoDB.Bson;
using MongoDB.Driver;

namespace Setu.Server
{
    /// <summary>
    /// Google BigQuery, spoken to through its public REST API: POST a query, then page the
    /// results back into a DataTable. Authentication is a service-account key file; signing
    /// the OAuth assertion takes one RSA-SHA256 call. Query(sql) returns the rows directly.
    /// </summary>
    public class BqConnection : VirtualConnection
    {
        /// <summary>
        /// One client is shared by every instance, so the ten-minute timeout covers token requests,
        /// polls and page fetches alike, on top of any per-query deadline.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };

        // access token cached per key file; Google issues them for an hour.
        private static readonly Dictionary<string, (string Token, DateTime Expires)> Tokens = new Dictionary<string, (string Token, DateTime Expires)>();

        private readonly string _project;   // Host box
        private readonly string _key;       // path to the service-account JSON
        private readonly string _dataset;   // optional default dataset
        private readonly string _location;  // optional job location

        /// <summary>
        /// Only stores the settings; nothing is checked or fetched until Connect runs.
        /// </summary>
        public BqConnection(string project, string keyFile, string dataset, string location)
        {
            _project = project;
            _key = keyFile;
            _dataset = dataset;
            _location = location;
        }

        public override string DataSource { get { return _project; } }
        /// <summary>
        /// A null dataset shows as an empty string, so callers never see null here.
        /// </summary>
        public override string Database { get { return _dataset ?? ""; } }
        public override string ServerVersion { get { return "BigQuery"; } }

        protected override DbCommand CreateDbCommand() { return new BqCommand(this); }

        /// <summary>
        /// The checks run in order, so a blank project is reported before a missing key file, and
        /// the token request happens only when both are present.
        /// </summary>
        protected override void Connect()
        {
            if (string.IsNullOrWhiteSpace(_project)) throw new Exception("Enter the BigQuery project ID in the Host box.");
            if (string.IsNullOrWhiteSpace(_key) || !File.Exists(_key)) throw new Exception("The service-account key file was not found: " + _key);
            Token(); // proves the key is usable before we go building tables from it
        }

        // ---- authentication ----------------------------------------------

        private static string B64(byte[] b) { return Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_'); }

        /// <summary>
        /// Returns a cached token while more than a minute of its life remains; otherwise it signs
        /// a JWT with the key file's private key and swaps it for a fresh access token. The lock is
        /// held through the whole network round trip, so concurrent callers wait and then find the
        /// new entry rather than each signing in.
        /// </summary>
        private string Token()
        {
            lock (Tokens)
            {
                if (Tokens.TryGetValue(_key, out var hit) && hit.Expires > DateTime.UtcNow.AddMinutes(1)) return hit.Token;

                var k = JsonNode.Parse(File.ReadAllText(_key)) as JsonObject ?? throw new Exception("The key file is not valid JSON.");
                // token_uri from the key file is used both as the JWT audience and as the address
                // the assertion is posted to; only when it is absent does the built-in endpoint
                // apply.
                var email = k["client_email"]?.ToString(); var pem = k["private_key"]?.ToString(); var aud = k["token_uri"]?.ToString() ?? "https://oauth2.googleapis.com/token";
                if (email == null || pem == null) throw new Exception("This is not a service-account key file (client_email / private_key missing).");

                // The assertion asks for one hour of validity, starting from the current Unix time
                // in seconds.
                var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                var head = B64(Encoding.UTF8.GetBytes("{\"alg\":\"RS256\",\"typ\":\"JWT\"}"));
                var claim = B64(Encoding.UTF8.GetBytes(new JsonObject
                {
                    ["iss"] = email,
                    ["scope"] = "https://www.googleapis.com/auth/bigquery",
                    ["aud"] = aud,
                    ["iat"] = now,
                    ["exp"] = now + 3600
                }.ToJsonString()));

                using (var rsa = RSA.Create())
                {
                    rsa.ImportFromPem(pem);
                    // The signature covers the base64url header and claim joined by a dot; B64
                    // strips padding and swaps + and / because JWT segments must be URL-safe.
                    var sig = B64(rsa.SignData(Encoding.UTF8.GetBytes(head + "." + claim),
                        HashAlgorithmName.SHA256,
                        RSASignaturePadding.Pkcs1));

                    var form = new FormUrlEncodedContent(new Dictionary<string, string>
                    {
                        ["grant_type"] = "urn:ietf:params:oauth:grant-type:jwt-bearer",
                        ["assertion"] = head + "." + claim + "." + sig
                    });
                    var resp = Http.PostAsync(aud, form).GetAwaiter().GetResult();
                    var body = resp.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                    if (!resp.IsSuccessStatusCode) throw new Exception("Google sign-in failed: " + body);
                    var tok = JsonNode.Parse(body)!;
                    var access = tok["access_token"].ToString();
                    // Expiry follows the server's expires_in, falling back to 3600 seconds, so
                    // with a one-minute margin a one-hour token is reused for about 59 minutes.
                    Tokens[_key] = (access, DateTime.UtcNow.AddSeconds(int.Parse(tok["expires_in"]?.ToString() ?? "3600")));
                    return access;
                }
            }
        }

        // ---- REST ----------------------------------------------------------

        private JsonNode Call(HttpMethod m, string url, JsonNode body)
        {
            // Every call fetches the token through Token, so a token that lapses during a long
            // poll is renewed before the next request.
            var req = new HttpRequestMessage(m, url);
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Token());
            if (body != null) req.Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");
            var resp = Http.SendAsync(req).GetAwaiter().GetResult();
            var text = resp.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            if (!resp.IsSuccessStatusCode)
            {
                var msg = text;
                // Prefers the error.message text from a JSON error body; if the body is not JSON
                // or has no message, the raw response text is used instead.
                try { msg = JsonNode.Parse(text)?["error"]?["message"]?.ToString() ?? text; } catch { }
                throw new Exception(msg);
            }
            return JsonNode.Parse(text)!;
        }

        /// <summary>The datasets in the project; the @@datasets command returns these.</summary>
        public DataTable Datasets()
        {
            var t = new DataTable();
            t.Columns.Add("name", typeof(string));
            string token = null;
            // Pages of up to 1000 datasets are fetched until the response carries no
            // nextPageToken, so a project with 2500 datasets takes three calls.
            do
            {
                var j = Call(HttpMethod.Get, "https://bigquery.googleapis.com/bigquery/v2/projects/" + Uri.EscapeDataString(_project)
                    + "/datasets?maxResults=1000" + (token == null ? "" : "&pageToken=" + Uri.EscapeDataString(token)), null);
                if (j["datasets"] is JsonArray arr)
                    foreach (var d in arr) t.Rows.Add(d["datasetReference"]?["datasetId"]?.ToString());
                token = j["nextPageToken"]?.ToString();
            } while (token != null);
            return t;
        }

        /// <summary>
        /// Posts the SQL as a standard-SQL job, waits for it, then turns the schema and row pages
        /// into a DataTable. A result with no schema fields becomes a one-row table holding the
        /// affected-row count.
        /// </summary>
        public DataTable Query(string sql, int timeoutSec)
        {
            var body = new JsonObject
            {
                ["query"] = sql,
                ["useLegacySql"] = false,
                ["maxResults"] = 10000,
                // how long the synchronous call waits for the job; after that we poll
                ["timeoutMs"] = Math.Min(Math.Max(timeoutSec, 5), 55) * 1000
            };
            if (!string.IsNullOrEmpty(_dataset)) body["defaultDataset"] = new JsonObject { ["projectId"] = _project, ["datasetId"] = _dataset };
            if (!string.IsNullOrEmpty(_location)) body["location"] = _location;

            var url = "https://bigquery.googleapis.com/bigquery/v2/projects/" + Uri.EscapeDataString(_project) + "/queries";
            var res = Call(HttpMethod.Post, url, body);
            var jobId = res["jobReference"]?["jobId"]?.ToString();
            // The location reported by the job wins over the configured one, because later polls
            // and page requests must name the region where the job actually ran.
            var loc = res["jobReference"]?["location"]?.ToString() ?? _location;

            // The polling deadline is at least 30 seconds even when the command timeout is
            // shorter.
            var deadline = DateTime.UtcNow.AddSeconds(Math.Max(timeoutSec, 30));
            // Only an explicit false keeps polling; a response without jobComplete is treated as
            // finished.
            while (res["jobComplete"]?.GetValue<bool>() == false)
            {
                if (DateTime.UtcNow > deadline) throw new Exception("The BigQuery job is still running after " + timeoutSec + " s (job " + jobId + ").");
                Thread.Sleep(800);
                res = Call(HttpMethod.Get, url + "/" + Uri.EscapeDataString(jobId) + "?maxResults=10000&timeoutMs=10000" + (string.IsNullOrEmpty(loc) ? "" : "&location=" + Uri.EscapeDataString(loc)), null);
            }

            var fields = res["schema"]?["fields"] as JsonArray ?? new JsonArray();
            var table = new DataTable();
            if (fields.Count == 0)
            {
                // DML or DDL: report the affected count
                table.Columns.Add("affected", typeof(long));
                // A missing or unparsable count is reported as 0.
                table.Rows.Add(long.TryParse(res["numDmlAffectedRows"]?.ToString(), out var n) ? n : 0L);
                return table;
            }

            var types = new List<string>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var f in fields)
            {
                var name = f["name"]?.ToString() ?? "col";
                var unique = name;
                // Repeated names get a suffix starting at 2, compared without regard to case: the
                // columns id, ID, id become id, ID_2, id_3.
                for (var i = 1; !seen.Add(unique); i++) unique = name + "_" + (i + 1);
                var ty = (f["type"]?.ToString() ?? "STRING").ToUpperInvariant();
                var repeated = f["mode"]?.ToString() == "REPEATED";
                // REPEATED fields are tagged JSON and stored as strings, whatever their element
                // type, because Cell serialises arrays to JSON text.
                types.Add(repeated ? "JSON" : ty);
                // Only integer, float and boolean types get numeric or bool columns; every other
                // type, including TIMESTAMP and NUMERIC, is held as a string.
                table.Columns.Add(unique, repeated ? typeof(string) :
                      ty == "INTEGER" || ty == "INT64" ? typeof(long) :
                      ty == "FLOAT" || ty == "FLOAT64" ? typeof(double) :
                      ty == "BOOLEAN" || ty == "BOOL" ? typeof(bool) : typeof(string));
            }

            long added = 0;
            while (true)
            {
                if (res["rows"] is JsonArray rows)
                    foreach (var row in rows)
                    {
                        var cells = row["f"] as JsonArray;
                        var r = table.NewRow();
                        for (var i = 0; i < types.Count; i++)
                        {
                            // A row whose cell list is missing or short yields null cells, which
                            // Cell turns into DBNull.
                            var cell = cells?[i]?["v"];
                            r[i] = Cell(cell, types[i], table.Columns[i].DataType);
                        }
                        table.Rows.Add(r);
                        added++;
                    }
                var pageToken = res["pageToken"]?.ToString();
                // Reading stops after the first page that brings the total to 200000 rows or more;
                // with pages of 10000 that is after 20 pages.
                if (pageToken == null || added >= 200000) break;
                res = Call(HttpMethod.Get, url + "/" + Uri.EscapeDataString(jobId) + "?maxResults=10000&pageToken=" + Uri.EscapeDataString(pageToken)
                    + (string.IsNullOrEmpty(loc) ? "" : "&location=" + Uri.EscapeDataString(loc)), null);
            }
            return table;
        }

        /// <summary>
        /// Converts one cell's v value to the column's .NET type. If parsing throws, the raw string
        /// is returned, so a column typed long or double can end up holding text.
        /// </summary>
        private static object Cell(JsonNode v, string type, Type target)
        {
            if (v == null) return DBNull.Value;
            if (v is JsonObject || v is JsonArray) return v.ToJsonString(); // STRUCT / ARRAY
            var s = v.ToString();
            try
            {
                if (target == typeof(long)) return long.Parse(s);
                if (target == typeof(double)) return double.Parse(s, CultureInfo.InvariantCulture);
                // Booleans arrive as the strings true or false; anything but an exact lowercase
                // true becomes false.
                if (target == typeof(bool)) return s == "true";
                // TIMESTAMP cells come as seconds since the Unix epoch; for example 1.5E9 is
                // rendered as 2017-07-14 02:40:00 UTC.
                if (type == "TIMESTAMP" && double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var sec))
                    return DateTime.UnixEpoch.AddSeconds(sec).ToString("yyyy-MM-dd HH:mm:ss") + " UTC";
            }
            catch { }
            return s;
        }
    }

    public class BqCommand : VirtualCommand
    {
        private readonly BqConnection _bq;
        public BqCommand(BqConnection c) : base(c) { _bq = c; }
        protected override DataTable Run()
        {
            // The reserved text @@datasets, ignoring surrounding whitespace, lists datasets
            // instead of running a query.
            var sql = (CommandText ?? "").Trim();
            if (sql == "@@datasets") return _bq.Datasets();
            // Trailing semicolons are trimmed before the SQL is posted.
            return _bq.Query(sql.TrimEnd(';'), CommandTimeout);
        }
    }

    /// <summary>
    /// MongoDB. There is no SQL: browsing builds a find() script, and collections and
    /// fields are read from the server.
    /// </summary>
    public class MongoDialect : Dialect
    {
        public MongoDialect()
        {
            Code = "MONGODB"; Name = "MongoDB"; DefaultPort = 27017; SupportDatabase = true; SupportSchema = false;
            UrlSample = "mongodb://localhost:27017  (or paste a mongodb+srv:// address in Host)";
        }
        public override HashSet<string> SystemDatabases { get { return new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "admin", "local", "config" }; } }

        public override DbConnection Create(ConnInfo ci, string database)
        {
            string uri;
            // Host text beginning with mongodb, including mongodb+srv addresses, is used verbatim,
            // and the User, Password, Port and Ssl settings are then ignored.
            if ((ci.Host ?? "").StartsWith("mongodb")) uri = ci.Host;
            else
            {
                // Credentials are URL-escaped so characters such as @ or : in a password cannot
                // break the URI; with no user, none are sent.
                var cred = string.IsNullOrEmpty(ci.User) ? "" : Uri.EscapeDataString(ci.User) + ":" + Uri.EscapeDataString(ci.Password ?? "") + "@";
                uri = "mongodb://" + cred + ci.Host + ":" + (ci.Port > 0 ? ci.Port : DefaultPort) + "/" + (ci.Ssl == "require" ? "?tls=true" : "");
            }
            // An explicit database argument takes precedence over the one saved in the connection
            // info.
            return new MongoConnection(uri, string.IsNullOrEmpty(database) ? ci.Database : database);
        }

        /// <summary>
        /// Wraps the name in double quotes and doubles any quote inside it, so a"b becomes "a""b".
        /// </summary>
        public override string Quote(string id) { return "\"" + id.Replace("\"", "\"\"") + "\""; }
        /// <summary>
        /// Collections are named on their own; the database and schema arguments do not take part.
        /// </summary>
        public override string Qualified(string db, string schema, string table) { return Quote(table); }

        public override string BrowseSql(string db, string schema, string table, int pageNo, int pageSize, string orderClause = null, string filter = null)
        {
            // The skip is (pageNo - 1) * pageSize, e.g. page 3 of 50 skips 100 documents; page 1
            // omits skip entirely. One document past the page tells whether a next page exists.
            return "db." + table + ".find({})" + (pageNo > 1 ? ".skip(" + ((pageNo - 1) * pageSize) + ")" : "") + ".limit(" + (pageSize + 1) + ")";
        }

        public override List<string> Databases(DbConnection c)
        {
            var cli = ((MongoConnection)c).Client;
            return cli.ListDatabaseNames().ToList();
        }

        public override List<TableInfo> Tables(DbConnection c, string db, string schema)
        {
            var d = ((MongoConnection)c).Client.GetDatabase(db);
            var list = new List<TableInfo>();
            foreach (var name in d.ListCollectionNames().ToList().OrderBy(x => x))
            {
                // Collections whose names start with system. are left out of the list.
                if (name.StartsWith("system.")) continue;
                // Counts come from collection metadata rather than a scan; if the count fails the
                // collection still appears, with 0 rows, and counts above int.MaxValue are capped.
                long n = 0; try { n = d.GetCollection<BsonDocument>(name).EstimatedDocumentCount(); } catch { }
                list.Add(new TableInfo { Name = name, Rows = (int)Math.Min(n, int.MaxValue) });
            }
            return list;
        }

        public override List<ColInfo> Columns(DbConnection c, string db, string schema, string table)
        {
            // A collection has no declared schema, so sample it: column = a field that turns
            // up in the first hundred documents, type = whatever the first one held, or
            // "mixed" when later documents disagree.
            var coll = ((MongoConnection)c).Client.GetDatabase(db).GetCollection<BsonDocument>(table);
            var names = new List<string>();
            var types = new Dictionary<string, string>();
            foreach (var d in coll.Find(new BsonDocument()).Limit(100).ToList())
                foreach (var el in d.Elements)
                {
                    // Names keep the order in which they were first met, which sets Position from
                    // 1. Once a field is marked mixed it stays mixed: an age seen as Int32 and
                    // then Double becomes mixed.
                    if (!types.ContainsKey(el.Name)) { names.Add(el.Name); types[el.Name] = el.Value.BsonType.ToString(); }
                    else if (types[el.Name] != el.Value.BsonType.ToString() && !types[el.Name].Contains("mixed")) types[el.Name] = "mixed";
                }
            int pos = 1;
            // Only _id is flagged as the primary key and as not nullable.
            return names.Select(n => new ColInfo { Name = n, ColumnType = types[n], TypeName = types[n], Nullable = n != "_id", PrimaryKey = n == "_id", Position = pos++ }).ToList();
        }

        /// <summary>
        /// Indexes are always reported as an empty list.
        /// </summary>
        public override List<IdxInfo> Indexes(DbConnection c, string db, string schema, string table) { return new List<IdxInfo>(); }
    }

    public class MongoConnection : VirtualConnection
    {
        public MongoClient Client { get; private set; }
        private readonly string _uri;
        private readonly string _db;
        public MongoConnection(string uri, string db) { _uri = uri; _db = db; }
        public override string Database { get { return _db ?? ""; } }
        public override string ServerVersion { get { return "MongoDB"; } }
        protected override void Connect()
        {
            // The client is built only on the first Connect and kept for later opens of the same
            // connection.
            if (Client == null) Client = new MongoClient(MongoClientSettings.FromConnectionString(_uri));
            // ping, so a wrong URL fails at Open
            Client.GetDatabase("admin").RunCommand<BsonDocument>(new BsonDocument("ping", 1));
        }
        protected override DbCommand CreateDbCommand() { return new MongoCommand(this); }

        /// <summary>
        /// With no database given, commands go to the database named test.
        /// </summary>
        public IMongoDatabase Db { get { return Client.GetDatabase(string.IsNullOrEmpty(_db) ? "test" : _db); } }
    }
}
