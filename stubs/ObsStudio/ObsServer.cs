// Stand-in for OBS Studio (a host program not on these machines): its built-in obs-websocket v5 server (RPC 1)
// on 127.0.0.1, speaking the part of the protocol that the dash's ObsWebSocketClient, OBS panel and WebcamObsRelease
// use. Hello carries the auth challenge and salt, a wrong Identify is closed with 4009 (AuthenticationFailed), and
// requests are answered from a small state of its own (scenes and their items, inputs with volume, mute and settings,
// profile, scene collection, studio mode, record and stream outputs); every change goes out as an event to the
// sessions subscribed to its category.
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace ObsStudio;

public sealed class ObsServer : IDisposable
{
    private sealed class Input { public string Kind = ""; public bool Audio; public double Mul = 1; public bool Muted; public JsonObject Settings = new(); }
    private sealed class Item { public int Id; public string Source = ""; public bool On = true; }
    private sealed class Session { public WebSocket Ws = null!; public int Subs; public readonly SemaphoreSlim Gate = new(1, 1); }
    private sealed class Fail(int code, string comment) : Exception(comment) { public int Code = code; }

    // EventSubscription bits of the protocol.
    private const int General = 1, Config = 2, Scenes = 4, Inputs = 8, Outputs = 64, SceneItems = 128;

    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    private readonly CancellationTokenSource _cts = new();
    private readonly string _password;
    private readonly object _lock = new();
    private readonly List<Session> _sessions = new();
    private readonly List<string> _scenes = new() { "Scene", "Race", "Replay" };
    private readonly Dictionary<string, List<Item>> _items = new();
    private readonly Dictionary<string, Input> _inputs = new()
    {
        ["Desktop Audio"] = new() { Kind = "wasapi_output_capture", Audio = true },
        ["Mic/Aux"] = new() { Kind = "wasapi_input_capture", Audio = true },
        ["Webcam"] = new() { Kind = "dshow_input", Settings = new() { ["video_device_id"] = "HD Webcam:\\\\?\\usb#vid_046d&pid_0825", ["active"] = true } },
        ["Game Capture"] = new() { Kind = "game_capture" },
    };
    private readonly string[] _profiles = { "Untitled", "Racing" }, _collections = { "Untitled", "Racing" };
    private string _program = "Scene", _profile = "Untitled", _collection = "Untitled", _recPath = "", _serviceType = "rtmp_common";
    private JsonObject _service = new();
    private bool _studio, _rec, _stream;

    public int Port { get; }

    public ObsServer(string password = "")
    {
        _password = password;
        foreach (var s in _scenes)
            _items[s] = new() { new() { Id = 1, Source = "Game Capture" }, new() { Id = 2, Source = "Webcam", On = s != "Replay" }, new() { Id = 3, Source = "Mic/Aux" } };
        _listener.Start();
        Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
        _ = AcceptLoop();
    }

    private async Task AcceptLoop()
    {
        try { while (true) { var c = await _listener.AcceptTcpClientAsync(_cts.Token); _ = Task.Run(() => Serve(c)); } }
        catch { }
    }

