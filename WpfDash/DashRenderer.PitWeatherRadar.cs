/*
 * Draws four dashboard panels from one TelemetrySnapshot: the pit service plan, the weather
 * conditions, a g-force plot and a proximity radar. It also maps screen points back into the track
 * map's canvas. Each Draw method calls Panel first and returns early on a null snapshot, so a
 * missing feed still shows an empty titled panel. The g-force and radar views keep state in
 * renderer fields across calls: smoothed g values, the auto-range, peak trackers, and per-car side
 * and lane dictionaries keyed by car index. Their smoothing advances once per call.
 * ParseTrackMeters turns the session's track-length text into meters for the radar's lap-fraction
 * maths.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Numerics;
using Vortice.Direct2D1;
using Vortice.DirectWrite;
using Vortice.Mathematics;
using DWSize = System.Drawing.Size;
using DWPoint = System.Drawing.Point;
using DW = Vortice.DirectWrite;
using D2 = Vortice.Direct2D1;
using IrSdk;

namespace WpfDash;

public sealed partial class DashRenderer : IDisposable
{
    public int FrameErrors { get; private set; }
    public string? LastFrameError { get; private set; }

    /// <summary>
    /// Reads PitSvFlags as a bit set. Bits 0–3 select the tyres LF, RF, LR and RR in that order,
    /// bit 4 is fuel, bit 5 tear-off and bit 6 fast repair.
    /// </summary>
    private void DrawPitService(float x, float y, float w, float h, TelemetrySnapshot? tel)
    {
        bool active = tel?.PitstopActive == true;
        Panel(x, y, w, h, active ? "PIT STOP ACTIVE" : "Pit Service");
        if (tel == null) return;
        // An active stop gets a 2 px warning border, inset 2 px from the panel edge.
        if (active)
            _rt.DrawRectangle(new Rect(x + 2, y + 2, w - 4, h - 4), Brush(ColWarn, 1f), 2f);

        int f = tel.PitSvFlags;
        bool doFuel = (f & 1 << 4) != 0, doTear = (f & 1 << 5) != 0, doFast = (f & 1 << 6) != 0;
        string[] names = { "LF", "RF", "LR", "RR" };

        // Per-tire 2x2 grid with current target pressures
        const float tw = 74f, th = 40f;
        float gx = x + 14f, gy = y + MenuHeadH + 4f;
        for (int i = 0; i < 4; i++)
        {
            bool use = (f & 1 << i) != 0;
            // Index i maps to column i % 2 and row i / 2, so LF and RF sit on the top row and LR
            // and RR below. For example, i = 3 gives cx = gx + 82 and cy = gy + 48.
            float cx = gx + (i % 2) * (tw + 8f), cy = gy + (i / 2) * (th + 8f);
            FillRounded(cx, cy, tw, th, 5f, use ? ColGood : ColSlot, use ? 0.85f : 1f);
            Text(names[i], cx + 8f, cy + 3f, MenuItemH, 16f, 12f,
                 use ? 0x000000u : ColDim, FontWeight.Bold);
            // Only tyres selected for change show a target pressure, printed with no decimals; the
            // others read "keep" in the dim colour.
            Text(use ? $"{tel.PitSvPressures[i]:0} kPa" : "keep",
                 cx + 8f, cy + 19f, tw - 16f, 16f, 11f,
                 use ? 0x0B0E13u : ColDim);
        }

        // Service-flag column on the right
        float cxStart = gx + 2 * (tw + 8f) + 12f;
        // The flag column starts 12 px right of the two 82 px tyre columns, which is x + 190, and
        // runs to 14 px from the panel's right edge.
        float cw = x + w - cxStart - 14f;
        (string k, string val, uint col)[] rows =
        {
            ("Fuel", doFuel ? $"+{tel.PitSvFuel:0.0} L" : "none", doFuel ? ColAccent : ColDim),
            ("Tearoff", doTear ? "yes" : "no", doTear ? ColText : ColDim),
            ("Fast repair", doFast ? "USE" : $"{tel.FastRepairAvailable} avail", doFast ? ColWarn : ColDim),
        };
        const float rowSpan = MenuItemH;
        for (int i = 0; i < rows.Length; i++)
        {
            // Rows are MenuItemH apart, starting just under the header. The label box takes the
            // left 55 % and the value is right-aligned in the right half.
            float ry = y + MenuHeadH + 6f + i * rowSpan;
            Text(rows[i].k, cxStart, ry, cw * 0.55f, rowSpan, 13f, ColDim);
            Text(rows[i].val, cxStart + cw * 0.5f, ry, cw * 0.5f, rowSpan, 13f,
                 rows[i].col, FontWeight.SemiBold, DW.TextAlignment.Trailing);
        }

        // Fuel add input display
        FillRounded(x + 284f, y + 132f, 42f, 24f, 4f, ColSlot);
        // The -5 L and +5 L boxes sit at fixed offsets from the panel origin and do not scale with
        // w or h.
        Text("-5 L", x + 284f, y + 134f, 42f, 20f, 12f, ColText, FontWeight.SemiBold, TextAlignment.Center);
        FillRounded(x + 330f, y + 132f, 42f, 24f, 4f, ColSlot);
        Text("+5 L", x + 330f, y + 134f, 42f, 20f, 12f, ColText, FontWeight.SemiBold, TextAlignment.Center);

        // Required repair duration + driver settings readback
        float by = gy + 2 * (th + 8f) + 8f;
        // Required repair time takes precedence over optional, and each shows only above 0.05 s.
        // For example, 0.03 s required with 12.4 s optional prints the optional line.
        if (tel.PitRepairLeft > 0.05f)
            Text($"REQUIRED REPAIR  {tel.PitRepairLeft:0.0}s", x + 14f, by, w - 28f, 20f, 14f,
                 ColBad, FontWeight.Bold);
        else if (tel.PitOptRepairLeft > 0.05f)
            Text($"optional repair  {tel.PitOptRepairLeft:0.0}s", x + 14f, by, w - 28f, 20f, 13f,
                 ColWarn, FontWeight.SemiBold);
        else
            Text("no damage", x + 14f, by, w - 28f, 20f, 13f, ColDim);

        // The settings strip sits MenuHeadH above the panel bottom, with a separator 6 px higher.
        // The width inside 14 px margins is split into three equal columns, aligned left, centre
        // and right.
        float sy = y + h - MenuHeadH;
        _rt.DrawLine(new(x + 14f, sy - 6f), new(x + w - 14f, sy - 6f), Brush(ColLine, 1f));
        // Values at or below these small thresholds print a dash, so a zero TC or ABS setting
        // shows "—" rather than 0.
        string bias = tel.BrakeBias > 0.1f ? $"{tel.BrakeBias:0.0}%" : "—";
        string tc = tel.DcTractionControl > 0.01f ? $"{tel.DcTractionControl:0}" : "—";
        string abs = tel.DcAbs > 0.01f ? $"{tel.DcAbs:0}" : "—";
        Text("BIAS " + bias, x + 14f, sy, (w - 28f) / 3, 22, 13, ColText, FontWeight.SemiBold);
        Text("TC " + tc, x + 14f + (w - 28) / 3, sy, (w - 28) / 3, 22, 13, ColText, FontWeight.SemiBold, TextAlignment.Center);
        Text("ABS " + abs, x + 14f + (w - 28) * 2f / 3, sy, (w - 28) / 3, 22, 13, ColText, FontWeight.SemiBold, TextAlignment.Trailing);
    }
    /// <summary>
    /// Puts a wind compass at the right and a five-row table at the left. The table is narrowed by
    /// the compass diameter plus 56 px.
    /// </summary>
    private void DrawWeather(float x, float y, float w, float h, TelemetrySnapshot? tel)
    {
        Panel(x, y, w, h, "Conditions");
        if (tel == null) return;

        // The radius is the smaller of 16 % of the width and 32 % of the height left after 60 px.
        // The disc centre sits r + 22 px in from the right edge and r below y + 48.
        float r = MathF.Min(w * 0.16f, (h - 60f) * 0.32f);
        _rt.DrawEllipse(new Ellipse(new Vector2(x + w - r - 22f, y + 48f + r), r, r),
                                    Brush(ColLine, 1f), 1.5f);
        Text("N", (x + w - r - 22f) - 5f, (y + 48f + r) - r - 15f, 12f, 12f, 10f, ColDim); // always above, outside the disc
        float dir = tel.WindDir;
        // WindDir is used as radians measured clockwise from up: sin drives x and minus cos drives
        // y, so 0 points at the N label and π/2 points right. The line runs from 0.55 r behind the
        // centre to 0.85 r ahead of it, with a dot on the tip.
        var tip = new Vector2((x + w - r - 22f) + MathF.Sin(dir) * r * 0.85f, (y + 48f + r) - MathF.Cos(dir) * r * 0.85f);
        var back = new Vector2((x + w - r - 22f) - MathF.Sin(dir) * r * 0.55f, (y + 48f + r) + MathF.Cos(dir) * r * 0.55f);
        _rt.DrawLine(back, tip, Brush(ColAccent, 1f), 3f);
        _rt.FillEllipse(new Ellipse(tip, 4f, 4f), Brush(ColAccent));
        // Multiplying by 3.6 turns metres per second into the km/h shown, so 5 m/s prints "18
        // km/h" centred under the disc.
        Text($"{tel.WindVel * 3.6f:0} km/h",
             x + w - r * 2 - 28f, y + 48f + r + r + 6f, r * 2 + 12f, 16f, 12f, ColText,
             FontWeight.SemiBold, TextAlignment.Center);

        // Wetness is clamped to 0–7 before it indexes WetnessNames. Levels 0–2 draw in the good
        // colour, 3–4 in warn and 5–7 in bad.
        int wet = Math.Clamp(tel.TrackWetness, 0, 7);
        uint wetCol = wet <= 2 ? ColGood : wet <= 4 ? ColWarn : ColBad;
        var rows = new (string k, string val, uint col)[]
        {
            ("Skies", SkiesNames[Math.Clamp(tel.Skies, 0, 3)], ColText),
            ("Track", WetnessNames[wet], wetCol),
            ("Air \\ Track", $"{tel.AirTemp:0}° / {tel.TrackTemp:0}°", ColText),
            ("Humidity", $"{tel.RelativeHumidity * 100:0}%", ColText),
            ("Rain", tel.Precipitation > 0.005f ? $"{tel.Precipitation * 100:0}%" : "none",
                     tel.Precipitation > 0.005f ? ColBad : ColDim),
        };
        // Each of the five rows gets an equal share of h − 48. Keys take the left 45 % of the
        // table and values start at 42 %.
        float rowsW = w - r * 2 - 56f, rh = (h - 48f) / rows.Length;
        for (int i = 0; i < rows.Length; i++)
        {
            float ry = y + 40f + i * rh;
            Text(rows[i].k, x + 14f, ry, rowsW * 0.45f, rh, 13f, ColDim);
            Text(rows[i].val, x + 14f + rowsW * 0.42f, ry, rowsW * 0.58f, rh, 13f, rows[i].col, FontWeight.SemiBold);
        }
        // The fog badge appears only above 2 % and sits at the top right, in the title area.
        if (tel.FogLevel > 0.02f)
            Text($"FOG {tel.FogLevel * 100:0}%", x + w - 90f, y + 6f, 80f, 20f, 12f, ColWarn,
                 FontWeight.Bold, TextAlignment.Trailing);
    }
    public int TrackMapMode { get; set; }

    /// <summary>
    /// Plots lateral g on x and longitudinal g on y, with positive LongAccel upward, inside rings
    /// one g apart. maxG comes from GRange clamped to 1–5 unless auto-scale overrides it.
    /// </summary>
    private void DrawGForce(float x, float y, float w, float h, TelemetrySnapshot? tel, Widget wg)
    {
        Panel(x, y, w, h, "G-Force");
        if (tel == null) return;
        float maxG = (float)Math.Clamp(wg.GRange, 1.0, 5.0);
        if (wg.GAutoScale)
        {
            // Auto-scale tracks the combined g. The held peak decays by 0.2 % per call unless the
            // live value beats it. The target rounds that peak up to the next 0.5 g within 1–5,
            // and the range eases 5 % of the gap per call. For example, a 1.3 g peak gives
            // ceil(2.6) / 2 = 1.5 g.
            float live = MathF.Sqrt(tel.LatAccel * tel.LatAccel
                                  + tel.LongAccel * tel.LongAccel) / 9.81f;
            _gAutoPeak = MathF.Max(live, _gAutoPeak * 0.998f);
            float target = Math.Clamp(MathF.Ceiling(_gAutoPeak * 2f) / 2f, 1f, 5f);
            // A non-positive range means first use, so the range jumps straight to the target
            // instead of easing up from zero.
            if (_gAutoRange <= 0f) _gAutoRange = target;
            _gAutoRange += (target - _gAutoRange) * 0.05f;
            maxG = _gAutoRange;
        }
        float cx = x + w * 0.5f, cy = y + MenuItemH + (h - 44f) * 0.5f;
        float r = MathF.Min(w, h - 44f) * 0.42f;
        float sLat = wg.GInvertLat ? -1f : 1f;
        float sLon = wg.GInvertLong ? -1f : 1f;
        bool lockH = wg.GLockHorizontal;
        bool lockV = wg.GLockVertical;

        // Rings + cross hairs
        int rings = (int)MathF.Ceiling(maxG);
        // Ring i sits at i / maxG of the radius, and the last ring is capped at the outer edge.
        // For maxG 1.5 there are two rings, at 0.67 r and r. Only the inner ring, whose i is below
        // maxG, gets a label. Even-numbered rings are drawn thicker.
        for (int i = 1; i <= rings; i++)
        {
            float rr = r * MathF.Min(i, maxG) / maxG;
            _rt.DrawEllipse(new Ellipse(new Vector2(cx, cy), rr, rr), Brush(ColLine, 1f),
                                        i % 2 == 0 ? 1.5f : 1f);
            if (i < maxG)
                Text(i.ToString(), cx + rr + 3f, cy - 16f, 20f, 14f,
                     10f, ColDim, FontWeight.Normal);
        }
        // A locked axis hides its cross-hair and thickens the other one to 2 px.
        if (!lockH)
            _rt.DrawLine(new Vector2(cx - r, cy), new Vector2(cx + r, cy), Brush(ColLine, 1f),
                                lockV ? 2f : 1f);
        if (!lockV)
            _rt.DrawLine(new Vector2(cx, cy - r), new Vector2(cx, cy + r), Brush(ColLine, 1f),
                                lockH ? 2f : 1f);

        float latG = tel.LatAccel / 9.81f, lonG = tel.LongAccel / 9.81f;
        // GSmoothing in the range 0–0.9 maps to a blend factor k from 1 down to 0.1. Each call
        // moves the smoothed values by k times the gap, so a setting of 0.9 moves them 10 % per
        // call.
        float k = 1f - (float)Math.Clamp(wg.GSmoothing, 0, 0.9);
        _gSmLat += (latG - _gSmLat) * k;
        _gSmLon += (lonG - _gSmLon) * k;
        float lat = lockH ? 0f : _gSmLat * sLat;
        float lon = lockV ? 0f : _gSmLon * sLon;
        // Fading trail of recent smoothed samples (locked axes use a
        // zero offset, so a locked axis draws a flat line)
        if (wg.GTrail)
        {
            // The trail points are the per-snapshot g pairs that PushInputs queues. Alpha rises
            // linearly from the oldest point to 0.45 for the newest, and each point is clamped to
            // the outer ring.
            var pts = _gTrail.ToArray();
            for (int i = 0; i < pts.Length; i++)
            {
                float a = (i + 1) / (float)pts.Length * 0.45f;
                float tx = cx + (lockH ? 0f : Math.Clamp(pts[i].lat * sLat / maxG, -1f, 1f) * r);
                float ty = cy - (lockV ? 0f : Math.Clamp(pts[i].lon * sLon / maxG, -1f, 1f) * r);
                _rt.FillEllipse(new Ellipse(new Vector2(tx, ty), 2.5f, 2.5f), Brush(ColAccent, a));
            }
        }

        double now = NowSec;
        double hold = Math.Clamp(wg.GPeakHoldSec, 1, 30);
        // Each tracker receives only its own half-axis as a non-negative value. Left takes
        // negative lateral, right takes positive lateral, acc takes positive longitudinal and brk
        // takes negative longitudinal. The hold time is clamped to 1–30 s.
        _gPkLeft = _pkL.Update(MathF.Max(0f, -latG), now, hold);
        _gPkRight = _pkR.Update(MathF.Max(0f, latG), now, hold);
        _gPkAcc = _pkA.Update(MathF.Max(0f, lonG), now, hold);
        _gPkBrk = _pkB.Update(MathF.Max(0f, -lonG), now, hold);

        // Peak tick marks: small amber dashes on the axes showing each
        // axis' recent maximum. Axes that are locked get no ticks.
        if (wg.GPeakHold)
        {
            float tk = MathF.Max(6f, r * 0.08f);
            void HTick(float pk, float sign)
            {
                // Peaks below 0.05 g draw no tick. Positions are clamped to the outer ring and use
                // the same inversion signs as the dot.
                if (lockH || pk < 0.05f) return;
                float tx = cx + sign * sLat * Math.Clamp(pk / maxG, 0f, 1f) * r;
                _rt.DrawLine(new Vector2(tx, cy - tk), new Vector2(tx, cy + tk),
                             Brush(ColWarn, 1f), 2f);
            }
            void VTick(float pk, float sign)
            {
                if (lockV || pk < 0.05f) return;
                float ty = cy - sign * sLon * Math.Clamp(pk / maxG, 0f, 1f) * r;
                _rt.DrawLine(new Vector2(cx - tk, ty), new Vector2(cx + tk, ty),
                             Brush(ColWarn, 1f), 2f);
            }
            HTick(_gPkLeft, -1f); HTick(_gPkRight, 1f);
            VTick(_gPkAcc, 1f);   VTick(_gPkBrk, -1f);
        }

        // The dot uses the smoothed, inverted and locked values. Its colour and the magnitude
        // readout use the unsmoothed combined g: above 83 % of maxG is bad and above 50 % is warn.
        float dx = cx + Math.Clamp(lat / maxG, -1f, 1f) * r;
        float dy = cy - Math.Clamp(lon / maxG, -1f, 1f) * r;
        float mag = MathF.Sqrt(latG * latG + lonG * lonG);
        uint col = mag > maxG * .83f ? ColBad : mag > maxG * .5f ? ColWarn : ColGood;
        // GDotSize, clamped to 0.25–6, scales a 6 px radius, which gives 1.5–36 px.
        float dotSize = 6f * (float)Math.Clamp(wg.GDotSize, 0.25, 6.0);
        _rt.FillEllipse(new Ellipse(new Vector2(dx, dy), dotSize, dotSize), Brush(col));
        _rt.DrawEllipse(new Ellipse(new Vector2(dx, dy), dotSize, dotSize), Brush(ColText), 1.5f);

        Text($"{mag:0.00}g", x + w - 84f, y + 32f, 70f, 26f, 20f, col, FontWeight.Bold, TextAlignment.Trailing);
        // Without peak hold, the bottom line shows the live magnitudes, labelled acc or brk by
        // sign. With peak hold, it shows the four held peaks.
        string readout = !wg.GPeakHold
            ? $"lat {MathF.Abs(latG):0.00}   {(lonG >= 0 ? "acc" : "brk")} {MathF.Abs(lonG):0.00}"
            : $"peak  L {_gPkLeft:0.00}  R {_gPkRight:0.00}   acc {_gPkAcc:0.00}  brk {_gPkBrk:0.00}";
        Text(readout, x + 14f, y + h - 24f, w - 28f, 16f, 12f, ColDim);
    }

    /// <summary>
    /// Reads the leading run of digits, dots and commas after trimming and lowercasing, and turns a
    /// comma into a dot. The value is scaled by 1609.34 if "mi" appears anywhere in the text,
    /// otherwise by 1000. For example, "5,51 km" gives 5510 m and "3.2 mi" gives about 5149.9 m.
    /// Empty text, a leading non-digit, or a value of 0.1 or less returns 4000.
    /// </summary>
    private static float ParseTrackMeters(string? s)
    {
        if (string.IsNullOrWhiteSpace(s)) return 4000f;
        s = s.Trim().ToLowerInvariant();
        bool miles = s.Contains("mi");
        string num = new string(s.TakeWhile(ch => char.IsDigit(ch) || ch == '.' || ch == ',').ToArray())
                         .Replace(',', '.');
        return float.TryParse(num, System.Globalization.NumberStyles.Float,
                   System.Globalization.CultureInfo.InvariantCulture, out float v) && v > 0.1f
            ? v * (miles ? 1609.34f : 1000f) : 4000f;
    }
    /// <summary>
    /// Places every other car on a vertical strip by its lap-distance gap to the player, with cars
    /// ahead drawn upward. The player marker stays fixed at the centre, and sideways offsets come
    /// from the left/right occupancy code.
    /// </summary>
    private void DrawRadar(float x, float y, float w, float h, TelemetrySnapshot? tel, SessionMeta? meta, Widget wgt)
    {
        Panel(x, y, w, h, "Radar");
        if (tel == null) return;

        // Lane-aware proximity model: an opponent only triggers the tint when
        // it is within EnterM meters AND abreast (same "lane column") as the
        // player. Once triggered, a car stays "latched" until it drops back
        // beyond LeaveM.
        float EnterM = (float)(wgt.RadarEnterThreshold > 0 ? wgt.RadarEnterThreshold : 7.0);
        // LeaveM is never below EnterM, which gives hysteresis. With the defaults of 7 and 10 m, a
        // car latches within 7 m and releases only at 10 m or more.
        float LeaveM = MathF.Max(EnterM, (float)(wgt.RadarLeaveThreshold > 0 ? wgt.RadarLeaveThreshold : 10.0));
        float scaleX = (float)Math.Clamp(wgt.RadarScaleX, 0.5, 2.5);
        float scaleY = (float)Math.Clamp(wgt.RadarScaleY, 0.5, 2.5);
        float sidesSign = wgt.RadarSwapSides ? -1f : 1f;

        float trackM = ParseTrackMeters(meta?.TrackLength); // meters per full lap
        var player = tel.Cars.FirstOrDefault(c => c.Idx == tel.PlayerCarIdx);

        float bx = x + 14f, by = y + MenuItemH, bw = w - 28f, bh = h - 62f;
        float pcx = bx + bw / 2f, pcy = by + bh / 2f;
        // The box height spans 100 m, so a 200 px box gives 2 px per metre.
        float pxPerMeter = bh / 100f; // ±50 m fits the box

        double now = NowSec;
        float nearestAhead = float.MaxValue;
        float aheadClosing = 0f;
        float nearestBehind = float.MaxValue;
        float behindClosing = 0f;

        var box = new Rect(bx, by, bw, bh);
        _rt.FillRectangle(box, Brush(0x0E141Bu, _currentWidgetBgAlpha));
        // Everything up to PopAxisAlignedClip is clipped to the box, so markers beyond its edge
        // are cut off rather than drawn over the readouts.
        _rt.PushAxisAlignedClip(box, AntialiasMode.PerPrimitive);
        // Reference gridlines every 10 m; bold center line
        for (int m = -40; m <= 40; m += 10)
        {
            float gridY = pcy - m * pxPerMeter;
            _rt.DrawLine(new Vector2(bx, gridY), new Vector2(bx + bw, gridY),
                                Brush(ColLine, m == 0 ? 0.9f : 0.35f), 1f);
            if (m != 0 && m % 20 == 0)
                Text($"{Math.Abs(m)}", bx + 4, gridY - 14f, MenuItemH, 12f, 9f, ColDim);
        }
        // Markers are at least 14 px tall, or 4.8 m at the current scale. markerW is the sideways
        // step for a full lane offset, capped at 56 px.
        float markerW = MathF.Min(bw / 3.4f, 56f), markerH = MathF.Max(4.8f * pxPerMeter, 14f);

        // Codes 2, 4 and 5 count as left occupied and codes 3, 4 and 6 as right occupied, so 4
        // counts as both.
        bool leftBlocked = tel.CarLeftRight == 2 || tel.CarLeftRight is 4 or 5;
        bool rightBlocked = tel.CarLeftRight is 3 or 4 or 6;
        bool blocked = false;

        // Without a player entry no opponent markers are drawn; only the centre marker and "clear"
        // readouts appear.
        if (player != null)
        {
            foreach (var c in tel.Cars)
            {
                if (c.Idx == tel.PlayerCarIdx || c.TrackSurface == TrkLoc.NotInWorld) continue;

                double diff = c.LapDistPct - player.LapDistPct;
                // The lap-fraction gap is wrapped into −0.5…0.5 so cars across the start line stay
                // close. For example, player 0.995 and car 0.001 give −0.994 + 1 = 0.006, which is
                // 24 m ahead on a 4000 m track.
                if (diff > 0.5) diff -= 1.0; else if (diff < -0.5) diff += 1.0;
                float signedM = (float)(diff * trackM); // + = car ahead, − = car behind
                float absM = MathF.Abs(signedM);

                // Beyond 58 m a car's side and lane state are dropped. When it returns, it gets a
                // fresh side choice and a lane starting at zero.
                if (absM > 58f) { _radarSide.Remove(c.Idx); _radarLane.Remove(c.Idx); continue; }

                // Lane-column determination (no direct SDK feed for this).
                // Store the side AND a smoothed lane offset so cars change lanes
                // with a visible slide rather than snapping sideways.
                bool was = _radarSide.ContainsKey(c.Idx);
                float distM = MathF.Abs(signedM);
                float wantSide = 0f; // -1 = left column, +1 = right column, 0 = same lane
                // A latched car keeps its stored side. A new car takes the free side, splits by
                // index parity when both sides are occupied, and otherwise gets a half offset,
                // left when ahead and right when behind. Only cars inside EnterM set the blocked
                // border; latched cars between EnterM and LeaveM do not.
                if (distM < EnterM || (was && distM < LeaveM))
                {
                    blocked |= distM < EnterM;
                    if (!was)
                    {
                        if (leftBlocked && !rightBlocked)
                            wantSide = -1f;
                        else if (rightBlocked && !leftBlocked)
                            wantSide = 1f;
                        else if (leftBlocked && rightBlocked)
                            wantSide = (c.Idx % 2 != 0) ? 1f : -1f;
                        else
                            wantSide = signedM >= 0 ? -0.5f : 0.5f;
                        _radarSide[c.Idx] = wantSide;
                    }
                    else
                    {
                        wantSide = _radarSide[c.Idx];
                    }
                }
                else
                {
                    // Outside the latch window the target is 0, so the car slides back into the
                    // player's lane.
                    _radarSide.Remove(c.Idx);
                }

                // Target lane offset with smoothing
                _radarLane.TryGetValue(c.Idx, out float lane);
                float targetLane = wantSide;
                // The lane moves 12 % of the remaining gap per call. Moving from 0 toward −1, it
                // reads −0.12, then about −0.23, then about −0.32.
                lane += (targetLane - lane) * 0.12f;
                _radarLane[c.Idx] = lane;

                // RadarSwapSides mirrors every sideways offset. Cars behind have a negative
                // signedM, so their py lies below the centre.
                float px = pcx + lane * markerW * sidesSign;
                float py = pcy - signedM * pxPerMeter;

                bool isTarget = c.Idx == SelectedOpponentIdx;
                float closing = RadarClosing(c.Idx, signedM, now);
                // A car behind with a closing value above 1.5 is drawn in warn unless it is on pit
                // road. The selected opponent's colour takes precedence over every other case.
                bool danger = signedM < 0 && closing > 1.5f && !c.OnPitRoad;
                uint col = isTarget ? ColGood : c.OnPitRoad ? ColDim : danger ? ColWarn : ColText;

                FillRounded(px - 9f * scaleX, py - markerH * scaleY / 2f, 18f * scaleX, markerH * scaleY, 3f, col, 0.92f);

                // A car exactly level, at 0 m, counts as neither ahead nor behind.
                if (signedM > 0 && absM < nearestAhead) { nearestAhead = absM; aheadClosing = closing; }
                if (signedM < 0 && absM < nearestBehind) { nearestBehind = absM; behindClosing = closing; }
            }
        }

        RadarForget(now);     // bound the dictionaries to cars still present
        FillRounded(pcx - 10f * scaleX, pcy - markerH * scaleY / 2f, 20f * scaleX, markerH * scaleY, 3f, ColAccent, 1f);
        _rt.PopAxisAlignedClip();

        // Readout rows under the box: nearest car ahead / behind, distance + closing
        float ty = by + bh + 3f;
        // TrimEnd drops the trailing space when ClosingText yields a blank suffix.
        string ahead = nearestAhead < float.MaxValue
            ? $"▲ {nearestAhead:0} m {ClosingText(aheadClosing)}".TrimEnd()
            : "▲ clear";
        string behind = nearestBehind < float.MaxValue
            ? $"▼ {nearestBehind:0} m {ClosingText(behindClosing)}".TrimEnd()
            : "▼ clear";
        Text(ahead, bx, ty, bw / 2, 16, 10, nearestAhead < float.MaxValue ? ColText : ColDim);
        // The behind readout turns warn at the same closing threshold of 1.5 that the markers use.
        Text(behind, bx + bw / 2, ty, bw / 2, 16, 10,
             nearestBehind < float.MaxValue && behindClosing > 1.5f ? ColWarn
                 : nearestBehind < float.MaxValue ? ColText : ColDim, FontWeight.Normal, TextAlignment.Trailing);

        // The border uses the bad colour only for code 4, and warn for any other code.
        if (blocked)
            _rt.DrawRectangle(box,
                              Brush(tel.CarLeftRight != 4 ? ColWarn : ColBad, 1f), 2.5f);
    }

    /// <summary>
    /// Inverts the offset-and-scale transform used for the track map and tests the point against a
    /// 420 × 34 title strip in canvas units. A zero or negative scale returns false before any
    /// division.
    /// </summary>
    public bool HitTestTrackMapTitle(float screenX, float screenY)
    {
        if (_tmapScaleX <= 0 || _tmapScaleY <= 0) return false;
        // screen -> profile canvas space
        float px = (screenX - _tmapOffX) / _tmapScaleX;
        float py = (screenY - _tmapOffY) / _tmapScaleY;
        return px >= 0 && px < 420 && py >= 0 && py < 34;
    }

    public TrackMapLearner TrackMap => _trackMap;
}
