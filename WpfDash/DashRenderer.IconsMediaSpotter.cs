/*
 * Draws several dash panels — corner-pace deltas over 12 track segments, a setup A-versus-current
 * comparison, a configurable icon strip, a media recorder/player panel and spotter widgets — and
 * answers mouse hit-tests for the strip and media panel. Drawing records click zones as it goes:
 * icon zones already in screen coordinates, media zones in panel coordinates that HitTestMedia
 * maps back through _mediaOffX/Y and _mediaScaleX/Y. A hit-test therefore reflects the last frame
 * drawn. UpdateSpotterState reads telemetry into the _spot* fields, and the lamp and status
 * widgets read those fields instead of telemetry, so it needs to run before them each frame.
 */
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using IrSdk;
using Vortice.Direct2D1;
using Vortice.Mathematics;
using Vortice.DirectWrite;
using PixelFormat = Vortice.DCommon.PixelFormat;

using Rect = Vortice.Mathematics.Rect;
using Size = System.Drawing.Size;

namespace WpfDash;

public sealed partial class DashRenderer : IDisposable
{
    private void DrawCornerPaceAnalysis(float x, float y, float w, float h, TelemetrySnapshot? tel)
    {
        Panel(x, y, w, h, "Corner Pace · last vs session best");
        if (tel == null) return;

        var seg = _segments;
        const int n = 12;
        // Only segments with both a last and a best time above zero count toward the total; if
        // none qualify the header shows a learning message instead of a sum.
        float total = 0; int cnt = 0;
        for (int i = 0; i < n; i++)
            if (seg.LastSegTimes[i] > 0 && seg.BestSegTimes[i] > 0)
            { total += seg.LastSegTimes[i] - seg.BestSegTimes[i]; cnt++; }
        if (cnt > 0)
            Text($"{(total >= 0 ? "+" : "")}{total:0.00}s", x + w - 104, y + 6, 90, 22, 14, total <= 0.005f ? ColGood : ColBad, FontWeight.Bold, TextAlignment.Trailing);
        else
            Text("learning track…", x + w - 130, y + 8, 116, 20, 11, ColDim, FontWeight.Normal, TextAlignment.Trailing);

        // mid is the zero line; faster segments draw bars above it and slower ones below.
        float plotY = y + 36, plotH = h - 66, mid = plotY + plotH * 0.5f;
        float cellW = (w - 28) / n;
        _rt.DrawLine(new System.Numerics.Vector2(x + 14, mid), new System.Numerics.Vector2(x + w - 14, mid),
                     Brush(ColDim, 0.5f), 1f);
        for (int i = 0; i < n; i++)
        {
            float cx = x + 14 + i * cellW;
            if (i == seg.CurrentSegment) FillRounded(cx, plotY, cellW - 3, plotH, 3, ColAccent, 0.10f);
            if (seg.LastSegTimes[i] > 0 && seg.BestSegTimes[i] > 0)
            {
                float delta = seg.LastSegTimes[i] - seg.BestSegTimes[i];
                // The delta is normalised so ±0.5 s fills half the plot height; e.g. +0.25 s gives
                // norm 0.5 and a bar of plotH/4 below mid in red. A bar is never thinner than 2
                // px.
                float norm = Math.Clamp(delta / 0.5f, -1f, 1f);
                float barH = MathF.Max(2f, MathF.Abs(norm) * plotH * 0.5f);
                uint col = delta <= 0.005f ? ColGood : ColBad;
                // Direction uses delta ≤ 0 but colour uses ≤ 0.005, so a delta between 0 and 0.005
                // s draws below the line in green.
                FillRounded(cx + 1, delta <= 0 ? mid - barH : mid, cellW - 5, barH, 2, col, 0.9f);
            }
            else FillRounded(cx + 1, mid - 1, cellW - 5, 2, 1, ColSlot);
            // Labels go on even indices only (S1, S3, …) to keep narrow cells readable.
            if (i % 2 == 0)
                Text($"S{i + 1}", cx, y + h - 24, cellW, 14, 9, ColDim, FontWeight.Normal, TextAlignment.Center);
        }
    }

