namespace WpfDash;

using System;
using System.Collections.Generic;
using System.Numerics;
using Vortice.Direct2D1;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DirectWrite;
using Vortice.DXGI;
using Vortice.Mathematics;
using IrSdk;
using WpfDash;
using RectangleF = System.Drawing.RectangleF;

/// <summary>
/// Direct2D telemetry dashboard renderer.
/// </summary>
public sealed partial class DashRenderer : IDisposable
{
    /// <summary>Draw one frame of the current layout. <paramref name="connected"/> = sim data available.</summary>
    public void Render(TelemetrySnapshot? tel, SessionMeta? meta, bool connected)
    {
        try
        {
            _rt.BeginDraw();
            _rt.Clear(new Color4(0.043137256f, 0.05490196f, 0.07450981f, (float) CurrentLayout.OverlayOpacity));
            UpdateCarRpm(meta);
            UpdateRpmPeak(tel);

            RenderLayout(CurrentLayout, tel, meta, connected);

            // Group-selection highlight: an accent ring hugging each selected widget.
            if (GroupSelection.Count > 0)
            {
                const float pad = 3f;
                foreach (var gs in GroupSelection)
                    _rt.DrawRoundedRectangle(new RoundedRectangle(new RectangleF((float) gs.X - pad, (float) gs.Y - pad,
                            (float) gs.Width + pad * 2, (float) gs.Height + pad * 2), 6f, 6f),
                        Brush(ColAccent, 0.9f), 2.5f);
            }

            // Rubber-band marquee (design mode drag-select on empty canvas).
            if (Marquee is { } mq)
            {
                var r = new Rect(mq.X, mq.Y, mq.Width, mq.Height);
                _rt.FillRectangle(ref r, Brush(ColAccent, 0.10f));
                _rt.DrawRectangle(ref r, Brush(ColAccent, 0.9f), 1.5f);
            }

            // Handles + snap guides + props + menu + stale notice + cursor.
            if (HandleWidget is { } hw && ShowResizeHandles && InteractiveMode)
            {
                var saved = _rt.Transform;
                if (Math.Abs(hw.Rotation) > 0.01)
                    _rt.Transform = Matrix3x2.CreateRotation((float) (hw.Rotation * Math.PI / 180),
                        new Vector2((float) (hw.X + hw.Width / 2), (float) (hw.Y + hw.Height / 2)));
                DrawResizeHandles(hw);
                _rt.Transform = saved;
            }

            foreach (var (x0, y0, x1, y1) in SnapGuides)
            {
                var a = new Vector2(x0, y0);
                var b = new Vector2(x1, y1);
                _rt.DrawLine(a, b, Brush(0x000000, 0.5f), 3f);
                _rt.DrawLine(a, b, Brush(ColGood, 0.95f), 1.4f);
            }

            if (PropsFor != null && InteractiveMode)
                DrawPropsPanel();

            if (Menu != null && InteractiveMode)
                DrawSurfaceMenu();

            // Stale-session notice as a toast.
            if (StaleNotice != null)
            {
                const float nw = 940f, nh = MenuItemH;
                var nx = (W - nw) / 2;
                var ny = 4f;
                var toast = new RoundedRectangle(new RectangleF(nx, ny, nw, nh), 6f, 6f);
                _rt.FillRoundedRectangle(toast, Brush(ColWarn, 0.9f));
                Text(StaleNotice, nx, ny, nw, nh, 14, 0, FontWeight.SemiBold, TextAlignment.Center);
            }

            if (CursorPos is { } cp)
            {
                var r = Math.Clamp(CursorSize, 3f, 64f);
                var of = MathF.Max(1.6f, r * 0.26f); // outline thickness
                var tick = r * 0.85f;
                var gap = r * 0.3f;
                void Cross(uint col, float width)
                {
                    for (var i = 0; i < 4; i++)
                    {
                        var d = i switch { 0 => new Vector2(1, 0), 1 => new Vector2(-1, 0), 2 => new Vector2(0, 1), _ => new Vector2(0, -1) };
                        _rt.DrawLine(cp + d * (r + gap), cp + d * (r + tick), Brush(col, 1f), width);
                    }
                }
                // Black outline - never disappears on light themes - then the theme-accent ring.
                _rt.DrawEllipse(new Ellipse(cp, r, r), Brush(0x000000), of * 2.2f);
                Cross(0x000000, of * 2.0f);
                _rt.DrawEllipse(new Ellipse(cp, r, r), Brush(ColAccent), of);
                Cross(ColAccent, of * 0.95f);
                var dot = MathF.Max(2.4f, r * 0.34f);
                _rt.FillEllipse(new Ellipse(cp, dot, dot), Brush(0xFFFFFF));
                _rt.DrawEllipse(new Ellipse(cp, dot, dot), Brush(0x000000), MathF.Max(1.4f, r * 0.1f));
            }

            _rt.EndDraw();
        }
        catch (Exception ex)
        {
            FrameErrors++;
            LastFrameError = ex.GetType().Name + ": " + ex.Message;
            try { _rt.EndDraw(); } catch { }
        }
    }

