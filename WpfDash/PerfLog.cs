using System.Diagnostics;
using System.IO;

namespace WpfDash;

/// <summary>
/// Opt-in trace of what the dashboard actually draws and what it costs, for answering
/// "what is using my CPU" with numbers rather than guesses.
/// <para/>
/// Enable by creating <c>%USERPROFILE%\Documents\RaceVisor\perflog.on</c> (or set the
/// RACEVISOR_PERFLOG=1 environment variable). Every five seconds it appends to
/// <c>%TEMP%\racevisor-perf.txt</c>: the renderer's frame rate and paint time, the
/// process CPU and the GC work, and — one line per widget — the widget type and the
/// CPU time spent painting it, costliest first. The numbers are CPU recording cost;
/// GPU rasterisation of the same pixels happens once when the frame is submitted and
/// is not included.
/// </summary>
public static class PerfLog
{
    static readonly bool Enabled =
        Environment.GetEnvironmentVariable("RACEVISOR_PERFLOG") == "1" ||
        File.Exists(Path.Combine(Environment.GetFolderPath(
            Environment.SpecialFolder.MyDocuments), AppPaths.Brand, "perflog.on"));

    static readonly Stopwatch _sw = Stopwatch.StartNew();
    static long _lastMs;
    static int _frames;
    static int _ticks;
    static TimeSpan _lastCpu;
    static int _g0, _g1, _g2;

    public static string PathFile => Path.Combine(Path.GetTempPath(), "racevisor-perf.txt");

    public static void Tick() { if (Enabled) _ticks++; }

    public static void Frame(DashRenderer r, IEnumerable<(Widget w, double ms)> costs)
    {
        if (!Enabled) return;
        _frames++;
        var now = _sw.ElapsedMilliseconds;
        if (now - _lastMs < 5000) return;
        var dt = (now - _lastMs) / 1000.0;
        _lastMs = now;
        try
        {
            var p = Process.GetCurrentProcess();
            var cpu = p.TotalProcessorTime;
            var cpuPct = (cpu - _lastCpu).TotalMilliseconds / (dt * 1000.0) * 100.0;
            _lastCpu = cpu;
            var g0 = GC.CollectionCount(0); var g1 = GC.CollectionCount(1); var g2 = GC.CollectionCount(2);
            var sb = new System.Text.StringBuilder();
            sb.AppendLine($"=== {DateTime.Now:HH:mm:ss}  " +
                          $"rendered {_frames / dt:0.0} fps (WPF ticks {_ticks / dt:0.0}/s)  " +
                          $"render {r.FrameRenderMs:0.00} ms/frame (CPU, draw calls)  " +
                          $"process CPU {cpuPct:0.0}% of one core  " +
                          $"GC {g0 - _g0}/{g1 - _g1}/{g2 - _g2}  WS {p.WorkingSet64 / 1048576} MB");
            foreach (var (w, ms) in costs.OrderByDescending(c => c.ms))
                sb.AppendLine($"  {ms,6:0.000} ms  {w.Type,-20} {w.Label}");
            File.AppendAllText(PathFile, sb.ToString());
            _g0 = g0; _g1 = g1; _g2 = g2;
        }
        catch { }
        _frames = 0; _ticks = 0;
    }
}
