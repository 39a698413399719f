/*
 * Checks the catalogue browsing routes against SQLite, MariaDB, PostgreSQL and DuckDB sources:
 * databases, schemas, tables and views, column details, indexes and keys, foreign keys from
 * setu/er/schema and exported DDL. It also copies, empties and drops a table and connects to
 * PostgreSQL through an SSH tunnel. Each test builds a source from its own setup SQL with the
 * Engines helpers and asks the SharedServer routes about it. The small helpers unwrap the data
 * field of the column and index answers and pick a single column by name.
 */
using System.Text.Json.Nodes;
using Xunit;

namespace Setu.Server.Tests;

/// <summary>
/// Joins the xUnit collection named server, whose tests share the SharedServer fixture and do not
/// run in parallel with one another.
/// </summary>
[Collection("server")]
public class BrowseTests(SharedServer s)
{
    /// <summary>
    /// Wraps an answer as a JsonNodeList, the form Engines.Names takes.
    /// </summary>
    static JsonNodeList L(JsonNode? n) => new(n);
    JsonNode Cols(object args) => s.Ok("rdb/table/column_list", args)!["data"]!;
    /// <summary>
    /// Index list by default; the key-list routes are passed in as route.
    /// </summary>
    JsonNode Idx(object args, string route = "rdb/table/index_list") => s.Ok(route, args)!["data"]!;
    /// <summary>
    /// Single throws unless exactly one column has the name.
    /// </summary>
    static JsonNode Col(JsonNode cols, string name) => cols.AsArray().Single(c => c!["name"]!.ToString() == name)!;

    [Fact]
    public void SqliteCatalogueIsBrowsed()
    {
        // customers holds an INTEGER PRIMARY KEY, a NOT NULL column with a default and a UNIQUE
        // column; orders references customers and has its own index; big is a view.
        var id = Engines.NewSqlite(s, "CREATE TABLE customers(id INTEGER PRIMARY KEY, name TEXT NOT NULL DEFAULT 'x', email TEXT UNIQUE);" +
            "CREATE TABLE orders(id INTEGER PRIMARY KEY, customer_id INTEGER REFERENCES customers, amount REAL); CREATE INDEX ix_c ON orders(customer_id);" +
            "CREATE VIEW big AS SELECT * FROM orders WHERE amount > 10;");
        // The database list for a SQLite source comes back empty.
        Assert.Empty(s.Ok("rdb/database/list", new { dataSourceId = id })!.AsArray());
        Assert.Equal(new[] { "customers", "orders" }, Engines.Names(L(s.Ok("rdb/table/table_list", new { dataSourceId = id }))));
        Assert.Equal(new[] { "big" }, Engines.Names(L(s.Ok("rdb/view/list", new { dataSourceId = id }))));

        var cols = Cols(new { dataSourceId = id, tableName = "customers" });
        Assert.True(Col(cols, "id")["primaryKey"]!.GetValue<bool>());
        // The INTEGER PRIMARY KEY column is reported as auto increment.
        Assert.True(Col(cols, "id")["autoIncrement"]!.GetValue<bool>());
        // nullable comes as the number 0, not a boolean.
        Assert.Equal(0, Col(cols, "name")["nullable"]!.GetValue<int>());
        // The default keeps its SQL quotes.
        Assert.Equal("'x'", Col(cols, "name")["defaultValue"]!.ToString());

        var idx = Idx(new { dataSourceId = id, tableName = "customers" });
        Assert.Contains(idx.AsArray(), i => i!["type"]!.ToString() == "UNIQUE" && i["columnList"]![0]!["name"]!.ToString() == "email");
        // The key list holds only the primary key, not the UNIQUE index on email.
        Assert.Equal("PRIMARY", Idx(new { dataSourceId = id, tableName = "customers" }, "rdb/ddl/key_list").AsArray().Single()!["type"]!.ToString());

        var er = s.Ok("setu/er/schema", new { dataSourceId = id })!;
        // orders names only the table it references, and the answer resolves the target column to
        // customers.id.
        var fk = er["fks"]!.AsArray().Single()!;
        Assert.Equal(("orders", "customer_id", "customers", "id"), (fk["from"]!.ToString(), fk["fromCol"]!.ToString(), fk["to"]!.ToString(), fk["toCol"]!.ToString()));
        Assert.StartsWith("CREATE VIEW big", s.Ok("rdb/view/view_meta", new { dataSourceId = id, viewName = "big" })!.ToString());
        // table/query returns the three columns of orders together with its CREATE TABLE text.
        var query = s.Ok("rdb/table/query", new { dataSourceId = id, tableName = "orders" })!;
        Assert.Equal(3, query["columnList"]!.AsArray().Count);
        Assert.StartsWith("CREATE TABLE orders", query["ddl"]!.ToString());
    }

