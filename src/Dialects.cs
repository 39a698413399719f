/*
 * Opens connections and reads catalog metadata for PostgreSQL-family and SQL Server databases, and
 * keeps a registry of dialects plus a parser that turns a JSON data source into ConnInfo. Each
 * dialect turns ConnInfo into a provider connection string, then answers listing queries through
 * Q, mapping rows into TableInfo, ColInfo, IdxInfo or five-element string arrays. A null or empty
 * schema argument falls back to "public" for PostgreSQL and "dbo" for SQL Server. Dialects fills
 * its dictionary once in a static constructor, so every Get returns the same shared instance;
 * Parse reads the URL first and then lets explicit fields override it.
 */
using System.Data.Common;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Npgsql;
using Microsoft.Data.SqlClient;

namespace Setu.Server;

// ---------------- Dialects ----------------

public class PgDialect : Dialect {
  /// <summary>
  /// Code and name are parameters so the one class is registered under several codes (PostgreSQL,
  /// CockroachDB, openGauss, Redshift), all sharing port 5432 and the same connection and catalog
  /// logic.
  /// </summary>
  public PgDialect(string code = "POSTGRESQL", string name = "PostgreSQL") {
    Code = code; Name = name; DefaultPort = 5432; SupportDatabase = true; SupportSchema = true; UrlSample = "jdbc:postgresql://localhost:5432/postgres";
  }
  /// <summary>
  /// A new case-insensitive set is built on each access, so callers can't change the shared
  /// contents.
  /// </summary>
  public override HashSet<string> SystemDatabases => new(StringComparer.OrdinalIgnoreCase) { "postgres", "template0", "template1" };
  public override HashSet<string> SystemSchemas => new(StringComparer.OrdinalIgnoreCase) { "information_schema", "pg_catalog", "pg_toast" };
  public override DbConnection Create(ConnInfo ci, string? database) {
    // A port of zero or less falls back to 5432, null credentials become empty strings, and
    // Timeout is the connect timeout in seconds.
    var b = new NpgsqlConnectionStringBuilder { Host = ci.Host, Port = ci.Port > 0 ? ci.Port : DefaultPort, Username = ci.User ?? "", Password = ci.Password ?? "", Timeout = 15 };
    // An Ssl value matching no case, such as null, leaves SslMode at the builder default;
    // "require" encrypts but also sets TrustServerCertificate, so the server certificate is not
    // validated.
    switch (ci.Ssl) {
      case "disable": b.SslMode = SslMode.Disable; break;
      case "require": b.SslMode = SslMode.Require; b.TrustServerCertificate = true; break;
      case "verify-ca": b.SslMode = SslMode.VerifyCA; break;
      case "verify-full": b.SslMode = SslMode.VerifyFull; break;
    }
    // The CA path is applied only in the two verify modes; with "disable" or "require" it is
    // ignored.
    if (!string.IsNullOrEmpty(ci.CaPath) && (ci.Ssl == "verify-ca" || ci.Ssl == "verify-full")) b.RootCertificate = ci.CaPath;
    // The database argument wins over ci.Database, and "postgres" is used when both are empty,
    // e.g. (null, "") connects to postgres.
    var db = string.IsNullOrEmpty(database) ? ci.Database : database;
    b.Database = string.IsNullOrEmpty(db) ? "postgres" : db;
    return new NpgsqlConnection(b.ConnectionString);
  }
  /// <summary>
  /// Embedded double quotes are doubled: a"b becomes "a""b".
  /// </summary>
  public override string Quote(string id) => "\"" + id.Replace("\"", "\"\"") + "\"";
  /// <summary>
  /// db is ignored because a connection is bound to one database; with no schema the bare table
  /// name is resolved through search_path.
  /// </summary>
  public override string Qualified(string db, string schema, string table) => string.IsNullOrEmpty(schema) ? Quote(table) : Quote(schema) + "." + Quote(table);
  public override List<string> Databases(DbConnection c) => Q.Query(c, "SELECT datname AS name FROM pg_database WHERE NOT datistemplate ORDER BY datname").Select(r => Q.Str(r, "name")!).ToList();
  /// <summary>
  /// The backslash escapes the underscore in LIKE, so only names starting with a literal "pg_" are
  /// dropped; the db argument is unused and the connection's current database is listed.
  /// </summary>
  public override List<string> Schemas(DbConnection c, string? db) => Q.Query(c, "SELECT schema_name AS name FROM information_schema.schemata WHERE schema_name NOT LIKE 'pg\\_%' AND schema_name <> 'information_schema' ORDER BY schema_name").Select(r => Q.Str(r, "name")!).ToList();
  /// <summary>
  /// relkind 'r' and 'p' keep ordinary and partitioned tables; Rows comes from reltuples, the
  /// planner's estimate rather than an exact count.
  /// </summary>
  public override List<TableInfo> Tables(DbConnection c, string? db, string? schema) => Q.Query(c, "SELECT c.relname AS name, obj_description(c.oid) AS cmt, c.reltuples::bigint AS nrows FROM pg_class c JOIN pg_namespace n ON n.oid=c.relnamespace WHERE n.nspname=@s AND c.relkind IN ('r','p') ORDER BY c.relname", "@s", string.IsNullOrEmpty(schema) ? "public" : schema).Select(r => new TableInfo { Name = Q.Str(r, "name")!, Comment = Q.Str(r, "cmt"), Rows = Q.Int(r, "nrows") is { } x ? x : null }).ToList();
  public override List<string> Views(DbConnection c, string? db, string? schema) => Q.Query(c, "SELECT table_name AS name FROM information_schema.views WHERE table_schema=@s ORDER BY table_name", "@s", string.IsNullOrEmpty(schema) ? "public" : schema).Select(r => Q.Str(r, "name")!).ToList();
  public override List<ColInfo> Columns(DbConnection c, string? db, string? schema, string table) => Q.Query(c,
 "SELECT c.column_name AS name, c.data_type AS dtype, c.udt_name AS udt, c.is_nullable AS nullable, c.column_default AS def, c.ordinal_position AS pos,\n c.character_maximum_length AS len, c.numeric_scale AS scale,\n col_description((quote_ident(c.table_schema)||'.'||quote_ident(c.table_name))::regclass::oid, c.ordinal_position) AS cmt,\n EXISTS(SELECT 1 FROM information_schema.table_constraints tc JOIN information_schema.key_column_usage k ON tc.constraint_name=k.constraint_name AND tc.table_schema=k.table_schema\n   WHERE tc.constraint_type='PRIMARY KEY' AND tc.table_schema=c.table_schema AND tc.table_name=c.table_name AND k.column_name=c.column_name) AS pk\nFROM information_schema.columns c WHERE c.table_schema=@s AND c.table_name=@t ORDER BY c.ordinal_position", "@s", string.IsNullOrEmpty(schema) ? "public" : schema, "@t", table).Select(r => {
            var dt = Q.Str(r, "dtype")!; var len = Q.Int(r, "len"); var def = Q.Str(r, "def");
            // Length is appended only when the catalog reports one, e.g. character varying with
            // length 50 gives "character varying(50)", while integer stays "integer"; a default
            // starting with nextval( marks the column as auto-increment.
            return new ColInfo { Name = Q.Str(r, "name")!, ColumnType = len != null ? dt + "(" + len + ")" : dt, TypeName = Q.Str(r, "udt"), Nullable = Q.Str(r, "nullable") == "YES", Default = def, PrimaryKey = Q.Bool(r, "pk"), AutoIncrement = def != null && def.StartsWith("nextval(", StringComparison.OrdinalIgnoreCase), Comment = Q.Str(r, "cmt"), Position = Q.Int(r, "pos") ?? 0, Size = len, Scale = Q.Int(r, "scale") };
          }).ToList();
  /// <summary>
  /// One row per indexed column; array_position on indkey orders columns by their place in the
  /// index, so a two-column index keeps its key order.
  /// </summary>
  public override List<IdxInfo> Indexes(DbConnection c, string? db, string? schema, string table) => Q.Query(c,
 "SELECT i.relname AS name, a.attname AS col, ix.indisunique AS uniq, ix.indisprimary AS prim\nFROM pg_class t JOIN pg_index ix ON t.oid=ix.indrelid JOIN pg_class i ON i.oid=ix.indexrelid JOIN pg_namespace n ON n.oid=t.relnamespace\nJOIN pg_attribute a ON a.attrelid=t.oid AND a.attnum = ANY(ix.indkey) WHERE n.nspname=@s AND t.relname=@t ORDER BY i.relname, array_position(ix.indkey::int2[], a.attnum)", "@s", string.IsNullOrEmpty(schema) ? "public" : schema, "@t", table).Select(r => new IdxInfo { Name = Q.Str(r, "name")!, Column = Q.Str(r, "col")!, Unique = Q.Bool(r, "uniq"), Primary = Q.Bool(r, "prim") }).ToList();
  /// <summary>
  /// unnest pairs conkey and confkey position by position, so a composite key yields one row per
  /// column pair; each array is table, column, referenced table, referenced column, constraint
  /// name.
  /// </summary>
  public override List<string[]> ForeignKeys(DbConnection c, string? db, string? schema) => Q.Query(c,
 "SELECT c.relname AS t, a.attname AS col, r.relname AS rt, ra.attname AS rcol, k.conname AS nm FROM pg_constraint k JOIN pg_namespace n ON n.oid = k.connamespace JOIN pg_class c ON c.oid = k.conrelid JOIN pg_class r ON r.oid = k.confrelid CROSS JOIN unnest(k.conkey, k.confkey) AS u(ak, rk) JOIN pg_attribute a ON a.attrelid = k.conrelid AND a.attnum = u.ak JOIN pg_attribute ra ON ra.attrelid = k.confrelid AND ra.attnum = u.rk WHERE k.contype = 'f' AND n.nspname = @s",
 "@s", string.IsNullOrEmpty(schema) ? "public" : schema).Select(r => new[] { Q.Str(r, "t")!, Q.Str(r, "col")!, Q.Str(r, "rt")!, Q.Str(r, "rcol")!, Q.Str(r, "nm")! }).ToList();
  /// <summary>
  /// Sets search_path so unqualified names resolve in the chosen schema; the name goes through
  /// Quote because it is concatenated into the statement, and an empty schema keeps the
  /// connection's default path.
  /// </summary>
  public override void Prepare(DbConnection c, string? db, string? schema) {
    if (string.IsNullOrEmpty(schema)) return;
    using var cmd = c.CreateCommand(); cmd.CommandText = "SET search_path TO " + Quote(schema); cmd.ExecuteNonQuery();
  }
}

