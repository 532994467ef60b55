/*
 * Draws the audio mixer panel, the gradient bar fills and tick marks, the bipolar g-force bars and
 * the analog clock and stopwatch dials, and answers pointer hit tests for the audio and stopwatch
 * widgets. DrawAudio records screen-space hit zones in _audioZones as it draws; HitTestAudio scans
 * those zones and AudioClick acts on the row it finds. DrawGForceBar smooths and auto-scales the g
 * reading across frames in the instance fields, then hands the fill to FillBar, which falls back
 * to FillRoundedGradient when a gradient is enabled, and adds DrawBarTicksBipolar marks. The clock
 * and stopwatch both build on DialFace and Hand.
 */
using System.Linq;
using System.Numerics;
using Direct2D = Vortice.Direct2D1;
using DWrite = Vortice.DirectWrite;
using Rect = Vortice.Mathematics.Rect;
using IrSdk;
namespace WpfDash;
/// <summary>
/// Draws the dash to a Direct2D render target.
/// Coordinates are in a fixed 1600x900 design space.
/// </summary>
public sealed partial class DashRenderer : IDisposable
{
    /// <summary>
    /// Exponentially smoothed longitudinal and lateral g for DrawGForceBar, carried from frame to
    /// frame so the smoothing has memory.
    /// </summary>
    private float _gBarLon;
    private float _gBarLat;
    /// <summary>
    /// Smoothed deceleration and acceleration g for the brake and throttle pedal bars, and the best
    /// g reached during the current press of each pedal.
    /// </summary>
    private float _bgDecel;
    private float _bgPeakG;
    private float _tgAccel;
    private float _tgPeakG;

    private readonly Direct2D.ID2D1RenderTarget _rt;
    private readonly Direct2D.ID2D1Factory _factory;
    private readonly DWrite.IDWriteFactory _dwrite;

    private const int LayoutCacheCap = 4000;

    private const int TraceMax = 1800;

    private DifferentialTelemetry _lastDiff;

    private float _towerX;
    private float _towerY;
    private float _towerW;
    private float _towerH;
    private TelemetrySnapshot.CarState[] _towerCars;
    private SessionMeta _towerMeta;

    private const float W = 1600f;
    private const float H = 900f;

    /// <summary>
    /// Colours are 24-bit RGB values; opacity is supplied separately at each Brush call.
    /// </summary>
    private const uint ColBg = 0x0B0E13;
    private const uint ColPanel = 0x131A23;
    private const uint ColLine = 0x22303F;
    private const uint ColText = 0xD7E3EF;
    private const uint ColDim = 0x7D8FA3;
    private const uint ColAccent = 0x38B6FF;
    private const uint ColGood = 0x3DDC84;
    private const uint ColWarn = 0xFFB020;
    private const uint ColBad = 0xFF4D4D;
    private const uint ColSteer = 0xC792EA;
    private const uint ColSlot = 0x1D2835;

    private uint _curAccent;
    private bool _curTextOutline;
    private uint _curOutlineCol;

    private const int GTrailMax = 120;

    private SessionMeta _metaCacheRef;
    private float _towerOffX;
    private float _towerOffY;
    private bool _currentWidgetBorderless;
    private bool _currentWidgetShowShadow;
    private SessionMeta _setupMeta;
    private List<KeyValuePair<string, string>> _setupBaseline;
    private int _spotSignal;

    /// <summary>
    /// DrawTrackMap clamps TrackMapMode into 0..TrackMapModeCount-1, so valid modes run from 0 to
    /// 3.
    /// </summary>
    public const int TrackMapModeCount = 4;

    /// <summary>
    /// Cached outline geometry for the track map. It is rebuilt and the old one disposed whenever
    /// the source point array reference, the fitted square's side or its origin changes.
    /// </summary>
    private Direct2D.ID2D1PathGeometry _tmapGeo;
    private Vector2[] _tmapGeoSrc;
    private float _tmapGeoSide;
    private float _tmapGeoMx;
    private float _tmapGeoMy;

    private float _gSmLat;
    private float _gSmLon;
    private float _gPkLeft;
    private float _gPkRight;
    private float _gPkAcc;
    private float _gPkBrk;
    private float _gAutoPeak;
    private float _gAutoRange;
    /// <summary>
    /// Auto-range state for DrawGForceBar, kept separately per axis so long and lateral bars scale
    /// independently.
    /// </summary>
    private readonly float[] _gBarAutoPeak = new float[2], _gBarAutoRange = new float[2]; // g bars, per axis: [0] long, [1] lateral

