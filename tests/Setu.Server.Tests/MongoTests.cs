/*
 * Integration tests for the MONGODB connection type. MongoStandIn starts a node server on a free
 * loopback port once for this test class and waits until it accepts TCP connections. The shared
 * server of the "server" collection then connects to it. Each test makes its own database through
 * Connect, sends shell-style or SQL text through Run to rdb/dml/execute, and reads the one
 * statement result through Table or Column, which both drop the row-number column. The tests cover
 * browsing, paging, shell reads and writes, read-only refusal, counts over cursors and how
 * documents become columns.
 */
using System.Diagnostics;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using Xunit;

namespace Setu.Server.Tests;

/// <summary>The MongoDB stand-in (stubs/mongo/server.js, its npm packages installed by tests/services.sh) on a free loopback port.</summary>
public sealed class MongoStandIn : IDisposable
{
    /// <summary>
    /// The port is picked before node starts and is handed to it as a command-line argument, so the
    /// constructor below and every test use the same number.
    /// </summary>
    public readonly int Port = Server.FreePort();
    readonly Process _p;

    public MongoStandIn()
    {
        var psi = new ProcessStartInfo("node") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        psi.ArgumentList.Add(Path.Combine(Server.Root, "stubs", "mongo", "server.js"));
        psi.ArgumentList.Add(Port.ToString());
        _p = Process.Start(psi)!;
        // Polls every 100 ms for up to 20 seconds and stops at the first TCP connection that
        // succeeds. The exception filter swallows failures only while the deadline is ahead and
        // node is still running. After that, the connect exception escapes the constructor and the
        // fixture fails.
        for (var until = DateTime.UtcNow.AddSeconds(20); ; Thread.Sleep(100))
        {
            try { using var c = new TcpClient("127.0.0.1", Port); break; }
            catch when (DateTime.UtcNow < until && !_p.HasExited) { }
        }
    }

    /// <summary>
    /// Any exception from Kill, such as when node has already exited, is ignored.
    /// </summary>
    public void Dispose() { try { _p.Kill(); } catch { } }
}

/// <summary>
/// The collection attribute shares one SharedServer with the other "server" tests, and
/// IClassFixture gives every test in this class the same MongoStandIn.
/// </summary>
[Collection("server")]
public class MongoTests(SharedServer s, MongoStandIn m) : IClassFixture<MongoStandIn>
{
    /// <summary>A MONGODB connection to a database of its own on the stand-in.</summary>
    (long Id, string Db) Connect(string policy = "full")
    {
        // The new name is used as both the database name and the alias suffix, so each test reads
        // and writes a database of its own.
        var db = Engines.NewName();
        // Both the id and the database name are returned because Run needs the two together. The
        // policy goes through opts, and "readonly" is the value
        // AReadOnlyConnectionRefusesShellWrites passes.
        return (s.Connect(new { type = "MONGODB", alias = "mongo " + db, host = "127.0.0.1", port = m.Port.ToString(), database = db, opts = new { policy } }), db);
    }

    /// <summary>
    /// Ok checks only the outer answer, so a statement that fails still comes back here with its
    /// own success false. Single asserts that the text gave exactly one statement result.
    /// </summary>
    JsonNode Run((long Id, string Db) c, string sql) => s.Ok("rdb/dml/execute", new { dataSourceId = c.Id, databaseName = c.Db, sql })!.AsArray().Single()!;

    /// <summary>The header names and text cells of one result, without the row-number column.</summary>
    (string[] Cols, List<List<string?>> Rows) Table(JsonNode r)
    {
        Assert.True(r["success"]!.GetValue<bool>(), r["message"]?.ToString());
        // Skip(1) drops the row-number header, which matches Server.Rows dropping the first cell
        // of each row.
        return (r["headerList"]!.AsArray().Skip(1).Select(h => h!["name"]!.ToString()).ToArray(), Server.Rows(r));
    }

    /// <summary>
    /// Takes the first cell of each row and turns a null into an empty string.
    /// </summary>
    string[] Column((long Id, string Db) c, string sql) => Table(Run(c, sql)).Rows.Select(r => r[0] ?? "").ToArray();

