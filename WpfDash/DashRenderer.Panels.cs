/*
 * Draws the bodies of individual dashboard widgets, each within a design-sized box that
 * RenderLayout has already transformed onto the screen. The routines read per-widget state set by
 * the layout pass, such as the shift-blink threshold, flash toggle and background alpha, through
 * shared helpers like Panel, Text and FillBar. The timing tower stores its rectangle and visible
 * rows while drawing, and HitTestTower and HitTestTowerTitle later map clicks through the latched
 * tower scale and offset into that same geometry. HitTestPitService mirrors the pit-service button
 * layout in the same way. Small formatters for lap times and time of day finish the file.
 */
using System;
using System.Linq;
using System.Numerics;
using Vortice.Direct2D1;
using Vortice.DirectWrite;
using Vortice.Mathematics;
using IrSdk;

namespace WpfDash;

public sealed partial class DashRenderer
{
    // --- RPM circle ---------------------------------------------------------
    private void DrawRpm(float x, float y, float w, float h, TelemetrySnapshot? tel, Widget wgt)
    {
        // Writes the shared flash toggle that the shift-blink helpers read; RenderLayout resets it
        // to true after each widget.
        _curRpmFlash = wgt.RpmFlash;
        Panel(x, y, w, h);
        // The dial centre sits at 58% of the height, leaving the top strip free for the LED row.
        var c = new Vector2(x + w / 2, y + h * 0.58f);
        float r = MathF.Min(w, h) * 0.38f;
        // The gauge sweeps 270°; y points down, so the 90° gap is centred at the bottom.
        const float a0 = MathF.PI * 0.75f, a1 = MathF.PI * 2.25f; // 135 -> 405 deg, gap at bottom
        // Full scale is set slightly past the redline, so the redline tick lands inside the sweep.
        // Redline 8000 gives full scale 8320, and the tick sits at about 96% of the arc.
        float redline = _rlRedline * 1.04f;                       // 4% over the redline

        bool blinkOn = ShiftBlinkOn(tel);
        bool atShift = tel != null && tel.Rpm >= _curBlink;

        // slot
        Arc(c, r, a0, a1, 22f, ColSlot);

        if (tel != null)
        {
            // RPM is capped at full scale; 4160 rpm against 8320 gives f = 0.5, half the sweep.
            float f = MathF.Min(tel.Rpm, redline) / redline;
            // At or above the blink threshold the arc alternates between the bad and slot colours;
            // below it the colour follows the shift ramp.
            uint prog = atShift ? (blinkOn ? ColBad : ColSlot) : GradCol(ShiftPct(tel));
            Arc(c, r, a0, a0 + (a1 - a0) * f, 22f, prog);
            // redline / shift tick
            float aRed = a0 + (a1 - a0) * (_rlRedline / redline);
            var dir = new Vector2(MathF.Cos(aRed), MathF.Sin(aRed));
            _rt.DrawLine(c + dir * (r - 16), c + dir * (r + 16), Brush(ColBad, 1f), 3f);
        }
        // optional peak-RPM marker
        float? peak = PeakRpmFor(wgt);
        if (peak is float pk)
        {
            // The peak marker is clamped to the arc, so a peak above full scale sits at the end.
            float aPk = a0 + (a1 - a0) * Math.Clamp(pk / redline, 0f, 1f);
            var dirPk = new Vector2(MathF.Cos(aPk), MathF.Sin(aPk));
            _rt.DrawLine(c + dirPk * (r - 14), c + dirPk * (r + 14), Brush(0xFFFFFF, 1f), 3f);
        }

        // local 8-LED shift bar across the top of the panel
        float rampPct = ShiftPct(tel);
        // Eight LEDs are centred on the panel with 30-unit spacing. LED i lights when rampPct × 8
        // > i, so 0.5 lights LEDs 0–3. At the blink threshold all eight flash together.
        for (int i = 0; i < 8; i++)
        {
            uint led = atShift ? (blinkOn ? ColBad : ColSlot)
                               : (rampPct * 8f > i ? GradCol(i / 7f) : ColSlot);
            _rt.FillEllipse(new Ellipse(new Vector2(x + w / 2 + (i - 3.5f) * 30f, y + 34f), 9f, 9f), Brush(led, 1f));
        }

        // big numerals
        string gear = tel == null ? "-" : tel.Gear == -1 ? "R" : tel.Gear == 0 ? "N" : tel.Gear.ToString();
        Text(gear, c.X - 150, c.Y - 105, 300, 130, 100, ColText, FontWeight.ExtraBold, TextAlignment.Center);
        // SpeedMs is metres per second; × 3.6 gives km/h.
        Text(tel != null ? MathF.Round(tel.SpeedMs * 3.6f).ToString() : "--", c.X - 150, c.Y + 30, 300, 50, 38, ColText, FontWeight.SemiBold, TextAlignment.Center);
        Text("km/h", c.X - 150, c.Y + 78, 300, 24, 15, ColDim, FontWeight.Normal, TextAlignment.Center);
        string rpmText = tel != null ? $"{MathF.Round(tel.Rpm)} rpm" : "";
        if (PeakRpmFor(wgt) is float pk2)
            rpmText += $"   peak {MathF.Round(pk2)}";
        Text(rpmText, x, y + h - 40, w, 26, 15, ColDim, FontWeight.Normal, TextAlignment.Center);
    }