    [Fact]
    public void MariaDbCatalogueIsBrowsed()
    {
        // Two rows are inserted and ANALYZE TABLE runs before the rows figure of the table list is
        // read.
        var id = Engines.NewMariaDb(s, "CREATE TABLE customers(id INT AUTO_INCREMENT PRIMARY KEY, name VARCHAR(50) NOT NULL COMMENT 'full name', email VARCHAR(100), UNIQUE KEY uq_email(email)) COMMENT='people';" +
            "CREATE TABLE orders(id INT PRIMARY KEY, customer_id INT, FOREIGN KEY (customer_id) REFERENCES customers(id));" +
            "INSERT INTO customers(name) VALUES ('a'), ('b'); ANALYZE TABLE customers; CREATE VIEW v AS SELECT name FROM customers;");
        // The database name is the last path segment of the source URL.
        var db = s.Ok("connection/datasource", new { id })!["url"]!.ToString().Split('/').Last();
        var dbs = L(s.Ok("rdb/database/list", new { dataSourceId = id }));
        // The built-in mysql database is flagged as a system database and the test's own is not.
        Assert.True(dbs.Single(d => d!["name"]!.ToString() == "mysql")!["system"]!.GetValue<bool>());
        Assert.False(dbs.Single(d => d!["name"]!.ToString() == db)!["system"]!.GetValue<bool>());

        // One argument object serves all the table, view, column, index and schema routes below.
        var args = new { dataSourceId = id, databaseName = db, tableName = "customers" };
        var tables = L(s.Ok("rdb/table/list", args));
        Assert.Equal(new[] { "customers", "orders" }, Engines.Names(tables));
        Assert.Equal("people", tables[0]!["comment"]!.ToString());
        Assert.Equal(2, tables[0]!["rows"]!.GetValue<int>());
        Assert.Equal(new[] { "v" }, Engines.Names(L(s.Ok("rdb/view/list", args))));

        var cols = Cols(args);
        Assert.True(Col(cols, "id")["autoIncrement"]!.GetValue<bool>());
        Assert.Equal("full name", Col(cols, "name")["comment"]!.ToString());
        // columnSize comes from VARCHAR(100), and a column without a default has no defaultValue
        // field.
        Assert.Equal(100, Col(cols, "email")["columnSize"]!.GetValue<int>());
        Assert.Null(Col(cols, "email")["defaultValue"]);
        var idx = Idx(args).AsArray();
        // Indexes come back primary key first, then the unique key.
        Assert.Equal(new[] { "PRIMARY", "UNIQUE" }, idx.Select(i => i!["type"]!.ToString()));
        var fk = s.Ok("setu/er/schema", args)!["fks"]!.AsArray().Single()!;
        Assert.Equal(("orders", "customers"), (fk["from"]!.ToString(), fk["to"]!.ToString()));
        // The exported DDL keeps the table comment.
        Assert.Contains("COMMENT='people'", s.Ok("rdb/table/export", args)!.ToString());
    }

