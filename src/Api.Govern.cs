/*
 * Serves governance and scheduled-job endpoints through the shared `_routes` table: the caller's
 * role, stored user profiles, a filtered audit log, an approval queue whose admin decision runs
 * the stored SQL, and time-limited unmasking per connection kept in `RevealUntil`. `TickJobs`
 * picks enabled jobs that `JobDue` reports as due, stamps and saves `lastRun`, then hands each job
 * to `RunJob` on a background task. `RunJob` claims the job id in `JobsRunning` under `JobGate`,
 * runs the script or read-only query, and sends query results through `JobOutput` for each
 * configured output. It then writes the outcome onto the job and into the `jobrun` history, and
 * raises alerts only for failed scheduled runs.
 */
using System.Diagnostics;
using System.Net;
using System.Text;
using System.Text.Json.Nodes;

namespace Setu.Server;

public partial class Api
{
    void RegisterGov()
    {
        _routes["setu/me"] = x => R.Ok(new Dictionary<string, object?>
        { ["user"] = UserOf(x), ["role"] = RoleOf(UserOf(x)) });

        _routes["setu/profiles/get"] = x =>
        {
            // All profiles live in one JSON string under a single key, and a missing or empty
            // value is returned as an empty object.
            var raw = _store.GetKv("u:profiles");
            return R.Ok(new Dictionary<string, object?>
            {
                ["profiles"] = string.IsNullOrEmpty(raw) ? new JsonObject() : JsonNode.Parse(raw),
                ["me"] = UserOf(x),
                ["role"] = RoleOf(UserOf(x))
            });
        };
        _routes["setu/profiles/set"] = x =>
        {
            if (RoleOf(UserOf(x)) != "admin") throw new Exception("Only an admin can change roles.");
            var p = x.O("profiles") ?? new JsonObject();
            // A non-empty profile map must keep at least one entry whose role is admin, so
            // {"a":{"role":"viewer"}} is rejected; an empty map skips this check and is accepted.
            if (p.Count > 0 && !p.Any(kv => kv.Value?["role"]?.ToString() == "admin"))
                throw new Exception("Keep at least one admin.");
            // The whole map is replaced, so any profile left out of the request is dropped.
            _store.SetKv("u:profiles", p.ToJsonString());
            return R.Ok(null);
        };

        _routes["setu/audit/list"] = x =>
        {
            // The limit is clamped to 1..2000 with 300 as the fallback, so 5000 becomes 2000 and 0
            // becomes 1.
            var limit = Math.Max(1, Math.Min(2000, x.I("limit", 300)));
            var q = (x.S("q") ?? "").ToLowerInvariant();
            var slow = x.I("slowMs");
            var writesOnly = x.B("writesOnly");
            var user = x.S("user");
            // The stored order is reversed before filtering, and filters run before `Take`, so the
            // limit counts matching entries. The text search lowercases sql, conn, user and note
            // joined with spaces; a `slowMs` of 0 or less disables the duration filter; `user`
            // must match exactly.
            var items = _store.List("audit").AsEnumerable().Reverse()
                .Where(a => (q == "" || (a["sql"]?.ToString() + " " + a["conn"]?.ToString() + " " + a["user"]?.ToString() + " " + a["note"]?.ToString()).ToLowerInvariant().Contains(q))
                         && (slow <= 0 || IntOf(a["ms"], 0) >= slow)
                         && (!writesOnly || a["write"]?.ToString() == "true")
                         && (string.IsNullOrEmpty(user) || a["user"]?.ToString() == user))
                .Take(limit).Select(a => (object?)a).ToList();
            return R.Ok(items);
        };

        // Returns at most 200 entries, taken from the end of the stored list.
        _routes["setu/approval/list"] = x =>
            R.Ok(_store.List("approval").AsEnumerable().Reverse().Take(200).Select(a => (object?)a).ToList());

        _routes["setu/approval/decide"] = x =>
        {
            var req = _store.Get("approval", x.L("id"));
            if (req == null) throw new Exception("Request not found.");
            // Only pending requests can be decided, and this check runs before the role check.
            if (req["state"]?.ToString() != "pending") throw new Exception("This request was already decided.");
            var me = UserOf(x);
            if (RoleOf(me) != "admin") throw new Exception("Only an admin can approve or reject.");
            // Self-approval is blocked only when approving, so the requester can still reject
            // their own request.
            if (req["by"]?.ToString() == me && x.B("approve"))
                throw new Exception("You cannot approve your own request. Ask another admin.");
            // Both branches record who decided and when in UTC.
            req["decidedBy"] = me;
            req["decidedAt"] = DateTime.UtcNow.ToString("o");
            // A rejection is saved and returned without opening the connection.
            if (!x.B("approve"))
            {
                req["state"] = "rejected";
                _store.Put("approval", x.L("id"), req);
                return R.Ok(null);
            }
            // If `ds` does not parse, `connId` stays 0 and the lookup below decides whether the
            // connection exists.
            long.TryParse(req["ds"]?.ToString(), out var connId);
            var o = _store.Get("ds", connId) ?? throw new Exception("The connection no longer exists.");
            // The request is claimed before it runs, so two admins approving it at once run it once.
            lock (_approving) if (!_approving.Add(x.L("id"))) throw new Exception("This request was already decided.");
            var sql = req["sql"]?.ToString() ?? "";
            var sw = Stopwatch.StartNew();
            string msg; bool ok = true; int affected = 0;
            try
            {
                // Glossary terms are expanded first, then the text is split and each statement
                // runs on its own with a 600-second timeout. Only positive counts are summed,
                // because `ExecuteNonQuery` returns -1 for statements without a row count.
                var expanded = Glossary.Expand(_store, sql);
                WithDs(o, req["db"]?.ToString(), req["schema"]?.ToString(), c =>
                {
                    foreach (var st in Executor.Split(expanded)) { using var cmd = c.C.CreateCommand(); cmd.CommandText = st; cmd.CommandTimeout = 600; var n = cmd.ExecuteNonQuery(); if (n > 0) affected += n; }
                    return 0;
                }, prepare: true);
                // For example, counts of 2, -1 and 5 give "Executed, 7 row(s) affected".
                msg = "Executed" + (affected > 0 ? ", " + affected + " row(s) affected" : "");
            }
            catch (Exception ex) { ok = false; msg = ex.Message; }
            sw.Stop();
            req["state"] = ok ? "approved" : "failed";
            req["result"] = msg;
            _store.Put("approval", x.L("id"), req);
            // The audit note names the request id and the original requester.
            Audit(x, o, req["db"]?.ToString(), sql, ok, affected, sw.ElapsedMilliseconds, "approved request #" + x.L("id") + " from " + req["by"]?.ToString(), true);
            return R.Ok(new Dictionary<string, object?> { ["ok"] = ok, ["msg"] = msg });
        };

        _routes["setu/mask/reveal"] = x =>
        {
            var me = UserOf(x);
            // Every role other than viewer may reveal.
            if (RoleOf(me) == "viewer") throw new Exception("Viewers cannot reveal masked data.");
            var reason = (x.S("reason") ?? "").Trim();
            // The reason must have at least three characters after trimming.
            if (reason.Length < 3) throw new Exception("Please give a reason.");
            var dsId = x.L("dataSourceId");
            var ds = _store.Get("ds", dsId) ?? throw new Exception("Connection not found.");
            // Minutes default to 10 and are clamped to 1..60.
            var minutes = Math.Max(1, Math.Min(60, x.I("minutes", 10)));
            // Keyed by connection id, so a second reveal replaces the earlier expiry rather than
            // adding to it.
            lock (RevealUntil) { RevealUntil[dsId] = DateTime.UtcNow.AddMinutes(minutes); }
            Audit(x, ds, "", "REVEAL masked columns for " + minutes + " min", true, 0, 0L, "reason: " + reason, false);
            // The returned time comes from a fresh `UtcNow` and can differ slightly from the
            // stored value.
            return R.Ok(new Dictionary<string, object?> { ["until"] = DateTime.UtcNow.AddMinutes(minutes).ToString("o") });
        };
        _routes["setu/mask/hide"] = x =>
        {
            lock (RevealUntil) { RevealUntil.Remove(x.L("dataSourceId")); }
            return R.Ok(null);
        };
        _routes["setu/mask/status"] = x =>
        {
            bool revealed;
            // An expired entry counts as hidden even though it stays in the dictionary.
            lock (RevealUntil) { revealed = RevealUntil.TryGetValue(x.L("dataSourceId"), out var until) && until > DateTime.UtcNow; }
            return R.Ok(revealed);
        };
    }

