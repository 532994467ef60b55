using System.Diagnostics;

namespace WpfDash;

/// <summary>
/// Stopwatch with start/stop and lap splits.
/// </summary>
public sealed class StopwatchModel
{
    private readonly Stopwatch _sw = new();
    private double _lapStart;

    public readonly List<double> Laps = [];

    public bool Running => _sw.IsRunning;
    public double Elapsed => _sw.Elapsed.TotalSeconds;
    public double CurrentLap => Elapsed - _lapStart;

    public double LastLap => Laps.Count > 0 ? Laps[^1] : 0.0;

    public double BestLap => Laps.Count > 0 ? Laps.Min() : 0.0;

    public bool HasTime => Elapsed > 0.0;

    public bool StartStop()
    {
        if (_sw.IsRunning) _sw.Stop();
        else _sw.Start();
        return _sw.IsRunning;
    }

    /// Records a lap; returns the lap time, or null if no more than half a millisecond
    /// has passed since the previous lap.
    public double? Lap()
    {
        double now = Elapsed;
        if (now - _lapStart <= 0.0005) return null;
        double dt = now - _lapStart;
        Laps.Add(dt);
        _lapStart = now;
        return dt;
    }

    public void Reset()
    {
        _sw.Reset();
        Laps.Clear();
        _lapStart = 0.0;
    }
}
