/*
 * Runs the automation routes end to end against one AutomationServer fixture that every test in
 * the class shares, with its SMTP mail directory, webhook listener and seeded SQLite source. Most
 * tests save documents through setu/doc/save, trigger work through a run route or wait for the
 * scheduler, and then read results back through list and history routes, the delivered mails and
 * the recorded webhook posts. Because the fixture is shared, tests keep their data apart with
 * fresh names from Engines.NewName or by filtering on the ids they saved. Work that ends after a
 * route returns, such as mail delivery and scheduled runs, is polled with AutomationServer.Within.
 * The last test calls a non-public static method on Api by reflection to check schedule timing
 * against a fixed clock.
 */
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Xunit;

namespace Setu.Server.Tests;

/// <summary>Documents, alerts, reports, jobs, data checks, pipelines, snapshots, endpoints, versions and notifications.</summary>
public class AutomationTests(AutomationServer s) : IClassFixture<AutomationServer>
{
    /// <summary>
    /// Returns the id the server assigns; a doc that carries an existing id updates that document
    /// instead of adding one, which the version, job and pipeline tests rely on.
    /// </summary>
    long Save(string kind, object doc) => s.Ok("setu/doc/save", new { kind, doc })!["id"]!.GetValue<long>();
    /// <summary>
    /// Filters the kind's list on the id field, with the id sent as text for the k/v filter; Single
    /// throws unless exactly one document matches.
    /// </summary>
    JsonNode Doc(string kind, long id) => s.Ok("setu/doc/list", new { kind, k = "id", v = id.ToString() })!.AsArray().Single()!;
    /// <summary>
    /// For calls that are meant to fail: returns the answer's errorMessage text, and throws if the
    /// answer has none.
    /// </summary>
    string Error(string route, object args) => s.Call(route, args)["errorMessage"]!.ToString();

    [Fact]
    public void DocumentsAreListedByFieldDeletedAndClearedAndSettingsKept()
    {
        // A fresh tag keeps these nb documents apart from anything else stored on the shared
        // fixture.
        var tag = Engines.NewName();
        var first = Save("nb", new { name = tag, n = 1 });
        Save("nb", new { name = tag, n = 2 }); Save("nb", new { name = "other " + tag, n = 3 });
        // The name filter matches exactly: the two documents named tag match, and the one named
        // "other " + tag does not.
        Assert.Equal(2, s.Ok("setu/doc/list", new { kind = "nb", k = "name", v = tag })!.AsArray().Count);
        // With limit 1 the answer holds the last saved document, n = 3, so the list runs newest
        // first.
        Assert.Equal(3, s.Ok("setu/doc/list", new { kind = "nb", limit = 1 })!.AsArray().Single()!["n"]!.GetValue<int>());
        s.Ok("setu/doc/delete", new { kind = "nb", id = first });
        Assert.Single(s.Ok("setu/doc/list", new { kind = "nb", k = "name", v = tag })!.AsArray());
        // Clear deletes every remaining document whose name equals the tag, so only the "other"
        // one is left of kind nb.
        s.Ok("setu/doc/clear", new { kind = "nb", k = "name", v = tag });
        Assert.Equal(new[] { "other " + tag }, Engines.Names(new JsonNodeList(s.Ok("setu/doc/list", new { kind = "nb" }))));
        // ds is not a kind the document routes accept.
        Assert.Contains("Unknown document kind", Error("setu/doc/list", new { kind = "ds" }));

        s.Ok("setu/kv/set", new { key = "theme", value = new { dark = true } });
        Assert.Equal("{\"dark\":true}", s.Ok("setu/kv/get", new { key = "theme" })!.ToString());
        // The users key is refused both for writing and for reading.
        Assert.Equal("Not allowed", Error("setu/kv/set", new { key = "users", value = "{}" }));
        Assert.Equal("Not allowed", Error("setu/kv/get", new { key = "users" }));

        // dash/save answers with the bare id and not an object; saving again with that id changes
        // the title.
        var dash = s.Ok("setu/dash/save", new { title = "Sales", tiles = new[] { 1 } })!.GetValue<long>();
        s.Ok("setu/dash/save", new { id = dash, title = "Sales 2" });
        Assert.Equal("Sales 2", s.Ok("setu/dash/list")!.AsArray().Single(d => d!["id"]!.GetValue<long>() == dash)!["title"]!.ToString());
        s.Ok("setu/dash/delete", new { id = dash });
        Assert.DoesNotContain(s.Ok("setu/dash/list")!.AsArray(), d => d!["id"]!.GetValue<long>() == dash);
    }