    // --- inputs: thirds of bars + a symmetric round wheel ------------------
    private void DrawInputs(float x, float y, float w, float h, TelemetrySnapshot? tel, Widget wgt)
    {
        Panel(x, y, w, h, "Inputs");
        if (tel == null) return;

        (string Label, float Val, uint Col)[] bars =
        {
            ("CLU", tel.Clutch, ColAccent),
            ("BRK", tel.Brake,  ColBad),
            ("THR", tel.Throttle, ColGood),
        };

        // Three vertical bars taking up the left portion
        float barW = 44f;
        float barGap = 22f;
        float startX = x + 24f;
        float startY = y + 38f;
        // Bars stop 28 units short of the bottom so the labels fit under them.
        float barH = h - 66f; // leave space for labels

        for (int i = 0; i < bars.Length; i++)
        {
            var (lbl, val, col) = bars[i];
            float bx = startX + i * (barW + barGap);
            FillRounded(bx, startY, barW, barH, 5, ColSlot); // Slot

            // Fills shorter than one unit are skipped. The fill is anchored at the bottom of the
            // slot and grows upward.
            float pct = Math.Clamp(val, 0f, 1f);
            float fillH = barH * pct;
            if (fillH > 1f)
            {
                FillBar(wgt, bx, startY + barH - fillH, barW, fillH, 5, col, horizontal: false, fromFarEnd: true, bx, startY, barW, barH);
            }

            DrawBarTicks(wgt, bx, startY, barW, barH, horizontal: false);

            // Value text inside top of bar
            Text($"{(int)MathF.Round(pct * 100)}", bx, startY + 4, barW, 18, 12, ColText, FontWeight.Bold, TextAlignment.Center);
            // Label below bar
            Text(lbl, bx - 10, startY + barH + 2, barW + 20, 20, 13, ColDim, FontWeight.SemiBold, TextAlignment.Center);
        }

        // Symmetric Round Steering Wheel on the right
        var c = new Vector2(x + w - 95f, y + h / 2 - 6);
        // The wheel radius is at most 58 and shrinks with short panels; height 200 gives 58, and
        // height 120 gives 30.
        float r = MathF.Min(58f, h / 2 - 30);
        // SteerInvert flips both the drawn wheel and the displayed degrees.
        float steerRad = tel.SteeringAngleRad * (wgt.SteerInvert ? -1f : 1f);
        DrawWheelFace(c, r, steerRad, uniform: true);

        Text($"{MathF.Round(steerRad * 180f / MathF.PI)}°", c.X - 50, c.Y + r + 4, 100, 20, 13, ColDim, FontWeight.Normal, TextAlignment.Center);
    }

