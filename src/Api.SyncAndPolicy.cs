/*
 * Brings a backup bundle into the local store, either merging it by comparing update times and
 * delete tombstones or replacing what is here. Sync runs through one bundle file in a shared
 * folder: push writes the file and pull reads it back in merge mode. A timed tick pulls and then
 * pushes when automatic sync is on. The file also decides whether a statement writes, blocks
 * writes by user role and connection policy, records each run in a capped audit log, and masks
 * result columns whose names match the user's rules first and the built-in rules second.
 */
using System.Globalization;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using MongoDB.Driver;

namespace Setu.Server;

public partial class Api
{
    /// <summary>Read a Setu bundle and bring it in. 'merge' adds new ones and takes the newer copy
    /// of each one both sides have; 'replace' overwrites this computer.</summary>
    private Dictionary<string, object?> ImportBundle(JsonObject b, string mode, bool withConns)
    {
        // The bundle is rejected unless its format field is exactly "setu-bundle".
        if (b["format"]?.ToString() != "setu-bundle") throw new Exception("This is not a Setu backup file.");
        int added = 0, updated = 0, removed = 0, skip = 0, conns = 0;
        var docs = b["docs"] as JsonObject ?? new JsonObject();
        // Maps uid to the peer's delete time in UTC. An entry whose time does not parse is
        // dropped, so it deletes nothing here.
        var deleted = new Dictionary<string, DateTime>();
        if (b["deleted"] is JsonObject delIn)
            foreach (var kv in delIn)
                if (DateTime.TryParse(kv.Value?.ToString(), null, DateTimeStyles.RoundtripKind, out var ds))
                    deleted[kv.Key] = ds.ToUniversalTime();
        // what the peer deleted since we last met wins over a copy here that never saw the delete,
        // unless we changed it after
        if (mode != "replace" && deleted.Count > 0)
            foreach (var k in SyncKinds)
                foreach (var v in _store.List(k))
                {
                    var uid = v["uid"]?.ToString();
                    if (uid == null || !deleted.TryGetValue(uid, out var when)) continue;
                    // A local copy updated after the peer's delete survives. For example, with a
                    // delete at 10:00, a copy updated at 10:05 is kept, while one updated at 09:00
                    // or with no date is purged.
                    if (DateOf(v["updatedAt"]) is { } local && local.ToUniversalTime() > when) continue;
                    long id = long.Parse(v["id"]!.ToString()!);
                    // The local copy is saved as a version before it is purged. A tombstone
                    // carrying the peer's delete time is then added.
                    SaveVersion(null, k, id, v);
                    _store.Purge(k, id);
                    _store.AddTombstone(uid, when);
                    removed++;
                }
        // Read after the delete pass, so tombstones added just above also stop the same uid from
        // being re-added out of docs below.
        var gone = _store.Tombstones();
        foreach (var kind in SyncKinds)
        {
            if (docs[kind] is not JsonArray arr) continue;
            var have = _store.List(kind);
            // Replace purges only kinds that the bundle carries as arrays. Other kinds keep their
            // data, and these purges are not counted in removed.
            if (mode == "replace") { foreach (var v in have) _store.Purge(kind, long.Parse(v["id"]!.ToString()!)); have = new(); }
            foreach (var item in arr)
            {
                if (item is not JsonObject obj) continue;
                var uid = obj["uid"]?.ToString();
                // Matches by uid only, so an item without a uid is always added as a new document.
                var cur = uid == null ? null : have.FirstOrDefault(d => d["uid"]?.ToString() == uid);
                // Skips an item deleted here unless it was updated after the delete. For example,
                // a tombstone at 10:00 with an incoming updatedAt of 10:05 lets it back in, while
                // 09:00 or no date skips it.
                if (cur == null && uid != null && mode != "replace" && gone.TryGetValue(uid, out var whenGone)
                    && !(DateOf(obj["updatedAt"]) is { } bornAfter && bornAfter.ToUniversalTime() > whenGone))
                { skip++; continue; }
                if (cur == null)
                {
                    long nid = _store.NextId(kind);
                    // A serialise-and-parse copy gives a node with no parent, apart from the
                    // bundle's tree.
                    var copy = JsonNode.Parse(obj.ToJsonString()) as JsonObject;
                    _store.Put(kind, nid, copy);
                    // Adding the copy to have means a second item with the same uid in this array
                    // takes the update path instead of being added twice.
                    have.Add(copy!);
                    added++;
                }
                else
                {
                    var inAt = DateOf(obj["updatedAt"]); var curAt = DateOf(cur["updatedAt"]);
                    // The strictly newer copy wins. Equal times or an incoming item with no date
                    // are skipped. A local copy with no date loses to any dated incoming copy.
                    if (inAt == null || (curAt != null && inAt <= curAt)) { skip++; continue; }
                    long id = long.Parse(cur["id"]!.ToString()!);
                    var merged = JsonNode.Parse(obj.ToJsonString()) as JsonObject;
                    // The old copy is kept as a version. The incoming object then replaces it
                    // whole, with no field-by-field merge.
                    SaveVersion(null, kind, id, cur);
                    _store.Put(kind, id, merged);
                    updated++;
                }
            }
        }
        // settings too, all but the mail login
        if (b["kv"] is JsonObject kvIn)
        {
            foreach (var kv in kvIn)
            {
                // Only keys listed in SyncKv are taken.
                if (!SyncKv.Contains(kv.Key) || kv.Key == "u:smtp") continue; // smtp keeps the login you set here
                _store.SetKv(kv.Key, kv.Value!.ToString());
            }
        }
        if (withConns && b["connections"] is JsonArray connsIn)
        {
            var existing = _store.List("ds");
            foreach (var item in connsIn)
            {
                if (item is not JsonObject obj) continue;
                // A connection counts as already present when alias and type both match. existing
                // is read once, so two equal entries in the bundle are both added.
                if (existing.Any(d => d["alias"]?.ToString() == obj["alias"]?.ToString() && d["type"]?.ToString() == obj["type"]?.ToString())) continue;
                long nid = _store.NextId("ds");
                _store.Put("ds", nid, JsonNode.Parse(obj.ToJsonString()) as JsonObject);
                conns++;
            }
        }
        // unchanged counts both tombstone skips and items that were not newer.
        return new() { ["added"] = added, ["updated"] = updated, ["removed"] = removed, ["unchanged"] = skip, ["connections"] = conns };
    }

