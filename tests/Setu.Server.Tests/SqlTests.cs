/*
 * Tests for the SQL routes of the shared server, each against a fresh database made through
 * Engines. They cover script splitting, paging, single-clause filters, business-term expansion,
 * edit batches turned into SQL or DDL, read-only checks, plans and timings, quality scans, notes,
 * saved queries, migrations, spreadsheet parsing and loading, joins across connections, endpoint
 * parameters, and column typing in pipelines. Names come from Engines.NewName where a test saves
 * documents, so tests sharing the server do not see each other's terms, endpoints or tables.
 */
using System.IO.Compression;
using System.Text;
using System.Text.Json.Nodes;
using Xunit;

namespace Setu.Server.Tests;

[Collection("server")]
public class SqlTests(SharedServer s)
{
    /// <summary>
    /// Three rows with amounts 5, 7 and 9. Row 2 has a NULL email and row 3 a NULL phone.
    /// </summary>
    const string People = "CREATE TABLE p(id INTEGER PRIMARY KEY, name TEXT, email TEXT, phone TEXT, amount REAL);" +
        "INSERT INTO p VALUES (1, 'a', 'asha@example.com', '9876543210', 5), (2, 'b', NULL, '12', 7), (3, 'c', 'c@x.io', NULL, 9);";
    /// <summary>
    /// Column i of each row, counted after the row-number cell has been dropped.
    /// </summary>
    static List<string?> Col(JsonNode? result, int i) => Server.Rows(result).Select(r => r[i]).ToList();
    JsonArray Exec(object args) => s.Ok("rdb/dml/execute", args)!.AsArray();

    [Fact]
    public void ScriptsRunStatementByStatementWithPagingAndErrorContinue()
    {
        var id = Engines.NewSqlite(s, People);
        // Without errorContinue the script stops at the failing statement. Two results come back:
        // the first SELECT and the error, and "SELECT 2" never runs.
        var r = Exec(new { dataSourceId = id, sql = "SELECT name FROM p ORDER BY id; SELECT nope; SELECT 2" });
        Assert.Equal(2, r.Count);
        Assert.Contains("no such column", r[1]!["message"]!.ToString());
        // With errorContinue all three statements give a result, the failed one included.
        r = Exec(new { dataSourceId = id, sql = "SELECT name FROM p ORDER BY id; SELECT nope; SELECT 2", errorContinue = true });
        Assert.Equal(3, r.Count);

        // Page 1 of size 2 over names a, b and c returns a and b and reports more to come. Page 2
        // returns only c.
        var page = Exec(new { dataSourceId = id, sql = "SELECT name FROM p ORDER BY id", pageNo = 1, pageSize = 2 })[0];
        Assert.Equal(new[] { "a", "b" }, Col(page, 0));
        Assert.True(page!["hasNextPage"]!.GetValue<bool>());
        Assert.Equal(new[] { "c" }, Col(Exec(new { dataSourceId = id, sql = "SELECT name FROM p ORDER BY id", pageNo = 2, pageSize = 2 })[0], 0));

        // One statement as a whole: the trigger body's semicolons stay inside it.
        r = Exec(new { dataSourceId = id, single = true, sql = "CREATE TRIGGER tr AFTER INSERT ON p BEGIN UPDATE p SET amount = 0 WHERE id = NEW.id; END;" });
        Assert.True(r.Single()!["success"]!.GetValue<bool>());
        // The trigger created above runs on this insert and sets amount to 0 for row 4. That is
        // why the count with "amount = 0" below is 1.
        Assert.Equal(1, s.Ok("rdb/dml/execute_update", new { dataSourceId = id, sql = "INSERT INTO p(id, name, amount) VALUES (4, 'd', 3)" })!["updateCount"]!.GetValue<int>());
        Assert.True(s.Ok("rdb/dml/execute_ddl", new { dataSourceId = id, sql = "CREATE TABLE q(a)" })!["success"]!.GetValue<bool>());
        Assert.Equal(1, s.Ok("rdb/dml/count", new { dataSourceId = id, tableName = "p", where = "WHERE amount = 0" })!.GetValue<long>());
        // The count wraps the given SELECT, trailing semicolon included, and ids 2, 3 and 4 match.
        Assert.Equal(3, s.Ok("rdb/dml/count", new { dataSourceId = id, sql = "SELECT * FROM p WHERE id > 1;" })!.GetValue<long>());
    }

