using System.Text.Json.Serialization;

namespace WpfDash;

/// <summary>One dashboard widget. Position/size are in panel units (not screen pixels).</summary>
public sealed class Widget
{
    public WidgetType Type { get; set; }
    public double X { get; set; }
    public double Y { get; set; }
    public double Width { get; set; }
    public double Height { get; set; }
    public string? Label { get; set; }
    public bool Borderless { get; set; }
    public bool Locked { get; set; }
    public string IconSet { get; set; } = "designer,keys,lock,close,prev,next,fav";
    public string PortalWindow { get; set; } = "";
    public string PortalCrop { get; set; } = "";
    /// <summary>Pit-lane reserve in laps.</summary>
    public double PitReserveLaps { get; set; } = 1;
    /// <summary>Portal: polygon outline as "x,y;x,y;…" in percent of the widget, picked by the user; "" = the whole rect.</summary>
    public string PortalMask { get; set; } = "";

    /// <summary>Formats normalized points as a mask string ("x,y;x,y;…" in percent).</summary>
    public static string MaskString(IEnumerable<(float x, float y)> pts) =>
        string.Join(";", pts.Select(p => string.Create(System.Globalization.CultureInfo.InvariantCulture,
            $"{p.x * 100:0.0},{p.y * 100:0.0}")));

