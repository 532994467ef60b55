/*
 * Draws several dash widgets: a live desktop window copied from its capture buffer, with an
 * optional polygon mask and a mask-designer overlay; a pit stop planner that learns fuel use per
 * lap; steering and lateral-g bipolar bars; and the helpers for radar closing rates and
 * text-outline halos. State kept between frames lives in shared fields: portal bitmaps keyed by
 * window title, radar range history keyed by car index, the planner's learning fields, the
 * auto-scale peaks and ranges, and the outline cache keyed by text layout. Each Draw method draws
 * its Panel first and returns early when there is nothing to show. DisposePortalBitmaps and
 * ClearOutlines release the cached Direct2D resources.
 */
using System.Linq;
using System.Numerics;
using System.Runtime.InteropServices;
using IrSdk;
using Vortice.Direct2D1;
using Vortice.DirectWrite;
using Vortice.Mathematics;

namespace WpfDash;

public sealed partial class DashRenderer
{

    // ==================================================================
    // Window portal - a desktop window live inside the dash
    // ==================================================================

    /// <summary>Draws a captured desktop window straight from its capture
    /// buffer into the dash, with an optional polygon mask. Version-gated: the
    /// bitmap is rebuilt inside WindowPortalCapture.FrameLock so the render
    /// thread never reads a half-painted frame.
    /// PortalImageRects records where the image landed and its crop;
    /// MaskDrawPts is the mask designer's in-progress polygon.
    /// </summary>
    private void DrawWindowPortal(float x, float y, float w, float h, Widget wgt,
                                  float scX, float scY, float ox, float oy)
    {
        // A null PortalWindow counts as empty, and trimming makes a title of only spaces count as
        // no target too.
        string target = (wgt.PortalWindow ?? "").Trim();
        // cap is null only when target is empty, and every later use checks target.Length or
        // returns before reading cap.
        var cap = target.Length > 0 ? WindowPortalCapture.Get(target) : null;
        // Example: with no target the label is generic, a window not yet found shows the target
        // text, and a found 55-character title shows its first 40 characters plus an ellipsis.
        string title = target.Length == 0 ? "Window Portal"
            : !cap.Found ? target
            : cap.MatchedTitle.Length <= 40 ? cap.MatchedTitle
            : cap.MatchedTitle[..40] + "…";
        // When the portal is filled (bound window found, not unlocked) the dash
        // shows just the picture without a title strip; the empty and waiting
        // states and the unlocked layout keep the title.
        Panel(x, y, w, h, !InteractiveMode && target.Length > 0 && cap.Found ? null : title);
        // This test matches the one passed to Panel, so the top inset is 6 without a title strip
        // and 30 when the strip must be cleared.
        float pad = !InteractiveMode && target.Length > 0 && cap.Found ? 6f : 30f;
        // Example: for a filled portal of 200×150 the content box is 188×138, inset 6 on the sides
        // and bottom.
        float cx = x + 6, cy = y + pad, cw = w - 12, ch = h - pad - 6;
        // Below 8 px either way there is no room for the picture or for the hint text.
        if (cw < 8 || ch < 8) return;
        // The empty state shows usage hints, and the second line's wording depends on whether the
        // layout is unlocked.
        if (target.Length == 0)
        {
            Text("Shows any desktop window live inside the dash - browser, Discord, OBS, notes.", cx + 8, cy + 8, cw - 16, 40, 12, ColDim, align: TextAlignment.Leading);
            Text(InteractiveMode ? "Right-click this widget → Pick window, or set it in Properties."
                                 : "Unlock (F12) and right-click → Pick window.", cx + 8, cy + 48, cw - 16, 40, 12, ColAccent, align: TextAlignment.Leading);
            return;
        }
        // A target was set but no matching window exists yet.
        if (!cap.Found) { Text($"waiting for a window titled \"{target}\"…", cx + 8, cy + 8, cw - 16, 40, 12, ColDim, align: TextAlignment.Leading);
            Text("Open it on the desktop and it appears here.", cx + 8, cy + 30, cw - 16, 20, 11, ColDim, align: TextAlignment.Leading); return; }
        // The window is minimized, so a message replaces the picture.
        if (cap.Minimized) { Text("that window is minimized - Windows gives no picture for minimized windows.", cx + 8, cy + 8, cw - 16, 40, 12, ColWarn, align: TextAlignment.Leading);
            Text("Restore it (it can sit behind the sim) and the portal comes back.", cx + 8, cy + 30, cw - 16, 20, 11, ColDim, align: TextAlignment.Leading); return; }
        // bmp stays null when no frame has arrived yet, which leads to the "capturing…" message.
        ID2D1Bitmap bmp = null;
        // The lock covers every read of Frame, Width, Height and Version and the pixel copy, so
        // the capture side cannot swap the buffer mid-copy.
        lock (cap.FrameLock) if (cap.Frame is not null && cap.Width > 0 && cap.Height > 0)
        {
            // The bitmap is rebuilt only when there is no cache entry, the capture version moved
            // on, or the pixel size changed; otherwise the cached bitmap is reused.
            if (!_portalBitmaps.TryGetValue(target, out var pb) || pb.Version != cap.Version ||
                pb.Bitmap.PixelSize.Width != cap.Width || pb.Bitmap.PixelSize.Height != cap.Height)
            {
                if (_portalBitmaps.TryGetValue(target, out var old)) old.Bitmap.Dispose();
                // Pinning stops the garbage collector from moving the frame array while
                // CreateBitmap reads it through a raw pointer.
                var pin = GCHandle.Alloc(cap.Frame, GCHandleType.Pinned);
                try
                {
                    // The format is 32-bit BGRA with alpha ignored, so the picture draws opaque
                    // whatever the alpha bytes hold.
                    var bp = new BitmapProperties(new Vortice.DCommon.PixelFormat(Vortice.DXGI.Format.B8G8R8A8_UNorm, Vortice.DCommon.AlphaMode.Ignore));
                    // The stride is four bytes per pixel with no row padding, so a 1920-wide frame
                    // gives 7680 bytes per row.
                    bmp = _rt.CreateBitmap(new SizeI(cap.Width, cap.Height), pin.AddrOfPinnedObject(), (uint)(cap.Width * 4), bp);
                }
                finally { pin.Free(); }
                // Storing the version lets the next frame skip the copy when the capture has not
                // changed.
                _portalBitmaps[target] = (bmp, cap.Version);
            }
            else bmp = pb.Bitmap;
        }
        if (bmp is null) { Text("capturing…", cx + 8, cy + 8, cw - 16, 20, 12, ColDim, align: TextAlignment.Leading); return; }

        // The crop edges are multiplied by the pixel size, so they are fractions of the window:
        // l=0.25 and r=0.75 on a 1600 px window give srcX 400 and srcW 800.
        var (l, t, r, b) = wgt.PortalCropRect();
        float srcX = l * bmp.PixelSize.Width, srcY = t * bmp.PixelSize.Height;
        float srcW = (r - l) * bmp.PixelSize.Width, srcH = (b - t) * bmp.PixelSize.Height;
        // The smaller ratio fits the crop inside the box and keeps its aspect: an 800×400 crop in
        // a 400×300 box has ratios 0.5 and 0.75, so it is drawn at 400×200 and centred 50 px down.
        float scale = MathF.Min(cw / srcW, ch / srcH);
        float dw = srcW * scale, dh = srcH * scale;
        float dx = cx + (cw - dw) / 2, dy = cy + (ch - dh) / 2;
        // The rectangle is recorded in the outer coordinate space (scaled by scX/scY and offset by
        // ox/oy) together with the crop fractions, so other code can map positions back onto the
        // window.
        PortalImageRects[wgt] = (ox + dx * scX, oy + dy * scY, dw * scX, dh * scY, l, t, r, b);
        // a mask point (fractions of the whole window) onto the drawn picture, as MaskNodeSurface does on screen
        Vector2 PortalPt((float X, float Y) p) => new(dx + (p.X - l) / (r - l) * dw, dy + (p.Y - t) / (b - t) * dh);

        var maskPts = wgt.PortalMaskPoints();
        ID2D1PathGeometry geom = null;
        // A polygon needs at least three corners to enclose an area, so with fewer points the
        // image draws unmasked.
        if (maskPts.Count >= 3)
        {
            geom = _factory.CreatePathGeometry();
            using var sink = geom.Open();
            // The figure is filled and closed so the geometry has an interior for the layer to
            // clip to.
            sink.BeginFigure(PortalPt(maskPts[0]), FigureBegin.Filled);
            for (int i = 1; i < maskPts.Count; i++) sink.AddLine(PortalPt(maskPts[i]));
            sink.EndFigure(FigureEnd.Closed);
            sink.Close();
            // Until PopLayer, drawing is clipped to the polygon, and ContentBounds limits the
            // layer to the image rectangle.
            _rt.PushLayer(new LayerParameters { ContentBounds = new Rect(dx, dy, dw, dh), GeometricMask = geom, MaskAntialiasMode = AntialiasMode.PerPrimitive, MaskTransform = Matrix3x2.Identity, Opacity = 1f, LayerOptions = LayerOptions.None }, null);
        }
        // The source rectangle selects the cropped region in bitmap pixels, and it is scaled into
        // the fitted destination.
        _rt.DrawBitmap(bmp, new Rect(dx, dy, dw, dh), GlobalWidgetOpacity, BitmapInterpolationMode.Linear, new Rect(srcX, srcY, srcW, srcH));
        if (geom is not null)
        {
            // The layer is popped before the outline is drawn, so the outline and nodes are not
            // clipped by the mask.
            _rt.PopLayer();
            // Only the unlocked layout shows the saved mask's outline and node handles.
            if (InteractiveMode)
            {
                _rt.DrawGeometry(geom, Brush(ColAccent, 0.6f), 1.2f);
                DrawMaskNodes(maskPts, PortalPt);
            }
            // The geometry is built fresh each frame and disposed once drawing is done.
            geom.Dispose();
        }
        // Mask designer overlay: only this widget, only while in the designer.
        if (ReferenceEquals(MaskDrawFor, wgt))
        {
            _rt.DrawRectangle(new Rect(dx, dy, dw, dh), Brush(ColAccent, 0.5f), 1f);
            for (int i = 0; i < MaskDrawPts.Count; i++)
            {
                var a = PortalPt(MaskDrawPts[i]);
                // Each point is joined to the one before it, and the first point gets the warning
                // colour so the start of the polygon stands out.
                if (i > 0) _rt.DrawLine(a, PortalPt(MaskDrawPts[i - 1]), Brush(ColGood, 1f), 2f);
                _rt.FillEllipse(new Ellipse(a, 4, 4), Brush(i == 0 ? ColWarn : ColGood, 1f));
            }
            // From three points on, a faint line previews the closing edge back to the first
            // point.
            if (MaskDrawPts.Count >= 3) _rt.DrawLine(PortalPt(MaskDrawPts[^1]), PortalPt(MaskDrawPts[0]), Brush(ColGood, 0.4f), 1f);
            string msg = MaskDrawPts.Count >= 3
                ? $"MASK: {MaskDrawPts.Count} corners - right-click or Enter to finish, Esc to cancel"
                : $"MASK: click the corners ({MaskDrawPts.Count} so far) - right-click or Enter to finish, Esc to cancel";
            // The instruction banner is capped at 520 px wide, so it stays compact on large
            // portals.
            FillRounded(cx + 4, cy + 4, MathF.Min(cw - 8, 520), 20, 4, 0x101820, 0.8f);
            Text(msg, cx + 10, cy + 6, MathF.Min(cw - 20, 508), 16, 11, ColGood, align: TextAlignment.Leading);
        }
    }

