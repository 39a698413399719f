using System.Data.Common;
using MySqlConnector;

namespace Setu.Server;

/// <summary>The MySQL family (MySQL, MariaDB, TiDB, Doris, StarRocks): databases hold tables, read from information_schema.</summary>
public class MySqlDialect : Dialect
{
    public MySqlDialect(string code, string name)
    {
        // SupportSchema stays unset, so databases play the part of schemas here. The queries below
        // filter by database only.
        Code = code; Name = name; DefaultPort = 3306; SupportDatabase = true; UrlSample = "jdbc:mysql://localhost:3306/mydb";
    }
    public override HashSet<string> SystemDatabases => new(StringComparer.OrdinalIgnoreCase) { "information_schema", "mysql", "performance_schema", "sys" };

    public override DbConnection Create(ConnInfo ci, string? database)
    {
        // The port is converted to uint for the builder, and zero or less falls back to 3306.
        // ConnectionTimeout is in seconds.
        var b = new MySqlConnectionStringBuilder { Server = ci.Host, Port = (uint)(ci.Port > 0 ? ci.Port : DefaultPort), UserID = ci.User ?? "", Password = ci.Password ?? "", ConnectionTimeout = 15 };
        switch (ci.Ssl)
        {
            case "disable": b.SslMode = MySqlSslMode.None; break;
            case "require": b.SslMode = MySqlSslMode.Required; break;
            case "verify-ca": b.SslMode = MySqlSslMode.VerifyCA; break;
            case "verify-full": b.SslMode = MySqlSslMode.VerifyFull; break;
        }
        // The CA file is passed whatever the Ssl mode is.
        if (!string.IsNullOrEmpty(ci.CaPath)) b.SslCa = ci.CaPath;
        var db = string.IsNullOrEmpty(database) ? ci.Database : database;
        if (!string.IsNullOrEmpty(db)) b.Database = db;
        return new MySqlConnection(b.ConnectionString);
    }

    public override string Quote(string id) => "`" + id.Replace("`", "``") + "`";
    /// <summary>
    /// Example: db "shop" and table "orders" give `shop`.`orders`. With no db, the bare name
    /// resolves in the connection's current database.
    /// </summary>
    public override string Qualified(string? db, string? schema, string table) => (string.IsNullOrEmpty(db) ? "" : Quote(db) + ".") + Quote(table);

    // With no database given, the connection's current one is read.
    const string Db = "COALESCE(@d, DATABASE())";

    /// <summary>
    /// System databases are listed too.
    /// </summary>
    public override List<string> Databases(DbConnection c) => Q.Query(c, "SELECT schema_name AS name FROM information_schema.schemata ORDER BY schema_name").Select(r => Q.Str(r, "name")!).ToList();

    /// <summary>table_rows is the engine's estimate for InnoDB tables, not an exact count.</summary>
    public override List<TableInfo> Tables(DbConnection c, string? db, string? schema)
        => Q.Query(c, "SELECT table_name AS name, table_comment AS cmt, table_rows AS nrows FROM information_schema.tables WHERE table_schema = " + Db + " AND table_type = 'BASE TABLE' ORDER BY table_name", "@d", db)
            .Select(r => new TableInfo { Name = Q.Str(r, "name")!, Comment = Q.Str(r, "cmt") is { Length: > 0 } s ? s : null, Rows = Q.Int(r, "nrows") }).ToList();

    public override List<string> Views(DbConnection c, string? db, string? schema)
        => Q.Query(c, "SELECT table_name AS name FROM information_schema.views WHERE table_schema = " + Db + " ORDER BY table_name", "@d", db).Select(r => Q.Str(r, "name")!).ToList();

    /// <summary>
    /// NULLIF turns a default stored as the text NULL into a real null. len takes the character
    /// length, else the numeric precision, so decimal(10,2) gives Size 10 and Scale 2. Empty
    /// comments become null.
    /// </summary>
    public override List<ColInfo> Columns(DbConnection c, string? db, string? schema, string table) => Q.Query(c,
        "SELECT column_name AS name, column_type AS ctype, data_type AS dtype, is_nullable AS nullable, NULLIF(column_default, 'NULL') AS def, extra, column_key AS ckey, column_comment AS cmt,\n" +
        " ordinal_position AS pos, COALESCE(character_maximum_length, numeric_precision) AS len, numeric_scale AS scale\n" +
        "FROM information_schema.columns WHERE table_schema = " + Db + " AND table_name = @t ORDER BY ordinal_position", "@d", db, "@t", table)
        .Select(r => new ColInfo
        {
            Name = Q.Str(r, "name")!, ColumnType = Q.Str(r, "ctype"), TypeName = Q.Str(r, "dtype"), Nullable = Q.Str(r, "nullable") == "YES", Default = Q.Str(r, "def"),
            PrimaryKey = Q.Str(r, "ckey") == "PRI", AutoIncrement = (Q.Str(r, "extra") ?? "").Contains("auto_increment", StringComparison.OrdinalIgnoreCase),
            Comment = Q.Str(r, "cmt") is { Length: > 0 } s ? s : null, Position = Q.Int(r, "pos") ?? 0, Size = Q.Int(r, "len"), Scale = Q.Int(r, "scale"),
        }).ToList();

    /// <summary>
    /// non_unique = 0 yields 1 for unique indexes, and the primary key index is named PRIMARY.
    /// seq_in_index keeps the key column order.
    /// </summary>
    public override List<IdxInfo> Indexes(DbConnection c, string? db, string? schema, string table) => Q.Query(c,
        "SELECT index_name AS name, column_name AS col, non_unique = 0 AS uniq, index_name = 'PRIMARY' AS prim FROM information_schema.statistics WHERE table_schema = " + Db + " AND table_name = @t ORDER BY index_name, seq_in_index", "@d", db, "@t", table)
        .Select(r => new IdxInfo { Name = Q.Str(r, "name")!, Column = Q.Str(r, "col")!, Unique = Q.Bool(r, "uniq"), Primary = Q.Bool(r, "prim") }).ToList();

    /// <summary>
    /// Only key columns that reference a table are foreign keys. ordinal_position keeps the columns
    /// of a composite key in order.
    /// </summary>
    public override List<string[]> ForeignKeys(DbConnection c, string? db, string? schema) => Q.Query(c,
        "SELECT table_name AS t, column_name AS col, referenced_table_name AS rt, referenced_column_name AS rcol, constraint_name AS nm FROM information_schema.key_column_usage WHERE table_schema = " + Db + " AND referenced_table_name IS NOT NULL ORDER BY table_name, constraint_name, ordinal_position", "@d", db)
        .Select(r => new[] { Q.Str(r, "t")!, Q.Str(r, "col")!, Q.Str(r, "rt")!, Q.Str(r, "rcol")!, Q.Str(r, "nm")! }).ToList();

    /// <summary>
    /// For a view, SHOW CREATE TABLE returns a "Create View" column instead, so views work too.
    /// </summary>
    public override string? CreateTableDdl(DbConnection c, string? db, string? schema, string table)
        => Q.Query(c, "SHOW CREATE TABLE " + Qualified(db, schema, table)).Select(r => Q.Str(r, "Create Table") ?? Q.Str(r, "Create View")).FirstOrDefault();
}