    /// <summary>Parses PortalMask into normalized points (clamped to −50…150 % so a corner can sit on or just past
    /// the edge, never further). Empty list when fewer than three points are usable.</summary>
    public List<(float X, float Y)> PortalMaskPoints()
    {
        var pts = new List<(float, float)>();
        foreach (var part in (PortalMask ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            var xy = part.Split(',');
            if (xy.Length == 2 && float.TryParse(xy[0], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var mx)
                && float.TryParse(xy[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var my))
                pts.Add((Math.Clamp(mx, -50, 150) / 100f, Math.Clamp(my, -50, 150) / 100f));
        }
        return pts.Count >= 3 ? pts : new List<(float, float)>();
    }

    /// <summary>Parses PortalCrop "left,top,right,bottom" (percent) into normalized coordinates; the full rect
    /// when unusable or narrower than 2 % on either axis.</summary>
    public (float left, float top, float right, float bottom) PortalCropRect()
    {
        var parts = (PortalCrop ?? "").Split(',');
        var style = System.Globalization.NumberStyles.Float;
        var culture = System.Globalization.CultureInfo.InvariantCulture;
        if (parts.Length == 4 && float.TryParse(parts[0], style, culture, out var left)
            && float.TryParse(parts[1], style, culture, out var top)
            && float.TryParse(parts[2], style, culture, out var right)
            && float.TryParse(parts[3], style, culture, out var bottom))
        {
            left = Math.Clamp(left, 0, 100) / 100f;
            top = Math.Clamp(top, 0, 100) / 100f;
            right = Math.Clamp(right, 0, 100) / 100f;
            bottom = Math.Clamp(bottom, 0, 100) / 100f;
            if (right - left >= 0.02f && bottom - top >= 0.02f) return (left, top, right, bottom);
        }
        return (0f, 0f, 1f, 1f);
    }

    /// <summary>External exe to launch from a hub. Lines: "Label|Path|Args" or just a path.</summary>
    public string Launchers { get; set; } = "";

    /// <summary>One entry of <see cref="Launchers"/>.</summary>
    public readonly record struct Launcher(string Label, string Path, string Args);

    /// <summary>Parses launcher lines; blank lines and lines starting with '#' are skipped, a missing label
    /// falls back to the file name.</summary>
    public static List<Launcher> ParseLaunchers(string? text)
    {
        var list = new List<Launcher>();
        foreach (var raw in (text ?? "").Split('\n'))
        {
            var line = raw.Trim();
            if (line.Length == 0 || line.StartsWith('#')) continue;
            var cols = line.Split('|');
            var label = cols[0].Trim();
            var path = cols.Length > 1 ? cols[1].Trim() : "";
            var args = cols.Length > 2 ? cols[2].Trim() : "";
            if (cols.Length == 1)
            {
                path = label;
                label = System.IO.Path.GetFileNameWithoutExtension(path);
            }
            if (path.Length == 0) continue;
            if (label.Length == 0) label = System.IO.Path.GetFileNameWithoutExtension(path);
            list.Add(new Launcher(label, path, args));
        }
        return list;
    }

    public double Opacity { get; set; } = 1.0;
    /// <summary>Font family for all text on this widget ("" = default). Family name picked from installed fonts.</summary>
    public string FontFamily { get; set; } = "";
    /// <summary>Accent colour ("" = default). Per widget.</summary>
    public string AccentColor { get; set; } = "";
    /// <summary>Background alpha multiplier (0..1): translucent fill without affecting widget content. Independent of <see cref="Opacity"/>.</summary>
    public double BackgroundOpacity { get; set; } = 1.0;
    /// <summary>Drop-shadow toggle.</summary>
    public bool ShowShadow { get; set; } = true;
    /// <summary>Shadow direction in degrees (0..360, 0 = right, 90 = down). Stored as Angle and Distance for independent control.</summary>
    public double ShadowAngle { get; set; } = 45;
    /// <summary>Shadow distance.</summary>
    public double ShadowDistance { get; set; } = 4;
    /// <summary>Iracing Map track view rotation.</summary>
    public bool MapRotate { get; set; }
    /// <summary>Iracing Map: spring-follow the focus rather than hard pan.</summary>
    public bool MapChase { get; set; }
    /// <summary>Iracing Map: center on the focused car (false = fit whole track).</summary>
    public bool MapFocusSelected { get; set; }
    /// <summary>Iracing Map: zoom factor when centered on a car.</summary>
    public double MapZoom { get; set; } = 2.5;
    public WidgetOrientation Orientation { get; set; } = WidgetOrientation.Auto;
    /// <summary>RPM peak behaviour; <see cref="RpmPeakHoldSec"/> applies in <see cref="RpmPeakMode.Timed"/>.</summary>
    public RpmPeakMode RpmPeak { get; set; } = RpmPeakMode.Timed;
    /// <summary>RPM widget: how long the peak marker holds a fresh reading (seconds).</summary>
    public double RpmPeakHoldSec { get; set; } = 2.0;
    /// <summary>RPM widget: ignore a peak below this shift-percent, so a low throttle blip can't become the marker; 0 = accept anything (default). Use to set an idle-RPM floor.</summary>
    public double RpmPeakMinPct { get; set; } = 0;
    /// <summary>RPM widget: flash the whole bar at the limit zone.</summary>
    public bool RpmFlash { get; set; } = true;
    /// <summary>RPM widget: magenta strip at the end of the range while over-revving.</summary>
    public bool RpmOverRevLight { get; set; } = true;
    /// <summary>RPM widget: shift % at which the over-rev strip begins (set to your limiter threshold).</summary>
    public double RpmOverRevPct { get; set; } = 0;
    /// <summary>RPM widget: red covers the whole range at once instead of growing outward.</summary>
    public bool RpmFlatFill { get; set; }
    /// <summary>Pedal widgets: flash the whole bar red at the chosen level (throttle on full lock, brake on lockup).</summary>
    public bool PedalFlash { get; set; }
    /// <summary>Pedal widgets: % threshold for the flash and the dashed mark on the bar.</summary>
    public double PedalFlashPct { get; set; } = 90;
    /// <summary>Steering widget: invert the direction.</summary>
    public bool SteerInvert { get; set; }
    /// <summary>Pedal widgets: flip the lit-side ↔ fill-side mapping.</summary>
    public bool PedalInvert { get; set; }
    /// <summary>Bar family: make the lit portion grow toward the centre.</summary>
    public bool ReverseFill { get; set; }
    /// <summary>Widget rotation in degrees (0–360).</summary>
    public double Rotation { get; set; }
    /// <summary>Rotation snap step in degrees.</summary>
    public double RotationSnap { get; set; } = 15;
    /// <summary>Bar widget: tick mark count; 0 = none.</summary>
    public double BarTicks { get; set; }
    /// <summary>Bar widget: tick labels (value numerals at selected ticks).</summary>
    public bool BarTickLabels { get; set; }
    /// <summary>Bar widget: colour gradient fill.</summary>
    public bool BarGradient { get; set; }
    /// <summary>Bar widget: gradient colour override as "#RRGGBB" ("" = default).</summary>
    public string BarGradientColor { get; set; } = "";
    /// <summary>Bar widget: gradient fixed to the bar's range.</summary>
    public bool BarGradientFixed { get; set; } = true;
    /// <summary>Bar widget: number of equal colour steps across the fill.</summary>
    public int BarGradientLanes { get; set; }
    /// <summary>Radar widget: hide the car names and 'clear' readout.</summary>
    public bool SpotterNoText { get; set; }
    /// <summary>Radar widget: X/Y scale (1 = 100 %).</summary>
    public double RadarScaleX { get; set; } = 1;
    public double RadarScaleY { get; set; } = 1;
    /// <summary>Radar widget: swap which side a <c>L</c> vs <c>R</c> blind spot goes.</summary>
    public bool RadarSwapSides { get; set; }
    /// <summary>Radar: how close alongside (m) a car must be for the marker to appear.</summary>
    public double RadarEnterThreshold { get; set; } = 7.0;
    /// <summary>Radar: distance (m) beyond which the marker is cleared.</summary>
    public double RadarLeaveThreshold { get; set; } = 10.0;
    /// <summary>Radar: alert hold time (s).</summary>
    public double SpotterHoldSec { get; set; } = 0.5;
    /// <summary>Radar: delay (s) before showing all-clear.</summary>
    public double SpotterClearDelaySec { get; set; } = 1.0;
    /// <summary>Radar: clear distance (m) for a stale target.</summary>
    public double SpotterClearRangeM { get; set; } = 10.0;
    /// <summary>G-force widget: lock the horizontal axis.</summary>
    public bool GLockHorizontal { get; set; }
    /// <summary>See <see cref="GLockHorizontal"/>.</summary>
    public bool GLockVertical { get; set; }
    /// <summary>G-force widget: peak scale (± max G displayed).</summary>
    public double GRange { get; set; } = 3.0;
    /// <summary>G-force widget: auto-scale to recent peaks.</summary>
    public bool GAutoScale { get; set; }
    /// <summary>G-force widget: fading trail of recent samples.</summary>
    public bool GTrail { get; set; } = true;
    /// <summary>G-force widget: peak-hold ring; <see cref="GPeakHoldSec"/> sets its duration (s).</summary>
    public bool GPeakHold { get; set; }
    public double GPeakHoldSec { get; set; } = 3.0;
    /// <summary>G-force widget: invert longitudinal/lateral sign.</summary>
    public bool GInvertLong { get; set; }
    public bool GInvertLat { get; set; }
    /// <summary>G-force widget: smoothing alpha 0..1 (higher = more reactive, less smoothed).</summary>
    public double GSmoothing { get; set; }
    /// <summary>G-force widget: dot size multiplier (0.5..2).</summary>
    public double GDotSize { get; set; } = 1.0;
    /// <summary>Steering tick face: swap Max G and Steer axes.</summary>
    public bool SteerGSwap { get; set; }
    /// <summary>Steering tick face: scale range to live |max| vs clamping to 180°.</summary>
    public bool SteerAutoScale { get; set; } = true;
    /// <summary>Steering tick face: static half-range (degrees) when AutoScale off.</summary>
    public double SteerRangeDeg { get; set; } = 180;
    /// <summary>Webcam widget: capture device name. Empty = first available.</summary>
    public string WebcamDevice { get; set; } = "";
    /// <summary>Webcam widget: mirrored image (defaults on — a selfie-cam reads better that way).</summary>
    public bool WebcamMirror { get; set; } = true;
    /// <summary>Webcam widget: flag motion in the feed.</summary>
    public bool WebcamMotionAlert { get; set; } = true;
    /// <summary>Webcam motion-alert sensitivity 0..1.</summary>
    public double WebcamSensitivity { get; set; } = 0.5;
    /// <summary>Webcam widget: saved controls snapshot "name=value;name=value" (applied on device open).</summary>
    public string WebcamControls { get; set; } = "";
    /// <summary>Webcam widget: visibility regime (0 = on track, 1 = always, 2 = only when an alert fires).</summary>
    public int WebcamShowMode { get; set; }
    /// <summary>Webcam (only-show-on-alert mode): how long an alert pops the "look out!" card over the feed (s); 0 = held until cleared.</summary>
    public double WebcamPopSeconds { get; set; } = 8.0;
    public override string ToString() => $"{Type} @ ({X:0},{Y:0}) {Width:0}x{Height:0}";

    /// <summary>
    /// Splits a palette tag with an orientation suffix '|H'/'|V' (e.g. 'RPM Bar|V' = vertical); no suffix = auto.</summary>
    public static (string tag, WidgetOrientation orientation) ParsePaletteTag(string tag)
    {
        int i = tag.IndexOf('|');
        if (i < 0) return (tag, WidgetOrientation.Auto);
        return (tag[..i], tag[(i + 1)..].Trim().ToUpperInvariant() switch
        {
            "H" => WidgetOrientation.Horizontal,
            "V" => WidgetOrientation.Vertical,
            _ => WidgetOrientation.Auto,
        });
    }
    /// <summary>Copies the widget's styling facets wholesale (opacity, shadow, font, colours,
    /// outline) but keeps the destination's own geometry and rotation.</summary>
    public void CopyStyleFrom(Widget o)
    {
        Opacity = o.Opacity;
        BackgroundOpacity = o.BackgroundOpacity;
        Borderless = o.Borderless;
        ShowShadow = o.ShowShadow;
        ShadowAngle = o.ShadowAngle;
        ShadowDistance = o.ShadowDistance;
        FontScale = o.FontScale;
        AccentColor = o.AccentColor;
        FontFamily = o.FontFamily;
        TextOutline = o.TextOutline;
        TextOutlineColor = o.TextOutlineColor;
        TextOutlineWidth = o.TextOutlineWidth;
    }
    /// <summary>Copy of the widget with all its settings.</summary>
    public Widget Clone()
    {
        var c = new Widget(Type, X, Y, Width, Height, Label)
        {
            IconSet = IconSet, Locked = Locked, PortalWindow = PortalWindow, PortalCrop = PortalCrop, PortalMask = PortalMask,
            WebcamDevice = WebcamDevice, WebcamMirror = WebcamMirror, WebcamMotionAlert = WebcamMotionAlert,
            WebcamSensitivity = WebcamSensitivity, WebcamControls = WebcamControls, WebcamShowMode = WebcamShowMode, WebcamPopSeconds = WebcamPopSeconds, PitReserveLaps = PitReserveLaps,
            Launchers = Launchers,
            MapRotate = MapRotate, MapChase = MapChase, MapFocusSelected = MapFocusSelected, MapZoom = MapZoom,
            Orientation = Orientation, RpmPeak = RpmPeak, RpmPeakHoldSec = RpmPeakHoldSec, RpmPeakMinPct = RpmPeakMinPct,
            RpmFlash = RpmFlash, RpmOverRevLight = RpmOverRevLight, RpmOverRevPct = RpmOverRevPct, RpmFlatFill = RpmFlatFill,
            PedalFlash = PedalFlash, PedalFlashPct = PedalFlashPct,
            SteerInvert = SteerInvert, PedalInvert = PedalInvert, ReverseFill = ReverseFill, Rotation = Rotation,
            RotationSnap = RotationSnap, BarTicks = BarTicks, BarTickLabels = BarTickLabels, BarGradient = BarGradient, BarGradientColor = BarGradientColor,
            BarGradientFixed = BarGradientFixed, SpotterNoText = SpotterNoText,
            RadarScaleX = RadarScaleX, RadarScaleY = RadarScaleY, RadarSwapSides = RadarSwapSides,
            RadarEnterThreshold = RadarEnterThreshold, RadarLeaveThreshold = RadarLeaveThreshold,
            SpotterHoldSec = SpotterHoldSec, SpotterClearDelaySec = SpotterClearDelaySec, SpotterClearRangeM = SpotterClearRangeM,
            GLockHorizontal = GLockHorizontal, GLockVertical = GLockVertical, GRange = GRange, GAutoScale = GAutoScale,
            GTrail = GTrail, GPeakHold = GPeakHold, GPeakHoldSec = GPeakHoldSec, GInvertLong = GInvertLong, GInvertLat = GInvertLat,
            GSmoothing = GSmoothing, GDotSize = GDotSize, SteerGSwap = SteerGSwap, SteerAutoScale = SteerAutoScale,
            SteerRangeDeg = SteerRangeDeg, BarGradientLanes = BarGradientLanes,
        };
        c.CopyStyleFrom(this);
        return c;
    }

    /// <summary>Font size multiplier.</summary>
    public double FontScale { get; set; } = 1.0;
    /// <summary>Text outline (for readability).</summary>
    public bool TextOutline { get; set; }
    public string TextOutlineColor { get; set; } = "";
    public double TextOutlineWidth { get; set; } = 0.08;

    public Widget() { }

    public Widget(WidgetType type, double x, double y, double w, double h, string? label = null)
    {
        Type = type;
        X = x;
        Y = y;
        Width = w;
        Height = h;
        Label = label;
    }
}
