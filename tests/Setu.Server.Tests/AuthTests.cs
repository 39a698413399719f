/*
 * Checks sign-in, users, sessions, lockout and the licence, each on a server built fresh for the
 * test and disposed at its end, so turning login on or ending the trial affects no other test. The
 * licence tests run the server program itself with --make-keys and --make-licence in a temporary
 * folder. The trial tests write an install marker, or edit the stored trial record between server
 * starts, to set the day count.
 */
using System.Text;
using System.Text.Json.Nodes;
using Xunit;

namespace Setu.Server.Tests;

/// <summary>Sign-in, the licence and its trial, each on servers of their own.</summary>
public class AuthTests
{
    static string Err(JsonObject r) => r["errorMessage"]!.ToString();

    [Fact]
    public void SignInUsersSessionsAndTheGate()
    {
        using var s = new Server(null, null);
        // Setup checks the user name's characters and requires a password of at least 8
        // characters.
        Assert.Contains("user name", Err(s.Call("setu/auth/setup", new { name = "bad name!", password = "password1" })));
        Assert.Contains("8 characters", Err(s.Call("setu/auth/setup", new { name = "boss", password = "short" })));
        // The first user from setup is an admin, and setup returns a session token.
        var boss = s.Ok("setu/auth/setup", new { name = "boss", password = "password1" })!["token"]!.ToString();
        Assert.Equal("Login is already on.", Err(s.Call("setu/auth/setup", new { name = "x", password = "password1" }, boss)));
        // Once login is on, a call without a token gets errorCode AUTH.
        Assert.Equal(("AUTH", "Sign in required"), (s.Call("rdb/table/list")["errorCode"]!.ToString(), Err(s.Call("rdb/table/list"))));
        var status = s.Ok("setu/auth/status", null, boss)!;
        Assert.Equal(("boss", "admin"), (status["user"]!.ToString(), status["role"]!.ToString()));

        s.Ok("setu/auth/users/save", new { name = "ed", role = "editor", password = "password2" }, boss);
        // Demoting the only admin is refused.
        Assert.Equal("There must be at least one admin.", Err(s.Call("setu/auth/users/save", new { name = "boss", role = "viewer" }, boss)));
        Assert.Equal(new[] { "boss", "ed" }, s.Ok("setu/auth/users/list", null, boss)!.AsArray().Select(u => u!["name"]!.ToString()));
        Assert.Equal("Wrong user name or password.", Err(s.Call("setu/auth/login", new { name = "ed", password = "nope" })));
        var ed = s.Ok("setu/auth/login", new { name = "ed", password = "password2" })!["token"]!.ToString();
        // Each login opens a separate session, so ed and ed2 are two tokens for one user.
        var ed2 = s.Ok("setu/auth/login", new { name = "ed", password = "password2" })!["token"]!.ToString();
        Assert.Equal(("FORBIDDEN", "Only admins can do this."), (s.Call("setu/auth/users/list", null, ed)["errorCode"]!.ToString(), Err(s.Call("setu/auth/users/list", null, ed))));

        // After the password change and logout, the second session ed2 no longer works either.
        Assert.Equal("Current password is wrong.", Err(s.Call("setu/auth/password", new { old = "x", @new = "password9" }, ed)));
        s.Ok("setu/auth/password", new { old = "password2", @new = "password9" }, ed);
        s.Ok("setu/auth/logout", null, ed);
        Assert.Equal("Sign in required", Err(s.Call("setu/me", null, ed2)));
        ed = s.Ok("setu/auth/login", new { name = "ed", password = "password9" })!["token"]!.ToString();

        Assert.Equal("You cannot delete yourself.", Err(s.Call("setu/auth/users/delete", new { name = "boss" }, boss)));
        s.Ok("setu/auth/users/delete", new { name = "ed" }, boss);
        // Deleting a user ends that user's sessions.
        Assert.Equal("Sign in required", Err(s.Call("setu/me", null, ed)));
        Assert.Equal("Password is wrong.", Err(s.Call("setu/auth/disable", new { password = "x" }, boss)));
        s.Ok("setu/auth/disable", new { password = "password1" }, boss);
        // Disabling needs the admin's password, and after it the status route works without a
        // token.
        Assert.False(s.Ok("setu/auth/status")!["enabled"]!.GetValue<bool>());
    }

    [Fact]
    public void EightWrongPasswordsLockTheName()
    {
        using var s = new Server(null, null);
        s.Ok("setu/auth/setup", new { name = "boss", password = "password1" });
        // Each attempt uses Boss with a capital letter, yet all eight count against boss, so the
        // ninth attempt is refused even with the right password.
        for (int i = 0; i < 8; i++) Assert.Equal("Wrong user name or password.", Err(s.Call("setu/auth/login", new { name = "Boss", password = "wrong" })));
        Assert.StartsWith("Too many wrong passwords", Err(s.Call("setu/auth/login", new { name = "boss", password = "password1" })));
    }

