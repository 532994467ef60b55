using System.Diagnostics;
using System.IO.MemoryMappedFiles;

namespace IrSdk;

/// <summary>rFactor 2 via the rFactor2SharedMemoryMap plugin ($rFactor2SMMP_Telemetry$). Marshalled rF2Telemetry layout (1888 bytes/vehicle).</summary>
public sealed class Rf2TelemetrySource : ITelemetrySource
{
    public string Status { get; private set; } = "not connected";
    private const string TelemetryPage = "$rFactor2SMMP_Telemetry$";
    private const string ScoringPage = "$rFactor2SMMP_Scoring$";

    // rF2Telemetry layout (marshalled):
    private const int TVersionBegin = 0;
    /// <summary>
    /// The plugin writes matching begin and end version counters, and Poll only trusts a packet
    /// while the two are equal.
    /// </summary>
    private const int TVersionEnd = 4;
    private const int TNumVehicles = 12;     // int
    private const int TVehicles = 16;        // rF2VehicleTelemetry[]
    /// <summary>
    /// Vehicle i starts at 16 + i * 1888 bytes, so vehicle 2 starts at 3792.
    /// </summary>
    private const int TStride = 1888;        // sizeof(rF2VehicleTelemetry)

    // rF2VehicleTelemetry field offsets:
    private const int VLapNumber = 20;
    private const int VVehicleName = 32;     // char[64]
    private const int VTrackName = 96;       // char[64]
    private const int VPos = 160;            // rF2Vec3: pos
    private const int VLocalVel = 184;       // rF2Vec3
    private const int VLocalAccel = 208;     // rF2Vec3
    private const int VOri = 232;            // rF2Vec3[3] (row vectors)
    private const int VGear = 352;
    private const int VEngineRPM = 356;
    private const int VWaterTemp = 364;
    private const int VOilTemp = 372;
    private const int VThrottle = 388;
    private const int VBrake = 396;
    private const int VSteering = 404;
    private const int VClutch = 412;
    private const int VFuel = 524;
    private const int VMaxRPM = 532;
    /// <summary>
    /// Wheel w starts at 848 + w * 260 from the vehicle base, in the order LF, RF, LR, RR.
    /// </summary>
    private const int VWheels = 848;         // rF2Wheel[4], each Size=260
    private const int WheelSize = 260;
    // within rF2Wheel:
    private const int WBrakeTemp = 24;       // double (K)
    private const int WPressure = 120;       // double, KPa
    private const int WTemperature = 128;    // double[3] (K)
    private const int WWear = 152;           // double Wear 0..1

    // rF2Scoring layout:
    private const int STrackName = 12;       // char[64]
    private const int STrackLength = 100;    // double, metres
    private const int SNumVehicles = 116;    // int
    private const int SVehicles = 560;       // rF2VehicleScoring[]
    /// <summary>
    /// Scoring vehicle i starts at 560 + i * 584 bytes.
    /// </summary>
    private const int SStride = 584;         // sizeof(rF2VehicleScoring)
    private const int SVID = 0;
    private const int SVDriverName = 4;      // char[32]
    private const int SVTotalLaps = 100;     // short
    private const int SVLapDist = 104;       // double
    private const int SVBestLap = 144;       // double
    private const int SVLastLap = 168;       // double
    private const int SVIsPlayer = 196;      // byte
    private const int SVInPits = 198;        // byte
    private const int SVPlace = 199;         // byte
    private const int TVehID = 0;

    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private DateTime _lastOpenAttempt = DateTime.MinValue;
    private MemoryMappedFile? _tFile, _sFile;
    private MemoryMappedViewAccessor? _t, _s;
    private SessionMeta _meta = new();
    private string _lastCar = "", _lastTrack = "";
    private TelemetrySnapshot? _lastGood; // last good packet — kept when no valid packet is available yet
    private int _sessionVersion;
    private DateTime _lastAliveCheck = DateTime.MinValue;
    private bool _lastAlive = true;

    public bool IsConnected { get; private set; }
    public int SessionVersion => _sessionVersion;
    public string RawSessionYaml => ""; // rF2 has no YAML block

    private static readonly string[] SimProcessNames = new[] { "rFactor2" };

