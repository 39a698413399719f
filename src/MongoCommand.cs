using System.Data;
using System.Text;
using System.Text.RegularExpressions;
using MongoDB.Bson;
using MongoDB.Bson.IO;
using MongoDB.Bson.Serialization;
using MongoDB.Driver;

namespace Setu.Server;

/// <summary>
/// Lets people query MongoDB with mongosh-style commands instead of SQL.
///
///   db.orders.aggregate([{$group:{_id:"$user",total:{$sum:"$amount"}}},{$sort:{total:-1}},{$limit:20}])
///   db.customers.find({country:"IN"},{name:1,_id:0}).sort({joined:-1}).limit(100)
///   db.orders.countDocuments({status:"open"})      db.customers.distinct("segment")
///   show collections
///
/// We (a) translate the two ways the rest of Setu asks how big something is —  SELECT COUNT(*) FROM x  /
/// FROM (x) t  — into countDocuments, and a plain  SELECT * FROM x [LIMIT n]  into find, and
/// (b) emulate the common shell methods and cursor stages on top of the driver.
/// </summary>
public class MongoCommand : VirtualCommand
{
    private readonly MongoConnection _m;
    public MongoCommand(MongoConnection c) : base(c) => _m = c;

    protected override DataTable Run()
    {
        var text = (CommandText ?? "").Trim().TrimEnd(';').Trim();
        var db = _m.Db;

        // ---- row count --------------------------------------------------------
        var count = Regex.Match(text,
            @"^SELECT\s+COUNT\(\*\)(?:\s+AS\s+\w+)?\s+FROM\s+(?:\((.*)\)\s+\w+|[""`]?([\w.\-$]+)[""`]?)\s*$",
            RegexOptions.IgnoreCase | RegexOptions.Singleline);
        if (count.Success)
        {
            long n;
            // Group 1 holds the inner query of FROM ( … ) t, run recursively through this same
            // command, so the count is the number of rows that query returns, after any default
            // limit of 1000 it gets.
            if (count.Groups[1].Success)
            {
                // it's someone else's SQL wrapped in  FROM ( … ) t  — row count is what we can give.
                using var inner = new MongoCommand(_m) { CommandText = count.Groups[1].Value, CommandTimeout = CommandTimeout };
                n = inner.Run().Rows.Count;
            }
            else
            {
                var col = db.GetCollection<BsonDocument>(count.Groups[2].Value);
                // An empty filter counts every document in the collection.
                n = col.CountDocuments(new BsonDocument());
            }
            var t = new DataTable(); t.Columns.Add("count", typeof(long)); t.Rows.Add(n);
            return t;
        }

        // ---- a straight  SELECT * FROM x [LIMIT n]  =>  find --------------------
        var sel = Regex.Match(text,
            @"^SELECT\s+\*\s+FROM\s+[""`]?([\w.\-$]+)[""`]?(?:\s+LIMIT\s+(\d+))?(?:\s+OFFSET\s+(\d+))?$",
            RegexOptions.IgnoreCase);
        // OFFSET becomes skip and LIMIT becomes limit, so SELECT * FROM orders LIMIT 50 OFFSET 10
        // turns into db.orders.find({}).skip(10).limit(50).
        if (sel.Success)
            text = "db." + sel.Groups[1].Value + ".find({})" +
                   (sel.Groups[3].Success ? ".skip(" + sel.Groups[3].Value + ")" : "") +
                   (sel.Groups[2].Success ? ".limit(" + sel.Groups[2].Value + ")" : "");

        // a liveness ping (eg. the browser Test button) gets a single-row answer rather than
        // an error from the shell emulation
        if (text == "SELECT 1")
        {
            var one = new DataTable(); one.Columns.Add("ok", typeof(int)); one.Rows.Add(1);
            return one;
        }

        return Shell(db, text);
    }

