using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Text.Json;

namespace WpfDash;

/// <summary>
/// Draws the track's actual outline the first time this track is driven, so the Track
/// Map widget shows the real circuit.
///
/// The car's velocity is integrated over a lap and sampled into lap-distance buckets; a
/// nearly complete lap is closed, normalised and saved per track, so the next session
/// loads it straight away.
/// </summary>
public sealed class TrackMapLearner
{
    public string TrackKey { get; private set; } = "";

    public bool Ready { get; private set; }

    public Vector2[] Path { get; private set; } = System.Array.Empty<Vector2>();

    /// <summary>Share of the lap's buckets that have a sample so far, 0..1.</summary>
    public float Coverage => _filled / (float)Buckets;

    /// <summary>
    /// Raised with the track key and the normalised path once a lap has been learned.
    /// </summary>
    public static event Action<string, Vector2[]>? Learned;

    /// <summary>Where learned maps are kept, in community-map form so the same files serve both.</summary>
    public static string CacheDir => Dir;

    public static bool HasSaved(string key) => File.Exists(FileFor(key));

    /// <summary>
    /// Save a community map for a track. Only if there is nothing there already - never
    /// overwrite a map the user drove themselves.
    /// </summary>
    public static bool SaveCommunity(string key, float[][] pts)
    {
        try
        {
            if (pts.Length < 10 || HasSaved(key)) return false;
            Directory.CreateDirectory(Dir);
            File.WriteAllText(FileFor(key), JsonSerializer.Serialize(pts));
            return true;
        }
        catch { return false; }
    }

    /// <summary>Raw copy for the Track page: pre-normalised, same container.</summary>
    public static float[][]? LoadRaw(string key)
    {
        try { return File.Exists(FileFor(key)) ? JsonSerializer.Deserialize<float[][]>(File.ReadAllText(FileFor(key))) : null; }
        catch { return null; }
    }

    private const int Buckets = 240;
    private readonly Vector2?[] _samples = new Vector2?[Buckets];
    private int _filled;
    private double _lastTime = -1, _px, _py;
    private int _curLap = int.MinValue;

