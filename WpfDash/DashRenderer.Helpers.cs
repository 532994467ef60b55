/*
 * Helper drawing routines for the dash renderer: Direct2D primitives for one-sided and centre-zero
 * bar meters, g-meter ticks and crosshair, a scrolling trace plot, a render-budget bar and a
 * blinking webcam motion lamp, plus the static lookup tables the widgets draw from. Drawing
 * records click zones (webcam, media) as it goes, so the hit-tests answer for the last frame
 * drawn. GPeak holds a peak reading with a timed decay, and OutlineCollector turns a DirectWrite
 * layout into a single path geometry for outlined labels. All output goes through the shared
 * render target _rt and the Brush, Text, FillRounded and FillBar helpers.
 */
using System.Numerics;
using IrSdk;
using Vortice.Direct2D1;
using Vortice.DirectWrite;
using Vortice.Mathematics;
using DWrite = Vortice.DirectWrite;

namespace WpfDash;

/// <summary>
/// The dash UI, drawn on Direct2D. Health bars zone through green → amber →
/// red; each widget has its own caution/critical thresholds, set in the
/// editor. Colour language: green = OK, amber = caution, red = critical,
/// blue/orange flags per iRacing convention. The terms (OIL/WTR/FUEL/VOLT,
/// DELTA, POS, LAP) track iRacing's own dash.
/// </summary>
public sealed partial class DashRenderer : IDisposable
{
    private void DrawWebcamLight(float x, float y, float w, float h, WebcamFeed feed)
    {
        // Lamp radius scales with the smaller side but stays within 10–44 px; e.g. a 200×100
        // widget gives 100 × 0.18 = 18.
        float r = Math.Clamp(MathF.Min(w, h) * 0.18f, 10f, 44f);
        var c = new Vector2(x + r + 6f, y + r + 6f);
        // Dividing the tick count by a quarter of the frequency counts quarter-seconds, and % 2
        // flips every 0.25 s, so the lamp blinks at 2 Hz without any stored timer state.
        bool blinkOn = (System.Diagnostics.Stopwatch.GetTimestamp()
                        / (System.Diagnostics.Stopwatch.Frequency / 4)) % 2 == 0;
        if (feed.MotionActive && blinkOn)
        {
            // A faint halo 1.35× the radius is painted first, then the solid core over it.
            _rt.FillEllipse(new Ellipse(c, r * 1.35f, r * 1.35f), Brush(ColBad, 0.25f));
            _rt.FillEllipse(new Ellipse(c, r, r), Brush(ColBad, 1f));
        }
        // The recording dot is independent of motion and blink, so it stays lit in the top-right
        // corner while recording.
        if (feed.IsRecording)
            _rt.FillEllipse(new Ellipse(new Vector2(x + w - 12f, y + 12f), 5f, 5f),
                            Brush(ColBad, 0.9f));
    }

    /// <summary>Hit-test the screen point against this frame's webcam-widget
    /// zones (topmost first); the hit rect is runtime-only mouse policy.</summary>
    public (Widget Hit, int Feed)? HitTestWebcam(float sx, float sy)
    {
        // Zones are tested in list order and the first containing rect wins. Each test is
        // half-open, so a point on the right or bottom edge belongs to the next zone.
        foreach (var z in _webcamZones)
            if (sx >= z.X && sx < z.X + z.W && sy >= z.Y && sy < z.Y + z.H)
                return (z.Wd, z.Feed);
        return null;
    }

    private void DisposeWebcamBitmaps()
    {
        // Each bitmap is disposed before the map is cleared, so no disposed bitmap stays in the
        // map.
        foreach (var (bmp, _) in _webcamBitmaps.Values) bmp.Dispose();
        _webcamBitmaps.Clear();
    }

