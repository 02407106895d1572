using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using SelnoMex.Core;
using Xunit;

namespace SelnoMex.Tests;

public class CoreTests
{
    /// <summary>
    /// A fresh folder per call keeps tests that run in parallel from sharing files.
    /// </summary>
    private static string TempDir()
    {
        var d = Path.Combine(Path.GetTempPath(), "selnomex_test_" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(d);
        return d;
    }

    [Fact]
    public async Task SelfTestPasses()
    {
        var rc = await SelfTest.RunAsync();
        // On failure, the self-test's log becomes the assertion message.
        Assert.True(rc == 0, File.ReadAllText(Path.Combine(Path.GetTempPath(), "selnomex_selftest.txt")));
    }

    [Fact]
    public void CodesAcceptArabicDigitsAndMarksButNotEmpty()
    {
        // Arabic-Indic digits, spaces and direction marks all normalize to the same six digits.
        Assert.True(Codes.Equal("\u200F١٢٣ ٤٥٦\u200E", "123456"));
        Assert.True(Codes.Equal("۱۲۳-۴۵۶", "123456"));
        Assert.Equal("AB12", Codes.Normalize("a-b 1\u200E2"));
        Assert.False(Codes.Equal("123457", "123456"));
        // Input that normalizes to nothing never matches, not even an empty code.
        Assert.False(Codes.Equal(" \u200F- ", ""));
    }

    [Fact]
    public void SafeNameKeepsLastSegmentReplacesForbiddenAndNumbersDuplicates()
    {
        // Only the part after the last slash or backslash survives, and ':' and '?' become '_'.
        Assert.Equal("c_d_.txt", SafeName.File("..\\..\\a/b\\c:d?.txt"));
        // When nothing usable is left, the fallback name is returned.
        Assert.Equal("ملف", SafeName.File("../.. ."));
        Assert.Equal("a_b", SafeName.Folder(" a|b. "));
        var dir = TempDir();
        File.WriteAllText(Path.Combine(dir, "a.txt"), "");
        File.WriteAllText(Path.Combine(dir, "a (2).txt"), "");
        // Numbering continues past the taken "(2)" rather than reusing it.
        Assert.Equal(Path.Combine(dir, "a (3).txt"), SafeName.Unique(dir, "a.txt"));
        Assert.Equal(Path.Combine(dir, "b.txt"), SafeName.Unique(dir, "b.txt"));
    }

    [Fact]
    public void StoreRepairRotatesTokenRenameKeepsFolderAndIgnoresCorruptDevices()
    {
        var dir = TempDir();
        var store = new Store(dir, Path.Combine(dir, "root"));
        var first = store.Pair("phone", "هاتف", "web");
        var second = store.Pair("phone", "هاتف", "web");
        // Pairing the same id again replaces the token and still leaves a single device.
        Assert.Null(store.ByToken(first));
        var d = store.ByToken(second)!;
        Assert.Equal("phone", d.Id);
        Assert.Single(store.Devices);

        // A folder that already holds the new name is not taken over; the device keeps its files.
        File.WriteAllText(Path.Combine(store.FolderOf(d), "a.txt"), "");
        Directory.CreateDirectory(Path.Combine(dir, "root", "جديد"));
        store.Rename(d, "جديد", true);
        Assert.Equal("جديد", d.Name);
        Assert.True(File.Exists(Path.Combine(store.FolderOf(d), "a.txt")));

        // A corrupt device list loads as empty instead of throwing.
        File.WriteAllText(Path.Combine(dir, "devices.json"), "{ not json");
        Assert.Empty(new Store(dir, Path.Combine(dir, "root")).Devices);
    }

    private static async Task<(Store store, ShareServer server, HttpClient http)> StartServer()
    {
        var dir = TempDir();
        var store = new Store(dir, Path.Combine(dir, "root"));
        // Each server gets its own free port, so servers started by parallel tests do not clash.
        store.Settings.Port = Net.FreePort();
        var server = new ShareServer(store);
        await server.StartAsync();
        Assert.Null(server.Error);
        return (store, server, PeerClient.Client("127.0.0.1", store.Settings.Port, TimeSpan.FromSeconds(10)));
    }

    [Fact]
    public async Task FifthWrongCodeGives429AndNewCode()
    {
        var (_, server, http) = await StartServer();
        await using var _s = server;
        var code = server.Code;
        // Chosen to differ from the real code, whatever that code is.
        var wrong = code == "000000" ? "111111" : "000000";
        var statuses = new List<int>();
        for (var i = 0; i < 5; i++)
        {
            var r = await http.PostAsJsonAsync("/api/pair", new { code = wrong, deviceName = "x", deviceId = "x" });
            statuses.Add((int)r.StatusCode);
        }
        // The fifth wrong attempt is refused with 429, and the code is replaced.
        Assert.Equal(new[] { 401, 401, 401, 401, 429 }, statuses);
        Assert.NotEqual(code, server.Code);
        // Locked out: even the right code waits.
        var locked = await http.PostAsJsonAsync("/api/pair", new { code = server.Code, deviceName = "x", deviceId = "x" });
        Assert.Equal(429, (int)locked.StatusCode);
    }

    [Fact]
    public async Task UploadResumeAtWrongOffsetGives409AndShortFreshUploadFails()
    {
        var (store, server, http) = await StartServer();
        await using var _s = server;
        var reply = await PeerClient.Pair(http, server.Code, "peer", "peer-id", "windows", "127.0.0.1", 1, "t");
        var token = reply.GetProperty("token").GetString()!;
        Assert.Equal("peer", reply.GetProperty("deviceName").GetString());
        // The peer already holds 3 bytes under "tid1", so asking to continue at 7 is a mismatch.
        File.WriteAllBytes(store.PartPath("tid1"), new byte[3]);

        var req = new HttpRequestMessage(HttpMethod.Post, "/api/upload") { Content = new ByteArrayContent(new byte[5]) };
        req.Headers.Authorization = new("Bearer", token);
        req.Headers.Add("X-File-Name", "f.bin");
        req.Headers.Add("X-Transfer-Id", "tid1");
        req.Headers.Add("X-Offset", "7");
        var res = await http.SendAsync(req);
        Assert.Equal(HttpStatusCode.Conflict, res.StatusCode);
        Assert.Equal(3, JsonDocument.Parse(await res.Content.ReadAsStringAsync()).RootElement.GetProperty("size").GetInt64());

        // A fresh upload has no id to resume by, so a body short of its announced size fails and
        // leaves nothing behind.
        var shortReq = new HttpRequestMessage(HttpMethod.Post, "/api/upload") { Content = new ByteArrayContent(new byte[4]) };
        shortReq.Headers.Authorization = new("Bearer", token);
        shortReq.Headers.Add("X-File-Name", "g.bin");
        shortReq.Headers.Add("X-File-Size", "10");
        Assert.False((await http.SendAsync(shortReq)).IsSuccessStatusCode);
        Assert.Empty(Directory.GetFiles(store.FolderOf(store.ByToken(token)!)));
    }

    [Fact]
    public void GatherAddsHotspotCandidateForAPeerBehindIt()
    {
        // A peer at .23 on 192.168.49.x gets a hotspot candidate at .1 on the same port, while a
        // peer that is itself .1 gets none.
        var list = TransportSelector.Gather("192.168.49.23", 47801);
        var hotspot = Assert.Single(list, c => c.Kind == "hotspot");
        Assert.Equal("192.168.49.1", hotspot.Host);
        Assert.Equal(47801, hotspot.Port);
        Assert.DoesNotContain(TransportSelector.Gather("192.168.49.1", 47801), c => c.Kind == "hotspot");
    }

    [Fact]
    public async Task PickFallsBackToFirstWhenNoneAnswers()
    {
        // Both ports are free and nothing listens on them, so no candidate answers. The first one
        // wins despite the second's higher expected speed.
        var list = new List<TransportCandidate>
        {
            new() { Host = "127.0.0.1", Port = Net.FreePort(), ExpectedMBps = 5 },
            new() { Host = "127.0.0.1", Port = Net.FreePort(), ExpectedMBps = 50 },
        };
        Assert.Same(list[0], await TransportSelector.PickAsync(list));
        Assert.All(list, c => Assert.False(c.Ok));
    }
}