    /// <summary>Exception text of the most recent widget fault; null when all drew fine.</summary>
    public string? LastWidgetError { get; private set; }

    /// <summary>Per-widget-type faults (exception text).</summary>
    public IReadOnlyDictionary<WidgetType, string> WidgetErrors => _widgetErrors;
    public string? StaleNotice { get; set; }
    public Widget? HandleWidget { get; set; }

    /// <summary>Draw 8-point (corners/edges) resize handles around a selected widget's rect.</summary>
    private void DrawResizeHandles(Widget w)
    {
        float x = (float) w.X, y = (float) w.Y, wd = (float) w.Width, ht = (float) w.Height;
        var d = Math.Clamp(HandleSize, 6f, MathF.Max(6f, MathF.Min(wd, ht) * 0.42f));

        // Selection outline
        _rt.DrawRoundedRectangle(new RoundedRectangle(new RectangleF(x - 2, y - 2, wd + 4, ht + 4), 5, 5), Brush(ColAccent, 0.55f), 1.6f);

        // Corner and edge handles
        var pts = new (float X, float Y, bool Corner)[]
        {
            (x, y, true), (x + wd, y, true), (x, y + ht, true), (x + wd, y + ht, true),
            (x + wd / 2, y, false), (x + wd / 2, y + ht, false), (x, y + ht / 2, false), (x + wd, y + ht / 2, false),
        };
        foreach (var (hx, hy, corner) in pts)
        {
            var hr = corner ? d * 0.5f : d * 0.38f;
            var box = new RectangleF(hx - hr, hy - hr, hr * 2, hr * 2);
            var r = new RoundedRectangle(box, 3f, 3f);
            _rt.FillRoundedRectangle(r, Brush(0x000000, 0.45f));
            if (corner)
                _rt.FillRoundedRectangle(r, Brush(ColAccent, 0.85f));
            _rt.DrawRoundedRectangle(r, Brush(0xFFFFFF, 0.9f), 1.5f);
        }
    }

    /// <summary>Which widget the dev inspector is open for (null = closed).</summary>
    public Widget? PropsFor { get; set; }

    /// <summary>Slider track x-extent within the panel.</summary>
    private static float TrackX0(float px) => px + 14;

    private static float TrackX1(float px) => px + PropsW - 14;

    /// <summary>Hit-test the dev inspector: "close" / "header" / "op" / "bg" / "font" / "sw0".."swN" / "borderless" /
    /// "panel" (inside panel). Null when closed or outside. Shared by hover and click so both agree.</summary>
    public string? PropsHitTest(float x, float y)
    {
        if (PropsFor == null)
            return null;
        var px = PropsPos.X;
        var py = PropsPos.Y;
        if (x < px || x > px + PropsW || y < py || y > py + PropsH)
            return null;
        if (x >= px + PropsW - 32 && y <= py + 28)
            return "close";
        if (y <= py + 28)
            return "header";
        for (var i = 0; i < RowY.Length; i++)
            if (y >= py + RowY[i] - 13 && y <= py + RowY[i] + 13)
                return i switch { 0 => "op", 1 => "bg", _ => "font" };
        var swY = py + 156;
        if (y >= swY && y <= swY + 24)
            for (var i = 0; i < PropsSwatches.Length; i++)
            {
                var sx = px + 14 + i * 46;
                if (x >= sx && x <= sx + 40)
                    return "sw" + i;
            }

        if (y >= py + 186 && y <= py + 208)
            return "borderless";
        return "panel";
    }

