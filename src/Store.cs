/*
 * Persists JSON documents, keyed by kind and numeric id, and string key-value pairs in two SQLite
 * tables created by the constructor. Each operation opens its own connection while holding a
 * shared lock, and because C# locks are reentrant, members such as Add can call other locked
 * members while already holding it. Writes encrypt values whose key or kind is listed as secret,
 * and every read passes the stored text through Crypt.Decrypt. Deleting a document that carries a
 * uid records a tombstone in a JSON map kept under the kv key "sync.tomb", which AddTombstone
 * trims by age and count.
 */
using System.Globalization;
using System.IO;
using Microsoft.Data.Sqlite;
using System.Text.Json.Nodes;

namespace Setu.Server;

/// <summary>SQLite-backed document and key-value store.</summary>
public class Store
{
    private readonly string _cs;
    private readonly object _lock = new();
    public Store(string path)
    {
        // GetFullPath turns a relative path into an absolute one, so GetDirectoryName always
        // yields a parent folder to create before SQLite opens the file.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        _cs = "Data Source=" + path;
        Exec("CREATE TABLE IF NOT EXISTS docs(kind TEXT NOT NULL, id INTEGER NOT NULL, json TEXT NOT NULL, PRIMARY KEY(kind,id))");
        Exec("CREATE TABLE IF NOT EXISTS kv(k TEXT PRIMARY KEY, v TEXT)");
    }
    private void Exec(string sql, params (string, object?)[] ps)
    {
        lock (_lock)
        {
            using var c = new SqliteConnection(_cs); c.Open();
            using var cmd = c.CreateCommand(); cmd.CommandText = sql;
            // A null value is bound as DBNull so the column receives SQL NULL rather than a
            // missing parameter.
            foreach (var (n, v) in ps) cmd.Parameters.AddWithValue(n, v ?? DBNull.Value);
            cmd.ExecuteNonQuery();
        }
    }
    // Keys and document kinds whose values are encrypted at rest.
    static readonly HashSet<string> SecretKeys = new() { "ai.settings", "u:smtp", "u:notify", "u:sync", "u:users", "licence", "licence.trial" };
    static readonly HashSet<string> SecretKinds = new() { "ds" };
    static string EncIf(bool secret, string s) => secret ? Crypt.Encrypt(s) : s;

