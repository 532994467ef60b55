/*
 * Generates a synthetic race so consumers get data without a sim running. Twelve cars, the first
 * being the player, advance around a closed lap at fixed per-car paces drawn once from a seeded
 * random generator. Each Poll moves every car by the wall-clock time since the last poll and
 * derives the player's pedals, speed, gear and rpm from a periodic corner profile of lap position.
 * It then ranks the field by laps plus lap fraction. GetSessionMeta describes the same cars and
 * flips a few setup values each time SessionVersion ticks.
 */
namespace IrSdk;

/// <summary>
/// Synthetic data source so the UI can be developed and demonstrated without iRacing running.
/// Simulates a player car plus 11 rivals on a fixed-circumference oval track.
/// </summary>
public sealed class DemoTelemetrySource : ITelemetrySource
{
    private double _t;

    // Public API
    public bool IsConnected => true;
    /// <summary>
    /// Ticks once every 20 s of wall time; for example, 45 s after start gives 1 + 2 = 3.
    /// </summary>
    public int SessionVersion => 1 + (int)((DateTime.UtcNow - _start).TotalSeconds / 20);
    public string RawSessionYaml => "";

    // Internal state
    private readonly double[] _carPct = new double[Names.Length];
    /// <summary>
    /// Pace is in laps per second, so 1 / pace is the lap time in seconds.
    /// </summary>
    private readonly double[] _carPace = new double[Names.Length];
    private readonly float[] _carBest = new float[Names.Length];
    private readonly float[] _carLast = new float[Names.Length];
    private readonly int[] _carLap = new int[Names.Length];
    /// <summary>
    /// The fixed seed makes every run start from the same grid positions, paces and lap times.
    /// </summary>
    private readonly Random _rng = new(42);
    private float _fuel = 42f;
    private readonly DateTime _start = DateTime.UtcNow;
    private double _lastPollT;
    private int _incidents;

    public DemoTelemetrySource()
    {
        for (int i = 0; i < Names.Length; i++)
        {
            _carPct[i] = _rng.NextDouble();
            // Car i laps in about 95 + 0.9·i seconds plus up to 2 s of random spread, so later
            // entries tend to be slower. The best lap sits up to 0.8 s under that time, and the
            // last lap up to 1.2 s over the best.
            _carPace[i] = 1.0 / (95 + i * 0.9 + _rng.NextDouble() * 2.0);
            _carBest[i] = (float)(1.0 / _carPace[i] - _rng.NextDouble() * 0.8);
            _carLast[i] = _carBest[i] + (float)_rng.NextDouble() * 1.2f;
            _carLap[i] = 3;
        }
        // The player's pace is overridden to a 96.5 s lap only after the loop, so its best and
        // last times still come from the random pace drawn above.
        _carPace[0] = 1.0 / 96.5; // the player
    }