    // ---- sync (one shared folder) --------------------------------------------------------
    private (string dir, string file) SyncPaths()
    {
        // A missing or non-object sync setting is treated as empty, which leads to the folder
        // error below.
        var cfg = JsonNode.Parse(_store.GetKv("u:sync") ?? "{}") as JsonObject ?? new JsonObject();
        var folder = cfg["folder"]?.ToString();
        if (string.IsNullOrWhiteSpace(folder)) throw new Exception("Choose a sync folder first (for example a OneDrive, Dropbox or network folder).");
        return (folder, Path.Combine(folder, "setu-sync.json"));
    }

    private Dictionary<string, object?> SyncPush(JsonObject? local)
    {
        var (dir, file) = SyncPaths();
        Directory.CreateDirectory(dir);
        var cfg = JsonNode.Parse(_store.GetKv("u:sync") ?? "{}") as JsonObject ?? new JsonObject();
        // Connections are included unless the setting is exactly "false".
        var bundle = BuildBundle(cfg["connections"]?.ToString() != "false", local);
        var tmp = file + ".tmp";
        // Writing to a temporary file and then moving it over setu-sync.json keeps the shared file
        // from being left half-written by a failed write.
        File.WriteAllText(tmp, bundle.ToJsonString());
        File.Move(tmp, file, overwrite: true);
        return new() { ["file"] = file, ["at"] = bundle["at"]!.ToString() };
    }

    private Dictionary<string, object?> SyncPull()
    {
        var (_, file) = SyncPaths();
        if (!File.Exists(file)) throw new Exception("No sync file there yet. Press Push on the computer that has your work.");
        var bundle = JsonNode.Parse(File.ReadAllText(file)) as JsonObject;
        var cfg = JsonNode.Parse(_store.GetKv("u:sync") ?? "{}") as JsonObject ?? new JsonObject();
        // Pull always merges and never replaces.
        var rep = ImportBundle(bundle!, "merge", cfg["connections"]?.ToString() != "false");
        // local is deep-cloned so the caller gets a node that is not tied to the parsed bundle.
        return new() { ["report"] = rep, ["local"] = bundle!["local"]?.DeepClone(), ["from"] = bundle["device"]?.ToString(), ["at"] = bundle["at"]?.ToString() };
    }

    /// <summary>Pulls, then pushes, if sync is automatic and the last sync was at least
    /// five minutes ago.</summary>
    private void TickSync()
    {
        var cfg = JsonNode.Parse(_store.GetKv("u:sync") ?? "{}") as JsonObject;
        if (cfg == null) return;
        if (cfg["auto"]?.ToString() != "true" || string.IsNullOrWhiteSpace(cfg["folder"]?.ToString())) return;
        // The time is stamped before trying, so a failing sync is retried only after five more
        // minutes. For example, a failure at 12:00 means the next attempt is at 12:05 or later.
        if ((DateTime.UtcNow - lastSyncTick).TotalMinutes < 5) return;
        lastSyncTick = DateTime.UtcNow;
        try
        {
            // Pulling first brings in newer remote work before push overwrites the shared file.
            // When no file exists yet, only the push runs.
            if (File.Exists(SyncPaths().file)) SyncPull();
            SyncPush(null);
        }
        catch (Exception e) { Console.WriteLine("[sync] " + e.Message); }
    }