    /// <summary>
    /// After this, the next DrawWindowPortal call misses the cache and rebuilds each bitmap from
    /// its capture.
    /// </summary>
    private void DisposePortalBitmaps()
    {
        foreach (var pb in _portalBitmaps.Values) pb.Bitmap.Dispose();
        _portalBitmaps.Clear();
    }

    // Per-car range history for the closing-rate readout: positive m/s = gap
    // shrinking = catching; the rate is smoothed.
    private float RadarClosing(int carIdx, float distM, double now)
    {
        // Reusing the stored rate inside 50 ms avoids dividing by tiny time steps, which would
        // amplify range jitter.
        if (_radarHist.TryGetValue(carIdx, out var last) && now - last.Nt <= 0.05) return last.Rate; // keep the older sample until 50 ms have passed
        float rate = 0f;
        // A sample older than 2 s is treated as stale: the rate restarts at zero and this call's
        // reading becomes the new baseline.
        if (_radarHist.TryGetValue(carIdx, out var h) && now - h.Nt > 0.05 && now - h.Nt < 2.0)
        {
            // Compared as |range| so the sign doesn't matter; positive = closing.
            float raw = (MathF.Abs(h.M) - MathF.Abs(distM)) / (float)(now - h.Nt);
            // Exponential smoothing with 15% weight on the new reading: from 20 m to 19 m in 0.1 s
            // gives raw 10 m/s, and an earlier rate of 0 becomes 1.5.
            rate = h.Rate * 0.85f + raw * 0.15f;
        }
        // The sample is stored even when the rate is zero, so the next call has a baseline.
        _radarHist[carIdx] = (distM, now, rate);
        return rate;
    }
    /// <summary>Drop range history that hasn't been updated for 5 s.</summary>
    private void RadarForget(double now)
    {
        // ToList copies the keys first, so entries can be removed without breaking the
        // enumeration.
        foreach (var k in _radarHist.Keys.ToList())
            if (now - _radarHist[k].Nt > 5) _radarHist.Remove(k);
    }
    /// <summary>Closing-rate readout in km/h with direction words; "" when the gap
    /// is holding steady (under 0.4 m/s). Takes the rate in m/s.</summary>
    private static string ClosingText(float closingMs) =>
        MathF.Abs(closingMs) < 0.4f ? "" :
        closingMs > 0 ? $"closing {closingMs * 3.6f:0} km/h" : $"pulling away {-closingMs * 3.6f:0} km/h";