    public const float PropsW = 300f;
    public const float PropsH = 214f;
    public const float MenuW = 340f;
    public const float MenuItemH = 30f;
    public const float MenuHeadH = 34f;
    public const int MenuMaxVisible = 20;

    public List<SurfaceMenuItem> Menu;
    public Vector2 MenuPos;
    public int MenuScroll;

    private float _rpmPeak;
    private double _rpmPeakT;
    private bool _notesShift;
    private bool _notesGeneral;

    private const float MaskNodeHitPx = 9f;

    private float _sgLat;
    private float _steerAutoPeak;
    private float _steerAutoRange;

    private OutlineCollector _collector;
    private Direct2D.ID2D1StrokeStyle _roundJoin;
    private Direct2D.ID2D1Brush _textFill;

    /// <summary>Returns the audio row, the action (0 name, 1 volume, 2 mute) and the
    /// horizontal fraction inside the hit zone, or null when nothing was hit.</summary>
    public (int Row, int Act, float Frac)? HitTestAudio(float sx, float sy)
    {
        // Zones are checked in insertion order and the first match wins; the upper bounds are
        // exclusive, so two touching zones never both claim a point.
        foreach (var zone in _audioZones)
        {
            if (sx >= zone.x && sx < zone.x + zone.w
                && sy >= zone.y && sy < zone.y + zone.h)
            {
                // Frac is the pointer's position across the zone from 0 at its left edge; a
                // zero-width zone yields 0 rather than dividing by zero.
                return (zone.row, zone.act, zone.w > 0f ? (sx - zone.x) / zone.w : 0f);
            }
        }
        return null;
    }

    public string AudioClick(int row, int act, float frac)
    {
        // A stale or out-of-range row index is ignored and yields an empty message.
        if (row < 0 || row >= Audio.Rows.Count)
        {
            return "";
        }
        var entry = Audio.Rows[row];
        switch (act)
        {
            // Act 0 on an app toggles its mute; on a device it makes that device the default, or
            // reports that it already is.
            case 0:
                return entry.Kind == AudioControl.RowKind.App
                    ? Audio.ToggleMute(entry)
                    : entry.IsDefault
                        ? entry.Name + " is already the default"
                        : Audio.SetDefault(entry);
            case 1:
                // Volume snaps to 5% steps: a click at frac 0.47 gives Round(9.4) = 9, so 9/20 =
                // 0.45.
                return Audio.SetVolume(entry, MathF.Round(frac * 20f) / 20f);
            default:
                return Audio.ToggleMute(entry);
        }
    }