    private void DrawSetupComparison(float x, float y, float w, float h, TelemetrySnapshot? tel, SessionMeta? meta)
    {
        // The latest session meta is kept in _setupMeta on every draw, including when no setup
        // items are present.
        _setupMeta = meta;
        bool hasBase = _setupBaseline != null;
        Panel(x, y, w, h, hasBase ? "Setup · A vs current (click = re-snapshot)" : "Setup · click to snapshot A");
        var items = meta?.SetupItems;
        if (items == null || items.Count == 0)
        { Text("no setup data in this session", x + 14, y + 80, w - 28, h - 94, 14, ColDim, FontWeight.Normal, TextAlignment.Center); return; }

        float rowH = 21f;
        // e.g. h = 300 fits (300 − 48) / 21 = 12 rows; extra items are not drawn.
        int maxRows = (int)((h - 48) / rowH);

        if (!hasBase)
        {
            for (int i = 0; i < items.Count && i < maxRows; i++)
            {
                float ry = y + 38 + i * rowH;
                Text(ShortKey(items[i].Key), x + 14, ry, w * 0.6f, rowH, 12, ColDim, FontWeight.Normal, TextAlignment.Leading);
                Text(items[i].Value, x + w * 0.55f, ry, w * 0.45f - 14, rowH, 12, ColText, FontWeight.SemiBold, TextAlignment.Trailing);
            }
            return;
        }

        // ToDictionary throws on duplicate keys, so baseline keys must be unique.
        var baseDict = _setupBaseline!.ToDictionary(k => k.Key, k => k.Value);
        // A row counts as changed only if its key exists in the baseline with a different value.
        // Keys new since the snapshot are grouped with the unchanged rows and show "—" in the A
        // column.
        var changed = items.Where(it => baseDict.TryGetValue(it.Key, out var b) && b != it.Value).ToList();
        var unchanged = items.Where(it => !changed.Contains(it));
        // Changed rows are listed first, so i < changed.Count identifies them in the loop below.
        var shown = changed.Concat(unchanged).ToList();

        Text(changed.Count > 0 ? $"{changed.Count} changed" : "identical",
             x + w - 110, y + 6, 96, 22, 12, changed.Count > 0 ? ColWarn : ColGood, FontWeight.SemiBold, TextAlignment.Trailing);

        for (int i = 0; i < shown.Count && i < maxRows; i++)
        {
            var it = shown[i];
            bool changedRow = i < changed.Count;
            string a = baseDict.TryGetValue(it.Key, out var av) ? av : "—";
            float ry = y + 38 + i * rowH;
            Text(ShortKey(it.Key), x + 14, ry, w * 0.44f, rowH, 11, changedRow ? ColText : ColDim, FontWeight.Normal, TextAlignment.Leading);
            Text(a,             x + w * 0.44f, ry, w * 0.26f, rowH, 11, changedRow ? ColWarn : ColDim, FontWeight.Normal, TextAlignment.Trailing);
            Text(it.Value,      x + w * 0.72f, ry, w * 0.28f - 14, rowH, 11, changedRow ? ColGood : ColDim, FontWeight.SemiBold, TextAlignment.Trailing);
        }
    }

