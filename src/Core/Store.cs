/*
 * Keeps the settings and the paired-device list in two JSON files in an app data folder. Both are
 * loaded once in the constructor, and each save rewrites a whole file through a temp-file swap.
 * Device lookups and changes share one lock. Tokens are kept only as SHA-256 hex hashes, so
 * ByToken hashes the presented token and compares it in fixed time. Each device gets a folder
 * under Settings.RootFolder that is unique regardless of case and holds an Outbox subfolder, while
 * resumable upload parts sit in one shared parts folder. Save raises Changed after writing
 * devices.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace SelnoMex.Core;

/// <summary>الأجهزة والإعدادات (ملفات JSON، لا توجد قاعدة بيانات).</summary>
public sealed class Store
{
    private readonly string _dir;
    private readonly object _lock = new();
    private static readonly JsonSerializerOptions J = new() { WriteIndented = true };

    public Settings Settings { get; private set; } = new();
    public List<Device> Devices { get; private set; } = new();
    public event Action? Changed;

    private string DevPath => Path.Combine(_dir, "devices.json");
    private string SetPath => Path.Combine(_dir, "settings.json");
    public string PartsDir => Path.Combine(_dir, "parts");

    public Store() : this(null, null) { }

    public Store(string? dir, string? rootFolder = null)
    {
        _dir = dir ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SelnoMex");
        Directory.CreateDirectory(_dir);
        Directory.CreateDirectory(PartsDir);
        // A missing or unreadable file leaves the defaults in place instead of failing
        // construction.
        try { if (File.Exists(SetPath)) Settings = JsonSerializer.Deserialize<Settings>(File.ReadAllText(SetPath)) ?? new(); } catch { }
        try { if (File.Exists(DevPath)) Devices = JsonSerializer.Deserialize<List<Device>>(File.ReadAllText(DevPath)) ?? new(); } catch { }
        if (rootFolder != null) Settings.RootFolder = rootFolder;
        // Writing the settings right away persists the defaults and any rootFolder override before
        // the root folder is created.
        SaveSettings();
        Directory.CreateDirectory(Settings.RootFolder);
    }

    public void SaveSettings() { lock (_lock) Atomic(SetPath, JsonSerializer.Serialize(Settings, J)); }

    public void Save()
    {
        lock (_lock) Atomic(DevPath, JsonSerializer.Serialize(Devices, J));
        Changed?.Invoke();
    }

    /// <summary>كتابة ذرّية تمنع الملف التالف عند انقطاع الكهرباء.</summary>
    private static void Atomic(string path, string text)
    {
        // The text goes to a .tmp sibling, which then replaces the target in one move. A reader
        // sees either the old content or the new content whole.
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, text, Encoding.UTF8);
        File.Move(tmp, path, true);
    }

    public static string Hash(string token)
    {
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(token));
        return Convert.ToHexString(bytes);
    }

    public static string NewToken()
    {
        // 32 random bytes encoded as base64url without padding, which is 43 characters.
        var bytes = RandomNumberGenerator.GetBytes(32);
        return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }

    public Device? ByToken(string? token)
    {
        if (string.IsNullOrWhiteSpace(token)) return null;
        var h = Hash(token);
        lock (_lock)
            return Devices.FirstOrDefault(d =>
            {
                var stored = d.TokenHash;
                // A device with no stored hash never matches. Equal-length hashes are compared in
                // constant time, so the response time does not depend on how many leading
                // characters match.
                if (string.IsNullOrEmpty(stored) || stored.Length != h.Length) return false;
                return CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(stored), Encoding.ASCII.GetBytes(h));
            });
    }

    public Device? ById(string id) { lock (_lock) return Devices.FirstOrDefault(d => d.Id == id); }

    /// <summary>إقران — يُرجع رمز الحامل. يُعيد تدوير الرمز إن أُعيد الإقران.</summary>
    public string Pair(string deviceId, string name, string platform, string? host = null, int port = 0, string? sendToken = null, int proto = 0)
    {
        // Each call makes a new token, so re-pairing replaces the stored hash and the previous
        // token stops working.
        var token = NewToken();
        lock (_lock)
        {
            var d = Devices.FirstOrDefault(x => x.Id == deviceId);
            if (d == null)
            {
                d = new Device { Id = deviceId, Name = Clean(name, "جهاز"), Platform = platform, PairedAt = DateTime.Now };
                d.Folder = UniqueFolder(d.Name, null);
                Devices.Add(d);
            }
            d.TokenHash = Hash(token);
            d.LastSeen = DateTime.Now;
            // An empty string or zero means not supplied and keeps the stored value.
            if (!string.IsNullOrEmpty(platform)) d.Platform = platform;
            if (!string.IsNullOrEmpty(host)) d.Host = host;
            if (port > 0) d.Port = port;
            if (!string.IsNullOrEmpty(sendToken)) d.SendToken = sendToken;
            if (proto > 0) d.Proto = proto;
        }
        Save();
        return token;
    }

    /// <summary>upsert للإرسال — جهاز يُرسل إليه.</summary>
    public Device UpsertSend(string deviceId, string name, string platform, string host, int port, string sendToken, int proto = 2)
    {
        lock (_lock)
        {
            var d = Devices.FirstOrDefault(x => x.Id == deviceId);
            if (d == null)
            {
                d = new Device { Id = deviceId, Name = Clean(name, "جهاز"), Platform = platform, PairedAt = DateTime.Now };
                d.Folder = UniqueFolder(d.Name, null);
                Devices.Add(d);
            }
            // Unlike Pair, this overwrites host, port, send token and proto unconditionally. Save
            // runs while the lock is held, which works because lock re-entry on the same thread is
            // allowed.
            d.Host = host; d.Port = port; d.SendToken = sendToken; d.Proto = proto; d.LastSeen = DateTime.Now;
            if (!string.IsNullOrEmpty(platform)) d.Platform = platform;
            Save();
            return d;
        }
    }

    public void Rename(Device d, string newName, bool renameFolder)
    {
        lock (_lock)
        {
            d.Name = Clean(newName, d.Name);
            if (renameFolder)
            {
                // The device itself is excluded from the clash check, so a rename that keeps the
                // same folder name keeps its folder.
                var f = UniqueFolder(d.Name, d);
                var src = Path.Combine(Settings.RootFolder, d.Folder);
                var dst = Path.Combine(Settings.RootFolder, f);
                // The device keeps its old folder unless the move succeeds or there is nothing to
                // move; an existing target is not merged.
                try { if (!Directory.Exists(dst)) { if (Directory.Exists(src)) Directory.Move(src, dst); d.Folder = f; } } catch { }
            }
        }
        Save();
    }

    /// <summary>
    /// Only the record is dropped; the device's folder and files remain on disk.
    /// </summary>
    public void Remove(Device d) { lock (_lock) Devices.Remove(d); Save(); }

    public string FolderOf(Device d)
    {
        // The folder is created on every call so callers can write into it straight away.
        var path = Path.Combine(Settings.RootFolder, d.Folder);
        Directory.CreateDirectory(path);
        return path;
    }

    public string OutboxOf(Device d)
    {
        var path = Path.Combine(FolderOf(d), "Outbox");
        Directory.CreateDirectory(path);
        return path;
    }

    /// <summary>
    /// The transfer id is sanitized before it becomes a file name in the parts folder.
    /// </summary>
    public string PartPath(string transferId) => Path.Combine(PartsDir, SafeName.File(transferId) + ".part");

    private string UniqueFolder(string name, Device? self)
    {
        var baseName = SafeName.Folder(name);
        var cand = baseName; var n = 2;
        // For example, if "Phone" and "phone (2)" are taken, the result is "Phone (3)".
        while (Devices.Any(x => x != self && string.Equals(x.Folder, cand, StringComparison.OrdinalIgnoreCase)))
            cand = $"{baseName} ({n++})";
        return cand;
    }

    private static string Clean(string? s, string fallback)
    {
        s = (s ?? "").Trim();
        // A 50-character name keeps its first 40 characters, and a blank name gives the fallback.
        if (s.Length > 40) s = s[..40];
        return s.Length == 0 ? fallback : s;
    }
}
