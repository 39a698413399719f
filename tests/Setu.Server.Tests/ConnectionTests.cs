/*
 * Exercises the connection routes on one server shared through the "server" collection. It covers
 * the engine and environment lists and creating, updating, colouring, paging and deleting saved
 * connections. It also covers test connections against a live MariaDB, folder placement in the
 * tree, per-connection table pins, and Dialects.Parse on its own. Each test makes its own
 * connections with fresh names, tags or files, so the assertions pick out their own rows. Requests
 * go through s.Ok, which hands back a route's data, or s.Call, whose whole answer keeps the
 * success flag and error message.
 */
using System.Text.Json.Nodes;
using Xunit;

namespace Setu.Server.Tests;

/// <summary>
/// Classes in the "server" collection are handed one SharedServer and, as one xUnit collection, do
/// not run in parallel with each other.
/// </summary>
[Collection("server")]
public class ConnectionTests(SharedServer s)
{
    /// <summary>
    /// Wraps a listing answer: a page object gives its data array, and a bare array is taken as is.
    /// A null or non-array answer throws.
    /// </summary>
    static JsonNodeList L(JsonNode? n) => new(n);

    [Fact]
    public void EnginesEnvironmentsAndSystemIdAreOffered()
    {
        // Keyed by dbType, so ToDictionary throws if an engine is listed twice, and a missing
        // MARIADB or POSTGRESQL entry fails the lookups below.
        var engines = L(s.Ok("database/supported")).ToDictionary(e => e!["dbType"]!.ToString());
        Assert.Contains("SQLITE", engines.Keys);
        Assert.True(engines["MARIADB"]!["supportDatabase"]!.GetValue<bool>());
        Assert.True(engines["POSTGRESQL"]!["supportSchema"]!.GetValue<bool>());
        // Environments come back in the order Dev, Test, Production. The update further down
        // expects environment 3 to read back as Production.
        Assert.Equal(new[] { "Dev", "Test", "Production" }, Engines.Names(L(s.Ok("common/environment/list_all"))));
        // Two calls must give the same systemUuid, so the id is stable across requests.
        Assert.Equal(s.Ok("system")!["systemUuid"]!.ToString(), s.Ok("system")!["systemUuid"]!.ToString());
    }

    [Fact]
    public void ConnectionsAreCreatedListedUpdatedColouredAndDeleted()
    {
        // A fresh tag limits the search below to this test's two connections.
        var tag = Engines.NewName();
        var a = s.Connect(new { type = "SQLITE", alias = tag + " one", url = "jdbc:sqlite:/tmp/x.db" });
        // Given no alias, a connection is named "@" plus its host. The next line checks this, and
        // the tag search relies on it to find this connection.
        var b = s.Connect(new { type = "POSTGRESQL", host = tag + "-host" });
        Assert.Equal("@" + tag + "-host", s.Ok("connection/datasource", new { id = b })!["alias"]!.ToString());

        // The update names only alias and environment. The checks that follow show the url is kept
        // and environment 3 reads back as Production.
        s.Ok("connection/datasource/update", new { id = a, alias = tag + " renamed", environmentId = 3 });
        var got = s.Ok("connection/datasource", new { id = a })!;
        Assert.Equal("Production", got["environment"]!["name"]!.ToString());
        Assert.Equal("jdbc:sqlite:/tmp/x.db", got["url"]!.ToString());
        s.Ok("connection/datasource/identity_color", new { id = a, identityColor = "#ff0000" });
        Assert.Equal("#ff0000", s.Ok("connection/datasource", new { id = a })!["identityColor"]!.ToString());

        // Both connections match the tag, so total is 2. Page 2 with one row per page holds
        // exactly one of them.
        var page = s.Ok("connection/datasource/list", new { searchKey = tag, pageNo = 2, pageSize = 1 })!;
        Assert.Equal(2, page["total"]!.GetValue<long>());
        Assert.Single(page["data"]!.AsArray());

        // Deletion takes the id in the query string. Afterwards the lookup answers with success
        // false instead of a row.
        s.Call("connection/datasource?id=" + a, method: "DELETE");
        Assert.False(s.Call("connection/datasource", new { id = a })["success"]!.GetValue<bool>());
    }

