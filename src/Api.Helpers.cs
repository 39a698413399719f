/*
 * Helpers for the Api class that build SQL text and small values from request input. ObjectList
 * pages a filtered list of names. QualityScan runs a set of counting queries against one table and
 * returns a sorted list of issues, each with a suggested query. SchemaText keeps a five-minute
 * cache of schema text in _schemaCache. UpdateSql and ModifySql turn grid edits and table designs
 * into SQL statements without running them. The rest parse JSON values, check pasted SQL, convert
 * parameter strings and rewrite :name placeholders to @name.
 */
using System.Data.Common;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Setu.Server;

public partial class Api
{
    /// <summary>
    /// Gets names by calling f through With, keeps those that pass Like against searchKey, and
    /// wraps each as a row with a null comment and pinned set to false before paging the whole
    /// filtered list.
    /// </summary>
    private object ObjectList(Ctx x, Func<Ctn, List<string>> f)
    {
        x.L("dataSourceId", 0);
        string? key = x.S("searchKey");
        var all = With(x, c => f(c), false).Where(n => Like(n, key)).Select(n => (object)new Dictionary<string, object?> { ["name"] = n, ["comment"] = null, ["pinned"] = false }).ToList();
        // Both values are clamped to at least 1, so pageNo=0 gives page 1; pageSize defaults to
        // 1000 when not supplied.
        int page = Math.Max(1, x.I("pageNo", 1)), size = Math.Max(1, x.I("pageSize", 1000));
        return R.Page(R.Slice(all, page, size), page, size, all.Count);
    }

    /// <summary>
    /// Executes sql through a command created from c.C, discards the affected-row count and always
    /// returns null.
    /// </summary>
    private static object? Run(Ctn c, string sql)
    {
        using var cmd = c.C.CreateCommand();
        cmd.CommandText = sql;
        cmd.ExecuteNonQuery();
        return null;
    }

    /// <summary>
    /// Missing parts concatenate as empty text, e.g. source 3, no database, schema public, table
    /// orders gives "notes:3::public:orders".
    /// </summary>
    private static string NoteKey(Ctx x) => "notes:" + x.S("dataSourceId") + ":" + x.S("databaseName") + ":" + x.S("schemaName") + ":" + x.S("tableName");