    private void DrawIconBar(float x, float y, float w, float h, Widget wg, float sx, float sy, float ox, float oy)
    {
        Panel(x, y, w, h, null);
        // element order as saved (icon ids + "run:N" + optional trailing "cfg")
        var els = (wg.IconSet ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
        var laun = Widget.ParseLaunchers(wg.Launchers);
        // One "run:i" element is added per launcher, and the "cfg" element only in interactive
        // mode.
        for (int i = 0; i < laun.Count; i++) els.Add("run:" + i);
        if (InteractiveMode) els.Add("cfg");
        if (els.Count == 0) return;

        float pad = 5;
        // Square buttons are sized to the smaller of the padded height and an equal share of the
        // width, with an 8 px floor; e.g. w = 200, h = 40 and 4 elements give min(30, 43.75) = 30.
        float btn = MathF.Min(h - pad * 2, (w - pad) / els.Count - pad);
        if (btn < 8) btn = 8;
        float bx = x + pad, by = y + (h - btn) / 2;

        foreach (var el in els)
        {
            var (icon, color) = IconGlyph(el);
            // Launchers show the first two characters of their label. A run index outside the
            // launcher list keeps IconGlyph's fallback "?".
            if (el.StartsWith("run:") && int.TryParse(el.AsSpan(4), out var ri) && ri < laun.Count)
            {
                var lab = laun[ri].Label; icon = lab.Length >= 2 ? lab[..2] : lab; color = ColSteer;
            }
            FillRounded(bx, by, btn, btn, 6, ColSlot);
            Text(icon, bx, by + btn * 0.10f, btn, btn * 0.8f, btn * 0.5f, color, FontWeight.Bold, TextAlignment.Center, true);

            // Zones are stored in screen space via the widget's scale and offset, so
            // HitTestIconBar compares raw screen points.
            _iconZones.Add((ox + bx * sx, oy + by * sy, btn * sx, btn * sy, el, wg));
            bx += btn + pad;
        }
    }

    /// <summary>
    /// Unknown ids fall to "?" in the dim colour. The lock glyph shows the current interactive
    /// state, and the stopwatch start/stop icon turns red while Stopwatch.Running is true.
    /// </summary>
    private (string Icon, uint Color) IconGlyph(string id) => id switch
    {
        "designer" => ("🎨", ColSteer),
        "keys"     => ("⌨", ColWarn),
        "lock"     => (InteractiveMode ? "🔓" : "🔒", ColGood),
        "close"    => ("✕", ColBad),
        "prev"     => ("◀", ColAccent),
        "next"     => ("▶", ColAccent),
        "recenter"=> ("🎯", ColGood),
        "fade"    => ("🌑", ColAccent),
        "rpmpeak" => ("↻", ColWarn),
        "kbtoggle"=> ("👓", ColSteer),
        "help"     => ("?", ColAccent),
        "chat"     => ("💬", ColAccent),
        "mic"      => ("🎙", ColGood),
        "swgo"     => ("⏱", Stopwatch.Running ? ColBad : ColGood),
        "swlap"    => ("🏁", ColAccent),
        "swreset"  => ("↺", ColWarn),
        "flodee"    => ("◉", ColSteer),
        // media section
        "mplay"     => ("⏯", ColGood),
        "mnext"     => ("⏭", ColText),
        "mprev"     => ("⏮", ColText),
        "fav"       => ("★", ColWarn),
        "cfg"       => ("⚙", ColDim),
        _ => ("?", ColDim),
    };

    // ---------- Media ----------

    public bool MediaRecording { get; set; }
    /// <summary>
    /// These flags are set from outside and only choose labels and colours when the media panel
    /// draws.
    /// </summary>
    public bool MediaPlaying   { get; set; }
    public bool MediaHasVideo  { get; set; }
    public bool MediaAllScreens { get; set; }
    // screen rect of the embedded player's video area
    public Rect? MediaVideoRect { get; private set; }
    /// <summary>
    /// Recorded in screen coordinates, like MediaVideoRect.
    /// </summary>
    public Rect? MediaWidgetRect { get; private set; }

    public (string Id, Widget W)? HitTestIconBar(float sx, float sy)
    {
        // The first zone containing the point wins, using a half-open rect test.
        foreach (var (ix, iy, iw, ih, id, wg) in _iconZones)
            if (sx >= ix && sx < ix + iw && sy >= iy && sy < iy + ih) return (id, wg);
        return null;
    }

    private void DrawMedia(float x, float y, float w, float h)
    {
        Panel(x, y, w, h, "Media");
        // Zones are cleared at the start of each draw so hit-testing sees only this frame's
        // buttons.
        _mediaZones.Clear();
        // Button codes: 1–8 for the recorder row, 10–15 for the player transport, 20–27 for the
        // sim replay transport. HitTestMedia returns these codes.
        MediaButton(x + 14, y + 32, 84, 28, MediaRecording ? "■ STOP" : "● REC", 1, MediaRecording ? ColBad : ColSlot, MediaRecording ? 0x00ffffffu : ColBad, 13);
        MediaButton(x + 104, y + 32, 70, 28, "SHOT", 2, ColSlot, ColAccent, 13);
        MediaButton(x + 180, y + 32, 88, 28, MediaAllScreens ? "SCR: ALL" : "SCR: 1", 3, ColSlot, MediaAllScreens ? ColWarn : ColDim, 12);
        MediaButton(x + 274, y + 32, 44, 28, "SET", 4, ColSlot, ColText, 12);
        MediaButton(x + 322, y + 32, 48, 28, "YT ↑", 5, ColSlot, ColBad, 12);
        Text(MediaInfo, x + 376, y + 36, w - 390, 22, MediaRecording ? 13 : 10, MediaRecording ? ColBad : ColDim,
             MediaRecording ? FontWeight.Bold : FontWeight.Normal, TextAlignment.Leading);
        MediaButton(x + 14, y + 64, 84, 24, RecDelayLabel, 6, ColSlot, ColText, 11);
        MediaButton(x + 104, y + 64, 84, 24, RecDurationLabel, 7, ColSlot, ColText, 11);
        MediaButton(x + 194, y + 64, 100, 24, RecSaveLabel, 8, ColSlot, RecSaveLabel == "SAVE AS" ? ColWarn : ColGood, 11);

        // video area
        float vx = x + 14, vy = y + 94, vw = w - 28, vh = h - 94 - 100;
        _rt.FillRectangle(new Rect(vx, vy, vw, vh), Brush(0x0005080Cu, 1f));
        if (!MediaHasVideo)
            Text("no video loaded — OPEN a recording below", vx, vy + vh / 2 - 9, vw, 18, 12, ColDim, FontWeight.Normal, TextAlignment.Center);
        // The video area is converted from panel to screen coordinates with the same offset and
        // scale HitTestMedia uses to go the other way.
        MediaVideoRect = new Rect(_mediaOffX + vx * _mediaScaleX, _mediaOffY + vy * _mediaScaleY, vw * _mediaScaleX, vh * _mediaScaleY);

        // player transport
        float ty = y + h - 96;
        MediaButton(x + 14, ty, 62, 26, "OPEN", 10, ColSlot, ColText, 12);
        MediaButton(x + 82, ty, 40, 26, "|<", 11, ColSlot, ColText, 12);
        MediaButton(x + 126, ty, 46, 26, "-10s", 12, ColSlot, ColText, 12);
        MediaButton(x + 176, ty, 46, 26, MediaPlaying ? "❚❚" : "▶", 13, ColAccent, 0u, 13);
        MediaButton(x + 226, ty, 46, 26, "+10s", 14, ColSlot, ColText, 12);
        MediaButton(x + 276, ty, 56, 26, "STOP", 15, ColSlot, ColText, 12);

        // sim replay transport
        Text("SIM REPLAY", x + 14, ty + 32, 120, 14, 10, ColDim, FontWeight.SemiBold, TextAlignment.Leading);
        float ry = ty + 48;
        // Eight equal buttons share the width after the 14 px side margins and seven 6 px gaps (42
        // px).
        float bw = (w - 28 - 42) / 8;
        string[] labels = { "|<", "<<", "<L", "❚❚", "▶", "L>", ">>", ">|" };
        int[] ids = { 20, 21, 22, 23, 24, 25, 26, 27 };
        for (int i = 0; i < 8; i++)
            MediaButton(x + 14 + i * (bw + 6), ry, bw, 26, labels[i], ids[i], ColSlot, i == 4 ? ColGood : ColText, 12);
    }

    public int HitTestMedia(float screenX, float screenY)
    {
        // Until a scale has been set (zero or negative) nothing can hit; −1 also means no button
        // was hit.
        if (_mediaScaleX <= 0 || _mediaScaleY <= 0) return -1;
        float lx = (screenX - _mediaOffX) / _mediaScaleX;
        float ly = (screenY - _mediaOffY) / _mediaScaleY;
        foreach (var (zx, zy, zw, zh, id) in _mediaZones)
            if (lx >= zx && lx < zx + zw && ly >= zy && ly < zy + zh) return id;
        return -1;
    }

    // ---------- Spotter ----------

    // CarLeftRight states: Off=0 Clear=1 CarLeft=2 CarRight=3
    // CarLeftRight(3-wide)=4 TwoCarsLeft=5 TwoCarsRight=6
    private void DrawSpotter(float x, float y, float w, float h, TelemetrySnapshot? tel)
    {
        Panel(x, y, w, h, "Spotter");
        if (tel == null) return;
        int s = tel.CarLeftRight;
        // Codes 2, 4 and 5 light the left side; 3, 4 and 6 light the right side; 4 lights both
        // sides and is drawn red.
        bool left = s is 2 or 4 or 5, right = s is 3 or 4 or 6;
        bool twoLeft = s == 5, twoRight = s == 6, three = s == 4;
        float top = y + MenuHeadH, bh = h - 48;
        // The two side blocks take 30% of the width each; mid is what remains after 14 px outer
        // margins and 7 px gaps on each side.
        float side = w * 0.30f, mid = w - 2 * side - 42;

        var lCol = left ? three ? ColBad : ColWarn : ColSlot;
        FillRounded(x + 14, top, side, bh, 6, lCol, left ? 0.95f : 1f);
        if (left) Text(twoLeft ? "2 LEFT" : "CAR\nLEFT", x + 14, top, side, bh, 20, 0, FontWeight.Bold, TextAlignment.Center);

        var rCol = right ? three ? ColBad : ColWarn : ColSlot;
        FillRounded(x + w - 14 - side, top, side, bh, 6, rCol, right ? 0.95f : 1f);
        if (right) Text(twoRight ? "2 RIGHT" : "CAR\nRIGHT", x + w - 14 - side, top, side, bh, 20, 0, FontWeight.Bold, TextAlignment.Center);

        // Priority: three-wide, then any car alongside (HOLD), then CLEAR only for state 1; any
        // other state shows a dash.
        string midText = three ? "3-WIDE" : (left || right) ? "HOLD" : s == 1 ? "CLEAR" : "—";
        uint midCol = three ? ColBad : (left || right) ? ColWarn : s == 1 ? ColGood : ColDim;
        Text(midText, x + 14 + side + 7, top, mid, bh, 26, midCol, FontWeight.Bold, TextAlignment.Center);
    }

    /// <summary>
    /// Monotonic time in seconds, used for all spotter hold and clear timings.
    /// </summary>
    private static double NowSec => System.Diagnostics.Stopwatch.GetTimestamp() / (double)System.Diagnostics.Stopwatch.Frequency;

    /// <summary>Per-frame spotter state: when cars were last seen alongside, and how
    /// close the nearest car is.</summary>
    private void UpdateSpotterState(TelemetrySnapshot? tel, SessionMeta? meta)
    {
        // The nearest distance resets to a large value every frame, so it stays huge when
        // telemetry, the player car or any counted car is missing.
        _spotSignal = tel?.CarLeftRight ?? 0;
        _spotNearestM = 1e9f;
        if (tel == null) return;
        double now = NowSec;
        int s = _spotSignal;
        bool left = s is 2 or 4 or 5, right = s is 3 or 4 or 6;
        // Each side's last-seen time is stamped only while that side is live; the widgets compare
        // against it for their hold windows.
        if (left)  _spotLeftSeen  = now;
        if (right) _spotRightSeen = now;
        if (left || right) _spotAnySeen = now;

        var pc = tel.Cars.FirstOrDefault(c => c.Idx == tel.PlayerCarIdx);
        if (pc == null) return;
        float L = ParseTrackMeters(meta?.TrackLength);
        foreach (var c in tel.Cars)
        {
            // Cars out of the world or on pit road are ignored, so they never count as nearby
            // traffic.
            if (c.Idx == tel.PlayerCarIdx || c.TrackSurface == TrkLoc.NotInWorld || c.OnPitRoad) continue;
            double d = c.LapDistPct - pc.LapDistPct;
            // Lap-fraction difference is wrapped to −0.5..0.5 so cars across the start/finish line
            // count as close; e.g. player 0.98 and other 0.02 gives −0.96 + 1 = 0.04 of a lap.
            if (d > 0.5) d -= 1; else if (d < -0.5) d += 1;
            float m = MathF.Abs((float)(d * L));
            if (m < _spotNearestM) _spotNearestM = m;
        }
    }

    /// <summary>Big lamp widget: a car on that side (live, or within the hold window).</summary>
    private void DrawSpotterLamp(float x, float y, float w, float h, TelemetrySnapshot? tel, Widget wg, int side)
    {
        Panel(x, y, w, h, null);
        bool isLeft = side < 0;
        string label = isLeft ? "LEFT" : "RIGHT";
        double seen = isLeft ? _spotLeftSeen : _spotRightSeen;
        bool live = isLeft ? _spotSignal is 2 or 4 or 5 : _spotSignal is 3 or 4 or 6;
        // The lamp stays lit for up to SpotterHoldSec after the side clears, with the hold clamped
        // to 0–2 s. With no telemetry it is never lit.
        bool active = tel != null && (live || NowSec - seen < Math.Clamp(wg.SpotterHoldSec, 0, 2));
        bool twoCars = isLeft ? _spotSignal == 5 : _spotSignal == 6;
        bool three = _spotSignal == 4;

        // inner inset: use every pixel for the lamp
        float inset = MathF.Max(6f, MathF.Min(w, h) * 0.08f);
        float lx = x + inset, ly = y + inset, lw = w - inset * 2, lh = h - inset * 2;
        if (lw < 8 || lh < 8) return;
        uint col = !active ? ColSlot : (twoCars || three) ? ColBad : ColWarn;
        FillRounded(lx, ly, lw, lh, 8, col, active ? 0.95f : 1f);
        if (wg.SpotterNoText) return;
        float fs = MathF.Min(lh * 0.42f, lw * 0.22f);
        // Arrows point outward: ◀ before LEFT, ▶ after RIGHT.
        string t = !active ? label
                 : three ? "3-WIDE"
                 : twoCars ? "2 " + label
                 : (isLeft ? "◀ " : "") + label + (isLeft ? "" : " ▶");
        Text(t, lx, ly + (lh - fs * 1.3f) / 2, lw, fs * 1.4f, fs, active ? 0u : ColDim, FontWeight.Bold, TextAlignment.Center);
    }

    /// <summary>Status lamp: CLEAR (green) · HOLD (amber, fades after delay) ·
    /// CLOSE (dark, near car within N m) · 3-WIDE (red alert). Steady — no
    /// flashing; the change of state carries the signal.</summary>
    private void DrawSpotterStatus(float x, float y, float w, float h, TelemetrySnapshot? tel, Widget wg)
    {
        Panel(x, y, w, h, null);

        float inset = MathF.Max(6f, MathF.Min(w, h) * 0.08f);
        float lx = x + inset, ly = y + inset, lw = w - inset * 2, lh = h - inset * 2;
        if (lw < 8 || lh < 8) return;
        double now = NowSec;
        bool noData = tel == null || _spotSignal == 0;
        bool three = _spotSignal == 4;
        // HOLD covers any live alongside state (2–6) and the hold window after the last sighting
        // on either side.
        bool hold = !noData
            && (_spotSignal is >= 2 and <= 6
                || now - _spotAnySeen < Math.Clamp(wg.SpotterHoldSec, 0, 2));
        // CLEAR also needs the clear delay (0–3 s) to have passed since any car was last
        // alongside. A range of 0 turns off the distance check; otherwise the nearest car must be
        // beyond it (max 30 m).
        bool clear = now - _spotAnySeen >= Math.Clamp(wg.SpotterClearDelaySec, 0, 3);
        float clearM = (float)Math.Clamp(wg.SpotterClearRangeM, 0, 30);
        bool farOk = clearM <= 0 || _spotNearestM > clearM;
        bool showClear = !noData && !hold && clear && farOk;

        string t; uint col;
        // Checked in priority order; when neither hold nor clear applies, e.g. a car within the
        // clear range, the lamp shows CLOSE in the slot colour.
        if (noData)   { t = "—"; col = ColSlot; }
        else if (three) { t = "3-WIDE"; col = ColBad; }
        else if (hold)  { t = "HOLD"; col = ColWarn; }
        else if (showClear) { t = "CLEAR"; col = ColGood; }
        else          { t = "CLOSE"; col = ColSlot; }

        FillRounded(lx, ly, lw, lh, 8, col, col == ColSlot ? 1f : 0.95f);
        if (wg.SpotterNoText) return;
        float fs = MathF.Min(lh * 0.42f, lw * 0.22f);
        Text(t, lx, ly + (lh - fs * 1.3f) / 2, lw, fs * 1.4f, fs,
             col == ColSlot ? ColDim : 0u, FontWeight.Bold, TextAlignment.Center);
    }
}