    // --- single generic pedal bar (any width/height, optional label) --------
    private void DrawPedal(float x, float y, float w, float h, float val, uint color, string? label, Widget wg, TelemetrySnapshot? tel)
    {
        // Inversion clamps first, so out-of-range input still maps into 0–1 (for example 0.3
        // becomes 0.7).
        if (wg.PedalInvert) val = 1f - Math.Clamp(val, 0f, 1f);
        Panel(x, y, w, h, label);

        // An explicit orientation wins. Otherwise the pedal is horizontal only when it is more
        // than 1.25 times wider than tall: 200×150 is horizontal, 180×150 is vertical.
        bool horizontal = wg.Orientation switch
        {
            WidgetOrientation.Horizontal => true,
            WidgetOrientation.Vertical => false,
            _ => w > h * 1.25f
        };

        float pct = Math.Clamp(val, 0f, 1f);
        string txt = $"{(int)MathF.Round(pct * 100)}%";

        // override fill colour over a stomp-zone threshold, with a pulsing border
        bool thresholded = wg.PedalFlash && pct * 100f >= Math.Clamp(wg.PedalFlashPct, 1, 100);
        bool pedalStrobe = thresholded && StrobeOn(tel);
        if (thresholded)
        {
            color = pedalStrobe ? ColBad : ColSlot;
            if (pedalStrobe) _rt.DrawRoundedRectangle(new RoundedRectangle(new System.Drawing.RectangleF(x + 1, y + 1, w - 2, h - 2), 6, 6), Brush(ColBad, 1f), 3f);
        }

        // Padding is 8% of the shorter side, but never less than 8. The bar starts 30 units down,
        // below the label.
        float pad = MathF.Max(8f, MathF.Min(w, h) * 0.08f);
        float bx = x + pad, by = y + 30;
        float bw = w - pad * 2, bh = h - 30 - pad;
        // After the panel and label are drawn, a bar area under 8 units in either direction is
        // left empty.
        if (bw < 8f || bh < 8f) return;

        FillRounded(bx, by, bw, bh, 6, ColSlot);

        if (horizontal)
        {
            float fill = bw * pct;
            // ReverseFill anchors a horizontal fill at the right end instead of the left.
            if (fill > 1f) FillBar(wg, wg.ReverseFill ? bx + bw - fill : bx, by, fill, bh, 6, color, horizontal: true, fromFarEnd: wg.ReverseFill, bx, by, bw, bh);
            DrawBarTicks(wg, bx, by, bw, bh, horizontal: true);
            float ts = MathF.Min(bh * 0.6f, 40f);
            Text(txt, bx, by + (bh - ts * 1.3f) / 2, bw, ts * 1.4f, ts, ColText, FontWeight.Bold, TextAlignment.Center);
        }
        else
        {
            float fill = bh * pct;
            // By default the vertical fill rises from the bottom; ReverseFill hangs it from the
            // top.
            if (fill > 1f) FillBar(wg, bx, wg.ReverseFill ? by : by + bh - fill, bw, fill, 6, color, horizontal: false, fromFarEnd: !wg.ReverseFill, bx, by, bw, bh);
            DrawBarTicks(wg, bx, by, bw, bh, horizontal: false);
            float ts = MathF.Min(bw * 0.32f, 34f);
            Text(txt, bx, by + 6, bw, ts * 1.4f, ts, ColText, FontWeight.Bold, TextAlignment.Center);
        }
    }

    // --- input trace --------------------------------------------------------
    private void DrawTrace(float x, float y, float w, float h)
    {
        Panel(x, y, w, h, "Input trace");
        float px = x + 12, py = y + 34, pw = w - 24, ph = h - 46;
        
        _rt.FillRectangle(new Rect(px, py, pw, ph), Brush(0x0E141B, _currentWidgetBgAlpha));
        // A line needs at least two samples. The copy taken afterward gives the local Poly a fixed
        // array for indexing.
        if (_trace.Count < 2) return;
        var pts = _trace.ToArray();

        // scope to the plot area so old/new samples can't smear past its edges
        _rt.PushAxisAlignedClip(new Rect(px, py, pw, ph), AntialiasMode.PerPrimitive);
        // Spreads samples evenly across the plot width and maps a value of 0–1 from the bottom
        // edge to the top edge.
        void Poly(Func<(float T, float A, float S), float> f, uint col)
        {
            for (int i = 1; i < pts.Length; i++)
                _rt.DrawLine(new Vector2(px + pw * (i - 1) / (pts.Length - 1.0f), py + f(pts[i - 1]) * ph),
                             new Vector2(px + pw * i / (pts.Length - 1.0f), py + f(pts[i]) * ph), Brush(col, 1f), 1.1f);
        }
        Poly(p => 1f - p.T, ColGood);   // throttle
        Poly(p => 1f - p.A, ColBad);    // brake
        // Steering from −1 to 1 is first remapped to 0–1, so −1 plots at the bottom and 1 at the
        // top.
        Poly(p => 1f - (p.S + 1f) / 2f, ColAccent);  // steering
        // Must pair with the PushAxisAlignedClip above, or later drawing would stay clipped to the
        // plot.
        _rt.PopAxisAlignedClip();
    }

