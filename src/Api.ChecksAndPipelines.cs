/*
 * Runs data checks and copy pipelines against stored connections, schedules both, and builds
 * backup bundles. RunDq turns a rule into SQL, runs it through RunQuery and judges the first cell
 * or the row count. When saving, it writes the outcome back onto the rule, appends a dqrun row and
 * raises alert events on state changes. RunPipe reads a read-only source query, reshapes columns
 * by the map and loads them through LoadTable; PipesRunning, under JobGate, keeps one run per
 * pipeline id. Both ticks stamp and persist lastRun before starting a background run, and
 * BuildBundle gives records a uid, copies them and strips secrets from connection copies.
 */
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.Text.Json.Nodes;
using MongoDB.Driver;

namespace Setu.Server;

public partial class Api
{
    // ------------------------------ Data checks
    /// <summary>Executes one data check and, when asked, records the outcome. Returns the state, the
    /// measured value, a message, the SQL that ran and how long it took.</summary>
    Dictionary<string, object> RunDq(JsonObject r, bool save)
    {
        // Failures while building or running the check are caught below and become state "error"
        // with the exception text, so the outcome is still built and, when asked, saved.
        string state = "pass", msg = "";
        double? value = null;
        string sql = "";
        var sw = Stopwatch.StartNew();
        try
        {
            // If ds is missing or not a number, id stays 0 and the lookup goes ahead with that
            // value.
            long.TryParse(r["ds"]?.ToString(), out long id);
            JsonObject ds = _store.Get("ds", id) ?? throw new Exception("The connection no longer exists.");
            string rule = r["rule"]?.ToString() ?? "custom";
            string db = r["db"]?.ToString(), schema = r["schema"]?.ToString();
            string table = r["table"]?.ToString(), col = r["column"]?.ToString();
            // maxViolations is the tolerance used only by the default branch below; when it is
            // absent or unreadable it stays 0, so a single violation fails the check.
            double max = 0; if (double.TryParse(r["maxViolations"]?.ToString(), NumberStyles.Any, CultureInfo.InvariantCulture, out double mv)) max = mv;

            // Build the SQL for the canned rules with the dialect's own quoting and the active database.
            string tq = null, cq = null;
            // The lambda only fills tq and cq from the connection context; its 0 result is
            // discarded. It runs before the SQL is built so the names carry the connection's own
            // quoting and active database and schema.
            WithDs(ds, db, schema, c =>
            {
                // SQLite gets the bare quoted table name; other dialects get it qualified with the
                // context's database and schema.
                if (!string.IsNullOrEmpty(table)) tq = c.D is SqliteDialect ? c.D.Quote(table) : c.D.Qualified(c.Db, c.Schema, table);
                if (!string.IsNullOrEmpty(col)) cq = c.D.Quote(col);
                return 0;
            }, true);

            // Any rule name not listed here, "custom" included, runs the rule's own SQL after
            // AssertReadOnly. Below, only "custom" gets the custom judging; other unknown names
            // are judged by the first cell against maxViolations.
            sql = rule switch
            {
                "not_null" => "SELECT COUNT(*) FROM " + tq + " WHERE " + cq + " IS NULL",
                "min_rows" or "max_rows" => "SELECT COUNT(*) FROM " + tq,
                "freshness" => "SELECT MAX(" + cq + ") FROM " + tq,
                "range" => RangeSql(),
                "values_in" => ValuesInSql(),
                "unique" => UniqueSql(),
                _ => AssertReadOnly(r["sql"]?.ToString() ?? "")
            };

            string RangeSql()
            {
                var parts = new List<string>();
                // Counts rows outside the bounds: min 0 and max 100 give "col < 0 OR col > 100".
                // NULL values satisfy neither comparison, so they are not counted.
                if (!string.IsNullOrWhiteSpace(r["min"]?.ToString())) parts.Add(cq + " < " + Num(r["min"].ToString()));
                if (!string.IsNullOrWhiteSpace(r["max"]?.ToString())) parts.Add(cq + " > " + Num(r["max"].ToString()));
                if (parts.Count == 0) throw new Exception("Give a minimum and/or maximum.");
                return "SELECT COUNT(*) FROM " + tq + " WHERE " + string.Join(" OR ", parts);
            }
            // `values_in` keeps "allowed" as a comma separated string.
            string ValuesInSql()
            {
                var list = r["allowed"]?.ToString() ?? "";
                // "a, b,,c" yields a, b and c; blanks are dropped, and each value is written as a
                // literal by Lit.
                var items = list.Split(',').Select(s => s.Trim()).Where(s => s != "").ToList();
                if (items.Count == 0) throw new Exception("List the allowed values, separated by commas.");
                // The IS NOT NULL test keeps NULL values from counting as violations; not_null
                // covers those.
                return "SELECT COUNT(*) FROM " + tq + " WHERE " + cq + " IS NOT NULL AND " + cq + " NOT IN (" + string.Join(", ", items.Select(Lit)) + ")";
            }
            // Values that appear more than once on the column. The outer query counts DUPLICATED VALUES,
            // not duplicated rows.
            string UniqueSql() => "SELECT COUNT(*) FROM (SELECT " + cq + " FROM " + tq + " GROUP BY " + cq + " HAVING COUNT(*) > 1) d";

            // The fifth argument is the row limit, as in RunPipe, so a custom query that returns
            // rows is counted only up to that cap.
            var res = RunQuery(ds, db, schema, sql, null, 50);
            // The first cell of the first row, or null when the query gave no rows or no columns.
            object one = res.Rows.Count > 0 && res.Cols.Count > 0 ? res.Rows[0][0] : null;

            switch (rule)
            {
                case "min_rows":
                case "max_rows":
                    {
                        // A null count is read as 0.
                        double cnt = Convert.ToDouble(one ?? 0, CultureInfo.InvariantCulture);
                        value = cnt;
                        // A value that is not a number throws here and the check ends as "error".
                        // Example: min_rows with value 10 and a count of 7 fails with "7 row(s),
                        // expected at least 10".
                        double lim = double.Parse(r["value"]?.ToString() ?? "0", CultureInfo.InvariantCulture);
                        if (rule == "min_rows" && cnt < lim || rule == "max_rows" && cnt > lim)
                        { state = "fail"; msg = cnt + " row(s), expected " + (rule == "min_rows" ? "at least " : "at most ") + lim; }
                        else msg = cnt + " row(s)";
                        break;
                    }
                case "freshness":
                    {
                        // MAX over an empty table or an all-NULL column returns NULL; that is a
                        // failure, not an error.
                        if (one == null) { state = "fail"; msg = "No values found in " + col; break; }
                        DateTime ts;
                        // Drivers that return text, SQLite for one, are parsed; a time without a
                        // zone is taken as UTC.
                        if (one is DateTime d) ts = d;
                        else if (!DateTime.TryParse(one.ToString(), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out ts))
                            throw new Exception("Cannot read \"" + one + "\" as a date.");
                        // Example: newest row 30 hours ago with the default 24-hour limit gives
                        // value 30.0 and state "fail".
                        double hours = (DateTime.UtcNow - ts.ToUniversalTime()).TotalHours;
                        value = Math.Round(hours, 1);
                        double limHr = double.Parse(r["hours"]?.ToString() ?? "24", CultureInfo.InvariantCulture);
                        if (hours > limHr)
                        { state = "fail"; msg = "Newest row is " + Math.Round(hours, 1) + " h old (limit " + limHr + " h)"; }
                        else msg = "Newest row is " + Math.Round(hours, 1) + " h old";
                        break;
                    }
                case "custom":
                    // A single numeric cell is a count that must be 0; a result of 3 fails with
                    // "Returned 3 (expected 0)". Any other shape treats each returned row as a
                    // violation.
                    if (res.Rows.Count == 1 && res.Cols.Count == 1 && one != null && double.TryParse(one.ToString(), NumberStyles.Any, CultureInfo.InvariantCulture, out double num))
                    {
                        value = num;
                        if (num == 0) msg = "Returned 0";
                        else { state = "fail"; msg = "Returned " + num + " (expected 0)"; }
                    }
                    else
                    {
                        value = res.Rows.Count;
                        if (res.Rows.Count > 0) { state = "fail"; msg = res.Rows.Count + " violating row(s)"; }
                        else msg = "No violating rows";
                    }
                    break;
                default: // not_null, unique, values_in, range
                {
                    // Example: unique with 2 duplicated values and maxViolations 0 gives "fail, 2
                    // duplicated value(s)"; with maxViolations 2 it passes.
                    double v = Convert.ToDouble(one ?? 0, CultureInfo.InvariantCulture);
                    value = v;
                    if (v > max) { state = "fail"; msg = v + (rule == "unique" ? " duplicated value(s)" : " violating row(s)"); }
                    else msg = "OK";
                    break;
                }
            }
        }
        catch (Exception ex) { state = "error"; msg = ex.Message; }
        // The time covers SQL building and the query, failed runs included.
        sw.Stop();
        var outcome = new Dictionary<string, object> { ["state"] = state, ["value"] = value, ["msg"] = msg, ["sql"] = sql, ["ms"] = sw.ElapsedMilliseconds };
        outcome["name"] = r["name"]?.ToString();

        if (save)
        {
            // A rule without a saved id keeps rid at 0: the rule is not stored, but the run is
            // still logged with ruleId "0".
            long rid = 0; long.TryParse(r["id"]?.ToString(), out rid);
            // Read before it is overwritten, so a change of state can be told from a repeat.
            string before = r["lastState"]?.ToString();
            // Keep the rule in step with the run, then append the row to dqrun.
            r["lastRun"] = DateTime.UtcNow.ToString("o");
            r["lastState"] = state;
            // A missing value is stored as JSON null rather than a number.
            r["lastValue"] = value == null ? null : JsonValue.Create(value);
            r["lastMsg"] = msg;
            if (rid > 0) _store.Put("dq", rid, r);
            long runId = _store.Add("dqrun", new JsonObject { ["ruleId"] = rid.ToString(), ["name"] = r["name"]?.ToString(), ["state"] = state, ["value"] = value == null ? null : JsonValue.Create(value), ["msg"] = msg, ["at"] = DateTime.UtcNow.ToString("o") });
            // Keeps about the last 6000 runs by deleting the id 6000 places back on each insert;
            // run 6001 removes run 1.
            if (runId > 6000) _store.Delete("dqrun", runId - 6000);
            // Alerts only when a run enters fail or error from a different state, so pass to fail
            // and fail to error alert while fail to fail does not. A recovery hook follows only a
            // fail, not an error.
            if (state != "pass" && before != state)
            {
                string kind = state == "fail" ? "❌ Data check failed: " : "⚠ Data check could not run: ";
                long eventId = _store.Add("alertev", new JsonObject { ["alertId"] = 0, ["name"] = r["name"]?.ToString() ?? "Data check", ["state"] = state, ["title"] = kind + (r["name"]?.ToString() ?? "rule"), ["msg"] = msg, ["at"] = DateTime.UtcNow.ToString("o") });
                // Alert events are pruned the same way, to about 300.
                if (eventId > 300) _store.Delete("alertev", eventId - 300);
                Hook("dq", kind + (r["name"]?.ToString() ?? "rule"), msg);
            }
            else if (state == "pass" && before == "fail")
                Hook("dq", "✅ Data check passes again: " + (r["name"]?.ToString() ?? "rule"), msg);
        }
        return outcome;
    }

