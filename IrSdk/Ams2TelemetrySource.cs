/*
 * Reads Automobilista 2's single shared-memory page and turns each completed, unseen write into a
 * TelemetrySnapshot. The snapshot holds the viewed car's telemetry plus one CarState per active
 * participant. Poll goes through EnsureOpen and SimAlive, each limited to once per second. It then
 * uses the sequence number to skip a page that is mid-write or already delivered, and skips
 * front-end states below 2. RefreshMeta rebuilds SessionMeta when car, track, session or
 * participant count changes, and _lastSeq is stored only after the whole read succeeds, so a
 * skipped or failed read leaves that write eligible for the next Poll.
 */
using System.Diagnostics;
using System.IO.MemoryMappedFiles;

namespace IrSdk;

/// <summary>Automobilista 2 via its "$pcars2$" shared memory (Project CARS 2 SharedMemory layout, natural alignment).</summary>
public sealed class Ams2TelemetrySource : ITelemetrySource
{
    private const string Page = "$pcars2$";

    private const int GameState = 8;             // 0 exited, 1 front end, 2 playing, 3 paused, 4 menu (time ticking), 5 restarting, 6 replay
    private const int SessionState = 12;         // 0 invalid, 1 practice, 2 test, 3 qualify, 4 formation lap, 5 race, 6 time attack
    private const int ViewedParticipant = 20, NumParticipants = 24;
    /// <summary>
    /// Participant record i starts at 28 + i × 100, e.g. slot 3 at byte 328; the P-prefixed offsets
    /// are relative to that start.
    /// </summary>
    private const int Participants = 28, PStride = 100; // ParticipantInfo[64]
    private const int PIsActive = 0, PName = 1, PLapDistance = 80, PRacePosition = 84, PLapsCompleted = 88, PCurrentLap = 92;
    /// <summary>
    /// The strings are 64-byte fields read by ReadAscii; TrackLength is a float in metres.
    /// </summary>
    private const int CarName = 6444, TrackLocation = 6576, TrackVariation = 6640, TrackLength = 6704; // char[64] strings, metres
    private const int BestLapTime = 6716, LastLapTime = 6720, CurrentTime = 6724, EventTimeRemaining = 6740; // seconds, -1 = unset
    private const int PitMode = 6808;            // 0 none, 1..5 in pit lane / box
    private const int OilTemp = 6820, OilPressureKPa = 6824, WaterTemp = 6828, FuelLevel = 6840 /* 0..1 */, FuelCapacity = 6844;
    private const int Speed = 6848, Rpm = 6852, MaxRpm = 6856, Brake = 6860, Throttle = 6864, Clutch = 6868, Steering = 6872, Gear = 6876;
    private const int Orientation = 6908, LocalVelocity = 6920, LocalAcceleration = 6956; // float[3]
    private const int TyreTemp = 7072, TyreWear = 7136;  // float[4] LF RF LR RR: °C, 0..1 worn
    private const int AmbientTemp = 7292, TrackTemp = 7296;
    private const int SequenceNumber = 7320;     // odd while the game writes
    private const int AirPressure = 7372;        // float[4] psi
    /// <summary>
    /// Per-participant arrays of 4-byte entries, with slot i at base + i × 4.
    /// </summary>
    private const int FastestLapTimes = 8944, LastLapTimes = 9200, PitModes = 9776, Speeds = 10800; // per participant [64]
    private const int BrakeBias = 19380;         // 0..1 front
    private const int TyreTempLeft = 20584, TyreTempCenter = 20600, TyreTempRight = 20616; // float[4] °C (AMS2 additions)
    private const int MaxParticipants = 64;

    /// <summary>
    /// Index 0 is the invalid state and maps to an empty session type; RefreshMeta also maps
    /// out-of-range values to empty.
    /// </summary>
    private static readonly string[] SessionTypes = ["", "Practice", "Test", "Qualify", "Formation Lap", "Race", "Time Attack"];

    /// <summary>
    /// SessionTime is seconds since this source was constructed, not a clock read from the game.
    /// </summary>
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private DateTime _lastOpenAttempt = DateTime.MinValue, _lastAliveCheck = DateTime.MinValue;
    private bool _lastAlive = true;
    private MemoryMappedFile? _file;
    private MemoryMappedViewAccessor? _v;
    private SessionMeta _meta = new();
    private string _lastKey = "";
    /// <summary>
    /// uint.MaxValue is odd, so it can never equal a sequence number that passed the odd check; it
    /// marks that nothing has been delivered yet.
    /// </summary>
    private uint _lastSeq = uint.MaxValue;

    public bool IsConnected { get; private set; }
    public int SessionVersion { get; private set; }
    public string RawSessionYaml => "";

    private bool SimAlive()
    {
        if ((DateTime.UtcNow - _lastAliveCheck).TotalSeconds < 1) return _lastAlive;
        _lastAliveCheck = DateTime.UtcNow;
        // Either executable name counts; a failing query counts as alive so the mapping is kept.
        try { _lastAlive = Process.GetProcessesByName("AMS2AVX").Length > 0 || Process.GetProcessesByName("AMS2").Length > 0; }
        catch { _lastAlive = true; }
        return _lastAlive;
    }

