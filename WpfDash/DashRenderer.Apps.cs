using System.Collections.Concurrent;
using System.Numerics;
using Vortice.Direct2D1;
using Vortice.DirectWrite;
using Vortice.Mathematics;

namespace WpfDash;

public sealed partial class DashRenderer : IDisposable
{
    private void DrawFloDee(float x, float y, float w, float h, float sx, float sy, float ox, float oy)
    {
        Panel(x, y, w, h, "FloDee");

        var state = FloDeeLink.State;
        bool running = state.StartsWith("running");
        bool ready = state.Contains("ready");

        // status line: always visible so the user knows what's going on
        Text(state, x + 14, y + 28, w - 28, 16, 11,
            ready ? ColGood : running ? ColWarn : ColDim, FontWeight.SemiBold);

        // start / stop button - the most prominent thing in the panel
        float bx = x + 14, by = y + 48, bw = w - 28, bh = MenuHeadH;
        FillRounded(bx, by, bw, bh, 6, running ? ColSlot : 0xC792EAu, running ? 1f : 0.85f);
        Text(running ? "◉  Open / Close FloDee" : "◉  Start FloDee",
            bx, by + 8, bw, bh - 8, 14, running ? 0xC792EAu : 0x0B0E13u, FontWeight.Bold, TextAlignment.Center);
        _fdZones.Add((ox + bx * sx, oy + by * sy, bw * sx, bh * sy, "VizFloDee"));

        // then the rest of the actions as a second row of buttons; truncated by height.
        var actions = FloDeeLink.Actions.Where(a => a.Id != "VizFloDee").ToList();
        if (actions.Count == 0) return;

        int cols = w >= 420 ? 3 : 2;
        float gap = 6;
        float actionW = (w - 28 - gap * (cols - 1)) / cols;
        float actionH = 26;
        float yy = by + bh + 8;
        int availableRows = Math.Max(0, (int)((y + h - 8 - yy + gap) / (actionH + gap)));
        int show = Math.Min(actions.Count, availableRows * cols);
        for (int i = 0; i < show; i++)
        {
            var a = actions[i];
            float bxx = x + 14 + (i % cols) * (actionW + gap), byy = yy + (i / cols) * (actionH + gap);
            FillRounded(bxx, byy, actionW, actionH, 5, ColSlot, ready ? 1f : 0.45f);
            Text(a.Name, bxx + 6, byy + 6, actionW - 12, actionH - 8, 11, ready ? ColText : ColDim, FontWeight.SemiBold);
            _fdZones.Add((ox + bxx * sx, oy + byy * sy, actionW * sx, actionH * sy, a.Id));
        }
        if (!ready && actions.Count > 0)
        {
            float hy = yy + (Math.Min(availableRows, (show + cols - 1) / cols)) * (actionH + gap);
            if (hy + 14 < y + h)
                Text(running ? "actions need FloDee's remote control (1.0.510+)" : "actions need FloDee running",
                    x + 14, hy, w - 28, 14, 10, ColDim);
        }
    }

    public int HitTestNowPlaying(float sx, float sy)
    {
        foreach (var (zx, zy, zw, zh, act) in _npZones)
            if (sx >= zx && sx < zx + zw && sy >= zy && sy < zy + zh) return act;
        return -1;
    }

    public static string NowPlayingClick(int act)
    {
        switch (act)
        {
            case 0: MediaKeys.Previous(); return "⏮ previous";
            case 1: MediaKeys.PlayPause(); return "⏯ play / pause";
            case 2: MediaKeys.Next(); return "⏭ next";
            case 3: MediaKeys.Stop(); return "⏹ stop";
            default: return "";
        }
    }

