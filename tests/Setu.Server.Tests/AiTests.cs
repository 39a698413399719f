/*
 * Tests the assistant routes against a Python provider script that is started on a free port. They
 * check how settings are sealed, how each chat mode builds its prompt and picks SQL out of the
 * reply, how the agent and plans behave, and how dry runs roll back. AiTests uses the shared
 * "server" collection and needs only the provider URL. AiRouteTests has its own SharedAiServer,
 * whose data source holds a(x) with rows 1 and 2 and b(y) with no rows. Because xUnit builds the
 * class anew for each test, its constructor saves settings that point at the script before every
 * test.
 */
using System.Diagnostics;
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;
using Xunit;

namespace Setu.Server.Tests;

/// <summary>The AI provider stand-in of stubs/, started for the tests on a port of its own.</summary>
public sealed class AiProvider : IDisposable
{
    public readonly string Url;
    readonly Process _p;
    public AiProvider()
    {
        // Each provider gets a port of its own, so a test class never reaches a script started by
        // another.
        var port = Server.FreePort();
        Url = "http://127.0.0.1:" + port;
        _p = Process.Start(new ProcessStartInfo("python3") { ArgumentList = { Path.Combine(Server.Root, "stubs", "ai_provider.py"), port.ToString() }, RedirectStandardOutput = true })!;
        // Reading one line blocks until the script writes its first line of output, which holds
        // the constructor until then.
        _p.StandardOutput.ReadLine();
    }
    /// <summary>
    /// Errors from Kill are swallowed so that disposal itself does not throw.
    /// </summary>
    public void Dispose() { try { _p.Kill(); } catch { } }
}

/// <summary>
/// Joining the "server" collection gives this class the collection's one SharedServer, and xUnit
/// runs that collection's tests one at a time.
/// </summary>
[Collection("server")]
public class AiTests(SharedServer s, AiProvider provider) : IClassFixture<AiProvider>
{
    [Fact]
    public void SettingsSealTheKeyAndShowOnlyAHint()
    {
        var url = provider.Url;
        // A model and a long key are saved; reading back must give the same provider, URL and
        // model, plus a hint made of the key's first four and last three characters.
        s.Ok("setu/ai/settings/save", new { provider = "openai", baseUrl = url, model = "m1", apiKey = "sk-test-123456xyz" });
        var st = s.Ok("setu/ai/settings")!;
        Assert.Equal(("openai", url, "m1", "sk-t…xyz"), (st["provider"]!.ToString(), st["baseUrl"]!.ToString(), st["model"]!.ToString(), st["keyHint"]!.ToString()));
        Assert.Null(st["apiKey"]);
        // An empty apiKey on save keeps the stored key, so hasKey stays true.
        s.Ok("setu/ai/settings/save", new { provider = "openai", baseUrl = url, apiKey = "" });
        Assert.True(s.Ok("setu/ai/settings")!["hasKey"]!.GetValue<bool>());
        // The store is opened read-only and without pooling to read the raw kv row. The row must
        // start with enc1: and must not contain the key text.
        using (var c = new SqliteConnection("Data Source=" + Path.Combine(s.Data, "setu.db") + ";Mode=ReadOnly;Pooling=false"))
        {
            c.Open();
            using var cmd = c.CreateCommand(); cmd.CommandText = "SELECT v FROM kv WHERE k = 'ai.settings'";
            var sealedValue = cmd.ExecuteScalar()!.ToString()!;
            Assert.StartsWith("enc1:", sealedValue);
            Assert.DoesNotContain("sk-test", sealedValue);
        }
        // clearKey is the way to remove the key, and afterwards hasKey reads false.
        s.Ok("setu/ai/settings/save", new { provider = "openai", baseUrl = url, clearKey = true });
        Assert.False(s.Ok("setu/ai/settings")!["hasKey"]!.GetValue<bool>());
    }
}

public class AiRouteTests : IClassFixture<AiProvider>, IClassFixture<SharedAiServer>
{
    readonly Server s; readonly string stub; readonly long ds;
    public AiRouteTests(AiProvider p, SharedAiServer server)
    {
        // These settings are saved before each test, so a test that points elsewhere does not
        // affect the next one.
        s = server; stub = p.Url;
        ds = server.Ds;
        s.Ok("setu/ai/settings/save", new { provider = "openai", baseUrl = stub, model = "m1", apiKey = "k" });
    }

