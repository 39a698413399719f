using System.Data.Common;
using System.Globalization;
using System.Text.Json.Nodes;

namespace Setu.Server;

/// <summary>
/// One database engine: how to connect, how to quote and qualify names, and how to read the
/// catalogue. The defaults suit engines that quote with double quotes and page with LIMIT/OFFSET.
/// </summary>
public abstract class Dialect
{
    public string Code = "", Name = "", UrlSample = "";
    public int DefaultPort;
    public bool SupportDatabase, SupportSchema;

    public virtual bool FileBased => false;
    public virtual HashSet<string> SystemDatabases => new(StringComparer.OrdinalIgnoreCase);
    public virtual HashSet<string> SystemSchemas => new(StringComparer.OrdinalIgnoreCase);

    public abstract DbConnection Create(ConnInfo ci, string? database);
    public abstract List<TableInfo> Tables(DbConnection c, string? db, string? schema);
    public abstract List<ColInfo> Columns(DbConnection c, string? db, string? schema, string table);

    public virtual string Quote(string id) => "\"" + id.Replace("\"", "\"\"") + "\"";
    public virtual string Qualified(string? db, string? schema, string table) => (string.IsNullOrEmpty(schema) ? "" : Quote(schema) + ".") + Quote(table);
    public virtual List<string> Databases(DbConnection c) => new();
    public virtual List<string> Schemas(DbConnection c, string? db) => new();
    public virtual List<string> Views(DbConnection c, string? db, string? schema) => new();
    public virtual List<IdxInfo> Indexes(DbConnection c, string? db, string? schema, string table) => new();
    /// <summary>One entry per foreign-key column: table, column, referenced table, referenced column, constraint name.</summary>
    public virtual List<string[]> ForeignKeys(DbConnection c, string? db, string? schema) => new();
    public virtual void Prepare(DbConnection c, string? db, string? schema) { }
    /// <summary>The engine's own CREATE statement, or null when the engine has none to give.</summary>
    public virtual string? CreateTableDdl(DbConnection c, string? db, string? schema, string table) => null;

    /// <summary>
    /// One page of a table. One row more than the page is fetched, so a returned extra row tells
    /// the caller that a next page exists.
    /// </summary>
    public virtual string BrowseSql(string? db, string? schema, string table, int pageNo, int pageSize, string? orderClause = null, string? filter = null)
        => "SELECT * FROM " + Qualified(db, schema, table) + (string.IsNullOrEmpty(filter) ? "" : " WHERE " + filter)
           + (string.IsNullOrEmpty(orderClause) ? "" : " ORDER BY " + orderClause) + " LIMIT " + (pageSize + 1) + " OFFSET " + ((pageNo - 1) * pageSize);

    /// <summary>A column as it stands in CREATE TABLE: name, type, NOT NULL and DEFAULT when set.</summary>
    public static string ColumnDefinition(Dialect d, ColInfo c)
        => d.Quote(c.Name) + " " + c.ColumnType + (c.Nullable ? "" : " NOT NULL") + (string.IsNullOrEmpty(c.Default) ? "" : " DEFAULT " + c.Default)
           + (c.AutoIncrement && d is MySqlDialect ? " AUTO_INCREMENT" : "");
}

public class ConnInfo
{
    public string Host = "";
    public int Port;
    public string? User, Password, Database, Path, Ssl, CaPath, Auth;
    public JsonObject? Extra;
}

public class TableInfo
{
    public string Name = "";
    public string? Comment;
    public int? Rows;
}

public class ColInfo
{
    public string Name = "";
    public string? ColumnType, TypeName, Default, Comment;
    public bool Nullable, PrimaryKey, AutoIncrement;
    public int Position;
    public int? Size, Scale;
}

public class IdxInfo
{
    public string Name = "", Column = "";
    public bool Unique, Primary;
}

/// <summary>Catalogue queries: values go in as parameters, each row comes back keyed by column name, ignoring case.</summary>
public static class Q
{
    public static List<Dictionary<string, object?>> Query(DbConnection c, string sql, params object?[] args)
    {
        using var cmd = c.CreateCommand();
        cmd.CommandText = sql;
        for (int i = 0; i + 1 < args.Length; i += 2)
        {
            var p = cmd.CreateParameter(); p.ParameterName = (string)args[i]!; p.Value = args[i + 1] ?? DBNull.Value; cmd.Parameters.Add(p);
        }
        var rows = new List<Dictionary<string, object?>>();
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            var row = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < r.FieldCount; i++) row[r.GetName(i)] = r.IsDBNull(i) ? null : r.GetValue(i);
            rows.Add(row);
        }
        return rows;
    }

    static object? Get(Dictionary<string, object?> r, string k) => r.TryGetValue(k, out var v) && v is not DBNull ? v : null;

    public static string? Str(Dictionary<string, object?> r, string k) => Get(r, k) is { } v ? Convert.ToString(v, CultureInfo.InvariantCulture) : null;

    /// <summary>A missing column, a null or a value that is not a number reads as null.</summary>
    public static int? Int(Dictionary<string, object?> r, string k)
    {
        if (Get(r, k) is not { } v) return null;
        try { return (int)Math.Clamp(Convert.ToInt64(v, CultureInfo.InvariantCulture), int.MinValue, int.MaxValue); }
        catch { return null; }
    }

    /// <summary>Flags arrive as bool, as bit or int, or as text.</summary>
    public static bool Bool(Dictionary<string, object?> r, string k) => Get(r, k) switch
    {
        null => false,
        bool b => b,
        string s => s == "1" || s.Equals("true", StringComparison.OrdinalIgnoreCase),
        var v => Convert.ToDecimal(v, CultureInfo.InvariantCulture) != 0,
    };
}