    /// <summary>
    /// Starts each due data check on a background task.
    /// </summary>
    void TickDq()
    {
        DateTime now = DateTime.UtcNow;
        foreach (JsonObject r in _store.List("dq"))
        {
            // A rule without an "enabled" field counts as enabled.
            if (!IsOn(r["enabled"], true)) continue;
            // Defaults to 1440 minutes and never goes below one minute.
            int every = Math.Max(1, IntOf(r["everyMin"], 1440));
            // A rule that has never run is due at once.
            DateTime? last = DateOf(r["lastRun"]);
            if (last != null && (now - last.Value).TotalMinutes < every) continue;
            // Stamped and saved before the run starts, so the next tick does not launch it again
            // while it is still running; RunDq later overwrites this with its own finish time.
            r["lastRun"] = now.ToString("o");
            if (long.TryParse(r["id"]?.ToString(), out long id)) _store.Put("dq", id, r);
            JsonObject rule = r;
            // Runs are not awaited, and errors that escape RunDq are only written to the console.
            // The task shares the rule object, which RunDq changes.
            _ = Task.Run(() => { try { RunDq(rule, true); } catch (Exception ex) { Console.WriteLine("[dq] " + ex.Message); } });
        }
    }

    // ------------------------------ Pipelines

    /// <summary>Reads the source, writes the destination. One source table or the result of a SELECT,
    /// into one destination table, on the same engine or a different one.</summary>
    Dictionary<string, object> RunPipe(JsonObject p, string trigger, Ctx secrets)
    {
        // Unsaved pipelines all get id 0, so only one of them can run at a time.
        long id = 0; long.TryParse(p["id"]?.ToString(), out id);
        lock (JobGate)
        {
            // This throws before the try, so the finally never removes the id of the run that is
            // already going; the exception reaches the caller.
            if (!PipesRunning.Add(id)) throw new Exception("This pipeline is already running.");
        }
        var sw = Stopwatch.StartNew();
        string state = "ok", msg = ""; int wrote = 0;
        try
        {
            var src = p["src"] as JsonObject ?? throw new Exception("No source.");
            var dst = p["dst"] as JsonObject ?? throw new Exception("No destination.");
            long.TryParse(src["ds"]?.ToString(), out long sd);
            long.TryParse(dst["ds"]?.ToString(), out long dd);
            JsonObject sdx = _store.Get("ds", sd) ?? throw new Exception("The source connection no longer exists.");
            JsonObject ddx = _store.Get("ds", dd) ?? throw new Exception("The destination connection no longer exists.");
            // When a context is passed, WriteBlock may refuse writing to the destination, and its
            // message ends the run. Scheduled runs pass null and skip this.
            if (secrets != null) { string se = WriteBlock(secrets, ddx); if (se != null) throw new Exception(se); }

            // read the source
            string table = (dst["table"]?.ToString() ?? "").Trim();
            if (table == "") throw new Exception("Enter a destination table name.");
            // Clamped to 1..2,000,000 and defaults to 500,000; 5,000,000 becomes 2,000,000 and 0
            // becomes 1.
            int maxRows = Math.Min(2000000, Math.Max(1, IntOf(p["maxRows"], 500000)));
            Tbl data = RunQuery(sdx, src["db"]?.ToString(), src["schema"]?.ToString(), AssertReadOnly(src["sql"]?.ToString() ?? ""), null, maxRows);
            // Hitting the row limit stops the run instead of copying a partial table.
            if (data.Truncated) throw new Exception("The source has more than " + maxRows + " rows. Raise the row limit or narrow the query.");

            // column map: keep only what is wanted, rename the rest
            var map = p["map"] as JsonArray;
            // Without a map, or with an empty one, every source column is copied under its own
            // name.
            if (map != null && map.Count > 0)
            {
                var keep = new List<int>(); var names = new List<string>();
                foreach (JsonNode mn in map)
                {
                    string from = mn?["from"]?.ToString();
                    // Entries without "from" or marked skip are dropped; output columns follow the
                    // map's order, and names match case-insensitively to the first such column.
                    if (from == null || IsOn(mn["skip"], false)) continue;
                    int i = data.Cols.FindIndex(c => string.Equals(c, from, StringComparison.OrdinalIgnoreCase));
                    if (i < 0) throw new Exception("Source column \"" + from + "\" no longer exists.");
                    keep.Add(i);
                    string to = mn["to"]?.ToString();
                    // A blank "to" keeps the source column name.
                    names.Add(string.IsNullOrWhiteSpace(to) ? data.Cols[i] : to.Trim());
                }
                if (keep.Count == 0) throw new Exception("All columns are skipped.");
                var shaped = new Tbl { Cols = names, Truncated = false };
                // Rows are rebuilt by index; keep [2, 0] turns each row into row[2], row[0].
                foreach (var row in data.Rows) shaped.Rows.Add(keep.Select(i => row[i]).ToArray());
                data = shaped;
            }

            string mode = dst["mode"]?.ToString() ?? "replace";
            // Truncate empties the table with DELETE and then appends, so LoadTable never receives
            // "truncate"; other modes pass through as given, "replace" when none is set.
            if (mode == "truncate")
            {
                WithDs(ddx, dst["db"]?.ToString(), dst["schema"]?.ToString(), c =>
                {
                    string q = c.D is SqliteDialect ? c.D.Quote(table) : c.D.Qualified(c.Db, c.Schema, table);
                    ExecNonQuery(c.C, "DELETE FROM " + q);
                    return 0;
                }, true);
                mode = "append";
            }
            wrote = LoadTable(ddx, dst["db"]?.ToString(), dst["schema"]?.ToString(), table, data, mode);
            // Reports the mode the user chose, not the rewritten one.
            msg = wrote + " row(s) copied to " + table + " (" + (dst["mode"]?.ToString() ?? "replace") + ")";
        }
        catch (Exception ex) { state = "error"; msg = ex.Message; }
        finally { lock (JobGate) { PipesRunning.Remove(id); } }
        sw.Stop();

        // The result is written back whether the run passed or failed; id 0 is not saved.
        p["lastRun"] = DateTime.UtcNow.ToString("o");
        p["lastState"] = state; p["lastMsg"] = msg; p["lastRows"] = wrote;
        if (id > 0) _store.Put("pipe", id, p);
        long rid = _store.Add("piperun", new JsonObject { ["pipeId"] = id.ToString(), ["name"] = p["name"]?.ToString() ?? "Pipeline", ["state"] = state, ["msg"] = msg, ["rows"] = wrote, ["ms"] = sw.ElapsedMilliseconds, ["trigger"] = trigger, ["at"] = DateTime.UtcNow.ToString("o") });
        // Keeps about the last 2000 pipeline runs.
        if (rid > 2000) _store.Delete("piperun", rid - 2000);
        // Only scheduled failures raise an alert; other triggers get the result returned to them.
        if (state == "error" && trigger == "schedule")
        {
            string title = "⚠ Pipeline failed: " + (p["name"]?.ToString() ?? "Pipeline");
            long eventId = _store.Add("alertev", new JsonObject { ["alertId"] = 0, ["name"] = p["name"]?.ToString() ?? "Pipeline", ["state"] = "error", ["title"] = title, ["msg"] = msg, ["at"] = DateTime.UtcNow.ToString("o") });
            if (eventId > 300) _store.Delete("alertev", eventId - 300);
            Hook("job", title, msg);
        }
        return new Dictionary<string, object> { ["state"] = state, ["msg"] = msg, ["rows"] = wrote, ["ms"] = sw.ElapsedMilliseconds };
    }