    public TelemetrySnapshot Poll()
    {
        _t = (DateTime.UtcNow - _start).TotalSeconds;
        double dt = _t - _lastPollT;
        // Calls less than 4 ms apart return null without advancing anything, which caps updates at
        // about 250 per second.
        if (dt < 0.004) return null! ;
        _lastPollT = _t;

        for (int i = 0; i < Names.Length; i++)
        {
            _carPct[i] += _carPace[i] * dt;
            // The overshoot past 1.0 is kept when wrapping. Each completed lap gets a new last
            // time of the nominal lap ±0.75 s, which replaces the best when quicker.
            if (_carPct[i] >= 1.0)
            {
                _carPct[i] -= 1.0;
                _carLap[i]++;
                _carLast[i] = (float)(1.0 / _carPace[i] + (_rng.NextDouble() - 0.5) * 1.5);
                if (_carLast[i] < _carBest[i]) _carBest[i] = _carLast[i];
            }
        }

        double pct = _carPct[0];
        // Gives a corner intensity c between 0 and 1 as a product of two sines, with negative
        // values clipped to zero. At c = 0.5, throttle is 1 − 0.8 = 0.2, brake is 0.95 − 0.75 =
        // 0.2, and speed is 41.5 m/s before the ±4 ripple. Braking starts only once c passes about
        // 0.39.
        double corner = Math.Max(0, Math.Sin(pct * Math.PI * 6) * Math.Sin(pct * Math.PI * 2 + 0.7));
        float throttle = (float)Math.Clamp(1 - corner * 1.6, 0, 1);
        float brake = (float)Math.Clamp(corner * 1.9 - 0.75, 0, 1);
        float speed = (float)(58 - corner * 33 + Math.Sin(pct * Math.PI * 4) * 4);
        // Gear steps every 11.5 m/s, clamped to 1–6; for example, 41.5 m/s gives 1 + 3 = 4.
        int gear = Math.Clamp(1 + (int)(speed / 11.5f), 1, 6);
        // Rpm follows a sawtooth over speed in km/h that repeats every 42 km/h across 1800–7000.
        // Throttle adds up to 800 on top, and the total is capped at 7400.
        float rpm = 1800 + (speed * 3.6f % 42) / 42f * 5200 + throttle * 800;
        if (rpm > 7400) rpm = 7400;
        _fuel = Math.Max(0, _fuel - (float)(dt * 0.028));
        if (_t > 40 && _incidents == 0) _incidents = 1; // a little scripted drama

        // Nearby R/R
        bool carLeft = false, carRight = false;
        for (int i = 1; i < Names.Length; i++)
        {
            double d = _carPct[i] - pct;
            // Wraps the lap-fraction difference into −0.5..0.5 so cars on either side of the start
            // line still count as near. A threshold of 0.0018 lap is about 7 m on the meta's 4.02
            // km track, and even-indexed rivals count as left, odd ones as right.
            if (d > 0.5) d -= 1; else if (d < -0.5) d += 1;
            if (Math.Abs(d) < 0.0018)
            {
                if (i % 2 == 0) carLeft = true; else carRight = true;
            }
        }
        int carLeftRight = carLeft && carRight ? 4
            : carLeft ? 2
            : carRight ? 3
            : 1;

        // Sorts by laps plus lap fraction, so position 1 is the car furthest along; posOf maps a
        // car index to its 1-based position.
        var order = Enumerable.Range(0, Names.Length)
            .OrderByDescending(i => _carLap[i] + _carPct[i]).ToArray();
        var posOf = new int[Names.Length];
        for (int o = 0; o < order.Length; o++) posOf[order[o]] = o + 1;
        double leaderTotal = _carLap[order[0]] + _carPct[order[0]];

        // Most fields are constants or slow sine drifts over session time. Lat/Lon repeat the
        // TrackPos formula at the player's lap position, and the shift indicator ramps from 0 at
        // 6600 rpm to 1 at 7400.
        var s = new TelemetrySnapshot
        {
            Demo = true,
            SpeedMs = speed,
            Rpm = rpm,
            Gear = gear,
            Throttle = throttle,
            Brake = brake,
            Clutch = 0f,
            SteeringAngleRad = (float)(Math.Sin(pct * Math.PI * 6) * 0.9 * corner),
            ShiftIndicatorPct = MathF.Min(1f, MathF.Max(0f, (rpm - 6600f) / 800f)),
            Lap = _carLap[0],
            LapDistPct = (float)pct,
            CurrentLapTime = (float)(pct / _carPace[0]),
            LastLapTime = _carLast[0],
            BestLapTime = _carBest[0],
            DeltaToSessionBest = (float)(Math.Sin(_t * 0.21) * 0.9),
            DeltaValid = true,
            FuelLevel = _fuel,
            FuelLevelPct = _fuel / 60f,
            FuelUsePerHour = 181.75337f,
            Lat = 47.0 + 0.01 * (Math.Sin(pct * Math.PI * 2) + 0.25 * Math.Sin(pct * Math.PI * 6 + 1.2)),
            Lon = -122.0 + 0.013 * (Math.Cos(pct * Math.PI * 2) + 0.35 * Math.Cos(pct * Math.PI * 4 + 0.6)),
            LatAccel = (float)(Math.Sin(pct * Math.PI * 6) * corner * 2.6 * 9.81),
            LongAccel = (brake > 0.05f ? -brake * 2.2f : throttle * 0.9f) * 9.81f,
            VelocityX = speed,
            VelocityY = 0,
            YawNorth = DemoHeading(pct),
            VertAccel = 9.81f,
            WaterTemp = 88 + (float)Math.Sin(_t * 0.05) * 3,
            OilTemp = 104 + (float)Math.Sin(_t * 0.04) * 4,
            OilPress = 5.6f,
            Voltage = 13.8f,
            AirTemp = 21,
            TrackTemp = 31,
            WindVel = 3.4f + (float)Math.Sin(_t * 0.07) * 1.2f,
            WindDir = (float)((_t * 0.015) % (2 * Math.PI)),
            Skies = 1,
            Precipitation = 0,
            TrackWetness = 1,
            RelativeHumidity = 0.48f,
            FogLevel = 0,
            SessionTime = _t,
            SessionTimeRemain = Math.Max(0, 3600 - _t),
            SessionTimeOfDay = 48600 + _t,
            SessionState = 4,
            SessionFlags = 4,
            Incidents = _incidents,
            OnPitRoad = false,
            IsOnTrack = true,
            PlayerCarIdx = 0,
            CarLeftRight = carLeftRight,
            PitSvFlags = 19,
            PitSvFuel = 20,
            PitSvPressures = [165, 165, 158, 158],
            PitRepairLeft = 0,
            PitOptRepairLeft = (_t > 60) ? 4.5f : 0,
            FastRepairAvailable = 1,
            FastRepairUsed = 0,
            PitstopActive = false,
            BrakeBias = 54.2f + (float)Math.Sin(_t * 0.03) * 0.4f,
            DcTractionControl = 3,
            DcAbs = 2
        };

        for (int i = 0; i < 4; i++)
        {
            // Indices 0 and 1 get the front offsets, which run cooler than the rears.
            bool fronts = i == 0 || i == 1;
            s.Tires[i] = new TelemetrySnapshot.TireInfo
            {
                ColdPressure = 165,
                TempL = 82 + (fronts ? 4 : 9) + (float)Math.Sin(_t * 0.1 + i) * 2,
                TempM = 88 + (fronts ? 3 : 7),
                TempR = 92 + (fronts ? 1 : 6),
                WearL = 0.97f, WearM = 0.96f, WearR = 0.95f
            };
        }

        // Each car reuses the player's corner, speed and gear formulas at its own lap position,
        // with 700 × (1 − c) taking the place of the throttle term in rpm.
        s.Cars = Enumerable.Range(0, Names.Length).Select(i =>
        {
            double p = _carPct[i];
            double c = Math.Max(0, Math.Sin(p * Math.PI * 6) * Math.Sin(p * Math.PI * 2 + 0.7));
            float sp = (float)(58 - c * 33 + Math.Sin(p * Math.PI * 4) * 4);
            int g = Math.Clamp(1 + (int)(sp / 11.5f), 1, 6);
            float r = MathF.Min(7400f, 1800 + (sp * 3.6f % 42) / 42f * 5200 + (float)(1 - c) * 700);
            // GapToLeader converts the lap deficit into seconds at this car's own pace. For
            // example, a leader at 5.30 laps and this car at 5.10 with a 97 s lap gives 0.2 × 97 =
            // 19.4 s, and the leader itself gets 0.
            return new TelemetrySnapshot.CarState
            {
                Idx = i,
                Position = posOf[i],
                ClassPosition = posOf[i],
                Lap = _carLap[i],
                LapDistPct = (float)p,
                OnPitRoad = false,
                LastLapTime = _carLast[i],
                BestLapTime = _carBest[i],
                GapToLeader = (float)((leaderTotal - (_carLap[i] + p)) / _carPace[i]),
                EstTime = (float)(p / _carPace[i]),
                Rpm = r,
                Gear = g,
                SteerRad = (float)(Math.Sin(p * Math.PI * 6) * 0.9 * c),
                TrackSurface = TrkLoc.OnTrack
            };
        }).ToArray();

        return s;
    }

