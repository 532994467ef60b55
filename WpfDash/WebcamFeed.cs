using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace WpfDash;

/// <summary>
/// One live webcam as one shared source, no matter how many places show it. Feeds are
/// keyed by camera name; a feed nobody has asked for in a while is released by the sweep.
/// When OBS owns the device and the camera cannot start, OBS is asked to let it go, and
/// the widget shows the reason rather than spinning forever.
/// </summary>
public sealed class WebcamFeed : IDisposable
{
    /// <summary>Cameras change when the cable does; one process-wide cached list instead of
    /// an enumeration per widget.</summary>
    private static long _namesAt;

    /// <summary>Until when (Stopwatch ticks) the movement alert stays on.</summary>
    public long MotionUntil;

    /// <summary>Last holder asking - a camera nobody asks for goes dark on the next sweep.</summary>
    private long _lastRequest;

    /// <summary>Set by Dispose; the start path and the motion thread read it without a lock.</summary>
    private volatile bool _stop;
    public static WebcamFeed Get(string key)
    {
        lock (_lock)
        {
            if (!_byKey.TryGetValue(key, out var f)) _byKey[key] = f = new WebcamFeed(key);
            f._lastRequest = Stopwatch.GetTimestamp();
            f.RetryIfFailed();
            return f;
        }
    }

    /// <summary>Let go of any feed nobody has asked for in five seconds.</summary>
    public static void Sweep()
    {
        lock (_lock)
        {
            foreach (var kv in _byKey.ToList())
                if (Stopwatch.GetElapsedTime(kv.Value._lastRequest).TotalSeconds > 5) { kv.Value.Dispose(); _byKey.Remove(kv.Key); }
        }
    }

    /// <summary>Camera names for the right-click menu - refreshed in the background at most
    /// every ten seconds so opening a menu doesn't re-enumerate every time.</summary>
    public static IReadOnlyList<string> CameraNames
    {
        get
        {
            if (Stopwatch.GetElapsedTime(_namesAt).TotalSeconds > 10)
            {
                _namesAt = Stopwatch.GetTimestamp();
                _ = Task.Run(async () => _names = (await WebcamEngine.ListCamerasAsync()).Select(c => c.Name).ToList());
            }
            return _names;
        }
    }

    private static readonly Dictionary<string, WebcamFeed> _byKey = new(StringComparer.OrdinalIgnoreCase);
    private static readonly object _lock = new();
    private static List<string> _names = new();

    public string Key { get; }
    public bool Started { get; private set; }
    public string Status { get; private set; } = "starting camera…";

    /// <summary>Mirror it, for a camera behind (or aimed at) the driver. The motion zone
    /// follows the mirroring.</summary>
    public bool Mirror { get; set; }

    /// <summary>Motion sensitivity 0..1: higher means a smaller share of the monitored area
    /// has to change to raise the alert.</summary>
    public float Sensitivity { get; set; } = 0.5f;

    /// <summary>Movement alerts can be switched off per feed.</summary>
    public bool MotionEnabled { get; set; } = true;

    /// <summary>Where to look for movement: a polygon in picture coordinates 0..1 (x across
    /// the picture, y down). Fewer than three points means the whole picture.</summary>
    public List<(float X, float Y)> Zone { get; set; } = new();

    /// <summary>True while a movement alert is running and alerts are switched on.</summary>
    public bool MotionActive => MotionEnabled && Stopwatch.GetTimestamp() < MotionUntil;

    /// <summary>Camera settings as a "Name=value;Name=value" bag, applied when set and again
    /// each time the camera opens.</summary>
    public string Controls
    {
        get => _controls;
        set
        {
            if (value == _controls) return;
            _controls = value ?? "";
            if (Started) ApplyControls();
        }
    }

    /// <summary>The capture engine behind this feed.</summary>
    public readonly WebcamEngine Engine = new();
    private string _controls = "";
    private string _camName = "";

    public RecJob Job;

    private WebcamFeed(string key)
    {
        Key = key;
        _lastRequest = System.Diagnostics.Stopwatch.GetTimestamp();
        _ = Task.Run(StartAsync);
        _motionThread = new Thread(MotionLoop) { IsBackground = true, Name = "Webcam motion", Priority = ThreadPriority.BelowNormal };
        _motionThread.Start();
    }

