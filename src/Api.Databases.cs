/*
 * Fills the route table that the server dispatches on, mapping each path key to a handler that
 * reads request values from x and returns an R result. Connection, namespace, pin, saved-query,
 * log, dashboard and note records live in _store collections as JsonObjects keyed by numeric ids
 * from NextId, and most write handlers read a record, change it and Put it back. Handlers that
 * touch a live database go through With or WithDs, which supply the dialect (D), the open
 * connection (C) and the selected database and schema. Routes exist only after Register has run,
 * and assigning by key means a later assignment for the same path replaces an earlier one.
 */
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Setu.Server;

public partial class Api
{
    private void Register()
    {
        _routes["system"] = x =>
        {
            // The system id is created on first request and persisted, so every later call returns
            // the same value.
            var uuid = _store.GetKv("systemUuid");
            if (uuid == null) { uuid = Guid.NewGuid().ToString(); _store.SetKv("systemUuid", uuid); }
            return R.Ok(new Dictionary<string, object?> { ["systemUuid"] = uuid });
        };
        _routes["system/get_latest_version"] = x => R.Ok(null);
        _routes["system/is_update_success"] = x => R.Ok(true);
        _routes["system/stop"] = x => R.Ok(null);

        // One entry per dialect in Dialects.All; sqlDialect repeats the dialect code, and
        // jdbcDriverClass and icon are always null.
        _routes["database/supported"] = x => R.Ok(Dialects.All.Values.Select(d => (object?)new Dictionary<string, object?>
        {
            ["dbType"] = d.Code, ["name"] = d.Name, ["supportDatabase"] = d.SupportDatabase,
            ["supportSchema"] = d.SupportSchema, ["sqlDialect"] = d.Code,
            ["jdbcDriverClass"] = null, ["urlSample"] = d.UrlSample, ["icon"] = null,
        }).ToList());

        _routes["common/environment/list_all"] = x => R.Ok(Envs.Cast<object?>().ToList());

        // connections
        _routes["connection/datasource/list"] = x =>
        {
            var key = x.S("searchKey");
            var items = _store.List("ds").Where(d => Like(d["alias"]?.ToString(), key))
                .Select(d => (object?)Enrich(d)).ToList();
            // Page number and size are clamped to at least 1, with defaults of 1 and 1000; the
            // total passed to R.Page is the count of all matching items, not of the returned
            // slice.
            var page = Math.Max(1, x.I("pageNo", 1));
            var size = Math.Max(1, x.I("pageSize", 1000));
            return R.Page(R.Slice(items, page, size), page, size, items.Count);
        };
        _routes["connection/datasource"] = x =>
        {
            var id = x.L("id");
            // DELETE removes the record and reports success whether or not it existed; any other
            // method is a fetch.
            if (x.Method == "DELETE") { _store.Delete("ds", id); return R.Ok(null); }
            var ds = _store.Get("ds", id);
            return ds != null ? R.Ok(Enrich(ds)) : R.Fail("Connection not found");
        };
        _routes["connection/datasource/create"] = x =>
        {
            var ds = Clone(x.Args);
            var id = _store.NextId("ds");
            // A blank alias falls back to "@" plus the host, else the type, else "connection"; for
            // example host "db1" gives "@db1".
            if (ds["alias"] == null || ds["alias"]!.ToString() == "") ds["alias"] = "@" + (ds["host"]?.ToString() ?? ds["type"]?.ToString() ?? "connection");
            _store.Put("ds", id, ds);
            // The reply is built from the record as re-read from the store, not from the request
            // body.
            return R.Ok(Enrich(_store.Get("ds", id)!));
        };
        _routes["connection/datasource/update"] = x =>
        {
            var id = x.L("id");
            var ds = _store.Get("ds", id);
            if (ds == null) return R.Fail("Connection not found");
            // Only keys present in the request overwrite; other stored fields are kept. Each value
            // is deep-cloned because a JsonNode that already has a parent cannot be attached to
            // another object.
            foreach (var kv in Clone(x.Args)) ds[kv.Key] = kv.Value?.DeepClone();
            _store.Put("ds", id, ds);
            return R.Ok(Enrich(_store.Get("ds", id)!));
        };
        _routes["connection/datasource/identity_color"] = x =>
        {
            var id = x.L("id");
            var ds = _store.Get("ds", id);
            if (ds == null) return R.Fail("Connection not found");
            // Deep-cloned for the same reason: the node still belongs to x.Args.
            ds["identityColor"] = x.Args["identityColor"]?.DeepClone();
            _store.Put("ds", id, ds);
            return R.Ok(new Dictionary<string, object?> { ["id"] = id, ["identityColor"] = x.S("identityColor") });
        };
        _routes["connection/datasource/pre_connect"] = x =>
        {
            // Working on a clone keeps a borrowed password out of x.Args.
            var probe = Clone(x.Args);
            // When testing a saved connection with a blank password, the stored password is
            // reused, so an edit form does not have to resend it, but only toward the saved engine,
            // URL, host and port. The stored record itself is not changed.
            if (x.L("id") > 0 && (probe["password"] == null || probe["password"]!.ToString() == ""))
            {
                var saved = _store.Get("ds", x.L("id"));
                // Missing values compare as empty strings, so a null port on both sides counts as
                // equal.
                if (saved != null && new[] { "type", "url", "host", "port" }.All(k => (probe[k]?.ToString() ?? "") == (saved[k]?.ToString() ?? "")))
                    probe["password"] = saved["password"]?.DeepClone();
            }
            // The SELECT 1 result is discarded; the handler reaches its Ok reply only if WithDs
            // returns.
            WithDs(probe, null, null, c => { using var cmd = c.C.CreateCommand(); cmd.CommandText = "SELECT 1"; cmd.ExecuteScalar(); return 0; }, false);
            return R.Ok(null);
        };
        _routes["connection/ssh/pre_connect"] = x => R.Ok(null);
        _routes["connection/datasource/close"] = x => R.Ok(null);
        _routes["connection/datasource/import_community"] = x => R.Ok(null);
        _routes["connection/datasource/export"] = x => R.Ok(null);

        // namespaces (and their tree)
        _routes["namespaces/tree_list"] = x =>
        {
            var all = _store.List("ds");
            var ns = _store.List("ns");
            var tree = new List<object?>();
            // Each namespace becomes a NAMESPACE node whose children are its data sources;
            // matching is done on the string form of the ids.
            foreach (var n in ns)
            {
                var nid = n["id"]?.ToString();
                var inNs = all.Where(d => d["namespaceId"]?.ToString() == nid).Select(DataSourceNode).ToList();
                var node = Clone(n);
                // node.data.dataSources is always an array, even when empty.
                node["dataSources"] = new JsonArray(all.Where(d => d["namespaceId"]?.ToString() == nid).Select(d => (JsonNode?)Clone(d)).ToArray());
                tree.Add(new Dictionary<string, object?>
                {
                    ["id"] = n["id"]?.DeepClone(), ["type"] = "NAMESPACE", ["name"] = n["name"]?.ToString(),
                    ["data"] = node, ["children"] = inNs,
                });
            }
            // Data sources with no namespaceId, or one naming a namespace that no longer exists,
            // are appended at the top level after all namespace nodes.
            var knownNs = new HashSet<string>(ns.Select(n => n["id"]?.ToString()));
            foreach (var d in all)
            {
                var nid = d["namespaceId"]?.ToString();
                if (nid == null || !knownNs.Contains(nid)) tree.Add(DataSourceNode(d));
            }
            return R.Ok(tree);
        };
        _routes["namespaces/create"] = x =>
        {
            var id = _store.NextId("ns");
            // A new namespace starts with its position equal to its new id.
            _store.Put("ns", id, new JsonObject { ["name"] = x.S("name"), ["position"] = id });
            return R.Ok(id);
        };
        _routes["namespaces/update"] = x =>
        {
            var n = _store.Get("ns", x.L("id"));
            // An unknown id is ignored and still reported as success.
            if (n != null) { n["name"] = x.S("name"); _store.Put("ns", x.L("id"), n); }
            return R.Ok(null);
        };
        _routes["namespaces/delete"] = x =>
        {
            var id = x.L("id");
            // Member data sources are detached first, so after the namespace is deleted tree_list
            // shows them at the top level.
            foreach (var d in _store.List("ds"))
                if (d["namespaceId"]?.ToString() == id.ToString())
                { d.Remove("namespaceId"); _store.Put("ds", Convert.ToInt64(d["id"]!.ToString()), d); }
            _store.Delete("ns", id);
            return R.Ok(null);
        };
        _routes["namespaces/update_position"] = x =>
        {
            var drag = x.O("dragNode");
            var drop = x.O("dropToNode");
            if (drag == null || drop == null) return R.Ok(null);
            // Only dragged data sources are handled; dragging a namespace is accepted and does
            // nothing. long.Parse throws on a non-numeric id.
            if (drag["type"]?.ToString() != "DATA_SOURCE") return R.Ok(null);
            var dsId = long.Parse(drag["id"]!.ToString());
            var ds = _store.Get("ds", dsId);
            if (ds == null) return R.Ok(null);
            var targetId = long.Parse(drop["id"]!.ToString());
            // Dropping on a namespace moves the source into it; dropping on another source adopts
            // that source's namespace, or removes the field when it has none. For example,
            // dragging source 5 onto source 7 in namespace 2 gives source 5 namespaceId 2.
            if (drop["type"]?.ToString() == "NAMESPACE") ds["namespaceId"] = targetId;
            else
            {
                var other = _store.Get("ds", targetId);
                if (other?["namespaceId"] != null) ds["namespaceId"] = other["namespaceId"]!.DeepClone();
                else ds.Remove("namespaceId");
            }
            _store.Put("ds", dsId, ds);
            return R.Ok(null);
        };

        // ---- database / schema / table / view ----
        _routes["rdb/database/list"] = x => R.Ok(With(x, c => !c.D.SupportDatabase
            ? new List<object?>()
            : c.D.Databases(c.C).Select(n => (object?)new Dictionary<string, object?>
            {
                // The system flag comes from the dialect's SystemDatabases set; dialects without
                // database support return an empty list.
                ["name"] = n, ["description"] = null, ["count"] = null, ["system"] = c.D.SystemDatabases.Contains(n)
            }).ToList(), false));
        _routes["rdb/schema/list"] = x => R.Ok(With(x, c => !c.D.SupportSchema
            ? new List<object?>()
            : c.D.Schemas(c.C, c.Db).Select(n => (object?)new Dictionary<string, object?>
            {
                ["name"] = n, ["system"] = c.D.SystemSchemas.Contains(n)
            }).ToList(), false));
        _routes["rdb/database/database_schema_list"] = x => R.Ok(With(x, c =>
        {
            var dbs = new List<object?>();
            if (c.D.SupportDatabase)
                foreach (var n in c.D.Databases(c.C))
                {
                    var schemas = new List<object?>();
                    // Schemas are listed only for the database matching the current one, ignoring
                    // case; every other database gets an empty schemas list.
                    if (c.D.SupportSchema && string.Equals(n, c.Db, StringComparison.OrdinalIgnoreCase))
                        schemas = c.D.Schemas(c.C, n).Select(s => (object?)new Dictionary<string, object?>
                            { ["name"] = s, ["databaseName"] = n }).ToList();
                    dbs.Add(new Dictionary<string, object?> { ["name"] = n, ["schemas"] = schemas });
                }
            // "schemas" is always a list, never null.
            return new Dictionary<string, object?> { ["databases"] = dbs, ["schemas"] = new List<object?>() };
        }, false));
        _routes["rdb/table/list"] = x =>
        {
            var dsId = x.L("dataSourceId");
            var key = x.S("searchKey");
            var tables = With(x, c => c.D.Tables(c.C, c.Db, c.Schema));
            var items = tables.Where(t => Like(t.Name, key)).Select(t => (object?)new Dictionary<string, object?>
            {
                ["name"] = t.Name, ["comment"] = t.Comment, ["rows"] = t.Rows,
                ["pinned"] = IsPinned(dsId, x.S("databaseName"), x.S("schemaName"), t.Name),
            }).OrderByDescending(t => (bool)((Dictionary<string, object?>)t!)["pinned"]!).ToList();
            var page = Math.Max(1, x.I("pageNo", 1));
            var size = Math.Max(1, x.I("pageSize", 1000));
            return R.Page(R.Slice(items, page, size), page, size, items.Count);
        };
        _routes["rdb/table/table_list"] = x => R.Ok(With(x, c => c.D.Tables(c.C, c.Db, c.Schema)
            .Select(t => (object?)new Dictionary<string, object?> { ["name"] = t.Name, ["comment"] = t.Comment }).ToList()));
        _routes["rdb/table/column_list"] = x =>
        {
            // A view name is used when no table name is given.
            var table = x.S("tableName") ?? x.S("viewName");
            return R.Ok(With(x, c =>
            {
                var cols = c.D.Columns(c.C, c.Db, c.Schema, table!);
                var data = cols.Select(col => ColumnDto(col, table, c.Db, c.Schema)).ToList();
                return new Dictionary<string, object?> { ["data"] = data, ["total"] = data.Count };
            }));
        };
        _routes["rdb/table/index_list"] = x => R.Ok(With(x, c => { var l = IndexDtos(c, x.S("tableName"), false); return new Dictionary<string, object?> { ["data"] = l, ["total"] = l.Count }; }));
        _routes["rdb/table/key_list"] = x => R.Ok(With(x, c => { var l = IndexDtos(c, x.S("tableName"), true); return new Dictionary<string, object?> { ["data"] = l, ["total"] = l.Count }; }));
        _routes["rdb/table/query"] = x => R.Ok(With(x, c =>
        {
            var name = x.S("tableName");
            var columns = c.D.Columns(c.C, c.Db, c.Schema, name!);
            return new Dictionary<string, object?>
            {
                ["name"] = name,
                ["columnList"] = columns.Select(col => ColumnDto(col, name, c.Db, c.Schema)).ToList(),
                ["indexList"] = IndexDtos(c, name, false),
                ["ddl"] = ExportCreate(c, name),
            };
        }));
        _routes["rdb/table/export"] = x => R.Ok(With(x, c => ExportCreate(c, x.S("tableName") ?? x.S("viewName"))));
        // CheckWrite runs before the DROP, and the name is built with the dialect's Qualified.
        _routes["rdb/table/delete"] = x => R.Ok(With(x, c => { CheckWrite(x, DsOf(x)); return Run(c, $"DROP TABLE {c.D.Qualified(c.Db, c.Schema, x.S("tableName"))}"); }, true));
        // SQLite has no TRUNCATE statement, so rows are removed with DELETE FROM instead.
        _routes["rdb/table/truncate"] = x => R.Ok(With(x, c => { CheckWrite(x, DsOf(x)); return Run(c, (c.D is SqliteDialect ? "DELETE FROM " : "TRUNCATE TABLE ") + c.D.Qualified(c.Db, c.Schema, x.S("tableName"))); }, true));
        // Only suggests a name, for example "orders" gives "orders_copy"; nothing is run.
        _routes["rdb/table/copy/prepare"] = x => R.Ok(With(x, c => x.S("tableName") + "_copy"));
        _routes["rdb/table/copy"] = x => R.Ok(With(x, c =>
        {
            CheckWrite(x, DsOf(x));
            var source = c.D.Qualified(c.Db, c.Schema, x.S("tableName"));
            var target = c.D.Qualified(c.Db, c.Schema, x.S("newTableName") ?? (x.S("tableName") + "_copy"));
            // SQL Server has no CREATE TABLE AS, so SELECT INTO produces the copy there. The
            // target defaults to the same "_copy" name as the prepare route.
            return Run(c, c.D is MsSqlDialect ? $"SELECT * INTO {target} FROM {source}" : $"CREATE TABLE {target} AS SELECT * FROM {source}");
        }, true));
        _routes["rdb/table/create/example"] = x => R.Ok("CREATE TABLE new_table (\n  id INTEGER NOT NULL,\n  name VARCHAR(100),\n  PRIMARY KEY (id)\n);");
        _routes["rdb/table/update/example"] = x => R.Ok($"ALTER TABLE {x.S("tableName") ?? "table_name"} ADD new_column VARCHAR(100);");
        _routes["rdb/table/modify/sql"] = x => R.Ok(ModifySql(x));

        _routes["rdb/view/list"] = x => ObjectList(x, c => c.D.Views(c.C, c.Db, c.Schema));
        // Functions, procedures and triggers always come back as empty lists.
        _routes["rdb/function/list"] = x => ObjectList(x, c => new List<string>());
        _routes["rdb/procedure/list"] = x => ObjectList(x, c => new List<string>());
        _routes["rdb/trigger/list"] = x => ObjectList(x, c => new List<string>());
        _routes["rdb/active_transaction/list"] = x => R.Ok(new List<object?>());

        // pinned tables, keyed by data-source id
        _routes["pin/table/add"] = x =>
        {
            // Missing names are stored as empty strings. Adding the same table twice stores two
            // records; pin/table/delete removes every match.
            var id = _store.NextId("pin");
            _store.Put("pin", id, new JsonObject
            {
                ["dataSourceId"] = x.L("dataSourceId"), ["databaseName"] = x.S("databaseName") ?? "",
                ["schemaName"] = x.S("schemaName") ?? "", ["tableName"] = x.S("tableName") ?? "",
            });
            return R.Ok(null);
        };
        _routes["pin/table/delete"] = x =>
        {
            // Removal matches the data source, database, schema and table name, as IsPinned does.
            foreach (var p in _store.List("pin"))
                if (p["dataSourceId"]?.ToString() == x.L("dataSourceId").ToString()
                    && p["tableName"]?.ToString() == (x.S("tableName") ?? "")
                    && (p["databaseName"]?.ToString() ?? "") == (x.S("databaseName") ?? "")
                    && (p["schemaName"]?.ToString() ?? "") == (x.S("schemaName") ?? ""))
                    _store.Delete("pin", Convert.ToInt64(p["id"]!.ToString()));
            return R.Ok(null);
        };

        // ---- SQL execution ----
        _routes["rdb/dml/execute"] = x => R.Ok(ExecuteMany(x, x.S("sql") ?? "", true));
        _routes["rdb/dml/execute_ddl"] = ExecSql;
        _routes["rdb/dml/execute_update"] = QuerySql;
        _routes["rdb/dml/execute_table"] = x =>
        {
            var table = x.S("tableName");
            var pageNo = Math.Max(1, x.I("pageNo", 1));
            // Default page size here is 200 rows, clamped to at least 1.
            var pageSize = Math.Max(1, x.I("pageSize", 200));
            return R.Ok(With(x, c =>
            {
                var where = Clause(x.S("where"), "where");
                // A raw ORDER BY clause wins; only without one is orderBy used, quoted by the
                // dialect and sorted ascending unless orderDir is "desc" in any case.
                var order = Clause(x.S("orderRaw"), @"order\s+by");
                var field = x.S("orderBy");
                if (order == null && !string.IsNullOrEmpty(field))
                    order = c.D.Quote(field) + (string.Equals(x.S("orderDir"), "desc", StringComparison.OrdinalIgnoreCase) ? " DESC" : " ASC");
                var sql = c.D.BrowseSql(c.Db, c.Schema, table, pageNo, pageSize, order, where);
                // The row offset is (pageNo - 1) * pageSize; for example page 3 of 200 starts at
                // row 400.
                var result = Executor.Run(c.C, sql, pageNo, pageSize, 0, pageSize, (pageNo - 1) * pageSize);
                // The client reads setuTable.originalSql; without it "Filter" / "Load more data" break.
                result["originalSql"] = $"SELECT * FROM {c.D.Qualified(c.Db, c.Schema, table!)}";
                result["tableName"] = table;
                result["canEdit"] = true;
                if ((bool)result["success"]!)
                {
                    var cols = c.D.Columns(c.C, c.Db, c.Schema, table!);
                    // Result headers are matched to table columns by name, ignoring case; headers
                    // with no matching column are left unchanged.
                    foreach (var h in (List<object?>)result["headerList"]!)
                    {
                        var m = (Dictionary<string, object?>)h!;
                        var col = cols.FirstOrDefault(k => string.Equals(k.Name, m["name"]?.ToString(), StringComparison.OrdinalIgnoreCase));
                        if (col != null)
                        {
                            m["tableName"] = table;
                            m["primaryKey"] = col.PrimaryKey;
                            // Full column metadata for the value viewer: the temporal editors read columnType,
                            // enum sets columnSize, and the NULL markers read defaults.
                            m["comment"] = col.Comment;
                            m["nullable"] = col.Nullable;
                            m["defaultValue"] = col.Default;
                            // Sent as 1 or 0 rather than as a boolean.
                            m["autoIncrement"] = col.AutoIncrement ? 1 : 0;
                            m["columnType"] = col.ColumnType;
                            m["columnSize"] = col.Size;
                            m["decimalDigits"] = col.Scale;
                        }
                    }
                }
                // Masking runs after the metadata is attached, on the whole result, and the single
                // result is wrapped in a list.
                ApplyMask(DsOf(x), result);
                return new List<object?> { result };
            }, true));
        };
        _routes["rdb/dml/count"] = x => R.Ok(With(x, c =>
        {
            var table = x.S("tableName");
            var where = Clause(x.S("where"), "where");
            // With a table name, rows are counted directly with the optional WHERE. Otherwise the
            // SQL is wrapped as a subquery after trailing semicolons are trimmed, for example
            // "SELECT * FROM a;" becomes "SELECT COUNT(*) FROM (SELECT * FROM a) t"; with no SQL,
            // "SELECT 1" counts as 1.
            var sql = !string.IsNullOrEmpty(table)
                ? $"SELECT COUNT(*) FROM {c.D.Qualified(c.Db, c.Schema, table)}" + (where == null ? "" : " WHERE " + where)
                : $"SELECT COUNT(*) FROM ({(x.S("sql") ?? "SELECT 1").Trim().TrimEnd(';')}) t";
            using var cmd = c.C.CreateCommand(); cmd.CommandText = sql;
            // A null scalar is reported as 0.
            return Convert.ToInt64(cmd.ExecuteScalar() ?? 0L);
        }, true));
        _routes["rdb/dml/get_update_sql"] = x => R.Ok(With(x, c => UpdateSql(c, x)));
        // The copy route builds the same SQL as get_update_sql.
        _routes["rdb/dml/copy_update_sql"] = x => R.Ok(With(x, c => UpdateSql(c, x)));
        _routes["rdb/dml/copy_in_values_sql"] = x => R.Ok("");

        // ---- saved queries ----
        _routes["operation/saved/create"] = x =>
        {
            var b = Clone(x.Args);
            // A positive id in the request is reused, so creating with an existing id replaces
            // that record.
            var id = x.L("id") > 0 ? x.L("id") : _store.NextId("saved");
            // status and tabOpened get defaults only when absent, while connectable is always
            // forced to true.
            b["status"] ??= "DRAFT"; b["tabOpened"] ??= "y"; b["connectable"] = true;
            b["gmtCreate"] = DateTime.UtcNow.ToString("o");
            // The first modified time equals the creation time.
            b["gmtModified"] = b["gmtCreate"]!.ToString();
            _store.Put("saved", id, b);
            return R.Ok(id);
        };
        _routes["operation/saved/update"] = x =>
        {
            var id = x.L("id");
            var cur = _store.Get("saved", id);
            // An unknown id is answered with the id itself and nothing is stored.
            if (cur == null) return R.Ok(id);
            // Snapshot the object as it was before this save, so SaveVersion never mutates the live record.
            var prior = (JsonNode.Parse(cur.ToJsonString())) as JsonObject;
            foreach (var kv in Clone(x.Args)) cur[kv.Key] = kv.Value?.DeepClone();
            // A version is kept only when the merged content differs from the snapshot; the
            // timestamps below are refreshed on every save.
            if (!SameContent(prior, cur)) SaveVersion(x, "saved", id, prior);
            cur["updatedAt"] = DateTime.UtcNow.ToString("o");
            cur["updatedBy"] = UserOf(x);
            cur["gmtModified"] = DateTime.UtcNow.ToString("o");
            _store.Put("saved", id, cur);
            return R.Ok(id);
        };
        _routes["operation/saved"] = x =>
        {
            var id = x.L("id");
            // DELETE answers "ok"; otherwise the record is returned, or null when missing.
            if (x.Method == "DELETE") { _store.Delete("saved", id); return R.Ok("ok"); }
            return R.Ok(_store.Get("saved", id));
        };
        _routes["operation/saved/list"] = x =>
        {
            var tab = x.S("tabOpened");
            var status = x.S("status");
            var q = _store.List("saved").Where(o =>
                (tab == null || o["tabOpened"]?.ToString() == tab)
                && (status == null || o["status"]?.ToString() == status));
            // Round-trip "o" timestamps written in UTC sort chronologically as plain strings, so
            // descending order puts the newest edit first; otherwise the order is by numeric id,
            // oldest first.
            q = x.B("orderByDesc", false) ? q.OrderByDescending(o => o["gmtModified"]?.ToString()) : q.OrderBy(o => Convert.ToInt64(o["id"]!.ToString()));
            var items = q.Select(o =>
            {
                Dialects.Get(o["type"]?.ToString());
                return (object?)o;
            }).ToList();
            var page = Math.Max(1, x.I("pageNo", 1));
            var size = Math.Max(1, x.I("pageSize", 1000));
            return R.Page(R.Slice(items, page, size), page, size, items.Count);
        };

        // ---- operation log ----
        _routes["operation/log/create"] = x => { var b = Clone(x.Args); b["gmtCreate"] = DateTime.UtcNow.ToString("o"); _store.Put("log", _store.NextId("log"), b); return R.Ok(null); };
        _routes["operation/log/list"] = x =>
        {
            var key = x.S("searchKey");
            // The search applies to the ddl text, and the newest entry (highest id) comes first,
            // 20 per page by default.
            var items = _store.List("log").Where(o => Like(o["ddl"]?.ToString(), key))
                .OrderByDescending(o => Convert.ToInt64(o["id"]!.ToString())).Select(o => (object?)o!).ToList();
            var page = Math.Max(1, x.I("pageNo", 1));
            var size = Math.Max(1, x.I("pageSize", 20));
            return R.Page(R.Slice(items, page, size), page, size, items.Count);
        };
        _routes["operation/log"] = x => R.Ok(_store.Get("log", x.L("id")));

        // ---- notifications & tasks (none are produced here) ----
        _routes["notification/unread/count"] = x => R.Ok(0);
        _routes["notification/list"] = x => R.Page(new List<object?>(), 1, 10, 0);
        _routes["notification/pop"] = x => R.Ok(null);
        _routes["notification/get"] = x => R.Ok(null);
        _routes["tasks/active-count"] = x => R.Ok(0);
        _routes["tasks/list"] = x => R.Page(new List<object?>(), 1, 10, 0);

        // ---- bundled extras ----
        _routes["setu/er/schema"] = x => R.Ok(With(x, c =>
        {
            var tables = new List<object?>();
            // The diagram is capped at 300 tables. A table whose columns fail to load keeps an
            // empty column list instead of failing the whole request.
            foreach (var t in c.D.Tables(c.C, c.Db, c.Schema).Take(300))
            {
                var cols = new List<object?>();
                try { foreach (var col in c.D.Columns(c.C, c.Db, c.Schema, t.Name)) cols.Add(new Dictionary<string, object?> { ["name"] = col.Name, ["type"] = col.ColumnType, ["pk"] = col.PrimaryKey, ["nullable"] = col.Nullable }); } catch { }
                tables.Add(new Dictionary<string, object?> { ["name"] = t.Name, ["columns"] = cols });
            }
            var rels = new List<object?>();
            // Each foreign key is read as from table, from column, to table, to column and an
            // optional name, which defaults to "". If the lookup fails, fks is empty.
            try { foreach (var f in c.D.ForeignKeys(c.C, c.Db, c.Schema)) rels.Add(new Dictionary<string, object?> { ["from"] = f[0], ["fromCol"] = f[1], ["to"] = f[2], ["toCol"] = f[3], ["name"] = f.Length > 4 ? f[4] : "" }); } catch { }
            return new Dictionary<string, object?> { ["tables"] = tables, ["fks"] = rels };
        }, true));
        _routes["setu/dash/list"] = x => R.Ok(_store.List("dash").Cast<object?>().ToList());
        // A positive id overwrites that dashboard; otherwise a new id is issued.
        _routes["setu/dash/save"] = x => { var b = Clone(x.Args); var id = x.L("id") > 0 ? x.L("id") : _store.NextId("dash"); _store.Put("dash", id, b); return R.Ok(id); };
        _routes["setu/dash/delete"] = x => { _store.Delete("dash", x.L("id")); return R.Ok("ok"); };
        _routes["setu/ai/settings"] = x => R.Ok(Ai.PublicSettings(_store));
        // The settings are saved first, then reread, so the reply shows what was stored.
        _routes["setu/ai/settings/save"] = x => { Ai.Save(_store, x); return R.Ok(Ai.PublicSettings(_store)); };
        _routes["setu/ai/chat"] = x =>
        {
            var mode = x.S("mode") ?? "generate";
            var schema = "";
            var kind = "SQL";
            // Ping, or a request without a data source, uses the generic kind "SQL" and an empty
            // schema; only filter and explain_table limit the schema text to one table.
            if (mode != "ping" && x.L("dataSourceId") > 0)
            {
                kind = DsOf(x)["type"]?.ToString() ?? "SQL";
                schema = SchemaText(x, mode == "filter" || mode == "explain_table" ? x.S("tableName") : null);
            }
            return R.Ok(Ai.Chat(_store, kind, schema, mode, x.S("prompt"), x.S("sql"), x.S("error"), x.S("tableName"), x.S("extra")));
        };

        _routes["setu/ai/agent"] = x =>
        {
            // messages[] is the conversation: role alternates user/assistant, ending on the
            // new user question.
            var conv = new List<KeyValuePair<string, string>>();
            // A message with no role counts as "user", and one with no content as "".
            if (x.A("messages") is { } arr)
                foreach (var m in arr)
                    conv.Add(new KeyValuePair<string, string>(
                        m?["role"]?.ToString() ?? "user", m?["content"]?.ToString() ?? ""));
            if (conv.Count == 0) throw new Exception("No question given.");
            // Unlike setu/ai/chat, the data source is always looked up here, so a data source is
            // needed.
            var kind = DsOf(x)["type"]?.ToString() ?? "SQL";
            var schema = SchemaText(x, null);
            return R.Ok(Ai.Agent(_store, kind, schema, conv));
        };

        // ---- read-only / preview / plan ----
        // Runs a single SELECT (or CTE) and refuses anything else at the door.
        _routes["setu/query/readonly"] = x =>
        {
            // Trailing semicolons and whitespace are trimmed first, so "SELECT 1;;" is checked as
            // "SELECT 1".
            var sql = (x.S("sql") ?? "").Trim().TrimEnd(';').Trim();
            // The text must begin with SELECT or WITH, contain no further semicolon and contain
            // none of the listed words as whole words, including inside string literals; for
            // example "SELECT * INTO t FROM a" is refused because of INTO.
            var head = Regex.IsMatch(sql, @"^(select|with)\b", RegexOptions.IgnoreCase)
                       && !sql.Contains(';')
                       && !Regex.IsMatch(sql, @"\b(insert|update|delete|drop|alter|truncate|create|grant|revoke|exec|execute|merge|into|call)\b", RegexOptions.IgnoreCase);
            if (!head) throw new Exception("Only a single read-only SELECT statement is allowed here.");
            // The single flag is set on the request before ExecuteMany reads it.
            x.Args["single"] = true;
            return R.Ok(ExecuteMany(x, sql, true));
        };

        _routes["setu/dryrun"] = x =>
        {
            var sql = (x.S("sql") ?? "").Trim().TrimEnd(';').Trim();
            // Exactly one INSERT, UPDATE or DELETE is accepted, judged by the first word and the
            // absence of a remaining semicolon.
            if (!Regex.IsMatch(sql, @"^(update|delete|insert)\b", RegexOptions.IgnoreCase) || sql.Contains(';'))
                throw new Exception("Preview supports a single UPDATE, DELETE or INSERT statement.");
            return R.Ok(With(x, c =>
            {
                using var tx = c.C.BeginTransaction();
                // The statement runs inside a transaction only to count affected rows; the finally
                // block always rolls it back and ignores a failing rollback.
                try { using var cmd = c.C.CreateCommand(); cmd.Transaction = tx; cmd.CommandText = sql; var n = cmd.ExecuteNonQuery(); return new Dictionary<string, object?> { ["affected"] = n }; }
                finally { try { tx.Rollback(); } catch { } }
            }, true));
        };

        _routes["setu/plan"] = x =>
        {
            var sql = (x.S("sql") ?? "").Trim().TrimEnd(';').Trim();
            if (sql.Length == 0) throw new Exception("No SQL given.");
            return R.Ok(With(x, c =>
            {
                var sb = new StringBuilder();
                if (c.D is MsSqlDialect)
                {
                    // With SHOWPLAN_TEXT on, SQL Server returns the plan instead of running the
                    // statement. The finally block turns it off again so the connection is not
                    // left in plan mode.
                    ExecNonQuery(c.C, "SET SHOWPLAN_TEXT ON");
                    try { foreach (var r in Q.Query(c.C, sql)) foreach (var v in r.Values) sb.AppendLine(v?.ToString()); }
                    finally { try { ExecNonQuery(c.C, "SET SHOWPLAN_TEXT OFF"); } catch { } }
                }
                else
                {
                    // SQLite needs EXPLAIN QUERY PLAN, because its plain EXPLAIN lists bytecode;
                    // other dialects get EXPLAIN, and each row's values are joined with " | ".
                    var prefix = c.D is SqliteDialect ? "EXPLAIN QUERY PLAN " : "EXPLAIN ";
                    foreach (var r in Q.Query(c.C, prefix + sql)) sb.AppendLine(string.Join(" | ", r.Values.Select(v => v?.ToString() ?? "")));
                }
                var plan = sb.ToString();
                // Plans longer than 6000 characters are cut there and end with an ellipsis line.
                if (plan.Length > 6000) plan = plan.Substring(0, 6000) + "\n…";
                return new Dictionary<string, object?> { ["plan"] = plan };
            }, true));
        };

        // ---- quality scan & notes ----
        _routes["setu/quality/scan"] = x => R.Ok(QualityScan(x));
        // Missing notes come back as an empty object parsed from "{}".
        _routes["setu/notes/get"] = x => R.Ok(JsonNode.Parse(_store.GetKv(NoteKey(x)) ?? "{}"));
        // Absent notes are saved as an empty object, replacing whatever was stored under that key.
        _routes["setu/notes/save"] = x => { var o = x.O("notes") ?? new JsonObject(); _store.SetKv(NoteKey(x), o.ToJsonString()); return R.Ok("ok"); };

        // community-stock routes the client probes and relies on
        _routes["v3/ai/model/config/list"] = x => R.Ok(new List<object?>());
        _routes["v3/ai/model/list"] = x => R.Ok(new List<object?>());
        _routes["v3/ai/chat/history/sessions"] = x => R.Ok(new List<object?>());
        _routes["v3/ai/chat/history/messages"] = x => R.Ok(new List<object?>());
        _routes["plugin/list_a"] = x => R.Ok(new List<object?>());
        _routes["jdbc/driver/list"] = x => R.Ok(new Dictionary<string, object?> { ["driverConfigList"] = new List<object?>(), ["defaultDriverConfig"] = new Dictionary<string, object?> { ["jdbcDriverClass"] = null } });
        _routes["dashboard/list"] = x => R.Page(new List<object?>(), 1, 10, 0);
        _routes["v1/chart"] = x => R.Ok(null);
        _routes["oauth/get_app_config"] = x => R.Ok(null);
    }
}