    void RegisterJobs()
    {
        _routes["setu/job/run"] = x =>
        {
            // A manual run is synchronous, and `RunJob` throws if the same job is already running.
            var job = _store.Get("job", x.L("id")); if (job == null) throw new Exception("Job not found.");
            return R.Ok(RunJob(job, "manual"));
        };
        _routes["setu/job/runs"] = x =>
        {
            var id = x.L("id");
            // `jobId` is compared as a string because `RunJob` stores it as a string; the newest
            // 50 come from reversing before `Take`.
            var items = _store.List("jobrun").Where(r => r["jobId"]?.ToString() == id.ToString())
                .Reverse().Take(50).Select(r => (object?)r).ToList();
            return R.Ok(items);
        };
    }

    // ============================================================ scheduled jobs

    /// <summary>Is a job due to run now? daily mode runs once a day at a set time; otherwise every N minutes.</summary>
    static bool JobDue(JsonObject j, DateTime nowUtc)
    {
        // A job without a schedule object is never due.
        if (j["schedule"] is not JsonObject s) return false;
        var mode = s["mode"]?.ToString() ?? "interval";
        var last = DateOf(j["lastRun"]);
        if (mode == "daily")
        {
            // The default time is 02:00. With fewer than two parts the defaults stay, but a part
            // that fails to parse becomes 0, so "ab:30" gives 00:30.
            var parts = (s["at"]?.ToString() ?? "02:00").Split(':');
            int h = 2, m = 0;
            if (parts.Length >= 2) { int.TryParse(parts[0], out h); int.TryParse(parts[1], out m); }
            // Daily slots use server local time. With at=02:00, now 03:10 and last run yesterday,
            // the job is due; once `lastRun` is 03:10 today it is not due until tomorrow's slot.
            var now = nowUtc.ToLocalTime();
            var slot = now.Date.AddHours(h).AddMinutes(m);
            if (now < slot) return false;
            return last == null || last.Value.ToLocalTime() < slot;
        }
        // Interval mode defaults to 60 minutes, with a minimum of 1.
        int every = Math.Max(1, IntOf(s["everyMin"], 60));
        return last == null || (nowUtc - last.Value).TotalMinutes >= every;
    }

