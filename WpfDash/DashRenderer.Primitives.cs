/*
 * Holds the renderer's shared state and the drawing primitives that widgets go through. Brushes,
 * text formats, text layouts and glyph bitmaps are created on demand and cached in dictionaries
 * keyed by the inputs that made them, so steady frames reuse the same Direct2D and DirectWrite
 * objects. The layout and glyph caches are disposed and emptied as a whole once they pass a size
 * limit. Text is the main entry point: it gets a format from Format and a layout from Layout, then
 * draws an optional shadow, an optional outline and the fill, or a cached bitmap for short
 * colour-font strings. PushInputs feeds the queues read by the input trace and the g-force trail.
 */
using System.Drawing;
using IrSdk;
using Vortice.Direct2D1;
using Vortice.DirectWrite;
using Vortice.Mathematics;

namespace WpfDash;

public sealed partial class DashRenderer : IDisposable
{
    /// <summary>
    /// Keys have the colour in the low 24 bits and, in the top 8, the final alpha after
    /// GlobalWidgetOpacity, truncated to a byte.
    /// </summary>
    private readonly Dictionary<uint, ID2D1SolidColorBrush> _brushes = new();
    private readonly Dictionary<string, IDWriteTextFormat> _formats = new();
    /// <summary>
    /// The key holds the exact box size, so the same text at a new width creates a new layout.
    /// </summary>
    private readonly Dictionary<(string s, IDWriteTextFormat fmt, float w, float h), IDWriteTextLayout> _layouts = new();
    /// <summary>
    /// Each bitmap is stored with the render target that produced it, and the two are disposed
    /// together when the cache is flushed.
    /// </summary>
    private readonly Dictionary<(string s, IDWriteTextFormat fmt, int w, int h, uint color), (ID2D1BitmapRenderTarget target, ID2D1Bitmap bmp)> _glyphBitmaps = new();
    private readonly Queue<(float throttle, float brake, float clutch)> _trace = new();

    public readonly AudioControl Audio = new();
    private readonly List<(float x, float y, float w, float h, int row, int act)> _audioZones = new();
    public readonly List<Rect> AudioRects = new();

    private readonly GPeak _pkBarLatP = new(), _pkBarLatN = new(), _pkBarLonP = new(), _pkBarLonN = new();
    private readonly GPeak _pkBgHold = new(), _pkTgHold = new();
    public readonly StopwatchModel Stopwatch = new();
    private readonly List<(float x, float y, float w, float h, int kind)> _swZones = new();
    public readonly List<Rect> StopwatchRects = new();
    public int SelectedOpponentIdx { get; set; } = -1;
    public WidgetLayout CurrentLayout { get; set; } = DefaultLayouts.Layout01();
    public float GlobalWidgetOpacity = 1.0f;    // applied in Brush()
    private float _curFontScale = 1f;
    private string _curFont = "";
    private float _curOutlineW = 0.08f;

    /// <summary>
    /// Lateral and longitudinal g pairs appended by PushInputs and read by the trail in DrawGForce.
    /// </summary>
    private readonly Queue<(float lat, float lon)> _gTrail = new();
    private readonly SegmentTimer _segments = new();
    private readonly Dictionary<int, IrSdk.SessionMeta.DriverMeta> _driversByIdx = new();
    private readonly List<string> _classList = new();
    private float _towerScaleX = 1f, _towerScaleY = 1f;
    /// <summary>
    /// Per car index, the side chosen when the car latched into the radar window: −1, +1 or ±0.5.
    /// The entry is removed when the car leaves the window.
    /// </summary>
    private readonly Dictionary<int, float> _radarSide = new();
    /// <summary>
    /// Per car index, the smoothed lane offset, which slides toward the latched side or back to 0.
    /// </summary>
    private readonly Dictionary<int, float> _radarLane = new();
    private float _pitScaleX = 1f, _pitScaleY = 1f;
    private float _pitOffX = -9999f, _pitOffY = -9999f;
    private float _curShadowDx = 3f, _curShadowDy = 3f;
    private float _currentWidgetBgAlpha = 1f;
    private readonly Dictionary<Widget, double> _renderMs = new();
    private float _setupScaleX = 1f, _setupScaleY = 1f;
    private float _setupOffX = -9999f, _setupOffY = -9999f;

    public string MediaInfo { get; set; } = "";

