/*
 * Loads an in-memory table into a database table, holds the static registries this class shares,
 * builds data source tree nodes, runs SQL scripts and signs users in. LoadTable guesses a column
 * type from the cell strings, drops or keeps the target according to the mode, creates the table
 * when needed, then inserts the rows in parameterized batches inside one transaction. SignIn reads
 * and updates the Fails counters, always under a lock on that dictionary, and on success clears
 * the counter and returns a new session token.
 */
using System.Globalization;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Setu.Server;

public partial class Api
{
    // ---------- load a target table's contents: replace or append ----------
    private int LoadTable(JsonObject dest, string db, string schema, string table, Tbl t, string mode)
    {
        // The work runs inside WithDs, whose context supplies the dialect D, the connection C and
        // the Db and Schema used to qualify names; the lambda's row count becomes the result.
        return WithDs(dest, db, schema, c =>
        {
            var d = c.D;
            string q(string n) => d.Quote(n);
            // SQLite gets the bare quoted name, while the other dialects get a name qualified with
            // the context's database and schema.
            string target = d is SqliteDialect ? q(table) : d.Qualified(c.Db, c.Schema, table);
            // infer a type per column from the data
            var kinds = new string[t.Cols.Count];
            for (int i = 0; i < kinds.Length; i++)
            {
                bool allInt = true, allNum = true, any = false;
                foreach (var r in t.Rows)
                {
                    var s = r[i]?.ToString();
                    if (string.IsNullOrEmpty(s)) continue;
                    any = true;
                    // A leading zero rules out int, so "007" is not an int but "0" is; zero-padded
                    // codes therefore stay text.
                    if (!long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out long _) || (s.Length > 1 && s[0] == '0')) allInt = false;
                    // For num, "0.5" passes but "01.5" and "007" fail, so one zero-padded cell
                    // turns the whole column to text.
                    if (!double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out double _) || (s.Length > 1 && s[0] == '0' && !s.StartsWith("0."))) allNum = false;
                    if (!allInt && !allNum) break;
                }
                // A column whose cells are all null or empty becomes text.
                kinds[i] = !any ? "text" : allInt ? "int" : allNum ? "num" : "text";
            }
            // Any dialect not listed here, such as SQLite, falls to INTEGER, REAL or TEXT.
            string ColType(string k) => d switch
            {
                MsSqlDialect => k == "int" ? "BIGINT" : k == "num" ? "FLOAT" : "NVARCHAR(MAX)",
                MySqlDialect => k == "int" ? "BIGINT" : k == "num" ? "DOUBLE" : "LONGTEXT",
                PgDialect => k == "int" ? "BIGINT" : k == "num" ? "DOUBLE PRECISION" : "TEXT",
                _ => k == "int" ? "INTEGER" : k == "num" ? "REAL" : "TEXT",
            };
            // Every mode other than "append" replaces the table; the drop's error is swallowed so
            // a missing table is not a failure.
            if (mode != "append") { try { ExecNonQuery(c.C, "DROP TABLE " + target); } catch { } }
            var exists = false;
            if (mode == "append")
            {
                // The COUNT query only probes for the table; if it throws, the table is treated as
                // absent and created below.
                try { ScalarLong(c.C, "SELECT COUNT(*) FROM " + target); exists = true; } catch { }
            }
            if (!exists)
            {
                var cols = t.Cols.Select((col, i) => q(col) + " " + ColType(kinds[i]));
                ExecNonQuery(c.C, "CREATE TABLE " + target + " (" + string.Join(", ", cols) + ")");
            }
            int loaded = 0;
            using var tr = c.C.BeginTransaction();
            const int chunk = 200;
            // one parameter per CELL: SQL Server caps a statement at 2100 params
            int per = Math.Max(1, Math.Min(chunk, 2000 / Math.Max(1, t.Cols.Count)));
            for (int start = 0; start < t.Rows.Count; start += per)
            {
                var chunkRows = t.Rows.Skip(start).Take(per).ToList();
                using var cmd = c.C.CreateCommand();
                cmd.Transaction = tr;
                var sb = new StringBuilder("INSERT INTO " + target + " (" + string.Join(", ", t.Cols.Select(q)) + ") VALUES ");
                int paramNo = 0;
                for (int ri = 0; ri < chunkRows.Count; ri++)
                {
                    if (ri > 0) sb.Append(", ");
                    sb.Append('(');
                    for (int i = 0; i < t.Cols.Count; i++)
                    {
                        if (i > 0) sb.Append(", ");
                        var v = chunkRows[ri][i];
                        // Null cells are written as a literal NULL and take no parameter, while
                        // empty strings still get one.
                        if (v == null) sb.Append("NULL");
                        else
                        {
                            var pm = cmd.CreateParameter(); pm.ParameterName = "@p" + paramNo++;
                            var str = v.ToString();
                            // Each value is parsed back to long or double to match the inferred
                            // kind; if the parse fails the string is sent as it is.
                            pm.Value = kinds[i] == "int" && long.TryParse(str, NumberStyles.Integer, CultureInfo.InvariantCulture, out var iv) ? iv
                                : kinds[i] == "num" && double.TryParse(str, NumberStyles.Float, CultureInfo.InvariantCulture, out var dv) ? dv
                                : (object)str;
                            cmd.Parameters.Add(pm); sb.Append(pm.ParameterName);
                        }
                    }
                    sb.Append(')');
                }
                cmd.CommandText = sb.ToString();
                cmd.ExecuteNonQuery(); loaded += chunkRows.Count;
            }
            // The commit comes only after every batch; if a batch throws, the transaction is
            // disposed uncommitted and no rows from this load are kept.
            tr.Commit(); return loaded;
        }, true);
    }

    // ---------- DATA SOURCES ----------
    static readonly object[] Envs = {
        new Dictionary<string,object?>{{"id",1},{"name","Dev"},{"shortName","DEV"},{"color","#52c41a"}},
        new Dictionary<string,object?>{{"id",2},{"name","Test"},{"shortName","TEST"},{"color","#faad14"}},
        new Dictionary<string,object?>{{"id",3},{"name","Production"},{"shortName","PROD"},{"color","#f5222d"}},
    };
    static readonly HashSet<string> DocKinds = new()
    { "report", "nb", "alert", "endpoint", "snap", "hist", "alertev", "metric", "dash", "job", "jobrun", "audit", "approval", "mig", "ver", "dq", "dqrun", "pipe", "piperun" };
    // ---------- sessions & auth ----------
    static readonly Dictionary<string, Sess> Sessions = new();
    /// <summary>
    /// Keyed by the lower-cased user name, each entry holds the count of failed sign-ins and the
    /// UTC time until which sign-in is locked.
    /// </summary>
    static readonly Dictionary<string, (int Fails, DateTime Lock)> Fails = new();
    static readonly HashSet<string> VersionKinds = new() { "report", "nb", "dash", "job", "alert", "endpoint", "metric", "mig", "dq", "pipe" };
    // Volatile fields skipped when comparing history entries
    static readonly HashSet<string> VolatileKeys = new() { "lastRun", "lastState", "lastValue", "lastMsg", "lastSent", "lastRows", "lastMs", "snapId", "updatedAt", "updatedBy", "uid", "id", "gmtModified" };
    // Pipeline runs currently executing (so DAG runs never overlap)
    static readonly HashSet<long> PipesRunning = new();
    /// <summary>
    /// Cols and each row array line up by index; LoadTable reads r[i] as the cell for Cols[i].
    /// </summary>
    sealed class Tbl
    {
        public List<string> Cols = new(); public List<object?[]> Rows = new(); public bool Truncated;
    }
    sealed class Sess
    {
        public string User; public DateTime Exp;
    }

    static readonly string[] SyncKinds = { "report", "nb", "dash", "job", "alert", "endpoint", "metric", "mig", "dq", "pipe", "saved", "pin" };
    static readonly string[] SyncKv = { "u:glossary", "u:mask", "u:profiles", "u:smtp", "u:ai.prefs" };
    static readonly Dictionary<long, DateTime> RevealUntil = new();
    /// <summary>
    /// The pattern is anchored after leading whitespace, so it classifies a statement by its first
    /// keyword alone, in any letter case.
    /// </summary>
    static readonly Regex WriteRx = new(@"^\s*(insert|update|delete|merge|alter|create|drop|truncate|grant|revoke|exec|execute|call|replace|rename|comment|vacuum|reindex|set\s+role)\b", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// This matches line comments and block comments; Singleline lets a block comment span lines,
    /// and the lazy match stops at the first closing marker.
    /// </summary>
    static readonly Regex CmtRx = new(@"(--[^\n]*)|(/\*.*?\*/)", RegexOptions.Compiled | RegexOptions.Singleline);
    // Column NAME rules: what to hide, and HOW to hide it. Order matters.
    static readonly (Regex Rx, string Level)[] MaskRules =
    {
        new(new Regex(@"(^|_)(e?mail)(_?(id|addr|address))?$", RegexOptions.IgnoreCase | RegexOptions.Compiled), "email"),
        new(new Regex(@"(phone|mobile|msisdn|contact_?no|cell)", RegexOptions.IgnoreCase | RegexOptions.Compiled), "last4"),
        new(new Regex(@"(ssn|aadhaar|aadhar|passport|credit_?card|card_?(no|num)|cc_?num|iban|account_?(no|num)|pan_?(no|num|card)?$|tax_?id|national_?id)", RegexOptions.IgnoreCase | RegexOptions.Compiled), "last4"),
        new(new Regex(@"(pass(word|wd)?|secret|token|api_?key|private_?key)", RegexOptions.IgnoreCase | RegexOptions.Compiled), "hide"),
    };
    static readonly object JobGate = new();
    static readonly HashSet<long> JobsRunning = new();
    /// <summary>
    /// Enrich mutates d before it is wrapped as a leaf node with no children; id is cloned so the
    /// node does not share that JsonNode instance with d, which is placed under data.
    /// </summary>
    object DataSourceNode(JsonObject d)
    {
        Enrich(d);
        return new Dictionary<string, object?> { ["id"] = d["id"]?.DeepClone(), ["type"] = "DATA_SOURCE", ["name"] = d["alias"]?.ToString(), ["data"] = d, ["children"] = new List<object?>() };
    }
    object ExecSql(Ctx x)
    {
        // Only the last statement's result is returned; an empty result list yields a bare success
        // flag.
        var r = ExecuteMany(x, x.S("sql") ?? "", editorPaging: false);
        return R.Ok(r.Count > 0 ? r[r.Count - 1] : new Dictionary<string, object?> { ["success"] = true });
    }
    object QuerySql(Ctx x)
    {
        var r = ExecuteMany(x, x.S("sql") ?? "", editorPaging: false);
        return R.Ok(r.Count > 0 ? r[r.Count - 1] : new Dictionary<string, object?> { ["success"] = true });
    }
    // Column TYPE checks.
    internal static bool TypeMask(ColInfo k) => Regex.IsMatch(k.ColumnType ?? "", "text|blob|image|xml|json|clob|binary|bytea", RegexOptions.IgnoreCase);
    internal static bool TypeString(ColInfo k) => Regex.IsMatch(k.ColumnType ?? "", "char|text|string", RegexOptions.IgnoreCase);
    internal static bool TypeNumeric(ColInfo k) => Regex.IsMatch(k.ColumnType ?? "", "int|decimal|numeric|float|double|real|money|number", RegexOptions.IgnoreCase);
    /// <summary>
    /// An index past the end of the array gives null instead of throwing.
    /// </summary>
    internal static string? Cell(JsonArray a, int i) => i >= a.Count ? null : a[i]?.ToString();
    // ---------- users ----------

    object SignIn(Ctx x)
    {
        var name = (x.S("name") ?? "").Trim();
        var pw = x.S("password") ?? "";
        // The lockout is checked before any password work, and the key is lower-cased so changing
        // the name's case does not get round it.
        lock (Fails) if (Fails.TryGetValue(name.ToLowerInvariant(), out var lk) && lk.Lock > DateTime.UtcNow) return R.Fail("Too many wrong passwords. Try again in a few minutes.");
        // An unknown user and a wrong password end in the same reply and the same delay.
        var u = UsersDoc()[name] as JsonObject;
        if (u == null || !Crypt.VerifyPassword(pw, u["hash"]?.ToString()))
        {
            // The fixed pause on every failure slows down repeated guesses.
            Thread.Sleep(600);
            lock (Fails)
            {
                var k = name.ToLowerInvariant();
                (int Fails, DateTime Lock) f = Fails.TryGetValue(k, out var ex) ? ex : (0, DateTime.MinValue);
                f.Fails++;
                // On the eighth failure the count resets to 0 and a five-minute lock starts; for
                // example, 7 stored failures plus one gives 8, which sets the lock.
                if (f.Fails >= 8) f = (0, DateTime.UtcNow.AddMinutes(5));
                Fails[k] = f;
            }
            // An error while auditing is swallowed so that it cannot change the reply.
            try { Audit(x, null, null, "LOGIN FAILED for " + name, false, 0, 0, "auth", false); } catch { }
            return R.Fail("Wrong user name or password.");
        }
        // A success clears the counter, so later failures start from zero.
        lock (Fails) Fails.Remove(name.ToLowerInvariant());
        // A user without a role is reported as viewer.
        return R.Ok(new Dictionary<string, object?> { ["token"] = NewSession(name), ["user"] = name, ["role"] = u["role"]?.ToString() ?? "viewer" });
    }
}
