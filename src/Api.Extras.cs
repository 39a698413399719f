/*
 * Serves the extra routes for webhook notifications, a capped version history of saved items, a
 * library listing across many item kinds with folders, data-quality checks, pipelines and bundle
 * sync, all added to the shared route table by RegisterExtras. Settings are stored as JSON strings
 * in the store's key-value area under "u:notify" and "u:sync". Records go into store kinds such as
 * "ver", "dq", "dqrun", "pipe" and "piperun". The routes hand the heavier work to RunDq, RunPipe,
 * BuildBundle, ImportBundle, SyncPush and SyncPull.
 */
using System.Globalization;
using System.Text;
using System.Text.Json.Nodes;

namespace Setu.Server;

public partial class Api
{
    // ─────────────────────────────────────────────────────────
    //  Notifications — where Setu's results get posted onward
    // ─────────────────────────────────────────────────────────

    private static string PostHooks(string? slack, string? teams, string title, string text)
    {
        // One client per call, disposed when the method returns; each post blocks through
        // GetAwaiter().GetResult(), so the whole method runs synchronously and each post is
        // bounded by the 15 second timeout.
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        // Collects a label per delivered hook, so the result reads "Slack ✓, Teams ✓", or "" when
        // neither address is set.
        var sent = new List<string>();
        if (!string.IsNullOrWhiteSpace(slack))
        {
            // Slack gets one text field with the title wrapped in asterisks and the text on the
            // next line.
            var body = new JsonObject { ["text"] = "*" + title + "*\n" + text };
            var r = http.PostAsync(slack, new StringContent(body.ToJsonString(),
                Encoding.UTF8, "application/json")).GetAwaiter().GetResult();
            // A failed Slack post throws here, so Teams is not tried in that call.
            if (!r.IsSuccessStatusCode) throw new Exception("Slack answered " + (int)r.StatusCode);
            sent.Add("Slack ✓");
        }
        if (!string.IsNullOrWhiteSpace(teams))
        {
            // Teams has two webhook shapes: the old Office 365 connector takes
            // MessageCard, while workflow webhooks take an Adaptive Card.
            JsonObject body;
            // The payload shape is picked only by whether the address contains this host
            // substring.
            if (teams.Contains("webhook.office.com"))
            {
                body = new JsonObject { ["@type"] = "MessageCard", ["@context"] = "http://schema.org/extensions",
                    ["summary"] = title, ["title"] = title, ["text"] = text };
            }
            else
            {
                // The card body holds two wrapped TextBlocks, the title in bold medium size and
                // then the text.
                body = new JsonObject { ["type"] = "message", ["attachments"] = new JsonArray(
                    new JsonObject { ["contentType"] = "application/vnd.microsoft.card.adaptive", ["contentUrl"] = null,
                        ["content"] = new JsonObject {
                            ["$schema"] = "http://adaptivecards.io/schemas/adaptive-card.json",
                            ["type"] = "AdaptiveCard", ["version"] = "1.4",
                            ["body"] = new JsonArray(
                                new JsonObject { ["type"] = "TextBlock", ["text"] = title, ["weight"] = "Bolder", ["size"] = "Medium", ["wrap"] = true },
                                new JsonObject { ["type"] = "TextBlock", ["text"] = text, ["wrap"] = true }) } }) };
            }
            var r = http.PostAsync(teams, new StringContent(body.ToJsonString(),
                Encoding.UTF8, "application/json")).GetAwaiter().GetResult();
            if (!r.IsSuccessStatusCode) throw new Exception("Teams answered " + (int)r.StatusCode);
            sent.Add("Teams ✓");
        }
        return string.Join(", ", sent);
    }
    /// <summary>
    /// Null or empty gives "", up to 24 characters gives "set", and anything longer keeps the first
    /// 18 and last 4 characters, so a 40-character address shows as 23 characters.
    /// </summary>
    private static string MaskUrl(string? u)
        => string.IsNullOrEmpty(u) ? "" : (u.Length <= 24 ? "set" : u[..18] + "…" + u[^4..]);

    // ─────────────────────────────────────────────────────────
    //  Versions — a quiet history behind the things you save
    // ─────────────────────────────────────────────────────────