    private bool EnsureOpen()
    {
        if (_v != null) return true;
        if ((DateTime.UtcNow - _lastOpenAttempt).TotalSeconds < 1) return false;
        _lastOpenAttempt = DateTime.UtcNow;
        try
        {
            _file = MemoryMappedFile.OpenExisting(Page, MemoryMappedFileRights.Read);
            _v = _file.CreateViewAccessor(0, 0, MemoryMappedFileAccess.Read);
            IsConnected = true;
            // Reset so that the first complete write after a reopen is delivered.
            _lastSeq = uint.MaxValue;
            SessionVersion++;
            return true;
        }
        catch { Close(); return false; }
    }

    private void Close()
    {
        _v?.Dispose(); _file?.Dispose();
        _v = null; _file = null;
        IsConnected = false;
    }

    private static float Safe(float f) => float.IsFinite(f) ? f : 0f;
    /// <summary>
    /// Reads a float at a byte offset and maps NaN or infinity to 0.
    /// </summary>
    private float F(long off) => Safe(_v!.ReadSingle(off));
    /// <summary>
    /// Also turns the -1 "unset" marker and any other negative into 0.
    /// </summary>
    private float Time(long off) { float t = F(off); return t > 0 ? t : 0f; }

    /// <summary>
    /// Reads at most 64 bytes and stops at the first zero; only printable ASCII from 32 to 126 is
    /// kept, then the text is trimmed.
    /// </summary>
    private string ReadAscii(long offset)
    {
        var sb = new System.Text.StringBuilder(64);
        for (int i = 0; i < 64; i++)
        {
            byte b = _v!.ReadByte(offset + i);
            if (b == 0) break;
            if (b >= 32 && b < 127) sb.Append((char)b);
        }
        return sb.ToString().Trim();
    }