    /// <summary>Recording-delay label ("⏱ now", "⏱ 5s", ...).</summary>
    public string RecDelayLabel { get; set; } = "⏱ now";
    /// <summary>Recording-duration label ("⏲ ∞" or "⏲ 30s", ...).</summary>
    public string RecDurationLabel { get; set; } = "⏲ ∞";
    public string RecSaveLabel { get; set; } = "AUTO SAVE";

    public readonly List<Rect> IconBarRects = new();
    private readonly List<(float x, float y, float w, float h, string key, Widget wg)> _iconZones = new();

    private float _mediaScaleX = 1f, _mediaScaleY = 1f;
    private float _mediaOffX = -9999f, _mediaOffY = -9999f;
    private readonly List<(float x, float y, float w, float h, int zone)> _mediaZones = new();

    private double _spotLeftSeen = -1e9, _spotRightSeen = -1e9, _spotAnySeen = -1e9;
    private float _spotNearestM = 1e9f;

    private float _tmapScaleX = 1f, _tmapScaleY = 1f;
    private float _tmapOffX = -9999f, _tmapOffY = -9999f;
    private readonly TrackMapLearner _trackMap = new();
    private readonly GPeak _pkL = new(), _pkR = new(), _pkA = new(), _pkB = new();
    private readonly Dictionary<WidgetType, string> _widgetErrors = new();

    public List<(float x, float y, float w, float h)> SnapGuides { get; } = new();

    public bool ShowResizeHandles { get; set; } = true;

    public float HandleSize { get; set; } = 28f;

    public System.Numerics.Vector2 PropsPos { get; set; } = new(650f, 330f);
    public string MenuTitle = "";
    public int MenuHover = -1;
    public HashSet<Widget> GroupSelection { get; } = new();

    public float CursorSize { get; set; } = 6f;

    private float _rlRedline = 7500f;
    private float _slFirst = 6000f, _slLast = 7200f, _slBlink = 7350f;

    private float _curBlink = 7350f;
    private bool _curRpmFlash = true;

    private readonly List<(float x, float y, float w, float h, string key)> _fdZones = new();
    public readonly List<Rect> FloDeeRects = new();

    private readonly List<(float x, float y, float w, float h, int act)> _npZones = new();
    public readonly List<Rect> NowPlayingRects = new();

    public readonly NotesStore Notes = new NotesStore();
    private string _notesBuffer = "";
    private string _notesTrackKey = "General";

    private readonly List<(float x, float y, float w, float h, string action)> _notesZones = new();
    public readonly List<Rect> NotesRects = new();
    private readonly Dictionary<string, (ID2D1Bitmap Bitmap, int Version)> _portalBitmaps =
        new(StringComparer.OrdinalIgnoreCase);
    public readonly Dictionary<Widget, (float X, float Y, float W, float H,
        float U0, float V0, float U1, float V1)> PortalImageRects = new();
    public readonly List<(float x, float y)> MaskDrawPts = new();

    private readonly Dictionary<int, (float M, double Nt, float Rate)> _radarHist = new();

    private int _ppLastLap = -1;
    private float _ppLapStartFuel = -1f;
    private readonly Queue<float> _ppPerLap = new();
    private string _ppTrack = "";

    private readonly GPeak _pkSgLatP = new(), _pkSgLatN = new();

    private readonly Dictionary<IDWriteTextLayout, ID2D1PathGeometry> _outlines = new();
    private readonly Dictionary<long, ID2D1LinearGradientBrush> _textGrads = new();

    private readonly Dictionary<string, (ID2D1Bitmap Bitmap, long Version)> _webcamBitmaps =
        new(StringComparer.OrdinalIgnoreCase);
    private readonly List<(float X, float Y, float W, float H, Widget Wd, int Feed)> _webcamZones = new();
    public readonly List<Rect> WebcamRects = new();

    /// <summary>
    /// The factory is taken from the render target, so the geometries and stroke styles that Arc
    /// creates share the target's factory.
    /// </summary>
    public DashRenderer(ID2D1RenderTarget rt, IDWriteFactory dwrite)
    {
        _rt = rt;
        _factory = rt.Factory;
        _dwrite = dwrite;
    }