    /// <summary>Encrypts secret rows that are still stored as plain text. Values that are
    /// already encrypted are skipped, so repeated calls are harmless.</summary>
    public void MigrateSecrets()
    {
        lock (_lock)
        {
            using var c = new SqliteConnection(_cs); c.Open();
            var rows = new List<(string kind, long id, string json)>();
            using (var cmd = c.CreateCommand())
            {
                // The kind list here is written out by hand and matches the contents of
                // SecretKinds.
                cmd.CommandText = "SELECT kind,id,json FROM docs WHERE kind IN ('ds')";
                using var rd = cmd.ExecuteReader();
                while (rd.Read()) if (!Crypt.IsEncrypted(rd.GetString(2))) rows.Add((rd.GetString(0), rd.GetInt64(1), rd.GetString(2)));
            }
            // The rows are gathered first, and the reader is disposed at the end of the block
            // above before these updates run on the same connection.
            foreach (var (kind, id, json) in rows)
            {
                using var cmd = c.CreateCommand();
                cmd.CommandText = "UPDATE docs SET json=$j WHERE kind=$k AND id=$i";
                cmd.Parameters.AddWithValue("$j", Crypt.Encrypt(json)); cmd.Parameters.AddWithValue("$k", kind); cmd.Parameters.AddWithValue("$i", id);
                cmd.ExecuteNonQuery();
            }
        }
        // Each key is read under its own lock. SetKv then encrypts the value because every key in
        // this loop is in SecretKeys.
        foreach (var key in SecretKeys)
        {
            string? v;
            lock (_lock)
            {
                using var c = new SqliteConnection(_cs); c.Open();
                using var cmd = c.CreateCommand(); cmd.CommandText = "SELECT v FROM kv WHERE k=$k"; cmd.Parameters.AddWithValue("$k", key);
                var r = cmd.ExecuteScalar(); v = r == null || r is DBNull ? null : r.ToString();
            }
            if (v != null && !Crypt.IsEncrypted(v)) SetKv(key, v);
        }
    }
    public string? GetKv(string key)
    {
        lock (_lock)
        {
            using var c = new SqliteConnection(_cs); c.Open();
            using var cmd = c.CreateCommand(); cmd.CommandText = "SELECT v FROM kv WHERE k=$k"; cmd.Parameters.AddWithValue("$k", key);
            var v = cmd.ExecuteScalar();
            // Values of every key, secret or not, are passed through Decrypt on the way out.
            return v == null || v is DBNull ? null : Crypt.Decrypt(v.ToString()!);
        }
    }
    public void SetKv(string key, string? value)
    {
        // Secrecy depends on an exact match against SecretKeys. A key such as "u:smtp2" is stored
        // as given.
        var stored = EncIf(SecretKeys.Contains(key), value!);
        Exec("INSERT INTO kv(k,v) VALUES($k,$v) ON CONFLICT(k) DO UPDATE SET v=$v", ("$k", key), ("$v", stored));
    }
    public long NextId(string kind)
    {
        lock (_lock)
        {
            using var c = new SqliteConnection(_cs); c.Open();
            // The next id is one past the current maximum for the kind. With ids 1, 2 and 5 it
            // returns 6, and a kind with no rows gets 1, because COALESCE turns the NULL maximum
            // into 0.
            using var cmd = c.CreateCommand(); cmd.CommandText = "SELECT COALESCE(MAX(id),0)+1 FROM docs WHERE kind=$k"; cmd.Parameters.AddWithValue("$k", kind);
            return Convert.ToInt64(cmd.ExecuteScalar());
        }
    }
    // Takes the next id and writes the row under one lock, so writers running side by side never
    // share an id.
    public long Add(string kind, JsonObject doc)
    {
        lock (_lock) { var id = NextId(kind); Put(kind, id, doc); return id; }
    }
    public JsonObject? Get(string kind, long id)
    {
        lock (_lock)
        {
            using var c = new SqliteConnection(_cs); c.Open();
            using var cmd = c.CreateCommand(); cmd.CommandText = "SELECT json FROM docs WHERE kind=$k AND id=$i";
            cmd.Parameters.AddWithValue("$k", kind); cmd.Parameters.AddWithValue("$i", id);
            var v = cmd.ExecuteScalar();
            // Returns null when no row exists or when the decrypted JSON is not an object.
            return v == null || v is DBNull ? null : (JsonNode.Parse(Crypt.Decrypt(v.ToString()!)) as JsonObject);
        }
    }
    public List<JsonObject> List(string kind)
    {
        var list = new List<JsonObject>();
        lock (_lock)
        {
            using var c = new SqliteConnection(_cs); c.Open();
            using var cmd = c.CreateCommand(); cmd.CommandText = "SELECT json FROM docs WHERE kind=$k ORDER BY id";
            cmd.Parameters.AddWithValue("$k", kind);
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                // Rows whose JSON is not an object are skipped, so the list can be shorter than
                // the row count.
                var o = (JsonNode.Parse(Crypt.Decrypt(r.GetString(0))) as JsonObject); if (o != null) list.Add(o);
            }
        }
        return list;
    }
    public void Put(string kind, long id, JsonObject doc)
    {
        // This writes the id into the caller's object, so the stored JSON always carries its own
        // id.
        doc["id"] = id;
        Exec("INSERT INTO docs(kind,id,json) VALUES($k,$i,$j) ON CONFLICT(kind,id) DO UPDATE SET json=$j",
            ("$k", kind), ("$i", id), ("$j", EncIf(SecretKinds.Contains(kind), doc.ToJsonString())));
    }
    // Removes the row and records a tombstone for its uid, if it has one.
    public void Delete(string kind, long id)
    {
        string? uid = null;
        // Any failure while reading or parsing the row is swallowed. The row is still purged, but
        // no tombstone is written.
        try { uid = Get(kind, id)?["uid"]?.ToString(); } catch { }
        Purge(kind, id);
        if (!string.IsNullOrEmpty(uid)) AddTombstone(uid!, DateTime.UtcNow);
    }
    public void Purge(string kind, long id)
    {
        Exec("DELETE FROM docs WHERE kind=$k AND id=$i", ("$k", kind), ("$i", id));
    }

    // Server-wide tombstone registry: uid -> deletion time (UTC).
    public Dictionary<string, DateTime> Tombstones()
    {
        var d = new Dictionary<string, DateTime>();
        var j = JsonNode.Parse(GetKv("sync.tomb") ?? "{}") as JsonObject;
        // Entries whose value does not parse as a date are dropped. Parsed times are converted to
        // UTC.
        if (j != null) foreach (var kv in j) if (DateTime.TryParse(kv.Value?.ToString(), null, DateTimeStyles.RoundtripKind, out var t)) d[kv.Key] = t.ToUniversalTime();
        return d;
    }

    // Serializes the read-modify-write of the tombstone registry.
    private readonly object _tombLock = new();
    public void AddTombstone(string uid, DateTime at)
    {
        lock (_tombLock)
        {
            // _tombLock covers the whole read-modify-write, while Tombstones and SetKv each take
            // _lock only for their own steps.
            var d = Tombstones();
            // A tombstone at least as new as this one already records the deletion.
            if (d.TryGetValue(uid, out var existing) && existing >= at) return;
            d[uid] = at;
            // Keep only entries from the last year, newest 5000.
            var keep = d.Where(p => p.Value > DateTime.UtcNow.AddDays(-365)).OrderByDescending(p => p.Value).Take(5000);
            var o = new JsonObject();
            // The round-trip "o" format is used so that Tombstones can parse the time back with
            // RoundtripKind.
            foreach (var p in keep) o[p.Key] = p.Value.ToString("o");
            SetKv("sync.tomb", o.ToJsonString());
        }
    }
}