    // ======================================================================
    //  shell emulation:  db.<c>.<method>( args ).<cursor stages> …  /  show collections
    // ======================================================================
    private DataTable Shell(IMongoDatabase db, string text)
    {
        // The collection part is lazy, so db.a.b.find( names collection a.b, stopping at the first
        // supported method name followed by an opening parenthesis.
        var head = Regex.Match(text, @"^db\.(.+?)\.(find|findOne|aggregate|countDocuments|count|distinct|insertOne|insertMany|updateOne|updateMany|deleteOne|deleteMany)\(", RegexOptions.Singleline);
        if (!head.Success)
        {
            if (Regex.IsMatch(text, @"^show\s+collections", RegexOptions.IgnoreCase))
            {
                var t = new DataTable(); t.Columns.Add("name");
                foreach (var c in db.ListCollectionNames().ToList()) t.Rows.Add(c);
                return t;
            }
            throw new Exception("Write MongoDB queries like  db.orders.find({status:\"open\"}).limit(50)  or  db.orders.aggregate([...]).  Supported: find, findOne, aggregate, countDocuments, distinct, insertOne/Many, updateOne/Many, deleteOne/Many.");
        }

        var collection = db.GetCollection<BsonDocument>(head.Groups[1].Value);
        var method     = head.Groups[2].Value;

        // read the arguments of the method call
        var open  = head.Index + head.Length - 1;                 // the (
        // The argument text is cut at the parenthesis that matches the call's opening one, so
        // cursor stages after it are read separately; a missing match throws before any query
        // runs.
        var args  = SplitArgs(Balanced(text, open, out int close));

        // then the cursor chain  .limit() / .skip() / .sort() / .project()
        var rest = text.Substring(close + 1);
        BsonDocument sort = null, project = null;
        // A chain with no limit, or with a zero or negative one, returns at most 1000 documents.
        int top = 1000, skip = 0;
        // Stages are consumed left to right until something that is not a known cursor stage
        // appears; anything after that is ignored. toArray and pretty are accepted and have no
        // effect.
        while (true)
        {
            var m = Regex.Match(rest, @"^\s*\.(limit|skip|sort|project|toArray|pretty)\(");
            if (!m.Success) break;
            var o = m.Index + m.Length - 1;
            var a = Balanced(rest, o, out int c);
            switch (m.Groups[1].Value)
            {
                case "limit":   if (int.Parse(a.Trim()) is var n && n > 0) top = n; break;
                // int.Parse throws on a non-numeric argument, which fails the whole query.
                case "skip":    skip = int.Parse(a.Trim()); break;
                case "sort":    sort = Doc(a); break;
                case "project": project = Doc(a); break;
            }
            rest = rest.Substring(c + 1);
        }

        switch (method)
        {
            case "find":
            case "findOne":
            {
                var filter = Doc(args.Count > 0 ? args[0] : "{}");
                // A projection given as the second find argument takes precedence over a later
                // .project() stage.
                var proj   = args.Count > 1 ? Doc(args[1]) : project;
                var f = collection.Find(filter);
                if (proj != null) f = f.Project<BsonDocument>(proj);
                if (sort != null) f = f.Sort(sort);
                // findOne returns at most one row whatever limit was chained, but skip and sort
                // still apply.
                f = f.Skip(skip).Limit(method == "findOne" ? 1 : top);
                return ToTable(f.ToList());
            }
            case "aggregate":
            {
                var stages = new List<BsonDocument>();
                foreach (var s in BsonSerializer.Deserialize<BsonArray>(args.Count > 0 ? args[0] : "[]"))
                    stages.Add(s.AsBsonDocument);
                // a listing shouldn't be able to blow the memory of someone else's database —
                // unless the pipeline is already one we trust (it caps its own output or writes)
                if (!stages.Any(s => s.Contains("$out") || s.Contains("$merge")))
                    if (!stages.Any(s => s.Contains("$limit")))
                        stages.Add(new BsonDocument("$limit", top));
                var pipeline = PipelineDefinition<BsonDocument, BsonDocument>.Create(stages);
                return ToTable(collection.Aggregate(pipeline).ToList());
            }
            case "countDocuments":
            case "count":
            {
                var n = collection.CountDocuments(Doc(args.Count > 0 ? args[0] : "{}"));
                return One("count", n);
            }
            case "distinct":
            {
                // The field name is the first argument with surrounding quotes removed; with no
                // arguments args[0] throws.
                var field = args[0].Trim().Trim('"', '\'');
                var values = collection.Distinct<BsonValue>(field, Doc(args.Count > 1 ? args[1] : "{}")).ToList();
                var t = new DataTable(); t.Columns.Add(field, typeof(object));
                // The distinct values are fetched in full and only then cut down to the limit.
                foreach (var v in values.Take(top)) t.Rows.Add(Val(v));
                return t;
            }
            case "insertOne":
                collection.InsertOne(Doc(args[0]));
                return One("affected", 1);
            case "insertMany":
            {
                var docs = BsonSerializer.Deserialize<BsonArray>(args[0]).Select(x => x.AsBsonDocument).ToList();
                // An empty array skips the insert call and reports 0 affected.
                if (docs.Count > 0) collection.InsertMany(docs);
                return One("affected", docs.Count);
            }
            case "updateOne":
            {
                var r = collection.UpdateOne(Doc(args[0]), Doc(args[1]));
                // ModifiedCount leaves out documents that matched but were already in the
                // requested state.
                return One("affected", r.ModifiedCount);
            }
            case "updateMany":
            {
                var r = collection.UpdateMany(Doc(args[0]), Doc(args[1]));
                return One("affected", r.ModifiedCount);
            }
            case "deleteOne":
                return One("affected", collection.DeleteOne(Doc(args[0])).DeletedCount);
            case "deleteMany":
                // With no filter, deleteMany uses an empty document and removes every document in
                // the collection.
                return One("affected", collection.DeleteMany(Doc(args.Count > 0 ? args[0] : "{}")).DeletedCount);
        }
        throw new Exception("Unsupported method " + method);
    }

    // ======================================================================
    //  shell-source parsing helpers
    // ======================================================================

