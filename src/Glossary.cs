using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Setu.Server;

/// <summary>
/// Business glossary — named metrics.
///
/// You name a number once (Revenue, Gross Margin, Active Student) with the SQL behind it, and from
/// then on a question like  "revenue by month"  is answered the same way every time.
///
/// They live in our own store as entries with kind "metric".
///
/// Inside your SQL you can write  {{Revenue}}  and we substitute the definition.  Textbook:
///   Revenue   : SUM(amount)            — dimension: month → DATE_TRUNC('month', order_date)
///   Revenue ÷ Orders → Avg Order Value : (SUM(amount) / NULLIF(COUNT(DISTINCT order_id),0))
/// </summary>
public static class Glossary
{
    public static bool HasMacros(string sql) => sql != null && sql.Contains("{{");

    /// <summary>Replace every {{Name}} with its definition. Unknown names are a clear error, not a silent typo.</summary>
    public static string Expand(Store s, string sql)
    {
        if (!HasMacros(sql)) return sql;
        var defs = Load(s);
        return ExpandWith(defs, sql, 0);
    }

    // a definition may itself reference other terms; guard against cycles
    private static string ExpandWith(Dictionary<string, JsonObject> defs, string sql, int depth)
    {
        // Each nested expansion adds one to depth, so a definition chain deeper than seven levels,
        // including any cycle, fails with this error.
        if (depth > 6) throw new Exception("Business terms refer to each other in a loop.");
        return Macro.Replace(sql, m =>
        {
            var name = m.Groups[1].Value.Trim();
            if (!defs.TryGetValue(name, out var d))
                throw new Exception("Unknown business term {{" + name + "}}. Add it under Tools → Business glossary.");

            string expr = d["expr"]?.ToString() ?? "";
            if (string.IsNullOrWhiteSpace(expr)) throw new Exception("Business term {{" + name + "}} has no expression.");
            // The definition is expanded itself before insertion, so terms may build on other
            // terms.
            expr = ExpandWith(defs, expr, depth + 1);

            var kind = d["type"]?.ToString() ?? "measure";
            // Measures are wrapped in parentheses so that, for example, {{Revenue}} / 2 divides
            // the whole SUM expression; dimensions go in as written.
            return kind == "dimension" ? expr : "(" + expr + ")";
        });
    }

    /// <summary>Tells the solver what this company defines as Revenue / Churn / etc.</summary>
    public static string Describe(Store s)
    {
        var defs = Load(s);
        if (defs.Count == 0) return "";
        var b = new StringBuilder();
        b.Append("\nBusiness definitions used by this company (use them whenever the question mentions these words; you may write {{Name}} in SQL and Setu expands it):\n");
        // At most 60 definitions are listed, in the store's listing order.
        foreach (var kv in defs.Take(60))
        {
            var d = kv.Value;
            b.Append("- ").Append(kv.Key).Append(" (").Append(d["type"]?.ToString() ?? "measure").Append(") = ").Append(d["expr"]?.ToString());
            var desc = d["description"]?.ToString();
            if (!string.IsNullOrWhiteSpace(desc)) b.Append(" — ").Append(desc);
            b.Append('\n');
        }
        return b.ToString();
    }

    private static Dictionary<string, JsonObject> Load(Store s)
    {
        // Names match case-insensitively, so {{revenue}} finds Revenue; with duplicate names the
        // last entry listed wins.
        var d = new Dictionary<string, JsonObject>(StringComparer.OrdinalIgnoreCase);
        foreach (var e in s.List("metric"))
        {
            var name = e["name"]?.ToString();
            if (!string.IsNullOrWhiteSpace(name)) d[name.Trim()] = e;
        }
        return d;
    }

    /// <summary>
    /// The name inside the braces cannot contain braces, and the whitespace around it is not
    /// captured.
    /// </summary>
    private static readonly Regex Macro = new(@"\{\{\s*([^{}]+?)\s*\}\}", RegexOptions.Compiled);
}