    void TickJobs()
    {
        var now = DateTime.UtcNow;
        // The list is copied so the `Put` calls inside the loop do not change the sequence being
        // enumerated.
        foreach (var j in _store.List("job").ToList())
        {
            // A job with no `enabled` value counts as enabled.
            if (!IsOn(j["enabled"], true) || !JobDue(j, now)) continue;
            // `lastRun` is saved before dispatch so the next tick does not start the job again;
            // `RunJob` overwrites it when it finishes.
            j["lastRun"] = DateTime.UtcNow.ToString("o");
            if (long.TryParse(j["id"]?.ToString(), out var jid)) _store.Put("job", jid, j);
            // Runs without waiting. Errors, including the already-running rejection, are only
            // written to the console.
            _ = Task.Run(() => { try { RunJob(j, "schedule"); } catch (Exception ex) { Console.WriteLine("[job] " + ex.Message); } });
        }
    }

    /// <summary>Run one job's work. Scripts execute the SQL; queries export, email, push to webhooks, and/or load tables.</summary>
    Dictionary<string, object?> RunJob(JsonObject j, string trigger)
    {
        // An id that does not parse becomes 0, so all such jobs share one gate key.
        var jobGateId = 0L; long.TryParse(j["id"]?.ToString(), out jobGateId);
        lock (JobGate)
        {
            // This throw happens before the try block, so a rejected concurrent run leaves no
            // history entry.
            if (!JobsRunning.Add(jobGateId)) throw new Exception("This job is already running.");
        }
        var sw = Stopwatch.StartNew();

        string state = "ok", msg = ""; int rows = 0;
        var steps = new List<string>();
        try
        {
            long.TryParse(j["ds"]?.ToString(), out var connId);
            var o = _store.Get("ds", connId) ?? throw new Exception("The connection for this job no longer exists.");
            var sql = (j["sql"]?.ToString() ?? "").Trim();
            if (sql == "") throw new Exception("The job has no SQL.");

            // A missing `kind` is treated as a query.
            if ((j["kind"]?.ToString() ?? "query") == "script")
            {
                sql = Glossary.Expand(_store, sql);
                int affected = 0;
                WithDs(o, j["db"]?.ToString(), j["schema"]?.ToString(), c =>
                {
                    // Same per-statement execution as an approval, but with an 1800-second
                    // timeout.
                    foreach (var st in Executor.Split(sql)) { using var cmd = c.C.CreateCommand(); cmd.CommandText = st; cmd.CommandTimeout = 1800; var n = cmd.ExecuteNonQuery(); if (n > 0) affected += n; }
                    return 0;
                }, prepare: true);
                msg = "Script finished" + (affected > 0 ? ", " + affected + " row(s) affected" : "");
                steps.Add(msg);
            }
            else
            {
                // Only a query that passes `AssertReadOnly` runs, and its result is capped at
                // 200,000 rows.
                var sel = AssertReadOnly(sql);
                var t = RunQuery(o, j["db"]?.ToString(), j["schema"]?.ToString(), sel, null, 200_000);
                rows = t.Rows.Count;
                msg = rows + " row(s)" + (t.Truncated ? " (capped at 200,000)" : "");
                steps.Add("Query returned " + msg);
                if (j["outputs"] is JsonArray acts)
                    foreach (var an in acts)
                        if (an is JsonObject act)
                        {
                            var at = act["type"]?.ToString();
                            // Each output fails on its own: it marks the run as an error and adds
                            // a ✗ step, and the remaining outputs still run.
                            try { steps.Add(JobOutput(j, act, at, t)); }
                            catch (Exception ex) { state = "error"; steps.Add("✗ " + at + ": " + ex.Message); }
                        }
            }
            // When outputs failed, the message becomes only the failed steps joined with " · ".
            if (state == "error") msg = string.Join(" · ", steps.Where(s => s.StartsWith("✗")));
        }
        catch (Exception ex) { state = "error"; msg = ex.Message; steps.Add("✗ " + ex.Message); }
        finally
        {
            // The gate is released in `finally`, so a failed run does not block later runs.
            lock (JobGate) { JobsRunning.Remove(jobGateId); }
        }
        sw.Stop();

        // Persist run result on the job, and append to the run history.
        j["lastRun"] = DateTime.UtcNow.ToString("o");
        j["lastState"] = state; j["lastMsg"] = msg; j["lastRows"] = rows; j["lastMs"] = sw.ElapsedMilliseconds;
        // Jobs whose id parsed to 0 are not saved back.
        if (jobGateId > 0) _store.Put("job", jobGateId, j);
        var rid = _store.Add("jobrun", new JsonObject
        {
            ["jobId"] = jobGateId.ToString(), ["name"] = j["name"]?.ToString() ?? "Job", ["state"] = state,
            ["msg"] = msg, ["steps"] = new JsonArray(steps.Select(s => (JsonNode?)JsonValue.Create(s)).ToArray()),
            ["rows"] = rows, ["ms"] = sw.ElapsedMilliseconds, ["trigger"] = trigger,
            ["at"] = DateTime.UtcNow.ToString("o")
        });
        // Caps the history by deleting the row 2,000 ids behind the new one, so new id 2500
        // deletes id 500.
        if (rid > 2_000) _store.Delete("jobrun", rid - 2_000);

        // Manual failures only come back to the caller; only scheduled failures trigger the hook,
        // the alert event and the optional notification.
        if (state == "error" && trigger == "schedule")
        {
            Hook("job", "⚠ Job failed: " + (j["name"]?.ToString() ?? "Job"), msg);
            _store.Add("alertev", new JsonObject { ["alertId"] = 0, ["name"] = j["name"]?.ToString() ?? "Job", ["state"] = "error",
                ["title"] = "⚠ Job failed: " + (j["name"]?.ToString() ?? "Job"), ["msg"] = msg, ["at"] = DateTime.UtcNow.ToString("o") });
            if (j["notify"] is JsonObject) Notify(j, "Setu job failed: " + (j["name"]?.ToString() ?? "Job"), msg);
        }
        return new Dictionary<string, object?> { ["state"] = state, ["msg"] = msg, ["rows"] = rows, ["ms"] = sw.ElapsedMilliseconds, ["steps"] = steps };
    }