    /// <summary>A failed open leaves a feed the sweep wouldn't cull, and one the widget's
    /// loop then retried on EVERY frame - the retry is throttled to once every ten seconds.</summary>
    private long _failedAt;

    /// <summary>Only one start in flight per feed, whatever the holders ask.</summary>
    private int _starting;

    private void RetryIfFailed()
    {
        if (Started || _failedAt == 0 || Stopwatch.GetElapsedTime(_failedAt).TotalSeconds < 10) return;
        if (Interlocked.Exchange(ref _starting, 1) == 1) return;
        _failedAt = 0;
        _ = Task.Run(StartAsync);
    }

    private async Task StartAsync()
    {
        _starting = 1;
        try
        {
            await StartCoreAsync();
            // OBS holds the camera exclusively - RaceVisor's pipeline reports busy. Ask OBS,
            // through its own websocket, to let the device go, then come back. No OBS, or
            // OBS refuses, and the widget keeps saying so.
            if (!Started && !_stop && WebcamObsRelease.ObsRunning)
            {
                Status = "OBS has the camera - asking OBS to let go…";
                if (await WebcamObsRelease.TryReleaseAsync(_camName))
                {
                    await Task.Delay(1500);
                    if (!_stop) await StartCoreAsync();
                }
                else if (!Started)
                    Status = "OBS has the camera and couldn't be asked to let go (check the OBS panel's connection settings)";
            }
        }
        finally
        {
            if (!Started) _failedAt = Stopwatch.GetTimestamp();
            _starting = 0;
        }
    }

    private async Task StartCoreAsync()
    {
        try
        {
            var cams = await WebcamEngine.ListCamerasAsync();
            _names = cams.Select(c => c.Name).ToList();
            var cam = cams.FirstOrDefault(c => Key.Length > 0 && c.Name.Contains(Key, StringComparison.OrdinalIgnoreCase))
                      ?? cams.FirstOrDefault();
            if (cam == null) { Status = "no webcam found - plug one in"; return; }
            _camName = cam.Name;
            if (_stop) return;
            bool ok = await Engine.StartAsync(cam.Id, false);
            if (_stop) { await Engine.StopAsync(); return; }
            if (!ok) { Status = Engine.Error ?? "couldn't open the webcam"; return; }
            Started = true;
            Status = "";
            ApplyControls();
        }
        catch (Exception ex) { Status = "webcam error: " + ex.Message; }
    }

    // --- Recording ------------------------------------------------------------------

    /// <summary>We're recording right now.</summary>
    public bool IsRecording => Engine.IsRecording;

    /// <summary>The file the last finished recording went to.</summary>
    public string LastRecording { get; private set; }

    private bool _exitHooked;

    /// <summary>Start recording into <paramref name="folder"/>. Returns null on success,
    /// a reason otherwise.</summary>
    public async Task<string> StartRecordingAsync(string folder)
    {
        if (!Started) return "the camera isn't running yet";
        if (Engine.IsRecording) return null;
        if (Engine.SharedOnly) return "another app owns this camera - recording needs it to itself";
        string path = Path.Combine(folder, $"RaceVisor_Webcam_{DateTime.Now:yyyyMMdd_HHmmss}.mp4");
        if (!await Engine.StartRecordingAsync(path)) return Engine.Error ?? "couldn't start recording";
        RecordStart = Stopwatch.GetTimestamp();
        if (!_exitHooked)
        {
            _exitHooked = true;
            AppDomain.CurrentDomain.ProcessExit += (_, _) =>
            {
                try { if (Engine.IsRecording) Task.Run(Engine.StopRecordingAsync).Wait(3000); }
                catch { }
            };
        }
        return null;
    }

    /// <summary>Stop and finish. Null if nothing was recording.</summary>
    public async Task<string> StopRecordingAsync()
    {
        string path = await Engine.StopRecordingAsync();
        if (path != null) LastRecording = path;
        return path;
    }

    /// <summary>When the current recording began (Stopwatch ticks), for the timecode.</summary>
    public long RecordStart;

    /// <summary>Settings are "Name=value;Name=value".</summary>
    public static Dictionary<string, string> ParseControls(string s)
    {
        var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var part in (s ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            var kv = part.Split('=', 2);
            if (kv.Length == 2) d[kv[0].Trim()] = kv[1].Trim();
        }
        return d;
    }

