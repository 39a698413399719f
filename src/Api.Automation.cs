/*
 * Runs saved read-only queries against stored connections and turns their results into alert
 * states, emailed HTML reports, and JSON or CSV replies for public HTTP endpoints, and it also
 * reads xlsx workbooks into rows. StartScheduler starts a background loop that calls Tick every 15
 * seconds. Tick runs due alerts and reports, each of which loads its connection record from
 * _store, runs its SQL through RunQuery and writes its last-run fields back to its stored record.
 * Alerts notify by email and webhook only when their state changes. Endpoints are looked up by
 * slug, check an optional key, bind URL query values as parameters and share the same RunQuery
 * path.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Mail;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using System.IO.Compression;
using System.Globalization;
using Microsoft.AspNetCore.Http;

namespace Setu.Server;

public partial class Api
{
    /// <summary>
    /// Runs the SQL on the given connection, database and schema through WithDs and returns the
    /// column names plus at most max rows. Each parameter is bound as "@" plus its key, with its
    /// value converted by ConvParam. Every cell is passed through Executor.Text before it is
    /// stored.
    /// </summary>
    private Tbl RunQuery(JsonObject ds, string? db, string? schema, string sql, Dictionary<string, string>? ps, int max)
    {
         // Glossary terms are expanded here, after the callers have already inspected the text, so
         // the SQL that runs can differ from what they passed in.
         sql = Glossary.Expand(_store, sql);
        return WithDs(ds, db, schema, (Ctn c) => {
            using var cmd = c.C.CreateCommand(); cmd.CommandText = sql; cmd.CommandTimeout = 120;
            if (ps != null) foreach (var kv in ps) { var pm = cmd.CreateParameter(); pm.ParameterName = "@" + kv.Key; pm.Value = ConvParam(kv.Value); cmd.Parameters.Add(pm); }
            var t = new Tbl(); using var r = cmd.ExecuteReader();
            for (int i = 0; i < r.FieldCount; i++) t.Cols.Add(r.GetName(i));
            while (r.Read())
            {
                // The limit is checked only after a further row has been read. With max 2 and
                // three result rows, rows one and two are kept and the third read sets Truncated.
                // With exactly two rows, Truncated stays false.
                if (t.Rows.Count >= max) { t.Truncated = true; break; }
                var row = new object?[r.FieldCount];
                // A value the reader cannot convert becomes null, so one bad cell does not fail
                // the whole query.
                for (int i = 0; i < r.FieldCount; i++) { try { row[i] = r.IsDBNull(i) ? null : r.GetValue(i); } catch { row[i] = null; } row[i] = Executor.Text(row[i]); }
                t.Rows.Add(row);
            }
            return t;
        }, true);
    }

    /// <summary>
    /// Builds an inline-styled table with a header row and the first maxRows rows. Every header and
    /// cell is HTML-encoded, and null cells are left empty.
    /// </summary>
    private static string HtmlTable(Tbl t, int maxRows)
    {
        var sb = new StringBuilder();
        sb.Append("<table style=\"border-collapse:collapse;font:13px Segoe UI,Arial,sans-serif\"><thead><tr>");
        foreach (var c in t.Cols) sb.Append("<th style=\"border:1px solid #ccc;padding:4px 8px;background:#f3f4f6;text-align:left\">").Append(WebUtility.HtmlEncode(c)).Append("</th>");
        sb.Append("</tr></thead><tbody>");
        int shown = 0;
        foreach (var row in t.Rows)
        {
            // Because of the post-increment, with maxRows 200 rows 0 to 199 are rendered and the
            // 201st row stops the loop.
            if (shown++ >= maxRows) break;
            sb.Append("<tr>");
            foreach (var v in row) sb.Append("<td style=\"border:1px solid #ddd;padding:3px 8px\">").Append(v == null ? "" : WebUtility.HtmlEncode(v.ToString())).Append("</td>");
            sb.Append("</tr>");
        }
        sb.Append("</tbody></table>");
        // Rows.Count is already capped by RunQuery, so the total is the fetched count. For
        // example, SendReport fetches up to 2000 rows and reports "first 200 of 2000".
        if (t.Rows.Count > maxRows) sb.Append("<p style=\"font:12px sans-serif;color:#666\">Showing the first ").Append(maxRows).Append(" of ").Append(t.Rows.Count).Append(" rows.</p>");
        return sb.ToString();
    }

    /// <summary>
    /// Writes a header line and one line per row. A field containing a comma, quote, CR or LF is
    /// wrapped in quotes with its inner quotes doubled, so a"b,c becomes "a""b,c". Nulls are
    /// written as empty fields.
    /// </summary>
    private static string Csv(Tbl t)
    {
        var sb = new StringBuilder();
        Func<object?, string> esc = (v) => { if (v == null) return ""; var x = v.ToString()!; return x.IndexOfAny(new[] { ',', '"', '\n', '\r' }) < 0 ? x : '"' + x.Replace("\"", "\"\"") + '"'; };
        sb.AppendLine(string.Join(",", t.Cols.Select(c => esc(c))));
        foreach (var row in t.Rows) sb.AppendLine(string.Join(",", row.Select(v => esc(v))));
        return sb.ToString();
    }

    // ----- server-side email + webhook (used by alerts and scheduled reports) -----

    private void SendMail(string to, string subject, string body, bool html)
    {
        // SMTP settings are stored as JSON under the key "u:smtp". A missing key parses as an
        // empty object, and the check below then rejects it.
        var cfg = JsonNode.Parse(_store.GetKv("u:smtp") ?? "{}") as JsonObject ?? new JsonObject();
        string host = cfg["host"]?.ToString() ?? "";
        if (string.IsNullOrWhiteSpace(host)) throw new Exception("Email is not set up yet. Open Settings and fill in the Email section.");
        // The port defaults to 587 when it is missing.
        int port = IntOf(cfg["port"], 587); string? user = cfg["user"]?.ToString(); string? pass = cfg["pass"]?.ToString();
        // When no From address is set, the login user name is used instead.
        string? from = cfg["from"]?.ToString(); if (string.IsNullOrWhiteSpace(from)) from = user;
        if (string.IsNullOrWhiteSpace(from)) throw new Exception("Email settings need a From address.");
        using var smtp = new SmtpClient(host, port);
        // SSL stays on unless the setting turns it off.
        smtp.EnableSsl = IsOn(cfg["ssl"], true);
        // Credentials are sent only when a user is set, and a missing password is sent as an empty
        // string.
        if (!string.IsNullOrWhiteSpace(user)) smtp.Credentials = new NetworkCredential(user, pass ?? "");
        using var msg = new MailMessage(from!, to, subject, body); msg.IsBodyHtml = html;
        // The send is synchronous and its exceptions reach the caller. Notify catches them, while
        // SendReport leaves them to Tick.
        smtp.Send(msg);
    }

    /// <summary>
    /// Sends a plain-text email and a webhook POST when the alert's notify object has them. Each
    /// channel's failure is logged to the console and does not stop the other.
    /// </summary>
    private void Notify(JsonObject a, string subject, string body)
    {
        var nc = a["notify"] as JsonObject; if (nc == null) return;
        string? email = nc["email"]?.ToString();
        if (!string.IsNullOrWhiteSpace(email)) { try { SendMail(email!, subject, body, false); } catch (Exception ex) { Console.WriteLine("[alert] email failed: " + ex.Message); } }
        string? hook = nc["webhook"]?.ToString();
        if (!string.IsNullOrWhiteSpace(hook))
        {
            try
            {
                using var hc = new HttpClient(); hc.Timeout = TimeSpan.FromSeconds(15);
                var payload = new JsonObject { ["text"] = subject + "\n" + body, ["alert"] = a["name"]?.ToString() ?? "" };
                // Blocks until the POST completes or the 15-second timeout passes. The response
                // status is not read, so an HTTP error status does not reach the catch, only a
                // thrown exception does.
                hc.PostAsync(hook!, new StringContent(payload.ToJsonString(), Encoding.UTF8, "application/json")).GetAwaiter().GetResult();
            }
            catch (Exception ex) { Console.WriteLine("[alert] webhook failed: " + ex.Message); }
        }
    }

    // ----- alerts -----

    private Dictionary<string, object?> EvalAlert(JsonObject a)
    {
        // A missing or non-numeric ds leaves dsId at 0, and the lookup then runs with that id.
        long.TryParse(a["ds"]?.ToString(), out var dsId);
        var ds = _store.Get("ds", dsId) ?? throw new Exception("The connection for this alert no longer exists.");
        // The text returned by AssertReadOnly is what runs.
        string sql = AssertReadOnly(a["sql"]?.ToString() ?? "");
        var cond = a["cond"] as JsonObject;
        // The defaults are kind "rows" and op ">". The threshold stays 0 when it is missing or
        // will not parse.
        string kind = cond?["kind"]?.ToString() ?? "rows"; string op = cond?["op"]?.ToString() ?? ">";
        double thresh = 0; if (cond != null && cond["value"] != null) double.TryParse(cond["value"]!.ToString(), NumberStyles.Any, CultureInfo.InvariantCulture, out thresh);
        // A row count is read at least one row past its threshold, so every comparison with it is decided.
        var t = RunQuery(ds, a["db"]?.ToString(), a["schema"]?.ToString(), sql, null, kind == "rows" ? (int)Math.Clamp(Math.Floor(thresh) + 1, 1000, int.MaxValue - 1) : 1000);
        // With a threshold of 5000 the limit is 5001, so fetching 5001 rows decides "> 5000" as
        // true. Any threshold below 999 still reads 1000 rows, and other kinds always read 1000.
        double val; if (kind == "rows") val = t.Rows.Count;
        else { val = double.NaN; if (t.Rows.Count > 0 && t.Rows[0].Length > 0 && t.Rows[0][0] != null && double.TryParse(t.Rows[0][0]!.ToString(), NumberStyles.Any, CultureInfo.InvariantCulture, out var d)) val = d; }
        bool firing = false;
        // A NaN value never fires, and an op not listed in the switch leaves firing false.
        if (!double.IsNaN(val))
            switch (op) { case ">": firing = val > thresh; break; case ">=": firing = val >= thresh; break; case "<": firing = val < thresh; break; case "<=": firing = val <= thresh; break; case "=": firing = Math.Abs(val - thresh) < 1e-9; break; case "!=": firing = Math.Abs(val - thresh) >= 1e-9; break; }
        // The sample is the first row joined with " | ", with nulls shown as NULL.
        string sample = t.Rows.Count > 0 ? string.Join(" | ", t.Rows[0].Select(v => v == null ? "NULL" : v.ToString())) : "";
        return new Dictionary<string, object?> { ["state"] = firing ? "firing" : "ok", ["value"] = double.IsNaN(val) ? null : (object?)val, ["rows"] = t.Rows.Count, ["sample"] = sample };
    }

    // Runs an alert now: evaluate it, store the result, and send a notification whenever it goes
    // OK -> firing, firing -> OK, or into an error. Returns { state, value, msg }.
    private Dictionary<string, object?> RunAlert(JsonObject a)
    {
        string state; double? val = null; string msg = "";
        Dictionary<string, object?>? ev = null;
        try
        {
            ev = EvalAlert(a); state = (string)ev["state"]!;
            if (ev["value"] != null) val = Convert.ToDouble(ev["value"], CultureInfo.InvariantCulture);
            // The message shows the value, the fetched row count and the sample, for example
            // "Value 12 (3 rows): a | b".
            msg = "Value " + (val.HasValue ? val.Value.ToString(CultureInfo.InvariantCulture) : "n/a") + " (" + ev["rows"] + " rows)" + ((string)ev["sample"] != "" ? ": " + ev["sample"] : "");
        }
        catch (Exception ex) { state = "error"; msg = ex.Message; }
        // The previous state is read before the fields below overwrite it, because the transition
        // checks need it.
        string? prev = a["lastState"]?.ToString();
        // The last-run fields are updated on every run, including errors, and lastValue becomes
        // null when there is no numeric value.
        a["lastRun"] = DateTime.UtcNow.ToString("o"); a["lastState"] = state; a["lastValue"] = val.HasValue ? JsonValue.Create(val.Value) : null; a["lastMsg"] = msg;
        long.TryParse(a["id"]?.ToString(), out var aid);
        // Only an alert with a positive id is written back. An unsaved alert with id 0 is
        // evaluated and can still log an event.
        if (aid > 0) _store.Put("alert", aid, a);
        // A first run with no previous state sends a notice when it fires but not when it is OK.
        // Going from error to OK sends nothing, because a recovery counts only when leaving
        // "firing". Error followed by error notifies once.
        bool becomeFired = state == "firing" && prev != "firing";
        bool recover = state == "ok" && prev == "firing";
        bool becomeError = state == "error" && prev != "error";
        if (becomeFired || recover || becomeError)
        {
            string name = a["name"]?.ToString() ?? "Alert";
            string title = becomeFired ? "🔔 " + name + " is firing" : recover ? "✅ " + name + " is back to normal" : "⚠ " + name + " could not run";
            var evObj = new JsonObject { ["alertId"] = aid, ["name"] = name, ["state"] = state, ["title"] = title, ["msg"] = msg, ["at"] = DateTime.UtcNow.ToString("o") };
            long evId = _store.Add("alertev", evObj);
            // Keep only the most recent 300 events.
            if (evId > 300) _store.Delete("alertev", evId - 300);
            Notify(a, title, msg);
            // Hook receives the same title and message under the "alert" kind.
            Hook("alert", title, msg);
        }
        return new Dictionary<string, object?> { ["state"] = state, ["value"] = val, ["msg"] = msg };
    }

    // ----- scheduling -----

    private void SendReport(JsonObject rep)
    {
        long.TryParse(rep["ds"]?.ToString(), out var dsId);
        var ds = _store.Get("ds", dsId) ?? throw new Exception("The connection for this report no longer exists.");
        string sql = AssertReadOnly(rep["sql"]?.ToString() ?? "");
        var t = RunQuery(ds, rep["db"]?.ToString(), rep["schema"]?.ToString(), sql, null, 2000);
        string title = rep["title"]?.ToString() ?? "Report";
        string body = "<h2 style=\"font-family:Segoe UI,Arial,sans-serif\">" + WebUtility.HtmlEncode(title) + "</h2>" + "<p style=\"font:12px sans-serif;color:#666\">Generated by Setu on " + DateTime.Now.ToString("yyyy-MM-dd HH:mm") + "</p>" + HtmlTable(t, 200);
        // Tick only calls this once it has checked that the email field is not blank.
        SendMail(rep["email"]!.ToString()!, "Setu report: " + title, body, true);
        long.TryParse(rep["id"]?.ToString(), out var rid);
        rep["lastSent"] = DateTime.UtcNow.ToString("o");
        if (rid > 0) _store.Put("report", rid, rep);
    }

    /// <summary>
    /// The jobs run in their own try, but data-quality checks, pipes and sync share one, so an
    /// exception in TickDq skips the other two for that tick.
    /// </summary>
    private void Tick()
    {
        try { TickJobs(); } catch (Exception ex) { Console.WriteLine("[sched] jobs: " + ex.Message); }
        try { TickDq(); TickPipes(); TickSync(); } catch (Exception ex) { Console.WriteLine("[sched] extras: " + ex.Message); }
        var now = DateTime.UtcNow;
        foreach (var a in _store.List("alert"))
        {
            if (!IsOn(a["enabled"], true)) continue;
            // everyMin defaults to 5, and zero or negative values become 1.
            int every = Math.Max(1, IntOf(a["everyMin"], 5));
            var last = DateOf(a["lastRun"]);
            // An alert is due when it has never run or when at least everyMin minutes have passed
            // since its stored UTC lastRun.
            if (last != null && (now - last.Value).TotalMinutes < every) continue;
            try { RunAlert(a); } catch (Exception ex) { Console.WriteLine("[sched] alert: " + ex.Message); }
        }
        foreach (var rep in _store.List("report"))
        {
            // A scheduleMin of zero or below, or a missing one, keeps the report off the schedule.
            int every = IntOf(rep["scheduleMin"], 0);
            if (every <= 0) continue;
            string? to = rep["email"]?.ToString(); if (string.IsNullOrWhiteSpace(to)) continue;
            var last = DateOf(rep["lastSent"]);
            if (last != null && (now - last.Value).TotalMinutes < every) continue;
            // A failed report still gets its lastSent stamped and saved. It is then retried after
            // a full interval rather than on every 15-second tick.
            try { SendReport(rep); } catch (Exception ex) { Console.WriteLine("[sched] report: " + ex.Message); rep["lastSent"] = DateTime.UtcNow.ToString("o"); if (long.TryParse(rep["id"]?.ToString(), out var rid)) _store.Put("report", rid, rep); }
        }
    }

    /// <summary>
    /// Starts a fire-and-forget loop that waits 8 seconds, then calls Tick and waits 15 seconds
    /// after each call. The wait begins only when Tick returns, so slow ticks lengthen the cycle.
    /// Cancelling the token during any wait ends the loop.
    /// </summary>
    public void StartScheduler(CancellationToken ct)
    {
        _ = Task.Run(async () =>
        {
            try { await Task.Delay(8000, ct); } catch (OperationCanceledException) { return; }
            while (!ct.IsCancellationRequested)
            {
                try { Tick(); } catch (Exception ex) { Console.WriteLine("[sched] " + ex.Message); }
                try { await Task.Delay(15000, ct); } catch (OperationCanceledException) { break; }
            }
        });
    }

    // ----- snapshots -----
    public IResult Snapshot(string token)
    {
        // Scans every stored snapshot for an exact token match and returns the first match's HTML.
        // An unknown token gets a "not found" page with the default 200 status.
        foreach (var s in _store.List("snap"))
            if (s["token"]?.ToString() == token)
                return Results.Content(s["html"]?.ToString() ?? "", "text/html; charset=utf-8");
        return Results.Content("<!doctype html><meta charset=utf-8><title>Not found</title><p style=\"font:16px sans-serif;padding:40px\">This snapshot does not exist (it may have been deleted).</p>", "text/html; charset=utf-8", Encoding.UTF8);
    }

    // ----- public HTTP endpoints -----
    private static IResult JsonRes(object? data, int code) => Results.Json(data, contentType: "application/json", statusCode: code);

    public IResult EndpointCall(HttpRequest req, string slug)
    {
        // The CORS headers are set before any check, so error replies carry them too.
        req.HttpContext.Response.Headers["Access-Control-Allow-Origin"] = "*";
        req.HttpContext.Response.Headers["Access-Control-Allow-Headers"] = "X-Api-Key, Authorization";
        try
        {
            JsonObject? a = null;
            foreach (var ep in _store.List("endpoint"))
                if (string.Equals(ep["slug"]?.ToString(), slug, StringComparison.OrdinalIgnoreCase)) { a = ep; break; }
            if (a == null || !IsOn(a["enabled"], true)) return JsonRes(new Dictionary<string, object?> { ["error"] = "Endpoint not found." }, 404);
            string? key = a["key"]?.ToString();
            // The key is checked only when the endpoint has a non-empty one. It is looked for in
            // the X-Api-Key header, then the "key" query value, then a Bearer token, and the first
            // non-empty one is compared exactly.
            if (!string.IsNullOrEmpty(key))
            {
                string given = req.Headers["X-Api-Key"].ToString();
                if (string.IsNullOrEmpty(given)) given = req.Query["key"].ToString();
                if (string.IsNullOrEmpty(given))
                {
                    string auth = req.Headers["Authorization"].ToString();
                    if (auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)) given = auth.Substring(7).Trim();
                }
                if (given != key) return JsonRes(new Dictionary<string, object?> { ["error"] = "Missing or wrong API key." }, 401);
            }
            long.TryParse(a["ds"]?.ToString(), out var dsId);
            var ds = _store.Get("ds", dsId);
            if (ds == null) return JsonRes(new Dictionary<string, object?> { ["error"] = "The connection behind this endpoint no longer exists." }, 500);
            string sql = AssertReadOnly(a["sql"]?.ToString() ?? "");
            // Bind named query parameters from the URL query string.
            var pnames = new List<string>(); string cleaned = BindParams(sql, pnames);
            var ps = new Dictionary<string, string>();
            var missing = new List<string>();
            // Every named parameter must appear in the query string. The values are passed on as
            // text, and ConvParam converts them when they are bound.
            foreach (string pn in pnames) { if (req.Query.ContainsKey(pn)) ps[pn] = req.Query[pn].ToString(); else missing.Add(pn); }
            if (missing.Count > 0) return JsonRes(new Dictionary<string, object?> { ["error"] = "Missing parameter(s): " + string.Join(", ", missing) }, 400);
            // maxRows defaults to 10000 and is held between 1 and 100000.
            int max = Math.Min(100000, Math.Max(1, IntOf(a["maxRows"], 10000)));
            var t = RunQuery(ds, a["db"]?.ToString(), a["schema"]?.ToString(), cleaned, ps, max);
            // Any format other than "csv", including none, gives JSON.
            string fmt = req.Query["format"].ToString().ToLowerInvariant();
            if (fmt == "csv") return Results.Text(Csv(t), "text/csv; charset=utf-8");
            var rows = new List<object>();
            foreach (var r in t.Rows)
            {
                var d = new Dictionary<string, object?>();
                // A repeated column name gets its position appended, so columns id, id become id
                // and id_1.
                for (int i = 0; i < t.Cols.Count; i++) { string k = t.Cols[i]; if (d.ContainsKey(k)) k += "_" + i; d[k] = r[i]; }
                rows.Add(d);
            }
            return JsonRes(new Dictionary<string, object?> { ["count"] = rows.Count, ["truncated"] = t.Truncated, ["columns"] = t.Cols, ["rows"] = rows }, 200);
        }
        catch (Exception ex) { return JsonRes(new Dictionary<string, object?> { ["error"] = ex.Message }, 500); }
    }

    // ----- xlsx reading (no Excel needed on the PC) -----

    // Spreadsheet columns run from A to XFD (16384 columns).
    private const int XlsxMaxCols = 16384;

    /// <summary>
    /// Turns the letter prefix of a cell reference into a zero-based column. For "AB12", A=1 and
    /// B=2 give 1*26+2=28, which is index 27. Reading stops at the first non-letter, and no letters
    /// gives 0.
    /// </summary>
    private static int ColIndex(string r)
    {
        int n = 0;
        // Stopping once past 16384 keeps long letter runs from overflowing. The result is then
        // 16384 or more, and the caller skips such cells.
        foreach (char ch in r) { if (ch >= 'A' && ch <= 'Z') n = n * 26 + (ch - 'A' + 1); else if (ch >= 'a' && ch <= 'z') n = n * 26 + (ch - 'a' + 1); else break; if (n > XlsxMaxCols) break; }
        return Math.Max(0, n - 1);
    }

    /// <summary>
    /// Opens the xlsx zip and reads the shared-string table, the relationship map and the
    /// workbook's sheet list. For each sheet it returns its name and its rows as lists of cell
    /// text. Row positions follow the order of row elements, so rows missing from the file are not
    /// padded.
    /// </summary>
    private static List<object> ParseXlsx(byte[] bytes)
    {
        using var za = new ZipArchive(new MemoryStream(bytes), ZipArchiveMode.Read);
        XNamespace ns = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
        XNamespace rns = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
        var shared = new List<string>();
        var se = za.GetEntry("xl/sharedStrings.xml");
        // The text runs inside each shared string are joined, so rich text becomes plain text.
        if (se != null) using (var s = se.Open()) { foreach (var si in XDocument.Load(s).Root!.Elements(ns + "si")) shared.Add(string.Concat(si.Descendants(ns + "t").Select(t => t.Value))); }
        // Relationship id (rId1) -> sheet file path
        var rels = new Dictionary<string, string>();
        var re = za.GetEntry("xl/_rels/workbook.xml.rels");
        if (re != null) using (var s = re.Open()) { foreach (var el in XDocument.Load(s).Root!.Elements()) { string? id = (string?)el.Attribute("Id"); string? tgt = (string?)el.Attribute("Target"); if (id != null && tgt != null) rels[id] = tgt; } }
        var result = new List<object>();
        var we = za.GetEntry("xl/workbook.xml"); if (we == null) return result;
        XDocument wb; using (var s = we.Open()) wb = XDocument.Load(s);
        var sheets = wb.Root!.Element(ns + "sheets"); if (sheets == null) return result;
        foreach (var sh in sheets.Elements(ns + "sheet"))
        {
            string name = (string?)sh.Attribute("name") ?? "";
            string? rid = (string?)sh.Attribute(rns + "id");
            if (rid == null || !rels.TryGetValue(rid, out string? target)) continue;
            // Targets are normalised to zip paths. Both "worksheets/sheet1.xml" and
            // "/xl/worksheets/sheet1.xml" become "xl/worksheets/sheet1.xml". Sheets whose part is
            // missing are skipped.
            target = target.TrimStart('/'); if (!target.StartsWith("xl/")) target = "xl/" + target;
            var fe = za.GetEntry(target); if (fe == null) continue;
            XDocument sd; using (var s = fe.Open()) sd = XDocument.Load(s);
            var rows = new List<List<string?>>();
            var data = sd.Root!.Element(ns + "sheetData");
            if (data != null)
            {
                foreach (var row in data.Elements(ns + "row"))
                {
                    var rowCells = new List<string?>();
                    foreach (var c in row.Elements(ns + "c"))
                    {
                        int ci = ColIndex((string?)c.Attribute("r") ?? "");
                        if (ci >= XlsxMaxCols) continue;
                        while (rowCells.Count < ci) rowCells.Add(null);
                        string? t = (string?)c.Attribute("t"); string? val = null;
                        if (t == "inlineStr") val = string.Concat(c.Descendants(ns + "t").Select(x => x.Value));
                        else { var vv = c.Element(ns + "v"); if (vv != null) { val = vv.Value; if (t == "s" && int.TryParse(val, out int si) && si >= 0 && si < shared.Count) val = shared[si]; else if (t == "b") val = val == "1" ? "true" : "false"; } }
                        // A cell at a column already filled overwrites it, and the next new column
                        // is appended.
                        if (ci < rowCells.Count) rowCells[ci] = val; else rowCells.Add(val);
                    }
                    rows.Add(rowCells);
                    // Reading stops at 200000 rows per sheet.
                    if (rows.Count >= 200000) break;
                }
            }
            result.Add(new Dictionary<string, object?> { ["name"] = name, ["rows"] = rows });
        }
        return result;
    }

    /// <summary>
    /// Replaces each run of characters other than letters, digits and underscores with one
    /// underscore and trims the outer underscores. An empty result becomes "t", and a leading digit
    /// gets "t_", so "9 lives" becomes "t_9_lives".
    /// </summary>
    private static string SafeName(string s)
    {
        string n = Regex.Replace((s ?? "").Trim(), "[^A-Za-z0-9_]+", "_").Trim('_');
        if (n.Length == 0) n = "t"; if (char.IsDigit(n[0])) n = "t_" + n; return n;
    }
    /// <summary>
    /// Quotes an identifier in double quotes and doubles any embedded quote, so a"b becomes "a""b".
    /// </summary>
    private static string SqliteQ(string s) => "\"" + s.Replace("\"", "\"\"") + "\"";
}