    /// <summary>Approximate heading of the synthetic track, north=0, clockwise positive.</summary>
    private static float DemoHeading(double pct)
    {
        // Takes a finite difference over ±0.001 of a lap; fractions below 0 or above 1 work
        // because TrackPos is periodic.
        var (lat0, lon0) = TrackPos(pct - 0.001);
        var (lat1, lon1) = TrackPos(pct + 0.001);
        // Longitude degrees are scaled by cos(latitude) so east and north steps are comparable.
        // Atan2(east, north) then gives a bearing from north that is positive clockwise.
        double kLon = (lon1 - lon0) * Math.Cos(47.0 * Math.PI / 180);
        double kLat = lat1 - lat0;
        return (float)Math.Atan2(kLon, kLat);
    }

    public SessionMeta GetSessionMeta()
    {
        var meta = new SessionMeta
        {
            TrackName = "Demo Raceway",
            TrackConfig = "Grand Prix",
            TrackLength = "4.02 km",
            EventType = "Race",
            SessionType = "Race",
            Demo = true,
            CarIdleRpm = 1200,
            CarRedline = 7400,
            SlFirstRpm = 5800,
            SlShiftRpm = 6900,
            SlLastRpm = 7200,
            SlBlinkRpm = 7300
        };
        for (int i = 0; i < Names.Length; i++)
            meta.Drivers.Add(new SessionMeta.DriverMeta
            {
                CarIdx = i,
                Name = Names[i],
                CarNumber = (i + 1).ToString(),
                CarName = "Demo GT3",
                CarClass = "GT3",
                IRating = 3200 - i * 140,
                License = "A 3.7"
            });

        // Alternates on each SessionVersion tick; for example, version 3 gives the 5 / 7 deg /
        // 54.8% values and version 4 the other set.
        bool alt = SessionVersion % 2 == 0;
        meta.SetupItems.AddRange([
            new("Tires/LF/ColdPressure", "165 kPa"),
            new("Tires/RF/ColdPressure", "165 kPa"),
            new("Tires/LR/ColdPressure", "158 kPa"),
            new("Tires/RR/ColdPressure", "158 kPa"),
            new("Chassis/Front/RideHeight", "54 mm"),
            new("Chassis/Front/SpringRate", "95 N/mm"),
            new("Chassis/Front/AntiRollBar", "3"),
            new("Chassis/Rear/RideHeight", "71 mm"),
            new("Chassis/Rear/SpringRate", "110 N/mm"),
            new("Chassis/Rear/AntiRollBar", alt ? "4" : "5"),
            new("Aero/RearWingAngle", alt ? "6 deg" : "7 deg"),
            new("Brakes/BrakeBias", alt ? "54.2%" : "54.8%"),
        ]);
        return meta;
    }

    /// <summary>
    /// Its length sizes every per-car array and sets the car count, and entry 0 is the player.
    /// </summary>
    private static readonly string[] Names =
        "You (Demo),A. Senna,N. Lauda,M. Andretti,J. Villeneuve,D. Earnhardt,S. McQueen,C. Chapman,B. Vukovich,T. Brooks,P. Hill,J. Clark"
            .Split(',');

    /// <summary>Position on the synthetic track for a lap fraction.</summary>
    internal static (double Lat, double Lon) TrackPos(double p) =>
        (47.0 + 0.010 * (Math.Sin(p * Math.PI * 2) + 0.25 * Math.Sin(p * Math.PI * 6 + 1.2)),
         -122.0 + 0.013 * (Math.Cos(p * Math.PI * 2) + 0.35 * Math.Cos(p * Math.PI * 4 + 0.6)));

    /// <summary>
    /// Does nothing, since this source computes no differential of its own.
    /// </summary>
    public void SetSelectedOpponent(int carIdx) { }

    public DifferentialTelemetry GetDifferential() => null!;

    public void Dispose()
    {
    }
}