    // Fuel-per-lap learner, reset when the track changes.
    private void DrawPitPlanner(float x, float y, float w, float h, TelemetrySnapshot tel, SessionMeta? meta, Widget wg)
    {
        Panel(x, y, w, h, "Pit stop planner");
        if (tel is null) return;
        // ---- learn fuel/lap from the fuel used over each completed lap off pit road
        string track = meta?.TrackName + "|" + meta?.TrackConfig;
        if (track != _ppTrack) { _ppTrack = track; _ppPerLap.Clear(); _ppLastLap = -1; }
        if (tel.Lap != _ppLastLap)
        {
            // A lap counts only when the counter went up by exactly one, a start fuel was
            // recorded, and the car is off pit road at the roll-over, so counter jumps and pit
            // laps are skipped.
            if (_ppLastLap >= 0 && tel.Lap == _ppLastLap + 1 && _ppLapStartFuel > 0 && !tel.OnPitRoad)
            {
                float used = _ppLapStartFuel - tel.FuelLevel;
                // Usage of 0.05 L or less, or as much as the whole start fuel, is dropped; the
                // queue keeps the last three laps.
                if (used > 0.05f && used < _ppLapStartFuel) { _ppPerLap.Enqueue(used); while (_ppPerLap.Count > 3) _ppPerLap.Dequeue(); }
            }
            // The new lap and the current fuel become the baseline for the next completed lap.
            _ppLastLap = tel.Lap;
            _ppLapStartFuel = tel.FuelLevel;
        }
        else if (tel.FuelLevel > _ppLapStartFuel + 0.5f)
            _ppLapStartFuel = tel.FuelLevel;   // refuel without a lap roll-over
        // Lap time falls back from last lap to best lap, and 0 means unknown.
        float lap = tel.LastLapTime > 0 ? tel.LastLapTime : tel.BestLapTime > 0 ? tel.BestLapTime : 0f;
        bool measured = _ppPerLap.Count >= 2;
        // With fewer than two learned laps, the rate is estimated from hourly use: 90 L/h on a 100
        // s lap gives 2.5 L.
        float perLap = measured ? _ppPerLap.Average()
                     : tel.FuelUsePerHour > 0 && lap > 0 ? tel.FuelUsePerHour * lap / 3600f : 0f;
        // ---- laps remaining
        float? laps = null; string src = "";
        // Values of 30000 or more are not taken as a lap count; a timed example: 600 s left, 100 s
        // laps, 40% through the lap gives 6 + 1 - 0.4 = 6.6 laps.
        if (tel.SessionLapsRemain > 0 && tel.SessionLapsRemain < 30000) { laps = tel.SessionLapsRemain; src = "laps"; }
        else if (tel.SessionTimeRemain > 0 && tel.SessionTimeRemain < 1_000_000 && lap > 0)
        { laps = (float)(tel.SessionTimeRemain / lap) + 1f - tel.LapDistPct; src = "timed"; }
        float reserve = (float)Math.Clamp(wg.PitReserveLaps, 0.0, 5.0);
        float? lapsLeft = perLap > 0 ? tel.FuelLevel / perLap : null;
        // Example: 6.6 laps plus a 1-lap reserve at 2.5 L/lap needs 19 L, and the deficit is
        // whatever the tank is short of that, never negative.
        float? need = perLap > 0 && laps is { } lr ? (lr + reserve) * perLap : null;
        float? deficit = need is { } nd ? MathF.Max(0f, nd - tel.FuelLevel) : null;

        // Worst tyre starts at 1 (100%) and takes the lowest of the inner, middle and outer
        // readings over all tyres.
        float worstTyre = 1f;
        foreach (var t in tel.Tires ?? System.Array.Empty<IrSdk.TelemetrySnapshot.TireInfo>())
            if (t is not null) worstTyre = MathF.Min(worstTyre, MathF.Min(t.WearL, MathF.Min(t.WearM, t.WearR)));
        // When every wear reading is zero, the tyre row shows "-" instead of 0%.
        bool tyresOk = tel.Tires is not null && tel.Tires.Any(t => t is not null && (t.WearL > 0 || t.WearM > 0 || t.WearR > 0));
        // Verdict - wording favours "will I make the flag"
        string verdict; uint verdictCol;
        // The first matching case wins; for example, 3.5 laps in the tank with a 1-lap reserve
        // leaves 2.5, so the pit window opens with 2 laps left.
        if (perLap <= 0) { verdict = "measuring fuel use…"; verdictCol = ColDim; }
        else if (laps is null) { verdict = lapsLeft is { } ll ? $"{ll:0.0} laps of fuel" : "-"; verdictCol = ColText; }
        else if (deficit is { } dd && dd <= 0.05f) { verdict = "NO STOP NEEDED"; verdictCol = ColGood; }
        else if (lapsLeft is { } ld && ld - reserve <= 1f) { verdict = "PIT THIS LAP"; verdictCol = ColBad; }
        else if (lapsLeft is { } ldw && ldw - reserve <= 3f) { verdict = $"PIT WINDOW OPEN · {MathF.Floor(ldw - reserve):0} laps left"; verdictCol = ColWarn; }
        else { verdict = $"stop in {MathF.Floor(lapsLeft!.Value - reserve):0} laps"; verdictCol = ColText; }
        // The verdict strip takes 16% of the panel height, clamped to 22..40 px.
        float verdictH = MathF.Max(22f, MathF.Min(h * 0.16f, 40f));
        FillRounded(x + 10f, y + 32f, w - 20f, verdictH, 6f, verdictCol, verdictCol == ColDim ? 0.15f : 0.22f);
        Text(verdict, x + 10f, y + 32f + verdictH * 0.12f, w - 20f, verdictH * 0.8f, verdictH * 0.50f, verdictCol, FontWeight.Bold, align: TextAlignment.Center);
        // Each row is a label, a value and a colour; "Add at stop" turns to the warning colour
        // when the pit service fuel set is more than 0.5 L below the deficit.
        var rows = new[] {
            ("Fuel now", $"{tel.FuelLevel:0.0} L", tel.FuelLevelPct < 0.1f ? ColBad : ColText),
            ("Use / lap", perLap > 0 ? $"{perLap:0.00} L {(measured ? $"(last {_ppPerLap.Count})" : "(est)")}" : "-", ColText),
            ("Laps in tank", lapsLeft is { } ll2 ? $"{ll2:0.0}" : "-", lapsLeft is { } ll3 && ll3 < 2 ? ColBad : ColText),
            ("Laps to go", laps is { } lr2 ? $"{lr2:0.0} ({src})" : "unknown", ColText),
            ("Fuel to finish", need is { } nd2 ? $"{nd2:0.0} L (+{reserve:0.#} lap reserve)" : "-", ColText),
            ("Add at stop", deficit is { } dd2 ? (dd2 <= 0.05f ? "none" : $"{dd2:0.0} L") + (tel.PitSvFuel > 0 ? $"  · set: {tel.PitSvFuel:0.0} L" : "") : "-",
                deficit is { } dd3 && tel.PitSvFuel > 0 && tel.PitSvFuel < dd3 - 0.5f ? ColWarn : ColText),
            ("Worst tyre", tyresOk ? $"{worstTyre * 100f:0}% left" : "-", worstTyre < 0.3f ? ColBad : worstTyre < 0.5f ? ColWarn : ColText),
        };
        float rowTop = y + 32f + verdictH + 8f;
        // The rows share the height left below the verdict, at least 14 px each, and the loop
        // below stops at the first row that would cross the panel bottom.
        float rowH = MathF.Max(14f, (y + h - 8f - rowTop) / rows.Length);
        // The font is 60% of the row height, clamped to 9..15.
        float fontSize = MathF.Max(9f, MathF.Min(rowH * 0.6f, 15f));
        for (int i = 0; i < rows.Length; i++)
        {
            float ry = rowTop + i * rowH;
            if (ry + rowH > y + h) break;
            // Labels fill the left 42% of the panel; values are right-aligned in the rest.
            Text(rows[i].Item1, x + 14f, ry, w * 0.42f, rowH, fontSize, ColDim, align: TextAlignment.Leading);
            Text(rows[i].Item2, x + w * 0.42f, ry, w * 0.58f - 14f, rowH, fontSize, rows[i].Item3, FontWeight.SemiBold, align: TextAlignment.Trailing);
        }
    }