    // (tag, label) catalogue of strip/panel icons, in the order the Props
    // picker shows them. Tags are stable layout strings.
    public static readonly (string Tag, string Label)[] IconCatalog =
    [
        ("designer", "Layout Designer"),
        ("keys", "Hotkeys & Controllers"),
        ("lock", "Lock / Unlock (clickthrough)"),
        ("close", "Close RaceVisor"),
        ("prev", "Previous preset"),
        ("next", "Next preset"),
        ("fav", "Favorite preset (★)"),
        ("recenter", "Recenter kneeboard (OpenKneeboard)"),
        // overlay — the cross-app control surface
        ("fade", "Fade the overlay out / in"),
        ("rpmpeak", "Reset the peak rpm marker"),
        ("kbtoggle", "Kneeboard on / off"),
        ("help", "Help (searchable docs)"),
        ("chat", "Driver Chat: open text chat"),
        ("mic", "Driver Chat: open mic on / off"),
        ("swgo", "Stopwatch: start / stop"),
        ("swlap", "Stopwatch: lap"),
        ("swreset", "Stopwatch: reset"),
        ("flodee", "FloDee: open / close (starts it if needed)"),
        // media strip
        ("mplay", "Media: play / pause"),
        ("mnext", "Media: next track"),
        ("mprev", "Media: previous track"),
    ];

    /// <summary>
    /// Index lookups: entry 0 of WetnessNames is a dash placeholder, so a real wetness value starts
    /// at index 1.
    /// </summary>
    private static readonly string[] SkiesNames = ["Clear", "Partly cloudy", "Mostly cloudy", "Overcast"];
    private static readonly string[] WetnessNames =
        ["—", "Dry", "Mostly dry", "Very lightly wet", "Lightly wet", "Moderately wet", "Very wet", "Extremely wet"];

    /// <summary>Track-map car-colour modes, shared by the Track widget and
    /// the WINDOW track tab.</summary>
    public static readonly string[] TrackMapModeNames = ["All cars", "Relative 5", "Pace vs you", "Classes"];

    // Generic loop — used only when the circuit has no map asset.
    private static readonly Vector2[] FallbackRing = Enumerable.Range(0, 120)
        .Select(i => new Vector2(0.5f + 0.42f * MathF.Cos(i / 120f * 2f * MathF.PI - MathF.PI / 2),
                                  0.5f + 0.42f * MathF.Sin(i / 120f * 2f * MathF.PI - MathF.PI / 2)))
        .ToArray();

    // POI marker swatches (0xRRGGBB).
    public static readonly uint[] PropsSwatches =
        { 0x38B6FF, 0x3DDC84, 0xFFB020, 0xFF4D4D, 0xC792EA, 0xFFFFFF };

    private static readonly float[] RowY = [52f, 90f, 128f];
    /// <summary>
    /// Each entry pairs a flag bit value with the banner text and 0xRRGGBB colour shown for it;
    /// several bits share one banner (two CAUTION and two YELLOW entries).
    /// </summary>
    private static readonly (int Value, string Text, uint Color)[] FlagTable =
    [
        (0x0010, "RED", 0xFF4D4D),
        (0x8000, "CAUTION", 0xFFB020), (0x4000, "CAUTION", 0xFFB020),
        (0x0100, "YELLOW", 0xFFB020), (0x0008, "YELLOW", 0xFFB020),
        (0x0001, "CHECKERED", 0xD7E3EF),
        (0x0002, "WHITE", 0xD7E3EF),               // last lap
        (0x0020, "BLUE", 0x38B6FF), (0x10000, "BLACK", 0xD7E3EF),
        (0x0004, "GREEN", 0x3DDC84),               // racing
    ];

    /// <summary>
    /// Four keyboard rows, laid out top to bottom as on a physical keyboard.
    /// </summary>
    private static readonly string[] KeyRows = ["1234567890-", "qwertyuiop", "asdfghjkl'", "zxcvbnm,./"];