public class MsSqlDialect : Dialect {
  public MsSqlDialect() { Code = "SQLSERVER"; Name = "SQL Server"; DefaultPort = 1433; SupportDatabase = true; SupportSchema = true; UrlSample = "jdbc:sqlserver://localhost:1433;databaseName=master"; }
  public override HashSet<string> SystemDatabases => new(StringComparer.OrdinalIgnoreCase) { "master", "model", "msdb", "tempdb" };
  public override HashSet<string> SystemSchemas => new(StringComparer.OrdinalIgnoreCase) { "sys", "INFORMATION_SCHEMA", "guest", "db_owner", "db_accessadmin", "db_securityadmin", "db_ddladmin", "db_backupoperator", "db_datareader", "db_datawriter", "db_denydatareader", "db_denydatawriter" };
  public override DbConnection Create(ConnInfo ci, string? database) {
    // A host containing a backslash is taken as host\instance and used without a port; otherwise
    // the "host,port" form is built, e.g. host db1 with port 0 gives "db1,1433".
    var b = new SqlConnectionStringBuilder {
      DataSource = ci.Host.Contains("\\") ? ci.Host : ci.Host + "," + (ci.Port > 0 ? ci.Port : DefaultPort),
      TrustServerCertificate = true, ConnectTimeout = 15
    };
    // All azure-* modes force encryption with certificate validation; the password and service
    // principal modes send user and password, interactive and managed send a user only if given,
    // and the default case uses integrated security when no user is set, else a SQL login.
    switch (ci.Auth) {
      case "azure-password":
        b.Authentication = SqlAuthenticationMethod.ActiveDirectoryPassword; b.Encrypt = true; b.TrustServerCertificate = false;
        b.UserID = ci.User ?? ""; b.Password = ci.Password ?? ""; break;
      case "azure-sp":
        b.Authentication = SqlAuthenticationMethod.ActiveDirectoryServicePrincipal; b.Encrypt = true; b.TrustServerCertificate = false;
        b.UserID = ci.User ?? ""; b.Password = ci.Password ?? ""; break;
      case "azure-interactive":
        b.Authentication = SqlAuthenticationMethod.ActiveDirectoryInteractive; b.Encrypt = true; b.TrustServerCertificate = false;
        if (!string.IsNullOrEmpty(ci.User)) b.UserID = ci.User; break;
      case "azure-managed":
        b.Authentication = SqlAuthenticationMethod.ActiveDirectoryManagedIdentity; b.Encrypt = true; b.TrustServerCertificate = false;
        if (!string.IsNullOrEmpty(ci.User)) b.UserID = ci.User; break;
      case "azure-default":
        b.Authentication = SqlAuthenticationMethod.ActiveDirectoryDefault; b.Encrypt = true; b.TrustServerCertificate = false; break;
      default:
        if (string.IsNullOrEmpty(ci.User)) b.IntegratedSecurity = true;
        else { b.UserID = ci.User; b.Password = ci.Password ?? ""; } break;
    }
    // Runs after the auth switch, so it overrides those encryption settings, e.g. azure-password
    // with Ssl "require" ends with TrustServerCertificate true; an unmatched Ssl keeps whatever
    // the auth case set.
    if (ci.Ssl == "disable") b.Encrypt = false;
    else if (ci.Ssl == "require") { b.Encrypt = true; b.TrustServerCertificate = true; }
    else if (ci.Ssl == "verify-ca" || ci.Ssl == "verify-full") { b.Encrypt = true; b.TrustServerCertificate = false; }
    var db = string.IsNullOrEmpty(database) ? ci.Database : database;
    // With no database name InitialCatalog is left unset and the server picks the login's default
    // database.
    if (!string.IsNullOrEmpty(db)) b.InitialCatalog = db;
    return new SqlConnection(b.ConnectionString);
  }
  /// <summary>
  /// Closing brackets are doubled: a]b becomes [a]]b].
  /// </summary>
  public override string Quote(string id) => "[" + id.Replace("]", "]]") + "]";
  /// <summary>
  /// An empty schema is qualified as [dbo]; db is ignored here as in the PostgreSQL dialect.
  /// </summary>
  public override string Qualified(string db, string schema, string table) => (string.IsNullOrEmpty(schema) ? "[dbo]." : Quote(schema) + ".") + Quote(table);
  /// <summary>
  /// OFFSET/FETCH requires ORDER BY, so (SELECT NULL) stands in when no order is given; pageNo is
  /// 1-based and one extra row is fetched, e.g. pageNo 3, pageSize 50 gives OFFSET 100 ROWS FETCH
  /// NEXT 51 ROWS ONLY, and filter and orderClause are inserted as given.
  /// </summary>
  public override string BrowseSql(string db, string? schema, string table, int pageNo, int pageSize, string? orderClause = null, string? filter = null)
    => "SELECT * FROM " + Qualified(db, schema, table) + (string.IsNullOrEmpty(filter) ? "" : " WHERE " + filter) + " ORDER BY " + (string.IsNullOrEmpty(orderClause) ? "(SELECT NULL)" : orderClause) + " OFFSET " + ((pageNo - 1) * pageSize) + " ROWS FETCH NEXT " + (pageSize + 1) + " ROWS ONLY";
  public override List<string> Databases(DbConnection c) => Q.Query(c, "SELECT name FROM sys.databases ORDER BY name").Select(r => Q.Str(r, "name")!).ToList();
  public override List<string> Schemas(DbConnection c, string? db) => Q.Query(c, "SELECT name FROM sys.schemas ORDER BY name").Select(r => Q.Str(r, "name")!).ToList();
  /// <summary>
  /// The comment is the table-level MS_Description extended property (minor_id 0); no row count is
  /// read, so Rows stays unset.
  /// </summary>
  public override List<TableInfo> Tables(DbConnection c, string? db, string? schema) => Q.Query(c, "SELECT t.name AS name, CAST(ep.value AS nvarchar(max)) AS cmt FROM sys.tables t JOIN sys.schemas s ON s.schema_id=t.schema_id LEFT JOIN sys.extended_properties ep ON ep.major_id=t.object_id AND ep.minor_id=0 AND ep.name='MS_Description' WHERE s.name=@s ORDER BY t.name", "@s", string.IsNullOrEmpty(schema) ? "dbo" : schema).Select(r => new TableInfo { Name = Q.Str(r, "name")!, Comment = Q.Str(r, "cmt") }).ToList();
  public override List<string> Views(DbConnection c, string? db, string? schema) => Q.Query(c, "SELECT v.name AS name FROM sys.views v JOIN sys.schemas s ON s.schema_id=v.schema_id WHERE s.name=@s ORDER BY v.name", "@s", string.IsNullOrEmpty(schema) ? "dbo" : schema).Select(r => Q.Str(r, "name")!).ToList();
  /// <summary>
  /// ColInfo.Comment is never filled here; identity is read through COLUMNPROPERTY, and pk is
  /// returned as 1 or 0 for Q.Bool.
  /// </summary>
  public override List<ColInfo> Columns(DbConnection c, string? db, string? schema, string table) => Q.Query(c,
 "SELECT c.COLUMN_NAME AS name, c.DATA_TYPE AS dtype, c.IS_NULLABLE AS nullable, c.COLUMN_DEFAULT AS def, c.ORDINAL_POSITION AS pos,\n c.CHARACTER_MAXIMUM_LENGTH AS len, c.NUMERIC_SCALE AS scale,\n COLUMNPROPERTY(OBJECT_ID(QUOTENAME(c.TABLE_SCHEMA)+'.'+QUOTENAME(c.TABLE_NAME)), c.COLUMN_NAME, 'IsIdentity') AS ident,\n CASE WHEN EXISTS(SELECT 1 FROM INFORMATION_SCHEMA.TABLE_CONSTRAINTS tc JOIN INFORMATION_SCHEMA.KEY_COLUMN_USAGE k ON tc.CONSTRAINT_NAME=k.CONSTRAINT_NAME AND tc.TABLE_SCHEMA=k.TABLE_SCHEMA\n   WHERE tc.CONSTRAINT_TYPE='PRIMARY KEY' AND tc.TABLE_SCHEMA=c.TABLE_SCHEMA AND tc.TABLE_NAME=c.TABLE_NAME AND k.COLUMN_NAME=c.COLUMN_NAME) THEN 1 ELSE 0 END AS pk\nFROM INFORMATION_SCHEMA.COLUMNS c WHERE c.TABLE_SCHEMA=@s AND c.TABLE_NAME=@t ORDER BY c.ORDINAL_POSITION",
      "@s", string.IsNullOrEmpty(schema) ? "dbo" : schema, "@t", table).Select(r => {
        var dt = Q.Str(r, "dtype")!; var len = Q.Int(r, "len");
        // A length of -1 is how the catalog reports max types, so nvarchar with -1 becomes
        // "nvarchar(max)" while nvarchar with 20 becomes "nvarchar(20)".
        return new ColInfo {
          Name = Q.Str(r, "name")!, ColumnType = len != null ? dt + "(" + (len == -1 ? "max" : len.ToString()) + ")" : dt, TypeName = dt,
          Nullable = Q.Str(r, "nullable") == "YES", Default = Q.Str(r, "def"), PrimaryKey = Q.Bool(r, "pk"), AutoIncrement = Q.Bool(r, "ident"),
          Position = Q.Int(r, "pos") ?? 0, Size = len, Scale = Q.Int(r, "scale")
        };
      }).ToList();
  /// <summary>
  /// Rows with a null index name are heaps and are dropped; columns are ordered by key_ordinal
  /// within each index.
  /// </summary>
  public override List<IdxInfo> Indexes(DbConnection c, string? db, string? schema, string table) => Q.Query(c,
 "SELECT i.name AS name, col.name AS col, i.is_unique AS uniq, i.is_primary_key AS prim\nFROM sys.indexes i JOIN sys.index_columns ic ON ic.object_id=i.object_id AND ic.index_id=i.index_id JOIN sys.columns col ON col.object_id=ic.object_id AND col.column_id=ic.column_id\nJOIN sys.tables t ON t.object_id=i.object_id JOIN sys.schemas s ON s.schema_id=t.schema_id WHERE s.name=@s AND t.name=@t AND i.name IS NOT NULL ORDER BY i.name, ic.key_ordinal",
      "@s", string.IsNullOrEmpty(schema) ? "dbo" : schema, "@t", table).Select(r => new IdxInfo { Name = Q.Str(r, "name")!, Column = Q.Str(r, "col")!, Unique = Q.Bool(r, "uniq"), Primary = Q.Bool(r, "prim") }).ToList();
  /// <summary>
  /// Filters on the schema of the constraint itself; OBJECT_NAME returns table names without their
  /// schema.
  /// </summary>
  public override List<string[]> ForeignKeys(DbConnection c, string? db, string? schema) => Q.Query(c,
 "SELECT OBJECT_NAME(fkc.parent_object_id) AS t, pc.name AS col, OBJECT_NAME(fkc.referenced_object_id) AS rt, rc.name AS rcol, fk.name AS nm FROM sys.foreign_key_columns fkc JOIN sys.foreign_keys fk ON fk.object_id = fkc.constraint_object_id JOIN sys.columns pc ON pc.object_id = fkc.parent_object_id AND pc.column_id = fkc.parent_column_id JOIN sys.columns rc ON rc.object_id = fkc.referenced_object_id AND rc.column_id = fkc.referenced_column_id WHERE SCHEMA_NAME(fk.schema_id) = @s",
      "@s", string.IsNullOrEmpty(schema) ? "dbo" : schema).Select(r => new[] { Q.Str(r, "t")!, Q.Str(r, "col")!, Q.Str(r, "rt")!, Q.Str(r, "rcol")!, Q.Str(r, "nm")! }).ToList();
}

