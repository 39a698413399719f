/*
 * Guards API requests and registers the workspace routes. Gate runs before a route handler: it
 * lets the ping through, refuses most paths while the licence reports locked, and, once any user
 * exists, turns the session token into a user, sets x.User and refuses admin-only paths to
 * non-admins. Sessions live in the shared Sessions map, which every read and write locks, and each
 * successful lookup pushes the expiry out seven days. RegisterWorkspace adds handlers to _routes
 * for JSON documents, key-value entries, snapshots, alerts, mail, spreadsheet import into a SQLite
 * file, and a multi-source query that copies rows into an in-memory SQLite database through
 * LoadInto before running the user's SQL.
 */
using System.Data.Common;
using System.Diagnostics;
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;
using MongoDB.Driver;

namespace Setu.Server;

public partial class Api
{
    /// <summary>
    /// Sign-in is enforced only once the users document under "u:users" has at least one entry;
    /// each call reads and parses that document again from the store.
    /// </summary>
    public bool AuthOn => UsersDoc().Count > 0;

    /// <summary>
    /// Returns null for an empty, unknown or expired token. A valid token gets a sliding expiry, so
    /// a session ends only after seven days without use.
    /// </summary>
    string? SessionUser(string? token)
    {
        if (string.IsNullOrEmpty(token)) return null;
        lock (Sessions)
        {
            if (!Sessions.TryGetValue(token, out var s)) return null;
            // Expired sessions are removed lazily, only when their token is looked up again.
            if (s.Exp < DateTime.UtcNow) { Sessions.Remove(token); return null; }
            s.Exp = DateTime.UtcNow.AddDays(7);
            return s.User;
        }
    }
    string NewSession(string user)
    {
        // 32 random bytes give 44 base64 characters ending in one '='; the URL-safe swaps and trim
        // leave a 43-character token.
        string token = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).Replace('+','-').Replace('/','_').TrimEnd('=');
        lock (Sessions) Sessions[token] = new Sess { User = user, Exp = DateTime.UtcNow.AddDays(7) };
        return token;
    }

    /// <summary>
    /// Paths are matched by exact value or by prefix. For example "setu/auth/users" also covers
    /// anything below it, such as "setu/auth/users/x". On "connection/datasource" only DELETE is
    /// admin-only.
    /// </summary>
    static bool AdminOnly(Ctx x)
    {
        string p = x.Path ?? "";
        if (p.StartsWith("setu/auth/users") || p == "setu/auth/disable" || p == "setu/profiles/set" || p == "setu/ai/settings/save" || p == "setu/licence/set" || p == "setu/licence/remove") return true;
        if (p.StartsWith("setu/notify/set") || p.StartsWith("setu/sync/") || p == "setu/mask/set") return true;
        if (p == "setu/app/prefs" || p == "setu/app/backup" || p == "setu/app/open-folder") return true;
        if (p == "connection/datasource/create" || p == "connection/datasource/update" || (p == "connection/datasource" && x.Method == "DELETE")) return true;
        return false;
    }

    /// <summary>
    /// Returns null to let the request continue, or a failure result to send instead. The licence
    /// check comes before the sign-in check, so a locked install can still reach the licence and
    /// auth routes.
    /// </summary>
    public object? Gate(Ctx x, string? token)
    {
        string path = x.Path ?? "";
        if (path == "setu/app/ping") return null;
        var lic = Licence.Status(_store);
        if ((bool)lic["locked"] && !path.StartsWith("setu/licence/") && !path.StartsWith("setu/auth/"))
            return R.Fail((string)lic["message"], "LICENCE");
        if (!AuthOn) return null;
        // Status and login work without a session, but x.User is still filled when the token is
        // valid.
        if (path == "setu/auth/status" || path == "setu/auth/login") { x.User = SessionUser(token); return null; }
        string? u = SessionUser(token);
        // A user removed from the users document is refused even while their token remains in
        // Sessions.
        if (u == null || UsersDoc()[u] == null) return R.Fail("Sign in required", "AUTH");
        x.User = u;
        if (AdminOnly(x) && RoleOf(u) != "admin") return R.Fail("Only admins can do this.", "FORBIDDEN");
        return null;
    }

    /// <summary>
    /// Accepts 1 to 40 characters of letters, digits, '.', '_', '-' or '@'. For example "ana.k@x"
    /// passes and "a b" fails. char.IsLetterOrDigit also admits non-Latin letters.
    /// </summary>
    bool ValidName(string n) => !string.IsNullOrWhiteSpace(n) && n.Length <= 40 && n.All(ch => char.IsLetterOrDigit(ch) || ch == '.' || ch == '_' || ch == '-' || ch == '@');

    /// <summary>
    /// Creates a table named alias in mem and maps the reader's column types to SQLite types. It
    /// copies at most cap rows in one transaction and returns how many it inserted. Aliases must
    /// differ within one connection, because CREATE TABLE fails on a name that already exists.
    /// </summary>
    static int LoadInto(SqliteConnection mem, string alias, DbDataReader rd, int cap)
    {
        var cols = new List<string>();
        var types = new List<string>();
        var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < rd.FieldCount; i++)
        {
            string name = SafeName(rd.GetName(i));
            // A blank source name becomes "col" plus the 1-based position, for example "col3".
            if (rd.GetName(i).Trim().Length == 0) name = "col" + (i + 1);
            // De-duplicates case-insensitively. Headers "Id", "ID", "id" become "Id", "ID_2",
            // "id_3", because "id_2" collides with "ID_2".
            string b = name; int n = 2;
            while (!used.Add(name)) name = b + "_" + n++;
            cols.Add(name);
            // TEXT is the fallback for strings, dates, UInt64 and any column whose type lookup
            // throws.
            string type = "TEXT";
            try
            {
                var ft = rd.GetFieldType(i);
                // Nullable types are unwrapped first, so int? maps the same way as int.
                switch (Type.GetTypeCode(Nullable.GetUnderlyingType(ft) ?? ft))
                {
                    case TypeCode.Boolean:
                    case TypeCode.SByte:
                    case TypeCode.Byte:
                    case TypeCode.Int16:
                    case TypeCode.UInt16:
                    case TypeCode.Int32:
                    case TypeCode.UInt32:
                    case TypeCode.Int64:
                        type = "INTEGER"; break;
                    case TypeCode.Single:
                    case TypeCode.Double:
                    case TypeCode.Decimal:
                        type = "REAL"; break;
                }
            }
            catch { }
            types.Add(type);
        }
        using (var ddl = mem.CreateCommand())
        {
            ddl.CommandText = "CREATE TABLE " + SqliteQ(alias) + " (" + string.Join(", ", cols.Select((c, i) => SqliteQ(c) + " " + types[i])) + ")";
            ddl.ExecuteNonQuery();
        }
        int loaded = 0;
        using (var tx = mem.BeginTransaction())
        using (var ins = mem.CreateCommand())
        {
            ins.Transaction = tx;
            // Positional parameters $p0..$pN-1 are created once and reused for every row.
            ins.CommandText = "INSERT INTO " + SqliteQ(alias) + " VALUES (" + string.Join(",", cols.Select((c, i) => "$p" + i)) + ")";
            var pars = new List<SqliteParameter>();
            for (int i = 0; i < cols.Count; i++)
            {
                var p = ins.CreateParameter();
                p.ParameterName = "$p" + i;
                ins.Parameters.Add(p);
                pars.Add(p);
            }
            while (rd.Read())
            {
                // The cap is checked after Read, so one extra source row may be read but not
                // inserted.
                if (loaded >= cap) break;
                for (int i = 0; i < cols.Count; i++)
                {
                    object? v;
                    // A value that fails to read becomes NULL instead of stopping the load.
                    try { v = rd.IsDBNull(i) ? null : rd.GetValue(i); } catch { v = null; }
                    // Booleans are stored as 1 or 0. Numbers are converted with the invariant
                    // culture to match the declared column type.
                    if (v == null) pars[i].Value = DBNull.Value;
                    else if (types[i] == "INTEGER") pars[i].Value = v is bool bv ? (bv ? 1L : 0L) : Convert.ToInt64(v, CultureInfo.InvariantCulture);
                    else if (types[i] == "REAL") pars[i].Value = Convert.ToDouble(v, CultureInfo.InvariantCulture);
                    else pars[i].Value = Executor.Text(v) ?? "";
                }
                ins.ExecuteNonQuery();
                loaded++;
            }
            // All rows commit together. If an exception is thrown before this point, the
            // transaction is disposed without commit and no rows remain, but the created table
            // stays.
            tx.Commit();
        }
        return loaded;
    }

    void RegisterWorkspace()
    {
        var r = _routes;
        // ---------- documents (JSON store) ----------
        r["setu/doc/list"] = x =>
        {
            // Every handler below takes the request Ctx and returns an R result.
            string kind = DocKind(x);
            var list = _store.List(kind);
            // Snapshot listings leave out the html body, which can be up to 20 MB.
            if (kind == "snap") foreach (var d in list) d.Remove("html");
            string? k = x.S("k"), v = x.S("v");
            // Filters on field k equal to v by string comparison. When k is given without v,
            // nothing matches.
            if (k != null) list = list.Where(d => d[k] != null && d[k]!.ToString() == v).ToList();
            int limit = x.I("limit");
            // Keeps the tail of the list. For example, 10 documents with limit 3 return the last
            // three in list order.
            if (limit > 0 && list.Count > limit) list = list.Skip(list.Count - limit).ToList();
            return R.Ok(list.Cast<object>().ToList());
        };
        r["setu/doc/save"] = x =>
        {
            string kind = DocKind(x);
            var doc = x.O("doc") ?? throw new Exception("No document given.");
            // Parses the document again into a separate node that can be changed and stored.
            var node = JsonNode.Parse(doc.ToJsonString())!.AsObject();
            // A positive numeric id such as "12" is kept. A missing, zero or unparseable id gets a
            // fresh NextId.
            long id = node["id"] != null && long.TryParse(node["id"]!.ToString(), out var p) && p > 0 ? p : _store.NextId(kind);
            // For versioned kinds, a save keeps the stored folder if none is sent and records the
            // previous content as a version when it changed. It also stamps the update time and
            // the user.
            if (VersionKinds.Contains(kind))
            {
                var old = _store.Get(kind, id);
                if (old != null && node["folder"] == null && old["folder"] != null) node["folder"] = old["folder"]!.DeepClone();
                if (old != null && !SameContent(old, node)) SaveVersion(x, kind, id, old);
                // The uid stays stable: the stored uid wins, then the incoming one, then a new
                // 32-hex-digit GUID.
                node["uid"] = old?["uid"]?.ToString() ?? node["uid"]?.ToString() ?? Guid.NewGuid().ToString("N");
                node["updatedAt"] = DateTime.UtcNow.ToString("o");
                node["updatedBy"] = UserOf(x);
            }
            _store.Put(kind, id, node);
            return R.Ok(new Dictionary<string, object> { ["id"] = id });
        };
        r["setu/doc/delete"] = x =>
        {
            _store.Delete(DocKind(x), x.L("id"));
            return R.Ok("ok");
        };
        r["setu/doc/clear"] = x =>
        {
            string kind = DocKind(x);
            string? k = x.S("k"), v = x.S("v");
            foreach (var d in _store.List(kind))
                if (k == null || (d[k] != null && d[k]!.ToString() == v))
                    _store.Delete(kind, d["id"] != null ? long.Parse(d["id"]!.ToString()) : 0);
            return R.Ok("ok");
        };
        // User keys are stored with the prefix "u:". "users" is refused because "u:users" holds
        // the users document that UsersDoc reads.
        r["setu/kv/get"] = x => x.S("key") == "users" ? R.Fail("Not allowed", "500") : R.Ok(_store.GetKv("u:" + x.S("key")));
        r["setu/kv/set"] = x =>
        {
            if (x.S("key") == "users") return R.Fail("Not allowed", "500");
            var val = x.Args["value"];
            // JSON scalars are stored as their text and objects or arrays as JSON. For example
            // "abc" is stored as abc and {"a":1} as {"a":1}.
            string s = val == null ? "" : val is JsonValue ? val.ToString() : val.ToJsonString();
            _store.SetKv("u:" + x.S("key"), s);
            return R.Ok("ok");
        };

        // ---------- snapshots ----------
        r["setu/snap/create"] = x =>
        {
            string? html = x.S("html");
            if (string.IsNullOrEmpty(html)) throw new Exception("Nothing to publish.");
            if (html.Length > 20_000_000) throw new Exception("The snapshot is too large (limit 20 MB).");
            long id = x.L("id");
            string? token = null;
            // Publishing again under an existing id keeps its token. The document itself is
            // replaced, so "created" is reset.
            if (id > 0) { var existing = _store.Get("snap", id); if (existing != null) token = existing["token"]?.ToString(); }
            if (id <= 0) id = _store.NextId("snap");
            token ??= NewToken();
            var doc = new JsonObject { ["title"] = x.S("title") ?? "Snapshot", ["token"] = token, ["html"] = html, ["created"] = DateTime.UtcNow.ToString("o") };
            _store.Put("snap", id, doc);
            return R.Ok(new Dictionary<string, object> { ["id"] = id, ["token"] = token });
        };

        // ---------- alerts ----------
        r["setu/alert/preview"] = x => R.Ok(EvalAlert(x.O("doc") ?? throw new Exception("No alert given.")));
        r["setu/alert/run"] = x =>
        {
            var d = _store.Get("alert", x.L("id")) ?? throw new Exception("Alert not found.");
            return R.Ok(RunAlert(d));
        };
        r["setu/alert/events"] = x =>
        {
            long after = x.L("after");
            // Returns alert events whose id is greater than "after"; after=0 returns every event
            // with a positive id.
            return R.Ok(_store.List("alertev").Where(e => long.Parse(e["id"]!.ToString()) > after).Cast<object>().ToList());
        };

        // ---------- email ----------
        r["setu/mail/test"] = x =>
        {
            string to = x.S("to") ?? "";
            if (string.IsNullOrWhiteSpace(to)) throw new Exception("Enter an address to send the test to.");
            SendMail(to, "Setu test email", "If you can read this, Setu can send email.", false);
            return R.Ok("sent");
        };
        r["setu/report/send"] = x =>
        {
            var d = _store.Get("report", x.L("id")) ?? throw new Exception("Report not found.");
            // A report needs a non-blank email field before it is sent.
            if (string.IsNullOrWhiteSpace(d["email"]?.ToString())) throw new Exception("This report has no email address.");
            SendReport(d);
            return R.Ok("sent");
        };

        // ---------- spreadsheets ----------
        r["setu/file/parse"] = x =>
        {
            string b = x.S("b64") ?? throw new Exception("No file data.");
            // Invalid base64 makes Convert.FromBase64String throw.
            return R.Ok(ParseXlsx(Convert.FromBase64String(b)));
        };
        r["setu/file/load"] = x =>
        {
            string table = SafeName(x.S("table") ?? "imported");
            var headers = x.A("headers") ?? new JsonArray();
            var rows = x.A("rows") ?? new JsonArray();
            int ncol = headers.Count;
            if (ncol == 0) throw new Exception("The file has no columns.");
            var cols = new List<string>();
            var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < ncol; i++)
            {
                string raw = headers[i]?.ToString() ?? "";
                // Header naming follows LoadInto: blank headers become colN, and repeated names
                // get _2, _3 and so on.
                string name = raw.Trim().Length == 0 ? "col" + (i + 1) : SafeName(raw);
                string b = name; int n = 2;
                while (!used.Add(name)) name = b + "_" + n++;
                cols.Add(name);
            }
            // infer types by scanning every non-empty value
            var isInt = new bool[ncol]; var isNum = new bool[ncol]; var any = new bool[ncol];
            // Every column starts as a candidate for INTEGER and REAL and is narrowed by each
            // non-blank value.
            for (int i = 0; i < ncol; i++) { isInt[i] = true; isNum[i] = true; }
            foreach (var rn in rows)
            {
                if (rn is not JsonArray ra) continue;
                for (int i = 0; i < ncol && i < ra.Count; i++)
                {
                    string? v = ra[i]?.ToString();
                    if (string.IsNullOrWhiteSpace(v)) continue;
                    any[i] = true;
                    if (isInt[i] && !long.TryParse(v.Trim(), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out _)) isInt[i] = false;
                    if (isNum[i] && !double.TryParse(v.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out _)) isNum[i] = false;
                }
            }
            // For example, values "1" and "-2" give INTEGER, "1" and "2.5" give REAL, "1" and "x"
            // give TEXT, and an all-blank column gives TEXT. "1,000" becomes TEXT because no
            // thousands separator is allowed.
            string[] types = Enumerable.Range(0, ncol).Select(i => !any[i] ? "TEXT" : isInt[i] ? "INTEGER" : isNum[i] ? "REAL" : "TEXT").ToArray();
            // Every import goes into the one shared files.db under DataDir.
            string file = Path.Combine(DataDir(), "files.db");
            Directory.CreateDirectory(DataDir());
            int loaded = 0;
            using (var cn = new SqliteConnection("Data Source=" + file))
            {
                cn.Open();
                bool exists;
                using (var chk = cn.CreateCommand())
                {
                    // The name is compared case-insensitively, like SQLite table names.
                    chk.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND lower(name)=lower($n)";
                    chk.Parameters.AddWithValue("$n", table);
                    exists = (long)chk.ExecuteScalar()! > 0;
                }
                // An existing table is only replaced when the "replace" flag is set.
                if (exists && !x.B("replace")) throw new Exception("A table named " + table + " already exists in My files.");
                if (exists) using (var drop = cn.CreateCommand()) { drop.CommandText = "DROP TABLE " + SqliteQ(table); drop.ExecuteNonQuery(); }
                using (var ddl = cn.CreateCommand())
                {
                    ddl.CommandText = "CREATE TABLE " + SqliteQ(table) + " (" + string.Join(", ", cols.Select((c, i) => SqliteQ(c) + " " + types[i])) + ")";
                    ddl.ExecuteNonQuery();
                }
                using (var tx = cn.BeginTransaction())
                using (var ins = cn.CreateCommand())
                {
                    ins.Transaction = tx;
                    ins.CommandText = "INSERT INTO " + SqliteQ(table) + " VALUES (" + string.Join(",", cols.Select((c, i) => "$p" + i)) + ")";
                    var pars = new List<SqliteParameter>();
                    for (int i = 0; i < ncol; i++)
                    {
                        var p = ins.CreateParameter();
                        p.ParameterName = "$p" + i;
                        ins.Parameters.Add(p);
                        pars.Add(p);
                    }
                    foreach (var rn in rows)
                    {
                        if (rn is not JsonArray ra) continue;
                        for (int i = 0; i < ncol; i++)
                        {
                            string? v = i < ra.Count ? ra[i]?.ToString() : null;
                            // Cells missing from a short row are NULL. Blank cells are NULL in
                            // numeric columns but kept as given in TEXT columns. The parses below
                            // cannot fail because the scan above checked these same values.
                            if (v == null || (v.Trim().Length == 0 && types[i] != "TEXT")) { pars[i].Value = DBNull.Value; continue; }
                            switch (types[i])
                            {
                                case "INTEGER": pars[i].Value = long.Parse(v.Trim(), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture); break;
                                case "REAL": pars[i].Value = double.Parse(v.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture); break;
                                default: pars[i].Value = v; break;
                            }
                        }
                        ins.ExecuteNonQuery();
                        loaded++;
                    }
                    tx.Commit();
                }
            }
            return R.Ok(new Dictionary<string, object> { ["path"] = file, ["table"] = table, ["rows"] = loaded, ["columns"] = cols, ["types"] = types });
        };

        // ---------- multi-source query (federation) ----------
        r["setu/fed/run"] = x =>
        {
            string sql = x.S("sql") ?? "";
            if (string.IsNullOrWhiteSpace(sql)) throw new Exception("Write a query first.");
            var sources = x.A("sources") ?? new JsonArray();
            if (sources.Count == 0) throw new Exception("Add at least one source.");
            // A missing limit gives 100000, zero or less gives 1, and 900000 is clamped to 500000.
            int cap = Math.Min(500_000, Math.Max(1, x.I("limit", 100_000)));
            using var cn = new SqliteConnection("Data Source=:memory:");
            cn.Open();
            // The user's SQL may attach no file of the server's, nor write one with VACUUM INTO.
            SQLitePCL.raw.sqlite3_limit(cn.Handle, SQLitePCL.raw.SQLITE_LIMIT_ATTACHED, 0);
            var loadLog = new List<object>();
            foreach (var s in sources)
            {
                if (s is not JsonObject o) continue;
                // Source names pass through SafeName; a missing alias becomes "t".
                string alias = SafeName(o["alias"]?.ToString() ?? "t");
                // An unparseable dataSourceId stays 0 before the connection lookup.
                long.TryParse(o["dataSourceId"]?.ToString(), out var dsid);
                var ds = _store.Get("ds", dsid) ?? throw new Exception("Connection not found for source " + alias + ".");
                string? wantDb = o["databaseName"]?.ToString(), wantSch = o["schemaName"]?.ToString();
                string? tbl = o["table"]?.ToString(), custom = o["sql"]?.ToString();
                var sw = Stopwatch.StartNew();
                int loaded = WithDs<int>(ds, wantDb, wantSch, c =>
                {
                    string q;
                    // A named table is read through the driver's BrowseSql, page 1 with cap rows.
                    // Custom SQL goes through AssertReadOnly first.
                    if (!string.IsNullOrWhiteSpace(tbl)) q = c.D.BrowseSql(c.Db, c.Schema, tbl!, 1, cap, null, null);
                    else q = AssertReadOnly(custom ?? "");
                    using var rc = c.C.CreateCommand();
                    rc.CommandText = q;
                    // Source queries get 300 seconds before the command times out.
                    rc.CommandTimeout = 300;
                    using var rd = rc.ExecuteReader();
                    return LoadInto(cn, alias, rd, cap);
                }, true);
                // "capped" is also true when a source had exactly cap rows.
                loadLog.Add(new Dictionary<string, object> { ["alias"] = alias, ["rows"] = loaded, ["ms"] = sw.ElapsedMilliseconds, ["capped"] = loaded >= cap });
            }
            var results = new List<object>();
            // Statements run in order against the in-memory database. The first failure ends the
            // run, and its result is still returned.
            foreach (string stmt in Executor.Split(sql))
            {
                var res = Executor.Run(cn, stmt, 1, 1000, 0, 1000, 0);
                results.Add(res);
                if (!(bool)res["success"]) break;
            }
            return R.Ok(new Dictionary<string, object> { ["results"] = results, ["sources"] = loadLog });
        };
    }

    /// <summary>
    /// Missing data or a non-object value gives an empty object; invalid JSON makes JsonNode.Parse
    /// throw. Keys are user names, as Gate's lookup by user shows.
    /// </summary>
    private JsonObject UsersDoc()
    {
        return JsonNode.Parse(_store.GetKv("u:users") ?? "{}") as JsonObject ?? new JsonObject();
    }
}