    /// <summary>
    /// sx, sy, ox and oy map design coordinates to screen coordinates; the hit zones are stored
    /// already mapped, so the hit tests can take raw pointer positions.
    /// </summary>
    private void DrawAudio(float x, float y, float w, float h, float sx, float sy, float ox, float oy)
    {
        Panel(x, y, w, h, "Audio");
        Audio.Refresh(2000);
        // A non-empty status replaces the whole row list with that message.
        if (Audio.Status.Length > 0)
        {
            Text(Audio.Status, x + 14f, y + 34f, w - 28f, 40f, 12f, ColBad,
                DWrite.FontWeight.Normal, DWrite.TextAlignment.Leading, false);
            return;
        }

        var top = y + 32f;
        var bottom = y + h - 8f;
        var nameW = MathF.Min(190f, w * 0.44f);
        var muteW = 26f;
        var sliderX = x + 14f + nameW + 8f;
        // The slider takes whatever width is left after the name column, the gaps and the mute
        // button.
        var sliderW = w - 14f - nameW - 8f - 8f - muteW - 14f;
        var kinds = new[] { AudioControl.RowKind.Output, AudioControl.RowKind.Input, AudioControl.RowKind.App };
        var headers = new[] { "OUTPUT  (click a name to make it the default)", "MICROPHONE", "APPS" };

        var cy = top;
        // Groups are drawn in a fixed order: output, then input, then apps. An empty group is
        // skipped, and drawing stops once a header would no longer fit.
        for (int k = 0; k < kinds.Length; k++)
        {
            var kind = kinds[k];
            if (!Audio.Rows.Any(r => r.Kind == kind))
            {
                continue;
            }
            if (cy + 14f > bottom)
            {
                break;
            }
            Text(headers[k], x + 14f, cy, w - 28f, 14f, 10f, ColDim,
                DWrite.FontWeight.SemiBold, DWrite.TextAlignment.Leading, false);
            cy += 15f;

            // The full row list is scanned for each group, so i stays the row's index in
            // Audio.Rows, which is what the zones store and what AudioClick indexes.
            for (int i = 0; i < Audio.Rows.Count; i++)
            {
                var row = Audio.Rows[i];
                if (row.Kind != kind)
                {
                    continue;
                }
                // Each row needs 22 px; a row that would overflow the panel ends this group.
                if (cy + 22f > bottom)
                {
                    break;
                }

                var nameCol = row.IsDefault ? ColAccent : row.Muted ? ColDim : ColText;
                var prefix = row.IsDefault ? "● "
                    : row.Kind == AudioControl.RowKind.App && row.Active ? "▶ " : "";
                FillRounded(x + 12f, cy + 1f, nameW + 4f, 20f, 4f, ColSlot, row.IsDefault ? 1f : 0.55f);
                Text(prefix + row.Name, x + 16f, cy + 3f, nameW, 18f, 12f, nameCol,
                    row.IsDefault ? DWrite.FontWeight.SemiBold : DWrite.FontWeight.Normal,
                    DWrite.TextAlignment.Leading, false);
                // Each row adds three zones: name (act 0), slider (act 1) and mute (act 2).
                _audioZones.Add((ox + (x + 12f) * sx, oy + (cy + 1f) * sy, (nameW + 4f) * sx, 20f * sy, i, 0));

                // Volume slider.
                var barY = cy + 6f;
                var barH = 10f;
                FillRounded(sliderX, barY, sliderW, barH, 3f, ColSlot, 1f);
                var fill = Math.Clamp(row.Volume, 0f, 1f) * sliderW;
                // Fills under 1 px are skipped rather than drawn as a sliver.
                if (fill > 1f)
                {
                    var fillCol = row.Muted ? ColDim
                        : row.Kind == AudioControl.RowKind.Input ? ColGood : ColAccent;
                    FillRounded(sliderX, barY, fill, barH, 3f, fillCol, 1f);
                }
                Text($"{row.Volume * 100f:0}", sliderX + sliderW - 30f, cy + 3f, 28f, 18f, 10f, ColText,
                    DWrite.FontWeight.Normal, DWrite.TextAlignment.Trailing, false);
                _audioZones.Add((ox + sliderX * sx, oy + (cy + 1f) * sy, sliderW * sx, 20f * sy, i, 1));

                // Mute button.
                var muteX = sliderX + sliderW + 8f;
                FillRounded(muteX, cy + 2f, muteW, 18f, 4f, row.Muted ? ColBad : ColSlot, row.Muted ? 0.9f : 1f);
                Text(row.Muted ? "✕" : "♪", muteX, cy + 3f, muteW, 18f, 12f, row.Muted ? ColText : ColDim,
                    DWrite.FontWeight.Bold, DWrite.TextAlignment.Center, false);
                _audioZones.Add((ox + muteX * sx, oy + (cy + 2f) * sy, muteW * sx, 18f * sy, i, 2));

                cy += 22f;
            }
            cy += 6f;
        }

        // This note is drawn at the top of the list area whenever Audio.Rows is empty.
        if (Audio.Rows.Count == 0)
        {
            Text("no audio devices found", x + 14f, top, w - 28f, 20f, 12f, ColDim,
                DWrite.FontWeight.Normal, DWrite.TextAlignment.Leading, false);
        }
    }

    /// <summary>
    /// Lays a rounded base in nearColor, then overlays stepped bands clipped to the bounding
    /// rectangle to approximate a gradient from nearColor toward farColor, or toward GradCol's heat
    /// colours when autoHeat is set.
    /// </summary>
    private void FillRoundedGradient(float x, float y, float w, float h, float r, uint farColor,
        bool autoHeat, bool horizontal, bool fromFarEnd, float a = 1f)
    {
        const uint nearColor = 0x2F6BFF;
        FillRounded(x, y, w, h, r, nearColor, a);
        if (w < 1f || h < 1f)
        {
            return;
        }

        var length = horizontal ? w : h;
        // One band per 3 px, between 4 and 48 bands: a 60 px bar gets 20 bands and a 300 px bar is
        // capped at 48.
        var steps = (int)Math.Clamp(length / 3f, 4f, 48f);
        _rt.PushAxisAlignedClip(new Rect(x, y, w, h), Direct2D.AntialiasMode.Aliased);
        for (int i = 0; i < steps; i++)
        {
            var f0 = (float)i / steps;
            var f1 = (float)(i + 1) / steps;
            // Each band takes the colour at its midpoint; fromFarEnd reverses t so the near colour
            // sits at the far end.
            var t = fromFarEnd ? 1f - (f0 + f1) / 2f : (f0 + f1) / 2f;
            var col = autoHeat ? GradCol(t) : LerpCol(nearColor, farColor, t);
            if (horizontal)
            {
                // The extra 0.5 px overlaps neighbouring bands so no seam shows between the
                // aliased strips.
                _rt.FillRectangle(new Rect(x + w * f0, y, w * (f1 - f0) + 0.5f, h), Brush(col, a));
            }
            else
            {
                _rt.FillRectangle(new Rect(x, y + h * f0, w, h * (f1 - f0) + 0.5f), Brush(col, a));
            }
        }
        _rt.PopAxisAlignedClip();
    }