    [Fact]
    public void ChangedDocumentsKeepVersionsThatRestoreAndTheLibraryFilesThem()
    {
        // Re-saving identical title and sql, or changing only folder and lastSent, adds no
        // version, as the empty ver/list check below shows.
        var id = Save("report", new { title = "v1", sql = "SELECT 1" });
        // Filed before any re-save, so the folder and the uid read next have to survive the later
        // saves.
        s.Ok("setu/lib/folder", new { kind = "report", id, folder = "Finance" });
        var uid = Doc("report", id)["uid"]!.ToString();
        Save("report", new { id, title = "v1", sql = "SELECT 1" });
        Save("report", new { id, title = "v1", sql = "SELECT 1", folder = "Finance", lastSent = "now" });
        Assert.Empty(s.Ok("setu/ver/list", new { refKind = "report", refId = id.ToString() })!.AsArray());
        // Changing title and sql records the prior v1 content as a version, while folder and uid
        // carry over to the new content.
        Save("report", new { id, title = "v2", sql = "SELECT 2" });
        var now = Doc("report", id);
        Assert.Equal(("v2", "Finance", uid), (now["title"]!.ToString(), now["folder"]!.ToString(), now["uid"]!.ToString()));

        var old = s.Ok("setu/ver/list", new { refKind = "report", refId = id.ToString() })!.AsArray().Single()!;
        Assert.Equal("v1", old["title"]!.ToString());
        // The restore also records the replaced v2 content as a version, so the list afterwards
        // reads v2 then v1, newest first.
        s.Ok("setu/ver/restore", new { id = old["id"]!.GetValue<long>() });
        Assert.Equal("v1", Doc("report", id)["title"]!.ToString());
        Assert.Equal(new[] { "v2", "v1" }, s.Ok("setu/ver/list", new { refKind = "report", refId = id.ToString() })!.AsArray().Select(v => v!["title"]!.ToString()));

        var item = s.Ok("setu/lib/list")!.AsArray().Single(e => e!["kind"]!.ToString() == "report" && e["id"]!.ToString() == id.ToString())!;
        Assert.Equal(("v1", "Finance"), (item["title"]!.ToString(), item["folder"]!.ToString()));
        // A folder name that is only blank removes the folder field instead of storing the spaces.
        s.Ok("setu/lib/folder", new { kind = "report", id, folder = " " });
        Assert.Null(Doc("report", id)["folder"]);
        Assert.Equal("Unknown item kind.", Error("setu/lib/folder", new { kind = "snap", id = 1 }));
    }

    [Fact]
    public void AlertsNotifyByMailAndWebhookOnlyWhenTheirStateChanges()
    {
        // A throwaway source whose table q is filled, emptied, dropped and recreated to move the
        // alert between its states.
        var ds = Engines.NewSqlite(s, "CREATE TABLE q(n INTEGER)");
        var doc = new JsonObject
        {
            ["name"] = "Queue", ["ds"] = ds, ["sql"] = "SELECT COUNT(*) FROM q", ["enabled"] = false,
            ["cond"] = new JsonObject { ["kind"] = "value", ["op"] = ">", ["value"] = 0 },
            ["notify"] = new JsonObject { ["email"] = "ops@example.test", ["webhook"] = s.Hooks + "/alert" }
        };
        // The preview judges the unsaved doc: an empty q counts 0, which is not > 0, so ok.
        Assert.Equal("ok", s.Ok("setu/alert/preview", new { doc })!["state"]!.ToString());
        var id = Save("alert", doc);
        // Runs the SQL on the source first, then the alert; Run("SELECT 1") changes no data, so it
        // shows what a repeated state gives.
        string Run(string sql) { Engines.Exec(s, ds, sql); return s.Ok("setu/alert/run", new { id })!["state"]!.ToString(); }
        // Trace: empty q gives ok; one row gives count 1 > 0, firing; no change stays firing;
        // deleting the row gives ok; dropping q makes the query fail, error, twice; a recreated
        // empty q gives ok.
        Assert.Equal(new[] { "ok", "firing", "firing", "ok", "error", "error", "ok" }, new[] {
            Run("SELECT 1"), Run("INSERT INTO q VALUES (1)"), Run("SELECT 1"), Run("DELETE FROM q"),
            Run("DROP TABLE q"), Run("SELECT 1"), Run("CREATE TABLE q(n INTEGER)") });

        // Seven runs leave three events for this alert, firing, ok and error; neither the first ok
        // nor the final ok after error adds one.
        var events = s.Ok("setu/alert/events", new { after = 0 })!.AsArray().Where(e => e!["alertId"]!.GetValue<long>() == id).ToList();
        Assert.Equal(new[] { "firing", "ok", "error" }, events.Select(e => e!["state"]!.ToString()));
        // after takes an event id and returns only later events, so passing the newest one gives
        // none.
        Assert.Empty(s.Ok("setu/alert/events", new { after = events[^1]!["id"]!.GetValue<long>() })!.AsArray());
        // Each event posts once to the alert webhook; the three mails arrive through the SMTP
        // process, so they are polled.
        Assert.Equal(3, s.Posts("/alert").Length);
        Assert.Contains("Queue is firing", s.Posts("/alert")[0]);
        Assert.True(AutomationServer.Within(10, () => s.Mails("ops@example.test").Length == 3));

        // A row count is compared past the 1000 rows a value alert reads.
        doc["sql"] = "WITH RECURSIVE r(n) AS (SELECT 1 UNION ALL SELECT n + 1 FROM r WHERE n < 1500) SELECT n FROM r";
        doc["cond"] = new JsonObject { ["kind"] = "rows", ["op"] = ">", ["value"] = 1200 };
        // With kind rows the condition is judged on the count of 1500 rows against 1200.
        Assert.Equal("firing", s.Ok("setu/alert/preview", new { doc })!["state"]!.ToString());
    }