    [Fact]
    public void TablePagesAreFilteredOrderedAndCarryColumnMetadata()
    {
        var id = Engines.NewSqlite(s, People);
        // Amounts above 5 are 7 and 9, and descending order puts row 3 first. Page size 1 leaves
        // row 2 for a next page. Column 0 is id, so the name is read from column 1.
        var r = s.Ok("rdb/dml/execute_table", new { dataSourceId = id, tableName = "p", where = "amount > 5", orderBy = "amount", orderDir = "desc", pageSize = 1 })![0];
        Assert.Equal(new[] { "c" }, Col(r, 1));
        Assert.True(r!["hasNextPage"]!.GetValue<bool>());
        Assert.True(r["canEdit"]!.GetValue<bool>());
        // originalSql is the bare table read, without the filter, order or paging that were
        // applied.
        Assert.Equal("SELECT * FROM \"p\"", r["originalSql"]!.ToString());
        // Index 0 is the row-number header, so the id column's header is at index 1.
        var idHeader = r["headerList"]![1]!;
        Assert.True(idHeader["primaryKey"]!.GetValue<bool>());
        Assert.Equal("INTEGER", idHeader["columnType"]!.ToString());

        // Ordered by name, page 2 of size 2 holds only c, the last row.
        r = s.Ok("rdb/dml/execute_table", new { dataSourceId = id, tableName = "p", orderRaw = "ORDER BY name", pageNo = 2, pageSize = 2 })![0];
        Assert.Equal(new[] { "c" }, Col(r, 1));
        Assert.False(r!["hasNextPage"]!.GetValue<bool>());
    }

    [Fact]
    public void AFilterOrOrderHoldsOneClauseOnly()
    {
        var id = Engines.NewSqlite(s, People);
        // A second statement, a line comment and a block comment are each refused as more than one
        // clause.
        foreach (var where in new[] { "id = 1; DROP TABLE p", "id = 1 -- x", "id = 1 /* x */" })
            Assert.Contains("Only a single condition", s.Call("rdb/dml/execute_table", new { dataSourceId = id, tableName = "p", where })["errorMessage"]!.ToString());
        Assert.Contains("Only a single condition", s.Call("rdb/dml/execute_table", new { dataSourceId = id, tableName = "p", orderRaw = "id; DELETE FROM p" })["errorMessage"]!.ToString());
        // The table still has 3 rows, so the refused inputs ran nothing.
        Assert.Equal(3, s.Ok("rdb/dml/count", new { dataSourceId = id, tableName = "p" })!.GetValue<long>());
    }