    /// <summary>
    /// The t* arguments describe the whole track; tx left as NaN means no track was given.
    /// </summary>
    private void FillBar(Widget wg, float x, float y, float w, float h, float r, uint color,
        bool horizontal, bool fromFarEnd,
        float tx = float.NaN, float ty = 0f, float tw = 0f, float th = 0f)
    {
        if (!wg.BarGradient)
        {
            FillRounded(x, y, w, h, r, color, 1f);
            return;
        }
        var gradCol = ParseHex(wg.BarGradientColor);
        // In fixed mode the gradient spans the whole track and the clip shows only the filled
        // part, so a colour stays tied to a position instead of stretching with the fill length.
        if (wg.BarGradientFixed && !float.IsNaN(tx) && tw > 0f && th > 0f)
        {
            // Fixed gradient: paint the whole track and clip it to the filled part.
            _rt.PushAxisAlignedClip(new Rect(x, y, w, h), Direct2D.AntialiasMode.PerPrimitive);
            // A parsed gradient colour of 0 selects the automatic heat colours.
            FillRoundedGradient(tx, ty, tw, th, r, gradCol, gradCol == 0u, horizontal, fromFarEnd, 1f);
            _rt.PopAxisAlignedClip();
            return;
        }
        FillRoundedGradient(x, y, w, h, r, gradCol, gradCol == 0u, horizontal, fromFarEnd, 1f);
    }

    private void DrawBarTicks(Widget wg, float ax, float ay, float aw, float ah, bool horizontal)
    {
        // Step is a percentage; values outside 1..50 turn ticks off.
        double step = wg.BarTicks;
        if (step < 1d || step > 50d)
        {
            return;
        }
        var labels = wg.BarTickLabels && (horizontal ? ah >= 26f : aw >= 30f);
        var fs = horizontal ? MathF.Min(ah * 0.3f, 12f) : MathF.Min(aw * 0.28f, 12f);
        // The loop stops below 99.999 so there are no ticks at the ends and float drift cannot add
        // one at 100; a step of 25 gives ticks at 25, 50 and 75.
        for (double pct = step; pct < 99.999; pct += step)
        {
            var f = (float)(pct / 100d);
            var pos = wg.ReverseFill ? 1f - f : f;
            // The 50% tick is drawn brighter and thicker as the major mark.
            var major = Math.Abs(pct - 50d) < 0.001;
            var col = major ? ColText : ColDim;
            var alpha = major ? 0.75f : 0.5f;
            if (horizontal)
            {
                var tx = ax + aw * pos;
                _rt.DrawLine(new Vector2(tx, ay + 1f), new Vector2(tx, ay + ah - 1f), Brush(col, alpha), major ? 1.6f : 1f);
                if (labels)
                {
                    Text($"{pct:0}", tx - 16f, ay + ah - fs * 1.5f, 32f, fs * 1.4f, fs, ColDim,
                        DWrite.FontWeight.Normal, DWrite.TextAlignment.Center, false);
                }
            }
            else
            {
                // On vertical bars, positions are measured from the bottom up.
                var ty = ay + ah * (1f - pos);
                _rt.DrawLine(new Vector2(ax + 1f, ty), new Vector2(ax + aw - 1f, ty), Brush(col, alpha), major ? 1.6f : 1f);
                if (labels)
                {
                    Text($"{pct:0}", ax + 3f, ty - fs * 0.75f, aw - 6f, fs * 1.4f, fs, ColDim,
                        DWrite.FontWeight.Normal, DWrite.TextAlignment.Leading, false);
                }
            }
        }
    }