    private void DrawNowPlaying(float x, float y, float w, float h, float sx, float sy, float ox, float oy)
    {
        Panel(x, y, w, h, "Now playing");

        string track = MediaKeys.NowPlaying();
        float bh = Math.Clamp(h * 0.34f, 26, 46);     // button row height
        float by = y + h - bh - 10;                    // buttons pinned to the bottom
        float textBottom = by - (y + MenuItemH) - 6;   // everything above them

        if (track.Length == 0)
        {
            Text(textBottom > MenuHeadH
                    ? "nothing playing (Spotify, a browser tab, VLC…)" + Environment.NewLine
                    + "The buttons send the system media keys, so they drive whichever player has the music."
                    : "nothing playing - buttons send the system media keys",
                x + 14, y + MenuItemH, w - 28, textBottom, 11, ColDim);
        }
        else
        {
            // past ~40 px of room the title gets the larger size
            Text(track, x + 14, y + 32, w - 28, textBottom,
                textBottom > 40 ? 15 : 13, ColText, FontWeight.SemiBold);
        }

        (string Label, int Act, uint Colour)[] buttons =
        {
            ("⏮", 0, ColText), ("⏯", 1, ColGood), ("⏭", 2, ColText), ("⏹", 3, ColDim),
        };
        const float gap = 8f;
        float bw = (w - 28 - gap * (buttons.Length - 1)) / buttons.Length;
        float xb = x + 14;
        foreach (var (label, act, col) in buttons)
        {
            FillRounded(xb, by, bw, bh, 6, ColSlot);
            Text(label, xb, by + bh * 0.12f, bw, bh * 0.8f, bh * 0.5f, col, FontWeight.Bold, TextAlignment.Center, true);
            _npZones.Add((ox + xb * sx, oy + by * sy, bw * sx, bh * sy, act));
            xb += bw + gap;
        }
    }

    // ---------------- notes ----------------

    /// Which notebook key is open for editing (null = not editing).
    public string? NotesEditKey { get; private set; }

    public string? HitTestNotes(float sx, float sy)
    {
        foreach (var (zx, zy, zw, zh, act) in _notesZones)
            if (sx >= zx && sx < zx + zw && sy >= zy && sy < zy + zh) return act;
        return null;
    }

    public bool NotesEditing => NotesEditKey != null;

    /// Runs a notes button/key (called on the UI thread, from HitTest).
    /// Returns a short status line for the top bar.
    public string NotesAction(string act)
    {
        switch (act)
        {
            case "edit":
                if (NotesEditKey == null)
                {
                    NotesEditKey = CurrentNotesKey;
                    _notesBuffer = Notes.Get(NotesEditKey);
                    return "editing notes for " + NotesEditKey + " - Done or Esc when finished";
                }
                return "";
            case "done":
                if (NotesEditKey != null) { Notes.Set(NotesEditKey, _notesBuffer); NotesEditKey = null; return "notes saved"; }
                return "";
            case "toggle":
                if (NotesEditKey != null) Notes.Set(NotesEditKey, _notesBuffer);
                NotesEditKey = null;
                _notesGeneral = !_notesGeneral;
                return _notesGeneral ? "notes: General" : "notes: " + _notesTrackKey;
            case "bksp":
                if (NotesEditKey != null && _notesBuffer.Length > 0)
                { _notesBuffer = _notesBuffer[..^1]; Notes.Set(NotesEditKey, _notesBuffer); }
                return "";
            case "enter": return NotesType("\n");
            case "space": return NotesType(" ");
            case "shift": _notesShift = !_notesShift; return "";
            default:
                if (act.Length == 1) return NotesType(_notesShift ? act.ToUpperInvariant() : act);
                return "";
        }
    }

    public string NotesType(string s)
    {
        if (NotesEditKey == null) return "";
        _notesBuffer += s;
        if (_notesShift && s.Length == 1 && char.IsLetter(s[0])) _notesShift = false;
        Notes.Set(NotesEditKey, _notesBuffer);
        return "";   // no status spam
    }

    private string CurrentNotesKey => _notesGeneral ? "General" : _notesTrackKey!;