    [Fact]
    public void DatabasesCollectionsAndSampledFieldsAreBrowsed()
    {
        Assert.True(s.Call("connection/datasource/pre_connect", new { type = "MONGODB", host = "127.0.0.1", port = m.Port.ToString() })["success"]!.GetValue<bool>());
        var c = Connect();
        // "age" is an Int32 in one document, a String in another and missing in the third, which
        // is why the column list below reports it as "mixed".
        Run(c, "db.people.insertMany([{_id: 1, name: \"ann\", age: 30}, {_id: 2, name: \"bob\", age: \"old\"}, {_id: 3, name: \"cy\"}])");
        Run(c, "db.pets.insertOne({name: \"rex\"})");

        var dbs = s.Ok("rdb/database/list", new { dataSourceId = c.Id })!.AsArray();
        Assert.Equal(new[] { "admin", "config", "local" }, dbs.Where(d => d!["system"]!.GetValue<bool>()).Select(d => d!["name"]!.ToString()));
        Assert.False(dbs.Single(d => d!["name"]!.ToString() == c.Db)!["system"]!.GetValue<bool>());
        var tables = new JsonNodeList(s.Ok("rdb/table/list", new { dataSourceId = c.Id, databaseName = c.Db }));
        Assert.Equal(new[] { "people 3", "pets 1" }, tables.Select(t => t!["name"] + " " + t["rows"]));
        var cols = new JsonNodeList(s.Ok("rdb/table/column_list", new { dataSourceId = c.Id, databaseName = c.Db, tableName = "people" }));
        // _id is the key column, and the type shown for each field comes from the sampled
        // documents.
        Assert.Equal(new[] { "_id Int32 key", "name String", "age mixed" }, cols.Select(k => k!["name"] + " " + k["columnType"] + (k["primaryKey"]!.GetValue<bool>() ? " key" : "")));

        JsonNode Page(int pageNo) => s.Ok("rdb/dml/execute_table", new { dataSourceId = c.Id, databaseName = c.Db, tableName = "people", pageNo, pageSize = 2 })!.AsArray().Single()!;
        string Ids(JsonNode page) => string.Join(" ", Server.Rows(page).Select(r => r[0])) + (page["hasNextPage"]!.GetValue<bool>() ? " and more" : "");
        // With 3 documents and pageSize 2, page 1 holds ids 1 and 2 with hasNextPage true, and
        // page 2 holds only id 3.
        Assert.Equal(("1 2 and more", "3"), (Ids(Page(1)), Ids(Page(2))));
        Assert.Equal(3, s.Ok("rdb/dml/count", new { dataSourceId = c.Id, databaseName = c.Db, tableName = "people" })!.GetValue<long>());
    }

    [Fact]
    public void ShellCommandsReadAndWriteAndMalformedOnesAreAnswered()
    {
        var c = Connect();
        Assert.Equal(new[] { "1" }, Column(c, "db.o.insertOne({_id: 1, who: \"ann\", amount: 10, tags: [\"a\", \"b\"]})"));
        Assert.Equal(new[] { "3" }, Column(c, "db.o.insertMany([{_id: 2, who: \"bob\", amount: 20}, {_id: 3, who: \"cy\", amount: 5, tags: [\"b\"]}, {_id: 4, who: \"dee\", amount: 7.5}])"));
        // Amounts 10, 20, 5 and 7.5 filtered by >= 7 leave 10, 20 and 7.5. Sorting descending and
        // skipping 1 leaves 10 and 7.5, which are ids 1 and 4. Column 0 is _id because the
        // projection keeps it, so the names are read from column 1.
        Assert.Equal(new[] { "ann", "dee" }, Table(Run(c, "db.o.find({amount: {$gte: 7}}, {who: 1}).sort({amount: -1}).skip(1).limit(2)")).Rows.Select(r => r[1]));
        // Amounts below 8 match ids 3 and 4, and the test expects the first of them. _id: 0 makes
        // "who" the first column.
        Assert.Equal(new[] { "cy" }, Column(c, "db.o.findOne({amount: {$lt: 8}}, {_id: 0, who: 1})"));
        // The sum is 10 + 20 + 5 + 7.5 = 42.5. Column 0 holds the null group _id, so the total is
        // read from column 1.
        Assert.Equal(new[] { "42.5" }, Table(Run(c, "db.o.aggregate([{$group: {_id: null, total: {$sum: \"$amount\"}}}])")).Rows.Select(r => r[1]));
        Assert.Equal(new[] { "2" }, Column(c, "db.o.countDocuments({amount: {$gt: 9}})"));
        Assert.Equal(new[] { "a", "b" }, Column(c, "db.o.distinct(\"tags\")"));
        Assert.Equal(new[] { "1" }, Column(c, "db.o.updateOne({_id: 1}, {$set: {who: \"ana\"}})"));
        // Every amount goes up by 1, to 11, 21, 6 and 8.5. The deletes below count against these
        // new values.
        Assert.Equal(new[] { "4" }, Column(c, "db.o.updateMany({}, {$inc: {amount: 1}})"));
        Assert.Equal(new[] { "1" }, Column(c, "db.o.deleteOne({amount: {$gt: 1}})"));
        // Of the three documents left, the 6 and the 8.5 are below 10. That leaves only _id 2 with
        // amount 21, which the SQL forms below then read.
        Assert.Equal(new[] { "2" }, Column(c, "db.o.deleteMany({amount: {$lt: 10}})"));
        Assert.Equal(new[] { "o" }, Column(c, "show collections"));
        Assert.Equal(new[] { "1" }, Column(c, "SELECT COUNT(*) FROM o"));
        Assert.Equal(new[] { "2 bob 21" }, Table(Run(c, "SELECT * FROM o LIMIT 5 OFFSET 0")).Rows.Select(r => string.Join(" ", r)));

        // The unclosed brace is answered as a failed statement result with a message, not as a
        // failed request.
        var bad = Run(c, "db.o.find({who: \"x\"");
        Assert.Equal((false, "Brackets do not match in the query."), (bad["success"]!.GetValue<bool>(), bad["message"]!.ToString()));
        // A method the shell form does not know is answered with usage help.
        Assert.StartsWith("Write MongoDB queries like", Run(c, "db.o.frob({})")["message"]!.ToString());
    }