    private void DrawGForceBar(float x, float y, float w, float h, TelemetrySnapshot tel, Widget wg, bool lateral)
    {
        Panel(x, y, w, h, lateral ? "Lateral g" : "Long g");
        if (tel is null)
        {
            return;
        }

        // Acceleration is converted from m/s² to g by dividing by 9.81.
        var g = lateral ? tel.LatAccel / 9.81f : tel.LongAccel / 9.81f;
        var invert = lateral ? wg.GInvertLat : wg.GInvertLong;
        if (invert)
        {
            g = -g;
        }
        // k is the share of the new reading taken each frame: smoothing 0.9 gives k = 0.1, a 10%
        // step toward the new value, and smoothing 0 follows the raw value.
        var k = 1f - (float)Math.Clamp(wg.GSmoothing, 0d, 0.9);
        if (lateral)
        {
            _gBarLat += (g - _gBarLat) * k;
            g = _gBarLat;
        }
        else
        {
            _gBarLon += (g - _gBarLon) * k;
            g = _gBarLon;
        }

        var range = (float)Math.Clamp(wg.GRange, 1d, 5d);
        if (wg.GAutoScale)
        {
            var axis = lateral ? 1 : 0;
            // The peak follows the larger magnitude at once and otherwise decays by 0.2% per
            // frame.
            _gBarAutoPeak[axis] = MathF.Max(MathF.Abs(g), _gBarAutoPeak[axis] * 0.998f);
            // The target range rounds the peak up to the next 0.5 g within 1..5: a peak of 1.3
            // gives Ceiling(2.6) / 2 = 1.5.
            var target = Math.Clamp(MathF.Ceiling(_gBarAutoPeak[axis] * 2f) / 2f, 1f, 5f);
            // On the first frame the range snaps to the target; after that it eases 5% of the gap
            // per frame.
            if (_gBarAutoRange[axis] <= 0f)
            {
                _gBarAutoRange[axis] = target;
            }
            _gBarAutoRange[axis] += (target - _gBarAutoRange[axis]) * 0.05f;
            range = _gBarAutoRange[axis];
        }

        var horizontal = wg.Orientation switch
        {
            WidgetOrientation.Horizontal => true,
            WidgetOrientation.Vertical => false,
            _ => w > h * 1.25f,
        };

        var pad = MathF.Max(8f, MathF.Min(w, h) * 0.08f);
        var ax = x + pad;
        var ay = y + 30f;
        var aw = w - pad * 2f;
        var ah = h - 30f - pad;
        if (aw < 8f || ah < 8f)
        {
            return;
        }
        FillRounded(ax, ay, aw, ah, 6f, ColSlot, 1f);

        // The signed fill fraction is clamped to ±1, so readings beyond the range pin at the end
        // of the bar.
        var frac = Math.Clamp(g / range, -1f, 1f);
        if (wg.ReverseFill)
        {
            frac = -frac;
        }
        // Lateral bars are always the accent colour; long bars are red for negative and green for
        // positive fill.
        var col = lateral ? ColAccent : frac < 0f ? ColBad : ColGood;

        var now = NowSec;
        var hold = Math.Clamp(wg.GPeakHoldSec, 1d, 30d);
        var pkPos = lateral ? _pkBarLatP : _pkBarLonP;
        var pkNeg = lateral ? _pkBarLatN : _pkBarLonN;
        // Positive and negative peaks are held separately, each fed only its own side of g.
        var peakPos = pkPos.Update(MathF.Max(0f, g), now, hold);
        var peakNeg = pkNeg.Update(MathF.Max(0f, -g), now, hold);
        var sign = wg.ReverseFill ? -1 : 1;
        // Peak marks take the ReverseFill sign so they land on the same side as the fill.
        var markPos = Math.Clamp(peakPos / range, 0f, 1f) * sign;
        var markNeg = -Math.Clamp(peakNeg / range, 0f, 1f) * sign;
        // The labels pair with the peaks before inversion, so each label keeps referring to the
        // same sign of the raw telemetry.
        var peakA = invert ? peakNeg : peakPos;
        var peakB = invert ? peakPos : peakNeg;
        var labelA = lateral ? "R" : "acc";
        var labelB = lateral ? "L" : "brk";

        if (horizontal)
        {
            var mid = ax + aw / 2f;
            var len = MathF.Abs(frac) * aw / 2f;
            _rt.DrawLine(new Vector2(mid, ay), new Vector2(mid, ay + ah), Brush(ColLine, 0.8f), 1.4f);
            if (len > 1f)
            {
                // The bar grows outward from the centre line. For negative fill it extends left
                // and the gradient is reversed, so the near colour stays at the centre.
                FillBar(wg, frac < 0f ? mid - len : mid, ay, len, ah, 4f, col, true, frac < 0f);
            }
            DrawBarTicksBipolar(wg, ax, ay, aw, ah, true);
            if (wg.GPeakHold)
            {
                foreach (var mark in new[] { markPos, markNeg })
                {
                    // Marks within 2% of the centre are skipped so they do not sit on the midline.
                    if (MathF.Abs(mark) > 0.02f)
                    {
                        var mx = mid + mark * aw / 2f;
                        _rt.DrawLine(new Vector2(mx, ay - 2f), new Vector2(mx, ay + ah + 2f), Brush(ColWarn, 1f), 2.5f);
                    }
                }
                Text($"peak  {labelB} {peakB:0.00}   {labelA} {peakA:0.00}", ax, ay + ah - 15f, aw, 14f, 11f, ColWarn,
                    DWrite.FontWeight.Normal, DWrite.TextAlignment.Center, false);
            }
            var size = MathF.Min(ah * 0.5f, 30f);
            // The format always shows an explicit sign, except for zero.
            Text($"{g:+0.00;-0.00;0.00} g", ax, ay + (ah - size * 1.3f) / 2f, aw, size * 1.4f, size, ColText,
                DWrite.FontWeight.Bold, DWrite.TextAlignment.Center, false);
            return;
        }

        var midY = ay + ah / 2f;
        var lenY = MathF.Abs(frac) * ah / 2f;
        _rt.DrawLine(new Vector2(ax, midY), new Vector2(ax + aw, midY), Brush(ColLine, 0.8f), 1.4f);
        if (lenY > 1f)
        {
            // Positive fill grows upward from the midline, since screen y increases downward.
            FillBar(wg, ax, frac > 0f ? midY - lenY : midY, aw, lenY, 4f, col, false, frac > 0f);
        }
        DrawBarTicksBipolar(wg, ax, ay, aw, ah, false);
        var fs = MathF.Min(aw * 0.3f, 26f);
        if (wg.GPeakHold)
        {
            foreach (var mark in new[] { markPos, markNeg })
            {
                if (MathF.Abs(mark) > 0.02f)
                {
                    // The subtraction places positive marks above the midline.
                    var my = midY - mark * ah / 2f;
                    _rt.DrawLine(new Vector2(ax - 2f, my), new Vector2(ax + aw + 2f, my), Brush(ColWarn, 1f), 2.5f);
                }
            }
            Text($"{labelA} {peakA:0.00}", ax, ay + 4f + fs * 1.4f, aw, fs, fs * 0.6f, ColWarn,
                DWrite.FontWeight.Normal, DWrite.TextAlignment.Center, false);
            Text($"{labelB} {peakB:0.00}", ax, ay + 4f + fs * 2.1f, aw, fs, fs * 0.6f, ColWarn,
                DWrite.FontWeight.Normal, DWrite.TextAlignment.Center, false);
        }
        Text($"{g:+0.00;-0.00;0.00}", ax, ay + 4f, aw, fs * 1.4f, fs, ColText,
            DWrite.FontWeight.Bold, DWrite.TextAlignment.Center, false);
        Text($"{range:0.#} g", ax, ay + ah - fs, aw, fs * 1.2f, fs * 0.7f, ColDim,
            DWrite.FontWeight.Normal, DWrite.TextAlignment.Center, false);
    }

