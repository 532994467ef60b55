// Stand-in for YouTube's sign-in and upload service (Google's OAuth consent page and token endpoint, and the YouTube
// Data API's resumable video upload), which tests can't reach: a loopback HTTP server for the calls YouTubeUploader
// makes. It knows one OAuth client: its consent page hands that client a one-time code at its redirect address, the code
// buys a new refresh token, refresh tokens buy access tokens. It holds YouTube's title and tag limits, and keeps each
// uploaded video (metadata and bytes).
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace YouTubeStandIn;

public sealed record Video(string Id, string Title, string[] Tags, string Privacy, byte[] Data);

public sealed class YouTubeServer : IDisposable
{
    private const string VideosPath = "/www.googleapis.com/upload/youtube/v3/videos";
    private readonly HttpListener _http = new();
    private readonly string _clientId, _clientSecret;
    private readonly ConcurrentDictionary<string, bool> _tokens = new(), _refreshTokens = new();
    private readonly ConcurrentDictionary<string, string> _codes = new();   // code → the redirect_uri it was sent to
    private readonly ConcurrentDictionary<string, (string Title, string[] Tags, string Privacy, long Length)> _sessions = new();

    public ConcurrentQueue<Video> Videos { get; } = new();
    public int Port { get; }
    /// <summary>The value for MediaSettings.YtApiUrl: {0} is Google's host name.</summary>
    public string ApiUrl => $"http://127.0.0.1:{Port}/{{0}}";

    public YouTubeServer(string clientId, string clientSecret, string refreshToken)
    {
        (_clientId, _clientSecret) = (clientId, clientSecret);
        _refreshTokens[refreshToken] = true;
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        _http.Prefixes.Add($"http://127.0.0.1:{Port}/");
        _http.Start();
        _ = Task.Run(LoopAsync);
    }

