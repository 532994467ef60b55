/*
 * Wraps an IrsdkReader as a telemetry source. Poll asks the reader for fresh data, and when there
 * is some, BuildSnapshot copies named channels into a TelemetrySnapshot, adding per-wheel tire
 * data and one CarState for each car whose lap distance is not negative. Session metadata comes
 * from the reader's YAML text: ParseSessionYaml turns it into a SessionMeta, and GetSessionMeta
 * caches the result by session-info version. The YAML helpers look up child nodes by key and fall
 * back to empty strings or zero when a key is missing or holds the wrong node type. Opponent
 * selection does nothing and differential data is always null.
 */
using YamlDotNet.RepresentationModel;

namespace IrSdk;

/// <summary>
/// iRacing via the IRSDK shared-memory reader.
/// </summary>
public sealed class LiveTelemetrySource : ITelemetrySource
{
    /// <summary>
    /// Owned by this instance and released in Dispose; the three properties below only forward its
    /// state.
    /// </summary>
    private readonly IrsdkReader _reader = new();
    private SessionMeta _meta = new();
    /// <summary>
    /// Starting at -1 makes the first GetSessionMeta call parse, unless the reader itself reports
    /// version -1; until then _meta stays an empty SessionMeta.
    /// </summary>
    private int _parsedSessionVersion = -1;

    public bool IsConnected => _reader.IsConnected;
    public int SessionVersion => _reader.SessionInfoVersion;
    public string RawSessionYaml => _reader.SessionInfoYaml;

    /// <summary>
    /// Null means the reader reported no new data, so callers must handle null rather than expect
    /// the previous snapshot.
    /// </summary>
    public TelemetrySnapshot? Poll() => _reader.Poll() ? BuildSnapshot(_reader) : null;

