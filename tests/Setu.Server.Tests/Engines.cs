using Microsoft.Data.Sqlite;
using Xunit;

namespace Setu.Server.Tests;

/// <summary>
/// Fresh databases for the tests on the servers that tests/services.sh starts: MariaDB and
/// PostgreSQL on 127.0.0.1 with the user setu / setu, and files for SQLite and DuckDB.
/// </summary>
public static class Engines
{
    public static string NewName() => "t" + Guid.NewGuid().ToString("N")[..10];

    public static object MariaDb(string db, string password = "setu") => new { type = "MARIADB", alias = "maria " + db, url = "jdbc:mysql://127.0.0.1:3306/" + db, user = "setu", password };
    public static object Postgres(string db, object? opts = null) => new { type = "POSTGRESQL", alias = "pg " + db, host = "127.0.0.1", port = "5432", database = db, user = "setu", password = "setu", opts };

    /// <summary>Runs every statement of the script through the server and fails on the first error.</summary>
    public static void Exec(Server s, long id, string script, string? db = null, string? schema = null)
    {
        foreach (var r in s.Ok("rdb/dml/execute", new { dataSourceId = id, sql = script, databaseName = db, schemaName = schema })!.AsArray())
            Assert.True(r!["success"]!.GetValue<bool>(), r["sql"] + ": " + r["message"]);
    }

    /// <summary>A new MariaDB database holding the script's objects, as a saved connection.</summary>
    public static long NewMariaDb(Server s, string script)
    {
        var db = NewName();
        Exec(s, s.Connect(MariaDb("")), "CREATE DATABASE " + db);
        var id = s.Connect(MariaDb(db));
        Exec(s, id, script);
        return id;
    }

    /// <summary>A new PostgreSQL database holding the script's objects, as a saved connection.</summary>
    public static long NewPostgres(Server s, string script, out string db)
    {
        db = NewName();
        Exec(s, s.Connect(Postgres("postgres")), "CREATE DATABASE " + db);
        var id = s.Connect(Postgres(db));
        Exec(s, id, script);
        return id;
    }

    /// <summary>A new SQLite file holding the script's objects, as a saved connection.</summary>
    public static long NewSqlite(Server s, string script, out string file)
    {
        file = Path.Combine(Server.TempDir(), "data.db");
        using (var c = new SqliteConnection("Data Source=" + file + ";Pooling=false"))
        {
            c.Open();
            using var cmd = c.CreateCommand(); cmd.CommandText = script; cmd.ExecuteNonQuery();
        }
        return s.Connect(new { type = "SQLITE", alias = "sqlite " + Path.GetFileName(Path.GetDirectoryName(file)), url = "jdbc:sqlite:" + file });
    }

    public static long NewSqlite(Server s, string script) => NewSqlite(s, script, out _);

    public static string[] Names(JsonNodeList list) => list.Select(n => n!["name"]!.ToString()).ToArray();
}

/// <summary>The items of a listing answer: a page's data or a plain array.</summary>
public sealed class JsonNodeList : List<System.Text.Json.Nodes.JsonNode?>
{
    public JsonNodeList(System.Text.Json.Nodes.JsonNode? n) : base((n is System.Text.Json.Nodes.JsonObject o ? o["data"] : n)!.AsArray()) { }
}