    private void DrawSteerGForceBar(float x, float y, float w, float h, TelemetrySnapshot tel, Widget wg)
        => DrawSteerBars(x, y, w, h, tel, wg, withG: true);
    private void DrawSteeringBar(float x, float y, float w, float h, TelemetrySnapshot tel, Widget wg)
        => DrawSteerBars(x, y, w, h, tel, wg, withG: false);
    private void DrawSteerBars(float x, float y, float w, float h, TelemetrySnapshot tel, Widget wg, bool withG)
    {
        Panel(x, y, w, h, withG ? "Steering vs g" : "Steering");
        if (tel is null) return;
        // ---- steering angle, degrees, -1 (full left) .. 1 (full right)
        float angDeg = tel.SteeringAngleRad * 180f / MathF.PI * (wg.SteerInvert ? -1f : 1f);
        float sRange = (float)Math.Clamp(wg.SteerRangeDeg, 15.0, 900.0);
        if (wg.SteerAutoScale)
        {
            // Peak-hold with a slow relax (a few seconds), so it grows instantly
            // and settles without ping-pong; rounded up to 15° steps
            _steerAutoPeak = MathF.Max(MathF.Abs(angDeg), _steerAutoPeak * 0.998f);
            float target = Math.Clamp(MathF.Ceiling(_steerAutoPeak / 15f) * 15f, 30f, 900f);
            // On first use the range snaps to the target, and after that it moves 5% of the gap
            // per call.
            if (_steerAutoRange <= 0) _steerAutoRange = target;
            _steerAutoRange += (target - _steerAutoRange) * 0.05f;
            sRange = _steerAutoRange;
        }
        // Negating maps a left turn (positive in the sim) to the negative side: 45° with a 90°
        // range gives -0.5.
        float steer = Math.Clamp(-angDeg / sRange, -1f, 1f);   // sim sign: + = left
        string steerTxt = MathF.Abs(angDeg) < 0.5f ? "0°" : $"{(angDeg > 0 ? "L" : "R")} {MathF.Abs(angDeg):0}°";
        // ---- lateral g, -1 (pushed left) .. 1 (pushed right)
        float lat = 0f, gRange = 1f, lateral = 0f;
        float[] peaks = null;
        string gTxt = "", peakTxt = "";
        if (withG)
        {
            lat = tel.LatAccel / 9.81f;   // m/s² → g
            if (wg.GInvertLat) lat = -lat;
            // GSmoothing 0.9 moves the smoothed value only 10% toward each new reading, and 0
            // follows it exactly.
            _sgLat += (lat - _sgLat) * (1f - (float)Math.Clamp(wg.GSmoothing, 0.0, 0.9));
            lat = _sgLat;
            gRange = (float)Math.Clamp(wg.GRange, 1.0, 5.0);
            if (wg.GAutoScale)
            {
                _gAutoPeak = MathF.Max(MathF.Abs(lat), _gAutoPeak * 0.998f);
                // The g range rounds up to 0.5 g steps: a 1.3 g peak gives a 1.5 g scale.
                float target = Math.Clamp(MathF.Ceiling(_gAutoPeak * 2f) / 2f, 1f, 5f);
                if (_gAutoRange <= 0) _gAutoRange = target;
                _gAutoRange += (target - _gAutoRange) * 0.05f;
                gRange = _gAutoRange;
            }
            lateral = Math.Clamp(-lat / gRange, -1f, 1f);
            gTxt = $"{MathF.Abs(lat):0.00} g";
            double now = NowSec;
            double hold = Math.Clamp(wg.GPeakHoldSec, 1.0, 30.0);
            // Left and right peaks are tracked separately, each fed only its own side's magnitude,
            // so the two sides hold their own peaks.
            float pL = _pkSgLatP.Update(MathF.Max(0f, lat), now, hold);
            float pR = _pkSgLatN.Update(MathF.Max(0f, -lat), now, hold);
            if (wg.GPeakHold)
            {
                // Peaks become bar fractions, with the first one negative so it marks the opposite
                // side.
                peaks = new[] { -Math.Clamp(pL / gRange, 0f, 1f), Math.Clamp(pR / gRange, 0f, 1f) };
                peakTxt = $"   peak {MathF.Max(pL, pR):0.00}";
            }
        }
        // In automatic orientation the bars lie horizontal when the panel is more than 1.25 times
        // as wide as it is tall.
        bool horiz = wg.Orientation switch
        {
            WidgetOrientation.Horizontal => true,
            WidgetOrientation.Vertical => false,
            _ => w > h * 1.25f,
        };
        // Padding is 6% of the smaller side, with a minimum of 6 px.
        float pad = MathF.Max(6f, MathF.Min(w, h) * 0.06f);
        float bx = x + pad, by = y + 30f, bw = w - pad * 2f, bh = h - 30f - pad;
        if (bw < 10f || bh < 10f) return;
        if (horiz) gTxt += peakTxt;   // horizontal rows have room for the peak readout
        // BarGradientLanes 2 turns the steering gradient off and 1 turns the g gradient off; any
        // other value enables both when BarGradient is on.
        bool gradient = wg.BarGradient && wg.BarGradientLanes != 2;
        bool gLocal = wg.BarGradient && wg.BarGradientLanes != 1;
        string rangeTxt = $"±{sRange:0}°", gRangeTxt = $"±{gRange:0.#} g";
        void DrawBar(float lx, float ly, float lw, float lh, float frac, uint col, string name, string value, string scale, bool grad, float[] pk = null)
            => DrawBipolarBar(lx, ly, lw, lh, frac, col, name, value, scale, grad, pk, wg, horiz);
        if (!withG)
        {
            DrawBar(bx, by, bw, bh, steer, ColAccent, "STEER", steerTxt, rangeTxt, gradient);
            return;
        }
        bool swap = wg.SteerGSwap;   // which bar takes the first position
        if (horiz)
        {
            // The two bars share the space equally, with a 6 px gap between them.
            float half = (bh - 6f) / 2f;
            DrawBar(bx, swap ? by + half + 6f : by, bw, half, steer, ColAccent, "STEER", steerTxt, rangeTxt, gradient);
            DrawBar(bx, swap ? by : by + half + 6f, bw, half, lateral, ColGood, "LAT G", gTxt, gRangeTxt, gLocal, peaks);
        }
        else
        {
            float half = (bw - 6f) / 2f;
            DrawBar(swap ? bx + half + 6f : bx, by, half, bh, steer, ColAccent, "STEER", steerTxt, rangeTxt, gradient);
            DrawBar(swap ? bx : bx + half + 6f, by, half, bh, lateral, ColGood, "LAT G", gTxt, gRangeTxt, gLocal, peaks);
        }
    }