    [Fact]
    public void GlossaryTermsExpandInSql()
    {
        var id = Engines.NewSqlite(s, People);
        var tag = Engines.NewName();
        s.Ok("setu/doc/save", new { kind = "metric", doc = new { name = tag + "Total", type = "measure", expr = "SUM(amount)" } });
        // One term can use another, and expansion follows the chain.
        s.Ok("setu/doc/save", new { kind = "metric", doc = new { name = tag + "Twice", type = "measure", expr = "{{" + tag + "Total}} * 2" } });
        // SUM(amount) is 5 + 7 + 9 = 21, times 2 is 42, and divided by 3 is 14.
        var r = Exec(new { dataSourceId = id, sql = "SELECT {{" + tag + "Twice}} / 3 FROM p" })[0];
        Assert.Equal("14", Col(r, 0)[0]);
        // Each measure is wrapped in parentheses where it is expanded, so Total becomes
        // (SUM(amount)) inside Twice, and Twice becomes ((SUM(amount)) * 2).
        Assert.Equal("SELECT ((SUM(amount)) * 2) / 3 FROM p", r!["sql"]!.ToString());
        s.Ok("setu/doc/save", new { kind = "metric", doc = new { name = tag + "Name", type = "dimension", expr = "upper(name)" } });
        // This term refers to itself, which gives the "in a loop" error below.
        s.Ok("setu/doc/save", new { kind = "metric", doc = new { name = tag + "Loop", expr = "1 + {{" + tag + "Loop}}" } });
        // A dimension is inserted as written, without the parentheses a measure gets.
        Assert.Equal("SELECT upper(name) FROM p", Exec(new { dataSourceId = id, sql = "SELECT {{" + tag + "Name}} FROM p" })[0]!["sql"]!.ToString());
        Assert.Contains("in a loop", s.Call("rdb/dml/execute", new { dataSourceId = id, sql = "SELECT {{" + tag + "Loop}}" })["errorMessage"]!.ToString());
        Assert.Contains("Unknown business term {{" + tag + "Gone}}", s.Call("rdb/dml/execute", new { dataSourceId = id, sql = "SELECT {{" + tag + "Gone}}" })["errorMessage"]!.ToString());
    }

    [Fact]
    public void EditBatchesBecomeSqlAndTableEditsBecomeDdl()
    {
        var id = Engines.NewSqlite(s, People);
        // The first header is the row-number column. Each dataList starts with that cell, which
        // the generated SQL leaves out.
        var headers = new object[] { new { name = "#", dataType = "SETU_ROW_NUMBER" }, new { name = "id", primaryKey = true }, new { name = "name" } };
        var ops = new object[]
        {
            new { type = "UPDATE", dataList = new[] { "1", "1", "A" }, oldDataList = new[] { "1", "1", "a" } },
            new { type = "DELETE", dataList = new[] { "2", "2", "b" } },
            new { type = "CREATE", dataList = new[] { null, "9", "O'Neil" } },
        };
        var sql = s.Ok("rdb/dml/get_update_sql", new { dataSourceId = id, tableName = "p", headerList = headers, operations = ops })!.ToString();
        // The UPDATE sets every non-row-number column and finds the row by the key's old value.
        // The INSERT drops the null row-number cell, and every value is quoted as text with its
        // apostrophe doubled.
        Assert.Equal("UPDATE \"p\" SET \"id\" = '1', \"name\" = 'A' WHERE \"id\" = '1';\nDELETE FROM \"p\" WHERE \"id\" = '2';\nINSERT INTO \"p\" (\"id\", \"name\") VALUES ('9', 'O''Neil');\n", sql);
        // Without a key column the row is found by every value it held, a null by IS NULL.
        var noKey = new object[] { new { name = "#", dataType = "SETU_ROW_NUMBER" }, new { name = "name" }, new { name = "email" } };
        // copy_update_sql gives the same text as get_update_sql.
        Assert.Equal("DELETE FROM \"p\" WHERE \"name\" = 'b' AND \"email\" IS NULL;\n",
            s.Ok("rdb/dml/copy_update_sql", new { dataSourceId = id, tableName = "p", headerList = noKey, operations = new[] { new { type = "DELETE", dataList = new[] { "2", "b", null } } } })!.ToString());

        // nullable = 0 becomes NOT NULL, the key is written as a separate PRIMARY KEY clause, and
        // defaultValue is copied as given.
        var create = s.Ok("rdb/table/modify/sql", new { dataSourceId = id, newTable = new { name = "n", columnList = new object[] { new { name = "id", columnType = "INTEGER", primaryKey = true, nullable = 0 }, new { name = "v", columnType = "TEXT", defaultValue = "'x'" } } } })!;
        Assert.Equal("CREATE TABLE \"n\" (\n  \"id\" INTEGER NOT NULL,\n  \"v\" TEXT DEFAULT 'x',\n  PRIMARY KEY (\"id\")\n);", create[0]!["sql"]!.ToString());

        var my = Engines.NewMariaDb(s, "CREATE TABLE t(id INT PRIMARY KEY, n TEXT)");
        var alter = s.Ok("rdb/table/modify/sql", new { dataSourceId = my, databaseName = "d", oldTable = new { name = "t" }, newTable = new { name = "t2", columnList = new object[] {
            new { name = "x", columnType = "int", nullable = 0, editStatus = "ADD" }, new { name = "n2", oldName = "n", columnType = "varchar(20)", editStatus = "MODIFY" }, new { name = "id", editStatus = "DELETE" } } } })!;
        // The table is renamed first, so every later statement names `t2`. A MODIFY with an
        // oldName gives a RENAME COLUMN followed by a MODIFY COLUMN, and MariaDB names are
        // backquoted with the database.
        Assert.Equal(new[] { "ALTER TABLE `d`.`t` RENAME TO `t2`;", "ALTER TABLE `d`.`t2` ADD COLUMN `x` int NOT NULL;", "ALTER TABLE `d`.`t2` RENAME COLUMN `n` TO `n2`;",
            "ALTER TABLE `d`.`t2` MODIFY COLUMN `n2` varchar(20);", "ALTER TABLE `d`.`t2` DROP COLUMN `id`;" }, alter.AsArray().Select(a => a!["sql"]!.ToString()));
    }