    public static string FormatControls(Dictionary<string, string> d)
        => string.Join(";", d.Select(kv => kv.Key + "=" + kv.Value));

    /// <summary>Apply the bag. "Powerline" takes a whole number; everything else is "auto"
    /// or a number.</summary>
    private void ApplyControls()
    {
        foreach (var (name, raw) in ParseControls(_controls))
        {
            if (name == "Powerline") { if (int.TryParse(raw, out int h)) Engine.SetPowerline(h); continue; }
            if (raw == "auto") { Engine.SetAuto(name, true); continue; }
            if (double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out double v))
                Engine.SetValue(name, v);
        }
    }

    /// <summary>A coarse grayscale view compared to its slow average: a frame with enough
    /// cells well off that average is MOVEMENT. Each cell is compared against a smoothed
    /// baseline rather than the previous frame.</summary>
    private const int GW = 64, GH = 36;
    private readonly Thread _motionThread;

    /// <summary>Ten times a second: sample the newest frame onto the grid, compare it with
    /// the running average inside the zone, and raise the alert when enough of it changed.</summary>
    private void MotionLoop()
    {
        float[] prev = null;
        var grid = new float[GW * GH];
        long latest = -1, lastLook = 0;
        while (!_stop)
        {
            Thread.Sleep(100);
            if (!Started || !MotionEnabled)
            {
                prev = null;
                continue;
            }
            if (lastLook == 0) lastLook = Stopwatch.GetTimestamp();
            // Latest frame, sampled onto the grid while the engine's lock is held.
            lock (Engine.FrameLock)
            {
                byte[] f = Engine.Frame;
                int fw = Engine.Width;
                int fh = Engine.Height;
                // The same frame twice changes nothing.
                if (f == null || fw < GW || fh < GH || Engine.Version == latest) continue;
                latest = Engine.Version;
                for (int gy = 0; gy < GH; gy++)
                {
                    int py = (gy * fh + fh / 2) / GH;
                    for (int gx = 0; gx < GW; gx++)
                    {
                        int px = (gx * fw + fw / 2) / GW;
                        int i = (py * fw + px) * 4;
                        grid[gy * GW + gx] = f[i] * 0.114f + f[i + 1] * 0.587f + f[i + 2] * 0.299f;
                    }
                }
            }
            if (prev == null) { prev = (float[])grid.Clone(); continue; }
            var pts = Zone;
            bool mirror = Mirror;
            int moved = 0, total = 0;
            for (int i = 0; i < grid.Length; i++)
            {
                bool inZone = pts.Count < 3 || InPolygon(pts,
                    mirror ? 1 - ((i % GW) + 0.5f) / GW : ((i % GW) + 0.5f) / GW, ((i / GW) + 0.5f) / GH);
                if (inZone) { total++; if (MathF.Abs(grid[i] - prev[i]) > 24) moved++; }
                prev[i] = prev[i] * 0.9f + grid[i] * 0.1f;
            }
            if (total == 0) continue;
            // Give the picture a moment to settle after the camera starts; then the share of
            // changed cells in the zone must clear the threshold, which sensitivity lowers.
            if (Stopwatch.GetElapsedTime(lastLook).TotalSeconds < 2.5) continue;
            float threshold = 0.12f - 0.108f * System.Math.Clamp(Sensitivity, 0f, 1f);
            if ((float)moved / total >= threshold)
                MotionUntil = Stopwatch.GetTimestamp() + Stopwatch.Frequency * 4;
        }
    }

    /// <summary>Ray-casting point-in-polygon over normalised coordinates.</summary>
    private static bool InPolygon(List<(float X, float Y)> poly, float x, float y)
    {
        bool inside = false;
        for (int i = 0, j = poly.Count - 1; i < poly.Count; j = i++)
        {
            var (xi, yi) = poly[i]; var (xj, yj) = poly[j];
            if ((yi > y) != (yj > y) && x < (xj - xi) * (y - yi) / (yj - yi) + xi) inside = !inside;
        }
        return inside;
    }

    /// <summary>Stop the motion loop, release the camera, and hand back anything OBS let go of.</summary>
    public void Dispose()
    {
        _stop = true;
        _ = Task.Run(async () => { Engine.Dispose(); if (WebcamObsRelease.HasReleased) await WebcamObsRelease.RestoreAsync(); });
    }
}

