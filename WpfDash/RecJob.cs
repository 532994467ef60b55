using System;
using System.Diagnostics;
using System.Threading.Tasks;

namespace WpfDash;

/// <summary>
/// One recording job: a start countdown, an optional auto-stop, and a status line showing
/// how long it has been running.
/// </summary>
public sealed class RecJob
{
    public string Name { get; init; } = "";                       // "Replay" / "Relive"
    public Func<Task<string>> Start { get; init; } = () => Task.FromResult("not wired");
    public Func<Task<string?>> Stop { get; init; } = () => Task.FromResult<string?>(null);
    public Func<bool> IsRunning { get; init; } = () => false;

    // mutable state, read by the status refresh
    public int CountdownLeft { get; set; }                        // seconds; >0 before recording
    public long AutoStopAt { get; set; }                          // Stopwatch ticks, 0 = manual only
    public long StartedAt { get; set; }
    public System.Threading.CancellationTokenSource? Cts { get; set; }

    public string Status()
    {
        if (CountdownLeft > 0) return $"starts in {CountdownLeft}…";
        if (!IsRunning()) return "";
        var t = Stopwatch.GetElapsedTime(StartedAt);
        var s = $"● {(int)t.TotalMinutes}:{t.Seconds:00}";
        if (AutoStopAt > 0)
        {
            var full = TimeSpan.FromSeconds((AutoStopAt - StartedAt) / (double)Stopwatch.Frequency);
            s += $" / {(int)full.TotalMinutes}:{full.Seconds:00}";
        }
        return s;
    }
}
