/*
 * Runs an embedded Kestrel web server. A phone pairs with a short rotating code, uploads files
 * into its per-device folder and downloads files placed in that device's outbox. Pairing exchanges
 * the code for a bearer token, and every later API call passes through Auth, which looks that
 * token up in Store and refreshes the device's LastSeen. An upload goes either straight to a
 * hidden temp file in the device folder or, when it carries a transfer id or an offset, to a
 * resumable part file that keeps growing across requests until it reaches the expected size.
 * StartAsync must run before anything is served, and DisposeAsync stops the server.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace SelnoMex.Core;

/// <summary>خادم المشاركة: يستقبل الملفات من الهاتف ويقدّم له ملفات الصادر.</summary>
public sealed class ShareServer : IAsyncDisposable
{
    private readonly Store _store;
    private WebApplication? _app;

    /// <summary>
    /// The code stays valid for ten minutes. It is replaced when it has expired (checked only at
    /// pair time), after a successful pairing, and after five wrong guesses from one address.
    /// </summary>
    public string Code { get; private set; } = NewCode();
    public DateTime CodeExpires { get; private set; } = DateTime.Now.AddMinutes(10);
    public string? Error { get; private set; }

    public event Action<Received>? FileReceived;
    public event Action<Device>? DevicePaired;
    public event Action? Touched;
    public event Action? CodeChanged;

    /// <summary>
    /// Keyed by remote IP text, this holds the count of wrong codes and the lockout end. Until
    /// stays DateTime.MinValue until the fifth failure.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, (int Fails, DateTime Until)> _guard = new();

    public ShareServer(Store store) => _store = store;

    private static string NewCode() => Codes.Generate();

    public void RotateCode()
    {
        Code = NewCode();
        CodeExpires = DateTime.Now.AddMinutes(10);
        CodeChanged?.Invoke();
    }

    public async Task StartAsync()
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(o =>
        {
            o.ListenAnyIP(_store.Settings.Port);
            // Removing the body size cap and the minimum data rate keeps Kestrel from cutting off
            // very large or slow uploads.
            o.Limits.MaxRequestBodySize = null;
            o.Limits.MinRequestBodyDataRate = null;
            o.AddServerHeader = false;
        });
        var app = builder.Build();

        app.Use(async (ctx, next) =>
        {
            ctx.Response.Headers["X-Content-Type-Options"] = "nosniff";
            ctx.Response.Headers["Referrer-Policy"] = "no-referrer";
            await next();
        });

        // All page routes serve the same embedded HTML, which is read from the assembly again on
        // every request.
        app.MapGet("/", () => Results.Content(Resource("web.index.html"), "text/html; charset=utf-8"));
        app.MapGet("/p", () => Results.Content(Resource("web.index.html"), "text/html; charset=utf-8"));
        app.MapGet("/s/{code}", () => Results.Content(Resource("web.index.html"), "text/html; charset=utf-8"));
        app.MapGet("/logo.png", () => Results.Bytes(ResourceBytes("web.logo.png"), "image/png"));
        app.MapGet("/manifest.webmanifest", () => Results.Content(Resource("web.manifest.webmanifest"), "application/manifest+json"));

        // This needs no pairing. It identifies the PC, its id, protocol 2, its port and the
        // supported modes, and it counts as activity through Touched.
        app.MapGet("/api/hello", () =>
        {
            Touched?.Invoke();
            return Results.Json(new { service = "selnomex", name = _store.Settings.PcName, id = _store.Settings.PcId, version = AppInfo.Version, proto = 2, port = _store.Settings.Port, modes = new[] { "recv", "send" } });
        });

        // Streams a fixed 262144-byte buffer of zeros with a matching Content-Length, and it needs
        // no pairing.
        app.MapGet("/api/probe", async ctx =>
        {
            Touched?.Invoke();
            ctx.Response.ContentType = "application/octet-stream";
            ctx.Response.ContentLength = 256 * 1024;
            await ctx.Response.Body.WriteAsync(new byte[256 * 1024], ctx.RequestAborted);
        });

        app.MapPost("/api/pair", async (HttpContext ctx) =>
        {
            var ip = ctx.Connection.RemoteIpAddress?.ToString() ?? "?";
            // A locked-out IP is refused before its body is read. Once Until has passed, the
            // stored count stays, so the next wrong guess brings it to six and locks the IP again
            // at once.
            if (_guard.TryGetValue(ip, out var g) && g.Until > DateTime.Now)
                return Results.Json(new { error = "too_many" }, statusCode: 429);

            PairReq? req;
            try { req = await JsonSerializer.DeserializeAsync<PairReq>(ctx.Request.Body, new JsonSerializerOptions { PropertyNameCaseInsensitive = true }); }
            catch { return Results.BadRequest(new { error = "bad_json" }); }
            if (req == null || string.IsNullOrWhiteSpace(req.DeviceId) || req.DeviceId.Length > 64)
                return Results.BadRequest(new { error = "bad_request" });

            // An expired code is replaced before the comparison, so a guess of the old code fails
            // as wrong_code.
            if (DateTime.Now > CodeExpires) RotateCode();
            if (!Codes.Equal(req.Code, Code))
            {
                // When the IP is not in the guard table, g is default and counts from zero; the
                // fifth failure locks that IP for two minutes, rotates the code and already
                // answers 429, so the page tells the user to wait.
                var fails = g.Fails + 1;
                _guard[ip] = (fails, fails >= 5 ? DateTime.Now.AddMinutes(2) : DateTime.MinValue);
                if (fails >= 5) { RotateCode(); return Results.Json(new { error = "too_many" }, statusCode: 429); }
                return Results.Json(new { error = "wrong_code" }, statusCode: 401);
            }
            // A correct code clears the failure record for that IP.
            _guard.TryRemove(ip, out _);

            var host = ctx.Connection.RemoteIpAddress?.MapToIPv4().ToString();
            var sendHost = !string.IsNullOrEmpty(host) && host != "127.0.0.1" ? host : req.RecvHost?.Trim();
            // Pair returns the plain token but stores only its hash, so looking the token up again
            // at once yields the device just created or updated.
            var token = _store.Pair(req.DeviceId, req.DeviceName ?? "جهاز", req.Platform ?? "", sendHost, req.RecvPort, req.ReverseToken, req.Proto);
            var device = _store.ByToken(token)!;
            // The code works once, so a second phone needs the new code.
            RotateCode();
            Touched?.Invoke();
            DevicePaired?.Invoke(device);
            return Results.Json(new { token, name = _store.Settings.PcName, id = _store.Settings.PcId, folder = device.Folder, deviceName = device.Name, proto = 2, port = _store.Settings.Port });
        });

        app.MapGet("/api/me", (HttpContext ctx) =>
        {
            var d = Auth(ctx);
            return d != null ? Results.Json(new { name = d.Name, folder = d.Folder, pc = _store.Settings.PcName, files = d.Files }) : Results.Json(new { error = "unpaired" }, statusCode: 401);
        });

        app.MapGet("/api/upload-status", (HttpContext ctx) =>
        {
            var d = Auth(ctx);
            if (d == null) return Results.Json(new { error = "unpaired" }, statusCode: 401);
            var tid = ctx.Request.Headers["X-Transfer-Id"].ToString();
            // Without a transfer id there is no part file to report, so the size is zero.
            // Otherwise size is the byte count already on disk, which is the offset a resumed
            // upload must send.
            if (string.IsNullOrWhiteSpace(tid)) return Results.Json(new { size = 0L, next = "" });
            var part = _store.PartPath(tid);
            var size = File.Exists(part) ? new FileInfo(part).Length : 0L;
            return Results.Json(new { size, next = SafeName.File(Unescape(ctx.Request.Headers["X-File-Name"].ToString())) });
        });

        app.MapPost("/api/upload", async (HttpContext ctx) =>
        {
            var d = Auth(ctx);
            if (d == null) return Results.Json(new { error = "unpaired" }, statusCode: 401);

            var name = SafeName.File(Unescape(ctx.Request.Headers["X-File-Name"].ToString()));
            var tid = ctx.Request.Headers["X-Transfer-Id"].ToString();
            long offset = 0;
            var offHeader = ctx.Request.Headers["X-Offset"].ToString();
            // A missing X-Offset means 0, a non-numeric one is rejected with 400, and a negative
            // one is clamped to 0.
            if (!string.IsNullOrEmpty(offHeader) && !long.TryParse(offHeader, System.Globalization.CultureInfo.InvariantCulture, out offset))
                return Results.Json(new { error = "bad_offset" }, statusCode: 400);
            if (offset < 0) offset = 0;

            long? expected = null;
            // The expected total is X-File-Size when positive, otherwise offset plus
            // Content-Length. For example, offset 4 MB with a 6 MB body gives 10 MB. With neither,
            // expected stays null and any length completes.
            if (long.TryParse(ctx.Request.Headers["X-File-Size"].ToString(), System.Globalization.CultureInfo.InvariantCulture, out var xs) && xs > 0) expected = xs;
            if (expected == null && ctx.Request.ContentLength != null) expected = offset + ctx.Request.ContentLength.Value;

            // Only an offset of 0 with no transfer id is a fresh upload. Everything else uses a
            // part file in Store.PartsDir named after the id.
            var resume = offset > 0 || !string.IsNullOrWhiteSpace(tid);
            string part;
            if (resume)
            {
                // With an offset but no id, a new id is made whose part does not exist yet. For
                // example, offset 1000 then meets size 0 and gets a 409.
                if (string.IsNullOrWhiteSpace(tid)) tid = Guid.NewGuid().ToString("N");
                part = _store.PartPath(tid);
                var size = File.Exists(part) ? new FileInfo(part).Length : 0L;
                // The client's offset must equal the bytes on disk. The 409 carries the real size
                // so the client can continue from there.
                if (offset != size)
                    return Results.Json(new { error = "offset", size }, statusCode: 409);
            }
            else
            {
                var folder = _store.FolderOf(d);
                // A fresh upload goes to a dot-prefixed, GUID-named temp file beside the final
                // location, so the later move stays inside one folder.
                part = Path.Combine(folder, "." + Guid.NewGuid().ToString("N") + ".part");
            }

            long written = offset;
            try
            {
                // Append keeps the bytes already stored while Create truncates. The stream uses a
                // 256 KB buffer with asynchronous I/O.
                await using (var fs = new FileStream(part, offset > 0 ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.None, 262144, true))
                {
                    if (offset > 0) fs.Seek(offset, SeekOrigin.Begin);
                    await ctx.Request.Body.CopyToAsync(fs, 262144, ctx.RequestAborted);
                    // written is the whole part length, including bytes from earlier requests, not
                    // just this request's body.
                    written = fs.Length;
                }

                // If fewer bytes arrived than Content-Length announced, the catch below answers
                // 500. A resumable part keeps what did arrive.
                if (ctx.Request.ContentLength is long cl && offset + cl != written)
                    throw new IOException("incomplete");
                // Stopping short of the announced total is not an error for a resumable part: it
                // stays put and the client resumes from the returned size, e.g. 4 MB of a 10 MB
                // file. A fresh upload has no id to resume by, so it fails and loses its temp file.
                if (expected is long e && written < e)
                    return resume ? Results.Json(new { ok = true, size = written, partial = true }) : throw new IOException("incomplete");

                var folder = _store.FolderOf(d);
                // The final name comes from SafeName.Unique for the device folder. The part file
                // is then moved there with overwrite allowed.
                var finalPath = SafeName.Unique(folder, name);
                Directory.CreateDirectory(folder);
                File.Move(part, finalPath, true);
                // Parallel uploads from one device share its Device object, so the counts are
                // updated under its lock.
                lock (d) { d.Files++; d.Bytes += written; d.LastSeen = DateTime.Now; }
                // Save writes the updated counters to devices.json and raises Store.Changed.
                _store.Save();
                Touched?.Invoke();
                FileReceived?.Invoke(new Received(DateTime.Now, d.Name, Path.GetFileName(finalPath), finalPath, written));
                return Results.Json(new { ok = true, name = Path.GetFileName(finalPath), size = written });
            }
            catch (Exception)
            {
                // A failed fresh upload leaves nothing behind; a resumable part keeps its bytes.
                if (!resume) { try { if (File.Exists(part)) File.Delete(part); } catch { } }
                return Results.Json(new { error = "upload_failed" }, statusCode: 500);
            }
        });

        // Lists only the top-level files of the device's outbox and skips dot-prefixed names.
        // Dates are last-write times in Unix milliseconds.
        app.MapGet("/api/outbox", (HttpContext ctx) =>
        {
            var d = Auth(ctx);
            if (d == null) return Results.Json(new { error = "unpaired" }, statusCode: 401);
            var outbox = _store.OutboxOf(d);
            var files = Directory.Exists(outbox) ? Directory.GetFiles(outbox) : Array.Empty<string>();
            var items = files.Select(p => new FileInfo(p)).Where(f => !f.Name.StartsWith('.'))
                .Select(f => new { name = f.Name, size = f.Length, date = new DateTimeOffset(f.LastWriteTimeUtc).ToUnixTimeMilliseconds() }).ToList();
            return Results.Json(new { items });
        });

        app.MapGet("/api/download", async ctx =>
        {
            var d = Auth(ctx);
            if (d == null) { ctx.Response.StatusCode = 401; await ctx.Response.WriteAsJsonAsync(new { error = "unpaired" }); return; }
            // The name is sanitized and its full path must still lie inside the outbox. The
            // separator in the prefix test keeps a sibling folder such as OutboxX from passing.
            // Anything outside, or a missing file, gets 404.
            var name = SafeName.File(Unescape(ctx.Request.Query["name"].ToString()));
            var path = Path.Combine(_store.OutboxOf(d), name);
            var full = Path.GetFullPath(path);
            if (!full.StartsWith(Path.GetFullPath(_store.OutboxOf(d)) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) || !File.Exists(full))
            { ctx.Response.StatusCode = 404; await ctx.Response.WriteAsJsonAsync(new { error = "not_found" }); return; }
            ctx.Response.ContentType = "application/octet-stream";
            // filename* with percent-encoded UTF-8 keeps non-ASCII names intact in the download.
            ctx.Response.Headers.ContentDisposition = "attachment; filename*=UTF-8''" + Uri.EscapeDataString(name);
            await ctx.Response.SendFileAsync(full);
        });

        // _app is set before starting so that DisposeAsync can still release the app if StartAsync
        // fails. A startup exception, such as an occupied port, is kept in Error rather than
        // thrown.
        _app = app;
        try { await app.StartAsync(); }
        catch (Exception e) { Error = e.Message; }
    }

    /// <summary>
    /// Accepts only an "Authorization: Bearer &lt;token&gt;" header, with the scheme matched
    /// case-insensitively. Anything else yields null, which callers answer as unpaired. LastSeen is
    /// updated in memory but not saved.
    /// </summary>
    private Device? Auth(HttpContext ctx)
    {
        var raw = ctx.Request.Headers.Authorization.ToString();
        const string bearer = "Bearer ";
        string? token = raw.StartsWith(bearer, StringComparison.OrdinalIgnoreCase) ? raw[bearer.Length..].Trim() : null;
        var d = _store.ByToken(token);
        if (d != null) d.LastSeen = DateTime.Now;
        return d;
    }

    /// <summary>
    /// Percent-decodes header and query values. If decoding throws, the raw text is used, and null
    /// becomes an empty string.
    /// </summary>
    private static string Unescape(string? raw)
    {
        try { return Uri.UnescapeDataString(raw ?? ""); }
        catch { return raw ?? ""; }
    }

    /// <summary>
    /// Copies the named manifest resource of this assembly into a new byte array on each call.
    /// </summary>
    private static byte[] ResourceBytes(string name)
    {
        using var s = typeof(ShareServer).Assembly.GetManifestResourceStream(name)!;
        using var ms = new MemoryStream();
        s.CopyTo(ms);
        return ms.ToArray();
    }

    private static string Resource(string name) => Encoding.UTF8.GetString(ResourceBytes(name));

    public async ValueTask DisposeAsync()
    {
        if (_app != null) await _app.DisposeAsync();
    }

    /// <summary>
    /// The /api/pair body, with properties matched case-insensitively. Proto and RecvPort are 0
    /// when absent, which Store.Pair treats as not supplied.
    /// </summary>
    private sealed class PairReq
    {
        public string? Code { get; set; }
        public string? DeviceName { get; set; }
        public string? DeviceId { get; set; }
        public string? Platform { get; set; }
        public int Proto { get; set; }
        public string? RecvHost { get; set; }
        public int RecvPort { get; set; }
        public string? ReverseToken { get; set; }
    }
}