    void TickPipes()
    {
        DateTime now = DateTime.UtcNow;
        foreach (JsonObject p in _store.List("pipe"))
        {
            // A pipeline without "enabled" counts as enabled; JobDue decides whether it is due.
            if (!IsOn(p["enabled"], true) || !JobDue(p, now)) continue;
            // Stamped and saved before the run, as in TickDq, so the next tick does not start it
            // twice.
            p["lastRun"] = now.ToString("o");
            if (long.TryParse(p["id"]?.ToString(), out long id)) _store.Put("pipe", id, p);
            JsonObject pipe = p;
            _ = Task.Run(() => { try { RunPipe(pipe, "schedule", null); } catch (Exception ex) { Console.WriteLine("[pipe] " + ex.Message); } });
        }
    }

    // ------------------------------ Backup & restore

    /// <summary>Removes passwords and access tokens before a connection is written to disk, so a backup
    /// can be shared without handing over working credentials by mistake.</summary>
    static void StripSecrets(JsonObject ds)
    {
        // Edits the object in place, so callers pass a copy, as BuildBundle does.
        ds.Remove("password");
        if (ds["opts"] is JsonObject o)
        {
            foreach (string key in new[] { "awsSecret", "awsKey" }) o.Remove(key);
            if (o["ssh"] is JsonObject ssh) { ssh.Remove("password"); ssh.Remove("passphrase"); }
        }
    }