    [Fact]
    public void ReportsMailTheirRowsAsAnEscapedHtmlTable()
    {
        // mail/test sends a fixed test message to the given address, and a blank address is
        // refused.
        s.Ok("setu/mail/test", new { to = "test@example.test" });
        Assert.Contains("Setu can send email", s.Mails("test@example.test").Single());
        Assert.Contains("Enter an address", Error("setu/mail/test", new { to = " " }));

        // Both the title and the cell text hold HTML characters, and the query yields 205 rows.
        var id = Save("report", new { title = "Big <one>", ds = s.Ds, email = "boss@example.test",
            sql = "WITH RECURSIVE n(i) AS (SELECT 1 UNION ALL SELECT i + 1 FROM n WHERE i < 205) SELECT i, '<b>&' AS tag FROM n" });
        s.Ok("setu/report/send", new { id });
        var mail = s.Mails("boss@example.test").Single();
        // Mails puts the subject first; the subject keeps the raw title while the HTML heading
        // escapes it.
        Assert.StartsWith("Setu report: Big <one>", mail);
        Assert.Contains("Big &lt;one&gt;</h2>", mail);
        Assert.Contains("padding:3px 8px\">&lt;b&gt;&amp;</td>", mail);
        // Counting rows that open with a data cell gives 200 of the 205, matching the note that
        // follows.
        Assert.Equal(200, Regex.Matches(mail, "<tr><td").Count);
        Assert.Contains("Showing the first 200 of 205 rows.", mail);
        // Sending a report stamps lastSent on its document.
        Assert.NotNull(Doc("report", id)["lastSent"]);
        // A report saved without an email address cannot be sent.
        Assert.Contains("no email address", Error("setu/report/send", new { id = Save("report", new { title = "nobody", ds = s.Ds, sql = "SELECT 1" }) }));
    }

