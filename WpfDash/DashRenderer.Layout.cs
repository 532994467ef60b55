/*
 * Draws a whole widget layout each frame and maps screen clicks back onto widgets that were drawn.
 * RenderLayout first clears the per-frame hit zones and rectangle lists. It then visits each
 * widget in layout order: it builds a scale, translate and optional rotation transform from the
 * type's design box to the widget's layout rectangle, and sets the per-widget style fields that
 * the draw helpers read. Next it dispatches on the widget type, then restores those fields and
 * records smoothed timings. Some widget types latch their scale and offset while drawing. The
 * hit-test methods invert that latched mapping, so they answer only after at least one render has
 * stored it.
 */
using System;
using System.Linq;
using System.Diagnostics;
using Vortice.Direct2D1;
using Vortice.DirectWrite;
using Vortice.Mathematics;
using IrSdk;
using System.Numerics;

namespace WpfDash;

public sealed partial class DashRenderer : IDisposable
{
    // natural unscaled box of each widget type; the editor draws frames at this size
    // so the rendered content keeps its aspect ratio (circles stay circular).
    public static (float W, float H) DesignSize(WidgetType t) => t switch
    {
        WidgetType.RPM => (500, 430),
        WidgetType.Gear => (200, 250),
        WidgetType.GearRpm => (200, 250),
        WidgetType.TrackBarHorizontal => (560, 96),
        WidgetType.TrackBarVertical => (96, 560),
        WidgetType.RpmGaugeHorizontal => (500, 500 * 0.75f),
        WidgetType.RpmGaugeVertical => (500 * 0.75f, 500),
        WidgetType.ShiftLightIndicator => (400, 100),
        WidgetType.SpeedKmh => (250, 150),
        WidgetType.SpeedMph => (250, 150),
        WidgetType.Inputs => (500, 200),
        WidgetType.Tires => (500, 310),
        WidgetType.FuelEngine => (500, 400),
        WidgetType.Timing => (520, 800),
        WidgetType.Differential => (520, 370),
        WidgetType.TireWearTrends => (390, 240),
        WidgetType.FuelConsumption => (390, 240),
        WidgetType.SetupComparison => (390, 300),
        WidgetType.CornerPaceAnalysis => (390, 300),
        WidgetType.GForce => (370, 340),
        WidgetType.Spotter => (400, 160),
        WidgetType.Radar => (300, 420),
        WidgetType.Weather => (390, 240),
        WidgetType.PitService => (390, 270),
        WidgetType.Media => (460, 320),
        WidgetType.TrackMap => (420, 340),
        WidgetType.ClockLocal => (280, 100),
        WidgetType.ClockTrack => (280, 100),
        WidgetType.ClockSession => (280, 100),
        WidgetType.ClockRemain => (280, 100),
        WidgetType.ClockAll => (300, 230),
        WidgetType.IconBar => (400, 56),
        WidgetType.KneeboardPose => (320, 440),
        WidgetType.DriverChat => (440, 260),
        WidgetType.ClockAnalog => (220, 240),
        WidgetType.StopwatchAnalog => (220, 280),
        WidgetType.StopwatchDigital => (300, 230),
        WidgetType.WindowPortal => (480, 320),
        WidgetType.AudioMixer => (440, 330),
        WidgetType.VrPerf => (360, 250),
        WidgetType.Notes => (380, 300),
        WidgetType.NowPlaying => (360, 140),
        WidgetType.FloDee => (420, 260),
        WidgetType.PitPlanner => (380, 300),
        WidgetType.Passthrough => (400, 260),
        WidgetType.GForceLongBar => (180, 360),
        WidgetType.GForceLatBar => (360, 180),
        WidgetType.BrakeGForceBar => (280, 360),
        WidgetType.ThrottleGForceBar => (280, 360),
        WidgetType.Webcam => (400, 260),
        WidgetType.SteerGForceBar => (360, 220),
        WidgetType.SteeringBar => (360, 150),
        _ => (400, 300),
    };

