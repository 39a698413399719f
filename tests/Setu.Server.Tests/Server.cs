using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using Xunit;

namespace Setu.Server.Tests;

/// <summary>
/// The built server started as the README starts it, in a process of its own with its own data
/// folder and trial marker folder; tests talk to it over HTTP.
/// </summary>
public class Server : IDisposable
{
    public readonly string Data, Home, Url;
    readonly Process _p;
    readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(120) };
    readonly StringBuilder _out = new();

    public static string Root { get; } = FindRoot();
    static string FindRoot()
    {
        var d = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(d!.FullName, "src", "Setu.Server.csproj"))) d = d.Parent;
        return d.FullName;
    }
    // The test build builds the server too, in the same configuration.
    public static string Dll => Path.Combine(Root, "src", "bin", new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name, "net10.0", "Setu.Server.dll");

    public static string TempDir()
    {
        var d = Path.Combine(Path.GetTempPath(), "setu-test-" + Guid.NewGuid().ToString("N")[..10]);
        Directory.CreateDirectory(d);
        return d;
    }

    public static int FreePort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0); l.Start();
        var port = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop();
        return port;
    }

    public Server(string? data, string? home, Dictionary<string, string>? env = null)
    {
        Data = data ?? TempDir(); Home = home ?? TempDir();
        Url = "http://127.0.0.1:" + FreePort();
        _p = Run(new[] { Dll, "--urls", Url }, null, Env(env), out _);
        _p.OutputDataReceived += (_, e) => { lock (_out) _out.AppendLine(e.Data); };
        _p.ErrorDataReceived += (_, e) => { lock (_out) _out.AppendLine(e.Data); };
        _p.BeginOutputReadLine(); _p.BeginErrorReadLine();
        for (var until = DateTime.UtcNow.AddSeconds(60); ; Thread.Sleep(200))
        {
            if (_p.HasExited) throw new Exception("The server ended at start:\n" + Output);
            try { _http.GetAsync(Url + "/api/system").GetAwaiter().GetResult(); break; }
            catch when (DateTime.UtcNow < until) { }
        }
    }

    Dictionary<string, string> Env(Dictionary<string, string>? more)
    {
        var e = new Dictionary<string, string> { ["SETU_DATA"] = Data, ["XDG_DATA_HOME"] = Home };
        if (more != null) foreach (var kv in more) e[kv.Key] = kv.Value;
        return e;
    }

    /// <summary>Starts the built server with these arguments in the folder given; the caller reads or waits.</summary>
    public static Process Run(string[] args, string? cwd, Dictionary<string, string> env, out Func<string> output)
    {
        var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false, WorkingDirectory = cwd ?? Path.GetTempPath() };
        foreach (var a in args) psi.ArgumentList.Add(a);
        foreach (var kv in env) psi.Environment[kv.Key] = kv.Value;
        var p = Process.Start(psi)!;
        output = () => p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
        return p;
    }

    public string Output { get { lock (_out) return _out.ToString(); } }
    public bool Exited => _p.HasExited;

    /// <summary>POSTs the body as JSON to /api/route and gives back the whole answer.</summary>
    public JsonObject Call(string route, object? body = null, string? token = null, string method = "POST")
    {
        using var req = new HttpRequestMessage(new HttpMethod(method), Url + "/api/" + route);
        if (body != null) req.Content = new StringContent(body is JsonNode n ? n.ToJsonString() : System.Text.Json.JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
        if (token != null) req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
        var res = _http.Send(req);
        return (JsonObject)JsonNode.Parse(res.Content.ReadAsStringAsync().GetAwaiter().GetResult())!;
    }

    /// <summary>The data of an answer that must have succeeded.</summary>
    public JsonNode? Ok(string route, object? body = null, string? token = null)
    {
        var r = Call(route, body, token);
        Assert.True(r["success"]!.GetValue<bool>(), route + ": " + r["errorMessage"]);
        return r["data"];
    }

    public string Get(string path, out HttpStatusCode code)
    {
        var res = _http.GetAsync(Url + path).GetAwaiter().GetResult();
        code = res.StatusCode;
        return res.Content.ReadAsStringAsync().GetAwaiter().GetResult();
    }

    /// <summary>Saves a connection and gives back its id.</summary>
    public long Connect(object ds) => Ok("connection/datasource/create", ds)!["id"]!.GetValue<long>();

    /// <summary>The rows of one statement's result as text cells, without the row-number column.</summary>
    public static List<List<string?>> Rows(JsonNode? result) => result!["dataList"]!.AsArray()
        .Select(r => r!.AsArray().Skip(1).Select(c => c!["value"]?.ToString()).ToList()).ToList();

    public virtual void Dispose()
    {
        try { if (!_p.HasExited) { _p.Kill(true); _p.WaitForExit(10000); } } catch { }
        _http.Dispose();
    }
}

/// <summary>The one server that the tests of the "server" collection share.</summary>
public sealed class SharedServer() : Server(null, null);

[CollectionDefinition("server")]
public class ServerCollection : ICollectionFixture<SharedServer> { }
