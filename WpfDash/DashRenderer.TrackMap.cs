using System.Numerics;
using IrSdk;
using Vortice.Direct2D1;
using Vortice.DirectWrite;
using Vortice.Mathematics;

namespace WpfDash;

public sealed partial class DashRenderer : IDisposable
{
    /// <summary>The widget the host has in focus; null = none.</summary>
    public Widget? FocusWidget { get; set; }

    private float _bgPeakPedal, _tgPeakPedal;

    // ---- track map: the learned outline (FallbackRing until a lap is learned) fitted
    // into a square under the 34 px title strip; its geometry is cached in _tmapGeo*.
    private void DrawTrackMap(float x, float y, float w, float h, TelemetrySnapshot? tel, SessionMeta? meta, Widget wg)
    {
        int mode = Math.Clamp(TrackMapMode, 0, TrackMapModeCount - 1);
        Panel(x, y, w, h, "Track map · " + TrackMapModeNames[mode]);
        string key = meta is null ? "" : (meta.TrackName + " " + meta.TrackConfig).Trim();
        if (tel != null && key.Length > 0) _trackMap.Feed(tel, key);

        var src = _trackMap.Ready ? _trackMap.Path : FallbackRing;
        float ay = y + 34f, ah = h - 42f;
        float side = MathF.Min(w - 16f, ah), mx = x + (w - side) / 2f, my = ay + (ah - side) / 2f;
        if (side < 20f) return;
        Vector2 Map(Vector2 p) => new(mx + p.X * side, my + p.Y * side);
        if (_tmapGeo is null || !ReferenceEquals(_tmapGeoSrc, src) || _tmapGeoSide != side || _tmapGeoMx != mx || _tmapGeoMy != my)
        {
            _tmapGeo?.Dispose();
            _tmapGeo = _factory.CreatePathGeometry();
            using (var sink = _tmapGeo.Open())
            {
                sink.BeginFigure(Map(src[0]), FigureBegin.Hollow);
                for (int i = 1; i < src.Length; i++) sink.AddLine(Map(src[i]));
                sink.EndFigure(FigureEnd.Closed);
                sink.Close();
            }
            (_tmapGeoSrc, _tmapGeoSide, _tmapGeoMx, _tmapGeoMy) = (src, side, mx, my);
        }

        // the view follows me, or the selected opponent; heading-up turns the path's direction there up
        var cars = tel?.Cars ?? Array.Empty<TelemetrySnapshot.CarState>();
        int myIdx = tel?.PlayerCarIdx ?? -1;
        var me = cars.FirstOrDefault(c => c.Idx == myIdx);
        float myPct = me?.LapDistPct ?? tel?.LapDistPct ?? 0f;
        var focus = wg.MapFocusSelected ? cars.FirstOrDefault(c => c.Idx == SelectedOpponentIdx) : null;
        float fPct = focus?.LapDistPct ?? myPct;
        var fp = Map(TrackMapLearner.Sample(src, fPct));
        var head = Map(TrackMapLearner.Sample(src, fPct + 0.004f)) - fp;
        var centre = new Vector2(x + w / 2f, ay + ah / 2f);
        float rot = wg.MapRotate && head.LengthSquared() > 1e-6f ? -MathF.PI / 2f - MathF.Atan2(head.Y, head.X) : 0f;
        float zoom = wg.MapChase ? (float)Math.Clamp(wg.MapZoom, 1.0, 6.0) : 1f;
        // chase: zoomed in on the focus car, held low when heading-up so more of the road ahead shows
        var view = wg.MapChase
            ? Matrix3x2.CreateTranslation(-fp) * Matrix3x2.CreateRotation(rot) * Matrix3x2.CreateScale(zoom)
              * Matrix3x2.CreateTranslation(centre + new Vector2(0f, wg.MapRotate ? ah * 0.2f : 0f))
            : Matrix3x2.CreateRotation(rot, centre);

        var saved = _rt.Transform;
        _rt.PushAxisAlignedClip(new Rect(x + 4f, ay, w - 8f, h - 38f), AntialiasMode.PerPrimitive);
        _rt.Transform = view * saved;
        _rt.DrawGeometry(_tmapGeo, Brush(ColSlot, 1f), 9f / zoom);
        _rt.DrawGeometry(_tmapGeo, Brush(_trackMap.Ready ? ColDim : ColLine, 1f), 2f / zoom);
        _rt.Transform = saved;

        // car colours by the map mode: all, the two ahead and two behind me, best lap vs mine, class
        EnsureMetaCache(meta);
        float myBest = me is { BestLapTime: > 0f } ? me.BestLapTime : tel?.BestLapTime ?? 0f;
        float Rel(TelemetrySnapshot.CarState c) { float d = c.LapDistPct - myPct; return d - MathF.Round(d); }
        var others = cars.Where(c => c.Idx != myIdx && c.TrackSurface != -1).ToList();
        var rel = others.Where(c => Rel(c) > 0f).OrderBy(Rel).Take(2)
            .Concat(others.Where(c => Rel(c) <= 0f).OrderByDescending(Rel).Take(2)).Select(c => c.Idx).ToHashSet();
        void Dot(float pct, uint col, float a, float r, bool ring)
        {
            var p = Vector2.Transform(Map(TrackMapLearner.Sample(src, pct)), view);
            _rt.FillEllipse(new Ellipse(p, r, r), Brush(col, a));
            if (ring) _rt.DrawEllipse(new Ellipse(p, r + 3f, r + 3f), Brush(ColGood, 1f), 2f);
        }
        foreach (var c in others.OrderBy(c => c.Idx == SelectedOpponentIdx))
        {
            uint col = mode switch
            {
                1 => rel.Contains(c.Idx) ? ColText : ColDim,
                2 => c.BestLapTime <= 0f || myBest <= 0f ? ColDim
                    : c.BestLapTime < myBest - 0.5f ? ColBad : c.BestLapTime > myBest + 0.5f ? ColGood : ColText,
                3 => _driversByIdx.TryGetValue(c.Idx, out var dm) && _classList.IndexOf(dm.CarClass) is var ci and >= 0
                    ? PropsSwatches[ci % PropsSwatches.Length] : ColDim,
                _ => ColText,
            };
            bool dim = c.OnPitRoad || (mode == 1 && !rel.Contains(c.Idx));
            Dot(c.LapDistPct, col, dim ? 0.4f : 0.95f, 5f, c.Idx == SelectedOpponentIdx);
        }
        if (tel != null) Dot(myPct, ColAccent, 1f, 7f, false);
        _rt.PopAxisAlignedClip();

        if (tel != null && !_trackMap.Ready)
            Text($"learning the track… {_trackMap.Coverage * 100f:0}% of a lap", x + 14f, y + h - 22f, w - 28f, 16f, 11f, ColDim);
    }

