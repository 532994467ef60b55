/*
 * Picks one telemetry source per call: an active replay wins, otherwise whichever sim source last
 * attached, otherwise the synthetic demo. While no sim is attached, Poll probes for one at most
 * once a second, trying iRacing, Assetto Corsa, Automobilista 2 and then rFactor 2. It drops a sim
 * once that source reports it is disconnected. The last snapshot from Poll and the last meta from
 * GetSessionMeta are kept so GetDifferential can run the shared DifferentialEngine against them,
 * so GetSessionMeta must have been called for opponent names to resolve.
 */
namespace IrSdk;

/// <summary>
/// Live iRacing data when the sim is running, the synthetic demo source otherwise — and
/// recorded/synthetic replays via <see cref="StartReplay"/> / <see cref="StopReplay"/>.
/// </summary>
public sealed class AutoTelemetrySource : ITelemetrySource
{
    private readonly LiveTelemetrySource _live = new();
    private readonly AcTelemetrySource _ac = new();
    private readonly Rf2TelemetrySource _rf2 = new();
    private readonly Ams2TelemetrySource _ams2 = new();
    private readonly DemoTelemetrySource _demo = new();
    private IReplaySource? _replay;
    private bool _usingLive;
    private bool _usingAc;
    private bool _usingRf2;
    private bool _usingAms2;
    /// <summary>
    /// MinValue makes the very first Poll probe at once instead of waiting a second.
    /// </summary>
    private DateTime _lastLiveAttempt = DateTime.MinValue;

    public bool IsConnected => true; // always "producing data" — demo fallback
    public bool IsLive => (_usingLive || _usingAc || _usingRf2 || _usingAms2) && _replay == null;
    public string SimName => _replay != null ? "replay" : _usingLive ? "iRacing" : _usingAc ? "Assetto Corsa" : _usingAms2 ? "Automobilista 2" : _usingRf2 ? "rFactor 2" : "demo";
    public bool IsReplaying => _replay != null;
    public string? ReplayName => _replay?.Name;

    private TelemetrySnapshot? _lastSnap;
    private SessionMeta? _lastMeta;

    /// <summary>
    /// Each source gets its own base, so switching sources changes the version even when the inner
    /// counters match. For example, live version 3 reads 1003 and AC version 3 reads 2003, while a
    /// replay is pinned at 5000.
    /// </summary>
    public int SessionVersion => _replay != null ? 5000
        : _usingLive ? 1000 + _live.SessionVersion
        : _usingAc ? 2000 + _ac.SessionVersion
        : _usingRf2 ? 3000 + _rf2.SessionVersion
        : _usingAms2 ? 4000 + _ams2.SessionVersion
        : _demo.SessionVersion;

    public string RawSessionYaml => _replay != null ? _replay.RawSessionYaml
        : _usingLive ? _live.RawSessionYaml
        : _usingAc ? "" // AC has no YAML session description
        : _usingRf2 ? _rf2.RawSessionYaml
        : _usingAms2 ? _ams2.RawSessionYaml
        : _demo.RawSessionYaml;

    /// <summary>Switch to replay from a .ibt file or a recorded stream.</summary>
    public bool StartReplay(string path)
    {
        // Any running replay is disposed first, so a failed start leaves no replay at all rather
        // than the previous one.
        StopReplay();
        try
        {
            // The extension test ignores case, so a .IBT file also goes to the .ibt reader; any
            // other path is opened as a recorded stream.
            _replay = path.EndsWith(".ibt", StringComparison.OrdinalIgnoreCase)
                ? new IbtReplaySource(path) : new ReplayTelemetrySource(path);
            return true;
        }
        catch
        {
            _replay = null;
            return false;
        }
    }

    public void StopReplay()
    {
        _replay?.Dispose();
        _replay = null;
    }

    public TelemetrySnapshot Poll()
    {
        if (_replay != null)
        {
            var rs = _replay.Poll();
            _lastSnap = rs;
            return rs;
        }
        // The probe runs only while no sim is attached. If it finds nothing, or is not yet due,
        // control falls through to the demo source below.
        if (!_usingLive && !_usingAc && !_usingRf2 && !_usingAms2)
        {
            // Probe for a running sim occasionally (this also re-attaches after a disconnect).
            if ((DateTime.UtcNow - _lastLiveAttempt).TotalSeconds > 1.0)
            {
                _lastLiveAttempt = DateTime.UtcNow;
                var live = _live.Poll();
                if (live != null) { _usingLive = true; _lastSnap = live; return live; }
                var ac = _ac.Poll();
                if (ac != null) { _usingAc = true; _lastSnap = ac; return ac; }
                var ams2 = _ams2.Poll();
                if (ams2 != null) { _usingAms2 = true; _lastSnap = ams2; return ams2; }
                var rf2 = _rf2.Poll();
                if (rf2 != null) { _usingRf2 = true; _lastSnap = rf2; return rf2; }
            }
        }
        // Once a sim is attached, a null poll is passed straight back rather than being filled
        // with demo data. Only a disconnect clears the flag, which sends later calls back to
        // probing and demo.
        if (_usingLive)
        {
            var snap = _live.Poll();
            if (snap != null) { _lastSnap = snap; return snap; }
            if (!_live.IsConnected) _usingLive = false; // sim stopped — fall back to demo
            return null!; // no new live data this call
        }
        if (_usingAc)
        {
            var snap = _ac.Poll();
            if (snap != null) { _lastSnap = snap; return snap; }
            if (!_ac.IsConnected) _usingAc = false; // AC stopped — fall back to demo
            return null!;
        }
        if (_usingRf2)
        {
            var snap = _rf2.Poll();
            if (snap != null) { _lastSnap = snap; return snap; }
            if (!_rf2.IsConnected) _usingRf2 = false;
            return null!;
        }
        if (_usingAms2)
        {
            var snap = _ams2.Poll();
            if (snap != null) { _lastSnap = snap; return snap; }
            if (!_ams2.IsConnected) _usingAms2 = false;
            return null!;
        }
        var demo = _demo.Poll();
        if (demo != null) _lastSnap = demo;
        return demo;
    }

    public SessionMeta GetSessionMeta()
    {
        var meta = _replay != null ? _replay.Meta
            : _usingLive ? _live.GetSessionMeta()
            : _usingAc ? _ac.GetSessionMeta()
            : _usingRf2 ? _rf2.GetSessionMeta()
            : _usingAms2 ? _ams2.GetSessionMeta()
            : _demo.GetSessionMeta();
        // Cached for GetDifferential, which has no other way to reach driver names.
        _lastMeta = meta;
        return meta;
    }

    private readonly DifferentialEngine _diffEngine = new();

    public void SetSelectedOpponent(int carIdx) => _diffEngine.SelectOpponent(carIdx);

    public DifferentialTelemetry GetDifferential()
    {
        // Nothing has been polled yet, so there is no snapshot to compare against.
        if (_lastSnap == null) return null!;
        return _diffEngine.Calculate(_lastSnap, _lastMeta);
    }

    public void Dispose()
    {
        StopReplay();
        _live.Dispose();
        _ac.Dispose();
        _rf2.Dispose();
        _ams2.Dispose();
        _demo.Dispose();
    }
}