    JsonNode Chat(object args) => s.Ok("setu/ai/chat", args)!;

    [Fact]
    public void ChatAnswersInEveryModeWithTheSchema()
    {
        // ping mode needs no data source.
        Assert.Equal("ping", Chat(new { mode = "ping" })["text"]!.ToString());
        var gen = Chat(new { dataSourceId = ds, prompt = "```sql\nSELECT x FROM a\n```" });
        Assert.Equal("SELECT x FROM a", gen["sql"]!.ToString());
        // The schema in the prompt gives one table per line as name(columns), with PK after a key
        // column.
        Assert.Contains("a(x INTEGER PK)\nb(y TEXT)", gen["text"]!.ToString());
        Assert.Contains("SQL to explain:\nSELECT 1", Chat(new { dataSourceId = ds, mode = "explain", sql = "SELECT 1" })["text"]!.ToString());
        Assert.Contains("Error:\nboom", Chat(new { dataSourceId = ds, mode = "fix", sql = "SELEC 1", error = "boom" })["text"]!.ToString());
        // filter mode sends only the named table, so b is present and a is not.
        var filter = Chat(new { dataSourceId = ds, mode = "filter", tableName = "b", prompt = "y is set" })["text"]!.ToString();
        Assert.Contains("b(y TEXT)", filter);
        Assert.DoesNotContain("a(x", filter);
        // explain_table places extra under a sample-rows heading.
        Assert.Contains("Sample rows (tab separated):\n1", Chat(new { dataSourceId = ds, mode = "explain_table", tableName = "a", extra = "1" })["text"]!.ToString());
        Assert.Equal("UPDATE a SET x = 2", Chat(new { dataSourceId = ds, mode = "edit", prompt = "```sql\nUPDATE a SET x = 2\n```" })["sql"]!.ToString());
    }

    [Fact]
    public void StrictFencesTakeOnlySqlAndLooseOnesTheFirstFence()
    {
        // There are two fences: the first is tagged ddl and the second sql.
        const string fences = "```ddl\nCREATE INDEX i ON a(x)\n```\n```sql\nSELECT x FROM a WHERE x > 0\n```";
        // doctor takes only the fence tagged sql and skips the ddl one.
        Assert.Equal("SELECT x FROM a WHERE x > 0", Chat(new { dataSourceId = ds, mode = "doctor", sql = "SELECT x FROM a", extra = fences })["sql"]!.ToString());
        // edit takes the first fence whatever its tag, and the default mode also accepts an
        // untagged fence.
        Assert.Equal("CREATE INDEX i ON a(x)", Chat(new { dataSourceId = ds, mode = "edit", prompt = fences })["sql"]!.ToString());
        Assert.Equal("SELECT 3", Chat(new { dataSourceId = ds, prompt = "```\nSELECT 3\n```" })["sql"]!.ToString());
        // When no fence comes back, doctor gives an empty string for sql rather than null.
        Assert.Equal("", Chat(new { dataSourceId = ds, mode = "doctor", sql = "SELECT 1" })["sql"]!.ToString());
    }

    [Fact]
    public void TheAgentTalksUntilFinal()
    {
        // A reply with a fence but no FINAL: marker gives the SQL with final set to false.
        var turn = s.Ok("setu/ai/agent", new { dataSourceId = ds, messages = new[] { new { role = "user", content = "Checking.\n```sql\nSELECT COUNT(*) FROM a\n```" } } })!;
        Assert.Equal(("SELECT COUNT(*) FROM a", false), (turn["sql"]!.ToString(), turn["final"]!.GetValue<bool>()));
        // With FINAL: in the last message, the turn comes back with final set to true.
        turn = s.Ok("setu/ai/agent", new { dataSourceId = ds, messages = new[] { new { role = "user", content = "how many?" }, new { role = "assistant", content = "```sql\nSELECT 1\n```" }, new { role = "user", content = "FINAL: two rows" } } })!;
        Assert.True(turn["final"]!.GetValue<bool>());
        Assert.Equal("No question given.", s.Call("setu/ai/agent", new { dataSourceId = ds, messages = Array.Empty<object>() })["errorMessage"]!.ToString());
    }

