/*
 * Declares the enumerations this namespace uses for widget configuration: one value per widget
 * kind, a three-way orientation choice including Auto, and a three-state peak mode with Off, Timed
 * and UntilReset.
 */
namespace WpfDash;

public enum WidgetType
{
    RPM, RpmGaugeHorizontal, RpmGaugeVertical, ShiftLightIndicator, Gear, SpeedKmh, SpeedMph, Inputs, Tires, FuelEngine,
    Timing, Differential, DeltaGraph, GapGraph, TireWearTrends, FuelConsumption, SetupComparison, CornerPaceAnalysis,
    GForce, Spotter, Radar, Weather, PitService, Media, TrackMap, ControlBar, SteeringWheel, ClockLocal, ClockTrack,
    ClockSession, ClockRemain, ClockAll, IconBar,
    Obs, Clutch, Brake, Throttle, SpotterLeft, SpotterRight, SpotterStatus, KneeboardPose, GearRpm, TrackBarHorizontal,
    TrackBarVertical, DriverChat, ClockAnalog, StopwatchAnalog, StopwatchDigital, WindowPortal, AudioMixer, VrPerf,
    Notes, NowPlaying, FloDee, PitPlanner,
    Passthrough, GForceLongBar, GForceLatBar, BrakeGForceBar, ThrottleGForceBar, Webcam,
    SteerGForceBar, SteeringBar
}

public enum WidgetOrientation { Auto, Horizontal, Vertical }

public enum RpmPeakMode { Off, Timed, UntilReset }