    /// <summary>Normalised 0..1 slider value for an x over a track.</summary>
    public float PropsTrackValue(float x) => Math.Clamp((x - TrackX0(PropsPos.X)) / MathF.Max(1, TrackX1(PropsPos.X) - TrackX0(PropsPos.X)), 0, 1);

    private void DrawPropsPanel()
    {
        var wt = PropsFor!;
        var px = PropsPos.X;
        var py = PropsPos.Y;
        var panel = new RoundedRectangle(new RectangleF(px, py, PropsW, PropsH), 8, 8);
        _rt.FillRoundedRectangle(panel, Brush(ColBg, 0.94f));
        _rt.DrawRoundedRectangle(panel, Brush(ColAccent, 0.85f), 1.6f);

        var name = (wt.Label ?? wt.Type.ToString()).ToUpperInvariant();
        Text(name, px + 12, py + 5, PropsW - 50, 22, 14, ColAccent, FontWeight.Bold);
        // Close button (top-right) so the Dev Settings panel is dismissible even if it opened off-screen.
        var closeR = new RectangleF(px + PropsW - MenuItemH, py + 5, 22, 20);
        _rt.FillRoundedRectangle(new RoundedRectangle(closeR, 3f, 3f), Brush(ColBad, 0.85f));
        Text("X", px + PropsW - MenuItemH, py + 5, 22, 20, 12, 0xFFFFFF, FontWeight.Bold, TextAlignment.Center, false);

        DrawPropsSlider(px, py + RowY[0], "Opacity", (float) wt.Opacity);
        DrawPropsSlider(px, py + RowY[1], "Background", (float) wt.BackgroundOpacity);
        DrawPropsSlider(px, py + RowY[2], "Font size", (float) (wt.FontScale - 0.5) / 1.5f);

        var accent = ParseHex(wt.AccentColor);
        for (var i = 0; i < PropsSwatches.Length; i++)
        {
            var sx = px + 14 + i * 46;
            var swR = new RoundedRectangle(new RectangleF(sx, py + 156, 40, 24), 4, 4);
            _rt.FillRoundedRectangle(swR, Brush(PropsSwatches[i]));
            var on = accent == PropsSwatches[i] || (accent == 0 && i == 0 && string.IsNullOrEmpty(wt.AccentColor));
            _rt.DrawRoundedRectangle(swR, Brush(on ? 0xFFFFFFu : 0x000000u, on ? 1f : 0.5f), on ? 2.5f : 1f);
        }

        // WPF-style checkbox: visible empty box, green + black ✓ when on.
        var cbOn = wt.Borderless;
        var cb = new RoundedRectangle(new RectangleF(px + 14, py + 188, 18, 18), 3, 3);
        _rt.FillRoundedRectangle(cb, Brush(cbOn ? ColGood : ColSlot, 0.95f));
        _rt.DrawRoundedRectangle(cb, Brush(ColLine), 1f);
        if (cbOn)
            Text("✓", px + 14, py + 188, 18, 18, 13, 0x000000, FontWeight.Bold, TextAlignment.Center, false);
        Text("No background", px + 40, py + 187, 200, 20, 12, ColText, FontWeight.Normal);
    }

