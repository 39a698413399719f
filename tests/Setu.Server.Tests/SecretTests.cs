/*
 * Checks that a saved connection's password and a secret setting are stored sealed in setu.db and
 * read back after a restart on the same data folder. It also checks that Crypt opens a sealed
 * value only under the key of the folder it was initialised with.
 */
using Microsoft.Data.Sqlite;
using Xunit;

namespace Setu.Server.Tests;

public class SecretTests
{
    static string Stored(string data, string sql)
    {
        // Read-only and without pooling, so no handle is left open on the file. The result is the
        // first column of the first row.
        using var c = new SqliteConnection("Data Source=" + Path.Combine(data, "setu.db") + ";Mode=ReadOnly;Pooling=false");
        c.Open();
        using var cmd = c.CreateCommand(); cmd.CommandText = sql;
        return cmd.ExecuteScalar()!.ToString()!;
    }

    [Fact]
    public void ConnectionsAndSecretSettingsAreSealedAndReadBackAfterARestart()
    {
        var data = Server.TempDir();
        // Disposing the server here stops it before the file is inspected and before a second
        // server opens the same folder.
        using (var s = new Server(data, null))
        {
            s.Connect(new { type = "MARIADB", alias = "m", host = "127.0.0.1", user = "setu", password = "hunter22" });
            s.Ok("setu/notify/set", new { slack = "https://hooks.example/secret-path" });
        }
        Assert.StartsWith("enc1:", Stored(data, "SELECT json FROM docs WHERE kind = 'ds'"));
        Assert.DoesNotContain("hunter22", Stored(data, "SELECT json FROM docs WHERE kind = 'ds'"));
        Assert.StartsWith("enc1:", Stored(data, "SELECT v FROM kv WHERE k = 'u:notify'"));
        using (var s = new Server(data, null))
        {
            Assert.Equal("hunter22", s.Ok("connection/datasource", new { id = 1 })!["password"]!.ToString());
            // The setting comes back masked, keeping only its start and end around an ellipsis,
            // while the password comes back whole.
            Assert.Equal("https://hooks.exam…path", s.Ok("setu/notify/get")!["slack"]!.ToString());
        }
    }

    [Fact]
    public void ASealedValueOpensOnlyWithItsOwnKey()
    {
        var a = Server.TempDir();
        Crypt.Init(a);
        var sealedValue = Crypt.Encrypt("secret")!;
        Assert.Equal("secret", Crypt.Decrypt(sealedValue));
        Assert.Equal("plain", Crypt.Decrypt("plain"));
        // With another folder's key the earlier sealed value fails to open, and it opens again
        // once Init returns to the first folder.
        Crypt.Init(Server.TempDir());
        Assert.ThrowsAny<System.Security.Cryptography.CryptographicException>(() => Crypt.Decrypt(sealedValue));
        Crypt.Init(a);
        Assert.Equal("secret", Crypt.Decrypt(sealedValue));

        var hash = Crypt.HashPassword("password1");
        Assert.True(Crypt.VerifyPassword("password1", hash));
        Assert.False(Crypt.VerifyPassword("password2", hash));
        Assert.False(Crypt.VerifyPassword("password1", "not-a-hash"));
    }
}