    JsonObject BuildBundle(bool withConns, JsonObject local)
    {
        var docs = new JsonObject();
        // Building a bundle can write to the store: a record without a uid gets one and is saved
        // back.
        foreach (string kind in SyncKinds)
        {
            var arr = new JsonArray();
            foreach (JsonObject o in _store.List(kind))
            {
                // every record carries a stable id, so a restore onto another machine matches what it
                // already has rather than keeping two copies that differ only in their database id
                if (o["uid"] == null)
                {
                    o["uid"] = Guid.NewGuid().ToString("N");
                    // An existing updatedAt is left as it is.
                    if (o["updatedAt"] == null) o["updatedAt"] = DateTime.UtcNow.ToString("o");
                    if (long.TryParse(o["id"]?.ToString(), out long oid)) _store.Put(kind, oid, o);
                }
                // A deep copy through JSON text, because a JsonNode can have only one parent and
                // the store's object must not be moved into the bundle.
                arr.Add(JsonNode.Parse(o.ToJsonString()));
            }
            docs[kind] = arr;
        }
        // Settings kept outside the typed tables; the SMTP settings stay out of the bundle.
        var kv = new JsonObject();
        foreach (string k in SyncKv)
        {
            string val = _store.GetKv(k);
            // Empty values and the SMTP key are left out.
            if (!string.IsNullOrEmpty(val) && k != "u:smtp") kv[k] = val;
        }
        var bundle = new JsonObject
        {
            ["format"] = "setu-bundle",
            ["version"] = 1,
            ["at"] = DateTime.UtcNow.ToString("o"),
            ["device"] = Environment.MachineName,
            ["docs"] = docs,
            ["kv"] = kv
        };
        // Connections go in only on request, as stripped copies.
        if (withConns)
        {
            var conns = new JsonArray();
            foreach (JsonObject ds in _store.List("ds"))
            {
                var o = JsonNode.Parse(ds.ToJsonString()) as JsonObject;
                StripSecrets(o);
                o.Remove("id"); // the receiving server assigns its own
                conns.Add(o);
            }
            bundle["connections"] = conns;
        }
        // Copied so the caller's object does not become part of the bundle.
        if (local != null) bundle["local"] = JsonNode.Parse(local.ToJsonString());

        // "Delete everywhere" must travel with the rest of the bundle.
        var deleted = new JsonObject();
        // Each tombstone key maps to its time in round-trip ("o") format.
        foreach (var tombstone in _store.Tombstones()) deleted[tombstone.Key] = tombstone.Value.ToString("o");
        bundle["deleted"] = deleted;
        return bundle;
    }
}
