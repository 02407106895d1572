/*
 * Builds a short list of ways to reach a peer, probes them over HTTP and picks the fastest one
 * that answers. Gather turns a known host, an optional direct address and USB tethering links into
 * candidates ordered by expected throughput. PickAsync sends the first three to ProbeAsync, which
 * fills in each candidate's reachability, round-trip time and measured rate, and then compares
 * their scores. Usb finds tethered interfaces and can sweep their gateways for peers, feeding hits
 * into a shared Discovery, while WifiDirectHost reports the direct option as unavailable.
 */
using System.Net.Sockets;

namespace SelnoMex.Core;

public sealed class TransportCandidate
{
    public string Kind { get; init; } = "lan";
    public string Host { get; init; } = "";
    public int Port { get; init; } = 47800;
    public double ExpectedMBps { get; init; }
    public double RttMs { get; set; }
    public double MeasuredMBps { get; set; }
    public bool Ok { get; set; }
    /// <summary>
    /// A measured rate wins over the expected one, so a candidate expected at 40 but measured at
    /// 5.3 scores 5.3, while one with no measurement keeps 40.
    /// </summary>
    public double Score => MeasuredMBps > 0 ? MeasuredMBps : ExpectedMBps;
    public string Id => $"{Kind}://{Host}:{Port}";
}

public static class TransportSelector
{
    public static List<TransportCandidate> Gather(
        string? knownHost,
        int knownPort,
        string? directIp = null,
        int directPort = 47800)
    {
        var (kind, expected) = Io.LocalLink();
        // A known host equal to a tethered USB gateway is relabelled usb with an expected 40 MB/s,
        // overriding the local link's values.
        if (knownHost != null && Usb.Links().Any(l => l.host == knownHost))
        {
            kind = Usb.Via;
            expected = 40;
        }
        var list = new List<TransportCandidate>();
        if (!string.IsNullOrWhiteSpace(knownHost) && knownPort > 0)
            list.Add(new TransportCandidate { Kind = kind, Host = knownHost, Port = knownPort, ExpectedMBps = expected });
        // A direct candidate needs WifiDirectHost.Available and is skipped when the same host and
        // port are already listed.
        if (!string.IsNullOrWhiteSpace(directIp) && WifiDirectHost.Available
            && !list.Any(c => c.Host == directIp && c.Port == directPort))
            list.Add(new TransportCandidate { Kind = "direct", Host = directIp!, Port = directPort, ExpectedMBps = 20 });
        // When the known host is in 192.168.49.x but isn't .1, the .1 address is added as a
        // hotspot fallback, using the known port or 47800 when that port is zero or negative.
        if (knownHost != null && knownHost.StartsWith("192.168.49.", StringComparison.Ordinal) && knownHost != "192.168.49.1")
            if (!list.Any(c => c.Host == "192.168.49.1"))
                list.Add(new TransportCandidate { Kind = "hotspot", Host = "192.168.49.1", Port = knownPort > 0 ? knownPort : 47800, ExpectedMBps = 8 });
        // The order matters because PickAsync probes only the first three entries.
        return list.OrderByDescending(c => c.ExpectedMBps).ToList();
    }

    public static async Task<TransportCandidate?> PickAsync(
        IEnumerable<TransportCandidate> list, CancellationToken ct = default)
    {
        var arr = list.ToList();
        if (arr.Count == 0)
            return null;
        TransportCandidate? best = null;
        var n = 0;
        foreach (var c in arr)
        {
            if (++n > 3)
                break;
            await ProbeAsync(c, ct);
            if (c.Ok && (best == null || c.Score > best.Score))
                best = c;
        }
        // When no probed candidate answers, the first entry is still returned, so a non-null
        // result doesn't prove the peer is reachable.
        return best ?? arr[0];
    }