    public static bool IsWrite(string sql)
    {
        // Comments are stripped first, so a leading comment cannot hide the statement's keyword
        // from the anchored patterns.
        var s = CmtRx.Replace(sql ?? "", "").Trim();
        if (WriteRx.IsMatch(s)) return true;
        // Mongo shell calls whose method name starts with a writing verb count as writes.
        if (Regex.IsMatch(s, @"^db\.[^(]*\.(insert|update|delete|replace|drop|createIndex|bulkWrite|findOneAnd)\w*\(", RegexOptions.IgnoreCase)) return true;
        // An aggregate whose pipeline names a $out or $merge stage writes its output, so it counts
        // as a write.
        if (Regex.IsMatch(s, @"^db\.[^(]*\.aggregate\(.*\$(out|merge)\b", RegexOptions.IgnoreCase | RegexOptions.Singleline)) return true;
        // WITH foo AS (...) DELETE FROM foo, or a modifying CTE hiding in a SELECT
        if (Regex.IsMatch(s, @"^\s*with\b", RegexOptions.IgnoreCase))
        {
            // Quoted text is collapsed to '' so a literal such as 'delete from x' inside a CTE is
            // not mistaken for a write.
            var noStrings = Regex.Replace(s, @"'(?:[^']|'')*'", "''");
            if (Regex.IsMatch(noStrings, @"\b(insert\s+into|update\s+\w|delete\s+from|merge\s+into)\b", RegexOptions.IgnoreCase)) return true;
        }
        return false;
    }

    // ---- who you are + write lock ------------------------------------------------------
    private string UserOf(Ctx x) { if (!string.IsNullOrWhiteSpace(x?.User)) return x.User!; return Environment.UserName; }
    private string RoleOf(string user)
    {
        // With auth on, a user missing from the users document is a viewer.
        if (AuthOn) return (UsersDoc()[user] as JsonObject)?["role"]?.ToString() ?? "viewer";
        var prof = _store.GetKv("u:profiles");
        // Without auth, an empty or missing profile set makes everyone admin, but once profiles
        // exist an unlisted user is a viewer.
        if (string.IsNullOrEmpty(prof)) return "admin"; // no profiles yet = the original desktop user
        var profiles = JsonNode.Parse(prof) as JsonObject;
        if (profiles == null || profiles.Count == 0) return "admin";
        return (profiles[user] as JsonObject)?["role"]?.ToString() ?? "viewer";
    }
    /// <summary>
    /// A connection with no policy set allows everything.
    /// </summary>
    private static string PolicyOf(JsonObject ds) => (ds["opts"] as JsonObject)?["policy"]?.ToString() ?? "full";
    private static bool MaskOn(JsonObject ds) => (ds["opts"] as JsonObject)?["mask"]?.ToString() == "true";
    /// <summary>
    /// Has the same keys as a normal result, with empty headers and rows, so callers can render a
    /// failure like any grid.
    /// </summary>
    private static Dictionary<string, object?> FailResult(string sql, string msg)
        => new() { ["sql"] = sql, ["originalSql"] = sql, ["success"] = false, ["message"] = msg, ["description"] = msg,
                   ["headerList"] = new List<object?>(), ["dataList"] = new List<object?>(), ["sqlType"] = "UNKNOWN",
                   ["hasNextPage"] = false, ["pageNo"] = 1, ["pageSize"] = 200, ["canEdit"] = false, ["tableName"] = null,
                   ["refreshTargets"] = new List<object?>(), ["statementSequence"] = 1 };

    /// <summary>null if the statement may run; otherwise why not.</summary>
    private string? WriteBlock(Ctx x, JsonObject ds)
    {
        // Role is checked before policy, so a viewer always sees the role message.
        if (RoleOf(UserOf(x)) == "viewer") return "Your role (viewer) can only read data. Ask an admin to change your role under Tools → Team & permissions.";
        if (PolicyOf(ds) == "readonly") return "This connection is set to read-only (Setu policy).";
        return null;
    }

    private void CheckWrite(Ctx x, JsonObject ds)
    {
        var block = WriteBlock(x, ds);
        if (block != null) throw new Exception(block);
        // Approval is enforced only here, not in WriteBlock. It passes only when the request's
        // approved flag is true.
        if (PolicyOf(ds) == "approval" && !x.B("approved", false))
            throw new Exception("This connection needs approval for changes. Run the statement in the query editor to send it for approval.");
    }

