/*
 * Sets up two database dialects and a step that prepares connection settings before a connection
 * is opened. The Snowflake dialect builds a driver connection string from the account host plus
 * optional warehouse and role, and reads catalog metadata through the chosen database's
 * INFORMATION_SCHEMA. The DuckDB dialect opens a file or an in-memory database and reads only the
 * 'main' schema through DuckDB's built-in catalog functions. NetKit.Apply rewrites a ConnInfo in
 * place: it copies options, swaps the password for an RDS IAM token when asked, then points host
 * and port at a local SSH forward. Tunnels sit in one static dictionary behind a lock and are
 * reused across calls.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace Setu.Server;

// ---------------------------------------------------------------------------
// Snowflake. ACCOUNT is a HOST, database and schema are separate
// concepts (databases -> schemas -> tables), and objects are
// addressed fully qualified, "DB"."SCHEMA"."TABLE".
// ---------------------------------------------------------------------------

public class SnowflakeDialect : DriverDialect
{
    public SnowflakeDialect()
    {
        Code = "SNOWFLAKE"; Name = "Snowflake"; DefaultPort = 443; SupportDatabase = true; SupportSchema = true;
        UrlSample = "Host = your account, e.g. xy12345.ap-south-1";
    }

    /// <summary>
    /// Each read builds a new case-insensitive set, so a caller that edits the returned set changes
    /// nothing shared.
    /// </summary>
    public override HashSet<string> SystemDatabases => new(StringComparer.OrdinalIgnoreCase) { "SNOWFLAKE", "SNOWFLAKE_SAMPLE_DATA" };
    public override HashSet<string> SystemSchemas => new(StringComparer.OrdinalIgnoreCase) { "INFORMATION_SCHEMA" };

    public override DbConnection Create(ConnInfo ci, string database)
    {
        var account = ci.Host.Replace("https://", "").Replace(".snowflakecomputing.com", "").TrimEnd('/');
        // An explicit database argument wins over the one saved on the connection.
        var db = string.IsNullOrEmpty(database) ? ci.Database : database;
        // db, warehouse and role are appended only when non-empty, so absent settings never reach
        // the driver as empty keys.
        var cs = "account=" + account + ";user=" + ci.User + ";password=" + ci.Password + (string.IsNullOrEmpty(db) ? "" : ";db=" + db)
               + (Opt(ci, "warehouse") != "" ? ";warehouse=" + Opt(ci, "warehouse") : "")
               + (Opt(ci, "role") != "" ? ";role=" + Opt(ci, "role") : "")
               + ";connection_timeout=30";
        return Make("Snowflake.Data.Client.SnowflakeDbConnection", "Snowflake.Data", cs, "Snowflake");
    }

    /// <summary>
    /// Empty parts are dropped, so db "" with schema S and table T gives Quote(S) + "." + Quote(T),
    /// with no leading dot.
    /// </summary>
    public override string Qualified(string db, string schema, string table)
        => (string.IsNullOrEmpty(db) ? "" : Quote(db) + ".") + (string.IsNullOrEmpty(schema) ? "" : Quote(schema) + ".") + Quote(table);

    public override void Prepare(DbConnection c, string db, string schema)
    {
        // USE SCHEMA needs both names; with either missing the session keeps the context set by
        // the connection string.
        if (string.IsNullOrEmpty(db) || string.IsNullOrEmpty(schema)) return;
        using var s = c.CreateCommand();
        s.CommandText = "USE SCHEMA " + Quote(db) + "." + Quote(schema);
        s.ExecuteNonQuery();
    }

    /// <summary>
    /// With a database, metadata reads go to that database's INFORMATION_SCHEMA; without one, the
    /// unqualified name resolves against the session's current database.
    /// </summary>
    private string Info(string db) => (string.IsNullOrEmpty(db) ? "" : Quote(db) + ".") + "INFORMATION_SCHEMA";

    public override List<string> Databases(DbConnection c) => Q.Query(c, "SELECT DATABASE_NAME AS name FROM INFORMATION_SCHEMA.DATABASES ORDER BY 1").Select(r => Q.Str(r, "name")).ToList();

    public override List<string> Schemas(DbConnection c, string db) => Q.Query(c, "SELECT SCHEMA_NAME AS name FROM " + Info(db) + ".SCHEMATA ORDER BY 1").Select(r => Q.Str(r, "name")).ToList();

    /// <summary>
    /// Only 'BASE TABLE' rows are kept, so views are left to Views; ROW_COUNT fills Rows and may be
    /// null.
    /// </summary>
    public override List<TableInfo> Tables(DbConnection c, string db, string schema)
        => Q.Query(c, "SELECT TABLE_NAME AS name, COMMENT AS cmt, ROW_COUNT AS nrows FROM " + Info(db) + ".TABLES WHERE TABLE_SCHEMA = " + S(schema) + " AND TABLE_TYPE = 'BASE TABLE' ORDER BY TABLE_NAME")
            .Select(r => new TableInfo { Name = Q.Str(r, "name"), Comment = Q.Str(r, "cmt"), Rows = Q.Int(r, "nrows") }).ToList();

    public override List<string> Views(DbConnection c, string db, string schema)
        => Q.Query(c, "SELECT TABLE_NAME AS name FROM " + Info(db) + ".VIEWS WHERE TABLE_SCHEMA = " + S(schema) + " ORDER BY TABLE_NAME").Select(r => Q.Str(r, "name")).ToList();

    /// <summary>
    /// DATA_TYPE fills both ColumnType and TypeName; a null ordinal becomes 0, while length and
    /// scale stay null when absent.
    /// </summary>
    public override List<ColInfo> Columns(DbConnection c, string db, string schema, string table)
        => Q.Query(c, "SELECT COLUMN_NAME AS name, DATA_TYPE AS dtype, IS_NULLABLE AS nul, COLUMN_DEFAULT AS def, COMMENT AS cmt, ORDINAL_POSITION AS pos, CHARACTER_MAXIMUM_LENGTH AS len, NUMERIC_SCALE AS scale FROM " + Info(db) + ".COLUMNS WHERE TABLE_SCHEMA = " + S(schema) + " AND TABLE_NAME = " + S(table) + " ORDER BY ORDINAL_POSITION")
            .Select(r => new ColInfo
            {
                Name = Q.Str(r, "name"), ColumnType = Q.Str(r, "dtype"), TypeName = Q.Str(r, "dtype"),
                Nullable = Q.Str(r, "nul") == "YES", Default = Q.Str(r, "def"), Comment = Q.Str(r, "cmt"),
                Position = Q.Int(r, "pos") ?? 0, Size = Q.Int(r, "len"), Scale = Q.Int(r, "scale")
            }).ToList();

    public override string? CreateTableDdl(DbConnection c, string db, string schema, string table)
    {
        // GET_DDL takes the object name as a string, so the quoted, qualified name is itself
        // passed as a literal; null comes back when no row is returned.
        var rows = Q.Query(c, "SELECT GET_DDL('TABLE', " + S(Qualified(db, schema, table)) + ") AS ddl");
        return rows.Count > 0 ? Q.Str(rows[0], "ddl") : null;
    }
}

// ---------------------------------------------------------------------------
// DuckDB - embedded, file or memory.
// ---------------------------------------------------------------------------

public class DuckDbDialect : DriverDialect
{
    public DuckDbDialect()
    {
        // DuckDB has no server port and exposes no database or schema levels here.
        Code = "DUCKDB"; Name = "DuckDB"; DefaultPort = 0; SupportDatabase = false; SupportSchema = false;
        UrlSample = @"jdbc:duckdb:C:\data\my.duckdb";
    }
    public override bool FileBased => true;

    /// <summary>
    /// An empty Path opens ":memory:", DuckDB's in-memory database, whose data goes away with the
    /// connection.
    /// </summary>
    public override DbConnection Create(ConnInfo ci, string database)
        => Make("DuckDB.NET.Data.DuckDBConnection", "DuckDB.NET.Data", "Data Source=" + (string.IsNullOrEmpty(ci.Path) ? ":memory:" : ci.Path), "DuckDB");

    /// <summary>
    /// No database level exists for this dialect, so the list is always empty.
    /// </summary>
    public override List<string> Databases(DbConnection c) => new();

    /// <summary>
    /// The db and schema arguments are ignored; only the 'main' schema is read, and estimated_size
    /// is DuckDB's estimate, not an exact count.
    /// </summary>
    public override List<TableInfo> Tables(DbConnection c, string db, string schema)
        => Q.Query(c, "SELECT table_name AS name, estimated_size AS nrows FROM duckdb_tables() WHERE schema_name = 'main' ORDER BY table_name")
            .Select(r => new TableInfo { Name = Q.Str(r, "name"), Rows = Q.Int(r, "nrows") }).ToList();

    /// <summary>
    /// NOT internal removes DuckDB's built-in views from the list.
    /// </summary>
    public override List<string> Views(DbConnection c, string db, string schema)
        => Q.Query(c, "SELECT view_name AS name FROM duckdb_views() WHERE schema_name = 'main' AND NOT internal ORDER BY view_name").Select(r => Q.Str(r, "name")).ToList();

    public override List<ColInfo> Columns(DbConnection c, string db, string schema, string table)
    {
        // Primary-key column names are gathered first so each column row can be marked by a
        // case-insensitive lookup.
        var pk = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // If the constraint query fails, the error is swallowed and every column is reported as
        // not a primary key.
        try
        {
            // unnest turns the constraint's column list into one row per name, so a two-column key
            // adds two entries.
            foreach (var r in Q.Query(c, "SELECT unnest(constraint_column_names) AS col FROM duckdb_constraints() WHERE schema_name = 'main' AND table_name = " + S(table) + " AND constraint_type = 'PRIMARY KEY'"))
                pk.Add(Q.Str(r, "col"));
        }
        catch { }
        return Q.Query(c, "SELECT column_name AS name, data_type AS dtype, is_nullable AS nul, column_default AS def, ordinal_position AS pos FROM information_schema.columns WHERE table_schema = 'main' AND table_name = " + S(table) + " ORDER BY ordinal_position")
            .Select(r => new ColInfo
            {
                Name = Q.Str(r, "name"), ColumnType = Q.Str(r, "dtype"), TypeName = Q.Str(r, "dtype"),
                Nullable = Q.Str(r, "nul") == "YES", Default = Q.Str(r, "def"), PrimaryKey = pk.Contains(Q.Str(r, "name")), Position = Q.Int(r, "pos") ?? 0
            }).ToList();
    }
}

// ---------------------------------------------------------------------------
// Network adapters: SSH tunnel and AWS IAM token.
// The SSH tunnel redirects the connection at a local forwarded port; the
// AWS IAM token replaces the password with a fresh token.
// ---------------------------------------------------------------------------

public static class NetKit
{
    /// <summary>
    /// Pairs an SSH client with its forward so both can be stopped and disposed together.
    /// </summary>
    private class Tunnel { public Renci.SshNet.SshClient Client = null!; public Renci.SshNet.ForwardedPortLocal Port = null!; }
    /// <summary>
    /// Keyed by the destination string built in OpenTunnel; being static, tunnels outlive the Apply
    /// call that opened them.
    /// </summary>
    private static readonly Dictionary<string, Tunnel> Tunnels = new();
    /// <summary>
    /// One lock serializes lookup, teardown and creation so two callers can't open duplicate
    /// tunnels for the same key.
    /// </summary>
    private static readonly object Gate = new();

    /// <summary>
    /// A null object, a missing key or a JSON null all yield "", which callers test against.
    /// </summary>
    private static string O(JsonObject o, string k) => o?[k]?.ToString() ?? "";

    public static void Apply(JsonObject ds, ConnInfo ci)
    {
        // Without an "opts" object the ConnInfo is left exactly as it was.
        var opts = ds["opts"] as JsonObject;
        if (opts == null) return;
        ci.Extra = opts;
        ci.Ssl = O(opts, "ssl");
        ci.CaPath = O(opts, "caPath");
        ci.Auth = O(opts, "auth");

        // Captured before any rewrite so the token and the tunnel target both use the real host
        // and port, not 127.0.0.1.
        var host = ci.Host; var port = ci.Port;
        // AWS IAM token first - it must be computed against the real host:port.
        if (ci.Auth == "aws-iam")
        {
            ci.Password = RdsToken(opts, host, port, ci.User);
            // RDS IAM requires SSL.
            if (string.IsNullOrEmpty(ci.Ssl) || ci.Ssl == "disable") ci.Ssl = "require";
        }
        // SSH tunnel: open a local forward, then redirect the connection at it.
        var ssh = opts["ssh"] as JsonObject;
        // A missing "enabled" flag counts as false.
        if (ssh != null && (ssh["enabled"]?.GetValue<bool>() ?? false))
        {
            var local = OpenTunnel(ssh, host, port);
            // From here on, the driver connects to the loopback end of the tunnel.
            ci.Host = "127.0.0.1"; ci.Port = local;
        }
    }

    private static int OpenTunnel(JsonObject ssh, string dbHost, int dbPort)
    {
        var host = O(ssh, "host");
        var user = O(ssh, "user");
        // Falls back to 22 when the port is missing, not a number, or zero or below.
        var sshPort = int.TryParse(O(ssh, "port"), out var sp) && sp > 0 ? sp : 22;
        if (host == "") throw new Exception("SSH tunnel: enter the SSH host.");
        if (user == "") throw new Exception("SSH tunnel: enter the SSH user.");

        // Any call with the same SSH host, port, user, destination and key path shares one tunnel.
        var key = host + "|" + sshPort + "|" + user + "|" + dbHost + "|" + dbPort + "|" + O(ssh, "keyPath");
        lock (Gate)
        {
            // Reuse a live tunnel for this destination.
            if (Tunnels.TryGetValue(key, out var live))
            {
                // A live tunnel hands back its bound port; a dead one is stopped and disposed
                // (errors ignored), removed, and rebuilt below.
                if (live.Client.IsConnected && live.Port.IsStarted) return (int)live.Port.BoundPort;
                try { live.Port.Stop(); live.Client.Dispose(); } catch { }
                Tunnels.Remove(key);
            }

            // Key and password methods are both added when both are given; at least one is
            // required.
            var methods = new List<Renci.SshNet.AuthenticationMethod>();
            var keyPath = O(ssh, "keyPath");
            if (keyPath != "")
            {
                if (!File.Exists(keyPath)) throw new Exception("SSH tunnel: key file not found: " + keyPath);
                var pass = O(ssh, "passphrase");
                // The passphrase is used only when non-empty.
                var pkf = pass == "" ? new Renci.SshNet.PrivateKeyFile(keyPath) : new Renci.SshNet.PrivateKeyFile(keyPath, pass);
                methods.Add(new Renci.SshNet.PrivateKeyAuthenticationMethod(user, pkf));
            }
            if (O(ssh, "password") != "") methods.Add(new Renci.SshNet.PasswordAuthenticationMethod(user, O(ssh, "password")));
            if (methods.Count == 0) throw new Exception("SSH tunnel: give a password or a private key file.");

            // Connect gives up after 15 seconds; the client sends keep-alives every 30 seconds
            // while the tunnel is open.
            var ci = new Renci.SshNet.ConnectionInfo(host, sshPort, user, methods.ToArray()) { Timeout = TimeSpan.FromSeconds(15) };
            var client = new Renci.SshNet.SshClient(ci) { KeepAliveInterval = TimeSpan.FromSeconds(30) };
            // A failed connect disposes the client before rethrowing, so nothing is stored under
            // the key.
            try { client.Connect(); }
            catch (Exception e) { client.Dispose(); throw new Exception("SSH tunnel failed: " + e.Message); }

            // Port 0 = pick any free local port.
            var port = new Renci.SshNet.ForwardedPortLocal("127.0.0.1", 0, dbHost, (uint)dbPort);
            // SSH.NET needs the forward attached to the client before Start is called.
            client.AddForwardedPort(port);
            port.Start();
            Tunnels[key] = new Tunnel { Client = client, Port = port };
            // BoundPort reports the free port actually chosen for the port 0 request.
            return (int)port.BoundPort;
        }
    }

    // ---- AWS RDS IAM auth token: a SigV4 presigned URL, no AWS SDK needed ----
    private static string Enc(string s)
    {
        // Percent-encodes byte by byte: letters, digits and - _ . ~ pass through, and every other
        // UTF-8 byte becomes %XX in uppercase hex, e.g. "a/b" becomes "a%2Fb".
        var sb = new StringBuilder();
        foreach (var b in Encoding.UTF8.GetBytes(s))
        {
            // Each byte is cast only for the range test; bytes of 0x80 and up never match, so
            // multibyte characters are always escaped.
            char c = (char)b;
            if ((c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '-' || c == '_' || c == '.' || c == '~')
                sb.Append(c);
            else sb.Append('%').Append(b.ToString("X2"));
        }
        return sb.ToString();
    }

    private static byte[] Hmac(byte[] key, string data)
    {
        using var h = new HMACSHA256(key);
        return h.ComputeHash(Encoding.UTF8.GetBytes(data));
    }

    /// <summary>
    /// SigV4 signatures and hashes are written in lowercase hex.
    /// </summary>
    private static string Hex(byte[] b) => Convert.ToHexString(b).ToLowerInvariant();

    public static string RdsToken(JsonObject o, string host, int port, string user)
    {
        // Each setting comes from the options first, then from the standard AWS environment
        // variables.
        var region = O(o, "awsRegion");
        if (region == "") region = Environment.GetEnvironmentVariable("AWS_REGION") ?? Environment.GetEnvironmentVariable("AWS_DEFAULT_REGION") ?? "";
        var key = O(o, "awsKey"); if (key == "") key = Environment.GetEnvironmentVariable("AWS_ACCESS_KEY_ID") ?? "";
        var secret = O(o, "awsSecret"); if (secret == "") secret = Environment.GetEnvironmentVariable("AWS_SECRET_ACCESS_KEY") ?? "";
        var token = O(o, "awsToken"); if (token == "") token = Environment.GetEnvironmentVariable("AWS_SESSION_TOKEN") ?? "";
        if (region == "") throw new Exception("AWS IAM: enter the AWS region (for example ap-south-1).");
        if (key == "" || secret == "") throw new Exception("AWS IAM: enter an access key and secret, or set AWS_ACCESS_KEY_ID and AWS_SECRET_ACCESS_KEY on this computer.");

        // One timestamp feeds both X-Amz-Date and the scope date so the two can't disagree across
        // midnight.
        var now = DateTime.UtcNow;
        var amzDate = now.ToString("yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture);
        var date = now.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
        // The scope has the form date/region/rds-db/aws4_request and must match the key-derivation
        // steps below.
        var scope = date + "/" + region + "/rds-db/aws4_request";
        var hostport = host + ":" + port;

        // An ordinal SortedDictionary gives the byte-order parameter order the canonical query
        // needs: "Action", "DBUser", then the "X-Amz-" keys.
        var q = new SortedDictionary<string, string>(StringComparer.Ordinal)
        {
            ["Action"] = "connect",
            ["DBUser"] = user ?? "",
            ["X-Amz-Algorithm"] = "AWS4-HMAC-SHA256",
            ["X-Amz-Credential"] = key + "/" + scope,
            ["X-Amz-Date"] = amzDate,
            ["X-Amz-Expires"] = "900",
            ["X-Amz-SignedHeaders"] = "host"
        };
        // A session token is added only for temporary credentials and falls into its sorted place
        // before X-Amz-SignedHeaders.
        if (token != "") q["X-Amz-Security-Token"] = token;
        var query = string.Join("&", q.Select(kv => Enc(kv.Key) + "=" + Enc(kv.Value)));

        // The canonical request is method, path "/", sorted query, the single host header (with
        // port), a blank line, the signed-header list, and the hash of an empty body.
        var canonical = "GET\n/\n" + query + "\nhost:" + hostport + "\n\nhost\n" + Hex(SHA256.HashData(Array.Empty<byte>()));
        var sts = "AWS4-HMAC-SHA256\n" + amzDate + "\n" + scope + "\n" + Hex(SHA256.HashData(Encoding.UTF8.GetBytes(canonical)));

        // The signing key is chained through date, region, service and terminator, each step keyed
        // by the previous HMAC.
        var k = Hmac(Encoding.UTF8.GetBytes("AWS4" + secret), date);
        k = Hmac(k, region);
        k = Hmac(k, "rds-db");
        k = Hmac(k, "aws4_request");
        var sig = Hex(Hmac(k, sts));

        // A presigned URL is used as the password; RDS accepts the password without the scheme.
        return hostport + "/?" + query + "&X-Amz-Signature=" + sig;
    }
}
