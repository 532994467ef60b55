/*
 * Turns left presses and mouse moves over the overlay into layout edits on a fixed 1600x900 design
 * surface. ToSurface scales window points onto that surface, and GrabTarget picks the topmost
 * unlocked widget and the edge, if any, under the pointer. A press chooses the operation and
 * records it in shared fields (_windowEdge, _maskDrag, _propsDrag, _marqueeStart, _activeWidget
 * with _activeEdge, the _grab* snapshot, _pressSurfacePos), mostly capturing the mouse.
 * OnMouseMove then applies that operation on each move. Single-widget edits are recomputed from
 * the snapshot, then snapped and clamped, while group edits skip snapping.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Windows;
using System.Windows.Input;

namespace WpfDash;

public partial class MainWindow : Window
{
    /// <summary>
    /// The checks run in a fixed priority and the first match consumes the click: window border,
    /// mask drawing, mask corner editing, open menu, properties panel, sticky drop, then a widget
    /// grab, a marquee or dragging the whole window.
    /// </summary>
    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        HoverTip.Visibility = Visibility.Collapsed;
        // In click-through mode the click goes straight to the base handler unless _mediaHot is
        // set, so no editing happens.
        if (_clickthrough && !_mediaHot) { base.OnMouseLeftButtonDown(e); return; }
        if (_renderer is not null && e.LeftButton == MouseButtonState.Pressed)
        {
            Point wp = e.GetPosition(this);
            // Window edge resize only while edit mode is on.
            if (!_clickthrough)
            {
                // The mouse is captured so that moves keep arriving while the pointer is outside
                // the window during a border drag.
                if (WindowEdgeAt(wp) is { } wedge)
                {
                    _windowEdge = wedge;
                    CaptureMouse();
                    e.Handled = true;
                    return;
                }
            }
            Point p = ToSurface(wp);
            // This press point is the origin for the totalDx/totalDy values that OnMouseMove uses
            // for single-widget moves and all resizes.
            _pressSurfacePos = p;
            var widgets = _renderer.CurrentLayout.Widgets;

            // While a mask is being drawn, every click is used for it: a click on the portal
            // picture appends a corner in picture fractions, and a click elsewhere only shows the
            // hint.
            if (_renderer.MaskDrawFor is not null)
            {
                var fr = _renderer.PortalPointFromSurface(_renderer.MaskDrawFor, (float)p.X, (float)p.Y);
                if (fr is not null) _renderer.MaskDrawPts.Add(fr.Value);
                else Flash("click inside the portal's picture to add a corner (Esc cancels)");
                e.Handled = true;
                return;
            }

            if (_renderer.Menu is null && !_clickthrough)
            {
                // Ctrl removes a corner and Shift adds one; both apply only in edit mode with no
                // menu open.
                bool cornerRemove = Keyboard.Modifiers.HasFlag(ModifierKeys.Control);
                var cornerAdd = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift);
                var nodeHit = _renderer.MaskNodeHit((float)p.X, (float)p.Y);
                if (nodeHit is not null)
                {
                    var (mw, ni) = nodeHit.Value;
                    var pts = mw.PortalMaskPoints();
                    if (cornerRemove)
                    {
                        // A mask polygon keeps at least 3 corners: with 4 corners one can be
                        // removed, leaving 3, and the next removal is refused.
                        if (pts.Count <= 3) Flash("a mask needs at least 3 corners - Clear mask to remove it");
                        else
                        {
                            // PushUndo runs before each mutation so that undo returns to the mask
                            // as it was before the click.
                            PushUndo();
                            pts.RemoveAt(ni);
                            // The edited point list is written back through Widget.MaskString into
                            // PortalMask.
                            mw.PortalMask = Widget.MaskString(pts);
                            Flash($"corner removed ({pts.Count} left)");
                        }
                    }
                    else
                    {
                        PushUndo();
                        // A plain click on a corner starts dragging it; OnMouseMove moves the
                        // point at index ni.
                        _maskDrag = (mw, ni);
                        CaptureMouse();
                    }
                    e.Handled = true;
                    return;
                }
                if (cornerAdd)
                {
                    var edgeHit = _renderer.MaskEdgeHit((float)p.X, (float)p.Y);
                    if (edgeHit is not null)
                    {
                        var (mw, ei) = edgeHit.Value;
                        PushUndo();
                        var pts = mw.PortalMaskPoints();
                        // The new corner goes in at the index MaskEdgeHit returned, at the click's
                        // picture fraction, and is dragged right away, so a single Shift press
                        // both adds and places it.
                        pts.Insert(ei, _renderer.MaskFractionAt(mw, (float)p.X, (float)p.Y));
                        mw.PortalMask = Widget.MaskString(pts);
                        _maskDrag = (mw, ei);
                        CaptureMouse();
                        Flash($"corner added ({pts.Count}) - drag it into place");
                        e.Handled = true;
                        return;
                    }
                }
            }

            // While the menu is open it takes every click: a valid index activates that item, null
            // (outside the menu) or -2 (the close X) closes it, and any other value such as -1
            // does nothing.
            if (_renderer.Menu is not null)
            {
                var hit = _renderer.MenuHitTest((float)p.X, (float)p.Y);
                if (hit is { } mi && mi >= 0 && mi < _renderer.Menu.Count)
                    ActivateMenuItem(_renderer.Menu[mi]);
                else if (hit is null || hit == -2) CloseSurfaceMenu();   // panel's close X
                e.Handled = true;
                return;
            }

            var ph = _renderer.PropsHitTest((float)p.X, (float)p.Y);
            if (ph is not null)
            {
                var pw = _renderer.PropsFor!;
                switch (ph)
                {
                    case "close":
                        _renderer.PropsFor = null;
                        break;
                    case "header":
                        _propsDrag = "header";
                        // The grab offset from the panel's top-left corner keeps the panel from
                        // jumping under the pointer while its header is dragged.
                        _propsGrab = new Vector2((float)p.X - _renderer.PropsPos.X,
                            (float)p.Y - _renderer.PropsPos.Y);
                        break;
                    case "op":
                    case "bg":
                    case "font":
                        PushUndo();
                        _propsDrag = ph;
                        // A slider applies its value at the press and keeps updating on later
                        // moves through _propsDrag.
                        ApplyPropsSlider(ph, (float)p.X);
                        break;
                    case "borderless":
                        PushUndo();
                        pw.Borderless = !pw.Borderless;
                        // Turning the border back on with a background opacity of 0.005 or less
                        // resets the opacity to 1.0.
                        if (!pw.Borderless && pw.BackgroundOpacity <= 0.005) pw.BackgroundOpacity = 1.0;
                        break;
                    default:
                        if (ph.StartsWith("sw"))
                        {
                            PushUndo();
                            int idx = int.Parse(ph[2..]);
                            // The part id "sw<n>" gives swatch index n: index 0 clears the accent
                            // to an empty string, and any other index is written as '#' followed
                            // by six uppercase hex digits of PropsSwatches[n].
                            pw.AccentColor = idx == 0 ? "" : $"#{DashRenderer.PropsSwatches[idx]:X6}";
                        }
                        break;
                }
                // The mouse is captured for every panel part, including close; the header and
                // slider drags need it to keep receiving moves.
                CaptureMouse();
                e.Handled = true;
                return;
            }

            if (_stickyHeld)
            {
                // Second left-click drops the widget where it is - never from the same frame as
                // the grab, so a casual click can't accidentally carry-and-drop.
                _stickyHeld = false;
                // Clearing every move and resize flag stops OnMouseMove's widget branch, which
                // would otherwise keep following the pointer with no button held.
                _activeWidget = null;
                _activeEdge = null;
                _movingWidget = false;
                _movingGroup = false;
                _resizingGroup = false;
                _grabRects.Clear();
                _renderer.SnapGuides.Clear();
                ReleaseMouseCapture();
                Flash("dropped");
                e.Handled = true;
                return;
            }

            // The topmost widget under the click (Alt picks the one underneath).
            var (w, tedge) = GrabTarget(widgets, p, (Keyboard.Modifiers & ModifierKeys.Alt) != 0);
            if (w is not null)
            {
                // An edge grab starts a resize. The widget's rectangle at the press is snapshotted
                // because resizes are recomputed from it on each move, not built up from small
                // steps.
                if (tedge is not null)
                {
                    PushUndo();
                    _activeWidget = w;
                    _activeEdge = tedge;
                    _movingWidget = false;
                    _lastSurfacePos = p;
                    _grabX = w.X;
                    _grabY = w.Y;
                    _grabW = w.Width;
                    _grabH = w.Height;
                    // A group resize happens only when the grabbed widget belongs to a selection
                    // of two or more. Each member's rectangle and the group's bounding box are
                    // snapshotted; members at (100,100,200,50) and (400,300,100,100) give
                    // _grabGx=100, _grabGy=100, _grabGw=400, _grabGh=300.
                    _resizingGroup = _renderer.GroupSelection.Count > 1 && _renderer.GroupSelection.Contains(w);
                    _grabRects.Clear();
                    if (_resizingGroup)
                    {
                        foreach (var g in _renderer.GroupSelection)
                            _grabRects[g] = (g.X, g.Y, g.Width, g.Height);
                        _grabGx = _renderer.GroupSelection.Min(g => g.X);
                        _grabGy = _renderer.GroupSelection.Min(g => g.Y);
                        _grabGw = _renderer.GroupSelection.Max(g => g.X + g.Width) - _grabGx;
                        _grabGh = _renderer.GroupSelection.Max(g => g.Y + g.Height) - _grabGy;
                        Flash($"resizing {_renderer.GroupSelection.Count} widgets together — " +
                              "hold Ctrl for same-amount instead of proportional");
                    }
                    // With StickyDrag on, the resize keeps following the pointer after the button
                    // is released, until the next click drops it.
                    _stickyHeld = _videoRecorder.Settings.StickyDrag;
                    if (_stickyHeld && !_resizingGroup)
                        Flash($"resizing {w.Label ?? w.Type.ToString()} — click again to drop");
                    CaptureMouse();
                    e.Handled = true;
                }
                else if ((Keyboard.Modifiers & ModifierKeys.Control) != 0)
                {
                    // Ctrl-click toggles membership: Remove returns false when the widget was not
                    // selected, and the widget is then added instead.
                    if (!_renderer.GroupSelection.Remove(w)) _renderer.GroupSelection.Add(w);
                    Flash($"group: {_renderer.GroupSelection.Count} widget(s) — drag any member to move together");
                    e.Handled = true;
                }
                else
                {
                    PushUndo();
                    _activeWidget = w;
                    SetSelectedWidget(w);
                    _activeEdge = null;
                    _movingWidget = true;
                    _grabX = w.X;
                    _grabY = w.Y;
                    _grabW = w.Width;
                    _grabH = w.Height;
                    // The whole group moves only when the grabbed widget belongs to a selection of
                    // two or more; otherwise only this widget moves.
                    _movingGroup = _renderer.GroupSelection.Count > 1 && _renderer.GroupSelection.Contains(w);
                    _lastSurfacePos = p;
                    _stickyHeld = _videoRecorder.Settings.StickyDrag;
                    if (_stickyHeld)
                        Flash($"carrying {w.Label ?? w.Type.ToString()} — click again to drop");
                    CaptureMouse();
                    e.Handled = true;
                }
            }
            else if (_selectMode || (Keyboard.Modifiers & ModifierKeys.Control) != 0)
            {
                _marqueeStart = p;           // group-select: ctrl+drag on empty canvas / Select mode
                CaptureMouse();
                e.Handled = true;
            }
            else
            {
                // A plain click on empty canvas clears the group selection and then drags the
                // whole overlay window.
                if (_renderer.GroupSelection.Count > 0) { _renderer.GroupSelection.Clear(); Flash("group selection cleared"); }
                try { DragMove(); } catch { /* ignore missing primary button */ }
            }
        }
        base.OnMouseLeftButtonDown(e);
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        // The mask corner drag is checked before the click-through test. Releasing the button ends
        // the drag and lets the move fall through to the normal handling.
        if (_maskDrag is { } md)
        {
            if (_renderer is not null)
            {
                if (e.LeftButton != MouseButtonState.Pressed) { _maskDrag = null; ReleaseMouseCapture(); }
                else
                {
                    var pt = ToSurface(e.GetPosition(this));
                    var pts = md.Widget.PortalMaskPoints();
                    // The index check skips the update if the mask now has fewer points than the
                    // dragged index.
                    if (md.Index < pts.Count)
                    {
                        pts[md.Index] = _renderer.MaskFractionAt(md.Widget, (float)pt.X, (float)pt.Y);
                        md.Widget.PortalMask = Widget.MaskString(pts);
                    }
                    e.Handled = true;
                    return;
                }
            }
        }
        if (_clickthrough && !_mediaHot) { base.OnMouseMove(e); return; }
        if (_renderer is not null)
        {
            var wp = e.GetPosition(this);
            var sp0 = ToSurface(wp);
            if (_renderer.Menu is not null)
                _renderer.MenuHover = _renderer.MenuHitTest((float)sp0.X, (float)sp0.Y) is { } mh && mh >= 0 ? mh : -1;
            var hoverBefore = _hoverWidget;
            _hoverWidget = GrabTarget(_renderer.CurrentLayout.Widgets, sp0, (Keyboard.Modifiers & ModifierKeys.Alt) != 0).Widget;
            // The Alt hint appears only when the hover target changes, not on every move.
            if (!ReferenceEquals(_hoverWidget, hoverBefore) && _hoverWidget != null && (Keyboard.Modifiers & ModifierKeys.Alt) != 0)
                Flash($"Alt: {_hoverWidget.Label ?? _hoverWidget.Type.ToString()} (underneath) - click to grab it");

            if (_windowEdge is not null && e.LeftButton == MouseButtonState.Pressed)
            {
                // grow the overlay window by dragging a border; the left/top edges anchor the far side.
                if (_windowEdge.Contains('R')) Width = Math.Max(300, wp.X);
                if (_windowEdge.Contains('B')) Height = Math.Max(170, wp.Y);
                // The left and top borders report negative window points when dragged outward:
                // with Left 500 and Width 800, wp.X = -50 gives Left 450 and Width 850. The move
                // is refused when the width would drop below 300.
                if (_windowEdge.Contains('L') && Width - wp.X >= 300) { Left += wp.X; Width -= wp.X; }
                if (_windowEdge.Contains('T') && Height - wp.Y >= 170) { Top += wp.Y; Height -= wp.Y; }
                Flash($"overlay: {Width:0}×{Height:0}");
                e.Handled = true;
                base.OnMouseMove(e);
                return;
            }

            if (_marqueeStart is { } ms)
            {
                if (e.LeftButton == MouseButtonState.Pressed)
                {
                    // The rectangle is normalised so that dragging in any direction works: a start
                    // of (500,400) and a current point of (300,450) give (300,400,200,50). With
                    // the button up, the move falls through.
                    _renderer.Marquee = ((float)Math.Min(ms.X, sp0.X), (float)Math.Min(ms.Y, sp0.Y),
                                         (float)Math.Abs(sp0.X - ms.X), (float)Math.Abs(sp0.Y - ms.Y));
                    e.Handled = true;
                    base.OnMouseMove(e);
                    return;
                }
            }
            if (_propsDrag is not null && e.LeftButton == MouseButtonState.Pressed)
            {
                if (_propsDrag == "header")
                {
                    // Clamp to the surface so the panel can't be dragged off-screen.
                    float nx = Math.Clamp((float)sp0.X - _propsGrab.X, 0f, 1300f);
                    float ny = Math.Clamp((float)sp0.Y - _propsGrab.Y, 0f, 686f);
                    _renderer.PropsPos = new Vector2(nx, ny);
                }
                else ApplyPropsSlider(_propsDrag, (float)sp0.X);
                e.Handled = true;
                base.OnMouseMove(e);
                return;
            }
            // StickyDrag lets the grab keep following the pointer even with the button up.
            if (_activeWidget is not null && (_stickyHeld || e.LeftButton == MouseButtonState.Pressed))
            {
                var w = _activeWidget;
                var sp = sp0;
                // dx/dy are per-move steps used only for group moves. Single moves and resizes use
                // the totals from the press and the snapshot, so a snap applied on one move does
                // not carry into the next.
                double dx = sp.X - _lastSurfacePos.X;
                double dy = sp.Y - _lastSurfacePos.Y;
                double totalDx = sp.X - _pressSurfacePos.X;
                double totalDy = sp.Y - _pressSurfacePos.Y;
                if (_activeEdge is not null)
                {
                    if (_resizingGroup)
                    {
                        if ((Keyboard.Modifiers & ModifierKeys.Control) != 0)
                        {
                            // "same amount on each" - every selected widget's own edges move by the
                            // same delta, so nothing shrinks/grows by ratio.
                            double dw = _activeEdge.Contains('R') ? totalDx : _activeEdge.Contains('L') ? -totalDx : 0;
                            double dh = _activeEdge.Contains('B') ? totalDy : _activeEdge.Contains('T') ? -totalDy : 0;
                            // Don't let the shared drag delta shrink the group below its own
                            // smallest member's floor, so the members shrink smoothly together
                            // instead of each snapping to its floor on its own.
                            if (dw < 0) dw = Math.Max(dw, 2.5 - _grabRects.Values.Min(r => r.W));
                            if (dh < 0) dh = Math.Max(dh, 2.5 - _grabRects.Values.Min(r => r.H));
                            foreach (var (g, gr) in _grabRects)
                            {
                                g.Width = Math.Max(2.5, gr.W + dw);
                                g.Height = Math.Max(2.5, gr.H + dh);
                                // When a left or top edge is dragged, the far side stays fixed, so
                                // X moves by the change in width.
                                g.X = _activeEdge.Contains('L') ? gr.X + (gr.W - g.Width) : gr.X;
                                g.Y = _activeEdge.Contains('T') ? gr.Y + (gr.H - g.Height) : gr.Y;
                            }
                        }
                        else
                        {
                            // proportional - the whole group's own bounding box scales as one
                            // rectangle, so every member keeps its position relative to the group
                            // and relative to the other members
                            double nw = _grabGw + (_activeEdge.Contains('R') ? totalDx : _activeEdge.Contains('L') ? -totalDx : 0);
                            double nh = _grabGh + (_activeEdge.Contains('B') ? totalDy : _activeEdge.Contains('T') ? -totalDy : 0);
                            // For example, a group 400 wide at x 100 whose right edge moves +100
                            // gets nw = 500 and sx = 1.25, so a member at x 300 moves to 100 + 200
                            // × 1.25 = 350. The 1e-2 guard avoids dividing by a near-zero size.
                            double sx = _grabGw > 1e-2 ? nw / _grabGw : 1;
                            double sy = _grabGh > 1e-2 ? nh / _grabGh : 1;
                            // Floor the scale by the tightest member's own minimum, not the
                            // group's - so the combined shape can never force any one member past
                            // its own floor.
                            double sxFloor = _grabRects.Values.Max(r => r.W > 1e-2 ? 2.5 / r.W : 0);
                            double syFloor = _grabRects.Values.Max(r => r.H > 1e-2 ? 2.5 / r.H : 0);
                            // For example, a member 5 wide gives sxFloor = 0.5, so sx never drops
                            // below 0.5 and that member stays at least 2.5 wide.
                            sx = Math.Max(sx, sxFloor); sy = Math.Max(sy, syFloor);
                            // The anchor is the group edge opposite the dragged one, and it stays
                            // fixed while the members scale away from it.
                            double anchorX = _activeEdge.Contains('L') ? _grabGx + _grabGw : _grabGx;
                            double anchorY = _activeEdge.Contains('T') ? _grabGy + _grabGh : _grabGy;
                            foreach (var (g, gr) in _grabRects)
                            {
                                g.X = anchorX + (gr.X - anchorX) * sx;
                                g.Y = anchorY + (gr.Y - anchorY) * sy;
                                g.Width = Math.Max(2.5, gr.W * sx);
                                g.Height = Math.Max(2.5, gr.H * sy);
                            }
                        }
                        // Group members are only clamped to the surface; snapping is skipped for
                        // groups.
                        foreach (var g in _grabRects.Keys) ClampWidget(g);
                    }
                    else
                    {
                        if (_activeEdge.Contains('L'))
                        {
                            double right = _grabX + _grabW;
                            // The right edge stays fixed, and newX is capped so the width stays at
                            // least 2.5: with x 100 and width 50 (right edge 150), totalDx = +60
                            // gives newX = min(147.5, 160) = 147.5 and a width of 2.5.
                            double newX = Math.Min(right - 2.5, _grabX + totalDx);
                            w.X = newX;
                            w.Width = right - newX;
                        }
                        if (_activeEdge.Contains('R')) w.Width = Math.Max(2.5, _grabW + totalDx);
                        if (_activeEdge.Contains('T'))
                        {
                            double bottom = _grabY + _grabH;
                            double newY = Math.Min(bottom - 2.5, _grabY + totalDy);
                            w.Y = newY;
                            w.Height = bottom - newY;
                        }
                        if (_activeEdge.Contains('B')) w.Height = Math.Max(2.5, _grabH + totalDy);
                    }
                }
                else if (_movingWidget)
                {
                    if (_movingGroup)
                    {
                        var grp = _renderer.GroupSelection;
                        double minX = grp.Min(g => g.X), minY = grp.Min(g => g.Y);
                        double maxX = grp.Max(g => g.X + g.Width), maxY = grp.Max(g => g.Y + g.Height);
                        // The step is clamped so the group's bounding box stays on the surface:
                        // with minX = 20, dx = -50 becomes -20.
                        dx = Math.Clamp(dx, -minX, 1600 - maxX);
                        dy = Math.Clamp(dy, -minY, 900 - maxY);
                        foreach (var g in grp) { g.X += dx; g.Y += dy; }
                    }
                    else
                    {
                        w.X = _grabX + totalDx;
                        w.Y = _grabY + totalDy;
                    }
                }

                _renderer.SnapGuides.Clear();
                // Snapping runs before clamping, so a snap can never push the widget off the
                // surface.
                if (!_movingGroup && !_resizingGroup)
                {
                    ApplySnap(w, _activeEdge);
                    ClampWidget(w);
                }
                // This becomes the reference point for the next move's dx/dy.
                _lastSurfacePos = sp;
            }
            else
            {
                // When nothing is being dragged, the move only updates the cursor and the hover
                // tip; a window border takes precedence over widget cursors.
                string? wedge = WindowEdgeAt(wp);
                Cursor = wedge is not null ? EdgeCursor(wedge) : HoverCursor(sp0);
                UpdateHoverTip(sp0, wp);
            }
        }
        base.OnMouseMove(e);
    }

    /// <summary>
    /// The tip sources are tried in order: the icon bar, zone tips, then the topmost widget under
    /// the pointer. The list is walked from its end because later widgets are drawn on top.
    /// </summary>
    private void UpdateHoverTip(Point sp, Point wp)
    {
        string? tip = null;
        // Only paint the hover popup in edit mode.
        if (_videoRecorder.Settings.ShowTooltips && !_clickthrough && _renderer is not null)
        {
            if (_renderer.HitTestIconBar((float)sp.X, (float)sp.Y) is var ic && ic is not null)
                tip = ic.Value.Id == "cfg" ? "Widget properties"
                    : ic.Value.Id == "fav" ? "Favorite preset — right-click to set current as favorite"
                    : ic.Value.Id.StartsWith("run:") && int.TryParse(ic.Value.Id.AsSpan(4), out var launcherIndex)
                        // Per-button launcher - show exactly what this click will run (path from THIS widget).
                        && Widget.ParseLaunchers(ic.Value.W.Launchers) is { } launchers && launcherIndex < launchers.Count
                        ? $"Launch {launchers[launcherIndex].Label}  ({launchers[launcherIndex].Path})"
                        : (DashRenderer.IconCatalog.FirstOrDefault(c => c.Tag == ic.Value.Id).Label ?? ic.Value.Id);
            else if (_renderer.ZoneTip((float)sp.X, (float)sp.Y) is { } zs) tip = zs;
            else
            {
                var hwList = _renderer.CurrentLayout.Widgets;
                for (int i = hwList.Count - 1; i >= 0; i--)
                {
                    var w = hwList[i];
                    if (!Inside(w, sp)) continue;
                    double ms = _renderer.RenderMsFor(w);
                    // The cost share is this widget's time over the whole frame's: 0.5 ms of a 4
                    // ms frame shows 13%. A frame time of 0 shows 0%.
                    double pct = _renderer.FrameRenderMs > 0 ? ms / _renderer.FrameRenderMs * 100.0 : 0;
                    tip = $"{w.Label ?? w.Type.ToString()}: {WidgetHelp.Describe(w.Type)}\n" +
                          "drag to move · edges resize · right-click for options · Alt+click grabs the one underneath" +
                          $"\ncost: {ms:0.00} ms/frame · {pct:0}% of overlay · {DashRenderer.CostLabel(ms)}";
                    break;
                }
            }
        }

        if (tip is null)
        {
            // Visibility and Text are assigned only when they actually change.
            if (HoverTip.Visibility != Visibility.Collapsed) HoverTip.Visibility = Visibility.Collapsed;
            return;
        }
        if (HoverTipText.Text != tip) HoverTipText.Text = tip;
        // The popup sits 14 by 20 DIPs below and to the right of the pointer.
        HoverTip.Margin = new Thickness(wp.X + 14, wp.Y + 20, 0, 0);
        if (HoverTip.Visibility != Visibility.Visible) HoverTip.Visibility = Visibility.Visible;
    }

    private Cursor HoverCursor(Point sp)
    {
        var (hw, htEdge) = GrabTarget(_renderer!.CurrentLayout.Widgets, sp, (Keyboard.Modifiers & ModifierKeys.Alt) != 0);
        if (hw is null) return Cursors.Arrow;
        // The body gives SizeAll; "T" and "B" fall through to the default SizeNS.
        return htEdge switch
        {
            "TL" or "BR" => Cursors.SizeNWSE,
            "TR" or "BL" => Cursors.SizeNESW,
            "L" or "R" => Cursors.SizeWE,
            null => Cursors.SizeAll,
            _ => Cursors.SizeNS,
        };
    }

    // ---- Geometry on the 1600x900 design surface ----

    private Point ToSurface(Point wp) => new(wp.X * 1600 / Math.Max(1, ActualWidth), wp.Y * 900 / Math.Max(1, ActualHeight));

    /// <summary>
    /// The bounds are half-open, so a point on the right or bottom edge is outside, and an edge
    /// shared by two adjacent widgets belongs to only one of them.
    /// </summary>
    private static bool Inside(Widget w, Point p) => p.X >= w.X && p.Y >= w.Y && p.X < w.X + w.Width && p.Y < w.Y + w.Height;

    private double EdgeMargin => _videoRecorder.Settings.EdgeGrabMargin;

    /// <summary>The topmost unlocked widget under <paramref name="p"/> (the next one down when
    /// <paramref name="underneath"/>), and the edge grabbed: L/R/T/B/TL/TR/BL/BR, null = the body.
    /// The edge band is the resize handle the renderer draws, half of it either side of the edge.</summary>
    private (Widget? Widget, string? Edge) GrabTarget(List<Widget> widgets, Point p, bool underneath)
    {
        bool skip = underneath;
        for (int i = widgets.Count - 1; i >= 0; i--)
        {
            var w = widgets[i];
            if (w.Locked) continue;
            // The edge band is EdgeMargin clamped to between 6 and 42% of the widget's shorter
            // side, then halved. EdgeMargin 12 on a 20x100 widget gives min(12, 8.4) / 2 = 4.2.
            // Math.Max(6, …) keeps Math.Clamp's maximum at least its minimum, since Clamp throws
            // otherwise.
            double m = Math.Clamp(EdgeMargin, 6, Math.Max(6, Math.Min(w.Width, w.Height) * 0.42)) / 2;
            if (p.X < w.X - m || p.Y < w.Y - m || p.X > w.X + w.Width + m || p.Y > w.Y + w.Height + m) continue;
            // Locked widgets are skipped without using up the Alt skip, so Alt returns the second
            // unlocked widget under the point.
            if (skip) { skip = false; continue; }
            // The vertical letter comes first, giving "TL", "BR" and so on. On a widget thinner
            // than the band, top wins over bottom and left over right.
            string v = Math.Abs(p.Y - w.Y) <= m ? "T" : Math.Abs(p.Y - w.Y - w.Height) <= m ? "B" : "";
            string h = Math.Abs(p.X - w.X) <= m ? "L" : Math.Abs(p.X - w.X - w.Width) <= m ? "R" : "";
            return (w, v + h is { Length: > 0 } e ? e : null);
        }
        return (null, null);
    }

    /// <summary>The overlay window's own border under a window point (DIPs), for resizing the window.</summary>
    private string? WindowEdgeAt(Point wp)
    {
        // The band is 6 DIPs inside each window border; a point within the band of two borders
        // returns a corner.
        const double band = 6;
        string v = wp.Y <= band ? "T" : wp.Y >= ActualHeight - band ? "B" : "";
        string h = wp.X <= band ? "L" : wp.X >= ActualWidth - band ? "R" : "";
        return v + h is { Length: > 0 } e ? e : null;
    }

    private static Cursor EdgeCursor(string edge) => edge switch
    {
        "TL" or "BR" => Cursors.SizeNWSE,
        "TR" or "BL" => Cursors.SizeNESW,
        "L" or "R" => Cursors.SizeWE,
        _ => Cursors.SizeNS,
    };

    /// <summary>
    /// Size is clamped before position so that the position range 0..1600-Width is never empty.
    /// </summary>
    private static void ClampWidget(Widget w)
    {
        w.Width = Math.Clamp(w.Width, 2.5, 1600);
        w.Height = Math.Clamp(w.Height, 2.5, 900);
        w.X = Math.Clamp(w.X, 0, 1600 - w.Width);
        w.Y = Math.Clamp(w.Y, 0, 900 - w.Height);
    }

    /// <summary>Scales a layout made for another panel size onto the 1600x900 surface and keeps every widget on it.</summary>
    private static void FitLayout(WidgetLayout layout)
    {
        // A layout from an 800x450 panel scales by 2 on both axes; a zero or negative panel size
        // leaves that axis unscaled.
        double sx = layout.PanelWidth > 0 ? 1600 / layout.PanelWidth : 1, sy = layout.PanelHeight > 0 ? 900 / layout.PanelHeight : 1;
        foreach (var w in layout.Widgets)
        {
            w.X *= sx; w.Width *= sx;
            w.Y *= sy; w.Height *= sy;
            ClampWidget(w);
        }
        // Recording 1600x900 afterwards means a second call scales by 1 and changes nothing.
        layout.PanelWidth = 1600;
        layout.PanelHeight = 900;
    }

    /// <summary>Snaps the moved widget, or the edges being dragged, to the surface edges and the other
    /// widgets' edges within SnapDistance, and adds a guide line for each snap.</summary>
    private void ApplySnap(Widget w, string? edge)
    {
        var s = _videoRecorder.Settings;
        if (!s.SnapEnabled || _renderer is null) return;
        // The snap candidates are the surface borders plus both edges of every other widget on
        // each axis.
        var xs = new List<double> { 0, 1600 };
        var ys = new List<double> { 0, 900 };
        foreach (var o in _renderer.CurrentLayout.Widgets)
            if (o != w) { xs.Add(o.X); xs.Add(o.X + o.Width); ys.Add(o.Y); ys.Add(o.Y + o.Height); }
        double? Near(double v, List<double> cs)
        {
            double? best = null;
            foreach (var c in cs)
                if (Math.Abs(c - v) <= s.SnapDistance && (best is null || Math.Abs(c - v) < Math.Abs(best.Value - v))) best = c;
            return best;
        }
        // Guides are recorded only when ShowSnapGuides is on; snapping itself still happens when
        // it is off.
        void Guide(float x0, float y0, float x1, float y1) { if (s.ShowSnapGuides) _renderer.SnapGuides.Add((x0, y0, x1, y1)); }
        bool move = edge is null;
        // The left edge is tried before the right, and the right snaps only if the left did not;
        // top and bottom work the same way. When an edge is dragged, moving the left or top edge
        // changes the size so the opposite edge stays fixed.
        if ((move || edge!.Contains('L')) && Near(w.X, xs) is double l)
        { if (!move) w.Width += w.X - l; w.X = l; Guide((float)l, 0, (float)l, 900); }
        else if ((move || edge!.Contains('R')) && Near(w.X + w.Width, xs) is double r)
        { if (move) w.X = r - w.Width; else w.Width = r - w.X; Guide((float)r, 0, (float)r, 900); }
        if ((move || edge!.Contains('T')) && Near(w.Y, ys) is double t)
        { if (!move) w.Height += w.Y - t; w.Y = t; Guide(0, (float)t, 1600, (float)t); }
        else if ((move || edge!.Contains('B')) && Near(w.Y + w.Height, ys) is double b)
        { if (move) w.Y = b - w.Height; else w.Height = b - w.Y; Guide(0, (float)b, 1600, (float)b); }
    }
}