    [Fact]
    public void PlansKeepOneStatementAStepDropDdlAndMarkWrites()
    {
        // The plan has five steps: a select of two statements, a DROP, a lower-case ALTER with a
        // leading space, an UPDATE and an empty step.
        var goal = "{\"summary\": \"tidy\", \"steps\": [{\"title\": \"look\", \"sql\": \"SELECT * FROM a; SELECT 2\"}, {\"title\": \"drop\", \"sql\": \"DROP TABLE b\"}, {\"title\": \"alter\", \"sql\": \" alter table a add z int\"}, {\"title\": \"fix\", \"sql\": \"UPDATE a SET x = 1 WHERE x = 2\"}, {\"title\": \"empty\", \"sql\": \"\"}]}";
        var plan = s.Ok("setu/agent/plan", new { dataSourceId = ds, goal })!;
        Assert.Equal("tidy", plan["summary"]!.ToString());
        // Only look and fix remain. look is cut to its first statement and marked as not a write.
        // DROP and ALTER are removed as DDL whatever their case or spacing, the empty step is
        // removed, and the UPDATE is marked as a write.
        Assert.Equal("[{\"title\":\"look\",\"sql\":\"SELECT * FROM a\",\"write\":false},{\"title\":\"fix\",\"sql\":\"UPDATE a SET x = 1 WHERE x = 2\",\"write\":true}]", plan["steps"]!.ToJsonString());
        Assert.Contains("did not return a plan", s.Call("setu/agent/plan", new { dataSourceId = ds, goal = "no json here" })["errorMessage"]!.ToString());
    }

    [Fact]
    public void DryRunsRollBackAndShowTheRowsTheyTouch()
    {
        // Only x = 2 meets x >= 2, so affected is 1 and before holds that single row.
        var dry = s.Ok("setu/agent/dry", new { dataSourceId = ds, sql = "UPDATE a SET x = x + 10 WHERE x >= 2" })!;
        Assert.Equal(1, dry["affected"]!.GetValue<int>());
        Assert.Equal(new[] { "2" }, Server.Rows(dry["before"]).Select(r => r[0]));
        // The count of x < 10 is still 2 afterwards. Had the +10 been kept, the 2 would be 12 and
        // the count would be 1.
        Assert.Equal(2, s.Ok("rdb/dml/count", new { dataSourceId = ds, sql = "SELECT x FROM a WHERE x < 10" })!.GetValue<long>());
        Assert.Contains("cannot be previewed", s.Ok("setu/agent/dry", new { dataSourceId = ds, sql = "CREATE TABLE c(z)" })!["note"]!.ToString());
        // A masked connection's preview is masked, and text of two statements is not run.
        var m = Engines.NewSqlite(s, "CREATE TABLE m(id INTEGER, email TEXT); INSERT INTO m VALUES (1, 'asha@example.com')");
        s.Ok("connection/datasource/update", new { id = m, opts = new { mask = true } });
        // The before rows go through the connection's mask, so the email's local part is cut to
        // its first letter followed by dots.
        Assert.Equal("a•••@example.com", Server.Rows(s.Ok("setu/agent/dry", new { dataSourceId = m, sql = "DELETE FROM m WHERE id = 1" })!["before"])[0][1]);
        // Text with two statements is refused for preview, and the next line confirms the CREATE
        // never ran.
        Assert.Contains("cannot be previewed", s.Ok("setu/agent/dry", new { dataSourceId = m, sql = "DELETE FROM m WHERE id = 1; CREATE TABLE gone(z)" })!["note"]!.ToString());
        Assert.False(s.Call("rdb/dml/count", new { dataSourceId = m, tableName = "gone" })["success"]!.GetValue<bool>());
        Assert.Equal("Only changes need a dry run.", s.Call("setu/agent/dry", new { dataSourceId = ds, sql = "SELECT * FROM a" })["errorMessage"]!.ToString());
    }