    /// <summary>
    /// Rebuilds the CarIdx-to-driver map and the car-class list only when handed a different
    /// SessionMeta instance, compared by reference. Passing the same object again returns at once,
    /// and null leaves both collections empty.
    /// </summary>
    private void EnsureMetaCache(SessionMeta? meta)
    {
        // Reference equality, so a new SessionMeta object with identical contents still triggers a
        // rebuild.
        if (meta == _metaCacheRef) return;
        // CarIdx-keyed lookups rebuilt once per session change rather than once (or 2x) per label
        _metaCacheRef = meta;
        _driversByIdx.Clear();
        _classList.Clear();
        if (meta == null) return;
        foreach (var d in meta.Drivers)
        {
            // A repeated CarIdx overwrites the earlier entry, so the last driver listed for an
            // index wins.
            _driversByIdx[d.CarIdx] = d;
            // Classes are kept in first-seen order without duplicates, and an empty or null class
            // name is skipped.
            if (!string.IsNullOrEmpty(d.CarClass) && !_classList.Contains(d.CarClass))
                _classList.Add(d.CarClass);
        }
    }

    /// <summary>Toggle for the timing tower's relative mode.</summary>
    public bool TowerRelativeMode { get; set; }

    /// <summary>Scroll offset (in rows) for the map and relative modes.</summary>
    public int TowerScrollOffset { get; set; }

    /// <summary>Scroll the timing tower (map / relative mode) by N rows.</summary>
    public void ScrollTower(int deltaRows) => TowerScrollOffset += deltaRows;

    /// <summary>True when hosted with editing allowed: widgets that draw no frame of their
    /// own get a faint outline.</summary>
    public bool InteractiveMode { get; set; }

    /// <summary>The widget the editor has selected; null = none.</summary>
    public Widget? SelectedWidget { get; set; }

    /// <summary>True if (screenX,screenY) falls inside the timing tower area, using the
    /// screen mapping captured when the timing widget was last drawn.</summary>
    public bool HitTestTowerArea(float screenX, float screenY)
    {
        // A non-positive scale means no tower mapping has been latched, so nothing can hit; this
        // also keeps the divisions below away from zero.
        if (_towerScaleX <= 0 || _towerScaleY <= 0) return false;
        // Inverts the translate-then-scale mapping into the tower's design units. For example,
        // offset 100 and scale 0.5 turn screen x 150 into design x 100.
        float dx = (screenX - _towerOffX) / _towerScaleX;
        float dy = (screenY - _towerOffY) / _towerScaleY;
        // The right and bottom edges are exclusive, so a point exactly on the far edge is outside.
        return dx >= _towerX && dx < _towerX + _towerW && dy >= _towerY && dy < _towerY + _towerH;
    }

