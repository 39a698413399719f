/*
 * Turns SQL text into result dictionaries for a client. Split cuts a script into statements on
 * semicolons that sit outside quotes and comments, and each statement can then go to Run. Run
 * executes it on a DbConnection, pages through the reader with skip and take counts, and builds
 * header and row lists. Run uses DataType to classify columns, Text and Cell to turn values into
 * text cells, and SqlType to label the statement, falling back on whether the reader returned
 * columns. The class is static and keeps no state between calls.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace Setu.Server
{
    /// <summary>
    /// Runs SQL over a DbConnection. Handles multiple statements, comments
    /// and quoted strings, works out whether a statement is a SELECT, and
    /// knows the shape of the data so the client does not have to guess.
    /// </summary>
    public static class Executor
    {
        // Split a script on semicolons, ignoring ones inside quotes and comments
        public static List<string> Split(string sql)
        {
            var list = new List<string>();
            var sb = new StringBuilder();
            // q holds the opening quote character while inside a quoted span and '\0' outside it;
            // while it is set, semicolons and comment markers are copied as plain text.
            char q = '\0';
            for (int i = 0; i < sql.Length; i++)
            {
                char c = sql[i];
                if (q != '\0')
                {
                    sb.Append(c);
                    if (c == q)
                    {
                        // A doubled quote is an escaped quote: both characters are copied and the
                        // span stays open, so 'it''s;' remains one string and its semicolon does
                        // not split.
                        if (i + 1 < sql.Length && sql[i + 1] == q) sb.Append(sql[++i]);
                        else q = '\0';
                    }
                    continue;
                }
                if (c == '\'' || c == '"' || c == '`') { q = c; sb.Append(c); continue; }
                if (c == '-' && i + 1 < sql.Length && sql[i + 1] == '-')
                {
                    while (i < sql.Length && sql[i] != '\n') sb.Append(sql[i++]);
                    if (i < sql.Length) sb.Append('\n');
                    continue;
                }
                if (c == '/' && i + 1 < sql.Length && sql[i + 1] == '*')
                {
                    // An unclosed block comment runs to the end: e is set so that e + 2 equals
                    // sql.Length, the rest is copied, and i lands on the last character so the
                    // loop ends.
                    int e = sql.IndexOf("*/", i + 2, StringComparison.Ordinal);
                    if (e < 0) e = sql.Length - 2;
                    sb.Append(sql, i, e + 2 - i);
                    i = e + 1;
                    continue;
                }
                // The separating semicolon is not kept. "SELECT 'a;b'; -- x;\nSELECT 2" gives
                // "SELECT 'a;b'" and "-- x;\nSELECT 2", because the comment belongs to the text
                // that follows it.
                if (c == ';') { AddStatement(list, sb.ToString()); sb.Clear(); continue; }
                sb.Append(c);
            }
            // Flushes the text after the last semicolon, so a script with no trailing semicolon
            // still yields its last statement.
            AddStatement(list, sb.ToString());
            return list;
        }

        private static void AddStatement(List<string> list, string s)
        {
            // Skips blank pieces and pieces made only of comments, such as a trailing "-- done".
            // The comment-stripped text is used only for that test, and the trimmed original with
            // its comments is what gets stored.
            string t = s.Trim();
            if (t.Length == 0) return;
            string noComment = Regex.Replace(t, @"(--[^\n]*)|(/\*.*?\*/)", "", RegexOptions.Singleline).Trim();
            if (noComment.Length == 0) return;
            list.Add(t);
        }

        // Work out what kind of statement this is, even after comments / odd spacing
        public static string SqlType(string sql, bool hasRows)
        {
            string clean = Regex.Replace(sql, @"(--[^\n]*)|(/\*.*?\*/)", "", RegexOptions.Singleline).TrimStart();
            var m = Regex.Match(clean, @"^[A-Za-z]+");
            string head = m.Success ? m.Value.ToUpperInvariant() : "";
            switch (head)
            {
                case "SELECT": case "INSERT": case "UPDATE": case "DELETE":
                case "CREATE": case "ALTER": case "DROP":
                    return head;
                // Keywords that return rows are reported as SELECT so their output is treated as a
                // result grid.
                case "PRAGMA": case "VALUES": case "TABLE": case "WITH":
                case "SHOW": case "DESC": case "EXPLAIN": case "DESCRIBE":
                    return "SELECT";
                default:
                    // Any other leading word depends on the caller. Run passes true when the
                    // reader has columns and false otherwise, including after a failure.
                    return hasRows ? "SELECT" : "UNKNOWN";
            }
        }

        // The coarse data type the client uses to pick renderers and validation
        public static string DataType(Type t)
        {
            if (t == null) return "STRING";
            // Nullable wrappers are unwrapped, so int? is NUMERIC like int. Types not matched
            // below, such as char or Guid, fall to STRING.
            t = Nullable.GetUnderlyingType(t) ?? t;
            if (t == typeof(bool)) return "BOOLEAN";
            if (t == typeof(byte[])) return "BINARY";
            if (t == typeof(DateTime) || t == typeof(DateTimeOffset) ||
                t == typeof(TimeSpan) || t == typeof(DateOnly) || t == typeof(TimeOnly)) return "DATETIME";
            switch (Type.GetTypeCode(t))
            {
                case TypeCode.Byte: case TypeCode.SByte: case TypeCode.Int16: case TypeCode.UInt16:
                case TypeCode.Int32: case TypeCode.UInt32: case TypeCode.Int64: case TypeCode.UInt64:
                case TypeCode.Single: case TypeCode.Double: case TypeCode.Decimal:
                    return "NUMERIC";
                default:
                    return "STRING";
            }
        }

        // Render one cell as text. Binary values are shown as a hex snippet.
        public static string Text(object v)
        {
            // Null and DBNull both give a null text, so a missing value stays distinct from an
            // empty string.
            if (v == null || v is DBNull) return null;
            if (v is DateTime dt)
            {
                // Midnight values print without a fraction. Other values add up to six fractional
                // digits, and the F specifiers drop trailing zeros.
                if (dt.TimeOfDay == TimeSpan.Zero && dt.Ticks % TimeSpan.TicksPerDay == 0)
                    return dt.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                return dt.ToString("yyyy-MM-dd HH:mm:ss.FFFFFF", CultureInfo.InvariantCulture);
            }
            if (v is DateTimeOffset dto) return dto.ToString("yyyy-MM-dd HH:mm:ss.FFFFFFzzz", CultureInfo.InvariantCulture);
            if (v is bool b) return b ? "true" : "false";
            if (v is byte[] bytes)
            {
                // Only the first 256 bytes are shown: a 300-byte value becomes "0x", then 512 hex
                // digits, then "...".
                int show = Math.Min(bytes.Length, 256);
                var hex = "0x" + Convert.ToHexString(bytes, 0, show);
                return bytes.Length > show ? hex + "..." : hex;
            }
            // Formattable values use the invariant culture, so 1.5m prints as "1.5" whatever the
            // server locale.
            if (v is IFormattable f) return f.ToString(null, CultureInfo.InvariantCulture);
            return Convert.ToString(v, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Wraps a text in the cell shape the client reads. Here largeValue and truncated are
        /// always false, even for shortened binary text.
        /// </summary>
        static Dictionary<string, object> Cell(string v)
        {
            return new Dictionary<string, object>
            {
                ["value"] = v,
                ["largeValue"] = false,
                ["truncated"] = false
            };
        }

        /// <summary>
        /// Execute one statement. skipRows is how many leading result rows to
        /// drop before returning (used by the paging trick). rowOffset is the
        /// row number of the first returned row, counted from the start.
        /// </summary>
        public static Dictionary<string, object> Run(DbConnection c, string sql, int pageNo, int pageSize,
                                                     int skipRows, int takeRows, int rowOffset)
        {
            // Every key starts with a default, so a failed or non-query statement still returns
            // the full shape. pageNo and pageSize are only echoed back, and canEdit, tableName and
            // refreshTargets keep these values.
            var res = new Dictionary<string, object>
            {
                ["sql"] = sql,
                ["originalSql"] = sql,
                ["success"] = true,
                ["message"] = null,
                ["description"] = null,
                ["updateCount"] = null,
                ["headerList"] = new List<object>(),
                ["dataList"] = new List<object>(),
                ["sqlType"] = "UNKNOWN",
                ["hasNextPage"] = false,
                ["pageNo"] = pageNo,
                ["pageSize"] = pageSize,
                ["canEdit"] = false,
                ["tableName"] = null,
                ["refreshTargets"] = new List<object>()
            };

            // The timer covers execution, reading and formatting. It is stopped after the catch,
            // so failures report their time too.
            var sw = Stopwatch.StartNew();
            try
            {
                using (DbCommand cmd = c.CreateCommand())
                {
                    cmd.CommandText = sql;
                    // DbCommand timeouts are in seconds, so this allows five minutes.
                    cmd.CommandTimeout = 300;
                    using (DbDataReader r = cmd.ExecuteReader())
                    {
                        // Columns in the reader mean a result set, and only the first result set
                        // is read. With no columns, only the affected count is reported.
                        if (r.FieldCount > 0)
                        {
                            // A synthetic "#" column comes first, so each data row has FieldCount
                            // + 1 cells that line up with headerList.
                            var headers = new List<object> {
                                new Dictionary<string,object> { ["name"] = "#", ["dataType"] = "SETU_ROW_NUMBER" } };
                            for (int i = 0; i < r.FieldCount; i++)
                            {
                                string typeName = null;
                                // When a provider cannot name a column's native type, columnType
                                // is null rather than failing the query.
                                try { typeName = r.GetDataTypeName(i); } catch { }
                                headers.Add(new Dictionary<string, object> {
                                    ["name"] = r.GetName(i),
                                    ["columnName"] = r.GetName(i),
                                    ["dataType"] = DataType(SafeFieldType(r, i)),
                                    ["columnType"] = typeName
                                });
                            }

                            var rows = new List<object>();
                            // Rows before skipRows are read and discarded, and later rows are kept
                            // until takeRows is reached. openNo starts at rowOffset, so with
                            // rowOffset 200 and takeRows 100 the kept rows are numbered 201 to
                            // 300.
                            int toSkip = skipRows, want = takeRows, openNo = rowOffset;
                            bool more = false;
                            while (r.Read())
                            {
                                if (toSkip > 0) { toSkip--; continue; }
                                // One more row after the page is full sets hasNextPage, and
                                // reading stops there. A takeRows of zero or less keeps no rows
                                // and flags a next page if any row remains after the skip.
                                if (rows.Count >= want) { more = true; break; }
                                var data = new List<object>(r.FieldCount + 1);
                                // first field is the row number
                                data.Add(Cell((openNo + 1).ToString(CultureInfo.InvariantCulture)));
                                for (int i = 0; i < r.FieldCount; i++)
                                {
                                    object v;
                                    // A value the provider cannot read becomes a null cell instead
                                    // of aborting the result.
                                    try { v = r.IsDBNull(i) ? null : r.GetValue(i); }
                                    catch { v = null; }
                                    data.Add(Cell(Text(v)));
                                }
                                rows.Add(data);
                                openNo++;
                            }

                            // Rows are stored only after the loop. An error while reading leaves
                            // dataList empty, and the catch marks the run failed.
                            res["headerList"] = headers;
                            res["dataList"] = rows;
                            res["hasNextPage"] = more;
                            res["sqlType"] = SqlType(sql, true);
                            res["description"] = "Execution succeeded";
                            res["message"] = null;
                        }
                        else
                        {
                            int n = r.RecordsAffected;
                            // A RecordsAffected of -1 is reported as 0.
                            res["updateCount"] = n < 0 ? 0 : n;
                            res["sqlType"] = SqlType(sql, false);
                            res["description"] = "Execution succeeded, " + (n < 0 ? 0 : n) + " row(s) affected";
                            res["message"] = res["description"];
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are returned in the result rather than thrown, with the exception message
                // as both message and description.
                res["success"] = false;
                res["message"] = ex.Message;
                res["description"] = ex.Message;
                res["sqlType"] = SqlType(sql, false);
            }
            sw.Stop();
            res["executionMetrics"] = new Dictionary<string, object> { ["executionTimeMs"] = sw.ElapsedMilliseconds };
            return res;
        }

        /// <summary>
        /// Falls back to string when the provider cannot report a field type, which DataType maps
        /// to STRING.
        /// </summary>
        private static Type SafeFieldType(DbDataReader r, int i)
        {
            try { return r.GetFieldType(i); } catch { return typeof(string); }
        }
    }
}
