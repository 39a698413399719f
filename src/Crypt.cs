/*
 * Keeps one 32-byte key in memory, which Init loads or creates from a key file in the data
 * directory, and uses it to seal strings with AES-GCM and to open them again. Init must run first;
 * until it does, Encrypt and Decrypt pass values through unchanged. Sealed values carry a prefix,
 * so stored data can mix sealed and plain strings and each method can tell them apart. Password
 * hashing is separate, using PBKDF2 with a per-hash salt and no key.
 */
using System.Security.Cryptography;
using System.Text;

namespace Setu.Server;

/// <summary>
/// Protects stored passwords and API keys with AES-256-GCM so they are never held in
/// plain text. The symmetric key lives in setu.key next to the data (wrapped with DPAPI
/// on Windows), so the session keeps working across restarts. The enc1: prefix marks
/// sealed values and lets plaintext values stay readable.
/// </summary>
public static class Crypt
{
    static byte[]? _key;
    const string Prefix = "enc1:";

    public static void Init(string dataDir)
    {
        string path = Path.Combine(dataDir, "setu.key");
        byte[]? key = null;
        try
        {
            if (File.Exists(path))
            {
                string raw = File.ReadAllText(path).Trim();
                // The DPAPI form can only be opened on Windows by the same user. On other systems
                // it leaves the key null, so a new key is created.
                if (raw.StartsWith("DPAPI1:") && OperatingSystem.IsWindows())
                    key = ProtectedData.Unprotect(Convert.FromBase64String(raw[7..]), null, DataProtectionScope.CurrentUser);
                else if (raw.StartsWith("RAW1:"))
                    key = Convert.FromBase64String(raw[5..]);
            }
        }
        catch (Exception e) { Console.WriteLine("[crypt] could not read key: " + e.Message); }
        // A missing, unreadable or wrong-length key is replaced. The old file is first copied
        // aside with a UTC timestamp, because values sealed with it cannot be opened by the new
        // key.
        if (key is null || key.Length != 32)
        {
            if (File.Exists(path)) File.Copy(path, path + ".bad-" + DateTime.UtcNow.ToString("yyyyMMddHHmmss"), true);
            key = RandomNumberGenerator.GetBytes(32);
            string saved;
            try
            {
                // If DPAPI protection throws, the key is written as raw Base64 instead.
                saved = OperatingSystem.IsWindows()
                    ? "DPAPI1:" + Convert.ToBase64String(ProtectedData.Protect(key, null, DataProtectionScope.CurrentUser))
                    : "RAW1:" + Convert.ToBase64String(key);
            }
            catch { saved = "RAW1:" + Convert.ToBase64String(key); }
            File.WriteAllText(path, saved);
        }
        _key = key;
    }

    public static bool IsEncrypted(string? s) => s is not null && s.StartsWith(Prefix);

    /// Returns plaintext unchanged when no key is available or the value
    /// is already sealed.
    public static string? Encrypt(string? plain)
    {
        // Returning already-sealed input unchanged prevents a value from being sealed twice when
        // it is saved again.
        if (_key is null || plain is null || IsEncrypted(plain)) return plain;
        byte[] nonce = RandomNumberGenerator.GetBytes(12);
        byte[] data = Encoding.UTF8.GetBytes(plain);
        byte[] ct = new byte[data.Length];
        byte[] tag = new byte[16];
        using (var aes = new AesGcm(_key, 16)) aes.Encrypt(nonce, data, ct, tag);
        // The layout is a 12-byte nonce, a 16-byte tag, then ciphertext as long as the UTF-8
        // plaintext. For example, 5 bytes of text pack to 33 bytes before Base64.
        byte[] packed = new byte[12 + 16 + ct.Length];
        Buffer.BlockCopy(nonce, 0, packed, 0, 12);
        Buffer.BlockCopy(tag, 0, packed, 12, 16);
        Buffer.BlockCopy(ct, 0, packed, 28, ct.Length);
        return Prefix + Convert.ToBase64String(packed);
    }

    public static string? Decrypt(string? s)
    {
        // A sealed value read without a key comes back still sealed. A wrong key or altered data
        // makes AesGcm throw, and that exception is not caught here.
        if (!IsEncrypted(s) || _key is null) return s;
        byte[] packed = Convert.FromBase64String(s![Prefix.Length..]);
        byte[] nonce = packed[..12], tag = packed[12..28], ct = packed[28..];
        byte[] data = new byte[ct.Length];
        using (var aes = new AesGcm(_key, 16)) aes.Decrypt(nonce, ct, tag, data);
        return Encoding.UTF8.GetString(data);
    }

    public static string HashPassword(string password)
    {
        byte[] salt = RandomNumberGenerator.GetBytes(16);
        byte[] hash = Rfc2898DeriveBytes.Pbkdf2(password, salt, 120000, HashAlgorithmName.SHA256, 32);
        // The stored form is iterations$salt$hash, with the count first so VerifyPassword reads it
        // back instead of assuming it.
        return "120000$" + Convert.ToBase64String(salt) + "$" + Convert.ToBase64String(hash);
    }

    public static bool VerifyPassword(string password, string stored)
    {
        try
        {
            // A malformed stored value (wrong part count, bad Base64 or a non-numeric count)
            // returns false instead of throwing. The final comparison runs in fixed time.
            var parts = (stored ?? "").Split('$');
            if (parts.Length != 3) return false;
            byte[] salt = Convert.FromBase64String(parts[1]), hash = Convert.FromBase64String(parts[2]);
            byte[] test = Rfc2898DeriveBytes.Pbkdf2(password ?? "", salt, int.Parse(parts[0]), HashAlgorithmName.SHA256, 32);
            return CryptographicOperations.FixedTimeEquals(test, hash);
        }
        catch { return false; }
    }
}