    /// <summary>
    /// The order matters: hit zones and rectangle lists are cleared before any widget draws, so
    /// each list holds only what this frame produced.
    /// </summary>
    private void RenderLayout(WidgetLayout layout, TelemetrySnapshot tel, SessionMeta meta, bool connected)
    {
        UpdateSpotterState(tel, meta);
        MediaVideoRect = null;
        MediaWidgetRect = null;
        IconBarRects.Clear();
        _iconZones.Clear();
        _swZones.Clear();
        _audioZones.Clear();
        AudioRects.Clear();
        _notesZones.Clear();
        NotesRects.Clear();
        _npZones.Clear();
        NowPlayingRects.Clear();
        _fdZones.Clear();
        FloDeeRects.Clear();
        StopwatchRects.Clear();
        // Sweep is called once per frame before any portal or webcam widget draws.
        WindowPortalCapture.Sweep();
        WebcamFeed.Sweep();
        _webcamZones.Clear();
        WebcamRects.Clear();
        _mediaZones.Clear();
        _towerCars = null;
        // Parks these latched offsets at a far-off value each frame; each widget that draws below
        // writes its own offsets again. Scale fields are left as they were.
        _pitOffX = _pitOffY = _setupOffX = _setupOffY = _tmapOffX = _tmapOffY = _towerOffX = _towerOffY = -9999f;
        // Timestamp for the whole-frame cost that is smoothed into FrameRenderMs after the loop.
        var sw0 = System.Diagnostics.Stopwatch.GetTimestamp();
        foreach (var w in layout.Widgets)
        {
            var t0 = System.Diagnostics.Stopwatch.GetTimestamp();
            var x = (float)w.X; var y = (float)w.Y; var cw = (float)w.Width; var ch = (float)w.Height;
            // Each draw routine works in a fixed design box, and the transform stretches that box
            // onto the widget's actual rectangle.
            var (dw, dh) = DesignSize(w.Type);
            // These types use their live layout size as the design box, so their scale is 1 and
            // they draw at true layout pixels.
            if (w.Type is WidgetType.SteeringWheel or WidgetType.WindowPortal or WidgetType.Passthrough or WidgetType.Webcam)
            {
                dw = cw; dh = ch;
            }
            // For example, an RPM widget (design 500×430) placed at 250×215 gets sx = sy = 0.5.
            // Unequal factors stretch the content non-uniformly.
            float sx = cw / dw, sy = ch / dh;
            // rotate about the widget centre; rotated content may overflow the box
            var m = Matrix3x2.CreateScale(sx, sy) * Matrix3x2.CreateTranslation(x, y);
            // Rotation is multiplied after scale and translate, so it turns the already-placed box
            // about its centre in layout coordinates. Angles within 0.01° of zero are skipped.
            if (Math.Abs(w.Rotation) > 0.01)
                m = m * Matrix3x2.CreateRotation((float)(w.Rotation * Math.PI / 180.0), new Vector2(x + cw / 2f, y + ch / 2f));
            _rt.Transform = m;
            // Opacity at or above 0.995 is treated as fully opaque and skips the layer, which
            // costs an extra offscreen pass.
            bool fadeOn = w.Opacity < 0.995;
            if (fadeOn)
            {
                // The very large content bounds keep rotated or overflowing content from being
                // clipped by the layer; only the opacity is applied.
                var lp = new LayerParameters
                {
                    ContentBounds = new Rect(-100000, -100000, 200000, 200000),
                    MaskAntialiasMode = AntialiasMode.PerPrimitive,
                    MaskTransform = Matrix3x2.Identity,
                    Opacity = (float)Math.Clamp(w.Opacity, 0, 1),
                    LayerOptions = LayerOptions.None,
                };
                // Every PushLayer here is matched by the PopLayer after the try/catch, which runs
                // even when the draw throws.
                _rt.PushLayer(lp, null);
            }
            if (InteractiveMode)
            {
                // faint outline for widgets that draw no frame of their own
                if (w.Borderless || w.BackgroundOpacity <= 0.005
                    || w.Type is WidgetType.Gear or WidgetType.SpeedKmh or WidgetType.SpeedMph or WidgetType.ShiftLightIndicator
                              or WidgetType.RpmGaugeHorizontal or WidgetType.RpmGaugeVertical)
                {
                    // Drawn in design units because the widget transform is already set; the
                    // outline therefore scales and rotates with the content.
                    FillRounded(0, 0, dw, dh, 4, ColPanel, 0.16f);
                    _rt.DrawRoundedRectangle(new RoundedRectangle(new System.Drawing.RectangleF(0, 0, dw, dh), 4, 4),
                        Brush(ColAccent, 0.30f), 1f);
                }
            }
            // These fields are shared state read by Panel, Text and the other draw helpers for the
            // current widget only, and are reset after the draw.
            _currentWidgetBorderless = w.Borderless;
            _currentWidgetShowShadow = w.ShowShadow;
            {
                // Converts the polar shadow setting to an offset, with distance clamped to 0–40.
                // Angle 90° and distance 10 give dx ≈ 0 and dy = 10, which is straight down in
                // y-down coordinates.
                var rad = w.ShadowAngle * Math.PI / 180.0;
                var dist = Math.Clamp(w.ShadowDistance, 0, 40);
                _curShadowDx = (float)(Math.Cos(rad) * dist);
                _curShadowDy = (float)(Math.Sin(rad) * dist);
            }
            // A borderless widget always gets a fully transparent background, whatever its
            // BackgroundOpacity says.
            _currentWidgetBgAlpha = w.Borderless ? 0f : (float)Math.Clamp(w.BackgroundOpacity, 0, 1);
            _curFontScale = (float)Math.Clamp(w.FontScale, 0.5, 2.0);
            _curAccent = ParseHex(w.AccentColor);
            _curFont = w.FontFamily ?? "";
            // A positive over-rev percentage moves the shift-blink threshold to that share of the
            // redline, clamped to 30–120%. Redline 8000 with 105 gives 8400. Otherwise the shared
            // default threshold is used.
            _curBlink = w.RpmOverRevPct > 0 ? _rlRedline * (float)Math.Clamp(w.RpmOverRevPct, 30, 120) / 100f : _slBlink;
            _curTextOutline = w.TextOutline;
            _curOutlineCol = ParseHex(w.TextOutlineColor);
            // Outline width is clamped to 0.02–0.14; the reset below restores 0.08.
            _curOutlineW = (float)Math.Clamp(w.TextOutlineWidth, 0.02, 0.14);
            try
            {
                // Every routine receives origin (0,0) and the design box, because placement on
                // screen is done entirely by the transform.
                switch (w.Type)
                {
                    case WidgetType.RPM: DrawRpm(0, 0, dw, dh, tel, w); break;
                    case WidgetType.RpmGaugeHorizontal: DrawRpmHorizontal(0, 0, dw, dh, tel, w); break;
                    case WidgetType.RpmGaugeVertical: DrawRpmVertical(0, 0, dw, dh, tel, w); break;
                    case WidgetType.ShiftLightIndicator: DrawShiftLightIndicator(0, 0, dw, dh, tel, w); break;
                    case WidgetType.Gear: DrawGear(0, 0, dw, dh, tel); break;
                    case WidgetType.SpeedKmh: case WidgetType.SpeedMph:
                        DrawSpeed(0, 0, dw, dh, tel, w.Type == WidgetType.SpeedKmh); break;
                    case WidgetType.Inputs: DrawInputs(0, 0, dw, dh, tel, w); break;
                    case WidgetType.Tires: DrawTires(0, 0, dw, dh, tel); break;
                    case WidgetType.FuelEngine: DrawFuelEngine(0, 0, dw, dh, tel); break;
                    case WidgetType.Timing:
                        // latch this widget's own screen mapping for HitTestTowerArea
                        _towerScaleX = sx; _towerScaleY = sy; _towerOffX = x; _towerOffY = y;
                        DrawTower(0, 0, dw, dh, tel, meta); break;
                    case WidgetType.Differential:
                        // Nothing is drawn for this widget until a differential result exists.
                        if (_lastDiff is { } dd) DrawDifferential(0, 0, dw, dh, dd, tel);
                        break;
                    case WidgetType.DeltaGraph: DrawDelta(0, 0, dw, dh, tel); break;
                    case WidgetType.GapGraph:
                        Panel(0, 0, dw, dh, _lastDiff is { } gd ? "Gap · vs " + gd.OpponentName : "Gap");
                        // The graph is inset 14 units from the sides and 34 from the top, leaving
                        // room for the panel title.
                        if (_lastDiff is { } gh) DrawGapGraph(14, 34, dw - 28, dh - 48, gh.GapHistory);
                        break;
                    case WidgetType.TireWearTrends: DrawTireWearTrends(0, 0, dw, dh, tel, meta); break;
                    case WidgetType.FuelConsumption: DrawFuelConsumption(0, 0, dw, dh, tel, meta); break;
                    case WidgetType.SetupComparison:
                        // Latched for HitTestSetup, which checks against the fixed 390×300
                        // SetupComparison design box.
                        _setupScaleX = sx; _setupScaleY = sy; _setupOffX = x; _setupOffY = y;
                        DrawSetupComparison(0, 0, dw, dh, tel, meta); break;
                    case WidgetType.CornerPaceAnalysis: DrawCornerPaceAnalysis(0, 0, dw, dh, tel); break;
                    case WidgetType.GForce: DrawGForce(0, 0, dw, dh, tel, w); break;
                    case WidgetType.Spotter: DrawSpotter(0, 0, dw, dh, tel); break;
                    case WidgetType.Radar: DrawRadar(0, 0, dw, dh, tel, meta, w); break;
                    case WidgetType.Weather: DrawWeather(0, 0, dw, dh, tel); break;
                    case WidgetType.PitService:
                        // Latched for HitTestPitService, whose button geometry is in PitService
                        // design units.
                        _pitScaleX = sx; _pitScaleY = sy; _pitOffX = x; _pitOffY = y;
                        DrawPitService(0, 0, dw, dh, tel); break;
                    case WidgetType.Media:
                        _mediaScaleX = sx; _mediaScaleY = sy; _mediaOffX = x; _mediaOffY = y;
                        // Recorded in unscaled layout units (cw, ch), not design units; it was
                        // reset to null at frame start.
                        MediaWidgetRect = new Rect(x, y, cw, ch);
                        DrawMedia(0, 0, dw, dh); break;
                    case WidgetType.TrackMap:
                        _tmapScaleX = sx; _tmapScaleY = sy; _tmapOffX = x; _tmapOffY = y;
                        DrawTrackMap(0, 0, dw, dh, tel, meta, w); break;
                    case WidgetType.ControlBar:
                        if (!w.Borderless) Panel(0, 0, dw, dh, w.Label); break;
                    case WidgetType.SteeringWheel: DrawSteeringWheel(0, 0, dw, dh, tel, w); break;
                    case WidgetType.ClockLocal:
                    case WidgetType.ClockTrack:
                    case WidgetType.ClockSession:
                    case WidgetType.ClockRemain:
                        DrawClock(0, 0, dw, dh, w.Type, tel); break;
                    case WidgetType.ClockAll: DrawClockAll(0, 0, dw, dh, tel); break;
                    case WidgetType.IconBar:
                        // The public rectangle lists collect each matching widget's layout
                        // rectangle; the draw call also receives scale and offset so it can map
                        // its own hit zones.
                        IconBarRects.Add(new Rect(x, y, cw, ch));
                        DrawIconBar(0, 0, dw, dh, w, sx, sy, x, y); break;
                    case WidgetType.Obs: if (!w.Borderless) Panel(0, 0, dw, dh); break;
                    // With no telemetry the pedal shows 0.
                    case WidgetType.Clutch: DrawPedal(0, 0, dw, dh, tel?.Clutch ?? 0, ColAccent, "Clutch", w, tel); break;
                    case WidgetType.Brake: DrawPedal(0, 0, dw, dh, tel?.Brake ?? 0, ColBad, "Brake", w, tel); break;
                    case WidgetType.Throttle: DrawPedal(0, 0, dw, dh, tel?.Throttle ?? 0, ColGood, "Throttle", w, tel); break;
                    case WidgetType.SpotterLeft: DrawSpotterLamp(0, 0, dw, dh, tel, w, -1); break;
                    case WidgetType.SpotterRight: DrawSpotterLamp(0, 0, dw, dh, tel, w, 1); break;
                    case WidgetType.SpotterStatus: DrawSpotterStatus(0, 0, dw, dh, tel, w); break;
                    case WidgetType.KneeboardPose:
                        if (!w.Borderless) Panel(0, 0, dw, dh); break;
                    case WidgetType.GearRpm: DrawGearRpm(0, 0, dw, dh, tel, w); break;
                    case WidgetType.TrackBarHorizontal: DrawTrackBar(0, 0, dw, dh, tel, meta, false); break;
                    case WidgetType.TrackBarVertical: DrawTrackBar(0, 0, dw, dh, tel, meta, true); break;
                    case WidgetType.DriverChat:
                        if (!w.Borderless) Panel(0, 0, dw, dh); break;
                    case WidgetType.ClockAnalog: DrawClockAnalog(0, 0, dw, dh); break;
                    case WidgetType.StopwatchAnalog: DrawStopwatchAnalog(0, 0, dw, dh); break;
                    case WidgetType.StopwatchDigital:
                        StopwatchRects.Add(new Rect(x, y, cw, ch));
                        DrawStopwatchDigital(0, 0, dw, dh, sx, sy, x, y); break;
                    case WidgetType.WindowPortal: DrawWindowPortal(0, 0, dw, dh, w, sx, sy, x, y); break;
                    case WidgetType.AudioMixer:
                        AudioRects.Add(new Rect(x, y, cw, ch));
                        DrawAudio(0, 0, dw, dh, sx, sy, x, y); break;
                    case WidgetType.VrPerf: DrawVrPerf(0, 0, dw, dh); break;
                    case WidgetType.Notes:
                        NotesRects.Add(new Rect(x, y, cw, ch));
                        DrawNotes(0, 0, dw, dh, sx, sy, x, y, meta); break;
                    case WidgetType.NowPlaying:
                        NowPlayingRects.Add(new Rect(x, y, cw, ch));
                        DrawNowPlaying(0, 0, dw, dh, sx, sy, x, y); break;
                    case WidgetType.FloDee:
                        FloDeeRects.Add(new Rect(x, y, cw, ch));
                        DrawFloDee(0, 0, dw, dh, sx, sy, x, y); break;
                    case WidgetType.PitPlanner: DrawPitPlanner(0, 0, dw, dh, tel, meta, w); break;
                    case WidgetType.Passthrough: DrawPassthrough(0, 0, dw, dh, w, sx, sy, x, y); break;
                    case WidgetType.GForceLongBar: DrawGForceBar(0, 0, dw, dh, tel, w, false); break;
                    case WidgetType.GForceLatBar: DrawGForceBar(0, 0, dw, dh, tel, w, true); break;
                    case WidgetType.BrakeGForceBar: DrawBrakeGForceBar(0, 0, dw, dh, tel, w); break;
                    case WidgetType.ThrottleGForceBar: DrawThrottleGForceBar(0, 0, dw, dh, tel, w); break;
                    case WidgetType.Webcam: DrawWebcam(0, 0, dw, dh, w, sx, sy, x, y); break;
                    case WidgetType.SteerGForceBar: DrawSteerGForceBar(0, 0, dw, dh, tel, w); break;
                    case WidgetType.SteeringBar: DrawSteeringBar(0, 0, dw, dh, tel, w); break;
                }
            }
            catch (Exception ex) { LastWidgetError = $"{w.Type}: {ex.GetType().Name}: {ex.Message}"; _widgetErrors[w.Type] = LastWidgetError; }
            // Restores the identity transform and the default style fields, so the next widget or
            // later drawing outside the loop does not inherit this widget's settings.
            if (fadeOn) _rt.PopLayer();
            _rt.Transform = Matrix3x2.Identity;
            _curRpmFlash = true; // reset the per-widget shift-flash toggle
            _curBlink = _slBlink;
            _curFontScale = 1f;
            _curAccent = 0u;
            _curFont = "";
            _curTextOutline = false;
            _curOutlineCol = 0;
            _curOutlineW = 0.08f;
            // Converts Stopwatch ticks to milliseconds using the timer frequency.
            var ms = (System.Diagnostics.Stopwatch.GetTimestamp() - t0) * 1000.0 / System.Diagnostics.Stopwatch.Frequency;
            // Exponential smoothing with weight 0.1 on the new sample, keyed by Widget instance;
            // the first sample is stored as-is. A previous 2.0 ms and a new 3.0 ms give 2.1 ms.
            _renderMs[w] = _renderMs.TryGetValue(w, out var prev) ? prev * 0.9 + ms * 0.1 : ms;
        }
        var frameMs = (System.Diagnostics.Stopwatch.GetTimestamp() - sw0) * 1000.0 / System.Diagnostics.Stopwatch.Frequency;
        // A zero value seeds the average with the first frame's time; after that it uses the same
        // 0.9/0.1 smoothing as the per-widget values.
        FrameRenderMs = FrameRenderMs > 0 ? FrameRenderMs * 0.9 + frameMs * 0.1 : frameMs;
        PerfLog.Frame(this, _renderMs.Select(kv => (kv.Key, kv.Value)));
    }

