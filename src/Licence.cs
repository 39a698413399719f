using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Setu.Server
{
  // Licence scheme without a server:
  //   no key      the free trial counter (TrialDays), kept in the store and
  //               backed by an install marker file
  //   signed key  an RSA-signed payload "SETU1.<payload>.<signature>",
  //               optionally with an expiry date
  // The signing PRIVATE key never ships. The public key is read from a
  // licence.pub file next to the app, falling back to the embedded one.
  // `Setu --make-keys` generates a pair and
  // `Setu --make-licence ... licence-private.pem` signs a key.
  // SETU_LICENCE_OFF=1 switches the check off.
  public static class Licence
  {
    // Embedded public key. The matching private key is licence-private.pem and
    // never ships.
    const string Embedded =
      "MIIBIjANBgkqhkiG9w0BAQEFAAOCAQ8AMIIBCgKCAQEA8Eb4uDuNdYrl1wXGTJmZ"
      + "bmP3S4bI/q3/S6YmPC0Es1Kn5IwkGitf95sbXwwjsdxLOmlZxlRR3zMYbqf2"
      + "bfm9wGsGyx668zHmBnKiaoEeHRHlzFJMBqYgZ5pkZRf8qtOMWfRGU375dlBB"
      + "d109cNALg1gKKgUkfiFwhh7wjSwB3Pzve9PUsA5aPlUSLBFtJAizl2mOQ1YY"
      + "WPfQYEqqx7j+H/NdQZ2tGmhPdmKx+nRGUwWJQ0WUrnRHzW7ZQdLHkuTsCucZ"
      + "4LHnY2WGJVikqaZJsSjk7qNlT8BN6BetRDRRTVPmyvuMno52Uz2pHrWzC+lW"
      + "ONATZkjY3zkGIfz1/Z4wVQIDAQAB";

    public const int TrialDays = 14;

    // === The trial marker ===
    // One small file under the local application data folder (the temp folder
    // when that is unavailable), today's date inside, base64, never encrypted.
    static string MarkerPath
    {
      get
      {
        var root = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create);
        return Path.Combine(string.IsNullOrEmpty(root) ? Path.GetTempPath() : root, "Setu", "install.dat");
      }
    }

    static DateTime? _marker;
    static bool _markerRead;
    static DateTime? TrialMarker()
    {
      // The marker is read from disk at most once per process. WriteTrialMarker keeps this cache
      // current.
      if (_markerRead) return _marker;
      _markerRead = true;
      return _marker = ReadMarker();
    }

    static DateTime? ReadMarker()
    {
      try
      {
        if (!File.Exists(MarkerPath)) return null;
        var raw = File.ReadAllText(Path.Combine(MarkerPath)).Trim();
        // The marker holds base64 of "setu-trial:yyyy-MM-dd". Anything that does not parse to that
        // date counts as no marker.
        var text = Encoding.UTF8.GetString(Convert.FromBase64String(raw)).Replace("setu-trial:", "");
        return DateTime.TryParseExact(text, "yyyy-MM-dd", CultureInfo.InvariantCulture,
          DateTimeStyles.None, out var d) ? d.Date : (DateTime?)null;
      }
      catch { return null; }
    }

    static void WriteTrialMarker(DateTime start)
    {
      _marker = start;
      _markerRead = true;
      // A failed write is ignored. The in-memory value set above still applies for this run.
      try
      {
        Directory.CreateDirectory(Path.GetDirectoryName(MarkerPath));
        File.WriteAllText(MarkerPath,
          Convert.ToBase64String(Encoding.UTF8.GetBytes("setu-trial:" + start.ToString("yyyy-MM-dd"))));
      }
      catch { }
    }

    static string PublicKey()
    {
      try
      {
        var p = Path.Combine(AppContext.BaseDirectory, "licence.pub");
        // A licence.pub file next to the app takes precedence over the embedded key.
        if (File.Exists(p)) return File.ReadAllText(p).Trim();
      }
      catch { }
      return Embedded;
    }

    // Returns the verified licence payload, or null when missing/forged
    public static JsonObject Verify(string key)
    {
      // Any failure, such as bad base64, a bad public key or JSON that is not an object, yields
      // null, the same as a forged key.
      try
      {
        var parts = (key ?? "").Trim().Split('.');
        if (parts.Length != 3 || parts[0] != "SETU1") return null;
        var payload = Convert.FromBase64String(parts[1]);
        var sig = Convert.FromBase64String(parts[2]);
        using var rsa = RSA.Create();
        // The signature is checked over the exact decoded payload bytes, before any JSON parsing.
        rsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(PublicKey()), out _);
        if (!rsa.VerifyData(payload, sig, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
          return null;
        return JsonNode.Parse(Encoding.UTF8.GetString(payload)) as JsonObject;
      }
      catch { return null; }
    }

    // Status shown in the app. locked = true stops writes until a valid key is
    // entered.
    public static Dictionary<string, object> Status(Store s)
    {
      var st = new Dictionary<string, object>();
      if (Environment.GetEnvironmentVariable("SETU_LICENCE_OFF") == "1")
      {
        st["state"] = "dev"; st["locked"] = false;
        st["message"] = "Licence check is off (SETU_LICENCE_OFF=1)";
        return st;
      }
      var today = DateTime.UtcNow.Date;
      // The in-app trial counter
      var trial = JsonNode.Parse(s.GetKv("licence.trial") ?? "{}") as JsonObject ?? new JsonObject();
      var seed = DateTime.TryParse(trial["start"]?.ToString(), out var t0) ? t0.Date : today;
      // An older install marker pulls the start back
      var marker = TrialMarker();
      // An install marker older than the stored start wins. Clearing "start" forces the corrected
      // date to be saved below, even on a day that was already recorded.
      if (marker is DateTime m && m < seed) { seed = m; trial["start"] = null; }
      // Write the marker when none exists or when it holds a later date than the start in use, so
      // the file always ends up at the earliest start seen.
      if (marker is null || marker.Value > seed)
        WriteTrialMarker(seed);
      var last = DateTime.TryParse(trial["last"]?.ToString(), out var l0) ? l0.Date : today;
      // If the clock now reads earlier than the last day seen, the last day is used instead, so
      // setting the date back does not add trial days.
      if (today < last) today = last;  // date rolled back: keep counting from the high-water mark
      // The store is written only when the start must be saved or on the first check of a new day,
      // not on every status call.
      if (trial["start"] == null || last != today)
      {
        trial["start"] = seed.ToString("yyyy-MM-dd");
        trial["last"] = today.ToString("yyyy-MM-dd");
        s.SetKv("licence.trial", trial.ToJsonString());
      }

      var key = s.GetKv("licence");
      // Licence fields are read only from a payload whose signature checks out. A key that is
      // stored but fails verification falls through to the trial.
      var lic = string.IsNullOrEmpty(key) ? null : Verify(key);
      if (lic != null)
      {
        var expires = DateTime.TryParse(lic["expires"]?.ToString(), out var e) ? e.Date : (DateTime?)null;
        st["name"] = lic["name"]?.ToString();
        st["email"] = lic["email"]?.ToString();
        st["plan"] = lic["plan"]?.ToString() ?? "pro";
        st["seats"] = lic["seats"]?.ToString() ?? "";
        st["expires"] = expires?.ToString("yyyy-MM-dd");
        // The expiry day itself still counts as licensed and shows daysLeft 0. A payload without
        // "expires" never expires.
        if (expires == null || expires >= today)
        {
          st["state"] = "licensed"; st["locked"] = false;
          if (expires != null) st["daysLeft"] = (int)(expires.Value - today).TotalDays;
          return st;
        }
        st["state"] = "expired"; st["locked"] = true;
        st["message"] = "Your licence expired on " + expires.Value.ToString("yyyy-MM-dd") + ". Enter a new licence key.";
        return st;
      }

      // No key: the trial counter is the whole story
      var remaining = TrialDays - (int)(today - seed).TotalDays;
      if (remaining > 0)
      {
        st["state"] = "trial"; st["locked"] = false; st["daysLeft"] = remaining;
        st["message"] = "Free trial: " + remaining + (remaining == 1 ? " day" : " days") + " left.";
        return st;
      }
      st["state"] = "expired"; st["locked"] = true;
      st["message"] = "Your free trial has ended. Enter a licence key to continue.";
      return st;
    }

    // CLI: `Setu --make-keys` / `Setu --make-licence <name> <email> <plan> <days|0> <privatekey.pem>`
    public static bool Cli(string[] a)
    {
      // True means the arguments were a CLI command and were handled. False lets normal startup go
      // on.
      if (a.Length == 0) return false;
      if (a[0] == "--make-keys")
      {
        using var rsa = RSA.Create(2048);
        File.WriteAllText("licence-private.pem", rsa.ExportPkcs8PrivateKeyPem());
        File.WriteAllText("licence.pub", Convert.ToBase64String(rsa.ExportSubjectPublicKeyInfo()));
        Console.WriteLine("Wrote licence-private.pem (KEEP SECRET, never ship it) and licence.pub (copy next to Setu.Server.dll).");
        return true;
      }
      if (a[0] == "--make-licence" && a.Length >= 6)
      {
        using var rsa = RSA.Create();
        rsa.ImportFromPem(File.ReadAllText(a[5]));
        var days = int.Parse(a[4]);
        var obj = new JsonObject
        {
          ["name"] = a[1], ["email"] = a[2], ["plan"] = a[3],
          ["issued"] = DateTime.UtcNow.ToString("yyyy-MM-dd")
        };
        // Passing 0 or a negative day count leaves "expires" out, so the key never expires.
        if (days > 0) obj["expires"] = DateTime.UtcNow.AddDays(days).ToString("yyyy-MM-dd");
        var payload = Encoding.UTF8.GetBytes(obj.ToJsonString());
        var sig = rsa.SignData(payload, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        Console.WriteLine("SETU1." + Convert.ToBase64String(payload) + "." + Convert.ToBase64String(sig));
        return true;
      }
      // Reached with "--make-licence" and too few arguments, which prints usage. Any other first
      // argument is not a command.
      if (a.Length == 0 || a[0] != "--make-licence")
        return false;
      else
      {
        Console.WriteLine("usage: --make-licence <name> <email> <plan> <days|0 for never> <licence-private.pem>");
        return true;
      }
    }
  }
}