    /// <summary>Text between the bracket at <paramref name="open"/> and its match — string- and nesting-aware. <paramref name="end"/> = index of the final bracket.</summary>
    private static string Balanced(string s, int open, out int end)
    {
        int depth = 0; char quote = '\0';
        for (int i = open; i < s.Length; i++)
        {
            var ch = s[i];
            // Inside a string, a backslash skips the next character, so an escaped quote does not
            // end the string and brackets inside strings are not counted.
            if (quote != '\0') { if (ch == '\\') i++; else if (ch == quote) quote = '\0'; continue; }
            if (ch == '"' || ch == '\'') { quote = ch; continue; }
            // All three bracket kinds share one depth counter, so any closing bracket matches any
            // opening one.
            if (ch == '(' || ch == '{' || ch == '[') depth++;
            else if (ch == ')' || ch == '}' || ch == ']') { depth--; if (depth == 0) { end = i; return s.Substring(open + 1, i - open - 1); } }
        }
        throw new Exception("Brackets do not match in the query.");
    }

    /// <summary>Split  {a:1},{b:2}  at the top level.</summary>
    private static List<string> SplitArgs(string s)
    {
        var result = new List<string>();
        int depth = 0; char quote = '\0'; bool escaped = false;
        var cur = new StringBuilder();
        foreach (var ch in s)
        {
            // As in Balanced, a backslash inside a string skips the next character, so an escaped
            // quote does not end the string.
            if (quote != '\0') { cur.Append(ch); if (escaped) escaped = false; else if (ch == '\\') escaped = true; else if (ch == quote) quote = '\0'; continue; }
            if (ch == '"' || ch == '\'') { quote = ch; cur.Append(ch); continue; }
            if (ch == '{' || ch == '[' || ch == '(') depth++;
            if (ch == '}' || ch == ']' || ch == ')') depth--;
            if (ch == ',' && depth == 0) { result.Add(cur.ToString()); cur.Clear(); }
            else cur.Append(ch);
        }
        // A blank or whitespace-only argument list yields no arguments rather than one empty one.
        if (cur.ToString().Trim().Length > 0) result.Add(cur.ToString());
        return result;
    }

    /// <summary>Parse a document the way mongosh accepts it — Extended JSON, which it is: unquoted keys, single quotes, ISODate(…), NumberLong(…) and regex literals are all real Mongo JSON too.</summary>
    private static BsonDocument Doc(string s) => string.IsNullOrWhiteSpace(s) ? new BsonDocument() : BsonDocument.Parse(s);

    // ======================================================================
    //  result shaping
    // ======================================================================

    /// <summary>Count reported back — what `db.orders.deleteMany(…)` prints as "DeletedCount".</summary>
    private static DataTable One(string col, long v)
    {
        var t = new DataTable(); t.Columns.Add(col, typeof(long)); t.Rows.Add(v); return t;
    }

    /// <summary>BSON value → something that travels as JSON for the grid and for saved results.</summary>
    private static object Val(BsonValue v)
    {
        switch (v.BsonType)
        {
            case BsonType.Null:
            case BsonType.Undefined: return DBNull.Value;
            case BsonType.String:    return v.AsString;
            case BsonType.Int32:     return (long)v.AsInt32;
            case BsonType.Int64:     return v.AsInt64;
            case BsonType.Double:    return v.AsDouble;
            case BsonType.Boolean:   return v.AsBoolean;
            case BsonType.DateTime:  return v.ToUniversalTime();
            case BsonType.ObjectId:  return v.AsObjectId.ToString();
            // Converting to double can lose precision for Decimal128 values with many significant
            // digits.
            case BsonType.Decimal128:return (double)Decimal128.ToDecimal(v.AsDecimal128);
            case BsonType.Binary:    return Convert.ToBase64String(v.AsBsonBinaryData.Bytes);
            // Arrays, embedded documents and other types become a relaxed Extended JSON string.
            default:                 return v.ToJson(new JsonWriterSettings { OutputMode = JsonOutputMode.RelaxedExtendedJson });
        }
    }

    /// <summary>Flatten documents to rows. The id column goes first — it's the column everyone wants to see.</summary>
    private static DataTable ToTable(List<BsonDocument> docs)
    {
        var table = new DataTable();
        var names = new List<string>();
        // The column list is the union of field names across all documents, in order of first
        // appearance; a missing field becomes DBNull.
        foreach (var d in docs)
            foreach (var e in d.Elements)
                if (!names.Contains(e.Name)) names.Add(e.Name);
        if (names.Remove("_id")) names.Insert(0, "_id");   // _id sits first — it's the one everyone wants to see
        foreach (var n in names) table.Columns.Add(n, typeof(object));
        foreach (var d in docs)
        {
            var row = table.NewRow();
            foreach (var n in names) row[n] = d.Contains(n) ? Val(d[n]) : (object)DBNull.Value;
            table.Rows.Add(row);
        }
        return table;
    }
}
