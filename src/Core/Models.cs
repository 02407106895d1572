using System.Security.Cryptography;

namespace SelnoMex.Core;

/// <summary>إعدادات الحاسوب، تُحفظ في settings.json.</summary>
public sealed class Settings
{
    // 47800 is the port a TransportCandidate assumes when none is known.
    public int Port { get; set; } = 47800;
    public string PcName { get; set; } = Environment.MachineName;
    // Generated on first run; once saved, deserialization overwrites it with the stored id.
    public string PcId { get; set; } = Convert.ToHexString(RandomNumberGenerator.GetBytes(6)).ToLowerInvariant();
    public string RootFolder { get; set; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "SelnoMex");
    // light, dark or system, as App.ApplyTheme takes them.
    public string Theme { get; set; } = "light";
}

/// <summary>جهاز مقترن: هاتف عبر الصفحة أو نظير أصلي (proto 2).</summary>
public sealed class Device
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Platform { get; set; } = "";
    public DateTime PairedAt { get; set; }
    // Relative to Settings.RootFolder, so moving the root keeps every device's files.
    public string Folder { get; set; } = "";
    // Only the hash of the token this device presents is kept.
    public string? TokenHash { get; set; }
    public DateTime LastSeen { get; set; }
    // Where and with which token this PC sends to the device (native peers only).
    public string? Host { get; set; }
    public int Port { get; set; }
    public string? SendToken { get; set; }
    public int Proto { get; set; }
    public int Files { get; set; }
    public long Bytes { get; set; }
}

/// <summary>ملف وصل من جهاز.</summary>
public sealed record Received(DateTime At, string Device, string Name, string Path, long Size);

/// <summary>نظير قريب وجده المسح.</summary>
public sealed class Nearby
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Host { get; set; } = "";
    public int Port { get; set; }
    public string Ver { get; set; } = "";
    public int Proto { get; set; }
    public string Via { get; set; } = "";
}

/// <summary>قائمة النظراء القريبين المشتركة بين المسح والنافذة.</summary>
public sealed class Discovery
{
    private readonly object _lock = new();
    private readonly List<Nearby> _peers = new();
    public event Action? Changed;

    public void Ingest(Nearby peer)
    {
        // A peer seen again (same id) replaces its old entry, so a new address or name wins.
        lock (_lock)
        {
            _peers.RemoveAll(p => p.Id == peer.Id);
            _peers.Add(peer);
        }
        Changed?.Invoke();
    }

    public List<Nearby> Snapshot() { lock (_lock) return _peers.ToList(); }
}
