/*
 * Runs two separate Server instances through the sync endpoints, first by passing exported bundles
 * straight to import and then by push and pull through one shared folder. The two helpers save and
 * list report documents, so each step can be checked by its report titles. The tests check that
 * secrets are stripped from exported connections, that the newest edit wins, that deletes travel
 * unless a later edit outlives them, that replace mode drops local-only documents, and that the
 * scheduler syncs without manual calls.
 */
using System.Text.Json.Nodes;
using Xunit;

namespace Setu.Server.Tests;

/// <summary>Bundles and sync between two servers that share one folder.</summary>
public class SyncTests
{
    /// <summary>
    /// Saves a report holding only a title and returns the id the server assigns to it.
    /// </summary>
    static long Report(Server s, string title) =>
        s.Ok("setu/doc/save", new { kind = "report", doc = new JsonObject { ["title"] = title } })!["id"]!.GetValue<long>();
    /// <summary>
    /// Titles are sorted so the assertions do not depend on the order the server lists documents
    /// in.
    /// </summary>
    static string[] Titles(Server s) => s.Ok("setu/doc/list", new { kind = "report" })!.AsArray().Select(d => d!["title"]!.ToString()).OrderBy(t => t).ToArray();

    [Fact]
    public void BundlesStripSecretsAndMergeByNewestWithDeletesTravelling()
    {
        using var a = new Server(null, null);
        using var b = new Server(null, null);
        a.Connect(new { type = "POSTGRESQL", alias = "pg", password = "pw", opts = new { awsSecret = "s", ssh = new { password = "p" } } });
        var keep = Report(a, "keep"); var gone = Report(a, "gone");
        Assert.Null(a.Ok("setu/sync/export", new { connections = false })!["connections"]);
        var bundle = a.Ok("setu/sync/export")!;
        var conn = bundle["connections"]![0]!;
        // The connection's password, its nested AWS secret and its SSH password all export as
        // null, while the opts and ssh objects themselves are still present.
        Assert.Equal((null, null, null), (conn["password"], conn["opts"]!["awsSecret"], conn["opts"]!["ssh"]!["password"]));

        Assert.Equal(2, b.Ok("setu/sync/import", new { bundle })!["report"]!["added"]!.GetValue<int>());
        Assert.Equal(new[] { "gone", "keep" }, Titles(b));
        // A newer edit on one side wins on the other; a delete travels unless edited after.
        Thread.Sleep(20);
        // Saving with the uid from the bundle keeps the document's identity across servers, so b
        // updates its copy and does not add a new one.
        a.Ok("setu/doc/save", new { kind = "report", doc = new { id = keep, title = "kept", uid = bundle["docs"]!["report"]![0]!["uid"]!.ToString() } });
        a.Ok("setu/doc/delete", new { kind = "report", id = gone });
        var report = b.Ok("setu/sync/import", new { bundle = a.Ok("setu/sync/export") })!["report"]!;
        // One update (keep renamed to kept) and one removal (gone).
        Assert.Equal((1, 1), (report["updated"]!.GetValue<int>(), report["removed"]!.GetValue<int>()));
        Assert.Equal(new[] { "kept" }, Titles(b));

        // An edit made here after the peer's delete outlives that delete.
        var late = Report(a, "late"); b.Ok("setu/sync/import", new { bundle = a.Ok("setu/sync/export") });
        a.Ok("setu/doc/delete", new { kind = "report", id = late });
        // The k/v title filter finds b's own id for the copy of "late".
        var bLate = b.Ok("setu/doc/list", new { kind = "report", k = "title", v = "late" })![0]!;
        Thread.Sleep(20);
        b.Ok("setu/doc/save", new { kind = "report", doc = new { id = bLate["id"]!.GetValue<long>(), title = "late" } });
        // b's edit is newer than a's delete, so the delete removes nothing.
        Assert.Equal(0, b.Ok("setu/sync/import", new { bundle = a.Ok("setu/sync/export") })!["report"]!["removed"]!.GetValue<int>());
        Assert.Equal(new[] { "kept", "late" }, Titles(b));

        Report(b, "local only");
        // Replace mode leaves b with exactly a's documents, dropping both the local-only report
        // and "late".
        b.Ok("setu/sync/import", new { bundle = a.Ok("setu/sync/export"), mode = "replace" });
        Assert.Equal(new[] { "kept" }, Titles(b));
    }

    [Fact]
    public void TwoServersSyncThroughAFolderByHandAndOnSchedule()
    {
        var folder = Server.TempDir();
        using var a = new Server(null, null);
        using var b = new Server(null, null);
        Report(a, "from a");
        a.Ok("setu/sync/config", new { folder });
        // Folder stays set after this second config call, since the push below still writes into
        // it.
        a.Ok("setu/sync/config", new { connections = false });
        Assert.EndsWith("setu-sync.json", a.Ok("setu/sync/push")!["file"]!.ToString());
        Assert.Null(JsonNode.Parse(File.ReadAllText(Path.Combine(folder, "setu-sync.json")))!["connections"]);
        // Call is used instead of Ok so the error for b, which has no folder yet, can be read.
        Assert.Contains("Choose a sync folder", b.Call("setu/sync/pull")["errorMessage"]!.ToString());
        b.Ok("setu/sync/config", new { folder, auto = true });
        Assert.Equal(1, b.Ok("setu/sync/pull")!["report"]!["added"]!.GetValue<int>());
        Assert.Equal(new[] { "from a" }, Titles(b));

        // With auto on, the scheduler pulls and pushes by itself.
        Report(b, "from b");
        // Waits up to 40 seconds, checking every half second, until b's scheduler has pushed a
        // file containing "from b"; a timeout only shows up in the assertion below.
        for (var until = DateTime.UtcNow.AddSeconds(40); DateTime.UtcNow < until && !File.ReadAllText(Path.Combine(folder, "setu-sync.json")).Contains("from b");) Thread.Sleep(500);
        a.Ok("setu/sync/pull");
        Assert.Equal(new[] { "from a", "from b" }, Titles(a));
    }
}
