/*
 * Reads Assetto Corsa's physics, graphics and static shared-memory pages and turns each new
 * physics step into a TelemetrySnapshot holding one player car. Poll first calls EnsureOpen, which
 * tries to map all three pages at most once per second. It then calls SimAlive, which looks for
 * the game process at most once per second. The read is skipped when the game is off or the
 * physics packet id has not changed. Poll then hands the session index to RefreshMeta, which
 * rebuilds SessionMeta only when car, track or session type changes, and any exception closes
 * every mapping so the next Poll reopens them.
 */
using System.Diagnostics;
using System.IO.MemoryMappedFiles;

namespace IrSdk;

/// <summary>Assetto Corsa via its shared-memory pages (SPageFilePhysics / SPageFileGraphic / SPageFileStatic, 4-byte packed).</summary>
public sealed class AcTelemetrySource : ITelemetrySource
{
    private const string PhysicsPage = @"Local\acpmf_physics", GraphicsPage = @"Local\acpmf_graphics", StaticPage = @"Local\acpmf_static";

    // SPageFilePhysics
    private const int PPacketId = 0, PGas = 4, PBrake = 8, PFuel = 12, PGear = 16, PRpms = 20, PSteerAngle = 24, PSpeedKmh = 28;
    private const int PAccG = 44;            // float[3] x lateral, y vertical, z longitudinal (G)
    private const int PWheelsPressure = 88;  // float[4] psi, LF RF LR RR
    private const int PTyreWear = 120;       // float[4] ~100 = new
    private const int PTc = 204, PHeading = 208, PAbs = 252, PAirTemp = 288, PRoadTemp = 292, PClutch = 364;
    private const int PTyreTempI = 368, PTyreTempM = 384, PTyreTempO = 400; // float[4] °C
    private const int PBrakeBias = 564;      // 0..1 front
    private const int PLocalVelocity = 568;  // float[3] x right, y up, z forward
    // SPageFileGraphic
    private const int GStatus = 4;           // 0 off, 1 replay, 2 live, 3 pause
    private const int GSession = 8, GCompletedLaps = 132, GPosition = 136, GCurrentTime = 140, GLastTime = 144, GBestTime = 148; // times in ms
    private const int GSessionTimeLeft = 152, GIsInPit = 160, GNumberOfLaps = 172, GNormalizedCarPosition = 248;
    // SPageFileStatic (wchar_t strings)
    private const int SCarModel = 68, STrack = 134, SPlayerName = 200, SPlayerSurname = 266, SMaxRpm = 412, SMaxFuel = 416;
    private const int STrackSplineLength = 520, STrackConfiguration = 524;

    /// <summary>
    /// Indexed by the graphics page's session value; RefreshMeta turns an index outside 0..6 into
    /// an empty session type.
    /// </summary>
    private static readonly string[] SessionTypes = ["Practice", "Qualify", "Race", "Hotlap", "Time Attack", "Drift", "Drag"];

    /// <summary>
    /// SessionTime is seconds since this source was constructed, not a clock read from the game.
    /// </summary>
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    /// <summary>
    /// These timestamps limit the process scan and the open attempts to one each per second, so
    /// polling at 60 Hz scans processes about once a second.
    /// </summary>
    private DateTime _lastOpenAttempt = DateTime.MinValue, _lastAliveCheck = DateTime.MinValue;
    private bool _lastAlive = true;
    private MemoryMappedFile? _pFile, _gFile, _sFile;
    private MemoryMappedViewAccessor? _p, _g, _s;
    private SessionMeta _meta = new();
    private string _lastCar = "", _lastTrack = "";
    /// <summary>
    /// int.MinValue marks that no packet has been delivered yet; EnsureOpen restores it after each
    /// reopen so the first packet read is not skipped.
    /// </summary>
    private int _lastPacket = int.MinValue;

    public bool IsConnected { get; private set; }
    public int SessionVersion { get; private set; }
    public string RawSessionYaml => "";

    private bool SimAlive()
    {
        // Within a second of the last scan the cached answer is returned without querying the
        // process list.
        if ((DateTime.UtcNow - _lastAliveCheck).TotalSeconds < 1) return _lastAlive;
        _lastAliveCheck = DateTime.UtcNow;
        // The game counts as alive when a process named acs or acs_x86 exists; if the query
        // throws, it is assumed alive so the mappings are kept.
        try { _lastAlive = Process.GetProcessesByName("acs").Length > 0 || Process.GetProcessesByName("acs_x86").Length > 0; }
        catch { _lastAlive = true; }
        return _lastAlive;
    }

