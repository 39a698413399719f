/*
 * Tests governance: users and roles under sign-in, per-connection write policies, approval
 * requests, the audit log, profiles while sign-in is off, column masking, and two static SQL
 * helpers. GovernTests starts a fresh Server per test because it changes who may write. MaskTests
 * shares the collection server and resets the mask rules afterwards. SqlRuleTests needs no server
 * at all. Tokens from setup and login go as Ok's last argument to act as that user.
 */
using System.Text.Json.Nodes;
using Xunit;

namespace Setu.Server.Tests;

/// <summary>Roles, policies, approvals and the audit, each on a server of its own since they change who may write.</summary>
public class GovernTests
{
    /// <summary>
    /// The execute route answers one result per statement, and this takes the first.
    /// </summary>
    static JsonNode? First(JsonNode? results) => results!.AsArray()[0];

    [Fact]
    public void SignedInRolesPoliciesApprovalsAndTheAudit()
    {
        using var s = new Server(null, null);
        // setup makes the first account and returns its token, and that account creates the
        // others.
        var boss = s.Ok("setu/auth/setup", new { name = "boss", password = "password1" })!["token"]!.ToString();
        s.Ok("setu/auth/users/save", new { name = "ana", role = "admin", password = "password2" }, boss);
        s.Ok("setu/auth/users/save", new { name = "vic", role = "viewer", password = "password3" }, boss);
        var ana = s.Ok("setu/auth/login", new { name = "ana", password = "password2" })!["token"]!.ToString();
        var vic = s.Ok("setu/auth/login", new { name = "vic", password = "password3" })!["token"]!.ToString();
        Assert.Equal("ana", s.Ok("setu/me", null, ana)!["user"]!.ToString());

        var file = Path.Combine(Server.TempDir(), "g.db");
        // All three connections point at one SQLite file. The table made through full is the one
        // that ro and appr read and write, and approved writes show up through full.
        long Conn(string policy) => s.Ok("connection/datasource/create", new { type = "SQLITE", alias = policy, url = "jdbc:sqlite:" + file, opts = new { policy } }, boss)!["id"]!.GetValue<long>();
        var full = Conn("full"); var ro = Conn("readonly"); var appr = Conn("approval");
        s.Ok("rdb/dml/execute", new { dataSourceId = full, sql = "CREATE TABLE t(a)" }, boss);

        // A leading comment does not hide the INSERT from the viewer check.
        var r = First(s.Ok("rdb/dml/execute", new { dataSourceId = full, sql = "/* c */ INSERT INTO t VALUES (1)" }, vic));
        Assert.Contains("Your role (viewer) can only read data", r!["message"]!.ToString());
        // The readonly policy refuses writes even from the first account, while a viewer may still
        // read there.
        Assert.Contains("read-only", First(s.Ok("rdb/dml/execute", new { dataSourceId = ro, sql = "INSERT INTO t VALUES (1)" }, boss))!["message"]!.ToString());
        Assert.True(First(s.Ok("rdb/dml/execute", new { dataSourceId = ro, sql = "SELECT * FROM t" }, vic))!["success"]!.GetValue<bool>());

        // On an approval connection a write is not run but queued as request #1.
        Assert.Contains("Request #1 was sent", First(s.Ok("rdb/dml/execute", new { dataSourceId = appr, sql = "INSERT INTO t VALUES (7)" }, boss))!["message"]!.ToString());
        Assert.Equal("pending", s.Ok("setu/approval/list", null, boss)![0]!["state"]!.ToString());
        // The requester cannot approve their own request. Another admin can, and the insert of 7
        // then runs.
        Assert.Contains("cannot approve your own", s.Call("setu/approval/decide", new { id = 1, approve = true }, boss)["errorMessage"]!.ToString());
        Assert.True(s.Ok("setu/approval/decide", new { id = 1, approve = true }, ana)!["ok"]!.GetValue<bool>());
        Assert.Equal("7", Server.Rows(First(s.Ok("rdb/dml/execute", new { dataSourceId = full, sql = "SELECT a FROM t" }, boss)))[0][0]);
        First(s.Ok("rdb/dml/execute", new { dataSourceId = appr, sql = "DELETE FROM t" }, boss));
        // Request 2, the DELETE, is rejected, so nothing is deleted, and a decided request cannot
        // be decided again.
        s.Ok("setu/approval/decide", new { id = 2, approve = false }, ana);
        Assert.Equal("rejected", s.Ok("setu/approval/list", null, boss)![0]!["state"]!.ToString());
        Assert.Contains("already decided", s.Call("setu/approval/decide", new { id = 2, approve = true }, ana)["errorMessage"]!.ToString());
        // Two approvals of one request at the same time run it once.
        First(s.Ok("rdb/dml/execute", new { dataSourceId = appr, sql = "INSERT INTO t SELECT 8 FROM (WITH RECURSIVE r(n) AS (SELECT 1 UNION ALL SELECT n + 1 FROM r WHERE n < 2000000) SELECT COUNT(*) FROM r)" }, boss));
        // The queued insert counts to two million first, so its run lasts long enough for both
        // decide calls, sent at once with the same token, to overlap. Exactly one must succeed,
        // leaving one row of 8.
        var both = new[] { ana, ana }.Select(tok => Task.Run(() => s.Call("setu/approval/decide", new { id = 3, approve = true }, tok))).ToArray();
        Assert.Single(both, t => t.Result["success"]!.GetValue<bool>());
        Assert.Single(Server.Rows(First(s.Ok("rdb/dml/execute", new { dataSourceId = full, sql = "SELECT a FROM t WHERE a = 8" }, boss))));

        // writesOnly keeps only write entries. The approved insert is logged with a note naming
        // request #1.
        var writes = s.Ok("setu/audit/list", new { writesOnly = true }, boss)!.AsArray();
        Assert.All(writes, a => Assert.True(a!["write"]!.GetValue<bool>()));
        Assert.Contains(writes, a => a!["note"]!.ToString().StartsWith("approved request #1"));
        Assert.All(s.Ok("setu/audit/list", new { user = "vic" }, boss)!.AsArray(), a => Assert.Equal("vic", a!["user"]!.ToString()));
        // The search ignores case, so values (7) matches the VALUES (7) insert. That insert is
        // logged under ana, who approved it.
        Assert.Single(s.Ok("setu/audit/list", new { q = "values (7)", writesOnly = true, user = "ana" }, boss)!.AsArray());
        // No statement took ten minutes, so a 600000 ms threshold matches nothing.
        Assert.Empty(s.Ok("setu/audit/list", new { slowMs = 600000 }, boss)!.AsArray());
    }