    private void DrawDelta(float x, float y, float w, float h, TelemetrySnapshot? tel)
    {
        Panel(x, y, w, h);
        if (tel == null) return;
        float cx = x + w / 2;
        float maxW = w - 190, bh = 20;
        float barX = x + 95, barY = y + h / 2 - bh / 2;

        // slot
        FillRounded(barX, barY, maxW, bh, 5, ColSlot);
        // centre line
        _rt.DrawLine(new Vector2(cx, barY - 5), new Vector2(cx, barY + bh + 5), Brush(ColDim, 1f), 1f);
        if (tel.DeltaValid)
        {
            // half the bar = 2 s
            float len = MathF.Abs(Math.Clamp(tel.DeltaToSessionBest / 2f, -1f, 1f)) * maxW / 2f;
            uint col = tel.DeltaToSessionBest <= 0 ? ColGood : ColBad;
            if (tel.DeltaToSessionBest <= 0) FillRounded(cx - len, barY, len, bh, 4, col);
            else FillRounded(cx, barY, len, bh, 4, col);
        }
        // Only positive deltas get an explicit "+"; negative values carry their own sign.
        string txt = tel.DeltaValid ? (tel.DeltaToSessionBest > 0 ? "+" : "") + tel.DeltaToSessionBest.ToString("0.00") : "--";
        Text(txt, x + 10, y, 90, h, 22, tel.DeltaValid ? (tel.DeltaToSessionBest <= 0 ? ColGood : ColBad) : ColDim, FontWeight.Bold, TextAlignment.Leading);
        Text("Δ best", x + w - 80, y, 70, h, 13, ColDim, FontWeight.Normal, TextAlignment.Trailing);
    }

    // --- tires: carcass temps (L/M/R) per corner + cold pressure + wear -----
    private void DrawTires(float x, float y, float w, float h, TelemetrySnapshot? tel)
    {
        Panel(x, y, w, h, "Tires (carcass °C · wear)");
        // The panel stays empty unless the first four tire entries exist.
        if (tel?.Tires == null || tel.Tires.Length < 4 || tel.Tires[0] == null) return;
        float cw = (w - 42) / 2, ch = (h - 62) / 2;
        string[] names = { "LF", "RF", "LR", "RR" };
        for (int i = 0; i < 4; i++)
        {
            // i % 2 picks the column and i / 2 the row, giving a 2×2 grid: LF and RF on top, LR
            // and RR below.
            float cx = x + 14 + (i % 2) * (cw + 14), cy = y + 36 + (i / 2) * (ch + 12);
            var t = tel.Tires[i];
            FillRounded(cx, cy, cw, ch, 6, 0x0E141B, _currentWidgetBgAlpha);
            float[] temps = { t.TempL, t.TempM, t.TempR };
            float seg = cw / 3;
            for (int k = 0; k < 3; k++)
            {
                // colour ramp: blue (cold, 60°C) -> red (hot, 120°C)
                float z = Math.Clamp((temps[k] - 60) / 60f, 0f, 1f);
                var col = new Vortice.Mathematics.Color4(0.16f + z * 0.84f, 0.27f, 0.78f - z * 0.66f, 1f);
                // A fresh brush is made for each segment's computed colour and disposed when that
                // loop iteration ends.
                using var brush = _rt.CreateSolidColorBrush(col);
                _rt.FillRoundedRectangle(new RoundedRectangle(new System.Drawing.RectangleF(cx + k * seg + 3, cy + 3, seg - 6, ch * 0.55f), 4, 4), brush);
                Text(MathF.Round(temps[k]).ToString(), cx + k * seg, cy + 3, seg, ch * 0.55f, 14, 0xFFFFFF, FontWeight.SemiBold, TextAlignment.Center);
            }
            Text(names[i], cx + 6, cy + ch * 0.6f, 60, ch * 0.4f, 13, ColDim, FontWeight.SemiBold, TextAlignment.Leading);
            // Shows the lowest of the three tread readings for each corner.
            float worstWear = MathF.Min(t.WearL, MathF.Min(t.WearM, t.WearR));
            Text($"{t.ColdPressure:0} kPa · {MathF.Round(worstWear * 100)}%", cx, cy + ch * 0.6f, cw - 8, ch * 0.4f, 13, ColDim, FontWeight.Normal, TextAlignment.Trailing);
        }
    }