    private async Task LoopAsync()
    {
        while (_http.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await _http.GetContextAsync(); } catch { return; }
            _ = Task.Run(() => Handle(ctx));
        }
    }

    private void Handle(HttpListenerContext ctx)
    {
        var req = ctx.Request;
        using var ms = new MemoryStream();
        req.InputStream.CopyTo(ms);
        var (status, body) = (req.HttpMethod, req.Url!.AbsolutePath) switch
        {
            ("GET", "/accounts.google.com/o/oauth2/v2/auth") => Consent(req, ctx.Response),
            ("POST", "/oauth2.googleapis.com/token") => Token(Encoding.UTF8.GetString(ms.ToArray())),
            (_, VideosPath) when !Authorized(req) => (401, Error(401, "Invalid Credentials")),
            ("POST", VideosPath) => StartUpload(req, Encoding.UTF8.GetString(ms.ToArray()), ctx.Response),
            ("PUT", VideosPath) => FinishUpload(req.QueryString["upload_id"] ?? "", ms.ToArray()),
            _ => (404, Error(404, "Not Found")),
        };
        var bytes = Encoding.UTF8.GetBytes(body);
        ctx.Response.StatusCode = status;
        ctx.Response.ContentType = "application/json";
        ctx.Response.ContentLength64 = bytes.Length;
        ctx.Response.OutputStream.Write(bytes);
        ctx.Response.Close();
    }

    private static string Error(int code, string message) => JsonSerializer.Serialize(new { error = new { code, message } });

    // The user consents at once: the browser goes back to redirect_uri with a fresh code.
    private (int, string) Consent(HttpListenerRequest req, HttpListenerResponse resp)
    {
        string redirect = req.QueryString["redirect_uri"] ?? "";
        if (req.QueryString["client_id"] != _clientId || !Uri.TryCreate(redirect, UriKind.Absolute, out _))
            return (400, JsonSerializer.Serialize(new { error = "invalid_client" }));
        string code = "4/" + Guid.NewGuid().ToString("N");
        _codes[code] = redirect;
        resp.Headers["Location"] = redirect + "?code=" + Uri.EscapeDataString(code) + "&scope=" + Uri.EscapeDataString(req.QueryString["scope"] ?? "");
        return (302, "");
    }

    private (int, string) Token(string form)
    {
        var f = form.Split('&', StringSplitOptions.RemoveEmptyEntries).Select(p => p.Split('=', 2))
            .ToDictionary(kv => Uri.UnescapeDataString(kv[0]), kv => kv.Length > 1 ? Uri.UnescapeDataString(kv[1].Replace('+', ' ')) : "");
        string Get(string k) => f.TryGetValue(k, out var v) ? v : "";
        if (Get("client_id") != _clientId || Get("client_secret") != _clientSecret)
            return (401, JsonSerializer.Serialize(new { error = "invalid_client" }));
        string token = "ya29." + Guid.NewGuid().ToString("N");
        switch (Get("grant_type"))
        {
            case "authorization_code":
                // a code is good once, and only with the redirect address it was sent to
                if (!_codes.TryRemove(Get("code"), out var redirect) || redirect != Get("redirect_uri"))
                    return (400, JsonSerializer.Serialize(new { error = "invalid_grant", error_description = "Bad Request" }));
                // Every code exchange returns a new refresh token, whatever access_type the
                // consent request asked for; Google returns one only when offline access was
                // requested.
                string refresh = "1//" + Guid.NewGuid().ToString("N");
                _refreshTokens[refresh] = true;
                // Tokens are stored with no time limit, so they keep working after the 3599
                // seconds the reply states, whereas Google rejects them once that time is up.
                _tokens[token] = true;
                return (200, JsonSerializer.Serialize(new { access_token = token, refresh_token = refresh, expires_in = 3599, token_type = "Bearer" }));
            case "refresh_token":
                if (!_refreshTokens.ContainsKey(Get("refresh_token")))
                    return (400, JsonSerializer.Serialize(new { error = "invalid_grant", error_description = "Token has been expired or revoked." }));
                _tokens[token] = true;
                return (200, JsonSerializer.Serialize(new { access_token = token, expires_in = 3599, token_type = "Bearer" }));
            default:
                return (400, JsonSerializer.Serialize(new { error = "unsupported_grant_type" }));
        }
    }

    private bool Authorized(HttpListenerRequest req)
    {
        var auth = req.Headers["Authorization"] ?? "";
        return auth.StartsWith("Bearer ") && _tokens.ContainsKey(auth[7..]);
    }

    private (int, string) StartUpload(HttpListenerRequest req, string metadata, HttpListenerResponse resp)
    {
        if (req.QueryString["uploadType"] != "resumable") return (400, Error(400, "uploadType must be resumable"));
        string title; string[] tags; string privacy;
        try
        {
            using var doc = JsonDocument.Parse(metadata);
            var sn = doc.RootElement.GetProperty("snippet");
            title = sn.GetProperty("title").GetString() ?? "";
            tags = sn.TryGetProperty("tags", out var t) ? t.EnumerateArray().Select(x => x.GetString() ?? "").ToArray() : [];
            privacy = doc.RootElement.TryGetProperty("status", out var st) && st.TryGetProperty("privacyStatus", out var p)
                ? p.GetString() ?? "public" : "public";
        }
        catch (Exception ex) when (ex is JsonException or KeyNotFoundException or InvalidOperationException)
        {
            return (400, Error(400, "Invalid video metadata"));
        }
        // YouTube's limits: a title of 1..100 characters without angle brackets, tags at most 500 characters in all.
        if (title.Length is 0 or > 100 || title.IndexOfAny(['<', '>']) >= 0) return (400, Error(400, "invalidTitle"));
        if (tags.Sum(x => x.Length + 1) - 1 > 500) return (400, Error(400, "invalidTags"));
        if (!long.TryParse(req.Headers["X-Upload-Content-Length"], out long length)) return (400, Error(400, "X-Upload-Content-Length missing"));
        string id = Guid.NewGuid().ToString("N");
        _sessions[id] = (title, tags, privacy, length);
        resp.Headers["Location"] = $"http://127.0.0.1:{Port}{VideosPath}?uploadType=resumable&upload_id={id}";
        return (200, "");
    }

    private (int, string) FinishUpload(string uploadId, byte[] data)
    {
        if (!_sessions.TryGetValue(uploadId, out var s)) return (404, Error(404, "upload session not found"));
        // Each PUT is judged on its own body: a short one gets 308 with no Range header and its
        // bytes are dropped. YouTube keeps the received bytes and reports them in a Range header,
        // so the client sends only the rest.
        if (data.Length < s.Length) return (308, "");   // resume incomplete
        _sessions.TryRemove(uploadId, out _);
        string id = Convert.ToBase64String(Guid.NewGuid().ToByteArray())[..11].Replace('+', '-').Replace('/', '_');
        Videos.Enqueue(new Video(id, s.Title, s.Tags, s.Privacy, data));
        return (200, JsonSerializer.Serialize(new { kind = "youtube#video", id,
            snippet = new { title = s.Title, tags = s.Tags }, status = new { privacyStatus = s.Privacy } }));
    }

    public void Dispose() => _http.Close();
}