    [Fact]
    public void QueryJobsWriteEachOutputAndScriptJobsRun()
    {
        // A fresh PostgreSQL database receives the two table outputs.
        var pg = Engines.NewPostgres(s, "SELECT 1", out _);
        var dir = Server.TempDir();
        // Every output gets the same result: the three seeded orders, columns id and customer.
        object Job(params object[] outputs) => new { name = "Export", ds = s.Ds, sql = "SELECT id, customer FROM orders ORDER BY id", enabled = false, outputs };
        var id = Save("job", Job(
            new { type = "csv", path = Path.Combine(dir, "orders-{date}.csv") },
            new { type = "email", to = "jobs@example.test" },
            new { type = "webhook", url = s.Hooks + "/job" },
            new { type = "table", ds = pg, table = "copied", mode = "replace" },
            new { type = "table", ds = pg, table = "copied", mode = "append" }));
        // Five outputs yield six recorded steps.
        var run = s.Ok("setu/job/run", new { id })!;
        Assert.Equal(("ok", 6), (run["state"]!.ToString(), run["steps"]!.AsArray().Count));
        // {date} in the path becomes today's local date as yyyy-MM-dd; the third customer holds a
        // comma and quotes, so the field is quoted with doubled quotes, and lines end in CRLF.
        Assert.Equal("id,customer\r\n1,ann\r\n2,bob\r\n3,\"cy, \"\"q\"\"\"\r\n", File.ReadAllText(Path.Combine(dir, "orders-" + DateTime.Now.ToString("yyyy-MM-dd") + ".csv")));
        Assert.Contains("padding:3px 8px\">bob</td>", s.Mails("jobs@example.test").Single());
        var posted = JsonNode.Parse(s.Posts("/job").Single())!;
        // The webhook body carries rowCount and rows as objects keyed by column name, with the
        // values as strings.
        Assert.Equal((3, "{\"id\":\"1\",\"customer\":\"ann\"}"), (posted["rowCount"]!.GetValue<int>(), posted["rows"]![0]!.ToJsonString()));
        // replace and then append of the same three rows leave six rows in copied.
        Assert.Equal(6, s.Ok("rdb/dml/count", new { dataSourceId = pg, tableName = "copied", schemaName = "public" })!.GetValue<long>());

        // A failing output makes the run an error that names it; the outputs after it still run.
        Save("job", new { id, name = "Export", ds = s.Ds, sql = "SELECT 1 AS a", enabled = false, outputs = new object[] { new { type = "webhook", url = s.Hooks + "/fail" }, new { type = "table", ds = pg, table = "after_fail" } } });
        run = s.Ok("setu/job/run", new { id })!;
        Assert.Equal(("error", "✗ webhook: Webhook answered 500"), (run["state"]!.ToString(), run["msg"]!.ToString()));
        Assert.Equal(1, s.Ok("rdb/dml/count", new { dataSourceId = pg, tableName = "after_fail", schemaName = "public" })!.GetValue<long>());
        // The run list runs newest first: this error, then the earlier ok.
        Assert.Equal(new[] { "error", "ok" }, s.Ok("setu/job/runs", new { id })!.AsArray().Select(r => r!["state"]!.ToString()));

        // A script job runs its statements, and its message counts the rows affected, the two
        // inserted.
        var script = Save("job", new { name = "Fill", kind = "script", ds = pg, enabled = false, sql = "CREATE TABLE filled(a int); INSERT INTO filled VALUES (1), (2)" });
        Assert.Equal("Script finished, 2 row(s) affected", s.Ok("setu/job/run", new { id = script })!["msg"]!.ToString());
    }

    [Fact]
    public void DataChecksJudgeEveryRuleKindAndSuggestionsRunAsTheyCome()
    {
        // Adds the fixture source and, unless given, the orders table, runs the unsaved rule
        // through dq/run and joins state and message for one comparison.
        string Check(JsonObject rule)
        {
            rule["ds"] = s.Ds; rule["table"] ??= "orders";
            var r = s.Ok("setu/dq/run", new { doc = rule })!;
            return r["state"] + " " + r["msg"];
        }
        // Only the third order has a NULL created.
        Assert.Equal("fail 1 violating row(s)", Check(new() { ["rule"] = "not_null", ["column"] = "created" }));
        // maxViolations 1 lets that single violation pass.
        Assert.Equal("pass OK", Check(new() { ["rule"] = "not_null", ["column"] = "created", ["maxViolations"] = 1 }));
        // The table holds 3 rows, below the minimum of 4.
        Assert.Equal("fail 3 row(s), expected at least 4", Check(new() { ["rule"] = "min_rows", ["value"] = 4 }));
        Assert.Equal("pass 3 row(s)", Check(new() { ["rule"] = "max_rows", ["value"] = 3 }));
        Assert.Equal("pass Newest row is 0 h old", Check(new() { ["rule"] = "freshness", ["column"] = "created" }));
        // The stale row is 30 hours old, past a 24 hour limit that no field of this rule sets.
        Assert.Equal("fail Newest row is 30 h old (limit 24 h)", Check(new() { ["rule"] = "freshness", ["table"] = "stale", ["column"] = "at" }));
        // A text column that cannot be read as a date gives error and not fail, quoting the
        // unreadable value.
        Assert.Equal("error Cannot read \"cy, \"q\"\" as a date.", Check(new() { ["rule"] = "freshness", ["column"] = "customer" }));
        // Amounts are 10.5, 20 and 5; only 5 falls outside, so 20 counts as within the maximum of
        // 20.
        Assert.Equal("fail 1 violating row(s)", Check(new() { ["rule"] = "range", ["column"] = "amount", ["min"] = 5.5, ["max"] = 20 }));
        Assert.Equal("error Give a minimum and/or maximum.", Check(new() { ["rule"] = "range", ["column"] = "amount" }));
        // Statuses are paid, new and paid; only new is outside the allowed list.
        Assert.Equal("fail 1 violating row(s)", Check(new() { ["rule"] = "values_in", ["column"] = "status", ["allowed"] = "paid,, 'x'" }));
        Assert.Equal("pass OK", Check(new() { ["rule"] = "unique", ["column"] = "customer" }));
        // paid appears twice, which is one duplicated value; the three customers are all
        // different.
        Assert.Equal("fail 1 duplicated value(s)", Check(new() { ["rule"] = "unique", ["column"] = "status" }));
        // Without a rule the sql alone is the check: its single row, id 2, is reported as the
        // returned value 2 against an expected 0.
        Assert.Equal("fail Returned 2 (expected 0)", Check(new() { ["sql"] = "SELECT id FROM orders WHERE amount > 15" }));
        // Orders 1 and 2 exceed 6, and these two rows are reported as violating rows.
        Assert.Equal("fail 2 violating row(s)", Check(new() { ["sql"] = "SELECT customer FROM orders WHERE amount > 6" }));
        Assert.Equal("pass No violating rows", Check(new() { ["sql"] = "SELECT id, customer FROM orders WHERE amount > 100" }));
        // The custom rule accepts only one read-only SELECT, so a DELETE is refused.
        Assert.Equal("error Only a single read-only SELECT statement is allowed here.", Check(new() { ["rule"] = "custom", ["sql"] = "DELETE FROM orders" }));

        // The four suggestions for orders come in this order, and each is saved as it stands as a
        // dq document.
        var suggested = s.Ok("setu/dq/suggest", new { dataSourceId = s.Ds, tableName = "orders" })!.AsArray();
        Assert.Equal(new[] { "min_rows", "unique", "not_null", "not_null" }, suggested.Select(g => g!["rule"]!.ToString()));
        var ids = suggested.Select(g => Save("dq", g!)).ToList();
        Assert.Equal("pass", s.Ok("setu/dq/run", new { id = ids[0] })!["state"]!.ToString());
        // The history keeps the message of the run just made, 3 rows for the min_rows check.
        Assert.Equal("3 row(s)", s.Ok("setu/dq/history", new { id = ids[0].ToString() })!.AsArray()[0]!["msg"]!.ToString());
        // runall runs every saved check; names starting with orders pick out exactly the four
        // suggested checks, and all pass on the seeded data.
        var all = s.Ok("setu/dq/runall")!.AsArray().Where(r => r!["name"]!.ToString().StartsWith("orders")).ToList();
        Assert.Equal(4, all.Count);
        Assert.All(all, r => Assert.Equal("pass", r!["state"]!.ToString()));
    }