    [Fact]
    public void PreConnectReusesTheSavedPasswordAndReportsTheDriversError()
    {
        // A live MariaDB database from Engines, so pre_connect really logs in.
        var id = Engines.NewMariaDb(s, "CREATE TABLE t(a INT)");
        var saved = s.Ok("connection/datasource", new { id })!.AsObject();
        // An empty password sent with the saved id still connects, so pre_connect fills in the
        // stored password.
        saved["password"] = "";
        s.Ok("connection/datasource/pre_connect", saved);
        // The saved password goes only to the saved host.
        saved["host"] = "localhost";
        // With the host changed, the driver's own message reporting no password used comes back in
        // errorMessage.
        Assert.Contains("using password: NO", s.Call("connection/datasource/pre_connect", saved)["errorMessage"]!.ToString());

        // Without an id there is no stored password to fall back on, so the wrong one is sent and
        // MariaDB refuses it.
        saved.Remove("id"); saved["password"] = "wrong";
        var r = s.Call("connection/datasource/pre_connect", saved);
        Assert.False(r["success"]!.GetValue<bool>());
        Assert.Contains("Access denied", r["errorMessage"]!.ToString());
    }

    /// <summary>
    /// Searches only the top level of the tree, so a connection inside a folder is not found. The
    /// folder checks below depend on that.
    /// </summary>
    static JsonNode? Node(JsonArray tree, long id, string type) => tree.FirstOrDefault(n => n!["type"]!.ToString() == type && n["id"]!.GetValue<long>() == id);

    [Fact]
    public void FoldersHoldConnectionsAndReleaseThemWhenDeleted()
    {
        // namespaces/create answers with the new folder's id itself, not an object.
        var folder = s.Ok("namespaces/create", new { name = "Team" })!.GetValue<long>();
        s.Ok("namespaces/update", new { id = folder, name = "Team A" });
        var a = s.Connect(new { type = "SQLITE", alias = "in folder", url = "jdbc:sqlite:/tmp/a.db" });
        var b = s.Connect(new { type = "SQLITE", alias = "follows", url = "jdbc:sqlite:/tmp/b.db" });
        // Dropping a connection onto a folder moves it into that folder.
        s.Ok("namespaces/update_position", new { dragNode = new { type = "DATA_SOURCE", id = a }, dropToNode = new { type = "NAMESPACE", id = folder } });
        // Dropped onto a connection, a connection joins that one's folder.
        s.Ok("namespaces/update_position", new { dragNode = new { type = "DATA_SOURCE", id = b }, dropToNode = new { type = "DATA_SOURCE", id = a } });

        var tree = s.Ok("namespaces/tree_list")!.AsArray();
        var node = Node(tree, folder, "NAMESPACE")!;
        Assert.Equal("Team A", node["name"]!.ToString());
        // Ids are sorted before comparing, so child order is not tested, but a must be numbered
        // below b.
        Assert.Equal(new[] { a, b }, node["children"]!.AsArray().Select(c => c!["id"]!.GetValue<long>()).OrderBy(i => i));
        // Once in the folder, a no longer stands at the top level.
        Assert.Null(Node(tree, a, "DATA_SOURCE"));

        // Deleting the folder keeps its connections and puts them back at the top level.
        s.Ok("namespaces/delete", new { id = folder });
        tree = s.Ok("namespaces/tree_list")!.AsArray();
        Assert.Null(Node(tree, folder, "NAMESPACE"));
        Assert.NotNull(Node(tree, a, "DATA_SOURCE"));
        Assert.NotNull(Node(tree, b, "DATA_SOURCE"));
    }

    [Fact]
    public void AConnectionWhoseFolderIsGoneStandsAtTheTop()
    {
        // namespaceId names no folder this test made. The tree still lists the connection at the
        // top level instead of dropping it.
        var id = s.Connect(new { type = "SQLITE", alias = "orphan", url = "jdbc:sqlite:/tmp/o.db", namespaceId = 987654 });
        Assert.NotNull(Node(s.Ok("namespaces/tree_list")!.AsArray(), id, "DATA_SOURCE"));
    }

