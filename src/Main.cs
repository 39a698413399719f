using System.Text;
using System.Text.Json.Nodes;
using Setu.Server;

// The start: licence commands, the data folder and its key, the store, the API, the web host.
if (Licence.Cli(args)) return;

var data = Desktop.DataDir;
Directory.CreateDirectory(data);
Directory.CreateDirectory(Path.GetDirectoryName(Desktop.LogFile)!);
// What the server prints goes to the log file as well as to the console.
Console.SetOut(new Tee(Console.Out, new StreamWriter(Desktop.LogFile, true, Encoding.UTF8) { AutoFlush = true }));

Crypt.Init(data);
var store = new Store(Path.Combine(data, "setu.db"));
store.MigrateSecrets();
var api = new Api(store);
Desktop.DailyBackup(false);

var app = WebApplication.CreateBuilder(args).Build();

// Any method on /api/<route>: the query string, then the members of a JSON object body over it.
app.Map("/api/{**route}", async (HttpContext hc, string? route) =>
{
    var x = new Ctx { Method = hc.Request.Method, Path = route ?? "" };
    foreach (var q in hc.Request.Query) x.Args[q.Key] = q.Value.ToString();
    var text = await new StreamReader(hc.Request.Body).ReadToEndAsync();
    if (!string.IsNullOrWhiteSpace(text) && JsonNode.Parse(text) is JsonObject body)
        foreach (var kv in body.ToList()) { body.Remove(kv.Key); x.Args[kv.Key] = kv.Value; }
    var auth = hc.Request.Headers.Authorization.ToString();
    var token = auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? auth[7..].Trim() : null;
    return Results.Json(api.Gate(x, token) ?? api.Handle(x));
});
app.MapGet("/s/{token}", (string token) => api.Snapshot(token));
app.MapGet("/ep/{slug}", (HttpRequest req, string slug) => api.EndpointCall(req, slug));

var stopping = app.Lifetime.ApplicationStopping;
api.StartScheduler(stopping);

// Once the desktop app has pinged, silence from it ends the server, unless it runs in the background.
_ = Task.Run(async () =>
{
    while (!stopping.IsCancellationRequested)
    {
        try { await Task.Delay(5000, stopping); } catch (OperationCanceledException) { break; }
        if (Desktop.SeenBeat && DateTime.UtcNow - Desktop.LastBeat > TimeSpan.FromSeconds(30) && !api.KeepRunningInBackground())
        {
            Console.WriteLine("[app] the desktop app stopped pinging; stopping the server");
            app.Lifetime.StopApplication();
        }
    }
});

app.Run();

/// <summary>A writer that writes everything to two writers.</summary>
sealed class Tee(TextWriter a, TextWriter b) : TextWriter
{
    public override Encoding Encoding => a.Encoding;
    public override void Write(char value) { a.Write(value); b.Write(value); }
    public override void Write(string? value) { a.Write(value); b.Write(value); }
    public override void WriteLine(string? value) { a.WriteLine(value); b.WriteLine(value); }
}