    [Fact]
    public void PipelinesCopyMappedColumnsAcrossEnginesInEachMode()
    {
        // The preview returns the column names and the rows without writing; a DELETE is refused.
        var preview = s.Ok("setu/pipe/preview", new { dataSourceId = s.Ds, sql = "SELECT id, customer FROM orders ORDER BY id" })!;
        Assert.Equal(("[\"id\",\"customer\"]", 3), (preview["cols"]!.ToJsonString(), preview["rows"]!.AsArray().Count));
        Assert.Contains("read-only", Error("setu/pipe/preview", new { dataSourceId = s.Ds, sql = "DELETE FROM orders" }));

        var pg = Engines.NewPostgres(s, "SELECT 1", out _);
        // Run saves back into id, so the first call creates the pipeline and each later call
        // updates the same one.
        long id = 0;
        string Run(string mode, string from = "ID")
        {
            // id is copied as order_id, customer is skipped and amount keeps its name; the default
            // from value "ID" still finds the lower-case source column id.
            id = Save("pipe", new { id, name = "copy", src = new { ds = s.Ds, sql = "SELECT id, customer, amount FROM orders" }, dst = new { ds = pg, table = "copy", mode },
                map = new object[] { new { from, to = "order_id" }, new { from = "customer", skip = true }, new { from = "amount" } } });
            var r = s.Ok("setu/pipe/run", new { id })!;
            return r["msg"] + " / " + s.Ok("rdb/dml/count", new { dataSourceId = pg, tableName = "copy", schemaName = "public" })!.GetValue<long>();
        }
        // replace leaves 3 rows, append adds 3 more for 6, and truncate empties the table before
        // copying 3 back.
        Assert.Equal("3 row(s) copied to copy (replace) / 3", Run("replace"));
        Assert.Equal("3 row(s) copied to copy (append) / 6", Run("append"));
        Assert.Equal("3 row(s) copied to copy (truncate) / 3", Run("truncate"));
        // A map naming a source column that does not exist fails the run and leaves the table's 3
        // rows as they were.
        Assert.Equal("Source column \"gone\" no longer exists. / 3", Run("replace", "gone"));
        // Only the mapped columns are read back; the first row is order 1 with amount 10.5.
        var cols = Server.Rows(s.Ok("rdb/dml/execute", new { dataSourceId = pg, sql = "SELECT order_id, amount FROM copy ORDER BY 1" })![0]);
        Assert.Equal(new[] { "1", "10.5" }, cols[0]);
        var runs = s.Ok("setu/pipe/runs", new { id = id.ToString() })!.AsArray();
        // Newest first: the failed run, then the three ok runs, all started by hand.
        Assert.Equal(new[] { "error", "ok", "ok", "ok" }, runs.Select(r => r!["state"]!.ToString()));
        Assert.All(runs, r => Assert.Equal("manual", r!["trigger"]!.ToString()));
    }