    private void DrawNotes(float x, float y, float w, float h, float sx, float sy, float ox, float oy, IrSdk.SessionMeta meta)
    {
        void Key(float bx, float by, float bw, float bh, string label, string act, uint bg)
        {
            FillRounded(bx, by, bw, bh, 4, bg, bg == ColSlot ? 1f : 0.85f);
            Text(label, bx, by + bh * 0.18f, bw, bh * 0.7f, Math.Clamp(bh * 0.5f, 9, 16),
                bg == ColSlot ? ColText : 0x0B0E13u, FontWeight.SemiBold, TextAlignment.Center);
            _notesZones.Add((ox + bx * sx, oy + by * sy, bw * sx, bh * sy, act));
        }

        // the track this notebook belongs to, captured while editing shows it
        _notesTrackKey = NotesStore.KeyFor(meta);
        string key = CurrentNotesKey;

        // if the track changed while editing, save the old buffer under its key
        bool editing = NotesEditKey != null;
        if (editing && NotesEditKey != key)
        {
            Notes.Set(NotesEditKey!, _notesBuffer);
            NotesEditKey = null; editing = false;
        }

        Panel(x, y, w, h, null);

        // header: track/general name + the toggle button
        string label = key.Length > 34 ? key[..34] + "…" : key;
        Text("NOTES · " + label.ToUpperInvariant(), x + 14, y + 6, w - 120, 20, 12, ColDim, FontWeight.SemiBold);
        float tw = 90, th = 18, tx = x + w - 104, ty = y + 5;
        FillRounded(tx, ty, tw, th, 4, ColSlot);
        Text(_notesGeneral ? "▸ this track" : "▸ General", tx, ty + 1, tw, 16, 10, ColAccent, FontWeight.SemiBold, TextAlignment.Center);
        _notesZones.Add((ox + tx * sx, oy + ty * sy, tw * sx, th * sy, "toggle"));

        // the text area opens up to make room for the keyboard while editing
        float kbH = editing ? MathF.Min(h * 0.55f, 150) : 0;
        float sx0 = x + 10, sy0 = y + 28, sw = w - 20, sh = h - 28 - 8 - kbH;
        FillRounded(sx0, sy0, sw, sh, 4, ColSlot, editing ? 0.9f : 0.5f);
        string shown = editing ? _notesBuffer : Notes.Get(key);
        if (shown.Length == 0 && !editing)
            Text(InteractiveMode ? "click here to write notes for this track" : "no notes yet - unlock (F12) and click to write", sx0 + 8, sy0 + 6, sw - 16, sh - 12, 12, ColDim);
        else
            Text(shown + (editing && DateTime.UtcNow.Millisecond < 500 ? "▏" : ""), sx0 + 8, sy0 + 6, sw - 16, sh - 12, 13, ColText);
        _notesZones.Add((ox + sx0 * sx, oy + sy0 * sy, sw * sx, sh * sy, editing ? "" : "edit"));   // tap → edit (no-op while editing)

        if (!editing) return;

        // ---------------- keyboard ----------------
        float ky0 = sy0 + sh + 6;
        var rows = KeyRows.Length + 1;   // + the bottom action row
        float kh = (kbH - 4) / rows - 3;
        float kw = (sw - 4) / 11.5f;
        for (int r = 0; r < KeyRows.Length; r++)
        {
            var row = KeyRows[r];
            float total = row.Length * (kw + 3) - 3;
            float x0 = sx0 + (sw - total) / 2, y0 = ky0 + r * (kh + 3);
            foreach (var ch in row)
            {
                Key(x0, y0, kw, kh, _notesShift ? char.ToUpperInvariant(ch).ToString() : ch.ToString(), ch.ToString(), ColSlot);
                x0 += kw + 3;
            }
        }
        float ay = ky0 + KeyRows.Length * (kh + 3);
        float ax = sx0;
        Key(ax, ay, kw * 1.6f, kh, "⇧", "shift", _notesShift ? ColAccent : ColSlot); ax += kw * 1.6f + 3;
        Key(ax, ay, kw * 4.6f, kh, "space", "space", ColSlot); ax += kw * 4.6f + 3;
        Key(ax, ay, kw * 1.6f, kh, "⌫", "bksp", ColSlot); ax += kw * 1.6f + 3;
        Key(ax, ay, kw * 1.4f, kh, "↵", "enter", ColSlot); ax += kw * 1.4f + 3;
        Key(ax, ay, sx0 + sw - ax, kh, "Done", "done", ColGood);
    }

