using System.Text.Json.Nodes;

namespace Setu.Server;

public partial class Api
{
    /// <summary>
    /// Finds an edited row by the values it held: on its key columns where the grid has any,
    /// otherwise on every column; a null cell matches with IS NULL.
    /// </summary>
    private static string Where(Dialect d, List<(string? Name, bool Pk)> cols, JsonArray row)
    {
        var named = cols.Select((c, i) => (c.Name, c.Pk, i)).Where(t => t.Name != null).ToList();
        if (named.Any(t => t.Pk)) named = named.Where(t => t.Pk).ToList();
        return string.Join(" AND ", named.Select(t => d.Quote(t.Name!) + (Cell(row, t.i) is { } v ? " = " + Lit(v) : " IS NULL")));
    }

    /// <summary>One column of the table editor as it stands in CREATE or ALTER TABLE.</summary>
    private static string ColumnDef(Dialect d, JsonNode? cn) => Dialect.ColumnDefinition(d, new ColInfo
    {
        Name = cn?["name"]?.ToString() ?? "", ColumnType = cn?["columnType"]?.ToString(), Default = cn?["defaultValue"]?.ToString(),
        Nullable = cn?["nullable"]?.ToString() is not ("0" or "false"), AutoIncrement = cn?["autoIncrement"]?.ToString() is "1" or "true",
    });

    private static List<ColInfo> GetColumns(Ctn c, string? schema, string table) => c.D.Columns(c.C, c.Db, schema, table);
}
