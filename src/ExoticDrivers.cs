/*
 * Provides ADO.NET dialects for ClickHouse and Oracle on a shared base that loads each driver by
 * reflection, quotes identifiers and string literals, and defaults to no index listing. Each
 * dialect's Create builds a driver connection string from ConnInfo. The catalogue methods then run
 * dictionary SQL through Q.Query and map each row by its column alias into TableInfo, ColInfo,
 * IdxInfo or plain arrays. Identifiers pass through Quote and literals through S, and each doubles
 * its own quote character. Oracle's Prepare switches the session's current schema.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;

namespace Setu.Server
{
  // ===== ADO.NET driver dialects: the long tail (Oracle, ClickHouse) =====

  public abstract class DriverDialect : Dialect
  {
    // Reflection so a missing driver DLL gives a clean error instead of
    // breaking startup (the server still runs).
    protected static DbConnection Make(string typeName, string assembly, string connectionString, string product)
    {
      // With throwOnError false, GetType returns null instead of throwing when the assembly or
      // type cannot be resolved. The next line turns that null into a readable message.
      var t = Type.GetType(typeName + ", " + assembly, false);
      if (t == null) throw new Exception("The " + product + " driver is not available. Run run.cmd again so NuGet can download it (internet needed once).");
      // Picks the driver constructor that takes one string. The cast assumes the loaded type
      // derives from DbConnection.
      return (DbConnection)Activator.CreateInstance(t, new object[] { connectionString });
    }

    /// <summary>
    /// Builds a single-quoted SQL literal, doubling inner quotes, so O'Brien becomes 'O''Brien'. A
    /// null value becomes the empty literal ''.
    /// </summary>
    protected static string S(string v) => "'" + (v ?? "").Replace("'", "''") + "'";

    /// <summary>
    /// Gives an empty string when Extra is null or the entry's value is null.
    /// </summary>
    protected static string Opt(ConnInfo ci, string key) => ci.Extra?[key]?.ToString() ?? "";

    /// <summary>
    /// Uses standard double-quote quoting, which Oracle inherits, so a"b becomes "a""b". ClickHouse
    /// overrides this with backticks.
    /// </summary>
    public override string Quote(string id) => "\"" + id.Replace("\"", "\"\"") + "\"";

    // Default: no index introspection (Oracle overrides).
    public override List<IdxInfo> Indexes(DbConnection c, string db, string schema, string table)
        => new List<IdxInfo>();
  }

  // ----- ClickHouse (HTTP, port 8123; 8443 when SSL is required) -----
  public class ClickHouseDialect : DriverDialect
  {
    public ClickHouseDialect()
    {
      Code = "CLICKHOUSE"; Name = "ClickHouse"; DefaultPort = 8123;
      // ClickHouse has databases but no schema level, so every method here ignores its schema
      // argument.
      SupportDatabase = true; SupportSchema = false;
      UrlSample = "jdbc:clickhouse://localhost:8123/default";
    }
    public override HashSet<string> SystemDatabases
        => new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "system", "information_schema" };
    /// <summary>
    /// Doubles embedded backticks, so a`b becomes `a``b`.
    /// </summary>
    public override string Quote(string id) => "`" + id.Replace("`", "``") + "`";
    public override string Qualified(string db, string schema, string table)
        => string.IsNullOrEmpty(db) ? Quote(table) : Quote(db) + "." + Quote(table);

    public override DbConnection Create(ConnInfo ci, string database)
    {
      // Only the three verifying SSL modes switch to HTTPS. Any other value, including null, stays
      // on plain HTTP.
      var secure = ci.Ssl == "require" || ci.Ssl == "verify-ca" || ci.Ssl == "verify-full";
      // An explicit port always wins. With port 0 and Ssl "require" the port is 8443; with port 0
      // and no SSL it is 8123.
      var port = ci.Port > 0 ? ci.Port : (secure ? 8443 : DefaultPort);
      var db = string.IsNullOrEmpty(database) ? ci.Database : database;
      // An empty user falls back to "default", and the Database entry is left out when no database
      // is known.
      var cs = "Host=" + ci.Host + ";Port=" + port + ";Protocol=" + (secure ? "https" : "http")
        + ";Username=" + (string.IsNullOrEmpty(ci.User) ? "default" : ci.User)
        + ";Password=" + ci.Password
        + (string.IsNullOrEmpty(db) ? "" : ";Database=" + db) + ";Timeout=60";
      return Make("ClickHouse.Client.ADO.ClickHouseConnection", "ClickHouse.Client", cs, "ClickHouse");
    }

    public override List<string> Databases(DbConnection c)
        => Q.Query(c, "SELECT name FROM system.databases ORDER BY name").Select(r => Q.Str(r, "name")).ToList();
    /// <summary>
    /// Excludes any engine whose name contains "View", which are exactly the rows Views returns.
    /// total_rows may be null, so Rows can be empty.
    /// </summary>
    public override List<TableInfo> Tables(DbConnection c, string db, string schema)
        => Q.Query(c, "SELECT name, comment, total_rows FROM system.tables WHERE database = " + S(db) + " AND engine NOT LIKE '%View%' ORDER BY name")
          .Select(r => new TableInfo { Name = Q.Str(r, "name"), Comment = Q.Str(r, "comment"), Rows = Q.Int(r, "total_rows") }).ToList();
    public override List<string> Views(DbConnection c, string db, string schema)
        => Q.Query(c, "SELECT name FROM system.tables WHERE database = " + S(db) + " AND engine LIKE '%View%' ORDER BY name")
          .Select(r => Q.Str(r, "name")).ToList();
    /// <summary>
    /// Nullability comes from the type string itself, so "Nullable(String)" yields true. The
    /// primary-key flag is read as the text "1", and a missing position becomes 0.
    /// </summary>
    public override List<ColInfo> Columns(DbConnection c, string db, string schema, string table)
        => Q.Query(c, "SELECT name, type, default_expression, comment, is_in_primary_key, position FROM system.columns WHERE database = " + S(db) + " AND table = " + S(table) + " ORDER BY position")
          .Select(r => new ColInfo
          {
            Name = Q.Str(r, "name"), ColumnType = Q.Str(r, "type"), TypeName = Q.Str(r, "type"),
            Nullable = (Q.Str(r, "type") ?? "").StartsWith("Nullable("), Default = Q.Str(r, "default_expression"),
            Comment = Q.Str(r, "comment"), PrimaryKey = Q.Str(r, "is_in_primary_key") == "1",
            Position = Q.Int(r, "position") ?? 0
          }).ToList();

    public override string CreateTableDdl(DbConnection c, string db, string schema, string table)
    {
      var rows = Q.Query(c, "SHOW CREATE TABLE " + Qualified(db, schema, table));
      if (rows.Count == 0) return null;
      // Returns the first column of the first row, whatever that column is named.
      foreach (var kv in rows[0]) return Convert.ToString(kv.Value);
      return null;
    }
  }

  // ----- Oracle (ODP.NET Managed, SID or Service Name) -----
  public class OracleDialect : DriverDialect
  {
    public OracleDialect()
    {
      Code = "ORACLE"; Name = "Oracle"; DefaultPort = 1521;
      // For Oracle, the database means the service name and the schema means the owning user.
      SupportDatabase = true; SupportSchema = true;
      UrlSample = "jdbc:oracle:thin:@//localhost:1521/FREEPDB1";
    }
    public override HashSet<string> SystemSchemas => new HashSet<string>(StringComparer.OrdinalIgnoreCase) {
      "SYS", "SYSTEM", "XDB", "CTXSYS", "MDSYS", "ORDSYS", "OUTLN", "DBSNMP", "APPQOSSYS", "AUDSYS",
      "GSMADMIN_INTERNAL", "LBACSYS", "OJVMSYS", "DVSYS", "DVF", "WMSYS", "ORACLE_OCM",
      "REMOTE_SCHEDULER_AGENT", "SYSBACKUP", "SYSDG", "SYSKM", "SYSRAC", "GGSYS", "ANONYMOUS",
      "XS$NULL", "OLAPSYS", "ORDDATA", "ORDPLUGINS", "SI_INFORMTN_SCHEMA", "DIP", "SYS$UMF",
      "DBSFWUSER", "GSMCATUSER", "GSMUSER", "GSMROOTUSER"
    };

    public override DbConnection Create(ConnInfo ci, string database)
    {
      var svc = string.IsNullOrEmpty(database) ? ci.Database : database;
      // Produces an Easy Connect style source. For example, host db, port 0 and service FREEPDB1
      // give "db:1521/FREEPDB1"; with no service the trailing part is dropped.
      var cs = "User Id=" + ci.User + ";Password=" + ci.Password + ";Data Source=" + ci.Host + ":"
        + (ci.Port > 0 ? ci.Port : DefaultPort) + (string.IsNullOrEmpty(svc) ? "" : "/" + svc) + ";Connection Timeout=15";
      return Make("Oracle.ManagedDataAccess.Client.OracleConnection", "Oracle.ManagedDataAccess", cs, "Oracle");
    }

    /// <summary>
    /// Ignores db and qualifies only by owner.
    /// </summary>
    public override string Qualified(string db, string schema, string table)
        => string.IsNullOrEmpty(schema) ? Quote(table) : Quote(schema) + "." + Quote(table);
    public override void Prepare(DbConnection c, string db, string schema)
    {
      // With no schema, the session keeps its login user's default schema.
      if (string.IsNullOrEmpty(schema)) return;
      // Quoting makes the schema name case-sensitive, so it must match the stored upper or mixed
      // case exactly.
      using (var cmd = c.CreateCommand()) { cmd.CommandText = "ALTER SESSION SET CURRENT_SCHEMA = " + Quote(schema); cmd.ExecuteNonQuery(); }
    }
    /// <summary>
    /// Pages are numbered from 1 and one extra row is fetched, so a caller can tell whether a
    /// further page exists. For example, pageNo 3 and pageSize 50 give OFFSET 100 ROWS FETCH NEXT
    /// 51 ROWS ONLY. filter and orderClause are inserted as written.
    /// </summary>
    public override string BrowseSql(string db, string schema, string table, int pageNo, int pageSize, string orderClause = null, string filter = null)
        => "SELECT * FROM " + Qualified(db, schema, table) + (string.IsNullOrEmpty(filter) ? "" : " WHERE " + filter) + (string.IsNullOrEmpty(orderClause) ? "" : " ORDER BY " + orderClause) + " OFFSET " + ((pageNo - 1) * pageSize) + " ROWS FETCH NEXT " + (pageSize + 1) + " ROWS ONLY";

    /// <summary>
    /// An empty schema falls back to the USER function, meaning the connected account. Otherwise
    /// the name is compared as an exact, case-sensitive literal.
    /// </summary>
    static string Owner(string schema) => string.IsNullOrEmpty(schema) ? "USER" : S(schema);

    /// <summary>
    /// Always yields a single entry, the service name of the current session.
    /// </summary>
    public override List<string> Databases(DbConnection c)
        => Q.Query(c, "SELECT SYS_CONTEXT('USERENV','SERVICE_NAME') AS name FROM dual").Select(r => Q.Str(r, "name")).ToList();
    public override List<string> Schemas(DbConnection c, string db)
        => Q.Query(c, "SELECT username AS name FROM all_users ORDER BY username").Select(r => Q.Str(r, "name")).ToList();
    /// <summary>
    /// nested = 'NO' drops the storage tables behind nested-table columns. num_rows comes from
    /// optimizer statistics and is null when those were never gathered.
    /// </summary>
    public override List<TableInfo> Tables(DbConnection c, string db, string schema)
        => Q.Query(c, "SELECT table_name AS name, num_rows AS nrows FROM all_tables WHERE owner = " + Owner(schema) + " AND nested = 'NO' ORDER BY table_name")
          .Select(r => new TableInfo { Name = Q.Str(r, "name"), Rows = Q.Int(r, "nrows") }).ToList();
    public override List<string> Views(DbConnection c, string db, string schema)
        => Q.Query(c, "SELECT view_name AS name FROM all_views WHERE owner = " + Owner(schema) + " ORDER BY view_name").Select(r => Q.Str(r, "name")).ToList();
    public override List<ColInfo> Columns(DbConnection c, string db, string schema, string table)
    {
      var pk = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
      // If the primary-key lookup fails, the error is swallowed and every column simply reports
      // PrimaryKey false.
      try
      {
        foreach (var r in Q.Query(c, "SELECT cc.column_name AS col FROM all_constraints k JOIN all_cons_columns cc ON cc.owner = k.owner AND cc.constraint_name = k.constraint_name WHERE k.constraint_type = 'P' AND k.owner = " + Owner(schema) + " AND k.table_name = " + S(table)))
          pk.Add(Q.Str(r, "col"));
      }
      catch { }
      return Q.Query(c, "SELECT column_name AS name, data_type AS dtype, data_length AS len, data_precision AS prec, data_scale AS scale, nullable AS nul, column_id AS pos FROM all_tab_columns WHERE owner = " + Owner(schema) + " AND table_name = " + S(table) + " ORDER BY column_id")
        .Select(r =>
        {
          var dt = Q.Str(r, "dtype") ?? "";
          var len = Q.Int(r, "len"); var prec = Q.Int(r, "prec"); var scale = Q.Int(r, "scale");
          var full = dt;
          // NUMBER with a precision becomes NUMBER(10,2), or NUMBER(10) when the scale is 0 or
          // null. NUMBER without a precision stays bare. Character and RAW types get their length,
          // for example VARCHAR2(100), and all other types keep the plain name.
          if (dt == "NUMBER" && prec != null)
            full = "NUMBER(" + prec + ((scale == null || scale == 0) ? "" : "," + scale) + ")";
          else if (dt == "VARCHAR2" || dt == "NVARCHAR2" || dt == "CHAR" || dt == "RAW")
          { if (len != null) full = dt + "(" + len + ")"; }
          // Size is data_length for every type, including NUMBER and DATE.
          return new ColInfo
          {
            Name = Q.Str(r, "name"), ColumnType = full, TypeName = dt, Nullable = Q.Str(r, "nul") == "Y",
            PrimaryKey = pk.Contains(Q.Str(r, "name")), Position = Q.Int(r, "pos") ?? 0, Size = len, Scale = scale
          };
        }).ToList();
    }
    /// <summary>
    /// Returns one entry per indexed column in position order, so a multi-column index appears
    /// several times under the same Name. Primary is never set here.
    /// </summary>
    public override List<IdxInfo> Indexes(DbConnection c, string db, string schema, string table)
        => Q.Query(c, "SELECT i.index_name AS name, ic.column_name AS col, i.uniqueness AS uq FROM all_indexes i JOIN all_ind_columns ic ON ic.index_owner = i.owner AND ic.index_name = i.index_name WHERE i.table_owner = " + Owner(schema) + " AND i.table_name = " + S(table) + " ORDER BY i.index_name, ic.column_position")
          .Select(r => new IdxInfo { Name = Q.Str(r, "name"), Column = Q.Str(r, "col"), Unique = Q.Str(r, "uq") == "UNIQUE", Primary = false }).ToList();
    /// <summary>
    /// Pairs each referencing column with the referenced column at the same position. Each array
    /// holds table, column, referenced table, referenced column and constraint name, and only the
    /// referencing owner is filtered.
    /// </summary>
    public override List<string[]> ForeignKeys(DbConnection c, string db, string schema)
        => Q.Query(c, "SELECT a.table_name AS t, ac.column_name AS col, b.table_name AS rt, bc.column_name AS rcol, a.constraint_name AS nm "
          + "FROM all_constraints a JOIN all_cons_columns ac ON ac.owner = a.owner AND ac.constraint_name = a.constraint_name "
          + "JOIN all_constraints b ON b.owner = a.r_owner AND b.constraint_name = a.r_constraint_name "
          + "JOIN all_cons_columns bc ON bc.owner = b.owner AND bc.constraint_name = b.constraint_name AND bc.position = ac.position "
          + "WHERE a.constraint_type = 'R' AND a.owner = " + Owner(schema))
          .Select(r => new[] { Q.Str(r, "t"), Q.Str(r, "col"), Q.Str(r, "rt"), Q.Str(r, "rcol"), Q.Str(r, "nm") }).ToList();
    public override string CreateTableDdl(DbConnection c, string db, string schema, string table)
    {
      // Without a schema, GET_DDL looks the table up in the current schema. The table name is
      // passed as an exact-case literal.
      var rows = Q.Query(c, "SELECT DBMS_METADATA.GET_DDL('TABLE', " + S(table) + (string.IsNullOrEmpty(schema) ? "" : ", " + S(schema)) + ") AS ddl FROM dual");
      return rows.Count == 0 ? null : Q.Str(rows[0], "ddl");
    }
  }
}