    [Fact]
    public void ReadsPreviewsAndPlansStaySafe()
    {
        var id = Engines.NewSqlite(s, People);
        // One SELECT with a trailing semicolon passes the read-only route.
        Assert.Equal(new[] { "a", "b", "c" }, Col(s.Ok("setu/query/readonly", new { dataSourceId = id, sql = "SELECT name FROM p ORDER BY id;" })![0], 0));
        // Each is refused: a write, two statements, and a SELECT that creates a table.
        foreach (var sql in new[] { "DELETE FROM p", "SELECT 1; SELECT 2", "SELECT * INTO x FROM p" })
            Assert.False(s.Call("setu/query/readonly", new { dataSourceId = id, sql })["success"]!.GetValue<bool>());
        // The dry run reports the 2 rows the DELETE would touch, and the count after it shows all
        // 3 rows still there.
        Assert.Equal(2, s.Ok("setu/dryrun", new { dataSourceId = id, sql = "DELETE FROM p WHERE id > 1" })!["affected"]!.GetValue<int>());
        Assert.Equal(3, s.Ok("rdb/dml/count", new { dataSourceId = id, tableName = "p" })!.GetValue<long>());
        // The SQLite plan for a primary-key lookup mentions a SEARCH on p.
        Assert.Contains("SEARCH p", s.Ok("setu/plan", new { dataSourceId = id, sql = "SELECT * FROM p WHERE id = 1" })!["plan"]!.ToString());
        Assert.Equal("sqlite", s.Ok("setu/perf/explain", new { dataSourceId = id, sql = "SELECT * FROM p" })!["kind"]!.ToString());
        var time = s.Ok("setu/perf/time", new { dataSourceId = id, sql = "SELECT * FROM p", runs = 9 })!;
        // Nine runs are asked for and the assertion expects 7 timings, while rows gives the 3 rows
        // of the result.
        Assert.Equal(7, time["times"]!.AsArray().Count);
        Assert.Equal(3, time["rows"]!.GetValue<long>());
        // A business term is expanded before the read-only check, so it cannot smuggle in a write.
        var tag = Engines.NewName();
        s.Ok("setu/doc/save", new { kind = "metric", doc = new { name = tag, type = "dimension", expr = "1; DELETE FROM p; SELECT 1" } });
        Assert.Contains("read-only", s.Call("setu/perf/time", new { dataSourceId = id, sql = "SELECT {{" + tag + "}}" })["errorMessage"]!.ToString());
        // The table still holds 3 rows, so nothing from the term's text ran.
        Assert.Equal(3, s.Ok("rdb/dml/count", new { dataSourceId = id, tableName = "p" })!.GetValue<long>());

        var pg = Engines.NewPostgres(s, "CREATE TABLE t(id int PRIMARY KEY); INSERT INTO t VALUES (1), (2)", out _);
        Assert.Contains("Seq Scan", s.Ok("setu/plan", new { dataSourceId = pg, sql = "SELECT * FROM t" })!["plan"]!.ToString());
        var plan = s.Ok("setu/perf/explain", new { dataSourceId = pg, sql = "SELECT * FROM t", analyze = true })!;
        // With analyze, the Postgres JSON plan carries the 2 rows actually read. Without it, the
        // plan below has no "Actual Rows".
        Assert.Equal(2, plan["json"]![0]!["Plan"]!["Actual Rows"]!.GetValue<double>());
        Assert.Null(s.Ok("setu/perf/explain", new { dataSourceId = pg, sql = "SELECT * FROM t" })!["json"]![0]!["Plan"]!["Actual Rows"]);
        // EXPLAIN ANALYZE executes the statement in PostgreSQL, so a DELETE with analyze is
        // refused as not read-only.
        Assert.Contains("read-only", s.Call("setu/perf/explain", new { dataSourceId = pg, sql = "DELETE FROM t", analyze = true })["errorMessage"]!.ToString());
        var my = Engines.NewMariaDb(s, "CREATE TABLE t(id INT PRIMARY KEY)");
        Assert.Equal("text", s.Ok("setu/perf/explain", new { dataSourceId = my, sql = "SELECT * FROM t" })!["kind"]!.ToString());
    }