    private void Audit(Ctx x, JsonObject ds, string? db, string sql, bool ok, int rows, long ms, string? note, bool write)
    {
        try
        {
            // Falls back to 0 when the connection has no readable id.
            long.TryParse(ds?["id"]?.ToString(), out var connId);
            long id = _store.NextId("audit");
            // Statements longer than 4000 characters are cut to 4000 and marked with an ellipsis.
            var row = new JsonObject
            {
                ["at"] = DateTime.UtcNow.ToString("o"), ["user"] = UserOf(x), ["role"] = RoleOf(UserOf(x)),
                ["ds"] = connId, ["conn"] = ds?["alias"]?.ToString() ?? "", ["db"] = db ?? "",
                ["sql"] = sql == null || sql.Length <= 4000 ? sql ?? "" : sql[..4000] + " …",
                ["ok"] = ok, ["rows"] = rows, ["ms"] = ms, ["write"] = write, ["note"] = note ?? ""
            };
            _store.Put("audit", id, row);
            // Removes the entry exactly 20,000 ids back. For example, writing id 20001 deletes id
            // 1, so exactly one entry goes per new entry.
            if (id > 20000) _store.Delete("audit", id - 20000); // keep the last 20,000 entries
        }
        catch (Exception e) { Console.WriteLine("[audit] " + e.Message); }
    }

    // ---- masking (extra rules first, then the standard set) -----------------------------
    private List<(Regex rx, string style)> ExtraMaskRules()
    {
        var list = new List<(Regex, string)>();
        try
        {
            var s = _store.GetKv("u:mask");
            // No saved rules means only the built-in set applies.
            if (string.IsNullOrEmpty(s)) return list;
            var arr  = (JsonNode.Parse(s) as JsonObject)?["rules"] as JsonArray;
            if (arr != null)
                foreach (var e in arr)
                {
                    var pat  = e?["pattern"]?.ToString();
                    // A rule without a style masks all but the last four characters.
                    var sty  = e?["style"]?.ToString() ?? "last4";
                    // A pattern that is no valid regular expression drops only its own rule.
                    if (!string.IsNullOrWhiteSpace(pat)) try { list.Add((new Regex(pat!, RegexOptions.IgnoreCase), sty)); } catch (ArgumentException) { }
                }
        }
        catch { }
        return list;
    }

    private static string MaskValue(string v, string style)
    {
        if (string.IsNullOrEmpty(v)) return v;
        switch (style)
        {
            case "hide": return "••••••";
            case "email":
                {
                    int at = v.IndexOf('@');
                    // A value with no '@', or starting with it, is fully hidden.
                    if (at <= 0) return "••••";
                    return v[0] + "•••" + v[at..];
                }
            default: // last4
                // For example, "123456789" becomes "••••6789", and values of four characters or
                // fewer are fully hidden.
                return v.Length <= 4 ? "••••" : "••••" + v[^4..];
        }
    }

    private List<string> ApplyMask(JsonObject ds, Dictionary<string, object?>? r)
    {
        var list = new List<string>();
        // Only successful results from connections with masking on are touched.
        if (!MaskOn(ds) || r == null || r["success"] is not true) return list;
        long.TryParse(ds["id"]?.ToString(), out var dsId);
        // An unexpired reveal window for this connection leaves the data unmasked.
        if (RevealUntil.TryGetValue(dsId, out var until) && until > DateTime.UtcNow) return list;
        var headers = r["headerList"] as List<object?>;
        var rows    = r["dataList"]   as List<object?>;
        if (headers == null || rows == null) return list;
        var extra = ExtraMaskRules();
        var styles = new string[headers.Count];
        // Column 0 is never masked.
        for (int c = 1; c < headers.Count; c++)
        {
            var name = (headers[c] as Dictionary<string, object?>)?["name"]?.ToString() ?? "";
            // The first matching user rule wins, and the built-in rules are tried only when no
            // user rule matched.
            foreach (var (rx, sty) in extra) if (rx.IsMatch(name)) { styles[c] = sty; break; }
            if (styles[c] == null) foreach (var (rx, sty) in MaskRules) if (rx.IsMatch(name)) { styles[c] = sty; break; }
            if (styles[c] != null) list.Add(name);
        }
        // When no column matched, the result is returned unchanged and gets no masked list.
        if (list.Count == 0) return list;
        foreach (var row in rows)
        {
            var cells = row as List<object?>; if (cells == null) continue;
            for (int c = 1; c < cells.Count && c < styles.Length; c++)
            {
                if (styles[c] == null) continue;
                // Null cells stay null. Other values are converted to text before masking.
                if (cells[c] is Dictionary<string, object?> cell && cell["value"] != null)
                    cell["value"] = MaskValue(cell["value"]?.ToString() ?? "", styles[c]!);
            }
        }
        r["masked"] = list;
        // Editing is turned off so masked placeholders are not written back as data.
        r["canEdit"] = false; // a masked grid isn't a safe place to type into
        return list;
    }
}