    private void DrawPropsSlider(float px, float cy, string label, float v01)
    {
        var x0 = TrackX0(px);
        var x1 = TrackX1(px);
        Text($"{label}: {v01 * 100:0}%", px + 14, cy - MenuItemH, 272, 18, 11, ColDim, FontWeight.Normal);
        var track = new RectangleF(x0, cy - 4, x1 - x0, 8);
        _rt.FillRoundedRectangle(new RoundedRectangle(track, 4, 4), Brush(ColSlot));
        var w = (x1 - x0) * Math.Clamp(v01, 0, 1);
        if (w > 1)
            _rt.FillRoundedRectangle(new RoundedRectangle(new RectangleF(x0, cy - 4, w, 8), 4, 4), Brush(ColAccent, 0.9f));
        var kx = x0 + w;
        _rt.FillEllipse(new Ellipse(new Vector2(kx, cy), 11, 11), Brush(0x000000, 0.55f));
        _rt.FillEllipse(new Ellipse(new Vector2(kx, cy), 9, 9), Brush(0xFFFFFF));
    }

    // Context-menu hit-test geometry (shared with the WPF host for click/hover).
    /// <summary>Cap so the menu holds at the panel's normal size when there are many items (e.g. Dev Settings); the rest scroll.</summary>
    private int MenuVisibleCount => Menu == null ? 0 : Math.Min(Menu.Count - MenuScroll, MenuMaxVisible);

    public float MenuHeight => MenuHeadH + (Menu == null ? 0 : Math.Min(Menu.Count, MenuMaxVisible)) * MenuItemH + 8;

    /// <summary>
    /// Hit-test: -2 = close (X), -1 = panel, ≥0 item index, null = outside.
    /// </summary>
    public int? MenuHitTest(float x, float y)
    {
        if (Menu == null)
            return null;
        var px = MenuPos.X;
        var py = MenuPos.Y;
        var h = MenuHeight;
        if (x < px || x > px + MenuW || y < py || y > py + h)
            return null;
        if (x >= px + MenuW - 32 && y <= py + MenuHeadH - 4)
            return -2;
        var off = y - (py + MenuHeadH);
        if (off < 0)
            return -1;
        var vi = (int) (off / MenuItemH);
        var i = MenuScroll + vi;
        return vi >= 0 && vi < MenuVisibleCount && i < Menu.Count ? i : -1;
    }

    private void DrawSurfaceMenu()
    {
        var items = Menu!;
        var px = MenuPos.X;
        var py = MenuPos.Y;
        var h = MenuHeight;
        var panel = new RoundedRectangle(new RectangleF(px, py, MenuW, h), 8, 8);
        _rt.FillRoundedRectangle(panel, Brush(ColBg, 0.96f));
        _rt.DrawRoundedRectangle(panel, Brush(ColAccent, 0.85f), 1.6f);
        Text(MenuTitle.ToUpperInvariant(), px + 12, py + 6, MenuW - 50, 22, 14, ColAccent, FontWeight.Bold);
        var closeR = new RectangleF(px + MenuW - MenuItemH, py + 6, 22, 20);
        _rt.FillRoundedRectangle(new RoundedRectangle(closeR, 3f, 3f), Brush(ColBad, 0.85f));
        Text("X", px + MenuW - MenuItemH, py + 6, 22, 20, 12, 0xFFFFFF, FontWeight.Bold, TextAlignment.Center, false);

        var vis = MenuVisibleCount;
        for (var vi = 0; vi < vis; vi++)
        {
            var i = MenuScroll + vi;
            var it = items[i];
            var rowY = py + MenuHeadH + vi * MenuItemH;
            var actionable = it.Click != null || it.Children != null || it.IsBack;
            if (i == MenuHover && actionable)
                _rt.FillRoundedRectangle(new RoundedRectangle(new RectangleF(px + 4, rowY + 1, MenuW - 8, MenuItemH - 2), 5, 5), Brush(ColAccent, 0.22f));

            var textX = px + 14;
            if (it.Checkable)
            {
                // WPF-style checkbox: visible empty box, green + black ✓ when on.
                var cb = new RoundedRectangle(new RectangleF(px + 12, rowY + 6, 18, 18), 3, 3);
                _rt.FillRoundedRectangle(cb, Brush(it.Checked ? ColGood : ColSlot, 0.95f));
                _rt.DrawRoundedRectangle(cb, Brush(ColLine), 1f);
                if (it.Checked)
                    Text("✓", px + 12, rowY + 6, 18, 18, 12, 0x000000, FontWeight.Bold, TextAlignment.Center, false);
                textX = px + 38;
            }

            var col = actionable ? ColText : ColDim;
            Text(it.Label, textX, rowY + 5, MenuW - (textX - px) - MenuItemH, 20, 12, col, it.IsBack ? FontWeight.Bold : FontWeight.Normal);
            if (it.Children != null)
                Text("›", px + MenuW - 24, rowY + 4, 16, 22, 14, ColDim, FontWeight.Bold);
        }

        if (items.Count > MenuMaxVisible)
            Text($"{MenuScroll + vis}/{items.Count}  (wheel to scroll)", px + 12, py + h - 20, MenuW - 24, 14, 10, ColDim, FontWeight.Normal);
    }

