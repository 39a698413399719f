/*
 * Creates a small SQLite file directly, registers it with the shared server as a data source, and
 * checks that the server lists its one table and returns its rows in id order through a SQL
 * statement.
 */
using Microsoft.Data.Sqlite;
using Xunit;

namespace Setu.Server.Tests;

[Collection("server")]
public class StartTests(SharedServer s)
{
    [Fact]
    public void StartedServerRunsSqlOnASqliteFile()
    {
        var file = Path.Combine(Server.TempDir(), "shop.db");
        // With pooling off, disposing the connection closes the file, so the server opens a
        // finished database and not one still held by the test.
        using (var c = new SqliteConnection("Data Source=" + file + ";Pooling=false"))
        {
            c.Open();
            using var cmd = c.CreateCommand();
            cmd.CommandText = "CREATE TABLE item(id INTEGER PRIMARY KEY, name TEXT); INSERT INTO item VALUES (1, 'pen'), (2, 'ink');";
            cmd.ExecuteNonQuery();
        }
        // The SQLite file is reached through a "jdbc:sqlite:" URL, and the returned id names this
        // data source in the calls that follow.
        var id = s.Connect(new { type = "SQLITE", alias = "shop", url = "jdbc:sqlite:" + file });

        var tables = s.Ok("rdb/table/list", new { dataSourceId = id })!["data"]!.AsArray();
        Assert.Equal(new[] { "item" }, tables.Select(t => t!["name"]!.ToString()));
        var result = s.Ok("rdb/dml/execute", new { dataSourceId = id, sql = "SELECT name FROM item ORDER BY id" })![0];
        Assert.Equal(new[] { "pen", "ink" }, Server.Rows(result).Select(r => r[0]));
    }
}