    private async Task Serve(TcpClient client)
    {
        using var _ = client;
        var stream = client.GetStream();
        var head = new StringBuilder();
        while (!head.ToString().EndsWith("\r\n\r\n")) { int b = stream.ReadByte(); if (b < 0) return; head.Append((char)b); }
        // The handshake reads only the key and ignores Sec-WebSocket-Protocol, so every session
        // speaks JSON, unlike obs-websocket, which also offers a MessagePack subprotocol.
        var key = Regex.Match(head.ToString(), @"Sec-WebSocket-Key:\s*(\S+)", RegexOptions.IgnoreCase).Groups[1].Value;
        var accept = Convert.ToBase64String(SHA1.HashData(Encoding.ASCII.GetBytes(key + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
        await stream.WriteAsync(Encoding.ASCII.GetBytes(
            $"HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: {accept}\r\n\r\n"));
        var se = new Session { Ws = WebSocket.CreateFromStream(stream, new WebSocketCreationOptions { IsServer = true }) };
        try
        {
            string challenge = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)), salt = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
            var hello = new JsonObject { ["obsWebSocketVersion"] = "5.5.0", ["rpcVersion"] = 1 };
            if (_password != "") hello["authentication"] = new JsonObject { ["challenge"] = challenge, ["salt"] = salt };
            await Send(se, Msg(0, hello));

            var id = await Receive(se.Ws);
            if (id == null) return;
            var d = id["d"] as JsonObject;
            // The rpcVersion field of Identify is never checked here, while obs-websocket closes a
            // session that asks for an RPC version it does not support.
            if ((int?)id["op"] != 1 || d == null) { await Close(se, 4007, "The client did not identify."); return; }
            if (_password != "" && (string?)d["authentication"] != Sha(Sha(_password + salt) + challenge))
            { await Close(se, 4009, "Authentication failed."); return; }
            se.Subs = (int?)d["eventSubscriptions"] ?? 2047;   // EventSubscription::All
            await Send(se, Msg(2, new JsonObject { ["negotiatedRpcVersion"] = 1 }));
            lock (_lock) _sessions.Add(se);

            while (await Receive(se.Ws) is { } m)
            {
                // Reidentify (op 3) and RequestBatch (op 8) messages are dropped without a reply
                // here, unlike obs-websocket, which handles both.
                if ((int?)m["op"] != 6 || m["d"] is not JsonObject q) continue;
                var type = (string?)q["requestType"] ?? "";
                var events = new List<JsonObject>();
                var res = new JsonObject { ["requestType"] = type, ["requestId"] = (string?)q["requestId"] };
                try
                {
                    JsonObject? data;
                    lock (_lock) data = Handle(type, q["requestData"] as JsonObject ?? new JsonObject(), events);
                    res["requestStatus"] = new JsonObject { ["result"] = true, ["code"] = 100 };
                    if (data != null) res["responseData"] = data;
                }
                catch (Exception ex)
                {
                    events.Clear();
                    res["requestStatus"] = new JsonObject { ["result"] = false, ["code"] = ex is Fail f ? f.Code : 400, ["comment"] = ex.Message };
                }
                await Send(se, Msg(7, res));
                Session[] all;
                lock (_lock) all = _sessions.ToArray();
                foreach (var ev in events)
                {
                    var bytes = Encoding.UTF8.GetBytes(Msg(5, ev).ToJsonString());
                    foreach (var other in all)
                        if ((other.Subs & (int)ev["eventIntent"]!) != 0) try { await SendBytes(other, bytes); } catch { }
                }
            }
        }
        catch { }
        finally { lock (_lock) _sessions.Remove(se); se.Ws.Dispose(); }
    }

    private JsonObject? Handle(string type, JsonObject q, List<JsonObject> ev)
    {
        string Str(string k) => (string?)q[k] ?? throw new Fail(300, $"Your request is missing the `{k}` field.");
        bool Bool(string k) => (bool?)q[k] ?? throw new Fail(300, $"Your request is missing the `{k}` field.");
        Input In() => _inputs.TryGetValue(Str("inputName"), out var i) ? i : throw new Fail(600, "No source was found by that name.");
        Input Audio() { var i = In(); return i.Audio ? i : throw new Fail(604, "The specified input does not support audio."); }
        string Scene() { var s = Str("sceneName"); return _scenes.Contains(s) ? s : throw new Fail(600, "No scene was found by that name."); }
        void Emit(string t, int intent, JsonObject data) => ev.Add(new JsonObject { ["eventType"] = t, ["eventIntent"] = intent, ["eventData"] = data });
        JsonArray Arr(IEnumerable<JsonNode> n) => new(n.ToArray());
        JsonObject Vol(string name, Input a) => new() { ["inputName"] = name, ["inputVolumeMul"] = a.Mul, ["inputVolumeDb"] = a.Mul > 0 ? 20 * Math.Log10(a.Mul) : -100 };
        JsonObject State(bool on, string? path = null) => new() { ["outputActive"] = on, ["outputState"] = on ? "OBS_WEBSOCKET_OUTPUT_STARTED" : "OBS_WEBSOCKET_OUTPUT_STOPPED", ["outputPath"] = path };

        switch (type)
        {
            case "GetSceneList":
                return new() { ["currentProgramSceneName"] = _program,
                    ["scenes"] = Arr(_scenes.Select((s, i) => (JsonNode)new JsonObject { ["sceneName"] = s, ["sceneIndex"] = _scenes.Count - 1 - i })) };
            case "SetCurrentProgramScene":
                var sc = Scene();
                if (sc != _program) { _program = sc; Emit("CurrentProgramSceneChanged", Scenes, new() { ["sceneName"] = sc }); }
                return null;
            case "GetSceneItemList":
                return new() { ["sceneItems"] = Arr(_items[Scene()].Select(it => (JsonNode)new JsonObject { ["sceneItemId"] = it.Id,
                    ["sourceName"] = it.Source, ["sceneItemEnabled"] = it.On })) };
            case "SetSceneItemEnabled":
                sc = Scene();
                var item = _items[sc].FirstOrDefault(x => x.Id == (int?)q["sceneItemId"]) ?? throw new Fail(600, "No scene item was found by that id.");
                bool on = Bool("sceneItemEnabled");
                if (on != item.On) { item.On = on; Emit("SceneItemEnableStateChanged", SceneItems, new() { ["sceneName"] = sc, ["sceneItemId"] = item.Id, ["sceneItemEnabled"] = on }); }
                return null;
            case "GetInputList":
                var kind = (string?)q["inputKind"];
                return new() { ["inputs"] = Arr(_inputs.Where(p => kind == null || p.Value.Kind == kind)
                    .Select(p => (JsonNode)new JsonObject { ["inputName"] = p.Key, ["inputKind"] = p.Value.Kind })) };
            case "GetInputSettings":
                var inp = In();
                return new() { ["inputSettings"] = inp.Settings.DeepClone(), ["inputKind"] = inp.Kind };
            case "PressInputPropertiesButton":
                // A webcam input's "activate" button opens or releases its device.
                inp = In();
                if (inp.Kind != "dshow_input" || Str("propertyName") != "activate") throw new Fail(600, "Unable to find a property by that name.");
                inp.Settings["active"] = (bool?)inp.Settings["active"] == false;
                return null;
            case "GetInputMute":
                return new() { ["inputMuted"] = Audio().Muted };
            case "SetInputMute":
            case "ToggleInputMute":
                var a = Audio();
                bool muted = type == "ToggleInputMute" ? !a.Muted : Bool("inputMuted");
                if (muted != a.Muted) { a.Muted = muted; Emit("InputMuteStateChanged", Inputs, new() { ["inputName"] = Str("inputName"), ["inputMuted"] = muted }); }
                return type == "ToggleInputMute" ? new() { ["inputMuted"] = muted } : null;
            case "GetInputVolume":
                a = Audio();
                var v = Vol("", a); v.Remove("inputName");
                return v;
            case "SetInputVolume":
                a = Audio();
                // Only inputVolumeMul is accepted here, while obs-websocket takes either
                // inputVolumeMul or inputVolumeDb.
                double mul = (double?)q["inputVolumeMul"] ?? throw new Fail(300, "Your request is missing the `inputVolumeMul` field.");
                if (mul < 0 || mul > 20) throw new Fail(402, "The volume is out of range.");
                if (mul != a.Mul) { a.Mul = mul; Emit("InputVolumeChanged", Inputs, Vol(Str("inputName"), a)); }
                return null;
            case "GetRecordStatus":
                // Only outputActive is returned here, while OBS also reports whether the recording
                // is paused, plus its timecode, duration and bytes.
                return new() { ["outputActive"] = _rec };
            case "StartRecord":
                if (_rec) throw new Fail(500, "The output is already running.");
                _rec = true;
                // No file is written; the path is only made up from the temp folder and the clock,
                // while OBS records into its configured output folder.
                _recPath = Path.Combine(Path.GetTempPath(), $"{DateTime.Now:yyyy-MM-dd HH-mm-ss}.mkv");
                Emit("RecordStateChanged", Outputs, State(true));
                return null;
            case "StopRecord":
                if (!_rec) throw new Fail(501, "The output is not running.");
                _rec = false;
                Emit("RecordStateChanged", Outputs, State(false, _recPath));
                return new() { ["outputPath"] = _recPath };
            case "GetStreamStatus":
                // Only outputActive is returned here, while OBS also reports reconnecting,
                // timecode, duration, congestion, bytes and frame counts.
                return new() { ["outputActive"] = _stream };
            case "StartStream":
                if (_stream) throw new Fail(500, "The output is already running.");
                _stream = true;
                // No connection to any streaming service is made; only the flag flips and the
                // event goes out.
                Emit("StreamStateChanged", Outputs, State(true));
                return null;
            case "StopStream":
                if (!_stream) throw new Fail(501, "The output is not running.");
                _stream = false;
                Emit("StreamStateChanged", Outputs, State(false));
                return null;
            case "SetStreamServiceSettings":
                if (_stream) throw new Fail(500, "You cannot change stream service settings while streaming.");
                _serviceType = Str("streamServiceType");
                _service = (q["streamServiceSettings"] as JsonObject ?? throw new Fail(300, "Your request is missing the `streamServiceSettings` field.")).DeepClone().AsObject();
                return null;
            case "GetSourceScreenshot":
                var src = Str("sourceName");
                if (!_scenes.Contains(src) && !_inputs.ContainsKey(src)) throw new Fail(600, "No source was found by that name.");
                if (Str("imageFormat") != "png") throw new Fail(400, "Your specified image format is invalid or not supported.");
                int w = Math.Clamp((int?)q["imageWidth"] ?? 1920, 8, 4096), h = Math.Clamp((int?)q["imageHeight"] ?? w * 9 / 16, 8, 4096);
                return new() { ["imageData"] = "data:image/png;base64," + Convert.ToBase64String(Png(w, h, Frame(src))) };
            case "GetProfileList":
                // The profile and scene collection names are a fixed pair here, and switching
                // emits only the Changed event, without the Changing event that OBS sends first.
                return new() { ["currentProfileName"] = _profile, ["profiles"] = Arr(_profiles.Select(p => (JsonNode)p!)) };
            case "SetCurrentProfile":
                var pr = Str("profileName");
                if (!_profiles.Contains(pr)) throw new Fail(600, "No profile was found by that name.");
                if (pr != _profile) { _profile = pr; Emit("CurrentProfileChanged", Config, new() { ["profileName"] = pr }); }
                return null;
            case "GetSceneCollectionList":
                return new() { ["currentSceneCollectionName"] = _collection, ["sceneCollections"] = Arr(_collections.Select(p => (JsonNode)p!)) };
            case "SetCurrentSceneCollection":
                var co = Str("sceneCollectionName");
                if (!_collections.Contains(co)) throw new Fail(600, "No scene collection was found by that name.");
                // Switching the scene collection changes only its name here; the scenes and items
                // stay as they are, unlike OBS, which loads the collection's own scenes.
                if (co != _collection) { _collection = co; Emit("CurrentSceneCollectionChanged", Config, new() { ["sceneCollectionName"] = co }); }
                return null;
            case "GetStudioModeEnabled":
                return new() { ["studioModeEnabled"] = _studio };
            case "SetStudioModeEnabled":
                bool sm = Bool("studioModeEnabled");
                // StudioModeStateChanged is sent under the General intent here, while
                // obs-websocket files it under the Ui category, so a client subscribed to Ui alone
                // would not get it from this stub.
                if (sm != _studio) { _studio = sm; Emit("StudioModeStateChanged", General, new() { ["studioModeEnabled"] = sm }); }
                return null;
            default:
                throw new Fail(204, "Your request type is not valid.");
        }
    }

    /// <summary>The source's picture: a colour of its own, dimmed where an item of the scene is hidden.</summary>
    private uint Frame(string source)
    {
        // The screenshot is one flat colour worked out from the source name, not a rendered
        // picture of the source as in OBS.
        uint rgb = (uint)source.GetHashCode() & 0x7F7F7F | 0x202020;
        return _items.TryGetValue(source, out var items) && items.Any(i => !i.On) ? rgb >> 1 & 0x7F7F7F : rgb;
    }

    private static byte[] Png(int w, int h, uint rgb)
    {
        var raw = new byte[(w * 3 + 1) * h];
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                int o = y * (w * 3 + 1) + 1 + x * 3;
                raw[o] = (byte)(rgb >> 16); raw[o + 1] = (byte)(rgb >> 8); raw[o + 2] = (byte)rgb;
            }
        using var z = new MemoryStream();
        using (var zs = new ZLibStream(z, CompressionLevel.Fastest, true)) zs.Write(raw);
        var png = new MemoryStream();
        png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
        void Chunk(string t, byte[] data)
        {
            var td = Encoding.ASCII.GetBytes(t).Concat(data).ToArray();
            png.Write(Be((uint)data.Length)); png.Write(td);
            uint c = ~0u;
            foreach (var b in td) { c ^= b; for (int k = 0; k < 8; k++) c = c >> 1 ^ (0xEDB88320u & (uint)-(int)(c & 1)); }
            png.Write(Be(~c));
        }
        Chunk("IHDR", Be((uint)w).Concat(Be((uint)h)).Concat(new byte[] { 8, 2, 0, 0, 0 }).ToArray());
        Chunk("IDAT", z.ToArray());
        Chunk("IEND", Array.Empty<byte>());
        return png.ToArray();
    }