    private void DrawPassthrough(float x, float y, float w, float h, Widget wgt, float scX, float scY, float ox, float oy)
    {
        bool showChrome = InteractiveMode || MaskDrawFor == wgt;
        Panel(x, y, w, h, showChrome ? "Passthrough portal" : null);

        // the area INSIDE the frame is the window into the headset camera - leave
        // it clean so the live image isn't covered by our own chrome
        float topPad = showChrome ? MenuHeadH - 4 : 6;
        float ix = x + 6, iy = y + topPad, iw = w - 12, ih = h - topPad - 6;
        if (iw < 8 || ih < 8) return;

        Vector2 Px((float X, float Y) p) => new Vector2(ix + p.X * iw, iy + p.Y * ih);

        // record where the cameras would be drawn so a right-click can map a
        // point back to a place on the passthrough surface
        PortalImageRects[wgt] = (ox + ix * scX, oy + iy * scY, iw * scX, ih * scY, 0, 0, 1, 1);

        var mask = wgt.PortalMaskPoints();
        if (mask.Count >= 3)
        {
            // an irregular region → fill it as a polygon so the see-through hole
            // isn't the whole bounding box
            using var geo = _factory.CreatePathGeometry();
            using (var sink = geo.Open())
            {
                sink.BeginFigure(Px(mask[0]), FigureBegin.Filled);
                for (int i = 1; i < mask.Count; i++) sink.AddLine(Px(mask[i]));
                sink.EndFigure(FigureEnd.Closed);
                sink.Close();
            }
            _rt.FillGeometry(geo, Brush(ColAccent, showChrome ? 0.12f : 0.04f));
            if (showChrome)
            {
                _rt.DrawGeometry(geo, Brush(ColAccent, 0.8f), 1.5f);
                if (InteractiveMode) DrawMaskNodes(mask, Px);
            }
        }
        else if (MaskDrawFor != wgt)
        {
            _rt.FillRectangle(new Rect(ix, iy, iw, ih), Brush(ColAccent, showChrome ? 0.10f : 0.03f));
            if (showChrome) _rt.DrawRectangle(new Rect(ix, iy, iw, ih), Brush(ColAccent, 0.7f), 1.5f);
        }

        if (MaskDrawFor == wgt)
        {
            // point-by-point authoring: frame, numbered corners, rubber band
            _rt.DrawRectangle(new Rect(ix, iy, iw, ih), Brush(ColAccent, 0.5f), 1f);
            for (int i = 0; i < MaskDrawPts.Count; i++)
            {
                var a = Px(MaskDrawPts[i]);
                if (i > 0) _rt.DrawLine(Px(MaskDrawPts[i - 1]), a, Brush(ColGood), 2);
                _rt.FillEllipse(new Ellipse(a, 4, 4), Brush(i == 0 ? ColWarn : ColGood));
            }
            if (MaskDrawPts.Count >= 3) _rt.DrawLine(Px(MaskDrawPts[^1]), Px(MaskDrawPts[0]), Brush(ColGood, 0.4f), 1);
            FillRounded(ix + 4, iy + 4, MathF.Min(iw - 8, 520), 20, 4, 0x101820, 0.8f);
            Text($"MASK: click the corners ({MaskDrawPts.Count} so far) - right-click or Enter to finish, Esc to cancel",
                ix + 10, iy + 6, MathF.Min(iw - 20, 508), 16, 11, ColGood);
            return;
        }

        if (!showChrome) return;

        string warn = PassthroughConfig.Installed
            ? "layer installed · needs Meta Quest Link as the OpenXR runtime"
            : "layer NOT installed - Find box → \"passthrough\" → Install";
        Text(mask.Count >= 3
                ? $"{mask.Count}-corner hole - the headset cameras show through it"
                : "whole box - right-click → Draw mask for any shape",
            ix + 8, iy + ih - 34, iw - 16, 16, 10, ColText);
        Text(warn, ix + 8, iy + ih - 18, iw - 16, 16, 10, PassthroughConfig.Installed ? ColDim : ColWarn);
    }

    /// A passthrough widget being drawn point-by-point (click = add corner,
    /// right-click = finish, Esc = cancel). Null when not in draw mode.
    public Widget? MaskDrawFor { get; set; }