public static class Dialects {
  /// <summary>
  /// Keys compare ignoring case, so "postgresql" finds the POSTGRESQL entry.
  /// </summary>
  public static readonly Dictionary<string, Dialect> All = new(StringComparer.OrdinalIgnoreCase);
  static Dialects() {
    // Entries are keyed by Code through the indexer, so a repeated code would replace the earlier
    // dialect rather than throw.
    foreach (var d in new Dialect[] {
      new SqliteDialect(), new MySqlDialect("MYSQL", "MySQL"), new MySqlDialect("MARIADB", "MariaDB"), new MySqlDialect("TIDB", "TiDB"),
      new MySqlDialect("DORIS", "Doris"), new MySqlDialect("STARROCKS", "StarRocks"), new PgDialect("POSTGRESQL", "PostgreSQL"),
      new PgDialect("COCKROACHDB", "CockroachDB"), new PgDialect("OPENGAUSS", "openGauss"),
      new PgDialect("REDSHIFT", "Redshift"), new MsSqlDialect(), new ClickHouseDialect(), new OracleDialect(),
      new SnowflakeDialect(), new DuckDbDialect(), new BigQueryDialect(), new MongoDialect()
    }) All[d.Code] = d;
  }
  /// <summary>
  /// A null or unknown code returns null instead of throwing.
  /// </summary>
  public static Dialect? Get(string? code) => code != null && All.TryGetValue(code, out var d) ? d : null;
  public static ConnInfo Parse(JsonObject ds, Dialect d) {
    var ci = new ConnInfo();
    // Missing JSON keys give null, and url defaults to an empty string so the regex steps below
    // always have input.
    var url = ds["url"]?.ToString() ?? ""; var host = ds["host"]?.ToString(); var port = ds["port"]?.ToString();
    ci.User = ds["user"]?.ToString(); ci.Password = ds["password"]?.ToString();
    if (d.FileBased) {
      // File-based: sqlite / duckdb JDBC URL or plain path
      var p = Regex.Replace(url, "^jdbc:[a-z0-9]+:", "", RegexOptions.IgnoreCase);
      // After prefix removal, "jdbc:sqlite:file:/data/app.db" becomes "/data/app.db"; a plain path
      // passes through unchanged.
      if (p.StartsWith("file:", StringComparison.OrdinalIgnoreCase)) p = p[5..];
      // With no path left in the URL, the host field is used as the file path.
      if (string.IsNullOrWhiteSpace(p)) p = host!;
      ci.Path = p;
      return ci;
    }
    var m = Regex.Match(url, @"^jdbc:[a-z0-9]+:(?:thin:@)?(?://)?([^:/;?]+)(?::(\d+))?(?:/([^?;]*))?", RegexOptions.IgnoreCase);
    if (m.Success) { ci.Host = m.Groups[1].Value; if (m.Groups[2].Success) ci.Port = int.Parse(m.Groups[2].Value); if (m.Groups[3].Success && m.Groups[3].Value != "") ci.Database = m.Groups[3].Value; }
    var dbName = Regex.Match(url, @"databaseName=([^;]+)", RegexOptions.IgnoreCase);
    if (dbName.Success) ci.Database = dbName.Groups[1].Value;
    // Explicit database, host and port fields override anything taken from the URL, and a port
    // still zero after both steps becomes the dialect default.
    var database = ds["database"]?.ToString(); if (!string.IsNullOrWhiteSpace(database)) ci.Database = database;
    if (!string.IsNullOrWhiteSpace(host)) ci.Host = host!;
    if (int.TryParse(port, out var po) && po > 0) ci.Port = po;
    if (ci.Port == 0) ci.Port = d.DefaultPort;
    return ci;
  }
}
