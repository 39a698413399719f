using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

namespace Setu.Server.Tests;

/// <summary>
/// A server of its own for the automation routes. Its email goes to Debian's aiosmtpd, which
/// keeps each message in a maildir; its webhooks go to a listener on 127.0.0.1 that records every
/// post and answers 500 to a path holding "fail". Ds is a SQLite file with orders(id, customer,
/// amount, status, created) and stale(at), 30 hours old.
/// </summary>
public sealed class AutomationServer : Server
{
    public readonly string Mail = Path.Combine(TempDir(), "mail"), Hooks;
    public readonly long Ds;
    public readonly string DsFile;
    readonly ConcurrentQueue<(string Path, string Body)> _posts = new();
    readonly Process _smtp;
    readonly HttpListener _listener = new();

    public AutomationServer() : base(null, null)
    {
        foreach (var d in new[] { "cur", "new", "tmp" }) Directory.CreateDirectory(Path.Combine(Mail, d));
        var smtpPort = FreePort();
        var psi = new ProcessStartInfo("/usr/bin/python3") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var a in new[] { "-m", "aiosmtpd", "-n", "-l", "127.0.0.1:" + smtpPort, "-c", "aiosmtpd.handlers.Mailbox", Mail }) psi.ArgumentList.Add(a);
        _smtp = Process.Start(psi)!;
        for (var until = DateTime.UtcNow.AddSeconds(20); ; Thread.Sleep(100))
        {
            try { using var c = new TcpClient("127.0.0.1", smtpPort); break; }
            catch when (DateTime.UtcNow < until && !_smtp.HasExited) { }
        }
        Ok("setu/kv/set", new { key = "smtp", value = new { host = "127.0.0.1", port = smtpPort, from = "setu@example.test", ssl = false } });

        Hooks = "http://127.0.0.1:" + FreePort();
        _listener.Prefixes.Add(Hooks + "/");
        _listener.Start();
        _ = Task.Run(() =>
        {
            while (_listener.IsListening)
            {
                try
                {
                    var ctx = _listener.GetContext();
                    _posts.Enqueue((ctx.Request.Url!.AbsolutePath, new StreamReader(ctx.Request.InputStream).ReadToEnd()));
                    ctx.Response.StatusCode = ctx.Request.Url.AbsolutePath.Contains("fail") ? 500 : 200;
                    ctx.Response.Close();
                }
                catch { return; }
            }
        });
        Ds = Engines.NewSqlite(this, "CREATE TABLE orders(id INTEGER PRIMARY KEY, customer TEXT NOT NULL, amount REAL, status TEXT, created TEXT);" +
            "INSERT INTO orders VALUES (1, 'ann', 10.5, 'paid', datetime('now')), (2, 'bob', 20, 'new', datetime('now', '-2 days')), (3, 'cy, \"q\"', 5, 'paid', NULL);" +
            "CREATE TABLE stale(at TEXT); INSERT INTO stale VALUES (datetime('now', '-30 hours'));", out DsFile);
    }

    /// <summary>The bodies posted to this path so far.</summary>
    public string[] Posts(string path) => _posts.Where(p => p.Path == path).Select(p => p.Body).ToArray();

    /// <summary>The mails sent to this address so far, as their subject line and decoded body.</summary>
    public string[] Mails(string to) => Directory.GetFiles(Path.Combine(Mail, "new")).Select(File.ReadAllText)
        .Where(m => m.Contains("\nTo: " + to)).Select(m =>
        {
            var cut = m.IndexOf("\n\n", StringComparison.Ordinal);
            string head = m[..cut], body = m[(cut + 2)..];
            if (head.Contains("Transfer-Encoding: base64")) body = Encoding.UTF8.GetString(Convert.FromBase64String(Regex.Replace(body, @"\s", "")));
            else if (head.Contains("Transfer-Encoding: quoted-printable"))
                body = Encoding.UTF8.GetString(Encoding.Latin1.GetBytes(Regex.Replace(Regex.Replace(body, "=\r?\n", ""), "=([0-9A-F]{2})", h => ((char)Convert.ToByte(h.Groups[1].Value, 16)).ToString())));
            return Regex.Match(head, "Subject: (.*)").Groups[1].Value + "\n" + body;
        }).ToArray();

    /// <summary>Waits up to the given seconds for the condition, then gives its last answer.</summary>
    public static bool Within(int seconds, Func<bool> done)
    {
        for (var until = DateTime.UtcNow.AddSeconds(seconds); ; Thread.Sleep(250))
            if (done() || DateTime.UtcNow > until) return done();
    }

    public override void Dispose()
    {
        try { _smtp.Kill(); } catch { }
        try { _listener.Stop(); } catch { }
        base.Dispose();
    }
}