    [Fact]
    public void PostgresCatalogueIsBrowsed()
    {
        // lines has a composite key declared as (sku, order_id); picks references it as (s, o);
        // public.notes references a table in sales.
        var id = Engines.NewPostgres(s, "CREATE SCHEMA sales; CREATE TABLE sales.customers(id serial PRIMARY KEY, name varchar(50) NOT NULL, email text UNIQUE);" +
            "COMMENT ON TABLE sales.customers IS 'people'; CREATE TABLE sales.orders(id int PRIMARY KEY, customer_id int REFERENCES sales.customers(id));" +
            "CREATE TABLE sales.lines(order_id int, sku text, PRIMARY KEY (sku, order_id)); CREATE TABLE sales.picks(o int, s text, FOREIGN KEY (s, o) REFERENCES sales.lines(sku, order_id));" +
            "CREATE VIEW sales.v AS SELECT name FROM sales.customers; CREATE TABLE public.notes(cid int REFERENCES sales.customers(id))", out var db);
        Assert.Contains(db, Engines.Names(L(s.Ok("rdb/database/list", new { dataSourceId = id }))));
        // The tree nests schemas under each database, and sales is among them.
        var tree = s.Ok("rdb/database/database_schema_list", new { dataSourceId = id, databaseName = db })!["databases"]!.AsArray();
        Assert.Contains("sales", Engines.Names(L(tree.Single(d => d!["name"]!.ToString() == db)!["schemas"])));

        var args = new { dataSourceId = id, databaseName = db, schemaName = "sales", tableName = "customers" };
        Assert.Equal(new[] { "public", "sales" }, Engines.Names(L(s.Ok("rdb/ddl/schema_list", args))));
        var tables = L(s.Ok("rdb/table/list", args));
        // Tables come back sorted by name, so customers comes first and carries the comment.
        Assert.Equal(new[] { "customers", "lines", "orders", "picks" }, Engines.Names(tables));
        Assert.Equal("people", tables[0]!["comment"]!.ToString());
        Assert.Equal(new[] { "v" }, Engines.Names(L(s.Ok("rdb/view/list", args))));
        var cols = Cols(args);
        // A serial column counts as auto increment, and columnType gives the full type name.
        Assert.True(Col(cols, "id")["autoIncrement"]!.GetValue<bool>());
        Assert.Equal("character varying(50)", Col(cols, "name")["columnType"]!.ToString());
        Assert.Contains(Idx(args).AsArray(), i => i!["type"]!.ToString() == "UNIQUE");
        // The primary key is listed under the name customers_pkey.
        Assert.Equal("customers_pkey", Idx(args, "rdb/table/key_list").AsArray().Single()!["name"]!.ToString());
        // Builds one from.col>to.col string per key column and sorts them; the composite key gives
        // two entries, pairing s with sku and o with order_id.
        var fks = s.Ok("setu/er/schema", args)!["fks"]!.AsArray().Select(f => f!["from"] + "." + f["fromCol"] + ">" + f["to"] + "." + f["toCol"]).Order();
        Assert.Equal(new[] { "orders.customer_id>customers.id", "picks.o>lines.order_id", "picks.s>lines.sku" }, fks);
        // A foreign key into another schema is listed with its table's schema.
        Assert.Equal("notes", s.Ok("setu/er/schema", new { dataSourceId = id, databaseName = db, schemaName = "public" })!["fks"]!.AsArray().Single()!["from"]!.ToString());
        // A key's columns come in the index's own order, not by name.
        var key = Idx(new { dataSourceId = id, databaseName = db, schemaName = "sales", tableName = "lines" }, "rdb/table/key_list").AsArray().Single()!;
        Assert.Equal(new[] { "sku", "order_id" }, key["columnList"]!.AsArray().Select(c => c!["name"]!.ToString()));
        // The exported DDL quotes both the schema and the table name.
        Assert.StartsWith("CREATE TABLE \"sales\".\"customers\" (", s.Ok("rdb/table/export", args)!.ToString());
    }