    [Fact]
    public void QualityScanAndNotes()
    {
        // customer_id 7 has no customer, one amount is negative, one note has a leading space, two
        // notes are NULL, and both customer emails are the same.
        var id = Engines.NewSqlite(s, "CREATE TABLE customers(id INTEGER PRIMARY KEY, email VARCHAR(50));" +
            "CREATE TABLE orders(id INTEGER PRIMARY KEY, customer_id INTEGER, amount REAL, note TEXT);" +
            "INSERT INTO customers VALUES (1, 'a@x'), (2, 'a@x'); INSERT INTO orders VALUES (1, 1, -5, ' pad'), (2, 7, 3, NULL), (3, 1, 4, NULL);");
        var titles = s.Ok("setu/quality/scan", new { dataSourceId = id, tableName = "orders" })!["issues"]!.AsArray().Select(i => i!["title"]!.ToString()).ToList();
        // The missing-record issue is expected first in the list. The other titles are only
        // checked for being present.
        Assert.Equal("1 rows point to a missing record in \"customers\"", titles[0]);
        Assert.Contains("\"amount\" has negative values in 1 rows", titles);
        Assert.Contains("\"note\" has leading or trailing spaces in 1 rows", titles);
        Assert.Contains("\"note\" is empty in 2 rows", titles);
        Assert.Contains("\"email\" has duplicates", s.Ok("setu/quality/scan", new { dataSourceId = id, tableName = "customers" })!["issues"]![0]!["title"]!.ToString());

        // A table with no saved notes gives an empty object.
        Assert.Empty(s.Ok("setu/notes/get", new { dataSourceId = id, tableName = "orders" })!.AsObject());
        s.Ok("setu/notes/save", new { dataSourceId = id, tableName = "orders", notes = new { table = "every order" } });
        Assert.Equal("every order", s.Ok("setu/notes/get", new { dataSourceId = id, tableName = "orders" })!["table"]!.ToString());
    }

