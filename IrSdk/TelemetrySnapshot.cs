/*
 * One flat, mutable sample of telemetry. It covers driver inputs, engine, lap timing, fuel,
 * motion, weather, session state, pit service, tires and the state of every car. TelemetryRecorder
 * writes each sample as one JSON line, and ReplayTelemetrySource reads those lines back, so the
 * property names and types define that file format. Replay sources return the same instance from
 * more than one Poll and set Demo on it.
 */
namespace IrSdk
{
    /// <summary>Tüm telemetri alanları tek tipli nesnede toplanmıştır.</summary>
    public sealed class TelemetrySnapshot
    {
        /// <summary>
        /// Temperature and wear are each stored as three readings, L, M and R, for one tire.
        /// </summary>
        public sealed class TireInfo
        {
            public float ColdPressure { get; set; }
            public float TempL { get; set; }
            public float TempM { get; set; }
            public float TempR { get; set; }
            public float WearL { get; set; }
            public float WearM { get; set; }
            public float WearR { get; set; }
        }

        /// <summary>
        /// The per-car state; Idx says which car the entry describes.
        /// </summary>
        public sealed class CarState
        {
            public int Idx { get; set; }
            public int Position { get; set; }
            public int ClassPosition { get; set; }
            public int Lap { get; set; }
            public float LapDistPct { get; set; }
            public bool OnPitRoad { get; set; }
            public float LastLapTime { get; set; }
            public float BestLapTime { get; set; }
            public float GapToLeader { get; set; }
            public float EstTime { get; set; }
            public float Rpm { get; set; }
            public int Gear { get; set; }
            public float SteerRad { get; set; }
            public int TrackSurface { get; set; }
        }

        /// <summary>
        /// Both replay sources set this to false on every snapshot they return.
        /// </summary>
        public bool Demo { get; set; }
        public bool DiskLoggingActive { get; set; }
        public float SpeedMs { get; set; }
        public float Rpm { get; set; }
        public float Throttle { get; set; }
        public float Brake { get; set; }
        public float Clutch { get; set; }
        public float SteeringAngleRad { get; set; }
        public float ShiftIndicatorPct { get; set; }
        public int Gear { get; set; }
        public int Lap { get; set; }
        /// <summary>
        /// SegmentTimer multiplies this by 12 and clamps the result, so it is read as a lap
        /// fraction. For example, 0.5 falls in segment 6.
        /// </summary>
        public float LapDistPct { get; set; }
        public float CurrentLapTime { get; set; }
        public float LastLapTime { get; set; }
        public float BestLapTime { get; set; }
        public float DeltaToSessionBest { get; set; }
        public bool DeltaValid { get; set; }
        public float FuelLevel { get; set; }
        public float FuelLevelPct { get; set; }
        public float FuelUsePerHour { get; set; }
        public float WaterTemp { get; set; }
        public float OilTemp { get; set; }
        public float OilPress { get; set; }
        public float Voltage { get; set; }
        public double Lat { get; set; }
        public double Lon { get; set; }
        public float LatAccel { get; set; }
        public float LongAccel { get; set; }
        public float VertAccel { get; set; }
        public float VelocityX { get; set; }
        public float VelocityY { get; set; }
        public float YawNorth { get; set; }
        public float AirTemp { get; set; }
        public float TrackTemp { get; set; }
        public float WindVel { get; set; }
        public float WindDir { get; set; }
        public int Skies { get; set; }
        public float Precipitation { get; set; }
        public int TrackWetness { get; set; }
        public float RelativeHumidity { get; set; }
        public float FogLevel { get; set; }
        /// <summary>
        /// This is the time base for recording and replay. The recorder skips samples less than
        /// 1/15 s after the last one written. The replay clock follows the differences between
        /// frames and treats a step back as a new start.
        /// </summary>
        public double SessionTime { get; set; }
        public double SessionTimeRemain { get; set; }
        public int SessionLapsRemain { get; set; }
        public int SessionLapsTotal { get; set; }
        public double SessionTimeOfDay { get; set; }
        public int SessionState { get; set; }
        public int SessionFlags { get; set; }
        public int Incidents { get; set; }
        public bool OnPitRoad { get; set; }
        /// <summary>
        /// When this is false, SegmentTimer drops its current segment and times nothing.
        /// </summary>
        public bool IsOnTrack { get; set; }
        public int PlayerCarIdx { get; set; }
        public int CarLeftRight { get; set; }

        public int PitSvFlags { get; set; }
        public float PitSvFuel { get; set; }
        /// <summary>
        /// The array is four entries long on construction. A deserialized snapshot takes whatever
        /// array its JSON held.
        /// </summary>
        public float[] PitSvPressures { get; set; } = new float[4]; // LF,RF,LR,RR
        public float PitRepairLeft { get; set; }
        public float PitOptRepairLeft { get; set; }
        public int FastRepairAvailable { get; set; }
        public int FastRepairUsed { get; set; }
        public bool PitstopActive { get; set; }
        public float BrakeBias { get; set; }
        public float DcTractionControl { get; set; }
        public float DcAbs { get; set; }
        /// <summary>
        /// The four elements start as null until something assigns them.
        /// </summary>
        public TireInfo[] Tires { get; set; } = new TireInfo[4];
        /// <summary>
        /// Defaults to an empty array rather than null, so code can iterate without a null check.
        /// </summary>
        public CarState[] Cars { get; set; } = System.Array.Empty<CarState>();
    }
}