    private static string Dir => System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                                                        AppPaths.Brand, "trackmaps");

    private static string FileFor(string key)
    {
        foreach (var c in System.IO.Path.GetInvalidFileNameChars()) key = key.Replace(c, '_');
        // .v2: bumping the suffix leaves maps saved by older builds behind
        // rather than shadowing the real ones forever.
        return System.IO.Path.Combine(Dir, key + ".v2.json");
    }

    /// <summary>
    /// Pick a saved map instead of letting the learner decide. Names are the track keys the
    /// learner already uses, which is exactly what TrackKey gets matched against.
    /// </summary>
    public bool Pinned { get; private set; }

    public static List<string> SavedMaps()
    {
        try
        {
            if (!Directory.Exists(Dir)) return [];
            return Directory.GetFiles(Dir, "*.v2.json")
                .Select(f => System.IO.Path.GetFileName(f).Replace(".v2.json", ""))
                .OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToList();
        }
        catch { return []; }
    }

    public bool Pin(string name)
    {
        var old = (TrackKey, Ready, Path);
        TrackKey = name; Ready = false; Path = []; TryLoad(name);
        if (Ready) { Pinned = true; return true; }
        (TrackKey, Ready, Path) = old;      // nothing there - keep what we had
        return false;
    }

    public void Unpin() { Pinned = false; TrackKey = ""; }

    public void Feed(IrSdk.TelemetrySnapshot s, string trackKey)
    {
        if (Pinned) return;                 // the map is whatever they picked
        if (trackKey != TrackKey)
        {
            TrackKey = trackKey;
            ResetLap(s.Lap);
            Ready = false;
            Path = [];
            TryLoad(trackKey);
        }
        if (Ready) return;

        double dt = _lastTime < 0 ? 0 : Math.Clamp(s.SessionTime - _lastTime, 0, 0.1);
        _lastTime = s.SessionTime;
        if (dt > 0)
        {
            // World velocity rotated back into track axes, integrated over the lap.
            float sinYaw = MathF.Sin(s.YawNorth), cosYaw = MathF.Cos(s.YawNorth);
            double fwd = s.VelocityX * sinYaw - s.VelocityY * cosYaw;
            double side = s.VelocityX * cosYaw + s.VelocityY * sinYaw;
            _px += fwd * dt; _py += side * dt;
        }

        if (s.Lap != _curLap)
        {
            // A flying lap is driven at speed and almost never down the pit exit; if this
            // one nearly filled the track, it's good and finishing it is what gets a map on
            // a session where nobody full-lapped. Otherwise it's junk, so start over.
            if (_filled >= Buckets - 24) { FinalizePath(); return; }
            ResetLap(s.Lap);
        }
        if (!s.IsOnTrack || s.OnPitRoad) return;     // pit lane isn't on the circuit
        if (MathF.Abs(s.VelocityX) < 1f) return;     // stopped - dead-reckoning noise
        int b = Math.Clamp((int)(s.LapDistPct * Buckets), 0, Buckets - 1);
        if (_samples[b] is null) { _samples[b] = new Vector2((float)_px, (float)_py); _filled++; }
    }

    private void ResetLap(int lap)
    {
        _curLap = lap;
        Array.Clear(_samples);
        _filled = 0;
        _px = _py = 0;
    }

    private void TryLoad(string key)
    {
        try
        {
            var f = FileFor(key);
            if (!File.Exists(f)) return;
            // Already normalised [0,1] y-down, written by FinalizePath below - the same
            // container as community maps, so one loader serves both.
            var pts = JsonSerializer.Deserialize<float[][]>(File.ReadAllText(f));
            if (pts is { Length: > 10 })
            {
                Path = pts.Select(p => new Vector2(p[0], p[1])).ToArray();
                Ready = true;
            }
        }
        catch { }
    }

    private void FinalizePath()
    {
        var pts = new Vector2[Buckets];
        // Gaps (the integrator drifted badly, or no sample landed there) filled from their
        // neighbours - ugly but a hole in the outline is worse than a straight line.
        for (int i = 0; i < Buckets; i++)
        {
            if (_samples[i] is { } p) { pts[i] = p; continue; }
            int prev = i, next = i;
            for (int j = 1; j < Buckets; j++) { int k = (i - j + Buckets) % Buckets; if (_samples[k] is not null) { prev = k; break; } }
            for (int j = 1; j < Buckets; j++) { int k = (i + j) % Buckets; if (_samples[k] is not null) { next = k; break; } }
            pts[i] = Vector2.Lerp(_samples[prev]!.Value, _samples[next]!.Value, 0.5f);
        }
        // Not closed by construction: force it, then spread the error evenly so the last
        // corner doesn't visibly miss the first. Distance-proportional lateral drift is
        // the textbook dead-reckoning error shape, so this is the principled correction.
        var gap = pts[^1] - pts[0];
        for (int i = 0; i < Buckets; i++) pts[i] -= gap * (i / (float)(Buckets - 1));

        float minX = pts.Min(p => p.X), maxX = pts.Max(p => p.X), minY = pts.Min(p => p.Y), maxY = pts.Max(p => p.Y);
        float span = System.MathF.Max(maxX - minX, maxY - minY);
        if (span < 50) { ResetLap(_curLap); return; }       // too little motion to be a lap

        // Fit into 0.05..0.95, aspect preserved.
        float s = 0.9f / span;
        float cx = (minX + maxX) / 2, cy = (minY + maxY) / 2;
        for (int i = 0; i < Buckets; i++) pts[i] = new Vector2(0.5f + (pts[i].X - cx) * s, 0.5f - (pts[i].Y - cy) * s);
        Path = pts;
        Ready = true;

        try
        {
            Directory.CreateDirectory(Dir);
            // Normalised points out, in the same container community maps use.
            File.WriteAllText(FileFor(TrackKey),
                JsonSerializer.Serialize(Path.Select(p => new[] { p.X, p.Y }).ToArray()));
        }
        catch { }
        try { Learned?.Invoke(TrackKey, Path); } catch { }
    }

    /// <summary>Point `pct` of the way round, interpolated between buckets.</summary>
    public static Vector2 Sample(Vector2[] path, float pct)
    {
        if (path.Length == 0) return new Vector2(0.5f, 0.5f);
        pct -= System.MathF.Floor(pct);
        float f = pct * path.Length;
        int i = (int)f % path.Length, j = (i + 1) % path.Length;
        return Vector2.Lerp(path[i], path[j], f - (int)f);
    }
}