    [Fact]
    public void ProfilesGiveRolesWhileSignInIsOff()
    {
        using var s = new Server(null, null);
        var me = s.Ok("setu/profiles/get")!;
        // With sign-in off, the local user starts as admin.
        Assert.Equal("admin", me["role"]!.ToString());
        var user = me["me"]!.ToString();
        // Making the only admin a viewer is refused. Naming another profile admin in the same call
        // lets the change through.
        Assert.Contains("at least one admin", s.Call("setu/profiles/set", new { profiles = new JsonObject { [user] = new JsonObject { ["role"] = "viewer" } } })["errorMessage"]!.ToString());
        s.Ok("setu/profiles/set", new { profiles = new JsonObject { [user] = new JsonObject { ["role"] = "viewer" }, ["lead"] = new JsonObject { ["role"] = "admin" } } });
        Assert.Equal("viewer", s.Ok("setu/me")!["role"]!.ToString());
        var id = Engines.NewSqlite(s, "CREATE TABLE t(a)");
        // The role applies to queries even without sign-in, so the viewer's insert is refused.
        Assert.Contains("viewer", First(s.Ok("rdb/dml/execute", new { dataSourceId = id, sql = "INSERT INTO t VALUES (1)" }))!["message"]!.ToString());
        // Now a viewer, the user may not change profiles at all.
        Assert.Contains("Only an admin", s.Call("setu/profiles/set", new { profiles = new JsonObject() })["errorMessage"]!.ToString());
    }
}

[Collection("server")]
public class MaskTests(SharedServer s)
{
    /// <summary>
    /// The first row of the ordered SELECT, as strings.
    /// </summary>
    List<string?> Row(long id) => Server.Rows(s.Ok("rdb/dml/execute", new { dataSourceId = id, sql = "SELECT * FROM p ORDER BY id" })![0])[0];