    [Fact]
    public void ProvidersAnswerOrFailWithTheirMessage()
    {
        // The same routes work with provider anthropic against the same script.
        s.Ok("setu/ai/settings/save", new { provider = "anthropic", baseUrl = stub, apiKey = "k" });
        Assert.Equal("hello", s.Ok("setu/ai/agent", new { dataSourceId = ds, messages = new[] { new { role = "user", content = "hello" } } })!["text"]!.ToString());
        // A provider error is passed on with its status code and the provider's own message.
        Assert.Contains("AI provider returned 400: messages: at least one user message is required",
            s.Call("setu/ai/agent", new { dataSourceId = ds, messages = new[] { new { role = "assistant", content = "hi" } } })["errorMessage"]!.ToString());
        s.Ok("setu/ai/settings/save", new { provider = "anthropic", baseUrl = stub, clearKey = true });
        // With the key cleared, and then with an empty baseUrl, both providers refuse before
        // sending anything.
        Assert.StartsWith("No API key set", s.Call("setu/ai/chat", new { mode = "ping" })["errorMessage"]!.ToString());
        s.Ok("setu/ai/settings/save", new { provider = "openai", baseUrl = "" });
        Assert.StartsWith("No API key set", s.Call("setu/ai/chat", new { mode = "ping" })["errorMessage"]!.ToString());
        // A free port with nothing listening gives a connection failure whose message names the
        // full /chat/completions URL.
        var closed = "http://127.0.0.1:" + Server.FreePort();
        s.Ok("setu/ai/settings/save", new { provider = "openai", baseUrl = closed });
        Assert.StartsWith("Could not reach the AI provider (" + closed + "/chat/completions)", s.Call("setu/ai/chat", new { mode = "ping" })["errorMessage"]!.ToString());
    }

    [Fact]
    public void GlossaryTermsReachThePrompts()
    {
        s.Ok("setu/doc/save", new { kind = "metric", doc = new { name = "Revenue", type = "measure", expr = "SUM(x)", description = "money in" } });
        var port = Server.FreePort();
        // A one-request listener captures the request body and answers in the
        // choices/message/content shape.
        using var listener = new HttpListener();
        listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        listener.Start();
        var seen = Task.Run(() =>
        {
            var ctx = listener.GetContext();
            var body = new StreamReader(ctx.Request.InputStream).ReadToEnd();
            var reply = Encoding.UTF8.GetBytes("{\"choices\":[{\"message\":{\"content\":\"```sql\\nSELECT {{Revenue}} FROM a\\n```\"}}]}");
            ctx.Response.ContentType = "application/json";
            ctx.Response.OutputStream.Write(reply); ctx.Response.Close();
            return body;
        });
        s.Ok("setu/ai/settings/save", new { provider = "openai", baseUrl = "http://127.0.0.1:" + port, apiKey = "k" });
        // The reply's {{Revenue}} placeholder comes back unchanged in sql.
        Assert.Equal("SELECT {{Revenue}} FROM a", Chat(new { dataSourceId = ds, prompt = "revenue" })["sql"]!.ToString());
        // The first message sent is the system prompt, and it lists each glossary term as name
        // (type) = expression — description.
        var system = JsonNode.Parse(seen.Result)!["messages"]![0]!["content"]!.ToString();
        Assert.Contains("- Revenue (measure) = SUM(x) — money in", system);
        // Settings point back at the script, since the listener served only one request.
        s.Ok("setu/ai/settings/save", new { provider = "openai", baseUrl = stub, apiKey = "k" });
    }
}

/// <summary>A server of its own for the assistant's routes, with a SQLite file holding a(x) and b(y).</summary>
public sealed class SharedAiServer : Server
{
    public readonly long Ds;
    /// <summary>
    /// The table and rows created here are the ones the schema, count and dry-run asserts in
    /// AiRouteTests rely on.
    /// </summary>
    public SharedAiServer() : base(null, null) => Ds = Engines.NewSqlite(this, "CREATE TABLE a(x INTEGER PRIMARY KEY); CREATE TABLE b(y TEXT); INSERT INTO a VALUES (1), (2);");
}