    /// <summary>
    /// Same as Run but takes a DbConnection directly and returns nothing.
    /// </summary>
    private static void ExecNonQuery(DbConnection c, string sql)
    {
        using var cmd = c.CreateCommand();
        cmd.CommandText = sql;
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// A null or DBNull result becomes 0; any other value goes through Convert.ToInt64, which
    /// throws if it is not numeric.
    /// </summary>
    private static long ScalarLong(DbConnection c, string sql)
    {
        using var cmd = c.CreateCommand();
        cmd.CommandText = sql;
        var o = cmd.ExecuteScalar();
        return o == null || o is DBNull ? 0 : Convert.ToInt64(o);
    }

    // Lightweight data-quality scan. For every column it reports empty cells,
    // constant columns and padded text; columns named like ids get duplicate
    // detection. Columns are sampled first so a very wide table stays fast.
    private object QualityScan(Ctx x)
    {
        string? table = x.S("tableName");
        // Fails before any query is built, since every check below needs a table name.
        if (string.IsNullOrEmpty(table)) throw new Exception("No table given.");
        return With(x, c =>
        {
            var d = c.D;
            string q = d.Qualified(c.Db, c.Schema, table);
            var issues = new List<Dictionary<string, object?>>();
            void add(string lvl, string title, string detail, string fix) =>
                issues.Add(new()
                {
                    ["level"] = lvl,
                    ["title"] = title,
                    ["detail"] = detail,
                    ["fix"] = fix
                });

            // The total row count is the denominator for every percentage and emptiness check
            // below.
            long rows = ScalarLong(c.C, "SELECT COUNT(*) FROM " + q);
            var cols = d.Columns(c.C, c.Db, c.Schema, table);
            // An empty table returns at once with a single info issue, but the column count is
            // still reported.
            if (rows == 0)
            {
                add("info", "The table is empty", "There are no rows to check.", "SELECT * FROM " + q);
                return new Dictionary<string, object?> { ["rows"] = rows, ["columns"] = cols.Count, ["issues"] = issues };
            }

            // Only the first 40 columns are checked; all later checks draw from this sample.
            var sample = cols.Take(40).ToList();
            // All per-column counts come from one query; the aliases n{i} and d{i} use the sample
            // index so results can be matched back by position.
            var sb = new StringBuilder("SELECT COUNT(*) AS total");
            // present = non-empty values, distinct = distinct non-empty values.
            // COUNT(DISTINCT) aggregates are expensive on columnar engines
            // (Drill, Presto), so they are skipped where the type cannot carry
            // a meaningful duplicate check anyway.
            for (int i = 0; i < sample.Count; i++)
            {
                string cn = d.Quote(sample[i].Name);
                sb.Append(", COUNT(").Append(cn).Append(") AS n").Append(i);
                // When the distinct count is not requested, d{i} is absent and distinct reads as
                // null below, which turns off the constant-value and duplicate checks for that
                // column.
                if (!TypeMask(sample[i])) sb.Append(", COUNT(DISTINCT ").Append(cn).Append(") AS d").Append(i);
            }
            sb.Append(" FROM ").Append(q);

            Dictionary<string, object?>? row = null;
            // If the combined query fails, row stays null and all per-column count checks are
            // skipped, while the text, numeric and reference checks still run.
            try { row = Q.Query(c.C, sb.ToString()).FirstOrDefault(); } catch { }
            if (row != null)
                for (int i = 0; i < sample.Count; i++)
                {
                    var col = sample[i];
                    string cn = d.Quote(col.Name);
                    int present = Q.Int(row, "n" + i) ?? 0;
                    int? distinct = Q.Int(row, "d" + i);
                    // COUNT(column) ignores NULLs, so rows minus present is the number of NULL
                    // cells.
                    long empty = rows - present;

                    // The 30% threshold uses integers: rows=100, present=65 gives empty=35 and 350
                    // >= 300, so an info issue reports 35%.
                    if (present == 0 && rows > 0)
                        add("warn", "Column \"" + col.Name + "\" is always empty", "Every one of the " + rows + " rows has no value here.", "SELECT * FROM " + q + " WHERE " + cn + " IS NULL");
                    else if (empty > 0 && empty * 10 >= rows * 3)
                        add("info", "\"" + col.Name + "\" is empty in " + empty + " rows", (empty * 100 / rows) + "% of rows have no value.", "SELECT * FROM " + q + " WHERE " + cn + " IS NULL");

                    // Requires more than one non-empty value so a single filled cell is not
                    // reported as constant.
                    if (distinct == 1 && rows > 1 && present > 1 && !col.PrimaryKey)
                        add("info", "\"" + col.Name + "\" has the same value in every row", "All non-empty rows are identical, so the column carries no information.", "SELECT DISTINCT " + cn + " FROM " + q);

                    // Only columns whose names match the pattern are checked; e.g. present=10 and
                    // distinct=7 reports 3 extra rows.
                    if (distinct != null && present > distinct.Value && !col.PrimaryKey &&
                        Regex.IsMatch(col.Name, @"email|phone|mobile|sku|code|username|uuid|slug|passport|aadhaar|pan|account_?no|invoice", RegexOptions.IgnoreCase))
                        add("warn", "\"" + col.Name + "\" has duplicates", (present - distinct.Value) + " extra rows repeat an earlier value; this column usually should be unique.", "SELECT " + cn + ", COUNT(*) AS cnt FROM " + q + " WHERE " + cn + " IS NOT NULL GROUP BY " + cn + " HAVING COUNT(*) > 1 ORDER BY cnt DESC");
                }

            // Leading / trailing spaces in text columns
            foreach (var col in sample.Where(TypeString).Take(12))
            {
                // At most 12 text columns are checked; NULL cells compare as unknown in SQL and so
                // are not counted as padded.
                string cn = d.Quote(col.Name);
                // Errors are swallowed per column so one unsupported comparison does not stop the
                // scan.
                try
                {
                    long padded = ScalarLong(c.C, "SELECT COUNT(*) FROM " + q + " WHERE LTRIM(RTRIM(" + cn + ")) <> " + cn);
                    if (padded > 0)
                        add("info", "\"" + col.Name + "\" has leading or trailing spaces in " + padded + " rows", "Extra spaces make matching and joining unreliable.", "SELECT * FROM " + q + " WHERE LTRIM(RTRIM(" + cn + ")) <> " + cn);
                }
                catch { }
            }

            // Negative values where the name suggests a quantity
            foreach (var col in sample.Where(kk => TypeNumeric(kk)).Where(kk => Regex.IsMatch(kk.Name, @"price|amount|qty|quantity|total|age|salary|cost|balance|stock", RegexOptions.IgnoreCase)).Take(10))
            {
                // At most 10 numeric columns whose names suggest a quantity are checked for values
                // below zero.
                string cn = d.Quote(col.Name);
                try
                {
                    long neg = ScalarLong(c.C, "SELECT COUNT(*) FROM " + q + " WHERE " + cn + " < 0");
                    if (neg > 0)
                        add("warn", "\"" + col.Name + "\" has negative values in " + neg + " rows", "Negative values look unusual for a column with this name.", "SELECT * FROM " + q + " WHERE " + cn + " < 0");
                }
                catch { }
            }

            // Orphan references
            var links = new List<string[]>();
            // Keeps foreign keys whose first field equals this table and reshapes them to [local
            // column, target table, target column, source], the layout read at the orphan check.
            try { links.AddRange(d.ForeignKeys(c.C, c.Db, c.Schema).Where(f => string.Equals(f[0], table, StringComparison.OrdinalIgnoreCase)).Select(f => new[] { f[1], f[2], f[3], "foreign key" })); } catch { }
            try
            {
                var names = d.Tables(c.C, c.Db, c.Schema).Select(t => t.Name).ToList();
                // Only id-suffixed columns not already covered by a declared foreign key are
                // guessed from naming.
                foreach (var col in sample.Where(kk => Regex.IsMatch(kk.Name, @"(?i)_?id$") && !links.Any(l => string.Equals(l[0], kk.Name, StringComparison.OrdinalIgnoreCase))))
                {
                    // e.g. "category_id" gives "category", then candidates category, categorys,
                    // categoryes and categories are looked up case-insensitively.
                    string baseName = Regex.Replace(col.Name, @"_?id$", "", RegexOptions.IgnoreCase).ToLowerInvariant();
                    // A column named just "id" leaves an empty base and is skipped.
                    if (baseName.Length == 0) continue;
                    string? target = new[] { baseName, baseName + "s", baseName + "es", Regex.Replace(baseName, "y$", "ies") }
                        .Select(n => names.FirstOrDefault(t => string.Equals(t, n, StringComparison.OrdinalIgnoreCase)))
                        .FirstOrDefault(t => t != null && !string.Equals(t, table, StringComparison.OrdinalIgnoreCase));
                    if (target == null) continue;
                    var cs = d.Columns(c.C, c.Db, c.Schema, target);
                    // Uses the target's primary key, else a column named id; without either, no
                    // link is added.
                    var pk = cs.FirstOrDefault(t => t.PrimaryKey) ?? cs.FirstOrDefault(t => string.Equals(t.Name, "id", StringComparison.OrdinalIgnoreCase));
                    if (pk != null) links.Add(new[] { col.Name, target, pk.Name, "name match" });
                }
            }
            catch { }

            // At most 12 links are checked, declared foreign keys first because they were added
            // first.
            foreach (var f in links.Take(12))
            {
                string lc = d.Quote(f[0]), pt = d.Qualified(c.Db, c.Schema, f[1]);
                // The NOT EXISTS clause is shared by the count and by the suggested query, so both
                // select exactly the same orphan rows.
                string from = " FROM " + q + " a WHERE a." + lc + " IS NOT NULL AND NOT EXISTS (SELECT 1 FROM " + pt + " b WHERE b." + d.Quote(f[2]) + " = a." + lc + ")";
                try
                {
                    long orphans = ScalarLong(c.C, "SELECT COUNT(*)" + from);
                    if (orphans > 0)
                        add("error", orphans + " rows point to a missing record in \"" + f[1] + "\"", "\"" + f[0] + "\" has values that do not exist in " + f[1] + "." + f[2] + " (" + f[3] + ").", "SELECT a.*" + from);
                }
                catch { }
            }

            // Orders issues as error, then warn, then info; List.Sort is not stable, so issues at
            // the same level may not keep the order they were added in.
            var order = new Dictionary<string, int> { ["error"] = 0, ["warn"] = 1, ["info"] = 2 };
            issues.Sort((a, b) => order[(string)a["level"]!].CompareTo(order[(string)b["level"]!]));
            return new Dictionary<string, object?> { ["rows"] = rows, ["columns"] = cols.Count, ["issues"] = issues };
        }, true);
    }

    // Strips a leading WHERE/HAVING keyword so the dialog accepts it either way.
    private static string? Clause(string? text, string keywordPattern)
    {
        // Blank input means no clause at all.
        if (string.IsNullOrWhiteSpace(text)) return null;
        // keywordPattern is inserted into the regex, so " WHERE  a > 1 " with "where" gives "a >
        // 1".
        string t = Regex.Replace(text.Trim(), "^(" + keywordPattern + @")\s+", "", RegexOptions.IgnoreCase).Trim();
        // Text that was only the keyword also yields null.
        if (t.Length == 0) return null;
        // The check looks at the whole text, so a semicolon or comment marker inside a quoted
        // value is also rejected.
        if (t.Contains(';') || t.Contains("--") || t.Contains("/*"))
            throw new Exception("Only a single condition is allowed here (no semicolons or comments). Use the SQL editor for anything more.");
        return t;
    }

    // Caches a compact schema picture per dataset for copilot prompts.
    private string SchemaText(Ctx x, string? only = null)
    {
        // The key leaves out only, so filtered requests share a key with full requests.
        string key = x.S("dataSourceId") + "|" + x.S("databaseName") + "|" + x.S("schemaName");
        // Only full-schema requests read the cache, and entries older than five minutes are
        // rebuilt.
        if (only == null && _schemaCache.TryGetValue(key, out var hit) && DateTime.UtcNow - hit.Key < TimeSpan.FromMinutes(5))
            return hit.Value;
        string built = SchemaTextUncached(x, only);
        // Filtered text is never stored, so it cannot replace the full picture for later callers.
        if (only == null) _schemaCache[key] = new(DateTime.UtcNow, built);
        return built;
    }

    private string SchemaTextUncached(Ctx x, string? only)
    {
        return With(x, c =>
        {
            var d = c.D;
            var sb = new StringBuilder();
            int shown = 0;
            foreach (var t in d.Tables(c.C, c.Db, c.Schema))
            {
                if (only != null && !string.Equals(t.Name, only, StringComparison.OrdinalIgnoreCase)) continue;
                // Stops after 80 tables or once the text passes 14000 characters; the check runs
                // before a table is added, so the text can exceed that size by one table's line.
                if (++shown > 80 || sb.Length > 14000) { sb.Append("... (more tables omitted)\n"); break; }
                // Each table becomes one line like "orders(id int PK, total decimal)".
                sb.Append(t.Name).Append('(');
                // If columns cannot be read, the table still appears with empty parentheses.
                try
                {
                    sb.Append(string.Join(", ", d.Columns(c.C, c.Db, c.Schema, t.Name).Select(col => col.Name + " " + col.ColumnType + (col.PrimaryKey ? " PK" : ""))));
                }
                catch { }
                sb.Append(")\n");
            }
            return sb.ToString();
        }, true);
    }

    /// <summary>
    /// Null becomes the SQL NULL keyword; quotes are doubled, so O'Brien becomes 'O''Brien'.
    /// </summary>
    private static string Lit(string? v) => v == null ? "NULL" : "'" + v.Replace("'", "''") + "'";

    // Generate the SQL for a spreadsheet edit batch (shape of `headerList` +
    // `operations` arrays from the query editor).
    private static string UpdateSql(Ctn c, Ctx x)
    {
        string? table = x.S("tableName");
        var headers = x.A("headerList");
        var ops = x.A("operations");
        // Without both arrays there is nothing to generate, so the result is an empty string.
        if (headers == null || ops == null) return "";

        // Columns that can actually be written (row-number pseudo column is not one)
        var cols = new List<(string? Name, bool Pk)>();
        // cols keeps one entry per header so index i lines up with dataList[i]; the row-number
        // column gets a null name and is never written.
        foreach (var h in headers)
            cols.Add(h?["dataType"]?.ToString() == "SETU_ROW_NUMBER"
                ? (null, false)
                : (h?["name"]?.ToString(), h?["primaryKey"]?.ToString()?.ToLowerInvariant() == "true"));

        string q = c.D.Qualified(c.Db, c.Schema, table);
        var sb = new StringBuilder();
        foreach (var o in ops)
        {
            string? type = o?["type"]?.ToString();
            var data = o?["dataList"] as JsonArray;
            var oldData = o?["oldDataList"] as JsonArray;
            // Operations without dataList are skipped, and unknown types add no statement.
            if (data == null) continue;

            if (type == "CREATE")
            {
                // Every named column is written, primary key or not, using its position in the
                // row.
                var written = cols.Select((cl, i) => (cl, i)).Where(t => t.cl.Name != null).ToList();
                sb.Append("INSERT INTO ").Append(q).Append(" (")
                    .Append(string.Join(", ", written.Select(t => c.D.Quote(t.cl.Name!)))).Append(") VALUES (")
                    .Append(string.Join(", ", written.Select(t => Lit(data[t.i]?.ToString())))).Append(");\n");
            }
            else if (type == "UPDATE")
            {
                var written = cols.Select((cl, i) => (cl, i)).Where(t => t.cl.Name != null).ToList();
                // The WHERE clause is built from the old values when supplied, so a changed key
                // still finds the original row.
                var oldRow = oldData ?? data;
                sb.Append("UPDATE ").Append(q).Append(" SET ")
                    .Append(string.Join(", ", written.Select(t => c.D.Quote(t.cl.Name!) + " = " + Lit(data[t.i]?.ToString())))).Append(" WHERE ")
                    .Append(Where(c.D, cols, oldRow)).Append(";\n");
            }
            else if (type == "DELETE")
            {
                sb.Append("DELETE FROM ").Append(q).Append(" WHERE ")
                    .Append(Where(c.D, cols, data)).Append(";\n");
            }
        }
        return sb.ToString();
    }

    private object ModifySql(Ctx x)
    {
        // The dialect comes from the data source type; an unknown type throws before any SQL is
        // built.
        var d = Dialects.Get(DsOf(x)["type"]?.ToString()) ?? throw new Exception("Unsupported database type");
        string? db = x.S("databaseName"), sch = x.S("schemaName");
        var nt = x.O("newTable"); var ot = x.O("oldTable");
        // Falls back to tableName and then to new_table when the design has no name.
        string table = nt?["name"]?.ToString() ?? x.S("tableName") ?? "new_table";
        string q = d.Qualified(db, sch, table);
        var cols = nt?["columnList"] as JsonArray ?? new JsonArray();
        var stmts = new List<string>();

        // No oldTable means a new table, so a single CREATE TABLE is produced.
        if (ot == null)
        {
            // Create
            var parts = cols.Where(cn => !string.IsNullOrEmpty(cn?["name"]?.ToString()))
                .Select(cn => "  " + ColumnDef(d, cn)).ToList();
            // Primary keys are collected into one table-level constraint, e.g. PRIMARY KEY ("a",
            // "b") for a composite key.
            var pks = cols.Where(cn => cn?["primaryKey"]?.ToString()?.ToLowerInvariant() == "true").Select(cn => d.Quote(cn!["name"]!.ToString())).ToList();
            if (pks.Count > 0) parts.Add("  PRIMARY KEY (" + string.Join(", ", pks) + ")");
            stmts.Add("CREATE TABLE " + q + " (\n" + string.Join(",\n", parts) + "\n);");
        }
        else
        {
            string? oldName = ot["name"]?.ToString();
            // Renaming the table comes first; later statements use the new name in q.
            if (!string.IsNullOrEmpty(oldName) && oldName != table)
            {
                stmts.Add(d is MsSqlDialect
                    ? "EXEC sp_rename " + Lit(oldName) + ", " + Lit(table) + ";"
                    : "ALTER TABLE " + d.Qualified(db, sch, oldName) + " RENAME TO " + d.Quote(table) + ";");
            }
            foreach (var cn in cols)
            {
                // Columns with any other editStatus, including none, produce no statement.
                string? st = cn?["editStatus"]?.ToString(), name = cn?["name"]?.ToString(), oldCol = cn?["oldName"]?.ToString();
                if (st == "ADD")
                    stmts.Add("ALTER TABLE " + q + " ADD " + (d is MySqlDialect || d is PgDialect ? "COLUMN " : "") + ColumnDef(d, cn) + ";");
                else if (st == "DELETE")
                    stmts.Add("ALTER TABLE " + q + " DROP COLUMN " + d.Quote(oldCol ?? name) + ";");
                else if (st == "MODIFY")
                {
                    // The column rename runs before the type change, so the type change can refer
                    // to the new name.
                    if (!string.IsNullOrEmpty(oldCol) && oldCol != name)
                    {
                        stmts.Add(d is MsSqlDialect
                            ? "EXEC sp_rename " + Lit(table + "." + oldCol) + ", " + Lit(name) + ", 'COLUMN';"
                            : "ALTER TABLE " + q + " RENAME COLUMN " + d.Quote(oldCol) + " TO " + d.Quote(name) + ";");
                    }
                    if (d is MySqlDialect)
                        stmts.Add("ALTER TABLE " + q + " MODIFY COLUMN " + ColumnDef(d, cn) + ";");
                    else if (d is PgDialect)
                        stmts.Add("ALTER TABLE " + q + " ALTER COLUMN " + d.Quote(name) + " TYPE " + (cn?["columnType"]?.ToString() ?? "text") + ";");
                    else if (d is MsSqlDialect)
                        stmts.Add("ALTER TABLE " + q + " ALTER COLUMN " + ColumnDef(d, cn) + ";");
                }
            }
        }
        // Returns each statement as a row with a sql field; nothing is executed here.
        return stmts.Select(s => (object)new Dictionary<string, object?> { ["sql"] = s }).ToList();
    }

    /// <summary>
    /// SETU_DATA wins when set; otherwise the folder is .setu in the user's profile.
    /// </summary>
    internal static string DataDir() =>
        Environment.GetEnvironmentVariable("SETU_DATA") ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".setu");