    /// <summary>Outline geometry of a text layout, cached per layout; the cache
    /// is emptied once it reaches LayoutCacheCap. Null when collecting fails.</summary>
    private ID2D1PathGeometry OutlineGeometry(IDWriteTextLayout layout)
    {
        // The cache is keyed by the layout object itself, so a new layout with the same text
        // misses.
        if (_outlines.TryGetValue(layout, out var geom)) return geom;
        // At the cap the whole cache is disposed and emptied rather than trimmed.
        if (_outlines.Count >= LayoutCacheCap) ClearOutlines();
        try
        {
            // The collector is created on first use and then reused.
            _collector ??= new OutlineCollector(_factory);
            geom = _collector.Collect(layout);
            _outlines[layout] = geom;
            return geom;
        }
        catch
        {
            // A failed collection caches nothing, so the next call for the same layout tries
            // again.
            return null;
        }
    }

    private void ClearOutlines()
    {
        foreach (var geom in _outlines.Values) geom.Dispose();
        _outlines.Clear();
    }

    /// <summary>Strokes the text's outline with a round-joined pen of twice the
    /// halo width, as a halo behind the text.</summary>
    private void StrokeTextOutline(IDWriteTextLayout layout, float x, float y, float halo, ID2D1Brush brush)
    {
        // When no outline is available, the text is drawn without a halo.
        var path = OutlineGeometry(layout);
        if (path is null) return;
        // The round stroke style is created once and reused, so halo corners stay smooth.
        _roundJoin ??= _factory.CreateStrokeStyle(new StrokeStyleProperties
        { LineJoin = LineJoin.Round, StartCap = CapStyle.Round, EndCap = CapStyle.Round });
        // Translation prepended to the current transform, which is saved and
        // restored, so the widget's origin+transform survive.
        Matrix3x2 old = _rt.Transform;
        _rt.Transform = Matrix3x2.CreateTranslation(x, y) * old;
        // A stroke is centred on the outline, so a width of twice the halo puts the halo's full
        // width outside the glyph edge.
        _rt.DrawGeometry(path, brush, halo * 2f, _roundJoin);
        // The saved transform is restored, so later drawing is not shifted.
        _rt.Transform = old;
    }
}