    [Fact]
    public void PinsMatchByConnectionAndTable()
    {
        // Each connection gets its own file with the same two tables, so any difference in listing
        // comes from pins alone.
        const string script = "CREATE TABLE alpha(a); CREATE TABLE zeta(z);";
        var one = Engines.NewSqlite(s, script);
        var two = Engines.NewSqlite(s, script);
        s.Ok("pin/table/add", new { dataSourceId = one, tableName = "zeta" });
        // A pinned table is listed ahead of alphabetical order: zeta, then alpha.
        Assert.Equal(new[] { "zeta", "alpha" }, Engines.Names(L(s.Ok("rdb/table/list", new { dataSourceId = one }))));
        var other = L(s.Ok("rdb/table/list", new { dataSourceId = two }));
        Assert.Equal(new[] { "alpha", "zeta" }, Engines.Names(other));
        // The pin on connection one does not carry over to two, which keeps alphabetical order
        // with nothing pinned.
        Assert.All(other, t => Assert.False(t!["pinned"]!.GetValue<bool>()));

        // Pinning on two and unpinning on one each touch only their own connection.
        s.Ok("pin/table/add", new { dataSourceId = two, tableName = "zeta" });
        s.Ok("pin/table/delete", new { dataSourceId = one, tableName = "zeta" });
        Assert.False(L(s.Ok("rdb/table/list", new { dataSourceId = one })).Single(t => t!["name"]!.ToString() == "zeta")!["pinned"]!.GetValue<bool>());
        Assert.True(L(s.Ok("rdb/table/list", new { dataSourceId = two })).Single(t => t!["name"]!.ToString() == "zeta")!["pinned"]!.GetValue<bool>());
    }

    [Fact]
    public void ParseTakesTheUrlThenDatabaseNameThenTheFields()
    {
        // Parse reads host, port and database from the url first. Fields given separately then
        // replace them, and missing parts take the dialect's defaults.
        var pg = Dialects.Get("POSTGRESQL")!;
        var ci = Dialects.Parse(new JsonObject { ["url"] = "jdbc:postgresql://db1:6000/sales" }, pg);
        Assert.Equal(("db1", 6000, "sales"), (ci.Host, ci.Port, ci.Database));
        // SQL Server's url carries the database as a databaseName property, and with no port
        // given, 1433 is filled in.
        ci = Dialects.Parse(new JsonObject { ["url"] = "jdbc:sqlserver://db1;databaseName=hr" }, Dialects.Get("SQLSERVER")!);
        Assert.Equal(("db1", 1433, "hr"), (ci.Host, ci.Port, ci.Database));
        var oracle = Dialects.Get("ORACLE")!;
        // The dialect's own sample url must parse, giving localhost, 1521 and FREEPDB1.
        ci = Dialects.Parse(new JsonObject { ["url"] = oracle.UrlSample }, oracle);
        Assert.Equal(("localhost", 1521, "FREEPDB1"), (ci.Host, ci.Port, ci.Database));
        // Fields beat the url: db2, 7000 and ops replace db1, 6000 and sales, even with the port
        // arriving as a string.
        ci = Dialects.Parse(new JsonObject { ["url"] = "jdbc:postgresql://db1:6000/sales", ["host"] = "db2", ["port"] = "7000", ["database"] = "ops" }, pg);
        Assert.Equal(("db2", 7000, "ops"), (ci.Host, ci.Port, ci.Database));
        // A port of "0" counts as unset, so PostgreSQL's 5432 is used.
        ci = Dialects.Parse(new JsonObject { ["url"] = "jdbc:postgresql://db1/sales", ["port"] = "0" }, pg);
        Assert.Equal(5432, ci.Port);

        // For file engines Path is the file, and the file: prefix of the SQLite url is dropped.
        Assert.Equal("/data/a.db", Dialects.Parse(new JsonObject { ["url"] = "jdbc:sqlite:file:/data/a.db" }, Dialects.Get("SQLITE")!).Path);
        // With an empty url, DuckDB takes the file path from host.
        Assert.Equal("/data/b.duckdb", Dialects.Parse(new JsonObject { ["url"] = "", ["host"] = "/data/b.duckdb" }, Dialects.Get("DUCKDB")!).Path);
    }
}
