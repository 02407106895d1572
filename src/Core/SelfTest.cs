/*
 * Runs a scripted series of HTTP calls against two real ShareServer instances inside one process
 * and records each outcome as a PASS or FAIL line. RunAsync builds two isolated stores under a
 * fresh temp directory and starts both servers. It drives A with a plain HttpClient and B with
 * PeerClient helpers. Later steps reuse values from earlier ones: the pairing tokens feed the
 * uploads, outbox and download calls. An exception stops the remaining steps and is logged as a
 * failed check, and the temp tree is still deleted before the report is written.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;

namespace SelnoMex.Core;

/// <summary>
/// In-process end-to-end test for the two-way peer protocol:
/// start both servers on free ports, check the short ASCII URL, v1 pair and upload,
/// single-use code is rejected after pairing, v2 mutual pair, streamed upload PC→PC,
/// resumable upload with status, outbox download and path-traversal rejection.
/// Writes a report to the temp folder and returns 0 when every check passes.
/// </summary>
public static class SelfTest
{
    public static async Task<int> RunAsync()
    {
        var log = new StringBuilder();
        bool ok = true;
        // Records one result and folds it into ok with &=, so once any check fails the flag stays
        // false for the rest of the run; extra carries diagnostic text such as a status code or
        // response body.
        void check(string name, bool pass, string extra = "")
        {
            ok &= pass;
            log.AppendLine((pass ? "PASS " : "FAIL ") + name + " " + extra);
        }
        // The GUID in N format (32 hex digits, no dashes) gives each run its own folder, so
        // leftover folders from earlier runs are never reused.
        var root = Path.Combine(Path.GetTempPath(), "selnomex_selftest_" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        var dirA = Path.Combine(root, "a"); var recvA = Path.Combine(root, "recvA");
        var dirB = Path.Combine(root, "b"); var recvB = Path.Combine(root, "recvB");
        var storeA = new Store(dirA, recvA);
        // Each store gets its own free port so both servers can listen at the same time, and the
        // settings are saved before the servers are created.
        storeA.Settings.Port = Net.FreePort();
        storeA.Settings.PcName = "SelfTest-A"; storeA.Settings.PcId = "aaaaaaaaaaaa";
        storeA.SaveSettings();
        var storeB = new Store(dirB, recvB);
        storeB.Settings.Port = Net.FreePort();
        storeB.Settings.PcName = "SelfTest-B"; storeB.Settings.PcId = "bbbbbbbbbbbb";
        storeB.SaveSettings();

        // await using disposes both servers when the method exits, which is after the finally
        // block has already disposed the clients and deleted the temp tree.
        await using var serverA = new ShareServer(storeA);
        await using var serverB = new ShareServer(storeB);
        await serverA.StartAsync();
        await serverB.StartAsync();
        // A start failure is only logged and the run continues, so later calls to that server fail
        // on their own or end in the exception handler.
        check("server A start", serverA.Error == null, serverA.Error ?? $"port {storeA.Settings.Port}");
        check("server B start", serverB.Error == null, serverB.Error ?? $"port {storeB.Settings.Port}");

        var client = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{storeA.Settings.Port}"), Timeout = TimeSpan.FromSeconds(30) };
        var clientV2 = PeerClient.Client("127.0.0.1", storeB.Settings.Port, TimeSpan.FromSeconds(30));
        try
        {
            // SelfCheck returns null on success and a message otherwise, which becomes the extra
            // text.
            var selfCheck = Codes.SelfCheck();
            check("codes normalize/generate under ar-EG", selfCheck == null, selfCheck ?? "");
            // The cultures are switched to Egyptian Arabic only around the ShortUrl call and
            // restored in finally, so the rest of the test runs under the original culture even if
            // ShortUrl throws.
            var prevC = System.Globalization.CultureInfo.CurrentCulture;
            var prevUI = System.Globalization.CultureInfo.CurrentUICulture;
            try
            {
                var ar = System.Globalization.CultureInfo.GetCultureInfo("ar-EG");
                System.Globalization.CultureInfo.CurrentCulture = ar;
                System.Globalization.CultureInfo.CurrentUICulture = ar;
                // Any char above 127 means a non-ASCII character, such as a locale-formatted
                // digit, ended up in the URL.
                check("ShortUrl ASCII under ar-EG", !Net.ShortUrl("10.0.0.2", storeA.Settings.Port, serverA.Code).Any(ch => ch > 127), "");
            }
            finally { System.Globalization.CultureInfo.CurrentCulture = prevC; System.Globalization.CultureInfo.CurrentUICulture = prevUI; }

            string hello = await client.GetStringAsync("/api/hello");
            check("hello v1 fields", hello.Contains("selnomex") && hello.Contains("SelfTest-A"));
            var probe = await client.GetByteArrayAsync("/api/probe");
            // 256 * 1024 is 262,144 bytes.
            check("probe 256KiB", probe.Length == 256 * 1024, $"len={probe.Length}");

            var cand = new TransportCandidate { Kind = "lan", Host = "127.0.0.1", Port = storeA.Settings.Port, ExpectedMBps = 100 };
            await TransportSelector.ProbeAsync(cand);
            check("selector probe", cand.Ok, $"rtt={cand.RttMs:0}ms mbps={cand.MeasuredMBps:0.0}");
            // Both spacings are accepted because this checks the raw JSON text instead of parsing
            // it.
            check("hello v2 proto", hello.Contains("\"proto\":2") || hello.Contains("\"proto\": 2"));

            var phone = await client.GetAsync("/s/" + serverA.Code);
            check("short phone page", phone.IsSuccessStatusCode && (await phone.Content.ReadAsStringAsync()).Contains("SelnoMex"));

            // Wrong code is rejected.
            var wrong = await client.PostAsJsonAsync("/api/pair", new { code = "000000", deviceName = "x", deviceId = "selftest", platform = "test" });
            check("wrong code rejected", !wrong.IsSuccessStatusCode, ((int)wrong.StatusCode).ToString());
            var noUploadToken = await client.PostAsync("/api/upload", new ByteArrayContent(new byte[] { 1 }));
            // This must be exactly 401, not just any failure status.
            check("upload without token rejected", noUploadToken.StatusCode == HttpStatusCode.Unauthorized, ((int)noUploadToken.StatusCode).ToString());

            var code0 = serverA.Code;
            // Wraps the current code in a right-to-left mark, converts its digits to Arabic-Indic,
            // and appends a space plus a left-to-right mark, so pairing succeeds only if the
            // server strips these marks and maps the digits back.
            string codeArabic = "\u200F" + Codes.ToArabicIndic(code0) + " \u200E";
            var pairArabic = await client.PostAsJsonAsync("/api/pair", new { code = codeArabic, deviceName = "جهاز أرقام", deviceId = "arabic-digits", platform = "test" });
            var pairArabicBody = await pairArabic.Content.ReadAsStringAsync();
            check("pair with Arabic-Indic digits", pairArabic.IsSuccessStatusCode, pairArabicBody);
            // The device added by this pairing is removed so it does not stay in A's device list.
            var arabicDevice = storeA.Devices.FirstOrDefault(d => d.Id == "arabic-digits");
            if (arabicDevice != null) storeA.Remove(arabicDevice);

            // The code is read again because the Arabic-digit pairing above rotated the single-use
            // code.
            var code1 = serverA.Code;
            var pair = await client.PostAsJsonAsync("/api/pair", new { code = code1, deviceName = "جهاز تجربة", deviceId = "selftest", platform = "test" });
            var pairBody = await pair.Content.ReadAsStringAsync();
            var obj = JsonDocument.Parse(pairBody).RootElement;
            check("v1 pair", pair.IsSuccessStatusCode && obj.TryGetProperty("token", out _));
            // GetProperty throws if token is absent, and the outer catch then records a failed
            // exception check.
            var token = obj.GetProperty("token").GetString()!;

            // v1 upload with Arabic-script name and odd characters.
            var payload = Encoding.UTF8.GetBytes("SelnoMex self test " + DateTime.Now.ToString("O"));
            var upReq = new HttpRequestMessage(HttpMethod.Post, "/api/upload") { Content = new ByteArrayContent(payload) };
            upReq.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            // The name contains backslash parent segments, a colon and a question mark, and the
            // checks below require the saved file to still land directly inside the device folder.
            upReq.Headers.Add("X-File-Name", Uri.EscapeDataString("..\\..\\تجربة مسيو:شير?.txt"));
            var up = await client.SendAsync(upReq);
            var upBody = await up.Content.ReadAsStringAsync();
            check("v1 upload", up.IsSuccessStatusCode, upBody);

            var device = storeA.Devices.FirstOrDefault(d => d.Id == "selftest");
            string folder = device != null ? storeA.FolderOf(device) : "";
            string[] saved = Directory.Exists(folder) ? Directory.GetFiles(folder) : Array.Empty<string>();
            // Passes only when there is exactly one file and its parent directory equals the
            // device folder.
            check("file inside device folder", saved.Length == 1 && Path.GetDirectoryName(saved[0]) == folder, saved.FirstOrDefault() ?? "");
            check("content intact", saved.Length == 1 && File.ReadAllBytes(saved[0]).SequenceEqual(payload));

            // Single-use code: after pairing, the old code no longer works.
            var codeStale = await client.PostAsJsonAsync("/api/pair", new { code = code1, deviceName = "y", deviceId = "s2", platform = "t" });
            check("old code rotated after pairing", !codeStale.IsSuccessStatusCode);

            // --- v2 two-way pair: A pairs INTO B (mutual) ---
            var inTokenB = Store.NewToken();
            // A first registers B as a send target with the placeholder token pending, then
            // repeats the same call below with the real token from B's reply.
            storeA.UpsertSend(storeB.Settings.PcId, storeB.Settings.PcName, "windows", "127.0.0.1", storeB.Settings.Port, "pending", proto: 2);
            // A's freshly made token is sent to B together with A's id, host and port.
            var pairV2 = await PeerClient.Pair(clientV2, serverB.Code, "SelfTest-A", storeA.Settings.PcId, "windows", "127.0.0.1", storeA.Settings.Port, inTokenB);
            // If token is missing, outTokenEl stays default and GetString on it throws into the
            // catch.
            check("v2 pair A→B", pairV2.TryGetProperty("token", out var outTokenEl));
            var outTokenB = outTokenEl.GetString()!;
            storeA.UpsertSend(storeB.Settings.PcId, storeB.Settings.PcName, "windows", "127.0.0.1", storeB.Settings.Port, outTokenB, proto: 2);

            // Streaming upload PC→PC: 3 files.
            var src = Path.Combine(root, "src"); Directory.CreateDirectory(src);
            string f1 = Path.Combine(src, "one.bin");
            string f2 = Path.Combine(src, "two.txt");
            string f3 = Path.Combine(src, "three.dat");
            // one.bin cycles byte values 0 to 255, so an offset or ordering error changes its
            // content; three.dat is 50,000 zero bytes.
            File.WriteAllBytes(f1, Enumerable.Range(0, 200_000).Select(i => (byte)i).ToArray());
            File.WriteAllText(f2, "hello from A to B\n");
            File.WriteAllBytes(f3, new byte[50_000]);
            await PeerClient.UploadMany(clientV2, outTokenB, storeB.Settings.PcId, new[] { f1, f2, f3 });
            // ByToken looks up the record on B that owns the token A now holds, and its folder is
            // where the uploads are expected.
            var deviceB = storeB.ByToken(outTokenB);
            var savedB = deviceB != null ? Directory.GetFiles(storeB.FolderOf(deviceB)) : Array.Empty<string>();
            check("PC→PC three files", savedB.Length == 3, string.Join(",", savedB.Select(Path.GetFileName)));
            check("PC→PC one.bin intact", savedB.Any(p => Path.GetFileName(p) == "one.bin"
                                          && File.ReadAllBytes(p).SequenceEqual(File.ReadAllBytes(f1))));

            // Resume: 100 KB file, pre-seed .part with first 40 KB, then upload-status.
            string f4 = Path.Combine(src, "resume.bin");
            var big = Enumerable.Range(0, 100_000).Select(i => (byte)(i * 3)).ToArray();
            File.WriteAllBytes(f4, big);
            // The id is built from B's id, the name and the 100,000-byte length, and the same id
            // is sent in X-Transfer-Id to upload-status.
            string tid = PeerClient.TransferId(storeB.Settings.PcId, "resume.bin", big.Length);
            string partPath = storeB.PartPath(tid);
            Directory.CreateDirectory(Path.GetDirectoryName(partPath)!);
            // Seeds B's partial file with the first 40,000 of 100,000 bytes, so upload-status must
            // report size=40000 and the following upload only has to send the remaining
            // 60,000.
            File.WriteAllBytes(partPath, big.AsSpan(0, 40_000).ToArray());
            // WithHeaders adds the bearer token, escaped name, transfer id and size to this GET.
            var st = await clientV2.SendAsync(WithHeaders(new HttpRequestMessage(HttpMethod.Get, "/api/upload-status"),
                outTokenB, "resume.bin", tid, big.Length));
            var stBody = await st.Content.ReadAsStringAsync();
            var stObj = JsonDocument.Parse(stBody).RootElement;
            check("upload-status size 40000", stObj.GetProperty("size").GetInt64() == 40000, stObj.GetRawText());
            // The saved result must equal all 100,000 bytes, so the seeded 40,000 and the bytes
            // sent afterwards have to join at the right offset.
            await PeerClient.UploadFile(clientV2, outTokenB, storeB.Settings.PcId, f4, 0, 1);
            // The file is found by its resume prefix, not by an exact name.
            var resumed = Directory.GetFiles(storeB.FolderOf(deviceB!)).FirstOrDefault(p => Path.GetFileName(p).StartsWith("resume"));
            check("resume completed", resumed != null && File.ReadAllBytes(resumed).SequenceEqual(big), resumed ?? "");

            // Outbox: B materializes a file for A; A lists and downloads it.
            File.WriteAllText(Path.Combine(storeB.OutboxOf(deviceB!), "gift.txt"), "for the peer");
            var outbox = await clientV2.SendAsync(AuthGet("/api/outbox", outTokenB));
            var outboxBody = await outbox.Content.ReadAsStringAsync();
            check("outbox lists gift.txt", outbox.IsSuccessStatusCode && outboxBody.Contains("gift.txt"), outboxBody);
            var dl = await clientV2.SendAsync(AuthGet("/api/download?name=gift.txt", outTokenB));
            var dlBody = await dl.Content.ReadAsStringAsync();
            check("download outbox file", dl.IsSuccessStatusCode && dlBody == "for the peer");
            // Asks for a file one level above the outbox, and either 400 or 404 counts as
            // rejected.
            var trav = await clientV2.SendAsync(AuthGet("/api/download?name=../devices.json", outTokenB));
            check("download rejects path traversal", (int)trav.StatusCode == 400 || (int)trav.StatusCode == 404, ((int)trav.StatusCode).ToString());

            // Deletes the v1 upload and removes A's selftest device; errors are ignored because
            // finally deletes the whole root anyway.
            foreach (var p in saved)
                try { File.Delete(p); } catch { }
            if (Directory.Exists(folder) && !Directory.EnumerateFileSystemEntries(folder).Any()) Directory.Delete(folder);
            if (device != null) storeA.Remove(device);
        }
        catch (Exception ex) { check("exception", false, ex.ToString()); }
        finally
        {
            client.Dispose();
            clientV2.Dispose();
            try { Directory.Delete(root, recursive: true); } catch { }
        }
        log.AppendLine(ok ? "ALL PASS" : "SOME FAILED");
        // The report uses a fixed name in the temp folder, so each run overwrites the previous
        // one.
        File.WriteAllText(Path.Combine(Path.GetTempPath(), "selnomex_selftest.txt"), log.ToString());
        // The exit value is 0 only if every check passed and no exception occurred.
        return ok ? 0 : 1;
    }

    /// <summary>
    /// Builds a bearer-authenticated GET, used for the outbox and download calls to B.
    /// </summary>
    private static HttpRequestMessage AuthGet(string url, string token)
    {
        var m = new HttpRequestMessage(HttpMethod.Get, url);
        m.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        return m;
    }

    /// <summary>
    /// TryAddWithoutValidation adds the custom headers without format checks, and the size is
    /// passed through Codes.Long before it is sent.
    /// </summary>
    private static HttpRequestMessage WithHeaders(HttpRequestMessage m, string token, string name, string tid, long size)
    {
        m.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        m.Headers.TryAddWithoutValidation("X-File-Name", Uri.EscapeDataString(name));
        m.Headers.TryAddWithoutValidation("X-Transfer-Id", tid);
        m.Headers.TryAddWithoutValidation("X-File-Size", Codes.Long(size));
        return m;
    }
}