    /// <summary>
    /// Builds a snapshot from the current state of an IRSDK reader.
    /// </summary>
    public static TelemetrySnapshot BuildSnapshot(IrsdkReader reader)
    {
        // Static, so it needs only a reader and no instance state. Each property reads one named
        // channel; what an absent channel yields depends on the reader's Get methods.
        var s = new TelemetrySnapshot
        {
            SpeedMs = reader.GetFloat("Speed"), Rpm = reader.GetFloat("RPM"),
            Gear = reader.GetInt("Gear"), Throttle = reader.GetFloat("Throttle"),
            Brake = reader.GetFloat("Brake"),
            // iRacing's Clutch channel is inverted: 0 = fully engaged, 1 = pedal fully in. Flip to our 0 = out, 1 = in.
            Clutch = 1f - reader.GetFloat("Clutch"),
            SteeringAngleRad = reader.GetFloat("SteeringWheelAngle"),
            // iRacing's shift-light point, smoothed — the steering wheel's LEDs follow this (0..1 scale)
            ShiftIndicatorPct = reader.GetFloat("ShiftIndicatorPct"),
            Lap = reader.GetInt("Lap"), LapDistPct = reader.GetFloat("LapDistPct"),
            CurrentLapTime = reader.GetFloat("LapCurrentLapTime"), LastLapTime = reader.GetFloat("LapLastLapTime"), BestLapTime = reader.GetFloat("LapBestLapTime"),
            DeltaToSessionBest = reader.GetFloat("LapDeltaToSessionBestLap"), DeltaValid = reader.GetBool("LapDeltaToSessionBestLap_OK"),
            FuelLevel = reader.GetFloat("FuelLevel"), FuelLevelPct = reader.GetFloat("FuelLevelPct"), FuelUsePerHour = reader.GetFloat("FuelUsePerHour"),
            WaterTemp = reader.GetFloat("WaterTemp"), OilTemp = reader.GetFloat("OilTemp"), OilPress = reader.GetFloat("OilPress"), Voltage = reader.GetFloat("Voltage"),
            Lat = reader.GetDouble("Lat"), Lon = reader.GetDouble("Lon"),
            LatAccel = reader.GetFloat("LatAccel"), LongAccel = reader.GetFloat("LongAccel"),
            VelocityX = reader.GetFloat("VelocityX"), VelocityY = reader.GetFloat("VelocityY"), YawNorth = reader.GetFloat("YawNorth"),
            VertAccel = reader.GetFloat("VertAccel"),
            AirTemp = reader.GetFloat("AirTemp"), TrackTemp = reader.GetFloat("TrackTempCrew"),
            WindVel = reader.GetFloat("WindVel"), WindDir = reader.GetFloat("WindDir"), Skies = reader.GetInt("Skies"),
            Precipitation = reader.GetFloat("Precipitation"), TrackWetness = reader.GetInt("TrackWetness"),
            RelativeHumidity = reader.GetFloat("RelativeHumidity"), FogLevel = reader.GetFloat("FogLevel"),
            SessionTime = reader.GetDouble("SessionTime"), SessionTimeRemain = reader.GetDouble("SessionTimeRemain"),
            SessionLapsRemain = reader.GetInt("SessionLapsRemainEx"), SessionLapsTotal = reader.GetInt("SessionLapsTotal"),
            SessionTimeOfDay = reader.GetDouble("SessionTimeOfDay"), SessionState = reader.GetInt("SessionState"),
            SessionFlags = reader.GetInt("SessionFlags"), Incidents = reader.GetInt("PlayerCarMyIncidentCount"),
            OnPitRoad = reader.GetBool("OnPitRoad"), IsOnTrack = reader.GetBool("IsOnTrack"), PlayerCarIdx = reader.GetInt("PlayerCarIdx"),
            CarLeftRight = reader.GetInt("CarLeftRight"),
            PitSvFlags = reader.GetInt("PitSvFlags"), PitSvFuel = reader.GetFloat("PitSvFuel"),
            PitRepairLeft = reader.GetFloat("PitRepairLeft"), PitOptRepairLeft = reader.GetFloat("PitOptRepairLeft"),
            FastRepairAvailable = reader.GetInt("FastRepairAvailable"), FastRepairUsed = reader.GetInt("FastRepairUsed"),
            PitstopActive = reader.GetBool("PitstopActive"),
            BrakeBias = reader.GetFloat("dcBrakeBias"), DcTractionControl = reader.GetFloat("dcTractionControl"),
            DcAbs = reader.GetFloat("dcABS"),
            DiskLoggingActive = reader.GetBool("IsDiskLoggingActive"),
        };
        // These arrays are filled in place, so the snapshot must already hold at least four slots,
        // in the order LF, RF, LR, RR, matching the wheel prefixes below.
        s.PitSvPressures[0] = reader.GetFloat("PitSvLFP"); s.PitSvPressures[1] = reader.GetFloat("PitSvRFP");
        s.PitSvPressures[2] = reader.GetFloat("PitSvLRP"); s.PitSvPressures[3] = reader.GetFloat("PitSvRRP");
        // Each prefix is joined to a suffix to form the channel name, e.g. "LF" + "tempCL" gives
        // "LFtempCL".
        var wheels = new[] { "LF", "RF", "LR", "RR" };
        for (int w = 0; w < 4; w++)
        {
            var p = wheels[w];
            s.Tires[w] = new TelemetrySnapshot.TireInfo
            {
                ColdPressure = reader.GetFloat(p + "coldPressure"),
                TempL = reader.GetFloat(p + "tempCL"), TempM = reader.GetFloat(p + "tempCM"), TempR = reader.GetFloat(p + "tempCR"),
                WearL = reader.GetFloat(p + "wearL"), WearM = reader.GetFloat(p + "wearM"), WearR = reader.GetFloat(p + "wearR"),
            };
        }

        // Proximity — only cars that are on track (LapDistPct >= 0)
        var pos = reader.GetIntArray("CarIdxPosition"); var cpos = reader.GetIntArray("CarIdxClassPosition");
        // The per-car arrays can differ in length; lapPct sets the loop count and every other
        // array is bounds-checked before indexing.
        var carLap = reader.GetIntArray("CarIdxLap"); var lapPct = reader.GetFloatArray("CarIdxLapDistPct");
        var onPit = reader.GetBoolArray("CarIdxOnPitRoad"); var lastLap = reader.GetFloatArray("CarIdxLastLapTime");
        var best = reader.GetFloatArray("CarIdxBestLapTime"); var f2 = reader.GetFloatArray("CarIdxF2Time");
        var estTime = reader.GetFloatArray("CarIdxEstTime"); var rpm = reader.GetFloatArray("CarIdxRPM");
        var gear = reader.GetIntArray("CarIdxGear"); var steer = reader.GetFloatArray("CarIdxSteer"); var surface = reader.GetIntArray("CarIdxTrackSurface");
        var cars = new List<TelemetrySnapshot.CarState>();
        // Example: with 64 lap-distance entries but only 10 position entries, car 20 still gets
        // added, with Position 0.
        for (int i = 0; i < lapPct.Length; i++)
        {
            // Skipped cars leave gaps, so Idx keeps the channel index and Cars[k].Idx need not
            // equal k.
            if (lapPct[i] < 0) continue; // not on track
            // Defaults for a short array are -1 for lap times, NotInWorld for the surface and 0 or
            // false for the rest.
            cars.Add(new TelemetrySnapshot.CarState
            {
                Idx = i, Position = i < pos.Length ? pos[i] : 0, ClassPosition = i < cpos.Length ? cpos[i] : 0,
                Lap = i < carLap.Length ? carLap[i] : 0, LapDistPct = lapPct[i], OnPitRoad = i < onPit.Length && onPit[i],
                LastLapTime = i < lastLap.Length ? lastLap[i] : -1, BestLapTime = i < best.Length ? best[i] : -1,
                GapToLeader = i < f2.Length ? f2[i] : 0, EstTime = i < estTime.Length ? estTime[i] : 0,
                Rpm = i < rpm.Length ? rpm[i] : 0, Gear = i < gear.Length ? gear[i] : 0,
                SteerRad = i < steer.Length ? steer[i] : 0, TrackSurface = i < surface.Length ? surface[i] : TrkLoc.NotInWorld,
            });
        }
        // Replaces the snapshot's car array with only the cars that passed the filter.
        s.Cars = cars.ToArray();
        return s;
    }