    // Bar with tick overlays + peak line.
    private void DrawBarMeter(float lx, float ly, float lw, float lh, float v, uint col, string caption, bool horizontal, float peakFrac, Widget wg)
    {
        // The empty slot is painted first so the fill, ticks, peak line and caption layer on top.
        FillRounded(lx, ly, lw, lh, 5f, ColSlot, 1f);
        if (horizontal)
        {
            // v is the fill fraction of the full length. With ReverseFill the bar is anchored at
            // the right end instead of the left. Fills of 1 px or less are skipped.
            float w = lw * v;
            if (w > 1f)
                FillBar(wg, wg.ReverseFill ? lx + lw - w : lx, ly, w, lh, 5f, col, true, wg.ReverseFill, lx, ly, lw, lh);

            DrawBarTicks(wg, lx, ly, lw, lh, true);

            // Peak line.
            if (peakFrac > 0.02f)
            {
                // The peak marker mirrors with ReverseFill so it always sits at the tip a bar of
                // that fraction would reach. It is drawn only above 2% to avoid a marker stuck at
                // the empty end.
                float px = wg.ReverseFill ? lx + lw - lw * peakFrac : lx + lw * peakFrac;
                _rt.DrawLine(new Vector2(px, ly - 2f), new Vector2(px, ly + lh + 2f), Brush(ColWarn), 2.5f);
            }

            // Caption size follows bar height but caps at 22; it is centred vertically using a 1.3
            // line-height estimate.
            float fs = MathF.Min(lh * 0.62f, 22f);
            Text(caption, lx + 6f, ly + (lh - fs * 1.3f) / 2f, lw - 12f, fs * 1.4f, fs, ColText, FontWeight.Bold, TextAlignment.Leading, false);
        }
        else
        {
            // Vertical bars grow up from the bottom edge, or down from the top edge when
            // ReverseFill is set.
            float hgt = lh * v;
            // Fill from below.
            if (hgt > 1f)
                FillBar(wg, lx, wg.ReverseFill ? ly : ly + lh - hgt, lw, hgt, 5f, col, false, !wg.ReverseFill, lx, ly, lw, lh);

            DrawBarTicks(wg, lx, ly, lw, lh, false);

            // Peak line.
            if (peakFrac > 0.02f)
            {
                float py = wg.ReverseFill ? ly + lh * peakFrac : ly + lh - lh * peakFrac;
                _rt.DrawLine(new Vector2(lx - 2f, py), new Vector2(lx + lw + 2f, py), Brush(ColWarn), 2.5f);
            }

            // Vertical captions scale with bar width (capped at 18) and sit centred at the top of
            // the bar.
            float fs = MathF.Min(lw * 0.36f, 18f);
            Text(caption, lx, ly + 4f, lw, fs * 1.4f, fs, ColText, FontWeight.Bold, TextAlignment.Center, false);
        }
    }

    // Labelled media chip; its rect is recorded as a click zone.
    private void MediaButton(float bx, float by, float bw, float bh, string label, int code, uint bg,
                        uint fg, float fs = 12f)
    {
        FillRounded(bx, by, bw, bh, 4f, bg, 1f);
        Text(label, bx, by + 3f, bw, bh - 4f, fs, fg, FontWeight.Bold, TextAlignment.Center, false);

        // The rect is stored in the panel's own coordinates, not screen coordinates; HitTestMedia
        // maps the screen point back before comparing.
        _mediaZones.Add((bx, by, bw, bh, code));
    }

    // G-meter tick on the lateral axis.
    private void DrawLateralGTick(float g, float sign, bool lockH, float cx, float cy, float sLat, float maxG, float r, float tick)
    {
        // Nothing is drawn when the axis is locked or the reading is under 0.05 g.
        if (lockH || g < 0.05f) return;
        // Offset is the g fraction of maxG, clamped to the ring, times radius and axis scale; e.g.
        // g = 1.5, maxG = 3, r = 100, sLat = 1 puts the tick 50 px from centre on the side given
        // by sign.
        float px = cx + sign * sLat * Math.Clamp(g / maxG, 0f, 1f) * r;
        _rt.DrawLine(new Vector2(px, cy - tick), new Vector2(px, cy + tick), Brush(ColWarn), 2f);
    }

