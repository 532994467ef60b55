/*
 * Draws the gauge widgets of the dashboard onto the Direct2D render target: clocks, an opponent
 * comparison panel with a gap graph, gear, speed, RPM bars, a shift light, track progress and a
 * steering wheel. Each Draw method gets its rectangle and a telemetry snapshot that may be null;
 * with no snapshot most of them show dashes or fixed sample values. They share renderer state such
 * as _curAccent, _curBlink, _rlRedline and _textFill. The gear-RPM, shift-light and RPM bar
 * methods store the widget's RpmFlash in _curRpmFlash before the shift helpers are called. Dispose
 * releases the cached layouts, glyph bitmaps, geometries, gradients, brushes and text formats.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using IrSdk;
using Vortice.Direct2D1;
using Vortice.DirectWrite;

namespace WpfDash;

public sealed partial class DashRenderer : IDisposable {
    (string title, string value, string sub) ClockParts(WidgetType t, TelemetrySnapshot tel) {
        // Local time comes from the system clock, so it shows even with no telemetry. The track,
        // session and remaining values need a snapshot and fall back to dashes. Any other widget
        // type gets a generic placeholder.
        switch (t) {
            case WidgetType.ClockLocal:
                return ("LOCAL TIME", DateTime.Now.ToString("HH:mm:ss"), DateTime.Now.ToString("ddd, MMM d yyyy"));
            case WidgetType.ClockTrack:
                return ("TRACK TIME", tel != null ? TimeOfDay(tel.SessionTimeOfDay) : "--:--:--", "sim time of day");
            case WidgetType.ClockSession:
                return ("SESSION", tel != null ? FmtClock(tel.SessionTime) : "--:--", "elapsed");
            case WidgetType.ClockRemain:
                return ("REMAINING", tel != null ? FmtClock(tel.SessionTimeRemain) : "--:--", "until session end");
            default:
                return ("CLOCK", "--:--:--", "");
        }
    }

    void DrawClock(float x, float y, float w, float h, WidgetType t, TelemetrySnapshot tel) {
        Panel(x, y, w, h, null);
        var (title, value, sub) = ClockParts(t, tel);
        // The title sits at the top left. The value fills the band from 22% to 74% of the height,
        // with a font 40% of the height. The subtitle goes underneath it.
        Text(title, x + 14f, y + 8f, w - 28f, 18f, 13f, ColDim, FontWeight.SemiBold, TextAlignment.Leading, false);
        Text(value, x, y + h * 0.22f, w, h * 0.52f, h * 0.4f, ColText, FontWeight.Bold, TextAlignment.Center, false);
        Text(sub, x, y + h * 0.74f, w, h * 0.22f, 12f, ColDim, FontWeight.Normal, TextAlignment.Center, false);
    }

    void DrawClockAll(float x, float y, float w, float h, TelemetrySnapshot tel) {
        Panel(x, y, w, h, "Clocks");
        (string label, string value)[] rows = {
            ("Local", DateTime.Now.ToString("HH:mm:ss")),
            ("Date", DateTime.Now.ToString("ddd, MMM d yyyy")),
            ("Track", tel != null ? TimeOfDay(tel.SessionTimeOfDay) : "--:--:--"),
            ("Session", tel != null ? FmtClock(tel.SessionTime) : "--:--"),
            ("Remaining", tel != null ? FmtClock(tel.SessionTimeRemain) : "--:--"),
        };
        // The 36 px heading offset and an 8 px bottom margin are taken off before the five rows
        // share the height. For example, h = 244 gives (244 - 44) / 5 = 40 px per row.
        float rowH = (h - 44f) / rows.Length;
        for (int i = 0; i < rows.Length; i++) {
            float ry = y + 36f + i * rowH;
            Text(rows[i].label, x + 16f, ry, w / 2f - 16f, rowH, 15f, ColDim, FontWeight.Normal, TextAlignment.Leading, false);
            // The value column starts 12 px left of the middle and is right-aligned, so a long
            // date can reach into the label half without being clipped at the panel edge.
            Text(rows[i].value, x + w / 2f - 12f, ry, w / 2f - 6f, rowH, 17f, ColText, FontWeight.SemiBold, TextAlignment.Trailing, false);
        }
    }

    /// <summary>
    /// NaN, infinity, negatives and anything over a week (604800 s) give dashes. For example, 3725
    /// s gives 1 hour, 2 minutes and 5 seconds, shown as "1:02:05", while 125 s gives "2:05".
    /// Minutes are only zero-padded when hours are shown.
    /// </summary>
    static string FmtClock(double t) {
        if (!double.IsFinite(t) || t < 0d || t > 604800d) { return "--:--"; }
        int hours = (int)(t / 3600d);
        int minutes = (int)(t % 3600d / 60d);
        int seconds = (int)(t % 60d);
        if (hours <= 0) { return $"{minutes}:{seconds:00}"; }
        return $"{hours}:{minutes:00}:{seconds:00}";
    }

    /// <summary>
    /// Any gap at or below 0.001 s, negatives included, reads "Leader". Under a minute the gap
    /// shows as seconds with one decimal, so 12.34 gives "+12.3". Longer gaps reuse FmtClock, so 75
    /// gives "+1:15".
    /// </summary>
    static string FmtGap(float g) {
        if (!float.IsFinite(g)) { return "-"; }
        if (g <= 0.001f) { return "Leader"; }
        if (g < 60f) { return $"+{g:0.0}"; }
        return "+" + FmtClock(g);
    }

    void DrawDifferential(float x, float y, float w, float h, DifferentialTelemetry diff, TelemetrySnapshot tel) {
        // "(est.)" is added to the title when the gap is not flagged as real. The panel and its
        // title are drawn even when there is no telemetry.
        Panel(x, y, w, h, "vs " + diff.OpponentName + (diff.GapIsReal ? "" : "  (est.)"));
        if (tel == null) { return; }

        float top = y + 50f;
        float gap = diff.GapToOpponent;
        // A positive gap is labelled "they lead" and shown in the warning colour. A gap of exactly
        // zero counts as "you lead".
        bool theyLead = gap > 0f;
        uint gapCol = theyLead ? ColWarn : ColGood;
        Text($"{MathF.Abs(gap):0.00}s", x + 14f, top, 150f, 40f, 28f, gapCol, FontWeight.Bold, TextAlignment.Leading, false);
        Text(theyLead ? "they lead" : "you lead", x + 14f, top + 32f, 90f, 16f, 12f, ColDim, FontWeight.Normal, TextAlignment.Leading, false);

        // The closing speed is shown negated. Positive values get a "+" sign and the good colour,
        // values within ±0.01 s/s are dimmed, and negatives get the bad colour with the minus sign
        // from formatting.
        float closing = -diff.GapClosingSpeed;
        uint closingCol = closing > 0.01f ? ColGood : closing < -0.01f ? ColBad : ColDim;
        Text($"{(closing >= 0f ? "+" : "")}{closing:0.00}s/s", x + 150f, top, 150f, 40f, 20f, closingCol, FontWeight.SemiBold, TextAlignment.Leading, false);
        Text("closing rate", x + 150f, top + 32f, 90f, 16f, 12f, ColDim, FontWeight.Normal, TextAlignment.Leading, false);

        // The laps-to-catch figure appears only while closing and when it lies strictly between 0
        // and 99.
        if (diff.IsClosing && diff.LapsToClose > 0f && diff.LapsToClose < 99f) {
            Text($"{diff.LapsToClose:0.0}", x + 330f, top, 90f, 40f, 26f, ColAccent, FontWeight.Bold, TextAlignment.Leading, false);
            Text("laps to catch", x + 330f, top + 32f, 90f, 16f, 12f, ColDim, FontWeight.Normal, TextAlignment.Leading, false);
        }

        float cellY = top + 58f;
        // Three cells share the width left after 14 px side margins and two 7 px gaps. For
        // example, w = 440 gives (440 - 42) / 3 ≈ 132.7 px per cell.
        float cellW = (w - 28f - 14f) / 3f;
        float cellH = 42f;
        // RPM differences under 150 are dimmed. A positive relative RPM uses the warning colour
        // and a negative one the good colour.
        DrawCompareCell(x + 14f, cellY, cellW, cellH, "RPM", $"{diff.OpponentRpm:0}", $"{tel.Rpm:0}",
            MathF.Abs(diff.RelativeRpm) < 150f ? ColDim : diff.RelativeRpm > 0f ? ColWarn : ColGood);
        DrawCompareCell(x + 14f + cellW + 7f, cellY, cellW, cellH, "GEAR", FmtGear(diff.OpponentGear), FmtGear(tel.Gear),
            diff.RelativeGear == 0 ? ColDim : diff.RelativeGear > 0 ? ColWarn : ColGood);
        // 57.3 converts radians to degrees, for example 0.5 rad gives 29°. Steering differences
        // under 0.1 rad are dimmed.
        DrawCompareCell(x + 14f + (cellW + 7f) * 2f, cellY, cellW, cellH, "STEER", $"{diff.OpponentSteerRad * 57.3f:0}°", $"{tel.SteeringAngleRad * 57.3f:0}°",
            MathF.Abs(diff.RelativeSteerRad) < 0.1f ? ColDim : ColSteer);

        float graphY = cellY + cellH + 12f;
        // The graph takes whatever height is left below the cells, less a 14 px bottom margin. It
        // is drawn only with at least two samples and more than 20 px of height.
        float graphH = h - (graphY - y) - 14f;
        if (diff.GapHistory.Count >= 2 && graphH > 20f) {
            _rt.FillRectangle(new Vortice.Mathematics.Rect(x + 14f, graphY, w - 28f, graphH), Brush(0x0E141Bu, _currentWidgetBgAlpha));
            DrawGapGraph(x + 14f, graphY, w - 28f, graphH, diff.GapHistory);
        }
    }

    /// <summary>
    /// Gear -1 shows as reverse and 0 as neutral. Any other value prints as its number.
    /// </summary>
    static string FmtGear(int g) {
        if (g == -1) { return "R"; }
        if (g == 0) { return "N"; }
        return g.ToString();
    }

    void DrawCompareCell(float x, float y, float w, float h, string label, string oppVal, string myVal, uint col) {
        // The opponent's value is drawn large in the given colour, and the player's value small,
        // right-aligned and prefixed "you".
        FillRounded(x, y, w, h, 4f, ColSlot, 1f);
        Text(label, x + 8f, y + 3f, w - 16f, 13f, 10f, ColDim, FontWeight.SemiBold, TextAlignment.Leading, false);
        Text(oppVal, x + 8f, y + 15f, w * 0.5f, h - 18f, 16f, col, FontWeight.Bold, TextAlignment.Leading, false);
        Text("you " + myVal, x + w * 0.42f, y + 19f, w * 0.58f - 8f, h - 22f, 11f, ColDim, FontWeight.Normal, TextAlignment.Trailing, false);
    }

    void DrawGapGraph(float x, float y, float w, float h, List<float> history) {
        if (history.Count < 2) { return; }
        // Only every 30th sample is used, both to find the vertical range and to plot. This keeps
        // the point count small for long histories.
        const int step = 30;
        var pts = new List<Vector2>();
        float min = float.MaxValue;
        float max = float.MinValue;
        for (int i = 0; i < history.Count; i += step) {
            float v = history[i];
            if (v < min) { min = v; }
            if (v > max) { max = v; }
        }
        float range = max - min;
        // A spread under 0.1 s is replaced by 1, so a nearly flat history sits low in the box
        // instead of being stretched across the full height.
        if (range < 0.1f) { range = 1f; }

        // This is the ceiling of Count / 30. For example, 95 samples give 4 points, at indexes 0,
        // 30, 60 and 90, spaced w / 3 apart.
        int count = (history.Count + step - 1) / step;
        for (int j = 0; j < count; j++) {
            int k = j * step;
            float px = x + j * (w / (count - 1));
            float t = (history[k] - min) / range;
            // The y axis is flipped so the smallest gap sits at the bottom edge and the largest at
            // the top.
            float py = y + h - t * h;
            pts.Add(new Vector2(px, py));
        }
        if (pts.Count < 2) { return; }

        // The points form one open, hollow figure that is stroked 2 px wide in the accent colour.
        // The geometry is disposed once this call ends.
        using var geo = _factory.CreatePathGeometry();
        using (var sink = geo.Open()) {
            sink.BeginFigure(pts[0], FigureBegin.Hollow);
            for (int p = 1; p < pts.Count; p++) { sink.AddLine(pts[p]); }
            sink.EndFigure(FigureEnd.Open);
            sink.Close();
        }
        _rt.DrawGeometry(geo, Brush(ColAccent, 1f), 2f);
    }

    void DrawGear(float x, float y, float w, float h, TelemetrySnapshot tel) {
        // With no telemetry the widget shows "5" as a preview. Neutral and reverse (gear ≤ 0) use
        // the warning colour.
        string gear = tel == null ? "5" : tel.Gear == 0 ? "N" : tel.Gear == -1 ? "R" : tel.Gear.ToString();
        uint baseCol = _curAccent != 0u ? ColAccent : ColText;
        uint col = tel == null ? baseCol : tel.Gear <= 0 ? ColWarn : baseCol;
        float size = Math.Min(w, h) * 0.8f;
        Text(gear, x, y - size * 0.1f, w, h, size, col, FontWeight.Bold, TextAlignment.Center, false);
    }

    void DrawGearRpm(float x, float y, float w, float h, TelemetrySnapshot tel, Widget wgt) {
        _curRpmFlash = wgt.RpmFlash;
        string gear = tel == null ? "5" : tel.Gear == 0 ? "N" : tel.Gear == -1 ? "R" : tel.Gear.ToString();
        uint baseCol = _curAccent != 0u ? ColAccent : ColText;
        uint col = tel == null ? baseCol : tel.Gear <= 0 ? ColWarn : baseCol;
        // The order matters. At or above the blink RPM the colour flashes between bad and slot;
        // below it the shift gradient applies once past 0.001. The brake then pulls the result
        // toward red, so brake 0.5 gives a colour halfway to pure red.
        if (tel != null) {
            if (tel.Rpm >= _curBlink) {
                col = ShiftBlinkOn(tel) ? ColBad : ColSlot;
            } else {
                float pct = ShiftPct(tel);
                if (pct > 0.001f) { col = GradCol(pct); }
            }
            col = LerpCol(col, 0xFF0000u, Math.Clamp(tel.Brake, 0f, 1f));
        }
        float size = Math.Min(w, h) * 0.8f;

        // The gradient glyph fill is used only when flat fill is off and the RPM is below the
        // blink threshold. While blinking, the solid colour chosen above shows instead.
        if (!wgt.RpmFlatFill && (tel == null || !(tel.Rpm >= _curBlink))) {
            float fill = tel == null ? 0.7f : Math.Clamp(tel.Rpm / MathF.Max(1f, _rlRedline), 0f, 1f);
            float brake = tel == null ? 0f : Math.Clamp(tel.Brake, 0f, 1f);
            // The glyph is taken as 95% of the font size, centred in h and raised by the same 10%
            // of the size as the Text call. The gradient and peak line then line up with the drawn
            // digit.
            float glyphTop = y - size * 0.1f + (h - size * 0.95f) * 0.5f;
            float glyphBottom = glyphTop + size * 0.95f;
            _textFill = GearGradient(fill, brake, _curAccent != 0u ? _curAccent : ColText, glyphTop, glyphBottom);
        }
        // _textFill is cleared in finally, so later Text calls don't pick up this gradient even if
        // drawing throws.
        try {
            Text(gear, x, y - size * 0.1f, w, h, size, col, FontWeight.Bold, TextAlignment.Center, false);
        } finally {
            _textFill = null;
        }

        float? peak = PeakRpmFor(wgt);
        if (peak.HasValue) {
            float peakRpm = peak.Value;
            float frac = Math.Clamp(peakRpm / MathF.Max(1f, _rlRedline), 0f, 1f);
            float glyphTop = y - size * 0.1f + (h - size * 0.95f) * 0.5f;
            float glyphH = size * 0.95f;
            float lineY = glyphTop + glyphH - glyphH * frac;
            float inset = w * 0.12f;
            _rt.DrawLine(new Vector2(x + inset, lineY), new Vector2(x + w - inset, lineY), Brush(0xFFFFFFu, 1f), MathF.Max(2f, size * 0.012f));
            Text($"peak {MathF.Round(peakRpm)}", x, y + h - 22f, w, 20f, 13f, ColDim, FontWeight.SemiBold, TextAlignment.Center, false);
        }
    }

    void DrawTrackBar(float x, float y, float w, float h, TelemetrySnapshot tel, SessionMeta meta, bool vertical) {
        Panel(x, y, w, h, vertical ? "Track" : "Track progress");
        if (tel == null) { return; }
        float pad = 14f;
        float ix = x + pad;
        float iy = y + MenuItemH;
        float iw = w - pad * 2f;
        float ih = h - MenuItemH - pad;
        if (iw < 12f || ih < 12f) { return; }

        // The strip thickness is half of the inner cross dimension, capped at MenuHeadH, and it is
        // centred across the inner area.
        float thick = MathF.Min(vertical ? iw * 0.5f : ih * 0.5f, MenuHeadH);
        float sx = vertical ? ix + (iw - thick) / 2f : ix;
        float sy = vertical ? iy : iy + (ih - thick) / 2f;
        float sw = vertical ? thick : iw;
        float sh = vertical ? ih : thick;
        FillRounded(sx, sy, sw, sh, 4f, ColSlot, 1f);

        // Tick lines mark the quarter points, with the halfway tick drawn brighter than the other
        // two.
        for (int k = 1; k <= 3; k++) {
            float frac = k / 4f;
            if (vertical) {
                float ty = sy + sh - sh * frac;
                _rt.DrawLine(new Vector2(sx, ty), new Vector2(sx + sw, ty), Brush(ColLine, k == 2 ? 0.9f : 0.45f), 1f);
            } else {
                float tx = sx + sw * frac;
                _rt.DrawLine(new Vector2(tx, sy), new Vector2(tx, sy + sh), Brush(ColLine, k == 2 ? 0.9f : 0.45f), 1f);
            }
        }

        // Markers go at both ends of the strip. The one at 1 is pulled back 3 px so it stays
        // inside the strip.
        for (int q = 0; q < 2; q++) {
            float p = q;
            if (vertical) {
                FillRounded(sx, sy + sh - sh * p - (p > 0f ? 3f : 0f), sw, 3f, 1f, ColText, 0.85f);
            } else {
                FillRounded(sx + sw * p - (p > 0f ? 3f : 0f), sy, 3f, sh, 1f, ColText, 0.85f);
            }
        }

        foreach (var car in tel.Cars) {
            // Cars with surface -1 and the player's own car are skipped here. Cars on pit road are
            // drawn dimmer, and the selected opponent is flagged.
            if (car.TrackSurface != -1 && car.Idx != tel.PlayerCarIdx) {
                bool selected = car.Idx == SelectedOpponentIdx;
                DrawTrackMarker(sx, sy, sw, sh, vertical, car.LapDistPct, car.OnPitRoad ? ColDim : ColText, car.OnPitRoad ? 0.45f : 0.9f, 3f, selected);
            }
        }

        // The player's position comes from the car list, falling back to the snapshot's own lap
        // fraction when the player is not found. For example, 0.456 is shown as "46%".
        float myPct = tel.Cars.FirstOrDefault(c => c.Idx == tel.PlayerCarIdx)?.LapDistPct ?? tel.LapDistPct;
        DrawTrackMarker(sx, sy, sw, sh, vertical, myPct, ColAccent, 1f, 5f, false);
        string pctText = $"{myPct * 100f:0}%";
        if (vertical) {
            Text(pctText, x, y + h - 20f, w, 16f, 11f, ColDim, FontWeight.Normal, TextAlignment.Center, false);
            return;
        }
        Text(pctText, x + w - 52f, y + MenuItemH, 44f, 16f, 11f, ColDim, FontWeight.Normal, TextAlignment.Trailing, false);
    }

    void DrawSpeed(float x, float y, float w, float h, TelemetrySnapshot tel, bool kmh) {
        // With no telemetry the widget shows 199 km/h or 124 mph. Live speed in m/s is multiplied
        // by 3.6 for km/h or by 2.236936 for mph.
        float speed = tel == null ? (kmh ? 199f : 124f) : tel.SpeedMs * (kmh ? 3.6f : 2.236936f);
        float size = Math.Min(w, h) * 0.6f;
        Text($"{speed:0}", x, y, w, h * 0.7f, size, _curAccent != 0u ? ColAccent : ColText, FontWeight.Bold, TextAlignment.Center, false);
        Text(kmh ? "km/h" : "mph", x, y + h * 0.65f, w, h * 0.3f, size * 0.3f, ColDim, FontWeight.Normal, TextAlignment.Center, false);
    }

    void DrawShiftLightIndicator(float x, float y, float w, float h, TelemetrySnapshot tel, Widget wgt) {
        _curRpmFlash = wgt.RpmFlash;
        float pct = ShiftPct(tel);
        // The dot blinks at or above the blink RPM, follows the gradient once the shift fraction
        // passes 1%, and otherwise shows the empty slot colour.
        uint col = tel != null && tel.Rpm >= _curBlink
            ? (ShiftBlinkOn(tel) ? ColBad : ColSlot)
            : pct > 0.01f ? GradCol(pct) : ColSlot;
        float size = Math.Min(w, h) * 0.8f;
        FillRounded(x + w / 2f - size / 2f, y + h / 2f - size / 2f, size, size, size / 2f, col, 1f);

        float? peak = PeakRpmFor(wgt);
        if (peak.HasValue) {
            float peakRpm = peak.Value;
            // Unlike the bar peak, this fraction runs between _slFirst and _slLast. For example, a
            // first of 6000, a last of 7000 and a peak of 6500 give 0.5. The ring sits just
            // outside the dot.
            float frac = Math.Clamp((peakRpm - _slFirst) / MathF.Max(1f, _slLast - _slFirst), 0f, 1f);
            var center = new Vector2(x + w / 2f, y + h / 2f);
            float radius = size / 2f + MathF.Max(3f, size * 0.07f);
            _rt.DrawEllipse(new Ellipse(center, radius, radius), Brush(frac > 0.01f ? GradCol(frac) : ColDim, 1f), MathF.Max(2f, size * 0.05f));
        }
    }

    void PeakBar(float x, float y, float w, float h, bool vertical, Widget wgt) {
        float? peak = PeakRpmFor(wgt);
        if (!peak.HasValue) { return; }
        // The white peak line is placed at the peak's fraction of redline and overhangs the bar by
        // 2 px on each side.
        float frac = Math.Clamp(peak.Value / MathF.Max(1f, _rlRedline), 0f, 1f);
        if (vertical) {
            float py = y + h - h * frac;
            _rt.DrawLine(new Vector2(x - 2f, py), new Vector2(x + w + 2f, py), Brush(0xFFFFFFu, 1f), 2.5f);
            return;
        }
        float px = x + w * frac;
        _rt.DrawLine(new Vector2(px, y - 2f), new Vector2(px, y + h + 2f), Brush(0xFFFFFFu, 1f), 2.5f);
    }

    void RpmSegments(float x, float y, float w, float h, bool vertical, TelemetrySnapshot tel, Widget wg = null) {
        // With no telemetry the bar shows as 70% full.
        float fill = tel == null ? 0.7f : Math.Clamp(tel.Rpm / MathF.Max(1f, _rlRedline), 0f, 1f);
        bool overShift = tel != null && tel.Rpm >= _curBlink;
        bool blinkOn = ShiftBlinkOn(tel);
        float gap = 2f;
        bool flat = wg?.RpmFlatFill ?? false;
        const int segments = 24;
        for (int i = 0; i < segments; i++) {
            float p = i / (float)segments;
            // Segment i is lit when i / 24 is below the fill, so a fill of 0.5 lights segments 0
            // to 11. Over the blink RPM all lit segments flash together; otherwise they use the
            // accent colour in flat mode or the gradient colour for their position.
            uint col = p >= fill ? ColSlot
                : overShift ? (blinkOn ? ColBad : ColSlot)
                : flat ? ColAccent : GradCol(p);
            if (vertical) {
                // The 23 gaps of 2 px are taken off first and the rest is split evenly. Vertical
                // bars fill from the bottom up.
                float segH = (h - (segments - 1) * gap) / segments;
                FillRounded(x, y + h - (i + 1) * (segH + gap) + gap, w, segH, 2f, col, 1f);
            } else {
                float segW = (w - (segments - 1) * gap) / segments;
                FillRounded(x + i * (segW + gap), y, segW, h, 2f, col, 1f);
            }
        }
        // Ticks are drawn only when a widget is passed and its BarTicks is at least 1.
        if (wg != null && wg.BarTicks >= 1d) {
            DrawBarTicks(wg, x, y, w, h, !vertical);
        }
    }

    void DrawRpmHorizontal(float x, float y, float w, float h, TelemetrySnapshot tel, Widget wgt) {
        _curRpmFlash = wgt.RpmFlash;
        bool overShift = tel != null && tel.Rpm >= _curBlink;
        // The over-rev light is a square of min(15% of width, 80% of height). The bar is shortened
        // by that size plus an 8 px gap and uses the middle 40% of the height.
        float light = wgt.RpmOverRevLight ? Math.Min(w * 0.15f, h * 0.8f) : 0f;
        float barW = wgt.RpmOverRevLight ? w - light - 8f : w;
        RpmSegments(x, y + h * 0.3f, barW, h * 0.4f, false, tel, wgt);
        PeakBar(x, y + h * 0.3f, barW, h * 0.4f, false, wgt);
        if (wgt.RpmOverRevLight) {
            uint col = overShift ? (ShiftBlinkOn(tel) ? ColBad : ColLine) : ColLine;
            FillRounded(x + barW + 8f, y + h / 2f - light / 2f, light, light, light / 2f, col, 1f);
        }
    }

    void DrawRpmVertical(float x, float y, float w, float h, TelemetrySnapshot tel, Widget wgt) {
        _curRpmFlash = wgt.RpmFlash;
        bool overShift = tel != null && tel.Rpm >= _curBlink;
        // In the vertical layout the light sits above the bar, which starts below it and keeps 40%
        // of the width.
        float light = wgt.RpmOverRevLight ? Math.Min(h * 0.15f, w * 0.8f) : 0f;
        float offset = wgt.RpmOverRevLight ? light + 8f : 0f;
        float barH = h - offset;
        if (wgt.RpmOverRevLight) {
            uint col = overShift ? (ShiftBlinkOn(tel) ? ColBad : ColLine) : ColLine;
            FillRounded(x + w / 2f - light / 2f, y, light, light, light / 2f, col, 1f);
        }
        RpmSegments(x + w * 0.3f, y + offset, w * 0.4f, barH, true, tel, wgt);
        PeakBar(x + w * 0.3f, y + offset, w * 0.4f, barH, true, wgt);
    }

    public void Dispose() {
        DisposePortalBitmaps();
        DisposeWebcamBitmaps();
        foreach (var layout in _layouts.Values) { layout.Dispose(); }
        _layouts.Clear();
        // Each cached glyph entry holds both a bitmap and its target, and both are released.
        foreach (var glyph in _glyphBitmaps.Values) {
            glyph.bmp.Dispose();
            glyph.target.Dispose();
        }
        _glyphBitmaps.Clear();
        _tmapGeo?.Dispose();
        ClearOutlines();
        _roundJoin?.Dispose();
        foreach (var grad in _textGrads.Values) { grad.Dispose(); }
        foreach (var brush in _brushes.Values) { brush.Dispose(); }
        foreach (var format in _formats.Values) { format.Dispose(); }
    }

    void DrawSteeringWheel(float x, float y, float w, float h, TelemetrySnapshot tel, Widget wgt) {
        Panel(x, y, w, h, null);
        // SteerInvert flips the sign of the angle, and that flipped angle is used for both the
        // rotation and the degree label.
        float angle = (tel?.SteeringAngleRad ?? 0f) * (wgt.SteerInvert ? -1f : 1f);
        float fontSize = MathF.Max(12f, MathF.Min(w, h) * 0.09f);
        // The bottom 1.4 × font size is kept for the label, and the wheel is centred in the space
        // above it.
        var center = new Vector2(x + w / 2f, y + (h - fontSize * 1.4f) / 2f + 2f);
        float radius = MathF.Min(w, h - fontSize * 1.4f) * 0.4f;
        DrawWheelFace(center, radius, angle, false);
        string label = tel == null ? "--" : MathF.Round(angle * 180f / MathF.PI).ToString() + "°";
        Text(label, x, y + h - fontSize * 1.5f, w, fontSize * 1.4f, fontSize, ColText, FontWeight.Bold, TextAlignment.Center, false);
    }

    void DrawWheelFace(Vector2 c, float r, float angleRad, bool uniform) {
        // The rotation about the centre is composed onto the current transform, and that transform
        // is restored at the end so later drawing is not rotated.
        Matrix3x2 saved = _rt.Transform;
        Matrix3x2 baseTransform = saved;
        // In uniform mode, a transform that scales x and y differently gets a pre-scale about the
        // centre toward the smaller factor so the wheel stays circular. For example, M11 = 2 and
        // M22 = 1 give a scale of (0.5, 1), for a net (1, 1).
        if (uniform) {
            float scaleX = saved.M11;
            float scaleY = saved.M22;
            float scale = MathF.Min(scaleX, scaleY);
            if (scaleX > 0f && scaleY > 0f && MathF.Abs(scaleX - scaleY) > 0.001f) {
                baseTransform = Matrix3x2.CreateScale(scale / scaleX, scale / scaleY, c) * saved;
            }
        }
        _rt.Transform = Matrix3x2.CreateRotation(-angleRad, c) * baseTransform;

        float rim = MathF.Max(4f, r * 0.17f);
        // The face is drawn as a horizontal spoke, a lower spoke, a thick slot-coloured rim and a
        // thin steer-coloured outline on top.
        _rt.DrawLine(new Vector2(c.X - r, c.Y), new Vector2(c.X + r, c.Y), Brush(ColSlot, 1f), rim * 0.7f);
        _rt.DrawLine(c, new Vector2(c.X, c.Y + r), Brush(ColSlot, 1f), rim * 0.7f);
        _rt.DrawEllipse(new Ellipse(c, r, r), Brush(ColSlot, 1f), rim);
        _rt.DrawEllipse(new Ellipse(c, r, r), Brush(ColSteer, 1f), MathF.Max(1.5f, rim * 0.18f));

        float hub = r * 0.24f;
        _rt.FillEllipse(new Ellipse(c, hub, hub), Brush(ColPanel, 1f));
        _rt.DrawEllipse(new Ellipse(c, hub, hub), Brush(ColSteer, 1f), MathF.Max(1.5f, rim * 0.18f));

        float mark = MathF.Max(3f, r * 0.09f);
        // The top marker straddles the rim at twelve o'clock, so it turns with the wheel and shows
        // the steering angle.
        _rt.FillRectangle(new Vortice.Mathematics.Rect(c.X - mark / 2f, c.Y - r - rim / 2f, mark, rim), Brush(ColBad, 1f));

        _rt.Transform = saved;
    }

    /// <summary>Returns the key of the first Flo-Dee zone containing the point, or null.</summary>
    public string HitTestFloDee(float sx, float sy) {
        foreach (var z in _fdZones) {
            // Left and top edges count as inside, and right and bottom edges do not. Zones are
            // checked in list order.
            if (sx >= z.x && sx < z.x + z.w && sy >= z.y && sy < z.y + z.h) { return z.key; }
        }
        return null;
    }
}
