using System.Globalization;
using System.IO.Compression;

namespace Setu.Server;

/// <summary>What the desktop app asks of the server: its version, folders, heartbeat and backups.</summary>
public static class Desktop
{
    public static string Version => typeof(Desktop).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";
    public static string DataDir => Api.DataDir();
    public static string BackupDir => Path.Combine(DataDir, "backups");
    public static string LogFile => Path.Combine(DataDir, "logs", "setu.log");
    // The app pings while it is open, so a server that has seen a ping runs under the app.
    public static string AppMode => SeenBeat ? "desktop" : "server";
    public static DateTime LastBeat;
    public static bool SeenBeat;

    public static List<object> Backups() => !Directory.Exists(BackupDir) ? new()
        : new DirectoryInfo(BackupDir).GetFiles("setu-*.zip").OrderByDescending(f => f.LastWriteTimeUtc)
            .Select(f => (object)new Dictionary<string, object?> { ["name"] = f.Name, ["path"] = f.FullName, ["size"] = f.Length, ["at"] = f.LastWriteTimeUtc.ToString("o") }).ToList();

    /// <summary>
    /// A dated zip of the store and the setu.key that opens its sealed values. Without force, a day
    /// that already has a backup keeps it. Returns the file, or null once the error is in the log.
    /// </summary>
    public static string? DailyBackup(bool force)
    {
        try
        {
            var day = DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            Directory.CreateDirectory(BackupDir);
            var today = Directory.GetFiles(BackupDir, "setu-" + day + "*.zip").OrderDescending().FirstOrDefault();
            if (today != null && !force) return today;
            var file = Path.Combine(BackupDir, "setu-" + day + (today == null ? "" : DateTime.Now.ToString("-HHmmss", CultureInfo.InvariantCulture)) + ".zip");
            using (var zip = ZipFile.Open(file, ZipArchiveMode.Create))
                foreach (var name in new[] { "setu.db", "setu.key" })
                {
                    var src = Path.Combine(DataDir, name);
                    if (!File.Exists(src)) continue;
                    // The store stays open while it is copied, so it is read without locking it.
                    using var from = new FileStream(src, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                    using var to = zip.CreateEntry(name).Open();
                    from.CopyTo(to);
                }
            return file;
        }
        catch (Exception e) { Console.WriteLine("[backup] " + e.Message); return null; }
    }

    /// <summary>Versions compared number by number, so 1.10.0 is newer than 1.9.2; a missing part counts as 0.</summary>
    public static int Compare(string a, string b)
    {
        static int[] Parts(string v) => v.Trim().TrimStart('v', 'V').Split('.', '-').Select(p => int.TryParse(p, out var n) ? n : 0).ToArray();
        var x = Parts(a); var y = Parts(b);
        for (int i = 0; i < Math.Max(x.Length, y.Length); i++)
        {
            int c = (i < x.Length ? x[i] : 0).CompareTo(i < y.Length ? y[i] : 0);
            if (c != 0) return c;
        }
        return 0;
    }
}