    /// Map a point ON a passthrough widget back to a PUBLIC-domain point (0..1 over
    /// the whole camera image), or null if (sx,sy) isn't on the camera area we last
    /// drew for it.
    public (float X, float Y)? PortalPointFromSurface(Widget wgt, float sx, float sy)
    {
        if (!PortalImageRects.TryGetValue(wgt, out var r) || r.W <= 0 || r.H <= 0) return null;
        float u = (sx - r.X) / r.W, v = (sy - r.Y) / r.H;
        if (u < -0.02f || u > 1.02f || v < -0.02f || v > 1.02f) return null;
        return (r.U0 + Math.Clamp(u, 0, 1) * (r.U1 - r.U0),
                r.V0 + Math.Clamp(v, 0, 1) * (r.V1 - r.V0));
    }

    // ---------------- point editing on a passthrough mask ----------------

    Vector2 MaskNodeSurface(Widget w, (float X, float Y) p)
    {
        var r = PortalImageRects[w];
        return new Vector2(
            r.X + (p.X - r.U0) / (r.U1 - r.U0) * r.W,
            r.Y + (p.Y - r.V0) / (r.V1 - r.V0) * r.H);
    }

    /// The mask node under (sx,sy) on any visible passthrough widget, or null.
    /// Checked before the whole-widget hit test so grabbing a corner is always
    /// possible even over the camera image.
    public (Widget W, int Idx)? MaskNodeHit(float sx, float sy)
    {
        if (!InteractiveMode) return null;
        foreach (var w in CurrentLayout.Widgets.AsEnumerable().Reverse())
        {
            if ((w.Type != WidgetType.WindowPortal && w.Type != WidgetType.Passthrough
                 && w.Type != WidgetType.Webcam) || !PortalImageRects.ContainsKey(w)) continue;
            var pts = w.PortalMaskPoints();
            for (int i = 0; i < pts.Count; i++)
                if (Vector2.Distance(MaskNodeSurface(w, pts[i]), new Vector2(sx, sy)) <= MaskNodeHitPx)
                    return (w, i);
        }
        return null;
    }

    /// The mask EDGE (segment between corner i-1 and corner i, as a corner index i)
    /// nearest to (sx,sy) within a few pixels, or null. Checked AFTER MaskNodeHit, so an
    /// existing corner always wins over its own edges.
    public (Widget W, int Idx)? MaskEdgeHit(float sx, float sy)
    {
        if (!InteractiveMode) return null;
        var p = new Vector2(sx, sy);
        foreach (var w in CurrentLayout.Widgets.AsEnumerable().Reverse())
        {
            if ((w.Type != WidgetType.WindowPortal && w.Type != WidgetType.Passthrough
                 && w.Type != WidgetType.Webcam) || !PortalImageRects.ContainsKey(w)) continue;
            var pts = w.PortalMaskPoints();
            for (int i = 0; i < pts.Count; i++)
            {
                var a = MaskNodeSurface(w, pts[i]);
                var b = MaskNodeSurface(w, pts[(i + 1) % pts.Count]);
                var ba = b - a;
                float len2 = ba.LengthSquared();
                if (len2 < 1) continue;
                float t = Math.Clamp(Vector2.Dot(p - a, ba) / len2, 0, 1);
                if (Vector2.Distance(a + ba * t, p) <= 9f) return (w, i + 1);   // inserting INTO corner i+1
            }
        }
        return null;
    }

    /// Surface pixel → a public-domain point using this widget's last camera rect.
    public (float U, float V) MaskFractionAt(Widget w, float sx, float sy)
    {
        var r = PortalImageRects[w];
        float u = Math.Clamp((sx - r.X) / r.W, 0, 1), v = Math.Clamp((sy - r.Y) / r.H, 0, 1);
        return (r.U0 + u * (r.U1 - r.U0), r.V0 + v * (r.V1 - r.V0));
    }

    private void DrawMaskNodes(List<(float X, float Y)> mask, Func<(float, float), Vector2> toLocal)
    {
        foreach (var m in mask)
        {
            var p = toLocal(m);
            _rt.FillEllipse(new Ellipse(p, 4.5f, 4.5f), Brush(ColAccent));
            _rt.DrawEllipse(new Ellipse(p, 4.5f, 4.5f), Brush(0, 0.6f), 1);
        }
    }
}