    /// <summary>
    /// Draws elapsed time at 26 % of the height, clamped to 20–64 px, then a lap line, three
    /// buttons and the recent laps. sx, sy, ox and oy map widget coordinates to the screen for the
    /// button zones.
    /// </summary>
    private void DrawStopwatchDigital(float x, float y, float w, float h, float sx, float sy, float ox, float oy)
    {
        Panel(x, y, w, h, InteractiveMode ? "Stopwatch" : null);
        StopwatchModel sw = Stopwatch;

        float bigSize = Math.Clamp(h * 0.26f, 20f, 64f);
        Text(FmtStopwatch(sw.Elapsed), x + 14f, y + 22f, w - 28f, bigSize + 8f, bigSize,
            sw.Running ? ColGood : ColText, FontWeight.Bold);

        float infoY = y + 22f + bigSize + 6f;
        Text($"LAP {sw.Laps.Count + 1}", x + 14f, infoY, w * 0.5f, 18f, 13f, ColAccent, FontWeight.SemiBold);
        // Shows the running lap time once any lap exists or the watch is running. Otherwise it
        // shows "stopped" if time has accumulated, or "ready" if not.
        string status = sw.Laps.Count > 0 || sw.Running
            ? "this lap " + FmtStopwatch(sw.CurrentLap)
            : sw.HasTime ? "stopped" : "ready";
        Text(status, x + w * 0.4f, infoY, w * 0.6f - 14f, 18f, 13f, ColDim, FontWeight.Normal, TextAlignment.Trailing);

        float btnH = Math.Clamp(h * 0.18f, 22f, 40f);
        float btnY = y + h - btnH - 10f;
        float btnW = (w - 28f - 16f) / 3f;
        var buttons = new (string label, uint color, int kind)[]
        {
            (sw.Running ? "STOP" : "START", sw.Running ? ColBad : ColGood, 0),
            ("LAP", ColAccent, 1),
            ("RESET", ColWarn, 2),
        };
        for (int i = 0; i < buttons.Length; i++)
        {
            var (label, color, kind) = buttons[i];
            float bx = x + 14f + i * (btnW + 8f);
            // LAP works only while the watch runs, and RESET only when it is stopped with time on
            // the clock. Disabled buttons are drawn at half fill and 0.3 border alpha, and a zone
            // is added for every button either way.
            bool enabled = kind switch
            {
                1 => sw.Running,
                2 => sw.HasTime && !sw.Running,
                _ => true,
            };
            FillRounded(bx, btnY, btnW, btnH, 5f, ColSlot, enabled ? 1f : 0.5f);
            _rt.DrawRoundedRectangle(new RoundedRectangle(new System.Drawing.RectangleF(bx, btnY, btnW, btnH), 5f, 5f),
                Brush(color, enabled ? 0.9f : 0.3f), 1.2f);
            Text(label, bx, btnY + btnH * 0.2f, btnW, btnH * 0.7f, Math.Clamp(btnH * 0.42f, 10f, 16f),
                enabled ? color : ColDim, FontWeight.Bold, TextAlignment.Center);
            // Zones are stored in screen space as offset plus coordinate times scale, so they
            // compare directly with pointer positions.
            _swZones.Add((ox + bx * sx, oy + btnY * sy, btnW * sx, btnH * sy, kind));
        }

        float listY = y + 22f + bigSize + 28f;
        // Rows are 17 px each, fitting between the list top and 8 px above the buttons, so 60 px
        // of space gives 3 rows.
        int rows = (int)((btnY - 8f - listY) / 17f);
        if (rows > 0 && sw.Laps.Count > 0)
        {
            double best = sw.BestLap;
            int shown = Math.Min(rows, sw.Laps.Count);
            for (int row = 0; row < shown; row++)
            {
                // Row 0 is the newest lap, so the list reads backward from the last recorded lap.
                int lap = sw.Laps.Count - 1 - row;
                double lapTime = sw.Laps[lap];
                // The best lap is highlighted only when there are two or more laps, matching
                // within 0.5 ms to allow for floating-point error.
                bool isBest = sw.Laps.Count > 1 && Math.Abs(lapTime - best) < 0.0005;
                float rowY = listY + row * 17;
                Text($"L{lap + 1}", x + 16f, rowY, 40f, 16f, 12f, ColDim);
                Text(FmtStopwatch(lapTime), x + 56f, rowY, w * 0.45f, 16f, 13f,
                    isBest ? ColGood : ColText, isBest ? FontWeight.Bold : FontWeight.Normal);
                if (lap > 0)
                {
                    // The delta compares each lap with the previous one, not with the best. Faster
                    // shows green with a minus sign, slower shows red with a plus sign, and the
                    // first lap has no delta.
                    double delta = lapTime - sw.Laps[lap - 1];
                    uint deltaColor = delta < 0d ? ColGood : delta > 0d ? ColBad : ColDim;
                    Text((delta >= 0d ? "+" : "−") + Math.Abs(delta).ToString("0.00"),
                        x + w * 0.55f, rowY, w * 0.45f - 16f, 16f, 12f, deltaColor,
                        FontWeight.Normal, TextAlignment.Trailing);
                }
            }
            // The best and average summary appears only when a spare row remains below the laps
            // shown.
            if (sw.Laps.Count > 1 && rows > shown)
            {
                Text("best " + FmtStopwatch(best) + "   avg " + FmtStopwatch(sw.Laps.Average()),
                    x + 16f, listY + shown * 17, w - 32f, 16f, 11f, ColDim);
            }
        }
        else if (rows > 0)
        {
            Text(InteractiveMode ? "click START, or bind the stopwatch hotkeys to a wheel button" : "no laps yet",
                x + 16f, listY, w - 32f, 32f, 11f, ColDim);
        }
    }