    /// <summary>
    /// The game process check for rF2: the plugin only publishes while the game rFactor2 process runs.
    /// No process list access -> we assume the sim is there.
    /// </summary>
    private bool SimAlive()
    {
        // The process list is checked at most once per second, and the cached result is returned
        // between checks.
        if ((DateTime.UtcNow - _lastAliveCheck).TotalSeconds < 1) return _lastAlive;
        _lastAliveCheck = DateTime.UtcNow;
        _lastAlive = false;
        foreach (var n in SimProcessNames)
            try { if (Process.GetProcessesByName(n).Length > 0) { _lastAlive = true; break; } }
            catch { _lastAlive = true; break; }
        return _lastAlive;
    }

    private bool EnsureOpen()
    {
        if (_t != null) return true;
        // Reopening is throttled to once per second, so polling while the sim is down does not
        // retry the mapping on every frame.
        if ((DateTime.UtcNow - _lastOpenAttempt).TotalSeconds < 1) return false;
        _lastOpenAttempt = DateTime.UtcNow;
        // names: normally without a prefix, sometimes under Global\ — try both spellings
        foreach (var prefix in new[] { "", @"Global\" })
        {
            try
            {
                // Failing to open telemetry under one prefix goes to catch, which closes any
                // partly opened handles before the next prefix is tried.
                _tFile = MemoryMappedFile.OpenExisting(prefix + TelemetryPage, MemoryMappedFileRights.Read);
                _t = _tFile.CreateViewAccessor(0, 0, MemoryMappedFileAccess.Read);
                try
                {
                    _sFile = MemoryMappedFile.OpenExisting(prefix + ScoringPage, MemoryMappedFileRights.Read);
                    _s = _sFile.CreateViewAccessor(0, 0, MemoryMappedFileAccess.Read);
                }
                catch { /* scoring is optional */ }
                IsConnected = true;
                Status = "connected";
                // Each reconnect raises SessionVersion, which tells consumers to re-read the
                // metadata.
                _sessionVersion++;
                return true;
            }
            catch { Close(); }
        }
        Status = "rFactor 2 not running (or the shared-memory plugin is not enabled)";
        return false;
    }

    private void Close()
    {
        _t?.Dispose(); _s?.Dispose(); _tFile?.Dispose(); _sFile?.Dispose();
        _t = null; _s = null; _tFile = null; _sFile = null;
        IsConnected = false;
    }

    /// <summary>
    /// NaN or infinite values from shared memory become 0, so they never reach the snapshot.
    /// </summary>
    private static float Safe(double d) => double.IsNaN(d) || double.IsInfinity(d) ? 0f : (float)d;

    private static string ReadAscii(MemoryMappedViewAccessor v, long offset, int max)
    {
        var sb = new System.Text.StringBuilder(max);
        for (int i = 0; i < max; i++)
        {
            byte b;
            // A read past the end of the view stops the string instead of throwing.
            try { b = v.ReadByte(offset + i); } catch { break; }
            if (b == 0) break;
            // Non-printable bytes are dropped, so a text field can come back shorter than its raw
            // bytes.
            if (b >= 32 && b < 127) sb.Append((char)b);
        }
        return sb.ToString().Trim();
    }

    public TelemetrySnapshot? Poll()
    {
        if (!EnsureOpen()) return null;
        if (!SimAlive())
        {
            // Close must come before the next EnsureOpen, which reopens only when _t is null.
            Close(); // closes the mmap handles too, so IsConnected drops to false
            Status = "rFactor 2 closed";
            return null;
        }
        try
        {
            var t = _t!;
            // version guard: versions at 0 and 4 equal → read a consistent packet
            bool consistent = false;
            // Spins at most 6 times, yielding the thread between tries, so a writer stuck
            // mid-update cannot block Poll.
            for (int spin = 0; spin < 6; spin++)
            {
                if (t.ReadInt32(TVersionBegin) == t.ReadInt32(TVersionEnd)) { consistent = true; break; }
                System.Threading.Thread.Sleep(0);
            }
            // Returns null before the first good packet has been stored.
            if (!consistent) return _lastGood; // in the middle of a write — hold the last good packet

            int count = t.ReadInt32(TNumVehicles);
            if (count <= 0) { Status = "connected - not on track"; return _lastGood; }
            Status = "connected";

            int playerIdx = FindPlayerScoringIndex(); // the scoring array position of the player rF2 (telemetry is indexed differently!)
            // Telemetry and scoring arrays are ordered differently, so the player's telemetry slot
            // is found by matching vehicle IDs.
            long b0 = FindPlayerTelemetryBase(t, count, playerIdx);

            double maxRpm = t.ReadDouble(b0 + VMaxRPM);
            var s = new TelemetrySnapshot
            {
                SessionTime = _clock.Elapsed.TotalSeconds,
                Rpm = Safe(t.ReadDouble(b0 + VEngineRPM)),
                Gear = t.ReadInt32(b0 + VGear),
                Throttle = Math.Clamp(Safe(t.ReadDouble(b0 + VThrottle)), 0f, 1f),
                Brake = Math.Clamp(Safe(t.ReadDouble(b0 + VBrake)), 0f, 1f),
                Clutch = 1f - Math.Clamp(Safe(t.ReadDouble(b0 + VClutch)), 0f, 1f), // rF2: 1 = clutch pressed → flip
                SteeringAngleRad = Math.Clamp(Safe(t.ReadDouble(b0 + VSteering)), -1f, 1f) * (float)Math.PI,
                FuelLevel = Safe(t.ReadDouble(b0 + VFuel)),
                WaterTemp = Safe(t.ReadDouble(b0 + VWaterTemp)), OilTemp = Safe(t.ReadDouble(b0 + VOilTemp)),
                Lap = t.ReadInt32(b0 + VLapNumber),
                PlayerCarIdx = playerIdx, // rF2's indexing: the player's scoring array slot
                DeltaValid = false,
            };
            // speed from the velocity vector: rF2's local coordinates are right/up/forward → forward = z, right = x; speed is the magnitude of all three
            double vx = t.ReadDouble(b0 + VLocalVel), vy = t.ReadDouble(b0 + VLocalVel + 8), vz = t.ReadDouble(b0 + VLocalVel + 16);
            s.SpeedMs = Safe(Math.Sqrt(vx * vx + vy * vy + vz * vz));
            // VelocityX is filled with the forward (z) component and VelocityY with the lateral
            // (x) component.
            s.VelocityX = Safe(vz); s.VelocityY = Safe(vx);
            s.LatAccel = Safe(t.ReadDouble(b0 + VLocalAccel));            // left(+)/right(-)
            s.VertAccel = Safe(t.ReadDouble(b0 + VLocalAccel + 8));
            s.LongAccel = Safe(t.ReadDouble(b0 + VLocalAccel + 16));      // forward(+)/backward(-)
            // compass heading: the forward axis is ori[2] (row) — the angle between x and z, mapped onto iRacing's 0=north convention
            double fx = t.ReadDouble(b0 + VOri + 2 * 24), fz = t.ReadDouble(b0 + VOri + 2 * 24 + 16);
            // Atan2(fx, fz) gives 0 when the car faces +z and grows toward +x.
            s.YawNorth = Safe(Math.Atan2(fx, fz));
            for (int w = 0; w < 4; w++)
            {
                long wb = b0 + VWheels + w * WheelSize;
                // For example, 353.15 K becomes 80 °C.
                float tc(double k) => Safe(k - 273.15); // Kelvin → Celsius
                float tl = tc(t.ReadDouble(wb + WTemperature)), tm = tc(t.ReadDouble(wb + WTemperature + 8)), tr = tc(t.ReadDouble(wb + WTemperature + 16));
                float wear = Math.Clamp(Safe(t.ReadDouble(wb + WWear)), 0f, 1f); // single wear value — all three columns get the same value
                s.Tires[w] = new TelemetrySnapshot.TireInfo { ColdPressure = Safe(t.ReadDouble(wb + WPressure)), TempL = tl, TempM = tm, TempR = tr, WearL = wear, WearM = wear, WearR = wear };
            }
            ReadScoring(s, playerIdx);
            RefreshMeta(t, b0, maxRpm, playerIdx);
            _lastGood = s;
            return s;
        }
        catch { Close(); Status = "rFactor 2 closed"; _lastGood = null; return null; } // invalid packet — if a new plugin instance comes, EnsureOpen reconnects
    }

    /// <summary>Scoring array position of the player → isMe.</summary>
    private int FindPlayerScoringIndex()
    {
        var sAcc = _s;
        if (sAcc == null) return 0;
        try
        {
            // The count is clamped to 0..128 so a corrupt value cannot read far past the array.
            int n = Math.Clamp(sAcc.ReadInt32(SNumVehicles), 0, 128);
            for (int i = 0; i < n; i++)
                if (sAcc.ReadByte(SVehicles + i * SStride + SVIsPlayer) != 0) return i;
        }
        catch { }
        // Slot 0 is used when there is no scoring page or no vehicle is flagged as the player.
        return 0;
    }

    /// <summary>The player's rF2Telemetry offset — by vehID, NOT by scoring index.</summary>
    private long FindPlayerTelemetryBase(MemoryMappedViewAccessor t, int count, int scoringIdx)
    {
        try
        {
            var sAcc = _s;
            if (sAcc != null)
            {
                // Reads the ID field at offset 0 of the scoring record, which is compared with
                // TVehID at offset 0 of each telemetry record.
                int playerID = sAcc.ReadInt32(SVehicles + scoringIdx * SStride);
                int n = Math.Min(count, 128);
                for (int i = 0; i < n; i++)
                {
                    long b = TVehicles + i * (long)TStride;
                    if (t.ReadInt32(b) == playerID) return b;
                }
            }
        }
        catch { }
        return TVehicles; // first vehicle as fallback
    }

    private void ReadScoring(TelemetrySnapshot s, int playerIdx)
    {
        var sAcc = _s;
        if (sAcc == null) { s.Cars = []; return; }
        try
        {
            int n = Math.Clamp(sAcc.ReadInt32(SNumVehicles), 0, 128);
            double trackLen = sAcc.ReadDouble(STrackLength);
            var cars = new List<TelemetrySnapshot.CarState>(n);
            for (int i = 0; i < n; i++)
            {
                long b = SVehicles + i * (long)SStride;
                double d = sAcc.ReadDouble(b + SVLapDist);
                // Distance becomes a 0..1 lap fraction; with a track length of 1 m or less the
                // fraction is 0. For example, 2500 m on a 5000 m track gives 0.5.
                float pct = trackLen > 1 ? (float)Math.Clamp(d / trackLen, 0, 1) : 0f;
                bool pit = sAcc.ReadByte(b + SVInPits) != 0;
                // no track surface in rF2 scoring — every car is reported as on track (3)
                cars.Add(new TelemetrySnapshot.CarState { Idx = i, Position = sAcc.ReadByte(b + SVPlace), Lap = sAcc.ReadInt16(b + SVTotalLaps), LapDistPct = pct, OnPitRoad = pit, LastLapTime = Safe(sAcc.ReadDouble(b + SVLastLap)), BestLapTime = Safe(sAcc.ReadDouble(b + SVBestLap)), TrackSurface = TrkLoc.OnTrack });
                if (i == playerIdx)
                {
                    s.LapDistPct = pct; s.OnPitRoad = pit; s.IsOnTrack = !pit;
                    s.LastLapTime = Safe(sAcc.ReadDouble(b + SVLastLap));
                    float bst = Safe(sAcc.ReadDouble(b + SVBestLap));
                    // A best lap that is not positive (no lap set yet) is reported as 0.
                    s.BestLapTime = bst > 0 ? bst : 0;
                }
            }
            s.Cars = cars.ToArray();
        }
        catch { s.Cars = []; }
    }

    private void RefreshMeta(MemoryMappedViewAccessor t, long b0, double maxRpm, int playerIdx)
    {
        try
        {
            string veh = ReadAscii(t, b0 + VVehicleName, 64);
            string trk = ReadAscii(t, b0 + VTrackName, 64);
            // Metadata is rebuilt only when the car or track name changes, so a driver change
            // alone does not refresh PlayerName.
            if (veh == _lastCar && trk == _lastTrack) return;
            _lastCar = veh; _lastTrack = trk;
            double trackLen = 0;
            try { if (_s != null) trackLen = _s.ReadDouble(STrackLength); } catch { }
            _meta = new SessionMeta
            {
                TrackName = string.IsNullOrWhiteSpace(trk) ? "rFactor 2" : trk,
                TrackLength = trackLen > 1 ? $"{trackLen / 1000.0:0.00} km" : "",
                EventType = "rFactor 2",
                PlayerName = _s != null ? ReadAscii(_s, SVehicles + playerIdx * SStride + SVDriverName, 32) : "",
                CarRedline = maxRpm > 1000 ? maxRpm : 0,
            };
            // Raising the version signals consumers that GetSessionMeta now returns new data.
            _sessionVersion++;
        }
        catch { }
    }

    public SessionMeta GetSessionMeta() => _meta;
    public void SetSelectedOpponent(int carIdx) { } // rF2 has no in-sim camera jumps
    public DifferentialTelemetry? GetDifferential() => null;
    public void Dispose() => Close();
}