    /// <summary>
    /// Ticks are mirrored about the centre, each at its percentage of the half-length: a step of 25
    /// marks ±25%, ±50% and ±75%.
    /// </summary>
    private void DrawBarTicksBipolar(Widget wg, float ax, float ay, float aw, float ah, bool horizontal)
    {
        double step = wg.BarTicks;
        if (step < 1d || step > 50d)
        {
            return;
        }
        for (double pct = step; pct < 99.999; pct += step)
        {
            var f = (float)(pct / 100d);
            if (horizontal)
            {
                var half = aw / 2f;
                foreach (var tx in new[] { ax + half + half * f, ax + half - half * f })
                {
                    _rt.DrawLine(new Vector2(tx, ay + 2f), new Vector2(tx, ay + ah - 2f), Brush(ColDim, 0.45f), 1f);
                }
            }
            else
            {
                var half = ah / 2f;
                foreach (var ty in new[] { ay + half + half * f, ay + half - half * f })
                {
                    _rt.DrawLine(new Vector2(ax + 2f, ty), new Vector2(ax + aw - 2f, ty), Brush(ColDim, 0.45f), 1f);
                }
            }
        }
    }

    private void DrawBrakeGForceBar(float x, float y, float w, float h, TelemetrySnapshot tel, Widget wg)
    {
        // Thin wrappers that pick the brake or throttle variant of the shared pedal bar.
        DrawPedalGForceBar(x, y, w, h, tel, wg, false);
    }