    /// <summary>Rubber-band selection rectangle (design mode, screen px) or null. Drawn as a translucent fill + border.</summary>
    public (float X, float Y, float Width, float Height)? Marquee { get; set; }

    /// <summary>Cursor centre in client px (null = hidden). Outlined + accent ring + white hub so it's visible on any theme.</summary>
    public Vector2? CursorPos { get; set; }

    private void DrawTopBar(TelemetrySnapshot? tel, SessionMeta? meta, bool connected)
    {
        _rt.FillRectangle(new Rect(0, 0, W, 64), Brush(ColPanel));
        _rt.DrawLine(new Vector2(0, 64), new Vector2(W, 64), Brush(ColLine), 1f);

        var track = meta != null
            ? meta.TrackName + (string.IsNullOrEmpty(meta.TrackConfig) ? "" : " — " + meta.TrackConfig)
            : "Waiting for data…";
        Text(track, 18, 0, 700, 64, 22, ColText, FontWeight.SemiBold);
        Text(meta?.SessionType ?? "", 720, 0, 200, 64, 17, ColDim);

        var right = 1584f;
        right = PillRight(right, !connected ? "OFFLINE" : tel?.Demo == true ? "DEMO" : "LIVE",
            !connected ? ColBad : tel?.Demo == true ? ColWarn : ColGood);
        if (tel != null)
        {
            right = PillRight(right - 10, tel.Incidents + "x", ColDim);
            right = PillRight(right - 10, FmtClock(tel.SessionTimeRemain), ColDim);
            var (flagText, flagColor) = CurrentFlag(tel.SessionFlags);
            right = PillRight(right - 10, flagText, flagColor);
        }
    }

    private static (string Text, uint Color) CurrentFlag(int bits)
    {
        foreach (var (bit, t, c) in FlagTable)
            if ((bits & bit) != 0)
                return (t, c);
        return ("NONE", ColDim);
    }

    private float PillRight(float rightX, string text, uint color)
    {
        using var layout = _dwrite.CreateTextLayout(text, Format(15, FontWeight.Bold, TextAlignment.Center), 400, MenuItemH);
        var pw = layout.Metrics.Width + 26;
        var pill = new RoundedRectangle(new RectangleF(rightX - pw, 16, pw, 32), 16, 16);
        _rt.FillRoundedRectangle(pill, Brush(0x0E1319));
        _rt.DrawRoundedRectangle(pill, Brush(color), 2f);
        Text(text, rightX - pw, 16, pw, 32, 15, color, FontWeight.Bold, TextAlignment.Center, false);
        return rightX - pw;
    }

    private void UpdateCarRpm(SessionMeta? meta)
    {
        _rlRedline = meta is { CarRedline: > 1000 } ? (float) meta.CarRedline : 7500f;
        _slFirst = meta is { SlFirstRpm: > 100 } ? (float) meta.SlFirstRpm : _rlRedline * 0.80f;
        _slLast = meta?.SlLastRpm is { } last && last > _slFirst ? (float) meta.SlLastRpm : _rlRedline * 0.97f;
        _slBlink = meta is { SlShiftRpm: > 100 } ? (float) meta.SlShiftRpm : meta is { SlBlinkRpm: > 100 } ? (float) meta.SlBlinkRpm : _rlRedline * 0.96f;
    }