    /// <summary>
    /// Replaces {date}, {datetime} and {time} with the local time. {datetime} joins the date and
    /// the hour-minute with an underscore, for a file name such as `out/report_{datetime}.csv`.
    /// </summary>
    static string Stamp(string? s) { var d = DateTime.Now; return (s ?? "").Replace("{date}", d.ToString("yyyy-MM-dd")).Replace("{datetime}", d.ToString("yyyy-MM-dd_HHmm")).Replace("{time}", d.ToString("HHmm")); }

    /// <summary>One output of a query job: a CSV file, an e-mail, a webhook post, or a load into a table.</summary>
    string JobOutput(JsonObject j, JsonObject o, string? type, Tbl t)
    {
        // Any exception here, including an unknown type, is caught per output by `RunJob`.
        switch (type)
        {
            case "csv":
                {
                    // Placeholders are filled before the empty-path check.
                    var path = Stamp(o["path"]?.ToString()); if (string.IsNullOrWhiteSpace(path)) throw new Exception("Enter a file path.");
                    // Creates missing parent folders; a bare file name has no folder to create.
                    var dir = Path.GetDirectoryName(path); if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                    var sb = new StringBuilder();
                    sb.Append(string.Join(",", t.Cols.Select(CsvCell))).Append("\r\n");
                    // Null values become empty cells, and rows end with CRLF like the header.
                    foreach (var r in t.Rows) sb.Append(string.Join(",", r.Select(v => CsvCell(v == null ? "" : v.ToString() ?? "")))).Append("\r\n");
                    // `UTF8Encoding(true)` writes a byte-order mark at the start of the file.
                    File.WriteAllText(path, sb.ToString(), new UTF8Encoding(true)); return "✓ Saved CSV to " + path;
                }
            case "email":
                {
                    var to = o["to"]?.ToString(); if (string.IsNullOrWhiteSpace(to)) throw new Exception("Enter an email address.");
                    // The job name is HTML-encoded before it goes into the body, and the row count
                    // covers the full result.
                    SendMail(to, "Setu job: " + (j["name"]?.ToString() ?? "Job"), "<p>" + WebUtility.HtmlEncode(j["name"]?.ToString() ?? "Job") + " — " + t.Rows.Count + " row(s), " + DateTime.Now.ToString("g") + "</p>" + HtmlTable(t, 200), true);
                    return "✓ Emailed " + to;
                }
            case "webhook":
                {
                    var url = o["url"]?.ToString(); if (string.IsNullOrWhiteSpace(url)) throw new Exception("Enter a webhook URL.");
                    var rowsArr = new JsonArray();
                    // Sends only the first 500 rows as objects keyed by column name, with values
                    // as strings and nulls kept as JSON null. `rowCount` still reports the full
                    // total.
                    foreach (var r in t.Rows.Take(500)) { var ro = new JsonObject(); for (int i = 0; i < t.Cols.Count; i++) ro[t.Cols[i]] = r[i] == null ? null : JsonValue.Create(r[i]?.ToString()); rowsArr.Add(ro); }
                    var payload = new JsonObject { ["job"] = j["name"]?.ToString() ?? "", ["text"] = (j["name"]?.ToString() ?? "Job") + ": " + t.Rows.Count + " row(s)", ["rowCount"] = t.Rows.Count, ["columns"] = new JsonArray(t.Cols.Select(c => (JsonNode?)JsonValue.Create(c)).ToArray()), ["rows"] = rowsArr };
                    // The post blocks the job thread for at most 30 seconds.
                    using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
                    var resp = http.PostAsync(url, new StringContent(payload.ToJsonString(), Encoding.UTF8, "application/json")).GetAwaiter().GetResult();
                    if (!resp.IsSuccessStatusCode) throw new Exception("Webhook answered " + (int)resp.StatusCode);
                    return "✓ Posted to webhook";
                }
            case "table":
                {
                    long.TryParse(o["ds"]?.ToString(), out var dsn);
                    var d = _store.Get("ds", dsn) ?? throw new Exception("Choose a destination connection.");
                    var tbl = (o["table"]?.ToString() ?? "").Trim(); if (tbl == "") throw new Exception("Enter a destination table name.");
                    // A missing mode means replace; only the exact value "append" changes the
                    // wording below.
                    var mode = o["mode"]?.ToString() ?? "replace";
                    var n = LoadTable(d, o["db"]?.ToString(), o["schema"]?.ToString(), tbl, t, mode);
                    return "✓ " + (mode == "append" ? "Appended " : "Replaced table with ") + n + " row(s) in " + tbl;
                }
            default: throw new Exception("Unknown output type.");
        }
    }

    /// <summary>
    /// Quotes a value only if it contains a comma, quote, CR or LF, and doubles inner quotes, so
    /// a"b becomes "a""b".
    /// </summary>
    static string CsvCell(string? s) { s ??= ""; return s.IndexOfAny(new[] { ',', '"', '\r', '\n' }) < 0 ? s : "\"" + s.Replace("\"", "\"\"") + "\""; }
}