    private void DrawThrottleGForceBar(float x, float y, float w, float h, TelemetrySnapshot tel, Widget wg)
    {
        DrawPedalGForceBar(x, y, w, h, tel, wg, true);
    }

    public int HitTestStopwatch(float sx, float sy)
    {
        foreach (var zone in _swZones)
        {
            if (sx >= zone.x && sx < zone.x + zone.w
                && sy >= zone.y && sy < zone.y + zone.h)
            {
                // Returns the kind of the first zone containing the point, or -1 if none does.
                return zone.kind;
            }
        }
        return -1;
    }

    public static string FmtStopwatch(double t)
    {
        // NaN, infinite or negative times display as zero.
        if (!double.IsFinite(t) || t < 0d)
        {
            t = 0d;
        }
        // Time is truncated to hundredths. For example 3725.678 s gives 372567, which reads
        // "1:02:05.6" with one decimal place once past an hour, while 75.5 s reads "1:15.50".
        var hundredths = (long)(t * 100d);
        var hours = (int)(hundredths / 360000L);
        var minutes = (int)(hundredths / 6000L % 60L);
        var seconds = (int)(hundredths / 100L % 60L);
        var cs = (int)(hundredths % 100L);
        if (hours <= 0)
        {
            return $"{minutes}:{seconds:00}.{cs:00}";
        }
        return $"{hours}:{minutes:00}:{seconds:00}.{cs / 10}";
    }

    private void Hand(Vector2 c, float angleRad, float len, float width, uint col, float tail = 0f)
    {
        // An angle of 0 points straight up and angles increase clockwise, because screen y grows
        // downward.
        var dir = new Vector2(MathF.Sin(angleRad), -MathF.Cos(angleRad));
        // The tail extends the hand behind the centre.
        _rt.DrawLine(c - dir * tail, c + dir * len, Brush(col, 1f), width);
    }

    private void DialFace(Vector2 c, float r, int ticks, int majorEvery, uint ringCol, float ringW = 2f)
    {
        // The face opacity follows the widget's background alpha but never drops below 0.35 of it,
        // so the dial stays visible on transparent widgets.
        _rt.FillEllipse(new Direct2D.Ellipse(c, r, r), Brush(ColSlot, 0.55f * MathF.Max(_currentWidgetBgAlpha, 0.35f)));
        _rt.DrawEllipse(new Direct2D.Ellipse(c, r, r), Brush(ringCol, 1f), ringW);
        for (int i = 0; i < ticks; i++)
        {
            // With 60 ticks and majorEvery 5, twelve ticks are major; these are longer, brighter
            // and thicker.
            var major = i % majorEvery == 0;
            var angle = i * MathF.Tau / ticks;
            var dir = new Vector2(MathF.Sin(angle), -MathF.Cos(angle));
            var inner = major ? r * 0.86f : r * 0.93f;
            _rt.DrawLine(c + dir * inner, c + dir * (r - 1.5f),
                Brush(major ? ColText : ColDim, major ? 1f : 0.6f), major ? 2.2f : 1f);
        }
    }