    // G-meter tick on the longitudinal axis.
    private void DrawLongitudinalGTick(float g, float sign, bool lockV, float cx, float cy, float sLon, float maxG, float r, float tick)
    {
        if (lockV || g < 0.05f) return;
        // Screen y grows downward, so a positive sign moves the tick up from the centre.
        float py = cy - sign * sLon * Math.Clamp(g / maxG, 0f, 1f) * r;
        _rt.DrawLine(new Vector2(cx - tick, py), new Vector2(cx + tick, py), Brush(ColWarn), 2f);
    }

    /// <summary>Four crosshair arms around the centre, each starting past
    /// the gap and ending at the tick length.</summary>
    private void DrawCrosshair(uint col, float w, Vector2 c, float r, float gap, float tick)
    {
        for (int i = 0; i < 4; i++)
        {
            var dir = i switch { 0 => new Vector2(1, 0), 1 => new Vector2(-1, 0),
                                 2 => new Vector2(0, 1), _ => new Vector2(0, -1) };
            // Each arm runs from r + gap to r + tick along its direction, so tick must exceed gap
            // for the arm to point outward.
            _rt.DrawLine(c + dir * (r + gap), c + dir * (r + tick), Brush(col), w);
        }
    }

    /// <summary>
    /// sel maps a sample to a 0–1 height. The plot needs at least one sample, because the figure
    /// starts at data[0].
    /// </summary>
    private void DrawTracePlot((float Alat, float Along, float Tq)[] data, Func<(float, float, float), float> sel,
                    uint color, float px, float py, float pw, float ph)
    {
        using ID2D1PathGeometry path = _factory.CreatePathGeometry();
        using (ID2D1GeometrySink sink = path.Open())
        {
            // The x step fixes 1800 samples to the full width. The newest sample is pinned to the
            // right edge and older ones run left, so a short history occupies only the right part
            // of the plot.
            float xs = pw / 1800f;
            sink.BeginFigure(new Vector2(px + pw - (data.Length - 1) * xs, py + ph - sel(data[0]) * ph),
                             FigureBegin.Hollow);
            for (int i = 1; i < data.Length; i++)
                sink.AddLine(new Vector2(px + pw - (data.Length - 1 - i) * xs, py + ph - sel(data[i]) * ph));
            sink.EndFigure(FigureEnd.Open);
            sink.Close();
        }
        _rt.DrawGeometry(path, Brush(color), 2f);
    }

