/*
 * Registers named route handlers in the shared _routes table for sign-in and user administration,
 * licence keys, desktop-app preferences and backups, schema migrations, and query-plan and timing
 * tools, and adds a background notification helper. Accounts live as one JSON object under the
 * "u:users" key of _store, keyed by user name with role, hash and created fields, and every
 * account change reads that whole object, edits it and writes it back. Sessions maps tokens to
 * users in memory and is locked wherever entries are removed. Migration and performance handlers
 * reach a database through With or WithDs, and the connection's dialect decides which SQL they
 * send.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Data;
using System.Data.Common;

namespace Setu.Server;

/// <summary>Login and users, licences, the desktop app, migrations, performance.</summary>
public partial class Api
{
    /// <summary>
    /// Each handler takes the request context x; problems the caller can correct come back through
    /// R.Fail, while the desktop and dev handlers below mostly throw instead.
    /// </summary>
    void RegisterAuth()
    {
        _routes["setu/auth/status"] = x =>
        {
            // With login off there is no user, and the caller is reported with the admin role;
            // with login on but no signed-in user, the role is null.
            var on = AuthOn;
            return R.Ok(new Dictionary<string, object?>
            {
                ["enabled"] = on, ["user"] = on ? x.User : null,
                ["role"] = on && x.User != null ? RoleOf(x.User) : (on ? null : "admin"),
                ["licence"] = Licence.Status(_store)
            });
        };
        _routes["setu/auth/setup"] = x =>
        {
            // Setup is only for the first account, so it is refused once login is on.
            if (AuthOn) return R.Fail("Login is already on.");
            var name = (x.S("name") ?? "").Trim();
            var pass = x.S("password") ?? "";
            if (!ValidName(name)) return R.Fail("Use a short user name (letters, numbers, . _ - @).");
            if (pass.Length < 8) return R.Fail("Password must be at least 8 characters.");
            // The users document is replaced by one that holds just this admin; the created stamp
            // is UTC in round-trip "o" format.
            var users = new JsonObject { [name] = new JsonObject { ["role"] = "admin", ["hash"] = Crypt.HashPassword(pass), ["created"] = DateTime.UtcNow.ToString("o") } };
            _store.SetKv("u:users", users.ToJsonString());
            // The new admin is signed in at once with a fresh session token.
            return R.Ok(new Dictionary<string, object?> { ["token"] = NewSession(name), ["user"] = name, ["role"] = "admin" });
        };
        _routes["setu/auth/login"] = SignIn;
        _routes["setu/auth/logout"] = x =>
        {
            // Every session held by the caller's user is dropped, not only the token used for this
            // request; the keys are collected with ToList first so the collection is not changed
            // while it is being enumerated.
            lock (Sessions) foreach (var k in Sessions.Where(s => s.Value.User == x.User).Select(s => s.Key).ToList()) Sessions.Remove(k);
            return R.Ok("ok");
        };
        _routes["setu/auth/password"] = x =>
        {
            // A missing user is looked up under the empty name instead of null, so the lookup
            // returns no record and the route answers "Not signed in."
            var users = UsersDoc(); var u = users[x.User ?? ""] as JsonObject; if (u == null) return R.Fail("Not signed in.");
            // The current password has to verify against the stored hash before any change is
            // made.
            if (!Crypt.VerifyPassword(x.S("old") ?? "", u["hash"]?.ToString())) return R.Fail("Current password is wrong.");
            var pass = x.S("new") ?? ""; if (pass.Length < 8) return R.Fail("Password must be at least 8 characters.");
            // u is a node inside users, so serialising users writes the new hash back with the
            // rest of the accounts.
            u["hash"] = Crypt.HashPassword(pass); _store.SetKv("u:users", users.ToJsonString());
            return R.Ok("ok");
        };
        // users (admin)
        _routes["setu/auth/users/list"] = x => R.Ok(UsersDoc().Select(kv => (object)new Dictionary<string, object?>
            { ["name"] = kv.Key, ["role"] = kv.Value?["role"]?.ToString() ?? "viewer", ["created"] = kv.Value?["created"]?.ToString() }).ToList());
        _routes["setu/auth/users/save"] = x =>
        {
            // The role defaults to viewer when none is sent.
            var name = (x.S("name") ?? "").Trim(); var role = x.S("role") ?? "viewer";
            if (!ValidName(name)) return R.Fail("Use a short user name (letters, numbers, . _ - @).");
            // Only these three roles are accepted.
            if (role != "viewer" && role != "editor" && role != "admin") return R.Fail("Unknown role.");
            var users = UsersDoc(); var u = users[name] as JsonObject; var pass = x.S("password");
            // A new name needs a password. For an existing admin, the else branch refuses a change
            // to another role when the admin count is 1 or less. With two admins, demoting one is
            // allowed. With one, it is refused.
            if (u == null)
            {
                if (string.IsNullOrEmpty(pass) || pass.Length < 8) return R.Fail("New users need a password of at least 8 characters.");
                u = new JsonObject { ["created"] = DateTime.UtcNow.ToString("o") }; users[name] = u;
            }
            else if (u["role"]?.ToString() == "admin" && role != "admin" && users.Count(k => k.Value?["role"]?.ToString() == "admin") <= 1)
                return R.Fail("There must be at least one admin.");
            // The role is set before the password check below, but nothing is stored unless SetKv
            // is reached, so a failed check leaves the saved document unchanged.
            u["role"] = role;
            // A password sent for an existing user replaces the hash. It is checked for length
            // here because the earlier check covers only new users. An empty password keeps the
            // old hash.
            if (!string.IsNullOrEmpty(pass)) { if (pass.Length < 8) return R.Fail("Password must be at least 8 characters."); u["hash"] = Crypt.HashPassword(pass); }
            _store.SetKv("u:users", users.ToJsonString());
            return R.Ok("ok");
        };
        _routes["setu/auth/users/delete"] = x =>
        {
            var name = x.S("name"); var users = UsersDoc();
            // Users cannot delete their own account, which also keeps the caller's session valid.
            if (name == x.User) return R.Fail("You cannot delete yourself.");
            // Deleting a name that does not exist reports success, so repeating a delete is
            // harmless.
            if (users[name] == null) return R.Ok("ok");
            // Removing an admin is refused when no more than one admin remains.
            if (users[name]?["role"]?.ToString() == "admin" && users.Count(k => k.Value?["role"]?.ToString() == "admin") <= 1)
                return R.Fail("There must be at least one admin.");
            users.Remove(name!); _store.SetKv("u:users", users.ToJsonString());
            // Tokens issued to the deleted user are removed from Sessions, so they are no longer
            // found there.
            lock (Sessions) foreach (var k in Sessions.Where(s => s.Value.User == name).Select(s => s.Key).ToList()) Sessions.Remove(k);
            return R.Ok("ok");
        };
        _routes["setu/auth/disable"] = x =>
        {
            // Turning login off needs the caller's own password.
            var users = UsersDoc(); var u = users[x.User ?? ""] as JsonObject;
            if (u == null || !Crypt.VerifyPassword(x.S("password") ?? "", u["hash"]?.ToString())) return R.Fail("Password is wrong.");
            // Storing an empty object removes every account, and clearing Sessions drops every
            // token.
            _store.SetKv("u:users", "{}");
            lock (Sessions) Sessions.Clear();
            return R.Ok("ok");
        };
        // licences — the store holds only the key; validity is computed locally
        _routes["setu/licence/status"] = x => R.Ok(Licence.Status(_store));
        _routes["setu/licence/set"] = x =>
        {
            // Licence.Verify must return non-null for the key before it is stored.
            var key = (x.S("key") ?? "").Trim();
            if (Licence.Verify(key) == null) return R.Fail("That licence key is not valid.");
            _store.SetKv("licence", key);
            // The key is stored before Status is read. A key that verifies but leaves the status
            // locked therefore stays saved, and the caller receives the status message as a
            // failure.
            var st = Licence.Status(_store);
            return (bool)st["locked"]! ? R.Fail((string)st["message"]!) : R.Ok(st);
        };
        _routes["setu/licence/remove"] = x =>
        {
            // Removing a licence stores an empty string rather than deleting the entry.
            _store.SetKv("licence", "");
            return R.Ok(Licence.Status(_store));
        };
    }

    // ============================================================= desktop
    void RegisterDesktop()
    {
        // The ping records the heartbeat time in Desktop's static state and marks that one has
        // been seen; the reply names the app and its version.
        _routes["setu/app/ping"] = x => { Desktop.LastBeat = DateTime.UtcNow; Desktop.SeenBeat = true; return R.Ok(new Dictionary<string, object?> { ["app"] = "setu", ["version"] = Desktop.Version }); };
        _routes["setu/app/info"] = x =>
        {
            // Preferences are a JSON object under "app.prefs", and a missing or non-object value
            // becomes an empty object. updateUrl falls back from the preference to SETU_UPDATE_URL
            // and then to "".
            var prefs = (JsonNode.Parse(_store.GetKv("app.prefs") ?? "{}") as JsonObject) ?? new JsonObject();
            return R.Ok(new Dictionary<string, object?>
            {
                ["version"] = Desktop.Version, ["dataDir"] = Desktop.DataDir, ["logFile"] = Desktop.LogFile, ["appMode"] = Desktop.AppMode,
                ["background"] = prefs["background"]?.ToString() == "true",
                ["updateUrl"] = prefs["updateUrl"]?.ToString() ?? (Environment.GetEnvironmentVariable("SETU_UPDATE_URL") ?? ""),
                ["os"] = RuntimeInformation.OSDescription,
                ["runtime"] = RuntimeInformation.FrameworkDescription,
                ["backups"] = Desktop.Backups()
            });
        };
        _routes["setu/app/prefs"] = x =>
        {
            var prefs = (JsonNode.Parse(_store.GetKv("app.prefs") ?? "{}") as JsonObject) ?? new JsonObject();
            // Only fields present in the arguments change. background is stored as the string
            // "true" or "false", and any value other than "true" becomes "false".
            if (x.Args["background"] != null) prefs["background"] = x.S("background") == "true" ? "true" : "false";
            if (x.Args["updateUrl"] != null)
            {
                var url = (x.S("updateUrl") ?? "").Trim();
                if (url != "" && !url.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) throw new Exception("The update address must start with https://");
                prefs["updateUrl"] = url;
            }
            _store.SetKv("app.prefs", prefs.ToJsonString());
            return R.Ok("ok");
        };
        _routes["setu/app/backup"] = x =>
        {
            // force: true runs the backup now, and a null result is turned into an error.
            var done = Desktop.DailyBackup(force: true) ?? throw new Exception("Backup failed. See the log file for details.");
            return R.Ok(new Dictionary<string, object?> { ["file"] = done, ["backups"] = Desktop.Backups() });
        };
        _routes["setu/app/open-folder"] = x =>   // opens Explorer on Windows only
        {
            var which = x.S("which", "data");
            // "backups" and "logs" (the log file's directory) pick those folders; any other value,
            // including the default, means the data folder.
            var path = which == "backups" ? Desktop.BackupDir : which == "logs" ? Path.GetDirectoryName(Desktop.LogFile) : Desktop.DataDir;
            if (string.IsNullOrEmpty(path)) throw new Exception("Not available.");
            // The folder is created first, so the path reported or opened exists.
            Directory.CreateDirectory(path);
            if (!OperatingSystem.IsWindows()) return R.Ok(new Dictionary<string, object?> { ["path"] = path });
            // The path is quoted so spaces in it reach explorer.exe as one argument.
            Process.Start(new ProcessStartInfo("explorer.exe", "\"" + path + "\"") { UseShellExecute = true });
            return R.Ok(new Dictionary<string, object?> { ["path"] = path });
        };
        _routes["setu/app/update-check"] = x =>  // bring your own update file — there is no shared server
        {
            var prefs = (JsonNode.Parse(_store.GetKv("app.prefs") ?? "{}") as JsonObject) ?? new JsonObject();
            var url = prefs["updateUrl"]?.ToString();
            // A saved preference takes priority over the environment variable.
            if (string.IsNullOrWhiteSpace(url)) url = Environment.GetEnvironmentVariable("SETU_UPDATE_URL");
            if (string.IsNullOrWhiteSpace(url)) return R.Ok(new Dictionary<string, object?> { ["configured"] = false, ["current"] = Desktop.Version });
            // The download is waited on synchronously, with a 12-second timeout.
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(12) };
            http.DefaultRequestHeaders.UserAgent.ParseAdd("Setu/" + Desktop.Version);
            var info = JsonNode.Parse(http.GetStringAsync(url).GetAwaiter().GetResult()) as JsonObject ?? throw new Exception("The update file is not valid JSON.");
            // A file without a version is read as "0".
            var latest = info["version"]?.ToString() ?? "0";
            // A download link is kept only if it is https; otherwise it is blanked.
            var link = info["url"]?.ToString() ?? ""; if (link != "" && !link.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) link = "";
            return R.Ok(new Dictionary<string, object?>
            {
                ["configured"] = true, ["current"] = Desktop.Version, ["latest"] = latest,
                ["newer"] = Desktop.Compare(latest, Desktop.Version) > 0,
                ["url"] = link, ["notes"] = info["notes"]?.ToString() ?? ""
            });
        };
    }

    /// <summary>
    /// True only when the stored preference is exactly "true", which is the form the prefs route
    /// writes.
    /// </summary>
    public bool KeepRunningInBackground() =>
        (JsonNode.Parse(_store.GetKv("app.prefs") ?? "{}") as JsonObject)?["background"]?.ToString() == "true";

    // ============================================================= dev tools
    void EnsureMigTable(Ctn c)
    {
        // The tracking table is probed by counting its rows; any failure is taken to mean it is
        // missing, and it is created.
        var t = c.D.Qualified(c.Db, c.Schema, MigTable);
        try { ScalarLong(c.C, "SELECT COUNT(*) FROM " + t); return; } catch { }
        ExecNonQuery(c.C, "CREATE TABLE " + t + " (version VARCHAR(40) NOT NULL PRIMARY KEY, name VARCHAR(200), applied_at VARCHAR(40), checksum VARCHAR(64), applied_by VARCHAR(100))");
    }
    /// <summary>
    /// Produces the first 16 hex characters of the SHA-256 of the UTF-8 text, in lower case. The
    /// hash is 32 bytes, or 64 hex characters, and 16 are kept. Null text hashes as the empty
    /// string.
    /// </summary>
    static string Checksum(string? s) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(s ?? ""))).Substring(0, 16).ToLowerInvariant();

    void RegisterDev()
    {
        // Lists tracked versions ordered as text by the database, so for example "10" may sort
        // before "9".
        _routes["setu/mig/status"] = x => R.Ok(With(x, c => { EnsureMigTable(c); return Q.Query(c.C, "SELECT version, name, applied_at, checksum, applied_by FROM " + c.D.Qualified(c.Db, c.Schema, MigTable) + " ORDER BY version").Select(r => (object)new Dictionary<string, object?>
            { ["version"] = Q.Str(r, "version"), ["name"] = Q.Str(r, "name"), ["appliedAt"] = Q.Str(r, "applied_at"), ["checksum"] = Q.Str(r, "checksum"), ["by"] = Q.Str(r, "applied_by") }).ToList(); }, false));
        // apply / revert one migration by script version
        _routes["setu/mig/apply"] = x =>
        {
            // Write permission on the data source is checked before the migration is loaded.
            var ds = DsOf(x); CheckWrite(x, ds);
            var mig = _store.Get("mig", x.L("id")) ?? throw new Exception("Migration not found.");
            // Any direction other than "down" means apply.
            var up = x.S("direction") != "down";
            var script = (up ? mig["up"]?.ToString() : mig["down"]?.ToString()) ?? "";
            if (string.IsNullOrWhiteSpace(script)) throw new Exception(up ? "This migration has no 'up' script." : "This migration has no 'down' script, so it cannot be reverted.");
            var version = mig["version"]?.ToString() ?? ""; var name = mig["name"]?.ToString() ?? "";
            // Time and outcome are captured outside the try block so the audit entry is written
            // whether the run succeeds or fails.
            var sw = Stopwatch.StartNew(); string? msg = null; bool ok = true;
            try
            {
                msg = WithDs(ds, x.S("databaseName"), x.S("schemaName"), c =>
                {
                    EnsureMigTable(c);
                    var t = c.D.Qualified(c.Db, c.Schema, MigTable);
                    // Whether the version is applied is read from the tracking table of the target
                    // database, not from the store.
                    var applied = ScalarLong(c.C, "SELECT COUNT(*) FROM " + t + " WHERE version = " + Lit(version)) > 0;
                    if (up && applied) throw new Exception("Version " + version + " is already applied here.");
                    if (!up && !applied) throw new Exception("Version " + version + " is not applied here, so there is nothing to revert.");
                    // wrap the whole script in a transaction when the engine has real DDL transactions
                    DbTransaction? txn = (c.D is SqliteDialect || c.D is PgDialect || c.D is MsSqlDialect) ? c.C.BeginTransaction() : null;
                    // n counts executed statements for the message below.
                    int n = 0;
                    try
                    {
                        // The script is expanded through the glossary and split into statements.
                        // Each statement runs on its own with a 30-minute timeout, and all of them
                        // share the transaction when there is one.
                        foreach (var st in Executor.Split(Glossary.Expand(_store, script)))
                        {
                            using var cmd = c.C.CreateCommand(); cmd.Transaction = txn; cmd.CommandText = st; cmd.CommandTimeout = 1800; cmd.ExecuteNonQuery(); n++;
                        }
                        // The tracking row is written in the same transaction, so on those engines
                        // the script and its bookkeeping commit or roll back together. Elsewhere,
                        // a failure partway through leaves earlier statements applied and no
                        // tracking row.
                        using (var track = c.C.CreateCommand())
                        {
                            track.Transaction = txn;
                            // Apply records the UTC time, a checksum of the up script and the
                            // user. Revert deletes the row for the version.
                            track.CommandText = up
                                ? "INSERT INTO " + t + " (version, name, applied_at, checksum, applied_by) VALUES (" + Lit(version) + ", " + Lit(name) + ", " + Lit(DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss")) + ", " + Lit(Checksum(mig["up"]?.ToString())) + ", " + Lit(UserOf(x)) + ")"
                                : "DELETE FROM " + t + " WHERE version = " + Lit(version);
                            track.ExecuteNonQuery();
                        }
                        // The commit comes only after every statement and the tracking change have
                        // succeeded.
                        if (txn != null) txn.Commit();
                    }
                    catch { try { txn?.Rollback(); } catch { } throw; }
                    return (up ? "Applied " : "Reverted ") + version + " (" + n + " statement(s))" + (txn == null ? " — this database cannot roll back schema changes, so check the result." : "");
                }, false);
            }
            catch (Exception ex) { ok = false; msg = ex.Message; }
            sw.Stop();
            // The error text is audited only on failure.
            Audit(x, ds, x.S("databaseName"), "MIGRATION " + (up ? "UP " : "DOWN ") + version + " " + name, ok, 0, sw.ElapsedMilliseconds, ok ? "" : msg, true);
            // Failures are still returned as R.Ok, with ok set to false and the message in msg.
            return R.Ok(new Dictionary<string, object?> { ["ok"] = ok, ["msg"] = msg });
        };

        // ---- query performance ----
        // the optimiser's plan for the SQL in the editor, without running it
        _routes["setu/perf/explain"] = x =>
        {
            // Trailing semicolons and spaces are removed because the statement is placed after an
            // EXPLAIN prefix; for example "SELECT 1 ; " becomes "SELECT 1".
            var sql = Glossary.Expand(_store, (x.S("sql") ?? "").Trim().TrimEnd(';').Trim());
            if (sql.Length == 0) throw new Exception("No SQL given.");
            var analyze = x.B("analyze");
            // ANALYZE actually runs the statement — refused unless it is a read
            if (analyze) AssertReadOnly(sql);
            return R.Ok(With(x, c =>
            {
                var result = new Dictionary<string, object?>();
                if (c.D is PgDialect)
                {
                    // PostgreSQL returns the plan as JSON in the first column of the first row;
                    // with no rows, "[]" is parsed instead.
                    var rows = Q.Query(c.C, "EXPLAIN (FORMAT JSON" + (analyze ? ", ANALYZE" : "") + ") " + sql);
                    var text = rows.Count > 0 ? Convert.ToString(rows[0].Values.First()) : "[]";
                    result["kind"] = "pg"; result["json"] = JsonNode.Parse(text);
                }
                else if (c.D is SqliteDialect)
                {
                    // id and parent let the client rebuild the plan tree.
                    var rows = Q.Query(c.C, "EXPLAIN QUERY PLAN " + sql).Select(r => (object)new Dictionary<string, object?>
                        { ["id"] = Q.Int(r, "id"), ["parent"] = Q.Int(r, "parent"), ["detail"] = Q.Str(r, "detail") }).ToList();
                    result["kind"] = "sqlite"; result["nodes"] = rows;
                }
                else if (c.D is MsSqlDialect)
                {
                    // SHOWPLAN swallows the statement, so this uses the same connection on purpose
                    var sb = new StringBuilder();
                    // While SHOWPLAN_TEXT is on, the query returns plan rows instead of running.
                    // The finally block turns it off so the connection is not left in that mode.
                    ExecNonQuery(c.C, "SET SHOWPLAN_TEXT ON");
                    try
                    {
                        foreach (var r in Q.Query(c.C, sql)) foreach (var v in r.Values) sb.AppendLine(v?.ToString());
                    }
                    finally { try { ExecNonQuery(c.C, "SET SHOWPLAN_TEXT OFF"); } catch { } }
                    result["kind"] = "text"; result["plan"] = sb.ToString();
                }
                else
                {
                    var sb = new StringBuilder();
                    // Other engines get plain EXPLAIN, with each row's columns joined by " | ".
                    foreach (var r in Q.Query(c.C, "EXPLAIN " + sql)) sb.AppendLine(string.Join(" | ", r.Values.Select(v => v?.ToString() ?? "")));
                    result["kind"] = "text"; result["plan"] = sb.ToString();
                }
                return result;
            }, true));
        };

        // wall-clock for a read query. We count the rows we actually read so the statement
        // really streams — this is about how fast it runs, not how big the answer is.
        _routes["setu/perf/time"] = x =>
        {
            // The statement must pass the read-only check before it is timed.
            var sql = AssertReadOnly(Glossary.Expand(_store, (x.S("sql") ?? "").Trim()));
            // runs is clamped to 1..7 with a default of 3, so 10 becomes 7 and 0 becomes 1.
            var runs = Math.Max(1, Math.Min(7, x.I("runs", 3)));
            return R.Ok(With(x, c =>
            {
                var times = new List<long>(); long rows = 0;
                for (var i = 0; i < runs; i++)
                {
                    var sw = Stopwatch.StartNew();
                    using var cmd = c.C.CreateCommand(); cmd.CommandText = sql; cmd.CommandTimeout = 300;
                    using var rd = cmd.ExecuteReader();
                    // Each run reads at most 2,000,000 rows.
                    long n = 0; while (rd.Read() && n < 2_000_000) n++;   // drain, but never unbounded
                    // rows keeps the count from the last run.
                    sw.Stop(); times.Add(sw.ElapsedMilliseconds); rows = n;
                }
                var sorted = times.OrderBy(t => t).ToList();
                // The median is sorted[count / 2], which is the upper middle for an even count.
                // Times [40,12,15] sort to [12,15,40], giving 15; [5,7,9,12] gives 9.
                return new Dictionary<string, object?> { ["times"] = times, ["median"] = sorted[sorted.Count / 2], ["rows"] = rows };
            }, true));
        };
    }

    // ============================================================ notifications
    static string TitleOf(JsonObject d) => d["title"]?.ToString() ?? d["name"]?.ToString() ?? d["slug"]?.ToString() ?? ("#" + d["id"]?.ToString());

    /// <summary>
    /// Tells Slack and/or Microsoft Teams about an event in the background. Never throws,
    /// and the line it writes goes only to the server console.
    /// </summary>
    void Hook(string evt, string title, string text)
    {
        try
        {
            // Notification settings are a JSON object under "u:notify", with optional events,
            // slack and teams entries.
            var cfg = (JsonNode.Parse(_store.GetKv("u:notify") ?? "{}") as JsonObject) ?? new JsonObject();
            var events = cfg["events"] as JsonObject;
            // An event is skipped only when its entry is the string "false"; an absent entry means
            // it is on.
            if (events != null && events[evt] != null && events[evt]!.ToString() == "false") return;
            var slack = cfg["slack"]?.ToString(); var teams = cfg["teams"]?.ToString();
            // Nothing is sent when neither webhook address is set.
            if (string.IsNullOrWhiteSpace(slack) && string.IsNullOrWhiteSpace(teams)) return;
            // do it off the request thread — a slow webhook must not slow a save down
            Task.Run(() => { try { PostHooks(slack, teams, title, text); } catch (Exception x) { Console.WriteLine("[notify] " + x.Message); } });
        }
        catch (Exception ex) { Console.WriteLine("[notify] " + ex.Message); }
    }
}
