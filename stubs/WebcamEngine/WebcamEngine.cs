// Stand-in for the webcam capture engine (a camera device and its recorder), which can't be had here: only the members the app calls.
// It serves one camera whose 640x360 BGRA frames are computed 15 times a second (a still gradient scene with a small dot circling,
// too small to trip the motion alert); brightness, exposure and anti-flicker keep what is set and brightness/exposure change the
// picture; it records nothing and says so through Error.
namespace WpfDash;

public sealed record CameraInfo(string Id, string Name);
public sealed record CameraControl(string Name, string Label, double Min, double Max, double Step, bool AutoSupported, bool Auto);

public sealed class WebcamEngine : IDisposable
{
    private const string CamId = "standin-0";
    private static readonly (string Name, string Label, double Min, double Max, double Def, bool AutoOk)[] Defs =
        { ("Brightness", "Brightness", -64, 64, 0, false), ("Exposure", "Exposure", -8, 0, -4, true) };

    public static Task<List<CameraInfo>> ListCamerasAsync()
        => Task.FromResult(new List<CameraInfo> { new(CamId, "Stand-in Camera") });

    public readonly object FrameLock = new();
    public byte[]? Frame { get; private set; }
    public int Width { get; private set; }
    public int Height { get; private set; }
    public long Version { get; private set; }
    public string? Error { get; private set; }
    public bool SharedOnly { get; private set; }
    public bool IsRecording => false;

    private readonly Dictionary<string, double> _values = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _auto = new(StringComparer.OrdinalIgnoreCase);
    private int _powerline;
    private Timer? _timer;

    public WebcamEngine() => ResetDefaults();

    public Task<bool> StartAsync(string id, bool sharedOnly)
    {
        if (id != CamId) { Error = "camera not found"; return Task.FromResult(false); }
        Error = null;
        SharedOnly = sharedOnly;
        _timer ??= new Timer(_ => Render(), null, 0, 66);
        return Task.FromResult(true);
    }

    public Task StopAsync()
    {
        _timer?.Dispose();
        _timer = null;
        return Task.CompletedTask;
    }

    public void Dispose() => StopAsync();

    public Task<bool> StartRecordingAsync(string path)
    {
        Error = "the stand-in camera can't record video";
        return Task.FromResult(false);
    }

    public Task<string?> StopRecordingAsync() => Task.FromResult<string?>(null);

    public List<CameraControl> GetControls()
        => Defs.Select(d => new CameraControl(d.Name, d.Label, d.Min, d.Max, 1, d.AutoOk, _auto.Contains(d.Name))).ToList();

    public double GetValue(string name) => _values.TryGetValue(name, out var v) ? v : 0;

    /// <summary>A manual value switches that control's auto mode off, as cameras do.</summary>
    public void SetValue(string name, double v)
    {
        var d = Defs.FirstOrDefault(x => x.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
        if (d.Name == null) return;
        _values[d.Name] = Math.Clamp(v, d.Min, d.Max);
        _auto.Remove(d.Name);
    }

    public void SetAuto(string name, bool on)
    {
        if (!Defs.Any(x => x.AutoOk && x.Name.Equals(name, StringComparison.OrdinalIgnoreCase))) return;
        if (on) _auto.Add(name); else _auto.Remove(name);
    }

    public int? GetPowerline() => _powerline;
    public void SetPowerline(int hz) { if (hz is 0 or 50 or 60 or -1) _powerline = hz; }

    public void ResetDefaults()
    {
        foreach (var d in Defs) _values[d.Name] = d.Def;
        _auto.Clear();
        _auto.Add("Exposure");
        _powerline = 50;
    }

    private void Render()
    {
        const int w = 640, h = 360;
        double t = Environment.TickCount64 / 1000.0;
        int dx = (int)(w / 2 + Math.Cos(t) * 200), dy = (int)(h / 2 + Math.Sin(t) * 120);
        double gain = _auto.Contains("Exposure") ? 1 : (GetValue("Exposure") + 9) / 5;
        double add = GetValue("Brightness");
        lock (FrameLock)
        {
            if (Frame == null) { Frame = new byte[w * h * 4]; Width = w; Height = h; }
            var f = Frame;
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    bool dot = (x - dx) * (x - dx) + (y - dy) * (y - dy) < 100;
                    int i = (y * w + x) * 4;
                    f[i] = Px(dot ? 40 : 60 + x * 120 / w, gain, add);
                    f[i + 1] = Px(dot ? 200 : 50 + y * 100 / h, gain, add);
                    f[i + 2] = Px(dot ? 255 : 70, gain, add);
                    f[i + 3] = 255;
                }
            Version++;
        }
    }

    private static byte Px(int v, double gain, double add) => (byte)Math.Clamp(v * gain + add, 0, 255);
}