    // --- fuel + engine temps + timing ---------------------------------------
    private void DrawFuelEngine(float x, float y, float w, float h, TelemetrySnapshot? tel)
    {
        Panel(x, y, w, h, "Fuel · engine · timing");
        if (tel == null) return;

        // With no completed lap, the per-lap estimate uses an assumed 100 s lap.
        float lapTime = tel.LastLapTime > 0 ? tel.LastLapTime : 100;
        float perLap = tel.FuelUsePerHour > 0 ? tel.FuelUsePerHour * lapTime / 3600f : 0f;
        float? lapsLeft = perLap > 0 ? tel.FuelLevel / perLap : null;

        var rows = new (string Label, string Value, uint Color)[]
        {
            ("Fuel", $"{tel.FuelLevel:0.0} L  ({tel.FuelLevelPct * 100:0}%)", ColText),
            ("Est. use / lap", perLap > 0 ? $"{perLap:0.00} L" : "-", ColText),
            ("Laps of fuel", lapsLeft?.ToString("0.0") ?? "-", lapsLeft < 3f ? ColBad : ColText),
            ("Water / Oil", $"{tel.WaterTemp:0}° / {tel.OilTemp:0}°", tel.WaterTemp > 110 || tel.OilTemp > 130 ? ColBad : ColText),
            ("Oil press / Volts", $"{tel.OilPress:0.0} bar / {tel.Voltage:0.0} V", ColText),
            ("Air / Track", $"{tel.AirTemp:0}° / {tel.TrackTemp:0}°", ColText),
            ("Lap", tel.Lap.ToString(), ColText),
            ("Current", FmtLap(tel.CurrentLapTime), ColText),
            ("Last lap", FmtLap(tel.LastLapTime), ColText),
            ("Best lap", FmtLap(tel.BestLapTime), ColGood)
        };
        // spread rows evenly over the full panel height
        float rowH = (h - 48) / rows.Length;
        for (int i = 0; i < rows.Length; i++)
        {
            float yy = y + 40 + i * rowH;
            Text(rows[i].Label, x + 16, yy, w / 2, rowH, 16, ColDim, FontWeight.Normal, TextAlignment.Leading);
            Text(rows[i].Value, x + w / 2 - 16, yy, w / 2, rowH, 16, rows[i].Color, FontWeight.SemiBold, TextAlignment.Trailing);
        }
    }