    /// <summary>
    /// Runs in two stages: a hello request with an 800 ms timeout sets Ok and RttMs, and only after
    /// it succeeds does a probe download of up to 256 KiB within about two seconds set
    /// MeasuredMBps. Failures in either stage are swallowed and leave the fields as they were.
    /// </summary>
    public static async Task ProbeAsync(TransportCandidate c, CancellationToken ct = default)
    {
        try
        {
            using var http = PeerClient.Client(c.Host, c.Port, TimeSpan.FromMilliseconds(800));
            var sw = System.Diagnostics.Stopwatch.StartNew();
            using var res = await http.GetAsync("/api/hello", ct);
            // RttMs is recorded before the status check, so a non-success reply still updates it
            // while Ok stays unchanged.
            c.RttMs = sw.Elapsed.TotalMilliseconds;
            if (!res.IsSuccessStatusCode)
                return;
            c.Ok = true;
        }
        catch
        {
            return;
        }
        try
        {
            using var http = PeerClient.Client(c.Host, c.Port, TimeSpan.FromSeconds(2));
            var sw = System.Diagnostics.Stopwatch.StartNew();
            using var res = await http.GetAsync("/api/probe", HttpCompletionOption.ResponseHeadersRead, ct);
            if (!res.IsSuccessStatusCode)
                return;
            await using var src = await res.Content.ReadAsStreamAsync(ct);
            var buf = new byte[256 * 1024];
            long got = 0;
            var cap = TimeSpan.FromSeconds(2);
            while (sw.Elapsed < cap)
            {
                var n = await src.ReadAsync(buf, ct);
                if (n <= 0)
                    break;
                got += n;
                if (got >= 256 * 1024)
                    break;
            }
            // The 0.02 s floor caps very fast reads: 256 KiB in 1 ms gives 0.25 MiB / 0.02 s =
            // 12.5 MB/s rather than 250.
            var sec = Math.Max(0.02, sw.Elapsed.TotalSeconds);
            // Below 32 KiB the sample counts as too small, so Score falls back to ExpectedMBps;
            // 256 KiB in 0.05 s gives 0.25 / 0.05 = 5 MB/s, with MB meaning 1024 × 1024 bytes.
            if (got >= 32 * 1024)
                c.MeasuredMBps = got / (1024.0 * 1024.0) / sec;
        }
        catch
        {
        }
    }
}

// ── USB tethering link (phone hotspot over USB) ──
public static class Usb
{
    public const string Via = "usb";

    static readonly string[] Marks =
        ["remote ndis", "rndis", "ncm", "usb ethernet", "android", "usb"];

    /// Tethered phone links: (phone address, our address).
    public static List<(string host, string self)> Links()
    {
        var links = new List<(string, string)>();
        try
        {
            foreach (var n in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
            {
                if (n.OperationalStatus != System.Net.NetworkInformation.OperationalStatus.Up)
                    continue;
                var body = (n.Description + " " + n.Name).ToLowerInvariant();
                // An interface counts as tethered when its lowercased description and name contain
                // any marker word.
                if (!Marks.Any(body.Contains))
                    continue;
                var props = n.GetIPProperties();
                var self = props.UnicastAddresses
                    .FirstOrDefault(a => a.Address.AddressFamily == AddressFamily.InterNetwork)?.Address;
                var gate = props.GatewayAddresses.Select(g => g.Address)
                    .FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork && !a.Equals(System.Net.IPAddress.Any));
                if (self != null && gate != null)
                    links.Add((gate.ToString(), self.ToString()));
            }
        }
        catch
        {
        }
        // An exception from the interface query ends the loop early, returning whatever links were
        // collected before it.
        return links;
    }

    /// <summary>
    /// Each read enumerates the interfaces again.
    /// </summary>
    public static bool Present => Links().Count > 0;

    /// Sweep tethered links for native peers; hits land in the shared Discovery.
    public static async Task<int> ScanAsync(Discovery disco, int port, CancellationToken ct = default)
    {
        var hits = 0;
        foreach (var (phone, _) in Links())
        {
            try
            {
                using var http = PeerClient.Client(phone, port, TimeSpan.FromMilliseconds(900));
                using var doc = System.Text.Json.JsonDocument.Parse(
                    await http.GetStringAsync("/api/hello", ct));
                var root = doc.RootElement;
                var id = root.TryGetProperty("id", out var vId) ? vId.GetString() ?? "" : "";
                // Replies without an id are skipped and not counted; otherwise name falls back to
                // the phone address, version to empty and proto to 1 when it is missing or not an
                // integer.
                if (id.Length == 0)
                    continue;
                disco.Ingest(new Nearby
                {
                    Id = id,
                    Name = root.TryGetProperty("name", out var vN) ? vN.GetString() ?? phone : phone,
                    Host = phone,
                    Port = port,
                    Ver = root.TryGetProperty("version", out var vV) ? vV.GetString() ?? "" : "",
                    Proto = root.TryGetProperty("proto", out var vP) && vP.TryGetInt32(out var pv) ? pv : 1,
                    Via = Via,
                });
                hits++;
            }
            catch
            {
            }
        }
        // The count covers only peers passed to Ingest, and a failed request or unparsable reply
        // on one link doesn't stop the sweep.
        return hits;
    }
}

// ── Wi-Fi Direct (no router)
// Windows needs a package identity to call Wi-Fi Direct APIs; the unpackaged WPF build does not.
public static class WifiDirectHost
{
    public const string Reason = "Windows Wi-Fi Direct needs a packaged identity; unpackaged WPF skips it.";

    /// <summary>
    /// Always false, so Gather never adds a direct candidate.
    /// </summary>
    public static bool Available => false;

    public static string? GroupOwnerIp => null;
}
