using System.Data.Common;
using Microsoft.Data.Sqlite;

namespace Setu.Server;

/// <summary>SQLite: one file, no databases or schemas; the catalogue is sqlite_master and the pragma functions.</summary>
public class SqliteDialect : Dialect
{
    public SqliteDialect() { Code = "SQLITE"; Name = "SQLite"; UrlSample = "jdbc:sqlite:/path/to/file.db"; }
    public override bool FileBased => true;

    /// <summary>
    /// Only ci.Path reaches the connection string; host, port, user and the database argument play
    /// no part here.
    /// </summary>
    public override DbConnection Create(ConnInfo ci, string? database) => new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = ci.Path }.ConnectionString);

    /// <summary>
    /// The ESCAPE clause makes the underscore literal, so internal tables such as sqlite_sequence
    /// are hidden while a user table named sqliteX stays in the list.
    /// </summary>
    public override List<TableInfo> Tables(DbConnection c, string? db, string? schema)
        => Q.Query(c, "SELECT name FROM sqlite_master WHERE type = 'table' AND name NOT LIKE 'sqlite\\_%' ESCAPE '\\' ORDER BY name").Select(r => new TableInfo { Name = Q.Str(r, "name")! }).ToList();

    public override List<string> Views(DbConnection c, string? db, string? schema)
        => Q.Query(c, "SELECT name FROM sqlite_master WHERE type = 'view' ORDER BY name").Select(r => Q.Str(r, "name")!).ToList();

    // An INTEGER PRIMARY KEY is the rowid itself, so it numbers new rows on its own.
    public override List<ColInfo> Columns(DbConnection c, string? db, string? schema, string table)
    {
        // notnull is quoted because it is an SQL keyword, and the aliases nn and def are the keys
        // read below.
        var rows = Q.Query(c, "SELECT cid, name, type, \"notnull\" AS nn, dflt_value AS def, pk FROM pragma_table_info(@t) ORDER BY cid", "@t", table);
        // pk holds a column's place in the key (1, 2, ...). Counting keyed columns first means
        // that with a key over (a, b), pks is 2 and neither column is marked auto-increment.
        var pks = rows.Count(r => Q.Int(r, "pk") > 0);
        // cid counts from 0, so Position counts from 1.
        return rows.Select(r => new ColInfo
        {
            Name = Q.Str(r, "name")!, ColumnType = Q.Str(r, "type"), TypeName = Q.Str(r, "type"), Nullable = !Q.Bool(r, "nn"), Default = Q.Str(r, "def"),
            PrimaryKey = Q.Int(r, "pk") > 0, AutoIncrement = pks == 1 && Q.Int(r, "pk") > 0 && string.Equals(Q.Str(r, "type"), "INTEGER", StringComparison.OrdinalIgnoreCase),
            Position = (Q.Int(r, "cid") ?? 0) + 1,
        }).ToList();
    }

    // A rowid primary key has no index of its own; it is listed as the index PRIMARY.
    public override List<IdxInfo> Indexes(DbConnection c, string? db, string? schema, string table) => Q.Query(c,
        "SELECT il.name AS name, ii.name AS col, il.\"unique\" AS uniq, il.origin = 'pk' AS prim FROM pragma_index_list(@t) il JOIN pragma_index_info(il.name) ii\n" +
        "UNION ALL SELECT 'PRIMARY', name, 1, 1 FROM pragma_table_info(@t) WHERE pk > 0 AND NOT EXISTS (SELECT 1 FROM pragma_index_list(@t) WHERE origin = 'pk')", "@t", table)
        .Select(r => new IdxInfo { Name = Q.Str(r, "name")!, Column = Q.Str(r, "col")!, Unique = Q.Bool(r, "uniq"), Primary = Q.Bool(r, "prim") }).ToList();

    // A reference without a column names the referenced table's primary key.
    public override List<string[]> ForeignKeys(DbConnection c, string? db, string? schema) => Q.Query(c,
        "SELECT m.name AS t, f.\"from\" AS col, f.\"table\" AS rt, COALESCE(f.\"to\", (SELECT p.name FROM pragma_table_info(f.\"table\") p WHERE p.pk = 1)) AS rcol, 'fk_' || m.name || '_' || f.id AS nm\n" +
        "FROM sqlite_master m JOIN pragma_foreign_key_list(m.name) f WHERE m.type = 'table' ORDER BY m.name, f.id, f.seq")
        .Select(r => new[] { Q.Str(r, "t")!, Q.Str(r, "col")!, Q.Str(r, "rt")!, Q.Str(r, "rcol")!, Q.Str(r, "nm")! }).ToList();

    /// <summary>
    /// Views are matched too, and the stored text gets a closing semicolon. A name with no entry
    /// yields null through FirstOrDefault.
    /// </summary>
    public override string? CreateTableDdl(DbConnection c, string? db, string? schema, string table)
        => Q.Query(c, "SELECT sql FROM sqlite_master WHERE type IN ('table', 'view') AND name = @t", "@t", table).Select(r => Q.Str(r, "sql") + ";").FirstOrDefault();
}