    private static byte[] Be(uint v) => new[] { (byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v };
    private static string Sha(string s) => Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(s)));
    private static JsonObject Msg(int op, JsonObject d) => new() { ["op"] = op, ["d"] = d };

    private static async Task<JsonObject?> Receive(WebSocket ws)
    {
        var buf = new byte[16 * 1024];
        using var ms = new MemoryStream();
        WebSocketReceiveResult r;
        do
        {
            r = await ws.ReceiveAsync(buf, CancellationToken.None);
            if (r.MessageType == WebSocketMessageType.Close) return null;
            ms.Write(buf, 0, r.Count);
        } while (!r.EndOfMessage);
        return JsonNode.Parse(ms.ToArray()) as JsonObject;
    }

    private static Task Send(Session se, JsonObject msg) => SendBytes(se, Encoding.UTF8.GetBytes(msg.ToJsonString()));

    private static async Task SendBytes(Session se, byte[] bytes)
    {
        await se.Gate.WaitAsync();
        try { await se.Ws.SendAsync(bytes, WebSocketMessageType.Text, true, CancellationToken.None); }
        finally { se.Gate.Release(); }
    }

    private static async Task Close(Session se, int code, string reason)
    {
        await se.Gate.WaitAsync();
        try { await se.Ws.CloseOutputAsync((WebSocketCloseStatus)code, reason, CancellationToken.None); }
        finally { se.Gate.Release(); }
    }

    public void Dispose()
    {
        _cts.Cancel();
        _listener.Stop();
        lock (_lock) foreach (var se in _sessions) se.Ws.Abort();
    }
}