    private void DrawBipolarBar(float lx, float ly, float lw, float lh, float frac, uint col,
                    string name, string value, string scale, bool gradient, float[]? peaks, Widget wg, bool horiz)
    {
        // ReverseFill is applied by negating frac, and the same sign s is applied to the peaks
        // below, so marks and fill stay on the same side.
        float s = wg.ReverseFill ? -1f : 1f; frac *= s;
        FillRounded(lx, ly, lw, lh, 5f, ColSlot, 1f);
        if (horiz)
        {
            // frac in −1..1 maps to a fill from the centre line up to half the width; e.g. lw =
            // 200, frac = 0.5 gives fill = 50 starting at cx, and frac = −0.5 gives 50 px ending
            // at cx.
            float mid = lw / 2, cx = lx + mid, fill = MathF.Abs(frac) * mid;
            if (fill > 1f)
            {
                float x = frac < 0f ? cx - fill : cx;
                if (gradient)
                    FillBar(wg, x, ly, fill, lh, 4f, col, true, frac < 0f, frac < 0 ? lx : cx, ly, mid, lh);
                else
                    FillRounded(x, ly, fill, lh, 4f, col);
            }
            // The zero line is drawn after the fill so it stays visible across it.
            _rt.DrawLine(new Vector2(cx, ly), new Vector2(cx, ly + lh), Brush(ColLine, .8f), 1.4f);
            DrawBarTicksBipolar(wg, lx, ly, lw, lh, true);
            if (peaks != null)
                foreach (float p in peaks)
                    if (MathF.Abs(p) > .02f)
                        _rt.DrawLine(new Vector2(cx + p * s * mid, ly - 2f), new Vector2(cx + p * s * mid, ly + lh + 2f), Brush(ColWarn), 2.5f);
            // Name and scale share a small top row, left- and right-aligned; the value is centred
            // below them, nudged down by 30% of the caption size.
            float fs = MathF.Min(lh * 0.5f, 26f), cap = MathF.Max(9f, fs * 0.5f);
            Text(name, lx + 6f, ly + 2f, lw - 12f, cap * 1.4f, cap, ColDim, FontWeight.Bold, TextAlignment.Leading, false);
            Text(scale, lx + 6f, ly + 2f, lw - 12f, cap * 1.4f, cap, ColDim, FontWeight.Regular, TextAlignment.Trailing, false);
            Text(value, lx, ly + (lh - fs * 1.3f) / 2f + cap * .3f, lw, fs * 1.4f, fs, ColText, FontWeight.Bold, TextAlignment.Center, false);
        }
        else
        {
            float mid = lh / 2, cy = ly + mid, fill = MathF.Abs(frac) * mid;
            if (fill > 1f)
            {
                // Vertical bars use the opposite sign convention: positive frac grows up from the
                // centre, negative grows down.
                float y = frac > 0f ? cy - fill : cy;
                if (gradient)
                    FillBar(wg, lx, y, lw, fill, 4f, col, false, frac > 0, lx, frac > 0f ? ly : cy, lw, mid);
                else
                    FillRounded(lx, y, lw, fill, 4f, col);
            }
            _rt.DrawLine(new Vector2(lx, cy), new Vector2(lx + lw, cy), Brush(ColLine, .8f), 1.4f);
            DrawBarTicksBipolar(wg, lx, ly, lw, lh, false);
            if (peaks != null)
                foreach (float p in peaks)
                    if (MathF.Abs(p) > .02f)
                        _rt.DrawLine(new Vector2(lx - 2f, cy - p * s * mid), new Vector2(lx + lw + 2f, cy - p * s * mid), Brush(ColWarn), 2.5f);
            float fs = MathF.Min(lw * 0.26f, 22f), cap = MathF.Max(9f, fs * 0.6f);
            Text(name, lx, ly + 3f, lw, cap * 1.4f, cap, ColDim, FontWeight.Bold, TextAlignment.Center, false);
            Text(value, lx, ly + 3f + cap * 1.5f, lw, fs * 1.4f, fs, ColText, FontWeight.Bold, TextAlignment.Center, false);
            Text(scale, lx, ly + lh - cap * 1.6f, lw, cap * 1.4f, cap, ColDim, FontWeight.Regular, TextAlignment.Center, false);
        }
    }

    /// <summary>
    /// Same half-open rect test as the webcam hit-test.
    /// </summary>
    private static bool InZone((float X, float Y, float W, float H) z, float sx, float sy) =>
        sx >= z.X && sx < z.X + z.W && sy >= z.Y && sy < z.Y + z.H;

    /// <summary>Widget WINDOW render-budget readout: label, colour-coded fill
    /// against the frame budget, and a 100%-mark tick so "close to the edge"
    /// reads without arithmetic.</summary>
    private void DrawBudgetBar(string label, float ms, float bx, float by, float bw, float bh, float budget)
    {
        Text(label, bx, by - 1f, 90f, 16f, 11f, ColDim, FontWeight.Regular, TextAlignment.Leading, false);
        // Layout: a 90 px label column, the bar, then a 56 px column for the ms readout.
        float x0 = bx + 90f;
        float barW = bw - 90f - 56f;
        FillRounded(x0, by, barW, bh, 3f, ColSlot);
        // budget is floored at 1 to avoid dividing by zero, and frac is capped at 1.25. The fill
        // itself is capped at the bar width, so overruns show through colour, not length.
        float frac = Math.Clamp(ms / MathF.Max(1f, budget), 0f, 1.25f);
        // Under 75% of budget is green, under 95% amber, otherwise red; e.g. 12 ms against a 16 ms
        // budget gives 0.75, which is amber.
        uint col = frac < 0.75f ? ColGood : frac < 0.95f ? ColWarn : ColBad;
        if (frac > 0.01f)
            FillRounded(x0, by, MathF.Min(barW, barW * frac), bh, 3f, col);
        // This tick marks exactly 100% of budget at the bar's right end.
        _rt.DrawLine(new Vector2(x0 + barW, by - 3f), new Vector2(x0 + barW, by + bh + 3f), Brush(ColText, 0.7f), 1.5f);
        Text($"{ms:0.0} ms", x0 + barW + 6f, by - 1f, 50f, 16f, 11f, col, FontWeight.SemiBold, TextAlignment.Leading, false);
    }