    [Fact]
    public void SavedQueriesKeepVersionsAndTheLogLists()
    {
        var tag = Engines.NewName();
        var id = s.Ok("operation/saved/create", new { name = tag, ddl = "SELECT 1", tabOpened = "y" })!.GetValue<long>();
        s.Ok("operation/saved/update", new { id, ddl = "SELECT 1" });
        s.Ok("operation/saved/update", new { id, ddl = "SELECT 2", status = "RELEASE" });
        // After one update with the same ddl and one that changes it, the assertion expects
        // exactly one version entry.
        Assert.Single(s.Ok("setu/ver/list", new { refKind = "saved", refId = id })!.AsArray());
        Assert.Equal("SELECT 2", s.Ok("operation/saved", new { id })!["ddl"]!.ToString());
        // Filtered to RELEASE and newest first, the query just saved is at the head of the list.
        var list = new JsonNodeList(s.Ok("operation/saved/list", new { status = "RELEASE", orderByDesc = true }));
        Assert.Equal(id, list[0]!["id"]!.GetValue<long>());
        // The delete takes its id from the query string, and reading the id afterwards gives null
        // data.
        s.Call("operation/saved?id=" + id, method: "DELETE");
        Assert.Null(s.Ok("operation/saved", new { id }));

        // The tag inside the logged SQL makes it the only match for the search below.
        s.Ok("operation/log/create", new { ddl = "SELECT '" + tag + "'" });
        var log = new JsonNodeList(s.Ok("operation/log/list", new { searchKey = tag }));
        Assert.Equal("SELECT '" + tag + "'", s.Ok("operation/log", new { id = log.Single()!["id"]!.GetValue<long>() })!["ddl"]!.ToString());
    }

    [Fact]
    public void MigrationsApplyAndRevertPerDatabaseInOneTransaction()
    {
        var id = Engines.NewPostgres(s, "SELECT 1", out _);
        var good = s.Ok("setu/doc/save", new { kind = "mig", doc = new { version = "001", name = "m1", up = "CREATE TABLE m1(a int); INSERT INTO m1 VALUES (1)", down = "DROP TABLE m1" } })!["id"]!.GetValue<long>();
        var bad = s.Ok("setu/doc/save", new { kind = "mig", doc = new { version = "002", name = "m2", up = "CREATE TABLE m2(a int); INSERT INTO nope VALUES (1)" } })!["id"]!.GetValue<long>();
        // The up script of the good migration holds two statements, so the message reports 2.
        Assert.Equal("Applied 001 (2 statement(s))", s.Ok("setu/mig/apply", new { dataSourceId = id, id = good })!["msg"]!.ToString());
        Assert.Contains("already applied", s.Ok("setu/mig/apply", new { dataSourceId = id, id = good })!["msg"]!.ToString());
        Assert.Equal("001", s.Ok("setu/mig/status", new { dataSourceId = id })![0]!["version"]!.ToString());
        // The route answers with success, and the migration's own result reports ok false.
        Assert.False(s.Ok("setu/mig/apply", new { dataSourceId = id, id = bad })!["ok"]!.GetValue<bool>());
        // The failed script's first table went back with it.
        Assert.Equal(1, s.Ok("rdb/dml/count", new { dataSourceId = id, sql = "SELECT 1 FROM information_schema.tables WHERE table_name IN ('m1', 'm2')" })!.GetValue<long>());
        // Reverting runs the down script, which drops m1 and leaves no applied migration.
        Assert.True(s.Ok("setu/mig/apply", new { dataSourceId = id, id = good, direction = "down" })!["ok"]!.GetValue<bool>());
        Assert.Empty(s.Ok("setu/mig/status", new { dataSourceId = id })!.AsArray());

        // Another database keeps its own record.
        var other = Engines.NewSqlite(s, "SELECT 1");
        // The migration record is kept per connection, so another connection starts with none.
        Assert.Empty(s.Ok("setu/mig/status", new { dataSourceId = other })!.AsArray());
    }