/// <summary>Asks OBS, through its own websocket, to release a camera by pressing each
/// webcam input's "activate" button, and presses it again afterwards to hand the camera
/// back. Remembers which inputs it released and restores them on app exit.</summary>
public static class WebcamObsRelease
{
    public static bool ObsRunning => Process.GetProcessesByName("obs64").Length > 0;

    private static readonly object _lock = new();
    private static readonly List<string> _released = new();
    private static bool _hooked;
    public static bool HasReleased { get { lock (_lock) return _released.Count > 0; } }

    /// <summary>Release every webcam input pointing at <paramref name="cameraName"/>'s
    /// device (or any webcam, when the name is empty). Returns true if at least one
    /// release succeeded.</summary>
    public static async Task<bool> TryReleaseAsync(string cameraName)
    {
        if (!ObsRunning) return false;
        HookExit();
        using var obs = await ConnectAsync();
        if (obs == null) return false;
        bool any = false;
        foreach (var (name, device, enabled) in await WebcamInputsAsync(obs))
        {
            if (!enabled) continue;
            if (cameraName.Length > 0 && !device.Contains(cameraName, StringComparison.OrdinalIgnoreCase)) continue;
            if (await PressActivateAsync(obs, name)) { lock (_lock) { if (!_released.Contains(name)) _released.Add(name); } any = true; }
        }
        return any;
    }

    /// <summary>Hand back whatever this released, as the driver had OBS set up.</summary>
    public static async Task RestoreAsync()
    {
        List<string> names;
        lock (_lock) { names = _released.ToList(); _released.Clear(); }
        if (names.Count == 0 || !ObsRunning) return;
        using var obs = await ConnectAsync();
        if (obs == null) return;
        foreach (var (name, _, enabled) in await WebcamInputsAsync(obs))
            if (!enabled && names.Contains(name)) await PressActivateAsync(obs, name);
    }

    private static void HookExit()
    {
        if (_hooked) return;
        _hooked = true;
        AppDomain.CurrentDomain.ProcessExit += (_, _) =>
        { try { Task.Run(RestoreAsync).Wait(3000); } catch { } };
    }

    private static async Task<ObsWebSocketClient> ConnectAsync()
    {
        try
        {
            var s = ObsPanelSettings.Load();
            var o = new ObsWebSocketClient();
            if (await o.ConnectAsync(s.ObsHost, s.ObsPort, s.ObsPassword, 4000)) return o;
            o.Dispose();
        }
        catch { }
        return null;
    }

    /// <summary>data.responseData, or an empty element.</summary>
    private static bool Data(System.Text.Json.JsonElement? res, out System.Text.Json.JsonElement data)
    {
        data = default;
        return res != null && res.Value.TryGetProperty("responseData", out data);
    }

    /// <summary>Every dshow input with its device setting and whether it is currently
    /// enabled.</summary>
    private static async Task<List<(string Name, string Device, bool Enabled)>> WebcamInputsAsync(ObsWebSocketClient obs)
    {
        var list = new List<(string, string, bool)>();
        if (!Data(await obs.RequestAsync("GetInputList", new { inputKind = "dshow_input" }, 5000), out var d)
            || !d.TryGetProperty("inputs", out var inputs)) return list;
        foreach (var inp in inputs.EnumerateArray())
        {
            string name = inp.TryGetProperty("inputName", out var n) ? n.GetString() ?? "" : "";
            if (name.Length == 0) continue;
            if (!Data(await obs.RequestAsync("GetInputSettings", new { inputName = name }, 5000), out var sd)
                || !sd.TryGetProperty("inputSettings", out var sets)) continue;
            string device = sets.TryGetProperty("video_device_id", out var vd) ? vd.GetString() ?? "" : "";
            bool enabled = !sets.TryGetProperty("active", out var act) || act.ValueKind != System.Text.Json.JsonValueKind.False;
            list.Add((name, device, enabled));
        }
        return list;
    }

    private static async Task<bool> PressActivateAsync(ObsWebSocketClient obs, string inputName)
    {
        var res = await obs.RequestAsync("PressInputPropertiesButton",
            new { inputName, propertyName = "activate" }, 5000);
        return res != null && res.Value.TryGetProperty("requestStatus", out var st)
               && st.TryGetProperty("result", out var ok) && ok.ValueKind == System.Text.Json.JsonValueKind.True;
    }
}