    [Fact]
    public void DuckDbCatalogueIsBrowsed()
    {
        // A DuckDB file in a fresh temporary directory.
        var id = s.Connect(new { type = "DUCKDB", alias = "duck", url = "jdbc:duckdb:" + Path.Combine(Server.TempDir(), "d.duckdb") });
        Engines.Exec(s, id, "CREATE TABLE t(id INTEGER PRIMARY KEY, name VARCHAR NOT NULL); INSERT INTO t VALUES (1, 'x'); CREATE VIEW vt AS SELECT * FROM t");
        Assert.Equal(new[] { "t" }, Engines.Names(L(s.Ok("rdb/table/list", new { dataSourceId = id }))));
        Assert.Equal(new[] { "vt" }, Engines.Names(L(s.Ok("rdb/view/list", new { dataSourceId = id }))));
        Assert.True(Col(Cols(new { dataSourceId = id, tableName = "t" }), "id")["primaryKey"]!.GetValue<bool>());
        // The export is compared exactly: quoted names, two-space indent, NOT NULL on the key
        // column and a separate PRIMARY KEY clause.
        Assert.Equal("CREATE TABLE \"t\" (\n  \"id\" INTEGER NOT NULL,\n  \"name\" VARCHAR NOT NULL,\n  PRIMARY KEY (\"id\")\n);", s.Ok("rdb/table/export", new { dataSourceId = id, tableName = "t" })!.ToString());
    }

    [Fact]
    public void TablesAreCopiedEmptiedAndDropped()
    {
        // Column a has no declared type, and the table holds two rows.
        var id = Engines.NewSqlite(s, "CREATE TABLE t(a); INSERT INTO t VALUES (1), (2);");
        // The copy prepare route proposes t_copy as the name of the copy.
        Assert.Equal("t_copy", s.Ok("rdb/table/copy/prepare", new { dataSourceId = id, tableName = "t" })!.ToString());
        s.Ok("rdb/table/copy", new { dataSourceId = id, tableName = "t" });
        s.Ok("rdb/table/truncate", new { dataSourceId = id, tableName = "t" });
        Assert.Equal(0, s.Ok("rdb/dml/count", new { dataSourceId = id, tableName = "t" })!.GetValue<long>());
        // Truncate emptied only t, and the copy kept both rows.
        Assert.Equal(2, s.Ok("rdb/dml/count", new { dataSourceId = id, tableName = "t_copy" })!.GetValue<long>());
        s.Ok("rdb/ddl/delete", new { dataSourceId = id, tableName = "t" });
        Assert.Equal(new[] { "t_copy" }, Engines.Names(L(s.Ok("rdb/table/list", new { dataSourceId = id }))));
        // The create and alter example routes return fixed template SQL.
        Assert.StartsWith("CREATE TABLE new_table", s.Ok("rdb/ddl/create/example")!.ToString());
        Assert.Equal("ALTER TABLE t_copy ADD new_column VARCHAR(100);", s.Ok("rdb/table/update/example", new { tableName = "t_copy" })!.ToString());
    }

    [Fact]
    public void PostgresIsReachedThroughAnSshTunnel()
    {
        // The tunnel goes through the SSH server on local port 2222.
        var ssh = new { enabled = true, host = "127.0.0.1", port = 2222, user = "setutunnel", password = "setutunnel" };
        // Engines.Postgres builds the PostgreSQL source with the ssh settings in its options.
        var id = s.Connect(Engines.Postgres("postgres", new { ssh }));
        var r = s.Ok("rdb/dml/execute", new { dataSourceId = id, sql = "SELECT current_user" })![0];
        // current_user is setu, so the query went through the tunnel to the database.
        Assert.Equal("setu", Server.Rows(r)[0][0]);

        // Another destination opens a tunnel of its own, and a wrong SSH password stops it.
        var bad = new { type = "POSTGRESQL", host = "localhost", port = "5432", database = "postgres", user = "setu", password = "setu", opts = new { ssh = new { enabled = true, host = "127.0.0.1", port = 2222, user = "setutunnel", password = "wrong" } } };
        // pre_connect with the wrong SSH password answers with an error that names the tunnel.
        var fail = s.Call("connection/datasource/pre_connect", bad);
        Assert.Contains("SSH tunnel failed", fail["errorMessage"]!.ToString());
    }
}