    private static string NewToken()
    {
        const string alphabet = "abcdefghijklmnopqrstuvwxyz0123456789";
        // Each of the 14 random bytes picks one of 36 characters, giving a 14-character lowercase
        // letter-and-digit token.
        byte[] bytes = RandomNumberGenerator.GetBytes(14);
        var sb = new StringBuilder();
        foreach (byte b in bytes) sb.Append(alphabet[b % alphabet.Length]);
        return sb.ToString();
    }

    private static bool IsOn(JsonNode? n, bool def)
    {
        if (n == null) return def;
        // Anything except "false" in any case counts as on, so "0" or "no" return true.
        return !n.ToString().Equals("false", StringComparison.OrdinalIgnoreCase);
    }

    private static int IntOf(JsonNode? n, int def)
    {
        if (n == null) return def;
        // NumberStyles.Any with invariant culture accepts "1,000" as 1000 and "12.0" as 12; "12.5"
        // or text returns def.
        return int.TryParse(n.ToString(), NumberStyles.Any, CultureInfo.InvariantCulture, out var i) ? i : def;
    }

    private static DateTime? DateOf(JsonNode? n)
    {
        if (n == null) return null;
        // Text without a zone is taken as UTC and any offset is converted to UTC; unparseable text
        // gives null.
        return DateTime.TryParse(n.ToString(), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var t) ? t : null;
    }