    /// <summary>
    /// Peak-hold value: it rises immediately to any higher reading and holds for holdSec before
    /// decaying toward the current reading.
    /// </summary>
    private sealed class GPeak
    {
        public float V;
        private double _setT, _lastT;
        public float Update(float g, double now, double holdSec)
        {
            // Decay starts only after holdSec has passed since the peak was set, and only once a
            // previous update time exists. It drops 0.25 g per elapsed second since the last call,
            // at most 1 g per call, and never below the current reading g.
            if (g >= V) { V = g; _setT = now; }
            else if (now - _setT > holdSec && _lastT > 0d) V = MathF.Max(g, V - (float)Math.Clamp((now - _lastT) * 0.25, 0, 1)); // 0.25 g/s decay
            // The time is recorded on every call so the next decay step measures only the time
            // since this one.
            _lastT = now;
            return V;
        }
    }

    // Text as vector geometry (for the Outline LabelStyle).
    private sealed class OutlineCollector : TextRendererBase
    {
        private readonly ID2D1Factory _factory;
        private ID2D1GeometrySink? _sink;
        public OutlineCollector(ID2D1Factory factory) => _factory = factory;

        /// <summary>
        /// layout.Draw calls back into DrawGlyphRun for each run, and each run appends into the
        /// shared sink; the caller owns the returned geometry.
        /// </summary>
        public ID2D1PathGeometry Collect(IDWriteTextLayout layout)
        {
            var geo = _factory.CreatePathGeometry();
            _sink = geo.Open();
            // The sink is closed in finally so it is released even if drawing throws; _sink is
            // nulled so stray callbacks outside Collect do nothing.
            try { layout.Draw(IntPtr.Zero, this, 0f, 0f); }
            finally { _sink.Close(); _sink.Dispose(); _sink = null; }
            return geo;
        }

        public override void DrawGlyphRun(IntPtr cdc, float oX, float oY, Vortice.DCommon.MeasuringMode mode, GlyphRun run, GlyphRunDescription desc, SharpGen.Runtime.IUnknown effect)
        {
            if (_sink == null || run.FontFace == null || run.Indices == null || run.Indices.Length == 0) return;
            using var per = _factory.CreatePathGeometry();
            using (var s = per.Open())
            {
                // Each run is outlined into its own temporary geometry first, because glyph
                // outlines come out relative to the run's own origin. An odd bidi level marks
                // right-to-left text.
                run.FontFace.GetGlyphRunOutline(run.FontEmSize, run.Indices, run.Advances, run.Offsets,
                    run.IsSideways, (run.BidiLevel & 1) == 1, s);
                s.Close();
            }
            // Simplify copies the run's outline into the shared sink, shifted to the run's
            // baseline origin, with cubics kept and a 0.25 flattening tolerance.
            per.Simplify(GeometrySimplificationOption.CubicsAndLines, Matrix3x2.CreateTranslation(oX, oY), 0.25f, _sink);
        }

        /// <summary>
        /// Inline objects, strikethrough and underline callbacks are empty, so outlined text
        /// carries only glyph shapes.
        /// </summary>
        public override void DrawInlineObject(IntPtr c, float oX, float oY, IDWriteInlineObject o, SharpGen.Runtime.RawBool s,
            SharpGen.Runtime.RawBool r, SharpGen.Runtime.IUnknown e) { }
        public override void DrawStrikethrough(IntPtr c, float oX, float oY, ref Strikethrough s, SharpGen.Runtime.IUnknown e) { }
        public override void DrawUnderline(IntPtr c, float oX, float oY, ref Underline u, SharpGen.Runtime.IUnknown e) { }
    }
}