    // --- standings tower ----------------------------------------------------
    private void DrawTower(float x, float y, float w, float h, TelemetrySnapshot? tel, SessionMeta? meta)
    {
        // Stores the tower rectangle for the hit-test methods before the early return, so the
        // title can still be hit while telemetry is missing.
        _towerX = x; _towerY = y; _towerW = w; _towerH = h; _towerMeta = meta;
        Panel(x, y, w, h, TowerRelativeMode
            ? "Timing · Relative 5  (click title for all)"
            : "Timing · Field  (click title for relative)");
        if (tel == null) { _towerCars = null; return; }

        EnsureMetaCache(meta);
        var byIdx = _driversByIdx;

        // normal mode: every car on track, in position order, paged by TowerScrollOffset.
        // relative mode: the leader, the car ahead, you, the car behind, and the last
        // car on the lead lap.
        var all = tel.Cars.Where(c => c.Position > 0).OrderBy(c => c.Position).ToArray();
        if (TowerRelativeMode && all.Length > 0)
        {
            var selfCar = all.FirstOrDefault(c => c.Idx == tel.PlayerCarIdx);
            var sel = new System.Collections.Generic.List<TelemetrySnapshot.CarState> { all[0] };
            int leadLap = all[0].Lap;
            // The car with the highest position number that is still on the leader's lap.
            var lastCar = all.Where(c => c.Lap >= leadLap).OrderByDescending(c => c.Position).FirstOrDefault();
            if (selfCar != null)
            {
                var ahead = all.FirstOrDefault(c => c.Position == selfCar.Position - 1);
                var behind = all.FirstOrDefault(c => c.Position == selfCar.Position + 1);
                // Contains avoids duplicates, for example when the player is the leader or is the
                // last lead-lap car.
                foreach (var c in new[] { ahead, selfCar, behind, lastCar })
                    if (c != null && !sel.Contains(c)) sel.Add(c);
            }
            else if (lastCar != null && !sel.Contains(lastCar)) sel.Add(lastCar);
            all = sel.OrderBy(c => c.Position).ToArray();
        }

        // rows per page, and the slice of the field shown
        float rowH = 38f;
        float ty = y + 40;
        // 30 cars in an 800-tall panel give 19 visible rows and a maximum scroll of 11. The stored
        // offset is clamped into that range here, during drawing.
        int visRows = (int)((h - 52) / rowH);
        int maxScroll = Math.Max(0, all.Length - visRows);
        if (TowerScrollOffset > maxScroll) TowerScrollOffset = maxScroll;
        if (TowerScrollOffset < 0) TowerScrollOffset = 0;
        var rows = TowerScrollOffset > 0 ? all.Skip(TowerScrollOffset).ToArray() : all;
        // Holds the rows from the scroll offset onward (possibly more than fit) for HitTestTower,
        // which also bounds its index by the visible row count.
        _towerCars = rows;

        // scroll indicator thumb when the field is longer than the window
        if (all.Length > visRows)
        {
            float trackX = x + w - 9, trackH = visRows * rowH - 4;
            FillRounded(trackX, ty, 4, trackH, 2, ColSlot);
            // Thumb length is proportional to the visible share, but at least 18. With 19 of 30
            // rows the track is 718 tall and the thumb about 455.
            float thumbH = MathF.Max(18, trackH * visRows / all.Length);
            float thumbY = ty + (trackH - thumbH) * (maxScroll > 0 ? (float)TowerScrollOffset / maxScroll : 0f);
            FillRounded(trackX, thumbY, 4, thumbH, 2, ColAccent, 0.85f);
        }

        for (int i = 0; i < rows.Length && i < visRows; i++)
        {
            var car = rows[i];
            float yy = ty + i * rowH;
            bool me = car.Idx == tel.PlayerCarIdx;
            bool selected = car.Idx == SelectedOpponentIdx;
            // The selected-opponent highlight takes precedence over the player's own highlight.
            if (selected) FillRounded(x + 6, yy, w - 12, rowH - 3, 5, ColGood, 0.2f);
            else if (me) FillRounded(x + 6, yy, w - 12, rowH - 3, 5, ColAccent, 0.14f);
            byIdx.TryGetValue(car.Idx, out var dm);

            Text(car.Position.ToString(), x + 14, yy, 34, rowH, 17, me ? ColAccent : ColText, FontWeight.Bold, TextAlignment.Leading);
            // Falls back to the car index when no driver entry exists for it.
            Text("#" + (dm?.CarNumber ?? car.Idx.ToString()), x + 50, yy, 52, rowH, 15, ColDim, FontWeight.SemiBold, TextAlignment.Leading);
            Text(Clip(dm?.Name ?? "Car " + car.Idx, 22), x + 106, yy, 230, rowH, 16,
                 me ? ColAccent : selected ? ColGood : ColText, FontWeight.Normal, TextAlignment.Leading);
            Text(car.OnPitRoad ? "PIT" : FmtGap(car.GapToLeader), x + w - 210, yy, 100, rowH, 15,
                 car.OnPitRoad ? ColWarn : ColDim, FontWeight.Normal, TextAlignment.Trailing);
            Text(car.LastLapTime > 0 ? FmtLap(car.LastLapTime) : "-", x + w - 104, yy, 90, rowH, 15, ColDim, FontWeight.Normal, TextAlignment.Trailing);
        }
    }

