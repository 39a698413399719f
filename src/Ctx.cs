/*
 * Holds the parsed request arguments for a handler, the database connection and dialect it works
 * against, and the response envelopes handlers return. Ctx's typed getters all go through S, so an
 * absent, empty, "undefined" or "null" argument counts as missing and yields the default.
 */
using System.Data.Common;
using System.Globalization;
using System.Text.Json.Nodes;

namespace Setu.Server;

public class Ctx
{
    public string Method = null!;
    public string Path = null!;
    public JsonObject Args = new();
    public string? User;

    public string? S(string key, string? def = null)
    {
        var n = Args[key];
        if (n is null) return def;
        var v = n.ToString();
        return v == "" || v == "undefined" || v == "null" ? def : v;
    }
    /// <summary>
    /// Parsing uses the invariant culture with NumberStyles.Any, so "1,000" gives 1000, and
    /// unparseable text gives the default.
    /// </summary>
    public long L(string key, long def = 0) => long.TryParse(S(key), NumberStyles.Any, CultureInfo.InvariantCulture, out var v) ? v : def;
    public int I(string key, int def = 0) => int.TryParse(S(key), NumberStyles.Any, CultureInfo.InvariantCulture, out var v) ? v : def;
    public bool B(string key, bool def = false)
    {
        var v = S(key);
        // Only "true" in any letter case counts as true. Values such as "1" or "yes" give false
        // rather than the default.
        return v is null ? def : v.Equals("true", StringComparison.OrdinalIgnoreCase);
    }
    public JsonObject? O(string key) => Args[key] as JsonObject;
    public JsonArray? A(string key) => Args[key] as JsonArray;
}

public class Ctn
{
    public Dialect D = null!;
    public DbConnection C = null!;
    public string Db = null!;
    public string? Schema;
}

public static class R
{
    public static object Ok(object? data = null) => new Dictionary<string, object?>
    {
        ["success"] = true, ["errorCode"] = null, ["errorMessage"] = null, ["data"] = data,
    };

    /// <summary>
    /// hasNextPage multiplies as long to avoid int overflow. For example, page 2 of size 10 with a
    /// total of 25 gives 20 &lt; 25, so it is true.
    /// </summary>
    public static object Page(IList<object> items, int pageNo, int pageSize, long total) => Ok(new Dictionary<string, object?>
    {
        ["data"] = items, ["pageNo"] = pageNo, ["pageSize"] = pageSize,
        ["total"] = total, ["hasNextPage"] = (long)pageNo * pageSize < total,
    });

    public static object Fail(string message, string code = "500") => new Dictionary<string, object?>
    {
        ["success"] = false, ["errorCode"] = code, ["errorMessage"] = message, ["data"] = null,
    };

    /// <summary>
    /// Out-of-range inputs are corrected rather than rejected: a page below 1 becomes 1 and a size
    /// below 1 becomes 10. Page 3 of size 10 skips the first 20 items.
    /// </summary>
    public static List<object> Slice(List<object> all, int pageNo, int pageSize)
    {
        if (pageNo < 1) pageNo = 1;
        if (pageSize < 1) pageSize = 10;
        return all.Skip((pageNo - 1) * pageSize).Take(pageSize).ToList();
    }
}