    private static string DocKind(Ctx x)
    {
        // A missing kind becomes "" and must still be in DocKinds or the call throws.
        string k = x.S("kind") ?? "";
        if (!DocKinds.Contains(k)) throw new Exception("Unknown document kind: " + k);
        return k;
    }

    // Only a single read-only statement is allowed where the user typed SQL
    // straight at us (alert conditions, chart query bindings).
    private static string AssertReadOnly(string? sql)
    {
        // Trailing semicolons are removed first, so "select 1;" passes while "select 1; select 2"
        // fails on the remaining semicolon.
        string s = (sql ?? "").Trim().TrimEnd(';').Trim();
        var opt = RegexOptions.IgnoreCase;
        // Keywords match as whole words anywhere, including inside strings, so a column named
        // update is rejected but updated_at is not.
        if (!Regex.IsMatch(s, @"^(select|with)\b", opt) ||
            s.Contains(';') ||
            Regex.IsMatch(s, @"\b(insert|update|delete|drop|alter|truncate|create|grant|revoke|exec|execute|merge|into|call)\b", opt))
            throw new Exception("Only a single read-only SELECT statement is allowed here.");
        return s;
    }

    // Values arrive as strings. Turn the unambiguous ones back into numbers
    // so interval arithmetic and comparisons work, while anything else
    // still travels as a string.
    private static object ConvParam(string? s)
    {
        // Null maps to DBNull.Value so the parameter is sent as SQL NULL.
        if (s == null) return DBNull.Value;
        // Integers of up to 18 digits without leading zeros become long; "007" and 20-digit
        // strings stay strings.
        if (Regex.IsMatch(s, @"^-?(0|[1-9][0-9]{0,17})$")) return long.Parse(s, CultureInfo.InvariantCulture);
        // Up to 15 integer digits and 1 to 9 fraction digits become decimal, so "1.50" converts
        // while ".5" and "1e3" stay strings.
        if (Regex.IsMatch(s, @"^-?(0|[1-9][0-9]{0,14})\.[0-9]{1,9}$")) return decimal.Parse(s, CultureInfo.InvariantCulture);
        return s;
    }