    private bool EnsureOpen()
    {
        // _p is created last in the try block, so a non-null _p means all three views opened.
        if (_p != null) return true;
        if ((DateTime.UtcNow - _lastOpenAttempt).TotalSeconds < 1) return false;
        _lastOpenAttempt = DateTime.UtcNow;
        try
        {
            _pFile = MemoryMappedFile.OpenExisting(PhysicsPage, MemoryMappedFileRights.Read);
            _gFile = MemoryMappedFile.OpenExisting(GraphicsPage, MemoryMappedFileRights.Read);
            _sFile = MemoryMappedFile.OpenExisting(StaticPage, MemoryMappedFileRights.Read);
            _g = _gFile.CreateViewAccessor(0, 0, MemoryMappedFileAccess.Read);
            _s = _sFile.CreateViewAccessor(0, 0, MemoryMappedFileAccess.Read);
            _p = _pFile.CreateViewAccessor(0, 0, MemoryMappedFileAccess.Read);
            IsConnected = true;
            // The packet marker is reset and SessionVersion bumped so consumers treat this as a
            // new connection.
            _lastPacket = int.MinValue;
            SessionVersion++;
            return true;
        }
        catch { Close(); return false; }
    }

    private void Close()
    {
        // Every dispose is null-conditional, so Close also handles a half-finished EnsureOpen or
        // repeated calls.
        _p?.Dispose(); _g?.Dispose(); _s?.Dispose(); _pFile?.Dispose(); _gFile?.Dispose(); _sFile?.Dispose();
        _p = _g = _s = null; _pFile = _gFile = _sFile = null;
        IsConnected = false;
    }

    /// <summary>
    /// NaN and infinities read from shared memory become 0 so later arithmetic stays finite.
    /// </summary>
    private static float Safe(float f) => float.IsFinite(f) ? f : 0f;

    /// <summary>
    /// Reads UTF-16 code units two bytes apart, stopping at a zero unit or after maxChars; control
    /// characters are dropped and the result trimmed, so a 33-character limit reads at most 66
    /// bytes.
    /// </summary>
    private static string ReadWide(MemoryMappedViewAccessor v, long offset, int maxChars)
    {
        var sb = new System.Text.StringBuilder(maxChars);
        for (int i = 0; i < maxChars; i++)
        {
            char c = (char)v.ReadUInt16(offset + i * 2);
            if (c == 0) break;
            if (!char.IsControl(c)) sb.Append(c);
        }
        return sb.ToString().Trim();
    }

    public TelemetrySnapshot? Poll()
    {
        try
        {
            if (!EnsureOpen()) return null;
            if (!SimAlive()) { Close(); return null; } // the pages outlive the game while a reader holds them
            var p = _p!; var g = _g!;
            int status = g.ReadInt32(GStatus);
            int packet = p.ReadInt32(PPacketId);
            // nothing new: same physics step, or the game sits in its menus (AC_OFF)
            if (status == 0 || packet == _lastPacket) return null;
            _lastPacket = packet;

            // Capacity comes from the static page; a zero or negative capacity gives 0 percent
            // instead of a division by zero.
            float maxFuel = _s!.ReadSingle(SMaxFuel), fuel = Safe(p.ReadSingle(PFuel));
            // Converts an integer millisecond time to seconds, e.g. 95,432 becomes 95.432; zero,
            // negatives and 360,000,000 ms (100 hours) or more become 0.
            float ms(int off) { int t = g.ReadInt32(off); return t > 0 && t < 360_000_000 ? t / 1000f : 0f; }
            bool inPit = g.ReadInt32(GIsInPit) != 0;
            // Units are converted on the way in: 180 km/h becomes 50 m/s, G values are multiplied
            // by 9.81, brake bias 0.56 becomes 56, remaining session milliseconds become seconds
            // floored at 0, and Lap is completed laps plus one. VelocityX takes the forward z
            // component and VelocityY the rightward x one, and IsOnTrack needs live status 2 while
            // not in the pit.
            var s = new TelemetrySnapshot
            {
                SessionTime = _clock.Elapsed.TotalSeconds,
                SpeedMs = Safe(p.ReadSingle(PSpeedKmh)) / 3.6f,
                Rpm = p.ReadInt32(PRpms),
                Gear = p.ReadInt32(PGear) - 1, // AC: 0 = R, 1 = N, 2 = first
                Throttle = Math.Clamp(Safe(p.ReadSingle(PGas)), 0f, 1f),
                Brake = Math.Clamp(Safe(p.ReadSingle(PBrake)), 0f, 1f),
                Clutch = Math.Clamp(Safe(p.ReadSingle(PClutch)), 0f, 1f),
                SteeringAngleRad = Safe(p.ReadSingle(PSteerAngle)),
                FuelLevel = fuel, FuelLevelPct = maxFuel > 0 ? fuel / maxFuel : 0,
                LatAccel = Safe(p.ReadSingle(PAccG)) * 9.81f, VertAccel = Safe(p.ReadSingle(PAccG + 4)) * 9.81f,
                LongAccel = Safe(p.ReadSingle(PAccG + 8)) * 9.81f,
                VelocityX = Safe(p.ReadSingle(PLocalVelocity + 8)), VelocityY = Safe(p.ReadSingle(PLocalVelocity)),
                YawNorth = Safe(p.ReadSingle(PHeading)),
                AirTemp = Safe(p.ReadSingle(PAirTemp)), TrackTemp = Safe(p.ReadSingle(PRoadTemp)),
                BrakeBias = Safe(p.ReadSingle(PBrakeBias)) * 100f,
                DcTractionControl = Safe(p.ReadSingle(PTc)), DcAbs = Safe(p.ReadSingle(PAbs)),
                Lap = g.ReadInt32(GCompletedLaps) + 1,
                LapDistPct = Math.Clamp(Safe(g.ReadSingle(GNormalizedCarPosition)), 0f, 1f),
                CurrentLapTime = ms(GCurrentTime), LastLapTime = ms(GLastTime), BestLapTime = ms(GBestTime),
                SessionTimeRemain = Math.Max(0, Safe(g.ReadSingle(GSessionTimeLeft)) / 1000.0),
                SessionLapsTotal = g.ReadInt32(GNumberOfLaps),
                OnPitRoad = inPit, IsOnTrack = status == 2 && !inPit,
                PlayerCarIdx = 0, // AC publishes only the player's car
            };
            // Wheels run LF, RF, LR, RR, each float 4 bytes after the previous.
            for (int w = 0; w < 4; w++)
            {
                float inner = Safe(p.ReadSingle(PTyreTempI + w * 4)), mid = Safe(p.ReadSingle(PTyreTempM + w * 4)), outer = Safe(p.ReadSingle(PTyreTempO + w * 4));
                // A raw wear of 93 becomes 0.93; only one value exists per tyre, so all three
                // zones get it.
                float wear = Math.Clamp(Safe(p.ReadSingle(PTyreWear + w * 4)) / 100f, 0f, 1f);
                bool left = w % 2 == 0; // L/M/R are the car's left..right, so the outer edge is L on the left-hand tyres
                // For w = 0 (LF), TempL gets the outer reading and TempR the inner; for w = 1
                // (RF), TempL is inner and TempR outer.
                s.Tires[w] = new TelemetrySnapshot.TireInfo
                {
                    ColdPressure = Safe(p.ReadSingle(PWheelsPressure + w * 4)) * 6.894757f, // psi → kPa
                    TempL = left ? outer : inner, TempM = mid, TempR = left ? inner : outer,
                    WearL = wear, WearM = wear, WearR = wear,
                };
            }
            // The only car is the player at index 0; the overall position also fills
            // ClassPosition, and the surface is InPitStall whenever the pit flag is set.
            s.Cars = [new TelemetrySnapshot.CarState
            {
                Idx = 0, Position = g.ReadInt32(GPosition), ClassPosition = g.ReadInt32(GPosition), Lap = s.Lap, LapDistPct = s.LapDistPct,
                OnPitRoad = inPit, LastLapTime = s.LastLapTime, BestLapTime = s.BestLapTime, Rpm = s.Rpm, Gear = s.Gear,
                SteerRad = s.SteeringAngleRad, TrackSurface = inPit ? TrkLoc.InPitStall : TrkLoc.OnTrack,
            }];
            // Called on every delivered packet; the static strings are read each time, but the
            // meta object is rebuilt only on a change.
            RefreshMeta(g.ReadInt32(GSession));
            return s;
        }
        catch { Close(); return null; }
    }