    /// <summary>A workbook with shared strings, an inline string, a boolean, a gap and two sheets.</summary>
    static byte[] Workbook()
    {
        const string ns = "xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\"";
        // The second shared string is split over two runs, "na" and "me", that join to "name".
        // Column C is skipped in row 1, and sheet2 is reached by an absolute Target path.
        var files = new Dictionary<string, string>
        {
            ["xl/workbook.xml"] = "<workbook " + ns + " xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\"><sheets><sheet name=\"People\" sheetId=\"1\" r:id=\"rId1\"/><sheet name=\"Two\" sheetId=\"2\" r:id=\"rId2\"/></sheets></workbook>",
            ["xl/_rels/workbook.xml.rels"] = "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"rId1\" Target=\"worksheets/sheet1.xml\"/><Relationship Id=\"rId2\" Target=\"/xl/worksheets/sheet2.xml\"/></Relationships>",
            ["xl/sharedStrings.xml"] = "<sst " + ns + "><si><t>code</t></si><si><r><t>na</t></r><r><t>me</t></r></si></sst>",
            ["xl/worksheets/sheet1.xml"] = "<worksheet " + ns + "><sheetData><row r=\"1\"><c r=\"A1\" t=\"s\"><v>0</v></c><c r=\"B1\" t=\"s\"><v>1</v></c><c r=\"D1\" t=\"inlineStr\"><is><t>ok</t></is></c></row>" +
                "<row r=\"2\"><c r=\"A2\"><v>007</v></c><c r=\"B2\" t=\"inlineStr\"><is><t>Asha</t></is></c><c r=\"D2\" t=\"b\"><v>1</v></c></row></sheetData></worksheet>",
            ["xl/worksheets/sheet2.xml"] = "<worksheet " + ns + "><sheetData><row r=\"1\"><c r=\"A1\"><v>1.5</v></c></row></sheetData></worksheet>",
        };
        using var ms = new MemoryStream();
        // The archive is disposed before ToArray, because ZipArchive writes its central directory
        // only on dispose.
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create))
            foreach (var f in files) { using var w = new StreamWriter(zip.CreateEntry(f.Key).Open(), Encoding.UTF8); w.Write(f.Value); }
        return ms.ToArray();
    }

    [Fact]
    public void SpreadsheetsAreReadAndLoadedIntoMyFiles()
    {
        var sheets = s.Ok("setu/file/parse", new { b64 = Convert.ToBase64String(Workbook()) })!.AsArray();
        Assert.Equal(new[] { "People", "Two" }, sheets.Select(x => x!["name"]!.ToString()));
        // The shared strings give "code" and "name", and the gap at C becomes null. The numeric
        // "007" keeps its leading zeros as text, and the boolean 1 becomes "true".
        Assert.Equal("[[\"code\",\"name\",null,\"ok\"],[\"007\",\"Asha\",null,\"true\"]]", sheets[0]!["rows"]!.ToJsonString());
        Assert.Equal("[[\"1.5\"]]", sheets[1]!["rows"]!.ToJsonString());

        var table = Engines.NewName();
        // The duplicate header "code" is stored as "code_2". Values 7 and 12 give INTEGER, 1 and
        // 2.5 give REAL, and x and y give TEXT.
        var load = new { table, headers = new[] { "code", "n", "code" }, rows = new[] { new[] { "7", "1", "x" }, new[] { "12", "2.5", "y" } } };
        var r = s.Ok("setu/file/load", load)!;
        Assert.Equal("[\"INTEGER\",\"REAL\",\"TEXT\"]", r["types"]!.ToJsonString());
        Assert.Equal("[\"code\",\"n\",\"code_2\"]", r["columns"]!.ToJsonString());
        // Loading the same table again without replace is refused.
        Assert.Contains("already exists", s.Call("setu/file/load", load)["errorMessage"]!.ToString());
        Assert.Equal(1, s.Ok("setu/file/load", new { table, replace = true, headers = new[] { "a" }, rows = new[] { new[] { "1" } } })!["rows"]!.GetValue<int>());
        // The load result's path is a SQLite file, so a plain SQLITE connection can read the
        // loaded table.
        var files = s.Connect(new { type = "SQLITE", alias = "files", url = "jdbc:sqlite:" + r["path"] });
        Assert.Equal("1", Server.Rows(s.Ok("rdb/dml/execute", new { dataSourceId = files, sql = "SELECT a FROM " + table })![0])[0][0]);
    }

    [Fact]
    public void QueriesJoinTablesFromSeveralConnections()
    {
        var lite = Engines.NewSqlite(s, "CREATE TABLE c(id INTEGER, name TEXT); INSERT INTO c VALUES (1, 'Asha'), (2, 'Ravi');");
        var pg = Engines.NewPostgres(s, "CREATE TABLE o(cid int, amount int); INSERT INTO o VALUES (1, 5), (1, 7), (2, 1)", out _);
        // Each source gets the name used in the joined SQL: a whole table for c, and the result of
        // a query for big. The sums are 5 + 7 = 12 and 1.
        var r = s.Ok("setu/fed/run", new
        {
            sql = "SELECT c.name, SUM(o.amount) FROM c JOIN big o ON o.cid = c.id GROUP BY c.name ORDER BY c.name",
            sources = new object[] { new { alias = "c", dataSourceId = lite, table = "c" }, new { alias = "big", dataSourceId = pg, sql = "SELECT * FROM o" } },
        })!;
        Assert.Equal("[[\"Asha\",\"12\"],[\"Ravi\",\"1\"]]", JsonSerializerRows(r["results"]![0]));
        // The Postgres source contributed its 3 rows.
        Assert.Equal(3, r["sources"]![1]!["rows"]!.GetValue<int>());
        // The joined SQL reaches no file of the server's.
        var file = Path.Combine(Server.TempDir(), "attached.db");
        // The ATTACH is refused as a failed statement, and the file it names is never created.
        var attach = s.Ok("setu/fed/run", new { sql = "ATTACH DATABASE '" + file + "' AS f", sources = new object[] { new { alias = "c", dataSourceId = lite, table = "c" } } })!;
        Assert.False(attach["results"]![0]!["success"]!.GetValue<bool>());
        Assert.False(File.Exists(file));
    }

    static string JsonSerializerRows(JsonNode? result) => System.Text.Json.JsonSerializer.Serialize(Server.Rows(result));

    [Fact]
    public void EndpointParametersBindOutsideQuotesAndCastsWithLeadingZerosKeptAsText()
    {
        var pg = Engines.NewPostgres(s, "SELECT 1", out _);
        var slug = Engines.NewName();
        // Each parameter is bound and its type read back with pg_typeof. ':a' sits inside quotes,
        // so it stays literal text.
        s.Ok("setu/doc/save", new { kind = "endpoint", doc = new { slug, ds = pg, sql = "SELECT pg_typeof(:a)::text AS a, pg_typeof(:b)::text AS b, pg_typeof(:c)::text AS c, ':a' AS lit" } });
        var body = s.Get("/ep/" + slug + "?a=007&b=7&c=1.50", out _);
        // 007 binds as text because of its leading zeros, 7 as bigint and 1.50 as numeric.
        Assert.Equal("{\"a\":\"text\",\"b\":\"bigint\",\"c\":\"numeric\",\"lit\":\":a\"}", JsonNode.Parse(body)!["rows"]![0]!.ToJsonString());
    }

    [Fact]
    public void LoadedTablesTypeTheirColumnsFromTheValues()
    {
        var lite = Engines.NewSqlite(s, "SELECT 1");
        var pg = Engines.NewPostgres(s, "SELECT 1", out _);
        // The pipe copies the SQLite query's one row into a new Postgres table named typed.
        var pipe = s.Ok("setu/doc/save", new { kind = "pipe", doc = new { name = "types", src = new { ds = lite, sql = "SELECT '007' AS code, '0' AS zero, '-5' AS neg, '0.5' AS half, '01.5' AS odd, NULL AS none" }, dst = new { ds = pg, table = "typed" } } })!["id"]!.GetValue<long>();
        Assert.Equal("ok", s.Ok("setu/pipe/run", new { id = pipe })!["state"]!.ToString());
        var types = Server.Rows(s.Ok("rdb/dml/execute", new { dataSourceId = pg, sql = "SELECT column_name, data_type FROM information_schema.columns WHERE table_name = 'typed' ORDER BY ordinal_position" })![0]);
        // '0' and '-5' become bigint and '0.5' double precision, but '007' and '01.5' stay text
        // because of their leading zeros. A column that is only NULL is text.
        Assert.Equal(new[] { "code text", "zero bigint", "neg bigint", "half double precision", "odd text", "none text" }, types.Select(t => t[0] + " " + t[1]));
    }
}