    [Fact]
    public void LicenceKeysThatDoNotVerifyAreRefusedAndTheToolsMakeThem()
    {
        var dir = Server.TempDir();
        var env = new Dictionary<string, string>();
        var p = Server.Run(new[] { Server.Dll, "--make-keys" }, dir, env, out var output); p.WaitForExit();
        Assert.Contains("Wrote licence-private.pem", output());
        Assert.True(File.Exists(Path.Combine(dir, "licence.pub")));
        // The arguments are holder name, email, plan, days and the private key file. The key is
        // printed on its own, which is why Trim leaves just the key.
        p = Server.Run(new[] { Server.Dll, "--make-licence", "Asha", "a@x.io", "pro", "30", Path.Combine(dir, "licence-private.pem") }, dir, env, out output); p.WaitForExit();
        var key = output().Trim();
        Assert.StartsWith("SETU1.", key);
        // With too few arguments the tool prints its usage line.
        p = Server.Run(new[] { Server.Dll, "--make-licence", "Asha" }, dir, env, out output); p.WaitForExit();
        Assert.StartsWith("usage: --make-licence", output());

        // This server knows only its own public key, so a key signed elsewhere does not verify.
        using var s = new Server(null, null);
        Assert.Equal("That licence key is not valid.", Err(s.Call("setu/licence/set", new { key })));
        // A key of the right shape with a signature that does not check out is refused with the
        // same message.
        Assert.Equal("That licence key is not valid.", Err(s.Call("setu/licence/set", new { key = "SETU1.e30=.AAAA" })));
        Assert.Equal("trial", s.Ok("setu/licence/status")!["state"]!.ToString());
        Assert.Equal("trial", s.Ok("setu/licence/remove")!["state"]!.ToString());
    }

    /// <summary>
    /// The marker holds the base64 of setu-trial: plus the start day, under Setu in the given home
    /// folder.
    /// </summary>
    static void Marker(string home, DateTime start)
    {
        Directory.CreateDirectory(Path.Combine(home, "Setu"));
        File.WriteAllText(Path.Combine(home, "Setu", "install.dat"), Convert.ToBase64String(Encoding.UTF8.GetBytes("setu-trial:" + start.ToString("yyyy-MM-dd"))));
    }

    [Fact]
    public void AnEndedTrialLocksAllButTheLicenceAndSignIn()
    {
        var home = Server.TempDir();
        // A start twenty days back is past the trial, so data routes answer LICENCE.
        Marker(home, DateTime.UtcNow.Date.AddDays(-20));
        using var s = new Server(null, home);
        var r = s.Call("rdb/table/list");
        Assert.Equal(("LICENCE", "Your free trial has ended. Enter a licence key to continue."), (r["errorCode"]!.ToString(), Err(r)));
        Assert.True(s.Ok("setu/licence/status")!["locked"]!.GetValue<bool>());
        Assert.True(s.Ok("setu/auth/status")!["licence"]!["locked"]!.GetValue<bool>());
        // Saving documents is locked too, while the licence and auth status routes still answer.
        Assert.Equal("LICENCE", s.Call("setu/doc/save", new { kind = "report", doc = new { } })["errorCode"]!.ToString());
    }

    [Fact]
    public void TheTrialCountsFromTheEarliestStartAndNeverBackwards()
    {
        var home = Server.TempDir();
        // Three days in leaves 11, matching a trial of 14 days counted from the marker's start.
        Marker(home, DateTime.UtcNow.Date.AddDays(-3));
        using (var s = new Server(null, home))
            Assert.Equal(11, s.Ok("setu/licence/status")!["daysLeft"]!.GetValue<int>());

        // A stored last-seen day after today holds the count there.
        var data = Server.TempDir();
        // A first start on fresh folders writes the licence.trial record that the next block
        // edits.
        using (var s = new Server(data, Server.TempDir()))
        {
            s.Ok("setu/licence/status");
        }
        // The edit keeps start at today but sets last five days ahead, while no server has the
        // store open.
        using (var c = new Microsoft.Data.Sqlite.SqliteConnection("Data Source=" + Path.Combine(data, "setu.db") + ";Pooling=false"))
        {
            c.Open();
            using var cmd = c.CreateCommand();
            cmd.CommandText = "UPDATE kv SET v = $v WHERE k = 'licence.trial'";
            cmd.Parameters.AddWithValue("$v", new JsonObject { ["start"] = DateTime.UtcNow.ToString("yyyy-MM-dd"), ["last"] = DateTime.UtcNow.AddDays(5).ToString("yyyy-MM-dd") }.ToJsonString());
            cmd.ExecuteNonQuery();
        }
        // 14 minus the 5 days up to the stored last day gives 9, so the count runs from last
        // rather than from today.
        using (var s = new Server(data, Server.TempDir()))
            Assert.Equal(9, s.Ok("setu/licence/status")!["daysLeft"]!.GetValue<int>());
    }
}