    // A car on a track bar: a tick across the strip at its lap distance (from the bottom
    // when vertical); the selected opponent is drawn in its own colour, a little wider.
    private void DrawTrackMarker(float sx, float sy, float sw, float sh, bool vertical, float pct, uint col, float alpha, float size, bool selected)
    {
        pct -= MathF.Floor(pct);
        if (selected) { col = ColGood; alpha = 1f; size += 2f; }
        if (vertical)
            FillRounded(sx - 2f, sy + sh - sh * pct - size / 2f, sw + 4f, size, size / 2f, col, alpha);
        else
            FillRounded(sx + sw * pct - size / 2f, sy - 2f, size, sh + 4f, size / 2f, col, alpha);
    }

    // ---- a pedal beside the g it produced. The g this press has given at best, and the
    // pedal it took, are kept; easing off starts over from there. If the g falls while the
    // pedal goes on rising, the tyres have let go: LOCKING on the brake, SPINNING on the throttle.
    private void DrawPedalGForceBar(float x, float y, float w, float h, TelemetrySnapshot tel, Widget wg, bool throttle)
    {
        Panel(x, y, w, h, throttle ? "Throttle vs g" : "Brake vs g");
        if (tel is null) return;
        float pedal = Math.Clamp(throttle ? tel.Throttle : tel.Brake, 0f, 1f);
        float g = tel.LongAccel / 9.81f * (wg.GInvertLong ? -1f : 1f);
        ref float sm = ref throttle ? ref _tgAccel : ref _bgDecel;
        ref float peak = ref throttle ? ref _tgPeakG : ref _bgPeakG;
        ref float peakPedal = ref throttle ? ref _tgPeakPedal : ref _bgPeakPedal;
        sm += (MathF.Max(0f, throttle ? g : -g) - sm) * (1f - (float)Math.Clamp(wg.GSmoothing, 0d, 0.9));
        if (pedal < 0.05f) peak = peakPedal = 0f;
        else if (sm >= peak || pedal < peakPedal - 0.03f) { peak = sm; peakPedal = pedal; }
        bool slip = peak > 0.2f && pedal > peakPedal + 0.03f && sm < peak * 0.8f;

        float range = (float)Math.Clamp(wg.GRange, 1d, 5d);
        if (wg.GAutoScale)
        {
            _gAutoPeak = MathF.Max(sm, _gAutoPeak * 0.998f);
            float target = Math.Clamp(MathF.Ceiling(_gAutoPeak * 2f) / 2f, 1f, 5f);
            if (_gAutoRange <= 0f) _gAutoRange = target;
            _gAutoRange += (target - _gAutoRange) * 0.05f;
            range = _gAutoRange;
        }
        float held = (throttle ? _pkTgHold : _pkBgHold).Update(sm, NowSec, Math.Clamp(wg.GPeakHoldSec, 1d, 30d));
        bool horiz = wg.Orientation switch
        {
            WidgetOrientation.Horizontal => true,
            WidgetOrientation.Vertical => false,
            _ => w > h * 1.25f,
        };
        float pad = MathF.Max(6f, MathF.Min(w, h) * 0.06f);
        float bx = x + pad, by = y + 30f, bw = w - pad * 2f, bh = h - 30f - pad;
        if (bw < 10f || bh < 10f) return;
        if (slip)
            Text(throttle ? "SPINNING" : "LOCKING", x + w * 0.4f, y + 6f, w * 0.6f - 14f, 24f, 15f, ColBad, FontWeight.Bold, TextAlignment.Trailing);
        string pedalTxt = $"{(throttle ? "THR" : "BRK")} {pedal * 100f:0}%", gTxt = $"{sm:0.00} g";
        float gFrac = Math.Clamp(sm / range, 0f, 1f), pkFrac = wg.GPeakHold ? Math.Clamp(held / range, 0f, 1f) : 0f;
        uint pedalCol = throttle ? ColGood : ColBad, gCol = slip ? ColWarn : ColAccent;
        if (horiz)
        {
            float half = (bh - 6f) / 2f;
            DrawBarMeter(bx, by, bw, half, pedal, pedalCol, pedalTxt, true, 0f, wg);
            DrawBarMeter(bx, by + half + 6f, bw, half, gFrac, gCol, gTxt, true, pkFrac, wg);
        }
        else
        {
            float half = (bw - 6f) / 2f;
            DrawBarMeter(bx, by, half, bh, pedal, pedalCol, pedalTxt, false, 0f, wg);
            DrawBarMeter(bx + half + 6f, by, half, bh, gFrac, gCol, gTxt, false, pkFrac, wg);
        }
    }
}