    // :name placeholders outside quoted text, and not part of an identifier or
    // a ::cast, become @name; each distinct name is collected once.
    private static string BindParams(string sql, List<string> names)
    {
        var sb = new StringBuilder();
        // q holds the open quote character, or '\0' outside quotes.
        char q = '\0';
        for (int i = 0; i < sql.Length; i++)
        {
            char ch = sql[i];
            // Inside quotes, text is copied until the same character appears; a doubled '' closes
            // and reopens, so the copy stays correct.
            if (q != '\0')
            {
                sb.Append(ch);
                if (ch == q) q = '\0';
                continue;
            }
            if (ch == '\'' || ch == '"' || ch == '`') { q = ch; sb.Append(ch); continue; }
            // "x::int" is left alone: the first colon is followed by a colon, and the second
            // follows one; "a:b" is skipped because a letter comes before it.
            if (ch == ':' && i + 1 < sql.Length && (char.IsLetter(sql[i + 1]) || sql[i + 1] == '_') && (i == 0 || (sql[i - 1] != ':' && !char.IsLetterOrDigit(sql[i - 1]) && sql[i - 1] != '_')))
            {
                int e = i + 1;
                while (e < sql.Length && (char.IsLetterOrDigit(sql[e]) || sql[e] == '_')) e++;
                string name = sql.Substring(i + 1, e - i - 1);
                // Names are compared ignoring case and the first spelling is kept, so ":id ...
                // :ID" adds one name.
                if (!names.Contains(name, StringComparer.OrdinalIgnoreCase)) names.Add(name);
                sb.Append('@').Append(name);
                // Moves i to the last name character so the loop continues with the character
                // after it.
                i = e - 1;
                continue;
            }
            sb.Append(ch);
        }
        return sb.ToString();
    }
}