    // In-sim controls aren't available on iRacing.
    public void SetSelectedOpponent(int carIdx) { }

    // SessionInfo YAML is parsed only when the version changes (it's large).
    public SessionMeta GetSessionMeta()
    {
        // The cache key is only the session-info version. SessionNum is read only when a parse
        // happens, so the chosen session follows its value at that moment.
        if (_parsedSessionVersion == _reader.SessionInfoVersion) return _meta;
        _parsedSessionVersion = _reader.SessionInfoVersion;
        // The new SessionMeta replaces the old object instead of updating it, so callers holding
        // the old one keep stale data.
        _meta = ParseSessionYaml(_reader.SessionInfoYaml, _reader.GetInt("SessionNum"));
        return _meta;
    }

    /// <summary>
    /// Missing sections and fields leave SessionMeta defaults in place, and any parse error returns
    /// whatever was filled in before the failure. <paramref name="sessionNum"/> is the running
    /// session (the SessionNum channel); -1 when it is not known.
    /// </summary>
    public static SessionMeta ParseSessionYaml(string yamlText, int sessionNum = -1)
    {
        // Created before the try so that fields set before an exception survive the empty catch
        // and are returned.
        var meta = new SessionMeta();
        if (string.IsNullOrWhiteSpace(yamlText)) return meta;
        try
        {
            var yaml = new YamlStream();
            yaml.Load(new StringReader(yamlText));
            // Throws if there is no document or the root is not a mapping; the catch then returns
            // the empty meta.
            var root = (YamlMappingNode)yaml.Documents[0].RootNode;

            if (TryMap(root, "WeekendInfo", out var wk))
            {
                meta.TrackName = Scalar(wk, "TrackDisplayName");
                meta.TrackConfig = Scalar(wk, "TrackConfigName");
                meta.TrackLength = Scalar(wk, "TrackLengthOfficial");
                meta.EventType = Scalar(wk, "EventType");
                // A missing or non-integer TrackID leaves 0.
                meta.TrackId = int.TryParse(Scalar(wk, "TrackID"), out var tid) ? tid : 0;
            }
            // Sessions is a sequence (practice 1, practice 2, qualify, race...) — take the running one by its SessionNum, else the latest entry
            if (TryMap(root, "SessionInfo", out var si) && si.Children.TryGetValue(new YamlScalarNode("Sessions"), out var secNode)
                && secNode is YamlSequenceNode secs && secs.Children.Count > 0
                && (secs.Children.OfType<YamlMappingNode>().FirstOrDefault(x => int.TryParse(Scalar(x, "SessionNum"), out var n) && n == sessionNum)
                    ?? secs.Children[secs.Children.Count - 1]) is YamlMappingNode sess)
                meta.SessionType = Scalar(sess, "SessionType");
            // Setup values are appended as slash-separated key paths; see FlattenSetup.
            if (TryMap(root, "CarSetup", out var cs)) FlattenSetup(cs, "", meta.SetupItems);
            if (TryMap(root, "DriverInfo", out var drv))
            {
                // Num strips a " rpm" suffix, so values written with units still parse; a missing
                // key gives 0.
                meta.CarIdleRpm = Num(drv, "DriverCarIdleRPM"); meta.CarRedline = Num(drv, "DriverCarRedLine");
                meta.SlFirstRpm = Num(drv, "DriverCarSLFirstRPM"); meta.SlShiftRpm = Num(drv, "DriverCarSLShiftRPM");
                meta.SlLastRpm = Num(drv, "DriverCarSLLastRPM"); meta.SlBlinkRpm = Num(drv, "DriverCarSLBlinkRPM");
                // 0 here also turns off the user-id match for the player name further down.
                meta.PlayerUserId = int.TryParse(Scalar(drv, "DriverUserID"), out var uid) ? uid : 0;
            }
            // Names live in DriverInfo.Drivers (CarIdx↔Name)
            if (TryMap(root, "DriverInfo", out var drv2) && drv2.Children.TryGetValue(new YamlScalarNode("Drivers"), out var drivers)
                && drivers is YamlSequenceNode dseq)
            {
                // Entries that are not mappings are ignored.
                foreach (var dm in dseq.Children.OfType<YamlMappingNode>())
                {
                    // Only the exact text "1" skips an entry; any other value, including a missing
                    // key, keeps it.
                    if (Scalar(dm, "CarIsPaceCar") == "1") continue; // skip pace cars
                    meta.Drivers.Add(new SessionMeta.DriverMeta
                    {
                        CarIdx = int.TryParse(Scalar(dm, "CarIdx"), out var ci) ? ci : -1,
                        UserId = int.TryParse(Scalar(dm, "UserID"), out var ui) ? ui : 0,
                        Name = Scalar(dm, "UserName"), CarNumber = Scalar(dm, "CarNumber").Trim('"'),
                        CarName = Scalar(dm, "CarScreenNameShort"), CarClass = Scalar(dm, "CarClassShortName"),
                        IRating = int.TryParse(Scalar(dm, "IRating"), out var ir) ? ir : 0, License = Scalar(dm, "LicString"),
                    });
                }
                // player name: the DriverUserID match, else the DriverCarIdx entry
                var myIdx = int.TryParse(Scalar(drv2, "DriverCarIdx"), out var di) ? di : -1;
                // Example: with DriverUserID absent, PlayerUserId is 0, the first lookup never
                // matches, and the name comes from the entry whose CarIdx equals DriverCarIdx; if
                // that fails too, it is "".
                meta.PlayerName = meta.Drivers.FirstOrDefault(x => meta.PlayerUserId > 0 && x.UserId == meta.PlayerUserId)?.Name
                                  ?? meta.Drivers.FirstOrDefault(x => x.CarIdx == myIdx)?.Name ?? "";
            }
        }
        catch { /* metadata is best-effort */ }
        // Reached on success and after a caught error alike.
        return meta;
    }