    private void SaveVersion(Ctx x, string kind, long id, JsonObject old)
    {
        // Any failure is only logged, so a caller saving an item is never stopped by its version
        // history.
        try
        {
            // The version carries the title too, so the history still reads
            // sensibly after the original has been renamed.
            var vid = _store.NextId("ver");
            // Serialising and re-parsing stores an independent copy of the old object, so later
            // edits to it do not reach the stored version.
            _store.Put("ver", vid, new JsonObject
            {
                ["refKind"] = kind, ["refId"] = id,
                ["at"] = DateTime.UtcNow.ToString("o"), ["by"] = UserOf(x),
                ["title"] = TitleOf(old),
                ["data"] = JsonNode.Parse(old.ToJsonString())
            });
            // Keep a finite history — the last 25 of anything is plenty.
            var all = _store.List("ver").Where(v => v["refKind"]?.ToString() == kind && v["refId"]?.ToString() == id.ToString()).ToList();
            // Deletes the first Count−25 matches in the order List returns them, so 27 versions
            // lose two and 25 or fewer lose none because of the Math.Max floor. refId is matched
            // as a string.
            foreach (var v in all.Take(Math.Max(0, all.Count - 25))) _store.Delete("ver", long.Parse(v["id"]!.ToString()));
        }
        catch (Exception ex) { Console.WriteLine("[ver] " + ex.Message); }
    }
    /// <summary>
    /// Both objects are copied without VolatileKeys and serialised, so a change only to those keys
    /// still counts as the same content; the keys must also be in the same order, since the strings
    /// are compared as written.
    /// </summary>
    private static bool SameContent(JsonObject a, JsonObject b)
    {
        string Norm(JsonObject o) { var n = new JsonObject(); foreach (var kv in o) if (!VolatileKeys.Contains(kv.Key)) n[kv.Key] = kv.Value?.DeepClone(); return n.ToJsonString(); }
        return Norm(a) == Norm(b);
    }

    // ─────────────────────────────────────────────────────────
    //  Notifications, versions, the library, data checks, pipelines and sync
    // ─────────────────────────────────────────────────────────