    [Fact]
    public void SnapshotsPublishAPageAndKeepTheirTokenWhenRepublished()
    {
        var made = s.Ok("setu/snap/create", new { title = "Q1", html = "<h1>one</h1>" })!;
        var id = made["id"]!.GetValue<long>(); var token = made["token"]!.ToString();
        // Creating again with the id replaces title and html but keeps the token, so the same /s/
        // link now serves the new html.
        Assert.Equal(token, s.Ok("setu/snap/create", new { id, title = "Q1 again", html = "<h1>two</h1>" })!["token"]!.ToString());
        Assert.Equal("<h1>two</h1>", s.Get("/s/" + token, out var code));
        Assert.Equal(System.Net.HttpStatusCode.OK, code);
        // An unknown token answers with a page saying the snapshot does not exist.
        Assert.Contains("This snapshot does not exist", s.Get("/s/nothing" + token, out _));
        var listed = Doc("snap", id);
        // The listed document has no html field.
        Assert.Equal(("Q1 again", null), (listed["title"]!.ToString(), listed["html"]));
        // Creating a snapshot without html is refused.
        Assert.Contains("Nothing to publish", Error("setu/snap/create", new { title = "empty" }));
    }

    [Fact]
    public void EndpointsCheckTheirKeyAndParametersAndAnswerJsonOrCsv()
    {
        using var http = new HttpClient();
        (int, string) Ep(string path, string? header = null, string? value = null)
        {
            // Sends a GET to /ep/ plus the path, adds at most one header without validation, and
            // blocks for the status code and body text.
            using var req = new HttpRequestMessage(HttpMethod.Get, s.Url + "/ep/" + path);
            if (header != null) req.Headers.TryAddWithoutValidation(header, value);
            var res = http.Send(req);
            return ((int)res.StatusCode, res.Content.ReadAsStringAsync().Result);
        }
        var slug = Engines.NewName();
        // The query uses the named parameters :min and :skip and returns two columns that are both
        // called id.
        Save("endpoint", new { slug, ds = s.Ds, key = "k1", sql = "SELECT id, customer AS id, NULLIF(status, 'paid') AS open FROM orders WHERE amount >= :min AND status <> :skip ORDER BY id" });
        // Without any key the endpoint answers 401 with a JSON error.
        Assert.Equal((401, "{\"error\":\"Missing or wrong API key.\"}"), Ep(slug + "?min=1&skip=x"));
        // A wrong X-Api-Key header gives 401 even though key=k1 is also in the query string.
        Assert.Equal(401, Ep(slug + "?min=1&skip=x&key=k1", "X-Api-Key", "wrong").Item1);
        Assert.Equal(200, Ep(slug + "?min=1&skip=x", "X-Api-Key", "k1").Item1);
        // The key is also accepted as a Bearer token in Authorization.
        Assert.Equal(200, Ep(slug + "?min=1&skip=x", "Authorization", "Bearer k1").Item1);
        // An upper-cased slug still finds the endpoint, and the error names both parameters that
        // are missing.
        Assert.Equal((400, "{\"error\":\"Missing parameter(s): min, skip\"}"), Ep(slug.ToUpperInvariant() + "?key=k1"));

        var json = JsonNode.Parse(Ep(slug + "?key=k1&min=10&skip=paid").Item2)!;
        // min 10 and skip paid leave only order 2; the second id column is renamed id_1 in JSON,
        // and values come as strings.
        Assert.Equal("[{\"id\":\"2\",\"id_1\":\"bob\",\"open\":\"new\"}]", json["rows"]!.ToJsonString());
        // CSV keeps the repeated header names, ends lines in LF and writes a NULL as an empty
        // field.
        Assert.Equal((200, "id,id,open\n1,ann,\n2,bob,new\n3,\"cy, \"\"q\"\"\",\n"), Ep(slug + "?key=k1&min=0&skip=x&format=csv"));

        var open = Engines.NewName();
        // No key is set, so none is asked for; maxRows 0 still returns one row and marks the
        // result truncated.
        Save("endpoint", new { slug = open, ds = s.Ds, sql = "SELECT id FROM orders", maxRows = 0 });
        json = JsonNode.Parse(Ep(open).Item2)!;
        Assert.Equal((1, true), (json["count"]!.GetValue<int>(), json["truncated"]!.GetValue<bool>()));
        // A disabled endpoint answers 404 exactly like an unknown slug.
        Save("endpoint", new { slug = "off" + open, ds = s.Ds, sql = "SELECT 1", enabled = false });
        Assert.Equal((404, "{\"error\":\"Endpoint not found.\"}"), Ep("off" + open));
        Assert.Equal(404, Ep("none" + open).Item1);
    }