    /// <summary>Whole-layout render cost in ms, smoothed (EMA).</summary>
    public double FrameRenderMs { get; private set; }

    /// <summary>
    /// Returns 0 for a widget that has not been timed yet.
    /// </summary>
    public double RenderMsFor(Widget w) => _renderMs.TryGetValue(w, out var ms) ? ms : 0;

    /// <summary>"low" / "medium" / "HIGH" — how expensive a widget is to draw.</summary>
    public static string CostLabel(double ms) => ms < 0.15 ? "low" : ms < 0.5 ? "medium" : "HIGH";

    // Tire wear trends — current average wear per tire
    private void DrawTireWearTrends(float x, float y, float w, float h, TelemetrySnapshot? tel, SessionMeta? meta)
    {
        // One row per tire in the order LF, RF, LR, RR, matching tel.Tires indices 0–3.
        Panel(x, y, w, h, "Tire Wear Trends");
        if (tel == null) return;
        var labels = new[] { "LF", "RF", "LR", "RR" };
        // Splits the space under the 40-unit title band into four rows, with 8 units of bottom
        // margin. Height 240 gives rows 48 tall.
        var rh = (h - 48) / 4f;
        for (int i = 0; i < 4; i++)
        {
            var ti = tel.Tires[i];
            var y0 = y + 40 + i * rh;
            // Average of the three tread readings; the bar and its colour treat this value as the
            // fraction remaining.
            var avgWear = (ti.WearL + ti.WearM + ti.WearR) / 3;
            Text(labels[i], x + 14, y0, 40, rh, 14, ColText, FontWeight.Bold, TextAlignment.Leading);
            var barW = 100f;
            FillRounded(x + 60, y0 + 5, barW, rh - 10, 3, ColSlot);
            // Clamped to 0–1 for the bar only. The percentage text below uses the unclamped
            // average.
            var remaining = Math.Max(0, Math.Min(1, avgWear));
            // Below 0.3 the bar is bad, below 0.6 warning, otherwise good. For example, 0.45 shows
            // as warning.
            var col = remaining < 0.3f ? ColBad : remaining < 0.6f ? ColWarn : ColGood;
            FillRounded(x + 60, y0 + 5, barW * remaining, rh - 10, 3, col);
            Text($"{avgWear * 100:0}%", x + 165, y0, 50, rh, 13, ColDim, FontWeight.Normal, TextAlignment.Trailing);
        }
    }

