/*
 * Dispatches each /api request to a handler in a route table that the constructor's Register calls
 * fill. An unmatched path first goes through a fixed alias map. A path that still matches nothing
 * gets an empty success, and any exception becomes a failure carrying its inner-exception chain.
 * The helpers look up the request's connection record, open a dialect-specific connection for the
 * length of one callback, shape column and index metadata for the client, and rebuild CREATE TABLE
 * text. ExecuteMany and the agent dry-run route both check writes with WriteBlock; ExecuteMany can
 * also park a write as a pending approval, and it masks and audits each statement it runs.
 */
using System.Data.Common;
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Setu.Server;

/// <summary>
/// Every /api/* endpoint. The desktop client already talks this language
/// (it was built against the server), so unknown routes still answer 200 with
/// an empty payload — a new page can never 404 into a blank screen.
/// </summary>
public partial class Api
{
    readonly Store _store;
    const string MigTable = "setu_migrations";
    /// <summary>
    /// Keys are paths with no leading or trailing slash, such as "setu/agent/plan"; each Register
    /// method writes into this one dictionary.
    /// </summary>
    readonly Dictionary<string, Func<Ctx, object>> _routes = new();
    readonly Dictionary<string, KeyValuePair<DateTime, string>> _schemaCache = new();
    readonly HashSet<long> _approving = new();
    DateTime lastSyncTick = DateTime.MinValue;

    public Api(Store store)
    {
        _store = store;
        // The Register calls share _routes, so a later call that assigns an already used path
        // replaces the earlier handler.
        Register();
        RegisterWorkspace();
        RegisterJobs();
        RegisterGov();
        RegisterAgent();
        RegisterDev();
        RegisterAuth();
        RegisterExtras();
        RegisterDesktop();
    }

    public object Handle(Ctx x)
    {
        // Trimming slashes makes "/setu/agent/plan/" and "setu/agent/plan" find the same key.
        var path = x.Path.Trim('/');
        try
        {
            if (!_routes.TryGetValue(path, out var fn))
            {
                // The alias is used only when the exact path misses, and its target must itself be
                // registered, otherwise fn stays null.
                var alias = Alias(path);
                if (alias != null) _routes.TryGetValue(alias, out fn);
            }
            if (fn == null)
            {
                Console.WriteLine("[api] unhandled " + x.Method + " /api/" + path);
                return R.Ok(null);
            }
            return fn(x);
        }
        catch (Exception ex)
        {
            // Each inner exception is appended in turn, giving for example "outer | inner:
            // IOException: disk full".
            var msg = new StringBuilder(ex.Message);
            for (var inner = ex.InnerException; inner != null; inner = inner.InnerException)
                msg.Append(" | inner: ").Append(inner.GetType().Name).Append(": ").Append(inner.Message);
            // Provider errors also carry their numeric error code, which the message alone may not
            // show.
            if (ex is DbException dbx) msg.Append(" | errorCode=").Append(dbx.ErrorCode);
            Console.WriteLine("[api] error /api/" + path + ": " + msg);
            return R.Fail(msg.ToString(), "500");
        }
    }

    /// <summary>
    /// Several client paths share one handler; for example both "rdb/ddl/column_list" and
    /// "rdb/view/column_list" resolve to "rdb/table/column_list".
    /// </summary>
    static string? Alias(string path) => path switch
    {
        "rdb/ddl/column_list" => "rdb/table/column_list",
        "rdb/ddl/index_list" => "rdb/table/index_list",
        "rdb/ddl/key_list" => "rdb/table/key_list",
        "rdb/ddl/export" => "rdb/table/export",
        "rdb/ddl/delete" => "rdb/table/delete",
        "rdb/ddl/schema_list" => "rdb/schema/list",
        "rdb/ddl/database_schema_list" => "rdb/database/database_schema_list",
        "rdb/ddl/create/example" => "rdb/table/create/example",
        "rdb/ddl/update/example" => "rdb/table/update/example",
        "rdb/view/column_list" => "rdb/table/column_list",
        "rdb/view/view_meta" => "rdb/table/export",
        "connection/close" => "connection/datasource/close",
        "connection/datasource/connect" => "rdb/database/list",
        _ => null
    };

