/*
 * Tests the desktop-app routes, each test starting its own Server and disposing it through using.
 * Every test here changes preferences, makes backups or waits for the process to exit. They cover
 * app info and backups, preferences and their https rule, the update check against a local HTTP
 * listener, the idle shutdown, and the routes that answer fixed values.
 */
using System.Net;
using System.Text;
using Xunit;

namespace Setu.Server.Tests;

/// <summary>The desktop app's routes, each on a server of its own.</summary>
public class DesktopTests
{
    [Fact]
    public void TheAppSeesItsVersionFoldersBackupsAndPrefs()
    {
        using var s = new Server(null, null);
        Assert.Equal("setu", s.Ok("setu/app/ping")!["app"]!.ToString());
        var info = s.Ok("setu/app/info")!;
        // info echoes the version, the Server's Data folder and the desktop mode. It also names a
        // log file that must exist.
        Assert.Equal(("1.0.0", s.Data, "desktop"), (info["version"]!.ToString(), info["dataDir"]!.ToString(), info["appMode"]!.ToString()));
        Assert.True(File.Exists(info["logFile"]!.ToString()));
        // The daily backup was made at start; a forced one adds another.
        Assert.Single(info["backups"]!.AsArray());
        var made = s.Ok("setu/app/backup")!;
        Assert.Equal(2, made["backups"]!.AsArray().Count);
        // A backup is a zip of exactly two entries, setu.db and setu.key, in that order.
        using (var zip = System.IO.Compression.ZipFile.OpenRead(made["file"]!.ToString()))
            Assert.Equal(new[] { "setu.db", "setu.key" }, zip.Entries.Select(e => e.Name));

        Assert.Contains("https://", s.Call("setu/app/prefs", new { updateUrl = "http://x.example/u.json" })["errorMessage"]!.ToString());
        s.Ok("setu/app/prefs", new { background = true, updateUrl = "https://x.example/u.json" });
        info = s.Ok("setu/app/info")!;
        Assert.Equal(("https://x.example/u.json", true), (info["updateUrl"]!.ToString(), info["background"]!.GetValue<bool>()));
        // Setting updateUrl to an empty string clears it.
        s.Ok("setu/app/prefs", new { updateUrl = "" });
        Assert.Equal("", s.Ok("setu/app/info")!["updateUrl"]!.ToString());
        Assert.Equal(Path.Combine(s.Data, "backups"), s.Ok("setu/app/open-folder", new { which = "backups" })!["path"]!.ToString());
        // With no update URL set, update-check reports configured false instead of failing.
        Assert.False(s.Ok("setu/app/update-check")!["configured"]!.GetValue<bool>());
    }

    [Fact]
    public void UpdateCheckReadsTheUpdateFile()
    {
        // A local HttpListener on a free port serves the update file that update-check reads.
        var port = Server.FreePort();
        using var listener = new HttpListener();
        listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        listener.Start();
        // Captured by the listener's loop, so assigning it further down changes what the next
        // request receives.
        var version = "1.10.0";
        _ = Task.Run(() =>
        {
            while (listener.IsListening)
            {
                try
                {
                    var ctx = listener.GetContext();
                    var body = Encoding.UTF8.GetBytes("{\"version\":\"" + version + "\",\"url\":\"http://plain.example/setup.exe\",\"notes\":\"n\"}");
                    ctx.Response.OutputStream.Write(body); ctx.Response.Close();
                }
                catch { return; }
            }
        });
        // The third argument sets SETU_UPDATE_URL to the listener, so update-check is configured
        // without any prefs call.
        using var s = new Server(null, null, new() { ["SETU_UPDATE_URL"] = "http://127.0.0.1:" + port + "/u.json" });
        var r = s.Ok("setu/app/update-check")!;
        // 1.10.0 is reported as newer than the app's 1.0.0. The plain-http download url from the
        // file comes back empty.
        Assert.Equal((true, "1.10.0", true, ""), (r["configured"]!.GetValue<bool>(), r["latest"]!.ToString(), r["newer"]!.GetValue<bool>(), r["url"]!.ToString()));
        version = "0.9.9";
        // After the file switches to 0.9.9, that version is not reported as newer.
        Assert.False(s.Ok("setu/app/update-check")!["newer"]!.GetValue<bool>());
    }

    [Fact]
    public void TheServerEndsWhenTheAppStopsPingingUnlessItRunsInTheBackground()
    {
        using var quits = new Server(null, null);
        using var stays = new Server(null, null);
        // Only stays turns background on, and then both ping once and stop.
        stays.Ok("setu/app/prefs", new { background = true });
        quits.Ok("setu/app/ping"); stays.Ok("setu/app/ping");
        // Polls every half second for up to a minute and ends as soon as quits has exited. stays
        // is checked at that same moment.
        for (var until = DateTime.UtcNow.AddSeconds(60); !quits.Exited && DateTime.UtcNow < until;) Thread.Sleep(500);
        Assert.True(quits.Exited);
        Assert.False(stays.Exited);
    }

    [Fact]
    public void FixedAnswersAndUnknownRoutes()
    {
        using var s = new Server(null, null);
        // Fixed answers: no latest version, update marked successful, zero unread notices, and
        // empty task, model, driver and dashboard lists.
        Assert.Null(s.Ok("system/get_latest_version"));
        Assert.True(s.Ok("system/is_update_success")!.GetValue<bool>());
        Assert.Equal(0, s.Ok("notification/unread/count")!.GetValue<int>());
        Assert.Empty(s.Ok("tasks/list")!["data"]!.AsArray());
        Assert.Empty(s.Ok("v3/ai/model/list")!.AsArray());
        Assert.Empty(s.Ok("jdbc/driver/list")!["driverConfigList"]!.AsArray());
        Assert.Equal(0, s.Ok("dashboard/list")!["total"]!.GetValue<int>());
        Assert.Equal("", s.Ok("rdb/dml/copy_in_values_sql")!.ToString());
        // Each of these routes, the unknown one included, answers through Ok with null data.
        foreach (var route in new[] { "system/stop", "v1/chart", "oauth/get_app_config", "connection/ssh/pre_connect", "connection/datasource/close", "connection/datasource/import_community", "connection/datasource/export", "no/such/route" })
            Assert.Null(s.Ok(route));
        Assert.Empty(s.Ok("rdb/active_transaction/list")!.AsArray());
        // The function, procedure and trigger listings each answer a total of 0 for a SQLite
        // connection.
        var id = Engines.NewSqlite(s, "CREATE TABLE t(a)");
        foreach (var route in new[] { "rdb/function/list", "rdb/procedure/list", "rdb/trigger/list" })
            Assert.Equal(0, s.Ok(route, new { dataSourceId = id })!["total"]!.GetValue<int>());
    }
}