    private void DrawClockAnalog(float x, float y, float w, float h)
    {
        // The title shows only in interactive mode.
        Panel(x, y, w, h, InteractiveMode ? "Clock" : null);
        var now = DateTime.Now;
        var r = MathF.Min(w, h) / 2f - 12f;
        // When the panel is not taller than it is wide, the centre is lowered by 4 px.
        var c = new Vector2(x + w / 2f, y + h / 2f + (h > w ? 0 : 4));
        DialFace(c, r, 60, 5, ColLine, 2f);

        var fs = MathF.Max(9f, r * 0.17f);
        Text("12", c.X - 14f, c.Y - r * 0.78f - fs * 0.6f, 28f, fs * 1.3f, fs, ColText,
            DWrite.FontWeight.SemiBold, DWrite.TextAlignment.Center, false);
        Text("3", c.X + r * 0.78f - 14f, c.Y - fs * 0.65f, 28f, fs * 1.3f, fs, ColText,
            DWrite.FontWeight.SemiBold, DWrite.TextAlignment.Center, false);
        Text("6", c.X - 14f, c.Y + r * 0.78f - fs * 0.7f, 28f, fs * 1.3f, fs, ColText,
            DWrite.FontWeight.SemiBold, DWrite.TextAlignment.Center, false);
        Text("9", c.X - r * 0.78f - 14f, c.Y - fs * 0.65f, 28f, fs * 1.3f, fs, ColText,
            DWrite.FontWeight.SemiBold, DWrite.TextAlignment.Center, false);

        // Fractional seconds and minutes let the hands sweep smoothly: at 3:30 the hour value is
        // 3.5, giving 3.5/12 of a turn, which is 105°.
        var sec = now.Second + now.Millisecond / 1000d;
        var min = now.Minute + sec / 60d;
        var hour = now.Hour % 12 + min / 60d;
        Hand(c, (float)(hour / 12d * Math.Tau), r * 0.52f, MathF.Max(3f, r * 0.06f), ColText, r * 0.08f);
        Hand(c, (float)(min / 60d * Math.Tau), r * 0.76f, MathF.Max(2.2f, r * 0.04f), ColText, r * 0.08f);
        Hand(c, (float)(sec / 60d * Math.Tau), r * 0.86f, MathF.Max(1.2f, r * 0.015f), ColBad, r * 0.16f);
        var hub = MathF.Max(3f, r * 0.05f);
        _rt.FillEllipse(new Direct2D.Ellipse(c, hub, hub), Brush(ColAccent, 1f));

        // The date line is drawn only when there is spare room below or beside the dial.
        if (h - 2f * r > 34f || w - 2f * r > 90f)
        {
            Text(now.ToString("ddd d MMM"), x, y + h - 22f, w, 18f, 12f, ColDim,
                DWrite.FontWeight.Normal, DWrite.TextAlignment.Center, false);
        }
    }

    private void DrawStopwatchAnalog(float x, float y, float w, float h)
    {
        Panel(x, y, w, h, InteractiveMode ? "Stopwatch" : null);
        var sw = Stopwatch;
        var fs = Math.Clamp(h * 0.16f, 18f, 34f);
        // The radius is limited both by the width and by the height left after the time and status
        // text rows.
        var r = MathF.Min(w / 2f - 12f, (h - fs - 22f) / 2f);
        var c = new Vector2(x + w / 2f, y + 10f + r);
        DialFace(c, r, 60, 5, sw.Running ? ColGood : ColLine, sw.Running ? 2.5f : 2f);

        // Small 30-minute sub-dial.
        var subR = r * 0.28f;
        // The sub-dial sits above the centre; its six ticks divide one 30-minute turn into
        // 5-minute marks.
        var sub = new Vector2(c.X, c.Y - r * 0.42f);
        _rt.DrawEllipse(new Direct2D.Ellipse(sub, subR, subR), Brush(ColLine, 1f), 1f);
        for (int i = 0; i < 6; i++)
        {
            var angle = i * MathF.Tau / 6f;
            var dir = new Vector2(MathF.Sin(angle), -MathF.Cos(angle));
            _rt.DrawLine(sub + dir * subR * 0.8f, sub + dir * subR, Brush(ColDim, 1f), 1f);
        }

        var elapsed = sw.Elapsed;
        // Elapsed seconds / 1800 wraps once per 30 minutes: at 900 s the hand points straight
        // down.
        Hand(sub, (float)(elapsed / 1800d % 1d * Math.Tau), subR * 0.82f, 1.6f, ColText, 0f);
        // The main hand completes one turn every 60 s of elapsed time.
        Hand(c, (float)(elapsed % 60d / 60d * Math.Tau), r * 0.9f, MathF.Max(1.5f, r * 0.02f), ColBad, r * 0.18f);
        var hub = MathF.Max(3f, r * 0.05f);
        _rt.FillEllipse(new Direct2D.Ellipse(c, hub, hub), Brush(ColAccent, 1f));

        var textY = c.Y + r + 4f;
        Text(FmtStopwatch(elapsed), x, textY, w, fs + 4f, fs, sw.Running ? ColGood : ColText,
            DWrite.FontWeight.Bold, DWrite.TextAlignment.Center, false);
        // Once laps exist, the status shows the number of the lap in progress and the last lap
        // time; otherwise it shows running, stopped or ready.
        var status = sw.Laps.Count > 0
            ? $"lap {sw.Laps.Count + 1}  ·  last {FmtStopwatch(sw.LastLap)}"
            : sw.Running ? "running" : sw.HasTime ? "stopped" : "ready";
        Text(status, x, textY + fs + 4f, w, 14f, 11f, ColDim,
            DWrite.FontWeight.Normal, DWrite.TextAlignment.Center, false);
    }
}