    [Fact]
    public void NotificationsAreMaskedTestedAndCarryTheEventsSwitchedOn()
    {
        // The last path segment is the part that notify/get must not show.
        var slack = s.Hooks + "/slack/T0/B0/secretpart";
        // The Teams URL carries spaces at both ends, and the events object switches alerts off.
        s.Ok("setu/notify/set", new { slack, teams = " " + s.Hooks + "/teams ", events = new { alert = false } });
        var got = s.Ok("setu/notify/get")!;
        Assert.DoesNotContain("secret", got["slack"]!.ToString());
        Assert.Equal("{\"alert\":false}", got["events"]!.ToJsonString());
        // The test posts to both hooks, and the Teams body is an AdaptiveCard.
        Assert.Equal("Slack ✓, Teams ✓", s.Ok("setu/notify/test")!.ToString());
        Assert.Contains("AdaptiveCard", s.Posts("/teams").Single());
        // With slack given as empty and teams pointing at /fail, only the Teams failure is
        // reported.
        Assert.Equal("Teams answered 500", Error("setu/notify/test", new { slack = "", teams = s.Hooks + "/fail" }));

        // With alerts switched off, the muted alert never reaches Slack, while the failed check (3
        // rows, fewer than 99) does.
        s.Ok("setu/alert/run", new { id = Save("alert", new { name = "muted", ds = s.Ds, sql = "SELECT 1", enabled = false }) });
        s.Ok("setu/dq/run", new { id = Save("dq", new { name = "never", ds = s.Ds, rule = "min_rows", table = "orders", value = 99, enabled = false }) });
        // Opens the fixture's SQLite file again under an approval policy, so the DELETE sent next
        // leads to an approval message on Slack, which is polled.
        var appr = s.Connect(new { type = "SQLITE", alias = "needs approval", url = "jdbc:sqlite:" + s.DsFile, opts = new { policy = "approval" } });
        s.Ok("rdb/dml/execute", new { dataSourceId = appr, sql = "DELETE FROM orders" });
        Assert.True(AutomationServer.Within(10, () => s.Posts("/slack/T0/B0/secretpart").Any(p => p.Contains("Approval needed on needs approval"))));
        Assert.Contains(s.Posts("/slack/T0/B0/secretpart"), p => p.Contains("Data check failed: never"));
        Assert.DoesNotContain(s.Posts("/slack/T0/B0/secretpart"), p => p.Contains("muted"));
    }