    void RegisterAgent()
    {
        var r = _routes;
        r["setu/agent/plan"] = x =>
        {
            // An empty or whitespace goal is rejected before any planning; a connection record
            // without a type is planned as "SQL".
            var goal = (x.S("goal") ?? "").Trim();
            if (goal == "") throw new Exception("Describe what you want done.");
            var type = DsOf(x)["type"]?.ToString() ?? "SQL";
            return R.Ok(Ai.Plan(_store, type, SchemaText(x, null), goal));
        };
        r["setu/agent/dry"] = x =>
        {
            var ds = DsOf(x);
            // Trailing semicolons are stripped after trimming, so the anchored patterns below see
            // the glossary-expanded text as one statement body.
            var sql = Glossary.Expand(_store, (x.S("sql") ?? "").Trim().TrimEnd(';'));
            if (!IsWrite(sql)) throw new Exception("Only changes need a dry run.");
            // WriteBlock returns a reason when the write is not allowed and null when it may
            // proceed.
            var why = WriteBlock(x, ds);
            if (why != null) throw new Exception(why);
            // Writes other than these four verbs, and text of more than one statement, are still
            // checked against the write block above, but are answered with a note instead of being
            // executed.
            if (!Regex.IsMatch(sql, @"^\s*(insert|update|delete|merge)\b", RegexOptions.IgnoreCase) || Executor.Split(sql).Count > 1)
                return R.Ok(new Dictionary<string, object?>
                {
                    ["dry"] = false,
                    ["note"] = "This kind of statement cannot be previewed safely. Review it carefully before approving.",
                });
            return R.Ok(WithDs(ds, x.S("databaseName"), x.S("schemaName"), c =>
            {
                var res = new Dictionary<string, object?> { ["dry"] = true };
                string? preview = null;
                // The update pattern requires a WHERE clause. "UPDATE t SET a=1 WHERE id=5" gives
                // the preview "SELECT * FROM t WHERE id=5", while an UPDATE without WHERE gets no
                // preview but is still dry-run.
                var upd = Regex.Match(sql, @"^\s*update\s+(.+?)\s+set\s+.*?\s+where\s+(.+)$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
                // The WHERE clause is optional here, so "DELETE FROM t" previews as "SELECT * FROM
                // t"; the table must be a single token with no spaces.
                var del = Regex.Match(sql, @"^\s*delete\s+from\s+(\S+)(?:\s+where\s+(.+))?$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
                if (upd.Success)
                    preview = "SELECT * FROM " + upd.Groups[1].Value + " WHERE " + upd.Groups[2].Value;
                else if (del.Success)
                    preview = "SELECT * FROM " + del.Groups[1].Value + (del.Groups[2].Success ? " WHERE " + del.Groups[2].Value : "");
                if (preview != null)
                {
                    // The preview is capped at the first 20 rows and masked as a query's result is,
                    // and any failure is swallowed because the preview is optional; the dry run
                    // itself still runs.
                    try { var before = Executor.Run(c.C, preview, 1, 20, 0, 20, 0); ApplyMask(ds, before); res["before"] = before; }
                    catch { }
                }
                // The statement really runs inside this transaction so that the database reports
                // its affected-row count; the finally block always rolls it back, so nothing
                // persists.
                using var tx = c.C.BeginTransaction();
                try
                {
                    using var cmd = c.C.CreateCommand();
                    cmd.Transaction = tx;
                    cmd.CommandText = sql;
                    // The 300 second timeout stops a long statement from holding the preview open
                    // indefinitely.
                    cmd.CommandTimeout = 300;
                    res["affected"] = cmd.ExecuteNonQuery();
                    res["ok"] = true;
                }
                catch (Exception ex)
                {
                    res["ok"] = false;
                    res["error"] = ex.Message;
                }
                finally
                {
                    // Rollback errors are ignored, for example when the failed statement already
                    // ended the transaction, so the result dictionary is still returned.
                    try { tx.Rollback(); } catch { }
                }
                return res;
            }));
        };
    }

    // ---------------------------------------------------------------- helpers

    JsonObject DsOf(Ctx x)
    {
        // A missing dataSourceId defaults to 0, and any id with no "ds" record throws with that id
        // in the message.
        var id = x.L("dataSourceId", 0);
        return _store.Get("ds", id) ?? throw new Exception("Connection not found: " + id);
    }

    /// <summary>
    /// Uses the request's own databaseName and schemaName.
    /// </summary>
    T With<T>(Ctx x, Func<Ctn, T> f, bool prepare = true) => WithDs(DsOf(x), x.S("databaseName"), x.S("schemaName"), f, prepare);

    T WithDs<T>(JsonObject ds, string? dbName, string? schema, Func<Ctn, T> f, bool prepare = true)
    {
        var type = ds["type"]?.ToString();
        // Unknown types fail here before any connection is attempted.
        var d = Dialects.Get(type) ?? throw new Exception("Database type " + type + " is not supported by this server yet.");
        var ci = Dialects.Parse(ds, d);
        // NetKit.Apply runs only for dialects that are not file-based.
        if (!d.FileBased) NetKit.Apply(ds, ci);
        // The connection is disposed once f returns, so f must finish all its reads and return
        // fully built values.
        using var conn = d.Create(ci, dbName);
        conn.Open();
        // An empty dbName falls back to the database parsed from the connection record.
        var db = string.IsNullOrEmpty(dbName) ? ci.Database : dbName!;
        if (prepare) d.Prepare(conn, db, schema);
        // Db is null for dialects without database support, so callers pass null on to dialect
        // calls.
        return f(new Ctn { D = d, C = conn, Db = d.SupportDatabase ? db : null, Schema = schema });
    }

    /// <summary>
    /// Mutates ds in place and returns it. A missing or unparsable environmentId counts as 1; if no
    /// entry in Envs has that id, no environment is set.
    /// </summary>
    JsonObject Enrich(JsonObject ds)
    {
        var type = ds["type"]?.ToString();
        var d = Dialects.Get(type);
        ds["supportDatabase"] = d?.SupportDatabase ?? false;
        ds["supportSchema"] = d?.SupportSchema ?? false;
        long envId = ds["environmentId"] == null ? 1
            : (long.TryParse(ds["environmentId"]!.ToString(), out var l) ? l : 1);
        foreach (Dictionary<string, object?> env in Envs)
            if (Convert.ToInt64(env["id"]) == envId)
            {
                // The Envs entry is copied by serializing it to JSON and parsing it back into a
                // node.
                ds["environment"] = JsonNode.Parse(JsonSerializer.Serialize(env));
                break;
            }
        // Adds an empty array only when extendInfo is absent or null; an existing value is kept.
        ds["extendInfo"] ??= new JsonArray();
        return ds;
    }

    /// <summary>
    /// Makes a deep copy by round-tripping through JSON text.
    /// </summary>
    static JsonObject Clone(JsonObject o) => (JsonNode.Parse(o.ToJsonString()) as JsonObject)!;

    /// <summary>
    /// An empty key matches everything, even a null s; otherwise this is a case-insensitive
    /// substring test.
    /// </summary>
    static bool Like(string? s, string key) =>
        string.IsNullOrEmpty(key) || (s != null && s.IndexOf(key, StringComparison.OrdinalIgnoreCase) >= 0);

    /// <summary>
    /// oldName starts equal to name, and nullability is sent twice as 1 or 0.
    /// </summary>
    static Dictionary<string, object?> ColumnDto(ColInfo c, string table, string? db, string? schema) => new()
    {
        ["name"] = c.Name,
        ["oldName"] = c.Name,
        ["tableName"] = table,
        ["databaseName"] = db,
        ["schemaName"] = schema,
        ["columnType"] = c.ColumnType,
        ["typeName"] = c.TypeName,
        ["dataType"] = null,
        ["defaultValue"] = c.Default,
        ["autoIncrement"] = c.AutoIncrement,
        ["comment"] = c.Comment,
        ["primaryKey"] = c.PrimaryKey,
        ["nullable"] = c.Nullable ? 1 : 0,
        ["nullableInt"] = c.Nullable ? 1 : 0,
        ["columnSize"] = c.Size,
        ["decimalDigits"] = c.Scale,
        ["ordinalPosition"] = c.Position,
        ["editStatus"] = null,
    };

    List<object?> IndexDtos(Ctn c, string table, bool keysOnly)
    {
        // The dialect returns one row per index column, so grouping by name gives one entry per
        // index with its columns in row order.
        var groups = c.D.Indexes(c.C, c.Db, c.Schema, table).GroupBy(i => i.Name);
        var list = new List<object?>();
        foreach (var g in groups)
        {
            // The first row of a group decides the index's unique flag and type for the whole
            // index.
            var any = g.First();
            // With keysOnly, only primary-key indexes are listed.
            if (keysOnly && !any.Primary) continue;
            list.Add(new Dictionary<string, object?>
            {
                ["name"] = g.Key,
                ["tableName"] = table,
                ["unique"] = any.Unique,
                ["type"] = any.Primary ? "PRIMARY" : (any.Unique ? "UNIQUE" : "NORMAL"),
                ["comment"] = null,
                ["columnList"] = g.Select(i => (object?)new Dictionary<string, object?>
                {
                    ["columnName"] = i.Column,
                    ["name"] = i.Column,
                }).ToList(),
            });
        }
        return list;
    }

    bool IsPinned(long dsId, string? db, string? schema, string table)
    {
        // Scans every pin, comparing ids as strings and treating null database or schema as empty.
        foreach (var p in _store.List("pin"))
            if (p["dataSourceId"]?.ToString() == dsId.ToString()
                && (p["tableName"]?.ToString() ?? "") == table
                && (p["databaseName"]?.ToString() ?? "") == (db ?? "")
                && (p["schemaName"]?.ToString() ?? "") == (schema ?? "")) return true;
        return false;
    }

    /// <summary>Reconstruct a table's CREATE statement.</summary>
    string ExportCreate(Ctn c, string table)
    {
        // The dialect's own DDL is preferred; the column-based rebuild runs only when it returns
        // null.
        var direct = c.D.CreateTableDdl(c.C, c.Db, c.Schema, table);
        if (direct != null) return direct;

        var cols = c.D.Columns(c.C, c.Db, c.Schema, table);
        var sb = new StringBuilder();
        sb.Append("CREATE TABLE " + c.D.Qualified(c.Db, c.Schema, table) + " (\n");
        var defs = cols.Select(col => "  " + Dialect.ColumnDefinition(c.D, col)).ToList();
        var pk = cols.Where(col => col.PrimaryKey).Select(col => c.D.Quote(col.Name)).ToList();
        // Primary-key columns are gathered in column order into a single constraint placed after
        // the column definitions.
        if (pk.Count > 0) defs.Add("  PRIMARY KEY (" + string.Join(", ", pk) + ")");
        sb.Append(string.Join(",\n", defs)).Append("\n);");
        return sb.ToString();
    }

    /// <summary>
    /// Run one request's SQL, split into statements unless a single statement
    /// is asked for; one result per statement.
    /// </summary>
    List<object?> ExecuteMany(Ctx x, string sqlText, bool editorPaging)
    {
        sqlText = Glossary.Expand(_store, sqlText);
        var ds = DsOf(x);
        // The single flag sends the whole text as one statement instead of splitting it.
        var preStmts = x.B("single", false) ? new List<string> { sqlText.Trim().TrimEnd(';') } : Executor.Split(sqlText);
        // One write statement anywhere in the batch places the whole batch under the write checks.
        if (preStmts.Any(IsWrite))
        {
            var why = WriteBlock(x, ds);
            if (why != null)
            {
                Audit(x, ds, x.S("databaseName"), sqlText, false, 0, 0, "blocked: " + why, write: true);
                // A blocked batch is audited and answered with one failure for the whole text, so
                // nothing in it runs.
                return new List<object?> { FailResult(sqlText, why) };
            }
            // Under the approval policy, the write is stored as a pending approval and not run,
            // unless the request carries approved=true.
            if (PolicyOf(ds) == "approval" && !x.B("approved", false))
            {
                var id = _store.NextId("approval");
                long.TryParse(ds["id"]?.ToString(), out var dsId);
                _store.Put("approval", id, new JsonObject
                {
                    ["ds"] = dsId,
                    ["conn"] = ds["alias"]?.ToString() ?? "",
                    ["db"] = x.S("databaseName") ?? "",
                    ["schema"] = x.S("schemaName") ?? "",
                    ["sql"] = sqlText,
                    ["by"] = UserOf(x),
                    ["at"] = DateTime.UtcNow.ToString("o"),
                    ["state"] = "pending",
                });
                Audit(x, ds, x.S("databaseName"), sqlText, true, 0, 0, "sent for approval #" + id, write: true);
                // The notification quotes at most 500 characters of the SQL.
                Hook("approval", "📝 Approval needed on " + (ds["alias"]?.ToString() ?? "a connection"),
                     UserOf(x) + " wants to run:\n" + (sqlText.Length > 500 ? sqlText[..500] + " …" : sqlText));
                return new List<object?> { FailResult(sqlText, "This connection needs approval for changes. Request #" + id + " was sent; another admin can approve it under Tools → Approvals.") };
            }
        }
        return WithDs(ds, x.S("databaseName"), x.S("schemaName"), c =>
        {
            // Page number and size are clamped to at least 1, with defaults of 1 and 200.
            int pageNo = Math.Max(1, x.I("pageNo", 1));
            int pageSize = Math.Max(1, x.I("pageSize", 200));
            var datas = new List<object?>();
            bool force = x.B("errorContinue", false);
            int seq = 0;
            foreach (var s in preStmts)
            {
                var w = Stopwatch.StartNew();
                // Under editor paging, page 3 of size 200 passes 400, 200 and 400; otherwise it
                // passes 0, int.MaxValue and 0.
                var d = Executor.Run(c.C, s, pageNo, pageSize,
                    editorPaging ? (pageNo - 1) * pageSize : 0,
                    editorPaging ? pageSize : int.MaxValue,
                    editorPaging ? (pageNo - 1) * pageSize : 0);
                w.Stop();
                // Sequence numbers start at 1 and follow the order of the statements.
                d["statementSequence"] = ++seq;
                ApplyMask(ds, d);
                // The row count is the number of returned rows unless an update count exists,
                // which then takes precedence.
                int rows = d["dataList"] is List<object?> rl ? rl.Count : 0;
                if (d["updateCount"] != null) rows = Convert.ToInt32(d["updateCount"]);
                Audit(x, ds, x.S("databaseName"), s, (bool)d["success"], rows,
                      w.ElapsedMilliseconds, (bool)d["success"] ? (x.S("auditNote") ?? "") : Convert.ToString(d["message"]), IsWrite(s));
                datas.Add(d);
                // The failed result is kept in the list, and the remaining statements run only
                // when errorContinue is set.
                if (!(bool)d["success"] && !force) break;
            }
            return datas;
        });
    }
}
