using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace SelnoMex.Core;

/// <summary>عميل النظير: الجهة المرسِلة لما يقدّمه ShareServer.</summary>
public static class PeerClient
{
    /// <summary>(file name, index in its batch, batch size) as each file starts.</summary>
    public static event Action<string, int, int>? Progress;

    /// <summary>
    /// Invariant culture keeps the port in ASCII digits whatever the current culture. Each call
    /// makes a new client, which the caller disposes.
    /// </summary>
    public static HttpClient Client(string host, int port, TimeSpan timeout) =>
        new() { BaseAddress = new Uri(string.Create(CultureInfo.InvariantCulture, $"http://{host}:{port}")), Timeout = timeout };

    /// <summary>The peer's reply as it came, so the caller reads "token" or "error".</summary>
    public static async Task<JsonElement> Pair(HttpClient http, string code, string name, string id, string platform,
        string recvHost, int recvPort, string reverseToken)
    {
        using var res = await http.PostAsJsonAsync("/api/pair", new
        {
            code, deviceName = name, deviceId = id, platform, proto = 2, recvHost, recvPort, reverseToken,
        });
        // The body is parsed whatever the status, so a refusal still reaches the caller through
        // its "error" field. A body that is not JSON throws.
        using var doc = JsonDocument.Parse(await res.Content.ReadAsStringAsync());
        // Cloned because the document is disposed on return.
        return doc.RootElement.Clone();
    }

    // The same file to the same peer always maps to the same part on the peer, so a retry resumes.
    public static string TransferId(string peerId, string fileName, long size) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes($"{peerId}\n{fileName}\n{Codes.Long(size)}")))[..32].ToLowerInvariant();

    public static async Task UploadFile(HttpClient http, string token, string peerId, string path, int index, int count)
    {
        var name = Path.GetFileName(path);
        var size = new FileInfo(path).Length;
        var tid = TransferId(peerId, name, size);
        // The index counts from 0, as UploadMany passes it.
        Progress?.Invoke(name, index, count);

        using var st = await http.SendAsync(Headers(new HttpRequestMessage(HttpMethod.Get, "/api/upload-status"), token, name, tid, size));
        st.EnsureSuccessStatusCode();
        // A reply without "size" counts as 0, so a file the peer has not seen is sent from its
        // start.
        var offset = await SizeOf(st);
        for (var attempt = 0; ; attempt++)
        {
            // Reopened on every attempt, since the previous stream went with its request and is
            // disposed when the loop goes round.
            await using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 262144, true);
            fs.Seek(offset, SeekOrigin.Begin);
            var req = Headers(new HttpRequestMessage(HttpMethod.Post, "/api/upload") { Content = new StreamContent(fs, 262144) }, token, name, tid, size);
            // Only the rest is sent: a size of 10 with 3 already held announces 7 bytes.
            req.Content!.Headers.ContentLength = size - offset;
            req.Headers.TryAddWithoutValidation("X-Offset", Codes.Long(offset));
            using var res = await http.SendAsync(req);
            // 409: the peer holds another amount than asked; it says how much, and one retry
            // continues from there.
            if (res.StatusCode == HttpStatusCode.Conflict && attempt == 0) { offset = await SizeOf(res); continue; }
            // A second 409 lands here and throws with the peer's text.
            if (!res.IsSuccessStatusCode)
                throw new HttpRequestException($"{name}: {(int)res.StatusCode} {await res.Content.ReadAsStringAsync()}");
            return;
        }
    }

    /// <summary>
    /// Files go one after another, and the first failure stops the rest of the batch.
    /// </summary>
    public static async Task UploadMany(HttpClient http, string token, string peerId, IReadOnlyList<string> files)
    {
        for (var i = 0; i < files.Count; i++)
            await UploadFile(http, token, peerId, files[i], i, files.Count);
    }

    private static HttpRequestMessage Headers(HttpRequestMessage m, string token, string name, string tid, long size)
    {
        m.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        // Escaped because header values must stay ASCII, so a non-Latin name travels
        // percent-encoded as UTF-8.
        m.Headers.TryAddWithoutValidation("X-File-Name", Uri.EscapeDataString(name));
        m.Headers.TryAddWithoutValidation("X-Transfer-Id", tid);
        m.Headers.TryAddWithoutValidation("X-File-Size", Codes.Long(size));
        return m;
    }

    private static async Task<long> SizeOf(HttpResponseMessage res)
    {
        using var doc = JsonDocument.Parse(await res.Content.ReadAsStringAsync());
        return doc.RootElement.TryGetProperty("size", out var s) ? s.GetInt64() : 0;
    }
}