    // Fuel consumption — laps remaining, fuel per lap
    private void DrawFuelConsumption(float x, float y, float w, float h, TelemetrySnapshot? tel, SessionMeta? meta)
    {
        Panel(x, y, w, h, "Fuel Consumption");
        if (tel == null) return;
        var f = tel.FuelLevel;
        // Litres per lap from the hourly rate and the last lap time. For example, 90 L/h over a
        // 100 s lap gives 2.5 L. It is 0 when either input is not positive.
        var useLap = tel.FuelUsePerHour > 0 && tel.LastLapTime > 0 ? tel.FuelUsePerHour * tel.LastLapTime / 3600f : 0;
        var rows = new (string, string, uint)[]
        {
            ("Current", $"{f:0.0} L", ColText),
            ("Use/Lap", $"{useLap:0.00} L", ColText),
            ("Laps Left", f > 0 && useLap > 0 ? $"{f / useLap:0.0}" : "-", f > 0 && useLap > 0 && f / useLap < 2 ? ColBad : ColText),
            ("Use/Hour", $"{tel.FuelUsePerHour:0.0} L/h", ColDim),
        };
        // Rows are spread evenly under the 40-unit title band, as in the tire panel.
        var rh = (h - 48) / rows.Length;
        for (int i = 0; i < rows.Length; i++)
        {
            var y0 = y + 40 + i * rh;
            Text(rows[i].Item1, x + 14, y0, w / 2 - 20, rh, 14, rows[i].Item3, FontWeight.Normal, TextAlignment.Leading);
            Text(rows[i].Item2, x + w / 2 + 14, y0, w / 2 - 28, rh, 14, rows[i].Item3, FontWeight.SemiBold, TextAlignment.Trailing);
        }
    }