    /// <summary>Shift-indicator fill 0..1: the larger of the RPM-derived coverage and the sim's own lightbar percentage.</summary>
    private float ShiftPct(TelemetrySnapshot? tel)
    {
        if (tel == null)
            return 0f;
        float rpm = Math.Clamp((tel.Rpm - _slFirst) / MathF.Max(1, _slLast - _slFirst), 0, 1);
        float simPct = Math.Clamp(tel.ShiftIndicatorPct, 0, 1);
        return MathF.Max(rpm, simPct);
    }

    /// <summary>Blink state: on once RPM reaches the blink point; when the car flashes its lights, strobed on the
    /// 50ms session-time phase.</summary>
    private bool ShiftBlinkOn(TelemetrySnapshot? tel)
    {
        if (tel == null)
            return false;
        return tel.Rpm >= _curBlink && (!_curRpmFlash || ((int) (tel.SessionTime * 20) & 1) == 0);
    }

    /// <summary>50ms strobe phase from session time (deterministic, no wall clock).</summary>
    private static bool StrobeOn(TelemetrySnapshot? tel) => tel != null && ((int) (tel.SessionTime * 20) & 1) == 0;

    // ---- color helpers ----
    private static uint LerpCol(uint a, uint b, float t)
    {
        uint ch(int s) => (uint) ((float) ((a >> s) & 0xFF) * (1 - t) + (float) ((b >> s) & 0xFF) * t) << s;
        t = Math.Clamp(t, 0, 1);
        return ch(16) | ch(8) | ch(0);
    }

    private static uint GradCol(float t)
    {
        t = Math.Clamp(t, 0, 1);
        var hue = 240f * (1 - t);
        var c = 1f; // S=V=1 HSV → RGB
        var hp = hue / 60f; // 0..4
        var x = c * (1 - Math.Abs(hp % 2 - 1));
        float r, g, b;
        var i = (int) MathF.Floor(hp);
        (r, g, b) = i switch { 0 => (c, x, 0f), 1 => (x, c, 0f), 2 => (0f, c, x), 3 => (0f, x, c), _ => (x, 0f, c) };
        uint to(float f) => (uint) (f * 255) << 0;
        return (to(r) << 16) | (to(g) << 8) | to(b);
    }

    /// <summary>Tracked RPM peak: a new max is stored with the wall-clock time it was reached. Once every
    /// widget that shows it holds it only for a time and that time is up, the peak starts over.</summary>
    private void UpdateRpmPeak(TelemetrySnapshot? tel)
    {
        if (tel == null)
            return;
        bool expired = CurrentLayout.Widgets.Where(w => w.RpmPeak != RpmPeakMode.Off)
            .All(w => w.RpmPeak == RpmPeakMode.Timed && NowSec - _rpmPeakT > Math.Clamp(w.RpmPeakHoldSec, 0.5, 10.0));
        if (tel.Rpm > _rpmPeak || expired)
        {
            _rpmPeak = tel.Rpm; // a new max
            _rpmPeakT = NowSec; // hold it from now (wall time only paces how long a new max is displayed)
        }

        // Existing peak needs no per-frame refresh under a wall hold - it self-expires in PeakRpmFor.
    }

    /// <summary>Clear the tracked RPM peak.</summary>
    public void ResetRpmPeak()
    {
        _rpmPeak = 0f;
        _rpmPeakT = 0;
    }

    /// <summary>The tracked peak to display for a widget's mode/hold/filter, or null when hidden (Off / unreached / held
    /// out / expired).</summary>
    private float? PeakRpmFor(Widget wgt)
    {
        if (wgt.RpmPeak == RpmPeakMode.Off || _rpmPeak <= 1f)
            return null;
        if (wgt.RpmPeak == RpmPeakMode.Timed && NowSec - _rpmPeakT > Math.Clamp(wgt.RpmPeakHoldSec, 0.5, 10.0))
            return null;
        if (wgt.RpmPeakMinPct > 0 && _rpmPeak < _rlRedline * wgt.RpmPeakMinPct / 100.0)
            return null; // real shift RPMs only, not false traction-control peaks
        return _rpmPeak;
    }
}
