/*
 * Connects a Google account for YouTube uploads and uploads recorded videos, with MediaSettings as
 * the only state shared between calls. ConnectAsync must run first: it stores the client
 * credentials' refresh token in the settings and saves them, and returns an error string or null
 * on success. UploadAsync then reads that token, trades it for a short-lived access token through
 * AccessTokenAsync, and sends the video in two requests: a metadata request that opens a session,
 * then one PUT of the whole file. ProgressContent streams that file and reports whole-percent
 * progress.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace WpfDash;

// YouTube uploading. The user supplies their own Google OAuth client
// — under "Testing" publishing status YouTube hard-caps refresh tokens at 7 days
// and locks the upload scope behind Google's restricted-scope security assessment;
// with their own client they go to Production and that cap disappears.
// Flow: browser consent → loopback redirect captures the code → refresh token
// stored in MediaSettings → every upload refreshes the access token → resumable
// upload straight from disk.
public static class YouTubeUploader
{
    /// <summary>
    /// Only upload permission is requested in the consent URL.
    /// </summary>
    private const string Scope = "https://www.googleapis.com/auth/youtube.upload";
    /// <summary>
    /// One shared client for every request; the 60-minute timeout has to cover the single PUT that
    /// carries an entire video file.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(60) };

    /// <summary>Runs the consent → redirect → code exchange. Saves the refresh token.</summary>
    public static async Task<string?> ConnectAsync(MediaSettings s)
    {
        // Errors come back as strings rather than exceptions; a null result means the token was
        // saved.
        if (string.IsNullOrWhiteSpace(s.YtClientId) || string.IsNullOrWhiteSpace(s.YtClientSecret))
            return "enter your Google OAuth Client ID and Secret first";

        // Port 0 lets the OS pick a free port, read back on the next lines; the token exchange
        // must send the exact same redirect string.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        string redirect = $"http://127.0.0.1:{port}/";
        string auth =
            string.Format(s.YtApiUrl, "accounts.google.com") + "/o/oauth2/v2/auth?" +
            $"client_id={Uri.EscapeDataString(s.YtClientId)}" +
            $"&redirect_uri={Uri.EscapeDataString(redirect)}" +
            "&response_type=code" +
            $"&scope={Uri.EscapeDataString(Scope)}" +
            "&access_type=offline&prompt=consent";
        // Opens the consent page in the default browser through the shell.
        Process.Start(new ProcessStartInfo(auth) { UseShellExecute = true });

        string? code = null;
        try
        {
            // Only the first connection is accepted; WaitAsync throws TimeoutException after 5
            // minutes, handled by the catch below.
            using var client = await listener.AcceptTcpClientAsync().WaitAsync(TimeSpan.FromMinutes(5));
            var stream = client.GetStream();
            var buf = new byte[16384];
            // A single read of up to 16384 bytes; the request line is expected to arrive in it.
            int n = await stream.ReadAsync(buf);
            string request = Encoding.ASCII.GetString(buf, 0, n).Split("\r\n")[0]; // GET /?code=...&scope=... HTTP/1.1
            // The query is the text between the first '?' and the last " HTTP", e.g. "GET
            // /?code=a%2Fb&scope=x HTTP/1.1" yields code "a/b".
            int q = request.IndexOf('?'), end = request.LastIndexOf(" HTTP", StringComparison.Ordinal);
            if (q >= 0 && end > q)
                foreach (var pair in request[(q + 1)..end].Split('&'))
                {
                    // Splitting at the first '=' keeps values containing '=' whole; pairs with no
                    // '=' are skipped, and a repeated code keeps the last one.
                    var kv = pair.Split('=', 2);
                    if (kv.Length == 2 && kv[0] == "code") code = Uri.UnescapeDataString(kv[1]);
                }
            // Always answer the browser so the tab doesn't look hung.
            const string bodyFmt =
                "<html><body style='font-family:sans-serif;background:#0b0e13;color:#d7e3ef'>" +
                "<h2>{0}</h2></body></html>";
            string page = string.Format(bodyFmt, code != null
                ? "RaceVisor is connected to YouTube — you can close this tab."
                : "Authorization failed — return to RaceVisor and retry.");
            var body = Encoding.UTF8.GetBytes(page);
            // Content-Length uses the UTF-8 byte count, not the character count, because the
            // message text contains a multi-byte dash.
            var head = Encoding.ASCII.GetBytes(
                $"HTTP/1.1 200 OK\r\nContent-Type: text/html; charset=utf-8\r\nContent-Length: {body.Length}\r\nConnection: close\r\n\r\n");
            await stream.WriteAsync(head);
            await stream.WriteAsync(body);
        }
        catch (TimeoutException) { return "authorization timed out (5 min)"; }
        finally { listener.Stop(); }
        // Any redirect without a code parameter ends here, such as one carrying an error instead.
        if (code == null) return "authorization was denied";

        var tokenResponse = await Http.PostAsync(string.Format(s.YtApiUrl, "oauth2.googleapis.com") + "/token", new FormUrlEncodedContent(
            new Dictionary<string, string>
            {
                ["code"] = code,
                ["client_id"] = s.YtClientId,
                ["client_secret"] = s.YtClientSecret,
                ["redirect_uri"] = redirect,
                ["grant_type"] = "authorization_code",
            }));
        string json = await tokenResponse.Content.ReadAsStringAsync();
        // The raw response body is passed back so the user sees Google's reason.
        if (!tokenResponse.IsSuccessStatusCode) return "token exchange failed: " + json;
        using var tokens = JsonDocument.Parse(json);
        // Without a refresh token nothing is stored, so any previously saved token stays in place.
        if (!tokens.RootElement.TryGetProperty("refresh_token", out var rt))
            return "Google returned no refresh token — remove the app at " +
                   "myaccount.google.com/permissions and retry";
        s.YtRefreshToken = rt.GetString() ?? "";
        s.Save();
        return null;
    }

    /// <summary>
    /// Returns null on an HTTP failure, which UploadAsync turns into an exception; a success body
    /// without access_token makes GetProperty throw.
    /// </summary>
    private static async Task<string?> AccessTokenAsync(MediaSettings s)
    {
        var r = await Http.PostAsync(string.Format(s.YtApiUrl, "oauth2.googleapis.com") + "/token", new FormUrlEncodedContent(
            new Dictionary<string, string>
            {
                ["client_id"] = s.YtClientId,
                ["client_secret"] = s.YtClientSecret,
                ["refresh_token"] = s.YtRefreshToken,
                ["grant_type"] = "refresh_token",
            }));
        if (!r.IsSuccessStatusCode) return null;
        using var doc = JsonDocument.Parse(await r.Content.ReadAsStringAsync());
        return doc.RootElement.GetProperty("access_token").GetString();
    }

    /// <summary>Resumable upload from disk. Returns the video URL, or throws with a reason.</summary>
    public static async Task<string> UploadAsync(MediaSettings s, string filePath, string title,
        string description, string[] tags, Action<int> progress)
    {
        // A fresh access token is fetched for every upload; none is cached.
        string? access = await AccessTokenAsync(s)
            ?? throw new Exception("access token refresh failed — reconnect YouTube in SET");

        // YouTube rejects titles with angle brackets ("invalid HTML") — strip them
        // and clamp to the 100-char limit, so unusual manual
        // titles can't fail at upload time.
        title = title.Replace('<', '(').Replace('>', ')');
        // A 120-character title is cut to its first 100 characters.
        if (title.Length > 100) title = title[..100];
        // Keep the tag list within budget; drop any that'd push past.
        var tagList = new List<string>();
        // Each tag costs its length plus one separator; tags of 200, 200 and 100 characters leave
        // budgets 249, then 48, and the third stops the loop. Because this is a break, every tag
        // after the first that does not fit is dropped too, even short ones.
        int budget = 450;
        foreach (var t in tags) {
            if (t.Length > budget) break;
            tagList.Add(t);
            budget -= t.Length + 1;
        }
        // Property names are serialized as written; videos are always uploaded as private.
        string metadata = JsonSerializer.Serialize(new
        {
            snippet = new { title, description, tags = tagList, categoryId = "20" }, // 20 = Gaming
            status = new { privacyStatus = "private", selfDeclaredMadeForKids = false },
        });
        // The byte length is sent in the init header and also drives the Content-Length and
        // progress math of the PUT.
        long length = new FileInfo(filePath).Length;
        using var init = new HttpRequestMessage(HttpMethod.Post,
            string.Format(s.YtApiUrl, "www.googleapis.com") + "/upload/youtube/v3/videos?uploadType=resumable&part=snippet,status");
        init.Headers.Authorization = new AuthenticationHeaderValue("Bearer", access);
        init.Content = new StringContent(metadata, Encoding.UTF8, "application/json");
        init.Headers.Add("X-Upload-Content-Type", "video/mp4");
        init.Headers.Add("X-Upload-Content-Length", length.ToString());
        // This request carries only the metadata; YouTube answers with the session URL in the
        // Location header.
        var initResp = await Http.SendAsync(init);
        if (!initResp.IsSuccessStatusCode)
            throw new Exception($"upload init failed (HTTP {(int)initResp.StatusCode}): {Trim(await initResp.Content.ReadAsStringAsync())}");
        var sessionUrl = initResp.Headers.Location
            ?? throw new Exception("YouTube returned no upload URL");

        await using var file = File.OpenRead(filePath);
        var content = new ProgressContent(file, length, progress);
        content.Headers.ContentType = new MediaTypeHeaderValue("video/mp4");
        // The whole file goes out in one PUT, so a failure partway through fails the upload; the
        // session is not resumed.
        using var put = new HttpRequestMessage(HttpMethod.Put, sessionUrl) { Content = content };
        put.Headers.Authorization = new AuthenticationHeaderValue("Bearer", access);
        var resp = await Http.SendAsync(put);
        string respJson = await resp.Content.ReadAsStringAsync();
        if (!resp.IsSuccessStatusCode)
            throw new Exception($"upload failed (HTTP {(int)resp.StatusCode}): {Trim(respJson)}");
        using var doc = JsonDocument.Parse(respJson);
        // The response's video id becomes a short watch link.
        return "https://youtu.be/" + doc.RootElement.GetProperty("id").GetString();
    }

    /// <summary>
    /// Caps error bodies at 300 characters so exception messages stay readable.
    /// </summary>
    private static string Trim(string s) => s.Length > 300 ? s[..300] : s;

    // StreamContent doesn't report progress; this reads the file ourselves.
    private sealed class ProgressContent : HttpContent
    {
        private readonly Stream _src;
        private readonly long _len;
        private readonly Action<int> _progress;
        public ProgressContent(Stream src, long len, Action<int> progress)
        {
            _src = src; _len = len; _progress = progress;
        }
        protected override async Task SerializeToStreamAsync(Stream target, TransportContext? ctx)
        {
            var buf = new byte[81920];
            long sent = 0;
            int lastPct = -1;
            int n;
            while ((n = await _src.ReadAsync(buf)) > 0)
            {
                await target.WriteAsync(buf.AsMemory(0, n));
                sent += n;
                // Math.Max avoids dividing by zero for an empty file; with _len 1000 and 250 bytes
                // sent this gives 25. The callback fires only when the whole percent changes.
                int pct = (int)(sent * 100 / Math.Max(1, _len));
                if (pct != lastPct) { lastPct = pct; _progress(pct); }
            }
        }
        /// <summary>
        /// Reporting a fixed length makes HttpClient send Content-Length rather than chunked
        /// transfer, so _len must match the bytes the stream yields.
        /// </summary>
        protected override bool TryComputeLength(out long length) { length = _len; return true; }
    }
}