    /// <summary>Snapshot the current setup items as a baseline for a future diff. Returns true if there was anything to capture.</summary>
    public bool CaptureSetupBaseline()
    {
        // Returns false when no setup data has been seen or it has no items; the baseline is left
        // untouched in both cases.
        if (_setupMeta == null || _setupMeta.SetupItems.Count == 0) return false;
        // ToList stores a separate list, so later replacement or growth of the live item list does
        // not change the baseline.
        _setupBaseline = _setupMeta.SetupItems.ToList(); return true;
    }

    /// <summary>Returns true if the click hit-tested inside the setup widget's body.</summary>
    public bool HitTestSetup(float screenX, float screenY)
    {
        // Same inverse mapping as the tower test; 390×300 matches the SetupComparison design size.
        if (_setupScaleX <= 0 || _setupScaleY <= 0) return false;
        var dx = (screenX - _setupOffX) / _setupScaleX;
        var dy = (screenY - _setupOffY) / _setupScaleY;
        return dx >= 0 && dx < 390 && dy >= 0 && dy < 300;
    }

    /// <summary>Short form of a setup key path: its last two elements joined by a space.
    /// "CarSetup/FrontSuspension/Camber.Value" becomes "FrontSuspension Camber.Value".</summary>
    private static string ShortKey(string k)
    {
        // Keys with two or fewer segments, such as "A/B", are returned unchanged.
        var parts = k.Split('/');
        if (parts.Length > 2) return parts[^2] + " " + parts[^1];
        return k;
    }
}