    [Fact]
    public void MaskedColumnsShowUntilARevealWithAReason()
    {
        var sql = "CREATE TABLE p(id INTEGER, email TEXT, phone TEXT, api_key TEXT, city TEXT); INSERT INTO p VALUES (1, 'asha@example.com', '12', 'k-123', 'Pune');";
        // mask = true in opts turns masking on for this connection only. The plain connection
        // below shows the same data unmasked.
        var id = s.Connect(new { type = "SQLITE", alias = "masked", url = "jdbc:sqlite:" + Path.Combine(Server.TempDir(), "m.db"), opts = new { mask = true } });
        Engines.Exec(s, id, sql);
        // The standard rules match columns by name: email keeps its first letter and domain, phone
        // and api_key become dots, and city is left alone.
        Assert.Equal(new[] { "1", "a•••@example.com", "••••", "••••••", "Pune" }, Row(id));
        var plain = Engines.NewSqlite(s, sql);
        Assert.Equal("asha@example.com", Row(plain)[1]);

        // The user's own rules come before the standard ones.
        s.Ok("setu/kv/set", new { key = "mask", value = new { rules = new[] { new { pattern = "^city$", style = "last4" }, new { pattern = "email", style = "hide" } } } });
        // The rules live in the shared server's key-value store, so the finally resets them for
        // the other tests in the collection.
        try
        {
            // city now matches the user's rule, and email takes hide in place of the standard
            // email style.
            Assert.Equal(new[] { "1", "••••••", "••••", "••••••", "••••" }, Row(id));
            var table = s.Ok("rdb/dml/execute_table", new { dataSourceId = id, tableName = "p" })![0]!;
            // Opening the table reports it as not editable and lists the masked columns in table
            // order.
            Assert.False(table["canEdit"]!.GetValue<bool>());
            Assert.Equal("[\"email\",\"phone\",\"api_key\",\"city\"]", table["masked"]!.ToJsonString());

            // A one-letter reason is refused, while a longer one reveals the connection for the
            // given minutes.
            Assert.Contains("reason", s.Call("setu/mask/reveal", new { dataSourceId = id, reason = "x" })["errorMessage"]!.ToString());
            s.Ok("setu/mask/reveal", new { dataSourceId = id, reason = "support ticket 12", minutes = 5 });
            Assert.True(s.Ok("setu/mask/status", new { dataSourceId = id })!.GetValue<bool>());
            Assert.Equal("asha@example.com", Row(id)[1]);
            // hide ends the reveal before its time is up.
            s.Ok("setu/mask/hide", new { dataSourceId = id });
            Assert.False(s.Ok("setu/mask/status", new { dataSourceId = id })!.GetValue<bool>());
            Assert.Equal("••••••", Row(id)[1]);
        }
        finally { s.Ok("setu/kv/set", new { key = "mask", value = "" }); }
    }
}

/// <summary>
/// Calls the static helpers directly, with no server.
/// </summary>
public class SqlRuleTests
{
    [Fact]
    public void SplitKeepsQuotedAndCommentedSemicolons()
    {
        // Semicolons inside single, double or backtick quotes, after a doubled quote, or in line
        // and block comments do not split. Each statement is trimmed, a comment stays with the
        // statement it precedes, and the final semicolon adds nothing.
        Assert.Equal(new[] { "SELECT 'a;b', \"c;d\", `e;f`", "SELECT 'it''s;' -- x;y", "/* p;q */ SELECT 3" },
            Executor.Split("SELECT 'a;b', \"c;d\", `e;f`; SELECT 'it''s;' -- x;y\n; /* p;q */ SELECT 3;"));
        // Pieces holding only spaces or comments are dropped.
        Assert.Empty(Executor.Split(" ; -- only a comment\n ;"));
        // An unclosed block comment runs to the end, so the second SELECT stays inside the first
        // piece.
        Assert.Single(Executor.Split("SELECT 1 /* open comment; SELECT 2"));
    }

    [Fact]
    public void IsWriteSeesPastCommentsIntoCtesAndShellWrites()
    {
        // Leading comments are skipped, and a DELETE inside a comment or string is not a write.
        Assert.True(Api.IsWrite("-- note\n/* x */ UPDATE t SET a = 1"));
        Assert.False(Api.IsWrite("-- DELETE FROM t\nSELECT 1"));
        // After WITH, the statement the CTEs lead into decides whether it is a write.
        Assert.True(Api.IsWrite("WITH d AS (SELECT 1) DELETE FROM t"));
        Assert.False(Api.IsWrite("WITH d AS (SELECT 'delete from t') SELECT * FROM d"));
        // Mongo-style shell calls count as writes when they insert or end in an $out stage. A find
        // is not a write, whatever its filter says.
        Assert.True(Api.IsWrite("db.orders.insertOne({a: 1})"));
        Assert.True(Api.IsWrite("db.orders.aggregate([{$match: {}}, {$out: \"copy\"}])"));
        Assert.False(Api.IsWrite("db.orders.find({status: \"delete\"})"));
    }
}