    // hit-test a click against the cached tower rows - returns the CarIdx, or -1
    // Maps the on-screen point back into the dash's design coordinates first
    public int HitTestTower(float screenX, float screenY)
    {
        if (_towerCars == null || _towerCars.Length == 0) return -1;
        if (_towerScaleX <= 0 || _towerScaleY <= 0) return -1;

        float xl = (screenX - _towerOffX) / _towerScaleX;
        float yl = (screenY - _towerOffY) / _towerScaleY;
        // Rows start 40 units below the tower top; the 34-unit title band and the 6-unit gap under
        // it never select a car.
        if (xl < _towerX || xl >= _towerX + _towerW || yl < _towerY + 40 || yl >= _towerY + _towerH) return -1;
        float rowH = 38f;
        float ty = _towerY + 40;
        int visRows = (int)((_towerH - 52) / rowH);
        // Row index from the vertical position; 38 units per row, matching DrawTower.
        int i = (int)((yl - ty) / rowH);
        if (i >= 0 && i < _towerCars.Length && i < visRows) return _towerCars[i].Idx;
        return -1;
    }

    // a click on the tower's title bar just toggles relative mode (doesn't select a car)
    public bool HitTestTowerTitle(float screenX, float screenY)
    {
        if (_towerScaleX <= 0 || _towerScaleY <= 0) return false;
        float xl = (screenX - _towerOffX) / _towerScaleX;
        float yl = (screenY - _towerOffY) / _towerScaleY;
        // Only the top 34 units of the tower count as its title.
        return xl >= _towerX && xl < _towerX + _towerW && yl >= _towerY && yl < _towerY + 34;
    }

    // which pit-service toggle a click landed on, or -1
    public int HitTestPitService(float screenX, float screenY)
    {
        if (_pitScaleX <= 0 || _pitScaleY <= 0) return -1;
        float xl = (screenX - _pitOffX) / _pitScaleX;
        float yl = (screenY - _pitOffY) / _pitScaleY;
        // Matches the PitService design size, so these bounds are in the same units as the latched
        // mapping.
        const float panelW = 390f, panelH = 270f;
        if (xl < 0 || xl >= panelW || yl < 0 || yl >= panelH) return -1;
        for (int i = 0; i < 4; i++)
        {
            // Toggles 0–3 form a 2×2 grid of 74×40 tiles on an 82 by 48 pitch.
            float ex = 14 + (i % 2) * 82, ey = 38 + (i / 2) * 48;
            if (xl >= ex && xl < ex + 74 && yl >= ey && yl < ey + 40) return i;
        }
        // Toggles 4–6 are stacked rows in the right column. Toggles 7 and 8 are two buttons side
        // by side in the row below them.
        if (xl >= 190 && xl < 376)
        {
            if (yl >= 40 && yl < 70) return 4;
            if (yl >= 70 && yl < 100) return 5;
            if (yl >= 100 && yl < 130) return 6;
            if (yl >= 132 && yl < 158)
            {
                if (xl >= 284 && xl < 326) return 7;
                if (xl >= 330 && xl < 376) return 8;
            }
        }
        return -1;
    }

    private static string Clip(string s, int n)
    {
        // The result is at most n characters including the ellipsis: "Alexander" with n = 5
        // becomes "Alex…".
        if (s.Length <= n) return s;
        return s.Substring(0, n - 1) + "…";
    }

    private static string FmtLap(float t)
    {
        // Non-positive, NaN or infinite times show the placeholder.
        if (t <= 0 || !float.IsFinite(t)) return "--:--.---";
        int min = (int)(t / 60f);
        // Seconds are zero-padded to two digits with three decimals: 83.456 gives "1:23.456".
        return $"{min}:{t - min * 60:00.000}";
    }

    private static string TimeOfDay(double secs)
    {
        // Wraps any value into one day, including negatives: −60 becomes 86340, which formats as
        // "23:59:00".
        secs = (secs % 86400 + 86400) % 86400;
        int hh = (int)(secs / 3600);
        int mm = (int)(secs % 3600 / 60);
        int ss = (int)(secs % 60);
        return $"{hh:00}:{mm:00}:{ss:00}";
    }
}
