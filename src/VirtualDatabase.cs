/*
 * Presents stores without a native ADO.NET driver through DbConnection and DbCommand. A derived
 * command implements Run to return a DataTable, and ExecuteReader, ExecuteNonQuery and
 * ExecuteScalar each call Run once and read from that table. A derived connection implements
 * Connect, which Open calls before marking the connection open. BigQueryDialect builds a
 * BqConnection and writes INFORMATION_SCHEMA queries that list a dataset's tables, views and
 * columns.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using MongoDB.Driver;
using Microsoft.Data.Sqlite;

namespace Setu.Server
{
    /// <summary>
    /// Base ADO.NET adapters for data stores with no native .NET driver.
    /// A derived command produces its result as a DataTable.
    /// </summary>

    public abstract class VirtualCommand : DbCommand
    {
        DbConnection _con;
        public override string CommandText { get; set; } = "";
        public override int CommandTimeout { get; set; } = 60;
        public override CommandType CommandType { get; set; } = CommandType.Text;
        protected VirtualCommand(DbConnection c) { _con = c; }
        public override bool DesignTimeVisible { get; set; }
        public override UpdateRowSource UpdatedRowSource { get; set; }
        protected override DbConnection DbConnection { get => _con; set => _con = value; }
        /// <summary>
        /// A SqliteCommand is held only to supply a parameter collection and parameter factory. It
        /// is disposed together with this command.
        /// </summary>
        readonly SqliteCommand _hold = new SqliteCommand();
        protected override DbParameterCollection DbParameterCollection => _hold.Parameters;
        protected override DbTransaction DbTransaction { get; set; }
        public override void Cancel() { }
        public override void Prepare() { }
        protected override DbParameter CreateDbParameter() { return _hold.CreateParameter(); }
        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior)
        {
            // The DataTable from Run is exposed through DataTable.CreateDataReader, so
            // Executor.Run can read it like any provider's reader.
            return Run().CreateDataReader();
        }
        public override int ExecuteNonQuery()
        {
            var t = Run();
            // The affected count is read only when Run returns exactly one row with an "affected"
            // column; any other table gives 0.
            if (!t.Columns.Contains("affected") || t.Rows.Count != 1) return 0;
            return Convert.ToInt32(t.Rows[0]["affected"]);
        }
        public override object ExecuteScalar()
        {
            var t = Run();
            // Returns the first cell of the first row, or null when the table is empty, has no
            // columns or holds DBNull there.
            if (t.Rows.Count <= 0 || t.Columns.Count <= 0 || t.Rows[0][0] is DBNull) return null;
            return t.Rows[0][0];
        }
        protected override void Dispose(bool disposing)
        {
            if (disposing) { _hold.Dispose(); }
            base.Dispose(disposing);
        }
        protected abstract DataTable Run();
    }

    public abstract class VirtualConnection : DbConnection
    {
        public override string ConnectionString { get; set; } = "";
        ConnectionState _state;
        public override string Database => "";
        public override string DataSource => "";
        public override string ServerVersion => "";
        public override ConnectionState State => _state;
        public override void ChangeDatabase(string databaseName) { }
        public override void Close() { _state = ConnectionState.Closed; }
        /// <summary>
        /// State becomes Open only after Connect returns, so a Connect that throws leaves the state
        /// unchanged.
        /// </summary>
        public override void Open() { Connect(); _state = ConnectionState.Open; }
        protected abstract void Connect();
        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel)
        {
            // Transactions are refused outright, so callers must not begin one on these
            // connections.
            throw new NotSupportedException("This database type does not support transactions in Setu.");
        }
    }

    public class BigQueryDialect : Dialect
    {
        public BigQueryDialect()
        {
            Code = "BIGQUERY"; Name = "BigQuery"; DefaultPort = 0;
            SupportDatabase = true; SupportSchema = false;
            UrlSample = "Project ID + service-account JSON key file";
        }
        public override DbConnection Create(ConnInfo ci, string database)
        {
            // The location is taken from Extra when present. A non-empty database argument
            // overrides the one stored in ci.
            string loc = ci.Extra == null ? null : ci.Extra["location"] == null ? null : ci.Extra["location"].ToString();
            return new BqConnection(ci.Host, ci.User, string.IsNullOrEmpty(database) ? ci.Database : database, loc);
        }
        /// <summary>
        /// Backticks inside a name are escaped with a backslash, so a`b becomes `a\`b`.
        /// </summary>
        public override string Quote(string id) { return "`" + id.Replace("`", "\\`") + "`"; }
        public override string Qualified(string db, string schema, string table)
        {
            // With a dataset, the name is written as one backtick span, so dataset sales and table
            // orders give `sales.orders`. The schema is not used.
            if (!string.IsNullOrEmpty(db)) return "`" + db + "." + table + "`";
            return Quote(table);
        }
        /// <summary>
        /// Builds a single-quoted literal, escaping backslashes first and then quotes, so O'Brien
        /// becomes 'O\'Brien' and null becomes ''.
        /// </summary>
        static string S(string v) { return "'" + (v ?? "").Replace("\\", "\\\\").Replace("'", "\\'") + "'"; }
        public override List<string> Databases(DbConnection c)
        {
            return Q.Query(c, "@@datasets")
                    .Select(r => Q.Str(r, "name"))
                    .ToList();
        }
        static string Info(DbConnection c, string db)
        {
            // Prefixes the dataset with the connection's DataSource, so DataSource proj and
            // dataset sales give `proj.sales`.INFORMATION_SCHEMA.
            return "`" + c.DataSource + "." + db + "`.INFORMATION_SCHEMA";
        }
        public override List<TableInfo> Tables(DbConnection c, string db, string schema)
        {
            // Only base tables are listed here. Views come from Views with the VIEW filter, and
            // both lists are sorted by name.
            return Q.Query(c, "SELECT table_name AS name FROM " + Info(c, db)
                    + ".TABLES WHERE table_type = 'BASE TABLE' ORDER BY table_name")
                    .Select(r => new TableInfo { Name = Q.Str(r, "name") }).ToList();
        }
        public override List<string> Views(DbConnection c, string db, string schema)
        {
            return Q.Query(c, "SELECT table_name AS name FROM " + Info(c, db)
                    + ".TABLES WHERE table_type = 'VIEW' ORDER BY table_name")
                    .Select(r => Q.Str(r, "name")).ToList();
        }
        public override List<ColInfo> Columns(DbConnection c, string db, string schema, string table)
        {
            // The table name is passed through S as a literal. Nullable is true only for "YES",
            // and a missing position becomes 0.
            return Q.Query(c, "SELECT column_name AS name, data_type AS dtype, is_nullable AS nul,"
                    + " ordinal_position AS pos FROM " + Info(c, db)
                    + ".COLUMNS WHERE table_name = " + S(table) + " ORDER BY ordinal_position")
                    .Select(r => new ColInfo { Name = Q.Str(r, "name"),
                    ColumnType = Q.Str(r, "dtype"), TypeName = Q.Str(r, "dtype"),
                    Nullable = Q.Str(r, "nul") == "YES", Position = Q.Int(r, "pos") ?? 0 }).ToList();
        }
        public override List<IdxInfo> Indexes(DbConnection c, string db, string schema, string table)
        {
            // No index data is read for BigQuery, so callers get an empty list.
            return new List<IdxInfo>();
        }
    }
}