    [Fact]
    public void AReadOnlyConnectionRefusesShellWrites()
    {
        var c = Connect("readonly");
        var r = Run(c, "db.o.insertOne({a: 1})");
        // The write comes back refused, and the count after it shows nothing was inserted.
        Assert.Contains("read-only", r["message"]!.ToString());
        Assert.Equal(new[] { "0" }, Column(c, "db.o.countDocuments({})"));
    }

    [Fact]
    public void CountsAndSelectsBecomeDriverCallsCursorsChainAndDocumentsFlatten()
    {
        var c = Connect();
        Run(c, "db.big.insertMany([" + string.Join(", ", Enumerable.Range(1, 1005).Select(i => "{n: " + i + "}")) + "])");
        // With no $limit in the pipeline, the count seen through the subquery is 1000 of the 1005
        // documents. An explicit $limit of 2000 gives all 1005.
        Assert.Equal(new[] { "1000" }, Column(c, "SELECT COUNT(*) FROM (db.big.aggregate([{$match: {}}])) t"));
        Assert.Equal(new[] { "1005" }, Column(c, "SELECT COUNT(*) AS n FROM (db.big.aggregate([{$match: {}}, {$limit: 2000}])) t"));
        Assert.Equal(new[] { "1000" }, Column(c, "SELECT COUNT(*) FROM (db.big.find({})) t"));
        // A plain collection name counts all 1005 documents.
        Assert.Equal(new[] { "1005" }, Column(c, "SELECT COUNT(*) FROM \"big\""));
        // Column 0 is _id, so the n values 4 and 5, at offset 3 and limit 2, are read from column
        // 1.
        Assert.Equal(new[] { "4", "5" }, Table(Run(c, "SELECT * FROM big LIMIT 2 OFFSET 3")).Rows.Select(r => r[1]));
        Assert.Equal(new[] { "1005", "1004" }, Column(c, "db.big.find({}).project({n: 1, _id: 0}).sort({n: -1}).limit(2).toArray()"));
        // n > 1000 matches 1001 to 1005. Sorted descending and skipped by 2, the first is 1003,
        // and the result holds one row even though limit is 5.
        Assert.Equal(new[] { "1003" }, Column(c, "db.big.findOne({n: {$gt: 1000}}, {_id: 0}).sort({n: -1}).skip(2).limit(5)"));

        Run(c, "db.mix.insertMany([{b: 1, _id: \"x\"}, {_id: \"y\", c: {d: [1, 2]}, b: null}])");
        // The two documents list their fields in different orders and with different fields. The
        // columns are their union with _id first, a missing or null field becomes a null cell, and
        // a nested document is shown as text.
        var (cols, rows) = Table(Run(c, "db.mix.find({})"));
        Assert.Equal(new[] { "_id", "b", "c" }, cols);
        Assert.Equal(new[] { "x", "1", null }, rows[0]);
        Assert.Equal(new[] { "y", null, "{ \"d\" : [1, 2] }" }, rows[1]);
    }
}