    /// <summary>
    /// Walks mappings depth-first and writes one entry per non-blank scalar, keyed by the joined
    /// path. Example: {A: {B: x}} gives "A/B" = x. Non-scalar keys become "?", sequences and blank
    /// scalars are dropped, and UpdateCount is skipped at every level.
    /// </summary>
    private static void FlattenSetup(YamlMappingNode node, string prefix, List<KeyValuePair<string, string>> items)
    {
        foreach (var kv in node.Children)
        {
            var key = (kv.Key as YamlScalarNode)?.Value ?? "?";
            if (key == "UpdateCount") continue;
            var path = prefix.Length == 0 ? key : prefix + "/" + key;
            if (kv.Value is YamlMappingNode m) { FlattenSetup(m, path, items); continue; }
            if (kv.Value is YamlScalarNode sc && !string.IsNullOrWhiteSpace(sc.Value)) items.Add(new(path, sc.Value));
        }
    }

    /// <summary>
    /// Checks both that the key exists and that its node is a mapping; a scalar or sequence under
    /// the key counts as absent.
    /// </summary>
    private static bool TryMap(YamlMappingNode parent, string key, out YamlMappingNode map)
    {
        // Only meaningful when the method returns true; on false, map holds null despite the
        // non-nullable type.
        map = null!;
        // The assignment inside the condition stores m, and its null test is always true once m
        // matched.
        return parent.Children.TryGetValue(new YamlScalarNode(key), out var n) && n is YamlMappingNode m && (map = m) != null;
    }
    /// <summary>
    /// Returns "" for a missing key, a non-scalar node or a null value, so callers can Trim or
    /// TryParse the result without null checks.
    /// </summary>
    private static string Scalar(YamlMappingNode map, string key) =>
        map.Children.TryGetValue(new YamlScalarNode(key), out var n) && n is YamlScalarNode s ? s.Value ?? "" : "";
    /// <summary>
    /// Example: "7500.000 rpm" becomes "7500.000" and then 7500. Invariant culture keeps '.' as the
    /// decimal point whatever the machine's locale; unparseable text gives 0.
    /// </summary>
    private static double Num(YamlMappingNode map, string key)
    {
        return double.TryParse(Scalar(map, key).Replace(" rpm", "").Trim(), System.Globalization.NumberStyles.Float,
                   System.Globalization.CultureInfo.InvariantCulture, out var d) ? d : 0;
    }

    /// <summary>
    /// Callers get null rather than an empty object.
    /// </summary>
    public DifferentialTelemetry? GetDifferential() => null; // no differential channels in iRacing

    /// <summary>
    /// Disposing the source releases the reader, after which Poll and the properties go through a
    /// disposed reader.
    /// </summary>
    public void Dispose() => _reader.Dispose();
}