    [Fact]
    public void TheSchedulerRunsWhatIsDueAndTellsTheHooks()
    {
        // An empty events object switches no kind off, so alerts, checks and jobs all reach the
        // /sched hook.
        s.Ok("setu/notify/set", new { slack = s.Hooks + "/sched", teams = "", events = new { } });
        // Every item here is due every 60 minutes and has never run, so the scheduler picks each
        // one up; count 3 > 1 makes the alert fire.
        Save("alert", new { name = "sched alert", ds = s.Ds, sql = "SELECT COUNT(*) FROM orders", everyMin = 60, cond = new { kind = "value", op = ">", value = 1 } });
        Save("report", new { title = "sched report", ds = s.Ds, sql = "SELECT 1 AS one", email = "sched@example.test", scheduleMin = 60 });
        var job = Save("job", new { name = "sched job", ds = s.Ds, sql = "SELECT 1 AS one", schedule = new { mode = "interval", everyMin = 60 }, outputs = new[] { new { type = "webhook", url = s.Hooks + "/sched-job" } } });
        // SELECT nope fails, so the job fails and its notify address gets a mail.
        Save("job", new { name = "broken job", ds = s.Ds, sql = "SELECT nope", schedule = new { everyMin = 60 }, notify = new { email = "jobfail@example.test" } });
        var dq = Save("dq", new { name = "sched check", ds = s.Ds, rule = "min_rows", table = "orders", value = 99, everyMin = 60 });
        var pipe = Save("pipe", new { name = "sched pipe", src = new { ds = s.Ds, sql = "SELECT 1 AS one" }, dst = new { ds = s.Ds, table = "sched_out" }, schedule = new { everyMin = 60 } });
        var batch = Enumerable.Range(1, 16).Select(i => (Job: Save("job", new { name = "batch job " + i, ds = s.Ds, sql = "SELECT 1 AS one", schedule = new { everyMin = 60 } }),
            Dq: Save("dq", new { name = "batch check " + i, ds = s.Ds, rule = "min_rows", table = "orders", value = 1, everyMin = 60 }))).ToArray();
        // Takes the first line of the text of each post to /sched and sorts them, so the
        // comparison does not hang on arrival order.
        string[] Hooked() => s.Posts("/sched").Select(p => JsonNode.Parse(p)!["text"]!.ToString().Split('\n')[0]).Order().ToArray();
        // Waits up to 45 seconds for every scheduled effect; the joined first lines become the
        // message if the wait fails.
        Assert.True(AutomationServer.Within(45, () => Hooked().Length == 3 && s.Mails("sched@example.test").Length == 1 && s.Mails("jobfail@example.test").Length == 1
            && s.Posts("/sched-job").Length == 1 && s.Ok("setu/pipe/runs", new { id = pipe.ToString() })!.AsArray().Count == 1), string.Join(" | ", Hooked()));
        // The three lines are the failed job, the failed check and the firing alert, in sorted
        // order.
        Assert.Equal(new[] { "*⚠ Job failed: broken job*", "*❌ Data check failed: sched check*", "*🔔 sched alert is firing*" }, Hooked());
        // A run started by the scheduler is recorded with the trigger schedule.
        Assert.Equal("schedule", s.Ok("setu/job/runs", new { id = job })!.AsArray().Single()!["trigger"]!.ToString());
        Assert.Equal("fail", s.Ok("setu/dq/history", new { id = dq.ToString() })!.AsArray().Single()!["state"]!.ToString());
        Assert.Equal("ok", s.Ok("setu/pipe/runs", new { id = pipe.ToString() })!.AsArray().Single()!["state"]!.ToString());
        // Jobs and checks due in one tick run side by side, and each keeps a run record of its own.
        Assert.True(AutomationServer.Within(20, () => batch.All(b => s.Ok("setu/job/runs", new { id = b.Job })!.AsArray().Count == 1
            && s.Ok("setu/dq/history", new { id = b.Dq.ToString() })!.AsArray().Count == 1)));
    }

    [Fact]
    public void JobsAreDueAfterTheirIntervalOrOnceADayAtTheirTime()
    {
        // JobDue is private to Api and is reached by reflection; it takes a document with schedule
        // and lastRun and the time to judge against.
        var jobDue = typeof(Api).GetMethod("JobDue", BindingFlags.NonPublic | BindingFlags.Static)!;
        // A fixed now of 10:00 today, local time, keeps every case independent of the real clock.
        var ten = DateTime.Today.AddHours(10);
        // lastRun goes in as a UTC round-trip ("o") string, or as null for a job that has never
        // run.
        bool Due(object? schedule, DateTime? lastRun) => (bool)jobDue.Invoke(null, new object[] {
            new JsonObject { ["schedule"] = JsonSerializer.SerializeToNode(schedule), ["lastRun"] = lastRun?.ToUniversalTime().ToString("o") }, ten.ToUniversalTime() })!;
        // A job without a schedule is never due.
        Assert.False(Due(null, null));
        Assert.True(Due(new { everyMin = 30 }, null));
        // With a 30 minute interval, a run 29 minutes ago is not due, a run exactly 30 minutes ago
        // is, and a job that never ran is due at once.
        Assert.False(Due(new { everyMin = 30 }, ten.AddMinutes(-29)));
        Assert.True(Due(new { everyMin = 30 }, ten.AddMinutes(-30)));
        // An interval of 0 is due one minute after the last run.
        Assert.True(Due(new { everyMin = 0 }, ten.AddMinutes(-1)));
        // Daily at 10:30 with no run yet is not due at 10:00; daily at 09:30 is due after a run
        // yesterday but not after a run at 09:40 today.
        Assert.False(Due(new { mode = "daily", at = "10:30" }, null));
        Assert.True(Due(new { mode = "daily", at = "09:30" }, ten.AddDays(-1)));
        Assert.False(Due(new { mode = "daily", at = "09:30" }, ten.AddMinutes(-20)));
        // A daily schedule without an at time is due here when the last run was at 01:00 today.
        Assert.True(Due(new { mode = "daily" }, ten.AddHours(-9)));
    }
}