    private void RegisterExtras()
    {
        var routes = _routes;

        // ── Notifications ──
        routes["setu/notify/get"] = x =>
        {
            // A missing or non-object stored value falls back to an empty object.
            var n = JsonNode.Parse(_store.GetKv("u:notify") ?? "{}") as JsonObject ?? new JsonObject();
            // Webhook addresses are returned only in masked form.
            return R.Ok(new Dictionary<string, object?> { ["slack"] = MaskUrl(n["slack"]?.ToString()), ["teams"] = MaskUrl(n["teams"]?.ToString()), ["events"] = n["events"]?.DeepClone() ?? new JsonObject() });
        };
        routes["setu/notify/set"] = x =>
        {
            var n = JsonNode.Parse(_store.GetKv("u:notify") ?? "{}") as JsonObject ?? new JsonObject();
            // Only keys present in the arguments are overwritten, and an empty string is stored as
            // "", which PostHooks then skips.
            foreach (var k in new[] { "slack", "teams" }) if (x.Args[k] != null) n[k] = x.Args[k]!.ToString()!.Trim();
            if (x.O("events") != null) n["events"] = x.O("events")!.DeepClone();
            _store.SetKv("u:notify", n.ToJsonString());
            return R.Ok("ok");
        };
        routes["setu/notify/test"] = x =>
        {
            var n = JsonNode.Parse(_store.GetKv("u:notify") ?? "{}") as JsonObject ?? new JsonObject();
            // A test reads the field as it stands in the form — so the button
            // tests what you are about to save, not what was last saved.
            var slack = x.S("slack") ?? n["slack"]?.ToString();
            var teams = x.S("teams") ?? n["teams"]?.ToString();
            // Blank values from both the form and the stored settings mean there is nothing to
            // test.
            if (string.IsNullOrWhiteSpace(slack) && string.IsNullOrWhiteSpace(teams)) return R.Fail("Add a Slack or Teams webhook address first.");
            // A failing webhook throws from PostHooks and leaves this route without a result.
            var msg = PostHooks(slack, teams, "✅ Setu test message", "If you can read this, Setu notifications work. Sent by " + UserOf(x) + ".");
            return R.Ok(msg);
        };

        // ── Versions ──
        routes["setu/ver/list"] = x =>
        {
            var kind = x.S("refKind"); var id = x.S("refId");
            // Sorts on the "at" string, which orders by time because SaveVersion writes it as
            // round-trip UTC text.
            return R.Ok(_store.List("ver").Where(v => v["refKind"]?.ToString() == kind && v["refId"]?.ToString() == id).OrderByDescending(v => v["at"]?.ToString()).Select(v => (object?)v).ToList());
        };
        routes["setu/ver/restore"] = x =>
        {
            var v = _store.Get("ver", x.L("id"));
            if (v == null) return R.Fail("That version no longer exists.");
            var kind = v["refKind"]!.ToString(); var id = long.Parse(v["refId"]!.ToString());
            // Re-parsing gives a copy that is not attached to the version record.
            var restored = JsonNode.Parse(v["data"]!.ToJsonString()) as JsonObject;
            // Restoring is itself an edit — keep the version we are leaving.
            var current = _store.Get(kind, id);
            // If the item has been deleted there is no current state to keep, and the version is
            // written back as a new item under the same id.
            if (current != null) SaveVersion(x, kind, id, current);
            // The restored data is stamped as a fresh edit by the restoring user.
            restored!["updatedAt"] = DateTime.UtcNow.ToString("o"); restored["updatedBy"] = UserOf(x);
            _store.Put(kind, id, restored);
            return R.Ok("ok");
        };

        // ── The library — one list across every kind of thing ──
        routes["setu/lib/list"] = x =>
        {
            var all = new List<object?>();
            // "saved" items take their title from "name"; updatedAt falls back through gmtModified
            // and created to "".
            foreach (var kind in new[] { "report", "nb", "dash", "job", "alert", "endpoint", "dq", "pipe", "mig", "saved" })
                foreach (var d in _store.List(kind))
                    all.Add(new Dictionary<string, object?> { ["kind"] = kind, ["id"] = d["id"]?.ToString(),
                        ["title"] = kind == "saved" ? (d["name"]?.ToString() ?? "(unnamed)") : TitleOf(d),
                        ["folder"] = d["folder"]?.ToString() ?? "",
                        ["updatedAt"] = d["updatedAt"]?.ToString() ?? d["gmtModified"]?.ToString() ?? d["created"]?.ToString() ?? "",
                        ["updatedBy"] = d["updatedBy"]?.ToString() ?? "" });
            return R.Ok(all);
        };
        routes["setu/lib/folder"] = x =>
        {
            var kind = x.S("kind"); var id = x.L("id");
            // Only kinds in VersionKinds, plus "saved", can be moved into a folder.
            if (!VersionKinds.Contains(kind!) && kind != "saved") return R.Fail("Unknown item kind.");
            var d = _store.Get(kind!, id);
            if (d == null) return R.Fail("Item not found.");
            var folder = (x.S("folder") ?? "").Trim();
            // The folder name is trimmed, then cut to 60 characters, and an empty name removes the
            // key.
            if (folder.Length > 60) folder = folder[..60];
            if (folder == "") d.Remove("folder"); else d["folder"] = folder;
            _store.Put(kind!, id, d);
            return R.Ok("ok");
        };
        // ── Data quality ──
        routes["setu/dq/run"] = x =>
        {
            // A rule sent inline in "doc" runs without being saved; the second argument to RunDq
            // is true only for a rule loaded from the store.
            var r = x.O("doc") != null ? x.O("doc")! : _store.Get("dq", x.L("id"));
            if (r == null) return R.Fail("Rule not found.");
            return R.Ok(RunDq(r, x.O("doc") == null));
        };
        routes["setu/dq/runall"] = x =>
        {
            // Every enabled rule, in passing.
            var results = new List<object?>();
            foreach (var r in _store.List("dq"))
                if (IsOn(r["enabled"], true)) results.Add(RunDq(r, true));
            return R.Ok(results);
        };
        // Takes the last 60 runs for the rule in the order List returns them, reversed.
        routes["setu/dq/history"] = x => R.Ok(_store.List("dqrun")
            .Where(h => h["ruleId"]?.ToString() == x.S("id")).Reverse().Take(60).Select(h => (object?)h).ToList());

        // What checks are worth writing for this table — generated from its
        // own shape, so a new table comes with a sensible starting point.
        routes["setu/dq/suggest"] = x =>
        {
            var ds = DsOf(x);
            var table = x.S("tableName")!;
            var cols = WithDs(ds, x.S("databaseName"), x.S("schemaName"), cn => GetColumns(cn, x.S("schemaName"), table), true);
            var sug = new List<object?>();
            // A data source without a parsable id leaves dsId at 0.
            long.TryParse(ds["id"]?.ToString(), out var dsId);
            // Every table gets a minimum-row check with value 1.
            sug.Add(Sug(table + " is not empty", "min_rows", "", 1));
            foreach (var c in cols)
            {
                if (c.PrimaryKey) sug.Add(Sug(table + "." + c.Name + " is unique", "unique", c.Name, null));
                // A primary key column yields both a unique and a not_null suggestion, so a key
                // column "id" on table "orders" adds "orders.id is unique" and "orders.id is never
                // empty".
                if (!c.Nullable || c.PrimaryKey) sug.Add(Sug(table + "." + c.Name + " is never empty", "not_null", c.Name, null));
            }
            return R.Ok(sug);

            // The local function captures table, dsId and the request, so every suggestion carries
            // the same data source, database and schema.
            object? Sug(string name, string kind, string col, double? expect) => new Dictionary<string, object?>
            { ["name"] = name, ["rule"] = kind, ["column"] = col, ["table"] = table, ["ds"] = dsId, ["db"] = x.S("databaseName"), ["schema"] = x.S("schemaName"), ["value"] = expect };
        };

        // ── Pipelines ──
        routes["setu/pipe/preview"] = x =>
        {
            var ds = DsOf(x);
            // A pipeline's source has to be a read — anything else would write
            // while only ever looking like a read.
            var sql = AssertReadOnly((x.S("sql") ?? "").Trim());
            var rs = RunQuery(ds, x.S("databaseName"), x.S("schemaName"), sql, null, 5);
            // Each value is turned into its string form and nulls stay null.
            return R.Ok(new Dictionary<string, object?> { ["cols"] = rs.Cols, ["rows"] = rs.Rows.Select(r => r.Select(v => v?.ToString()).ToList()).ToList() });
        };
        routes["setu/pipe/run"] = x =>
        {
            var p = _store.Get("pipe", x.L("id"));
            if (p == null) return R.Fail("Pipeline not found.");
            // The run is labelled with the "manual" trigger.
            return R.Ok(RunPipe(p, "manual", x));
        };
        // The last 50 runs for the pipeline, in the reverse of the order List returns them.
        routes["setu/pipe/runs"] = x => R.Ok(_store.List("piperun").Where(r => r["pipeId"]?.ToString() == x.S("id")).Reverse().Take(50).Select(r => (object?)r).ToList());

        // ── Sync ──
        routes["setu/sync/export"] = x => R.Ok(BuildBundle(x.B("connections", true), x.O("local")));
        routes["setu/sync/import"] = x =>
        {
            var bundle = x.O("bundle");
            if (bundle == null) return R.Fail("No file content.");
            // Import mode defaults to "merge" and connections default to included.
            var report = ImportBundle(bundle, x.S("mode") ?? "merge", x.B("connections", true));
            // The browser-only material of a share file comes back too, so an
            // import behaves the same wherever it lands.
            return R.Ok(new Dictionary<string, object?> { ["report"] = report, ["local"] = bundle["local"]?.DeepClone() });
        };
        routes["setu/sync/config"] = x =>
        {
            // A request with none of the three keys only reads the config.
            if (x.Args["folder"] != null || x.Args["auto"] != null || x.Args["connections"] != null)
            {
                var c = JsonNode.Parse(_store.GetKv("u:sync") ?? "{}") as JsonObject ?? new JsonObject();
                // A present but unreadable folder is stored as "".
                if (x.Args["folder"] != null) c["folder"] = x.S("folder") ?? "";
                if (x.Args["auto"] != null) c["auto"] = x.B("auto");
                if (x.Args["connections"] != null) c["connections"] = x.B("connections");
                _store.SetKv("u:sync", c.ToJsonString());
            }
            // Returns the config as stored after any update.
            return R.Ok(JsonNode.Parse(_store.GetKv("u:sync") ?? "{}"));
        };
        routes["setu/sync/push"] = x => R.Ok(SyncPush(x.O("local")));
        routes["setu/sync/pull"] = x => R.Ok(SyncPull());
    }

    // ─────────────────────────────────────────────────────────
    //  Small helpers shared across the partials
    // ─────────────────────────────────────────────────────────

    private static string Num(string v) => double.Parse(v, CultureInfo.InvariantCulture).ToString("R", CultureInfo.InvariantCulture);
}