    private void RefreshMeta(int session)
    {
        var st = _s!;
        string car = ReadWide(st, SCarModel, 33), trk = ReadWide(st, STrack, 33), cfg = ReadWide(st, STrackConfiguration, 33);
        string sessionType = session >= 0 && session < SessionTypes.Length ? SessionTypes[session] : "";
        // Track and configuration are compared as one "track/config" string and the session type
        // against the current meta, so a session switch alone also triggers a rebuild.
        if (car == _lastCar && trk + "/" + cfg == _lastTrack && sessionType == _meta.SessionType) return;
        _lastCar = car; _lastTrack = trk + "/" + cfg;
        // Shown in kilometres with two decimals, e.g. 5793 becomes "5.79 km"; a length of 1 or
        // less leaves the text empty.
        float len = st.ReadSingle(STrackSplineLength);
        string player = (ReadWide(st, SPlayerName, 33) + " " + ReadWide(st, SPlayerSurname, 33)).Trim();
        // A maximum of 1000 rpm or less is treated as unknown and stored as 0.
        int maxRpm = st.ReadInt32(SMaxRpm);
        _meta = new SessionMeta
        {
            TrackName = string.IsNullOrWhiteSpace(trk) ? "Assetto Corsa" : trk, TrackConfig = cfg,
            TrackLength = len > 1 ? $"{len / 1000.0:0.00} km" : "",
            EventType = "Assetto Corsa", SessionType = sessionType, PlayerName = player,
            CarRedline = maxRpm > 1000 ? maxRpm : 0,
            Drivers = [new SessionMeta.DriverMeta { CarIdx = 0, Name = player, CarName = car }],
        };
        // Bumping SessionVersion tells consumers that GetSessionMeta now returns a new object.
        SessionVersion++;
    }

    public SessionMeta GetSessionMeta() => _meta;
    public void SetSelectedOpponent(int carIdx) { } // AC has no in-sim camera jumps
    /// <summary>
    /// No differential data is read here, so callers always get null.
    /// </summary>
    public DifferentialTelemetry? GetDifferential() => null;
    public void Dispose() => Close();
}