    /// <summary>
    /// Returns the cached layout for the exact string, format and box. When the cache reaches
    /// LayoutCacheCap, ClearOutlines runs and then every layout is disposed and the cache starts
    /// over; the outline cache is keyed by layout objects. Width and height are floored at 1 for
    /// creation, but the key keeps the caller's values.
    /// </summary>
    private IDWriteTextLayout Layout(string s, IDWriteTextFormat fmt, float w, float h)
    {
        var key = (s, fmt, w, h);
        if (_layouts.TryGetValue(key, out var layout)) return layout;

        if (_layouts.Count >= LayoutCacheCap)
        {
            ClearOutlines();
            foreach (var old in _layouts.Values) old.Dispose();
            _layouts.Clear();
        }

        layout = _dwrite.CreateTextLayout(s, fmt, Math.Max(1f, w), Math.Max(1f, h));
        _layouts[key] = layout;
        return layout;
    }

    /// <summary>
    /// Renders a short string once into an offscreen target of the rounded-up box size, with colour
    /// fonts enabled. The result is cached by text, format, rounded size and colour, and the whole
    /// cache is disposed past 400 entries. Any exception returns null, which makes Text fall back
    /// to normal layout drawing.
    /// </summary>
    private ID2D1Bitmap? GlyphBitmap(string s, IDWriteTextFormat fmt, float w, float h, uint color)
    {
        var key = (s, fmt, (int)MathF.Round(w), (int)MathF.Round(h), color);
        if (_glyphBitmaps.TryGetValue(key, out var cached)) return cached.bmp;

        try
        {
            if (_glyphBitmaps.Count > 400)
            {
                foreach (var old in _glyphBitmaps.Values)
                {
                    old.bmp.Dispose();
                    old.target.Dispose();
                }
                _glyphBitmaps.Clear();
            }

            var target = _rt.CreateCompatibleRenderTarget(
                new SizeI((int)MathF.Ceiling(MathF.Max(1f, w)), (int)MathF.Ceiling(MathF.Max(1f, h))));
            target.BeginDraw();
            // Clearing to fully transparent keeps the area around the glyphs see-through when the
            // bitmap is composited.
            target.Clear(new Color4(0f, 0f, 0f, 0f));
            // R, G and B come from bits 16, 8 and 0 and alpha is fixed at 1; opacity is applied
            // later, when Text draws the bitmap.
            using (var fill = target.CreateSolidColorBrush(new Color4(
                       (color >> 16 & 0xFF) / 255f, (color >> 8 & 0xFF) / 255f, (color & 0xFF) / 255f, 1f)))
            {
                target.DrawText(s, fmt, new Rect(0f, 0f, w, h), fill, DrawTextOptions.EnableColorFont);
            }
            target.EndDraw();

            var bmp = target.Bitmap;
            _glyphBitmaps[key] = (target, bmp);
            return bmp;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Accepts six hex digits, with or without a leading '#', so "#FF8800" gives 0xFF8800. Empty,
    /// wrong-length or non-hex input returns 0.
    /// </summary>
    private static uint ParseHex(string s)
    {
        if (string.IsNullOrWhiteSpace(s)) return 0u;
        s = s.TrimStart('#');
        if (s.Length != 6 || !uint.TryParse(s, System.Globalization.NumberStyles.HexNumber, null, out uint value))
            return 0u;
        return value;
    }

    /// <summary>
    /// The accent colour is swapped for the current accent before the key is built, and alpha is
    /// scaled by GlobalWidgetOpacity, so an opacity change creates new brushes. For example,
    /// 0x112233 at a = 0.5 and full opacity gives the key 0x7F112233. Any alpha that truncates to
    /// the same byte reuses that brush.
    /// </summary>
    private ID2D1SolidColorBrush Brush(uint rgb, float a = 1f)
    {
        if (_curAccent != 0u && rgb == ColAccent) rgb = _curAccent;
        a *= GlobalWidgetOpacity;
        uint key = rgb | ((uint)(a * 255f) << 24);
        if (_brushes.TryGetValue(key, out var brush)) return brush;

        var col = new Color4((rgb >> 16 & 0xFF) / 255f, (rgb >> 8 & 0xFF) / 255f, (rgb & 0xFF) / 255f, a);
        brush = _rt.CreateSolidColorBrush(col);
        _brushes[key] = brush;
        return brush;
    }

    /// <summary>
    /// Formats are cached by size, weight, alignment and family, with Segoe UI used when no font is
    /// set. If creating the chosen family throws, Segoe UI is used instead, yet the entry is still
    /// stored under the chosen family's key. Every format is centred vertically, so text sits
    /// mid-box.
    /// </summary>
    private IDWriteTextFormat Format(float size, FontWeight weight, TextAlignment align)
    {
        string family = string.IsNullOrWhiteSpace(_curFont) ? "Segoe UI" : _curFont;
        string key = $"{size}|{(int)weight}|{align}|{family}";
        if (_formats.TryGetValue(key, out var fmt)) return fmt;

        try
        {
            fmt = _dwrite.CreateTextFormat(family, (IDWriteFontCollection?)null, weight,
                Vortice.DirectWrite.FontStyle.Normal, FontStretch.Normal, size);
        }
        catch
        {
            fmt = _dwrite.CreateTextFormat("Segoe UI", (IDWriteFontCollection?)null, weight,
                Vortice.DirectWrite.FontStyle.Normal, FontStretch.Normal, size);
        }
        fmt.TextAlignment = align;
        fmt.ParagraphAlignment = ParagraphAlignment.Center;
        _formats[key] = fmt;
        return fmt;
    }

    /// <summary>
    /// Draws in up to three passes. First comes an offset shadow (its own outline plus a 55 % black
    /// fill) when shadows are on and the offset is non-zero, then the outline, then the fill on
    /// top. The outline width is the scaled size times _curOutlineW, at least 1.5 px. _curFontScale
    /// scales the font size but not the box.
    /// </summary>
    private void Text(string s, float x, float y, float w, float h, float size, uint color,
        FontWeight weight = FontWeight.Normal, TextAlignment align = TextAlignment.Leading, bool colorFont = false)
    {
        var fmt = Format(size * _curFontScale, weight, align);
        var options = colorFont ? DrawTextOptions.EnableColorFont : DrawTextOptions.None;

        if (_currentWidgetShowShadow && !string.IsNullOrEmpty(s) && (_curShadowDx != 0f || _curShadowDy != 0f))
        {
            var shadowLayout = Layout(s, fmt, w, h);
            float sx = x + _curShadowDx;
            float sy = y + _curShadowDy;
            if (_curTextOutline)
                StrokeTextOutline(shadowLayout, sx, sy, MathF.Max(1.5f, size * _curFontScale * _curOutlineW), Brush(0u, 0.55f));
            _rt.DrawTextLayout(new System.Numerics.Vector2(sx, sy), shadowLayout, Brush(0u, 0.55f), options);
        }

        if (_curTextOutline && !string.IsNullOrEmpty(s))
        {
            float outlineW = MathF.Max(1.5f, size * _curFontScale * _curOutlineW);
            StrokeTextOutline(Layout(s, fmt, w, h), x, y, outlineW, Brush(_curOutlineCol));
        }

        // Only one- or two-character strings in boxes under 400 px each way take the bitmap path.
        // The bitmap is stretched to the box with the global opacity and returns before the layout
        // fill. A null bitmap falls through to normal drawing.
        if (colorFont && s.Length <= 2 && w > 0f && h > 0f && w < 400f && h < 400f)
        {
            var glyph = GlyphBitmap(s, fmt, w, h, _curAccent != 0u && color == ColAccent ? _curAccent : color);
            if (glyph != null)
            {
                _rt.DrawBitmap(glyph, new Rect(x, y, w, h), GlobalWidgetOpacity,
                    BitmapInterpolationMode.Linear, new Rect(0f, 0f, w, h));
                return;
            }
        }

        // _textFill, when set, replaces the solid colour brush for this fill pass only.
        _rt.DrawTextLayout(new System.Numerics.Vector2(x, y), Layout(s, fmt, w, h), _textFill ?? Brush(color), options);
    }

    /// <summary>
    /// With a background alpha near zero nothing is drawn except the title, and only in interactive
    /// mode.
    /// </summary>
    private void Panel(float x, float y, float w, float h, string? title = null)
    {
        if (_currentWidgetBgAlpha <= 0.005f)
        {
            if (InteractiveMode && title != null)
                Text(title.ToUpperInvariant(), x + 14f, y + 6f, w - 28f, 24f, 15f, ColDim, FontWeight.SemiBold);
            return;
        }

        if (_currentWidgetShowShadow)
        {
            // Three shadow layers spread 9, 6 and 3 px are drawn widest first, each at 10 % of the
            // background alpha, so their overlaps darken toward the panel.
            for (int layer = 3; layer >= 1; layer--)
            {
                float spread = layer * 3f;
                FillRounded(x + _curShadowDx - spread, y + _curShadowDy - spread, w + spread * 2f, h + spread * 2f,
                    8f + spread, 0u, 0.1f * _currentWidgetBgAlpha);
            }
        }

        var rr = new RoundedRectangle(new System.Drawing.RectangleF(x, y, w, h), 8f, 8f);
        _rt.FillRoundedRectangle(rr, Brush(ColPanel, _currentWidgetBgAlpha));
        _rt.DrawRoundedRectangle(rr, Brush(ColLine, _currentWidgetBgAlpha), 1f);
        if (title != null)
            Text(title.ToUpperInvariant(), x + 14f, y + 6f, w - 28f, 24f, 15f, ColDim, FontWeight.SemiBold);
    }

    private void FillRounded(float x, float y, float w, float h, float r, uint color, float a = 1f)
    {
        _rt.FillRoundedRectangle(new RoundedRectangle(new System.Drawing.RectangleF(x, y, w, h), r, r), Brush(color, a));
    }

    private void Fill(float x, float y, float w, float h, uint color) => _rt.FillRectangle(new Rect(x, y, w, h), Brush(color));

    // the float is the alpha, as with FillRounded
    private void Line(float x0, float y0, float x1, float y1, uint color, float a) =>
        _rt.DrawLine(new System.Numerics.Vector2(x0, y0), new System.Numerics.Vector2(x1, y1), Brush(color, a), 1.5f);

    /// <summary>
    /// Draws an open, round-capped arc clockwise from a0 to a1 in radians, and nothing when a1 ≤
    /// a0. A span over π sets the large-arc flag, so 0 to 3π/2 sweeps three quarters of the circle
    /// rather than the short way. The geometry and stroke style are created and disposed on each
    /// call.
    /// </summary>
    private void Arc(System.Numerics.Vector2 center, float radius, float a0, float a1, float strokeWidth, uint color)
    {
        if (a1 <= a0) return;

        using var geometry = _factory.CreatePathGeometry();
        using (var sink = geometry.Open())
        {
            var start = center + radius * new System.Numerics.Vector2(MathF.Cos(a0), MathF.Sin(a0));
            var end = center + radius * new System.Numerics.Vector2(MathF.Cos(a1), MathF.Sin(a1));
            sink.BeginFigure(start, FigureBegin.Hollow);
            sink.AddArc(new ArcSegment(end, new Vortice.Mathematics.Size(radius, radius), 0f,
                SweepDirection.Clockwise, a1 - a0 > MathF.PI ? ArcSize.Large : ArcSize.Small));
            sink.EndFigure(FigureEnd.Open);
            sink.Close();
        }

        using var stroke = _factory.CreateStrokeStyle(new StrokeStyleProperties
        {
            StartCap = CapStyle.Round,
            EndCap = CapStyle.Round,
        });
        _rt.DrawGeometry(geometry, Brush(color), strokeWidth, stroke);
    }

    /// <summary>
    /// Appends to the input trace and the g trail, dropping the oldest entries past TraceMax or
    /// GTrailMax, then advances the segment timer with the same snapshot.
    /// </summary>
    public void PushInputs(TelemetrySnapshot s)
    {
        _trace.Enqueue((s.Throttle, s.Brake, s.Clutch));
        while (_trace.Count > TraceMax) _trace.Dequeue();

        _gTrail.Enqueue((s.LatAccel / 9.81f, s.LongAccel / 9.81f));
        while (_gTrail.Count > GTrailMax) _gTrail.Dequeue();

        _segments.Update(s);
    }

    public void SetDifferential(DifferentialTelemetry diff)
    {
        _lastDiff = diff;
    }
}