    public TelemetrySnapshot? Poll()
    {
        try
        {
            if (!EnsureOpen()) return null;
            if (!SimAlive()) { Close(); return null; } // the pages outlive the game while a reader holds them
            var v = _v!;
            uint seq = v.ReadUInt32(SequenceNumber);
            // odd = mid-write, equal = no new packet
            if ((seq & 1) != 0 || seq == _lastSeq) return null;
            int state = (int)v.ReadUInt32(GameState);
            if (state < 2) return null; // menus: no car on track

            // An oversized or negative count is clamped to 0..64 so the participant loops stay
            // inside the 64-slot array.
            int n = Math.Clamp(v.ReadInt32(NumParticipants), 0, MaxParticipants);
            int me = v.ReadInt32(ViewedParticipant);
            // An out-of-range viewed index falls back to slot 0.
            if (me < 0 || me >= MaxParticipants) me = 0;
            float trackLen = F(TrackLength), capacity = F(FuelCapacity), level = Math.Clamp(F(FuelLevel), 0f, 1f);
            // Lap fraction is lap distance over track length, e.g. 1,250 m on a 5,000 m track
            // gives 0.25; an unknown length of 1 or less gives 0.
            float pct(int i) => trackLen > 1 ? Math.Clamp(F(Participants + i * PStride + PLapDistance) / trackLen, 0f, 1f) : 0f;
            // Steering from -1..1 is scaled by π, so 0.5 gives about 1.571 rad. The fuel fraction
            // times capacity gives the fuel amount, and oil pressure in kPa divided by 100 gives
            // bar. VelocityX takes the scalar speed, VelocityY takes the first local-velocity
            // component, and Lap is the viewed participant's current lap.
            var s = new TelemetrySnapshot
            {
                SessionTime = _clock.Elapsed.TotalSeconds,
                SpeedMs = F(Speed), Rpm = F(Rpm), Gear = v.ReadInt32(Gear), // -1 R, 0 N, like iRacing
                Throttle = Math.Clamp(F(Throttle), 0f, 1f), Brake = Math.Clamp(F(Brake), 0f, 1f), Clutch = Math.Clamp(F(Clutch), 0f, 1f),
                SteeringAngleRad = Math.Clamp(F(Steering), -1f, 1f) * MathF.PI,
                FuelLevel = level * capacity, FuelLevelPct = level,
                OilTemp = F(OilTemp), OilPress = F(OilPressureKPa) / 100f, WaterTemp = F(WaterTemp), // kPa → bar
                LatAccel = F(LocalAcceleration), VertAccel = F(LocalAcceleration + 4), LongAccel = -F(LocalAcceleration + 8), // local z points rearward
                VelocityX = F(Speed), VelocityY = F(LocalVelocity),
                YawNorth = F(Orientation + 4),
                AirTemp = F(AmbientTemp), TrackTemp = F(TrackTemp),
                BrakeBias = F(BrakeBias) * 100f,
                Lap = (int)v.ReadUInt32(Participants + me * PStride + PCurrentLap), LapDistPct = pct(me),
                CurrentLapTime = Time(CurrentTime), LastLapTime = Time(LastLapTime), BestLapTime = Time(BestLapTime),
                SessionTimeRemain = Time(EventTimeRemaining),
                OnPitRoad = v.ReadUInt32(PitMode) != 0, PlayerCarIdx = me,
            };
            // Set after the initializer because it reads OnPitRoad; states 2, 3 and 4 count only
            // when not in the pit lane.
            s.IsOnTrack = !s.OnPitRoad && state is 2 or 3 or 4;
            for (int w = 0; w < 4; w++)
            {
                // Raw wear is the worn fraction, so it is inverted to make 1 mean unworn: 0.2 worn
                // becomes 0.8.
                float wear = 1f - Math.Clamp(F(TyreWear + w * 4), 0f, 1f), core = F(TyreTemp + w * 4);
                float l = F(TyreTempLeft + w * 4), m = F(TyreTempCenter + w * 4), r = F(TyreTempRight + w * 4);
                if (m == 0) l = m = r = core; // older layout without the per-zone temperatures
                s.Tires[w] = new TelemetrySnapshot.TireInfo
                {
                    ColdPressure = F(AirPressure + w * 4) * 6.894757f, // psi → kPa
                    TempL = l, TempM = m, TempR = r, WearL = wear, WearM = wear, WearR = wear,
                };
            }
            var cars = new List<TelemetrySnapshot.CarState>(n);
            for (int i = 0; i < n; i++)
            {
                long b = Participants + i * PStride;
                // Inactive slots are skipped, so a car's place in Cars can differ from its Idx,
                // which keeps the slot number.
                if (v.ReadByte(b + PIsActive) == 0) continue;
                bool pit = v.ReadUInt32(PitModes + i * 4) != 0;
                // Non-positive lap times are stored as -1 in CarState.
                float last = F(LastLapTimes + i * 4), best = F(FastestLapTimes + i * 4);
                // Only the viewed car gets RPM, gear and steering; any nonzero pit mode maps to
                // ApproachingPits.
                cars.Add(new TelemetrySnapshot.CarState
                {
                    Idx = i, Position = (int)v.ReadUInt32(b + PRacePosition), ClassPosition = (int)v.ReadUInt32(b + PRacePosition),
                    Lap = (int)v.ReadUInt32(b + PCurrentLap), LapDistPct = pct(i), OnPitRoad = pit,
                    LastLapTime = last > 0 ? last : -1, BestLapTime = best > 0 ? best : -1,
                    TrackSurface = pit ? TrkLoc.ApproachingPits : TrkLoc.OnTrack,
                    Rpm = i == me ? s.Rpm : 0, Gear = i == me ? s.Gear : 0, SteerRad = i == me ? s.SteeringAngleRad : 0,
                });
            }
            s.Cars = cars.ToArray();
            // RefreshMeta receives the same clamped n and me that built the snapshot.
            RefreshMeta(n, me, (int)v.ReadUInt32(SessionState));
            // Stored last, so an exception above reaches the catch before this line and the
            // sequence is not marked as delivered.
            _lastSeq = seq;
            return s;
        }
        catch { Close(); return null; }
    }

    private void RefreshMeta(int n, int me, int session)
    {
        string car = ReadAscii(CarName), trk = ReadAscii(TrackLocation), cfg = ReadAscii(TrackVariation);
        // The key includes session state and participant count, so a driver joining or leaving
        // also rebuilds the list.
        string key = $"{car}|{trk}|{cfg}|{session}|{n}";
        if (key == _lastKey) return;
        _lastKey = key;
        // A redline of 1000 rpm or less is stored as 0; length is formatted like "4.31 km" for
        // 4,309 m.
        float len = F(TrackLength), maxRpm = F(MaxRpm);
        var meta = new SessionMeta
        {
            TrackName = string.IsNullOrWhiteSpace(trk) ? "Automobilista 2" : trk, TrackConfig = cfg,
            TrackLength = len > 1 ? $"{len / 1000.0:0.00} km" : "",
            EventType = "Automobilista 2", SessionType = session >= 0 && session < SessionTypes.Length ? SessionTypes[session] : "",
            PlayerName = ReadAscii(Participants + me * PStride + PName),
            CarRedline = maxRpm > 1000 ? maxRpm : 0,
        };
        // Every slot below n is listed whatever its active flag; only the viewed car gets a car
        // name.
        for (int i = 0; i < n; i++)
            meta.Drivers.Add(new SessionMeta.DriverMeta { CarIdx = i, Name = ReadAscii(Participants + i * PStride + PName), CarName = i == me ? car : "" });
        // The new meta replaces the old one only after its driver list is complete.
        _meta = meta;
        SessionVersion++;
    }

    public SessionMeta GetSessionMeta() => _meta;
    public void SetSelectedOpponent(int carIdx) { } // no in-sim camera jumps
    /// <summary>
    /// No differential data is read here, so callers always get null.
    /// </summary>
    public DifferentialTelemetry? GetDifferential() => null;
    public void Dispose() => Close();
}
