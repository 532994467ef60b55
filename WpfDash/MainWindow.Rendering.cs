/*
 * Handles mouse release and wheel input on the overlay, runs the background telemetry poll loop,
 * and drives each composition frame. PollLoop stores the newest snapshot and session metadata in
 * shared fields that OnRendering reads on the UI thread, pushes into the renderer, draws and
 * presents. OnRendering also places WPF controls (layout picker, video player, OBS, kneeboard and
 * chat hosts) over widget rects by scaling from the 1600×900 layout space to the window size.
 * Flash writes a status message and holds it for three seconds, during which the per-frame status
 * line is not overwritten. Media buttons dispatch by numeric code to recording, screenshot,
 * playback, upload and sim replay actions, and OnClosed stops timers and threads before disposing
 * resources.
 */
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Windows;
using System.Windows.Media;
using System.Windows.Input;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using Forms = System.Windows.Forms;
using WinInput = System.Windows.Input;
using Vortice.Direct3D11;
using Vortice.Direct2D1;
using IrSdk;

namespace WpfDash;

/// <summary>
/// Transparent, click-through overlay window. Polls telemetry on a background thread and
/// renders the Direct2D dashboard on each composition frame.
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// Ends whichever gesture is in progress, checked in a fixed priority: mask resize, window
    /// edge, marquee, properties HUD drag, then widget press. Each earlier branch returns, so one
    /// release ends exactly one gesture.
    /// </summary>
    protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
    {
        if (_maskDrag != null)                 // free-corner mask resize
        {
            _maskDrag = null; ReleaseMouseCapture(); e.Handled = true;
            base.OnMouseLeftButtonUp(e); return;
        }
        if (_windowEdge != null) { _windowEdge = null; ReleaseMouseCapture(); e.Handled = true; base.OnMouseLeftButtonUp(e); return; }
        if (_marqueeStart is { } ms && _renderer != null)   // rubber-band selection
        {
            // Press and release points are ordered into a min/max box, so dragging in any
            // direction yields the same rectangle.
            var p = ToSurface(e.GetPosition(this));
            float x1 = (float)Math.Min(ms.X, p.X), y1 = (float)Math.Min(ms.Y, p.Y), x2 = (float)Math.Max(ms.X, p.X), y2 = (float)Math.Max(ms.Y, p.Y);
            // Marquee state and the renderer's drawn marquee are cleared before the selection is
            // rebuilt, so the box disappears even when it is too small to select.
            _marqueeStart = null; _renderer.Marquee = null; ReleaseMouseCapture();
            // A box of 6 units or less on both axes counts as a stray click and leaves the
            // existing group untouched; for example 4 wide by 5 tall changes nothing, while 7 wide
            // by 2 tall rebuilds the group.
            if (x2 - x1 > 6 || y2 - y1 > 6)
            {
                _renderer.GroupSelection.Clear();
                // A widget joins if its rectangle overlaps the box at all, not only when fully
                // inside; the strict comparisons mean edges that merely touch do not count.
                foreach (var w in _renderer.CurrentLayout.Widgets)
                    if (w.X < x2 && w.X + w.Width > x1 && w.Y < y2 && w.Y + w.Height > y1) _renderer.GroupSelection.Add(w);
                Flash(_renderer.GroupSelection.Count > 0 ? $"group: {_renderer.GroupSelection.Count} widget(s) — drag any member to move together" : "group: nothing in box");
            }
            e.Handled = true; base.OnMouseLeftButtonUp(e); return;
        }
        if (_propsDrag != null)                // properties HUD drag
        {
            _propsDrag = null; ReleaseMouseCapture(); e.Handled = true;
            base.OnMouseLeftButtonUp(e); return;
        }
        if (_activeWidget != null)             // a widget move/resize press was in progress
        {
            if (_stickyHeld)       // design-mode "resize (hold)" button — widget stays grabbed
            { e.Handled = true; base.OnMouseLeftButtonUp(e); return; }
            var p = ToSurface(e.GetPosition(this));
            // Only a move press can become a click: the release must land within 6 units of the
            // press on both axes. A resize press never runs the click handlers below.
            bool wasClick = _movingWidget && Math.Abs(p.X - _pressSurfacePos.X) < 6 && Math.Abs(p.Y - _pressSurfacePos.Y) < 6;
            // All press, group and grab state is reset and snap guides cleared before dispatching
            // the click, so the widget is released whatever the click handler does.
            _activeWidget = null; _activeEdge = null; _movingWidget = false; _movingGroup = false; _resizingGroup = false; _grabRects.Clear();
            _renderer?.SnapGuides.Clear();
            ReleaseMouseCapture();
            // Hit tests run in this order and only the first match acts, so where areas overlap
            // the earlier test (icon bar first, setup panel last) takes the click.
            if (wasClick && _renderer != null)
            {
                float px = (float)p.X, py = (float)p.Y;
                if (_renderer.HitTestIconBar(px, py) is var ib && ib != null)
                    HandleIconClick(ib.Value.Id, ib.Value.W);
                else if (_renderer.HitTestFloDee(px, py) is { } fd)
                    Flash("◉ " + FloDeeLink.Run(fd));
                else if (_renderer.HitTestNowPlaying(px, py) is int npBtn && npBtn >= 0)
                    Flash("🎵 " + DashRenderer.NowPlayingClick(npBtn));
                else if (_renderer.HitTestNotes(px, py) is { } noteRow)
                { var act = _renderer.NotesAction(noteRow); if (act.Length > 0) Flash("📝 " + act); }
                else if (_renderer.HitTestAudio(px, py) is var auHit && auHit is { } au)
                { var auAct = _renderer.AudioClick(au.Row, au.Act, au.Frac); if (auAct.Length > 0) Flash("🔊 " + auAct); }
                else if (_renderer.HitTestWebcam(px, py) is var wcHit && wcHit != null)
                { var (wcW, wcBtn) = wcHit.Value; var feedW = WebcamFeed.Get((wcW.WebcamDevice ?? "").Trim());
                  // Webcam buttons 0–3 map to record toggle for this widget's feed, delay cycle,
                  // duration cycle and save-as toggle; a null device name becomes an empty key
                  // before trimming.
                  switch (wcBtn) { case 0: RecToggle(WebcamJob(feedW)); break; case 1: RecCycleDelay(); break;
                                   case 2: RecCycleDuration(); break; case 3: RecToggleSaveAs(); break; } }
                else if (_renderer.HitTestStopwatch(px, py) is var swBtn && swBtn >= 0)       StopwatchAction(swBtn);
                else if (_renderer.HitTestTowerTitle(px, py))                 { _renderer.TowerRelativeMode = !_renderer.TowerRelativeMode;
                                                                       Flash(_renderer.TowerRelativeMode ? "timing: relative 5 (me, ahead, behind, leader, last on lead lap)" : "timing: full field"); }
                else if (_renderer.HitTestTrackMapTitle(px, py))              { _renderer.TrackMapMode = (_renderer.TrackMapMode + 1) % 4;
                                                                       Flash("track map: " + DashRenderer.TrackMapModeNames[_renderer.TrackMapMode]); }
                else if (_renderer.HitTestTower(px, py) is var tIdx && tIdx >= 0) _renderer.SelectedOpponentIdx = tIdx;       // tower row -> bottom panel target
                else if (_renderer.HitTestPitService(px, py) is int pitRow && pitRow >= 0) HandlePitClick(pitRow);
                else if (_renderer.HitTestMedia(px, py) is int mediaAction && mediaAction >= 0) HandleMediaClick(mediaAction);
                else if (_renderer.HitTestSetup(px, py)) Flash(_renderer.CaptureSetupBaseline() ? "setup baseline A captured — panel now shows A vs current" : "no setup data to snapshot");
            }
            // Marked handled whenever a widget press ended, whether or not it turned out to be a
            // click.
            e.Handled = true;
        }
        base.OnMouseLeftButtonUp(e);
    }


    /// <summary>
    /// Wheel input acts only when the overlay is not click-through. An open menu under the cursor
    /// takes priority over every modifier combination.
    /// </summary>
    protected override void OnMouseWheel(MouseWheelEventArgs e)
    {
        if (!_clickthrough && _renderer != null)
        {
            // Hovering the menu dropdown scrolls the list instead of acting on a widget behind it.
            if (_renderer.Menu != null)
            {
                var mp = ToSurface(e.GetPosition(this));
                if (_renderer.MenuHitTest((float)mp.X, (float)mp.Y) is not null)
                {
                    // Scroll offset runs from 0 to item count minus 20, never negative; for
                    // example 26 items allow offsets 0–6, and each notch moves 3 rows, toward the
                    // top for a positive delta.
                    var maxScroll = Math.Max(0, _renderer.Menu.Count - 20);
                    _renderer.MenuScroll = Math.Clamp(_renderer.MenuScroll + (e.Delta > 0 ? -3 : 3), 0, maxScroll);
                    // This branch returns without calling base.OnMouseWheel, unlike the modifier
                    // branches below.
                    e.Handled = true; return;
                }
            }
            // Modifiers are tested Ctrl, then Alt, then Shift; with several held, the first in
            // that order wins.
            if ((Keyboard.Modifiers & ModifierKeys.Control) != 0)
            {
                // Ctrl+wheel scales the whole overlay window.
                double factor = e.Delta > 0 ? 1.08 : 1.0 / 1.08;
                // Each notch multiplies or divides by 1.08, and width and height are clamped
                // independently (400 to virtual screen width, 225 to virtual screen height); for
                // example 1600 wide scrolled up becomes 1728.
                double w = Math.Clamp(Width * factor, 400, SystemParameters.VirtualScreenWidth);
                double h = Math.Clamp(Height * factor, 225, SystemParameters.VirtualScreenHeight);
                Width = w; Height = h;
                Flash($"overlay scale: {w:0}×{h:0}");
                e.Handled = true;
            }
            else if ((Keyboard.Modifiers & ModifierKeys.Alt) != 0)
            {
                // Alt+wheel changes the opacity of the widget under the cursor.
                var p = ToSurface(e.GetPosition(this));
                var widgets = _renderer.CurrentLayout.Widgets;
                for (int i = widgets.Count - 1; i >= 0; i--)             // top-most wins
                {
                    if (Inside(widgets[i], p))
                    {
                        // PushUndoWheelBurst runs before the value changes, so whatever it records
                        // sees the value from before this notch.
                        PushUndoWheelBurst();
                        // Opacity moves in 0.05 steps and bottoms out at 0.05, so the wheel cannot
                        // make a widget fully invisible; for example 0.08 scrolled down becomes
                        // 0.05.
                        widgets[i].Opacity = Math.Clamp(widgets[i].Opacity + (e.Delta > 0 ? 0.05 : -0.05), 0.05, 1.0);
                        Flash($"{widgets[i].Label ?? widgets[i].Type.ToString()} opacity {widgets[i].Opacity * 100:0}%");
                        e.Handled = true;
                        break;
                    }
                }
            }
            else if ((Keyboard.Modifiers & ModifierKeys.Shift) != 0)
            {
                // Shift+wheel changes the background opacity of the top-most widget under the cursor.
                // Up = more solid, Down = more see-through; any visible background clears borderless.
                var p = ToSurface(e.GetPosition(this));
                var widgets = _renderer.CurrentLayout.Widgets;
                for (int i = widgets.Count - 1; i >= 0; i--)
                {
                    if (Inside(widgets[i], p))
                    {
                        PushUndoWheelBurst();
                        // Unlike widget opacity, background opacity may reach 0.
                        widgets[i].BackgroundOpacity = Math.Clamp(widgets[i].BackgroundOpacity + (e.Delta > 0 ? 0.05 : -0.05), 0.0, 1.0);
                        // Raising the background above 1% turns Borderless off; lowering it back
                        // to zero does not turn Borderless on again.
                        if (widgets[i].BackgroundOpacity > 0.01) widgets[i].Borderless = false;
                        Flash($"{widgets[i].Label ?? widgets[i].Type.ToString()} background {widgets[i].BackgroundOpacity * 100:0}%");
                        e.Handled = true;
                        break;
                    }
                }
            }
            else
            {
                // Timing tower: plain wheel over it scrolls the field window (3 rows per tick).
                var tp = ToSurface(e.GetPosition(this));
                // A plain wheel outside the tower area is left unhandled and passes to the base
                // handler.
                if (_renderer.HitTestTowerArea((float)tp.X, (float)tp.Y))
                {
                    _renderer.ScrollTower(e.Delta > 0 ? -3 : 3);
                    e.Handled = true;
                }
            }
        }

        base.OnMouseWheel(e);
    }


    // ---- Polling loop ----

    private void PollLoop()
    {
        // Runs on its own thread until OnClosed sets _running to false; each pass ends in a sleep,
        // even after an error.
        while (_running)
        {
            try
            {
                // A null poll leaves the previous snapshot and metadata in place.
                var s = _source.Poll();
                if (s != null)
                {
                    // A snapshot counts as demo data whenever the source is neither live nor
                    // replaying a recording.
                    s.Demo = !_source.IsLive && !_source.IsReplaying;
                    // OnRendering reads this field once per frame, so replacing the reference here
                    // is how each new frame reaches the UI thread.
                    _latest = s;
                    if (_recorder.IsRecording) _recorder.Write(s);
                    // Re-read the session-derived metadata only when SessionVersion changes; a failed read is retried.
                    var version = _source.SessionVersion;
                    if (version != _metaVersion)
                    {
                        var meta = _source.GetSessionMeta();
                        // The metadata's Demo flag is copied from the snapshot so both agree for
                        // the renderer.
                        meta.Demo = s.Demo;
                        _meta = meta;
                        // The version is stored only after GetSessionMeta returns, so an exception
                        // leaves the old version and the next pass tries again.
                        _metaVersion = version;
                    }
                }
            }
            catch { /* tolerate transient read errors */ }

            // Poll at twice the overlay rate (clamped to 1–120 Hz), sleeping between 4 and 250 ms.
            double pollHz = Math.Clamp(_videoRecorder.Settings.OverlayHz, 1d, 120d);
            // Sleep is 500 / rate ms; for example 60 Hz gives 8 ms, 120 Hz gives 4 ms, and 1 Hz
            // gives 500 clamped down to 250 ms.
            Thread.Sleep(Math.Clamp((int)(500 / pollHz), 4, 250));
        }
    }

    /// <summary>
    /// Per-frame handler on the UI thread: throttles, feeds the latest snapshot to the renderer,
    /// reports new errors, draws, presents, then positions hosted controls and updates the status
    /// line.
    /// </summary>
    private void OnRendering(object? sender, EventArgs e)
    {
        // Nothing is drawn until surface, renderer and source all exist.
        if (_surface == null || _renderer == null || _source == null) return;
        PerfLog.Tick();
        // Below 55 Hz, frames are skipped to hold the overlay rate; a tick that falls too far behind resynchronises.
        double drawHz = Math.Clamp(_videoRecorder.Settings.OverlayHz, 1d, 120d);
        // At 30 Hz the period is about 33 ms: a tick more than half a period before the target
        // time is skipped, a drawn tick advances the target by one period, and a target more than
        // one period in the past is reset to now so no burst of catch-up frames follows.
        if (drawHz < 55)
        {
            var now = DateTime.UtcNow;
            var period = TimeSpan.FromSeconds(1d / drawHz);
            if (_nextRenderTick < now - period) _nextRenderTick = now;
            else if (now < _nextRenderTick - TimeSpan.FromTicks(period.Ticks / 2)) return;
            _nextRenderTick += period;
        }

        // The snapshot is read once into a local so the whole frame works on one consistent
        // snapshot even if the poll thread replaces it meanwhile.
        var snapshot = _latest;      // may be null right after connect
        if (snapshot != null) _renderer.PushInputs(snapshot);
        // Nothing selected yet -> default to the second car in the list.
        if (snapshot != null && _renderer.SelectedOpponentIdx < 0 && snapshot.Cars.Length > 1)
            _renderer.SelectedOpponentIdx = snapshot.Cars[1].Idx;
        // The selection is sent to the source every frame before its differential is read, so the
        // differential matches the current target.
        if (_renderer.SelectedOpponentIdx >= 0)
        {
            _source.SetSelectedOpponent(_renderer.SelectedOpponentIdx);
            _renderer.SetDifferential(_source.GetDifferential());
        }
        else _renderer.SetDifferential(null);

        // Surface widget draw failures (the renderer blanks the widget and logs the exception).
        if (_renderer.LastWidgetError is { } werr && werr != _shownWidgetError)
        {
            // Storing the shown error means a repeated error string is flashed once; a different
            // one flashes again.
            _shownWidgetError = werr;
            DxSurface.LogState("WIDGET DRAW FAILED: " + werr);
            Flash("widget draw failed — " + werr);
        }

        _renderer.StaleNotice = BuildInfo.StaleNotice;

        _renderer.ShowResizeHandles = _videoRecorder.Settings.ShowResizeHandles;
        _renderer.HandleSize = (float)EdgeMargin;
        _renderer.HandleWidget = _activeWidget ?? _hoverWidget;   // every edge handle while moving, hover otherwise
        _renderer.CursorSize = (float)_videoRecorder.Settings.CursorSize;
        // The drawn cursor is shown only when enabled and the overlay isn't click-through.
        bool customCursor = _videoRecorder.Settings.DrawnCursor && !_clickthrough;
        // Any failure reading or converting the cursor position hides the drawn cursor for this
        // frame rather than breaking the frame.
        try
        {
            GetCursorPos(out POINT c);
            // Client point converted to surface coordinates; null once it's off the overlay window.
            var cl = PointFromScreen(new Point(c.X, c.Y));
            // Window points scale into 1600×900 surface space; for example (480, 270) in a 960×540
            // window maps to (800, 450).
            _renderer.CursorPos = customCursor
                && cl.X >= 0 && cl.Y >= 0 && cl.X < ActualWidth && cl.Y < ActualHeight
                ? new System.Numerics.Vector2((float)(cl.X * 1600 / ActualWidth), (float)(cl.Y * 900 / ActualHeight))
                : null;
        }
        catch { _renderer.CursorPos = null; }
        // Runs after CursorPos is set so the WPF cursor state follows this frame's drawn-cursor
        // decision.
        SyncWpfCursor();

        // Keep the drawer's height in sync with the content while it is showing.
        if (HelpHost.Visibility == Visibility.Visible) SizeHelpHost();

        UpdateLookDownFade();
        _renderer.MediaRecording = _videoRecorder.IsRecording;
        _renderer.MediaPlaying = _videoPlaying;
        _renderer.MediaHasVideo = _videoLoaded;
        _renderer.MediaAllScreens = _videoRecorder.Settings.CaptureAllScreens;
        _renderer.RecDelayLabel = RecDelayLabel;
        _renderer.RecDurationLabel = RecDurationLabel;
        _renderer.RecSaveLabel = RecSaveLabel;
        // The settings summary is built once and cached; HandleMediaClick clears the cache after
        // the settings dialog so the next frame rebuilds it.
        _renderer.MediaInfo =
            // A timed capture's countdown wins the bar, then the recording clock, then YouTube, then the settings summary.
            MediaJob.Status() is string countdown && countdown.Length > 0 ? countdown
            : _videoRecorder.IsRecording ? $"● {_videoRecorder.Elapsed:mm\\:ss}"
            : _ytStatus ?? (_mediaInfoCache ??= _videoRecorder.Settings.Describe());
        // A failed recording is reported once per distinct error.
        if (!_videoRecorder.IsRecording && _videoRecorder.LastError is { } merr
            && merr != _shownMediaError)
        {
            _shownMediaError = merr;
            Flash("video recording FAILED: " + _shownMediaError);
        }
        _renderer.InteractiveMode = !_clickthrough;

        // The renderer swallows per-frame draw failures (it still presents a frame) — report each new one.
        if (_renderer.FrameErrors != _frameErrSeen)
        {
            // The seen counter is updated first so each count value is logged and flashed only
            // once.
            _frameErrSeen = _renderer.FrameErrors;
            DxSurface.LogState($"FRAME ERROR #{_frameErrSeen}: {_renderer.LastFrameError}");
            Flash($"frame failed to draw ({_frameErrSeen}x): {_renderer.LastFrameError}");
        }
        // Presents that the surface skipped, and front-buffer losses, are logged and reported.
        if (_surface.PresentSkips != _presentSkipSeen)
        {
            _presentSkipSeen = _surface.PresentSkips;
            DxSurface.LogState($"PRESENT SKIPPED #{_presentSkipSeen}");
            Flash($"frame not presented ({_presentSkipSeen}x) - WPF refused the surface");
        }
        if (_surface.FrontBufferLost != _fbLostSeen)
        {
            _fbLostSeen = _surface.FrontBufferLost;
            DxSurface.LogState($"FRONT BUFFER LOST/RESTORED #{_fbLostSeen}");
            Flash($"display surface was lost and restored ({_fbLostSeen}x) - that is the blink");
        }

        // The renderer is called even with no snapshot; the third argument tells it whether data
        // exists. Present follows so every rendered frame is shown.
        _renderer.Render(snapshot, _meta, snapshot != null);
        _surface.Present();

        // Layout picker placement: the global control bar position from settings, else over the
        // layout's control bar widget, else a fixed spot in the top-left corner.
        var dockWidget = _renderer.CurrentLayout?.Widgets.FirstOrDefault(w => w.Type == WidgetType.ControlBar);
        // All three placements apply only when not click-through; in click-through mode the picker
        // keeps its last position.
        if (_videoRecorder.Settings.GlobalControlBar && !_clickthrough)
        {
            double kx = ActualWidth / 1600.0, ky = ActualHeight / 900.0;
            // Position is clamped in layout units before scaling; for example X 1550 becomes 1500,
            // which in a 1920-wide window (scale 1.2) is 1800 pixels.
            LayoutPicker.Margin = new Thickness(Math.Clamp(_videoRecorder.Settings.GlobalControlBarX, 0, 1500) * kx,
                                                Math.Clamp(_videoRecorder.Settings.GlobalControlBarY, 0, 860) * ky, 0, 0);
            // NaN width and height let the picker size itself to its content.
            LayoutPicker.Width = double.NaN; LayoutPicker.Height = double.NaN;
            LayoutPicker.Opacity = 1.0;
        }
        else if (dockWidget is { } dw && !_clickthrough)
        {
            double sx = ActualWidth / 1600.0, sy = ActualHeight / 900.0;
            LayoutPicker.Margin = new Thickness(dw.X * sx, dw.Y * sy, 0, 0);
            // Math.Max keeps the hosted control at least one pixel wide and tall even for a
            // collapsed widget.
            LayoutPicker.Width = Math.Max(1, dw.Width * sx);
            LayoutPicker.Height = Math.Max(1, dw.Height * sy);
            LayoutPicker.Opacity = dw.Opacity;
        }
        else if (!_clickthrough)
        {
            LayoutPicker.Margin = new Thickness(8, 8, 0, 0);
            LayoutPicker.Width = double.NaN; LayoutPicker.Height = double.NaN;
            LayoutPicker.Opacity = 1.0;
        }

        // Media widget's video dock: the player sits exactly over the drawn reserved panel
        // (the panel itself is just the backdrop behind it) — resize/move repositions it.
        if (_renderer.MediaVideoRect is { } vr && _videoLoaded)
        {
            double sx = ActualWidth / 1600.0, sy = ActualHeight / 900.0;
            VideoPlayer.Visibility = Visibility.Visible;
            VideoPlayer.Margin = new Thickness(vr.X * sx, vr.Y * sy, 0, 0);
            VideoPlayer.Width = Math.Max(1, vr.Width * sx);
            VideoPlayer.Height = Math.Max(1, vr.Height * sy);
        }
        else if (VideoPlayer.Visibility != Visibility.Collapsed)
            VideoPlayer.Visibility = Visibility.Collapsed;

        // OBS widget (when present in the layout): WPF control hosted over its rect.
        if (_renderer.CurrentLayout?.Widgets.FirstOrDefault(w => w.Type == WidgetType.Obs) is { } obsW)
        {
            // The OBS panel is created the first frame its widget appears and kept afterward;
            // removing the widget only collapses the host. Settings changes are saved through the
            // callback passed in.
            if (_obsPanel == null)
            {
                _obsSettings = ObsPanelSettings.Load();
                _obsPanel = new ObsControlControl(_obsSettings, () => _obsSettings.Save()) { RecOptions = _videoRecorder.Settings };
                // Native right-click menu on the panel: the panel's own items plus widget properties.
                var menu = new ContextMenu();
                foreach (var mi in _obsPanel.BuildContextMenuItems()) menu.Items.Add(mi);
                menu.Items.Add(new Separator());
                var props = new MenuItem { Header = "Widget properties…" };
                props.Click += OnOpenObsProperties;
                menu.Items.Add(props);
                _obsPanel.ContextMenu = menu;
                ObsHost.Child = _obsPanel;
            }
            double sx = ActualWidth / 1600.0, sy = ActualHeight / 900.0;
            ObsHost.Visibility = Visibility.Visible;
            ObsHost.Margin = new Thickness(obsW.X * sx, obsW.Y * sy, 0, 0);
            ObsHost.Width = Math.Max(1, obsW.Width * sx);
            ObsHost.Height = Math.Max(1, obsW.Height * sy);
            ObsHost.Opacity = Math.Clamp(obsW.Opacity, 0.0, 1.0);
            // Hit testing is on only in interactive mode with both design and select modes off, so
            // in those modes clicks reach the overlay for moving the widget.
            ObsHost.IsHitTestVisible = !_clickthrough && DesignModeToggle.IsChecked != true
                                       && SelectModeToggle.IsChecked != true;   // Move Widget mode: clicks fall to the overlay
        }
        else if (ObsHost.Visibility != Visibility.Collapsed)
            ObsHost.Visibility = Visibility.Collapsed;

        // Kneeboard Pose Tracker widget — WPF control hosted over its rect, same pattern as OBS.
        if (_renderer.CurrentLayout?.Widgets.FirstOrDefault(w => w.Type == WidgetType.KneeboardPose) is { } kbW)
        {
            if (_kbPanel == null)
            {
                // The kneeboard panel reports messages through Flash, so they appear in the status
                // line with the same three-second hold.
                _kbPanel = new KneeboardPanelControl(Flash);
                var menu = new ContextMenu();
                var props = new MenuItem { Header = "Widget properties…" };
                props.Click += OnOpenKneeboardProperties;
                menu.Items.Add(props);
                _kbPanel.ContextMenu = menu;
                KneeboardHost.Child = _kbPanel;
            }
            double sx = ActualWidth / 1600.0, sy = ActualHeight / 900.0;
            KneeboardHost.Visibility = Visibility.Visible;
            KneeboardHost.Margin = new Thickness(kbW.X * sx, kbW.Y * sy, 0, 0);
            KneeboardHost.Width = Math.Max(1, kbW.Width * sx);
            KneeboardHost.Height = Math.Max(1, kbW.Height * sy);
            KneeboardHost.Opacity = Math.Clamp(kbW.Opacity, 0.0, 1.0);
            KneeboardHost.IsHitTestVisible = !_clickthrough && DesignModeToggle.IsChecked != true
                                             && SelectModeToggle.IsChecked != true;
        }
        else if (KneeboardHost.Visibility != Visibility.Collapsed)
            KneeboardHost.Visibility = Visibility.Collapsed;

        // Driver Chat widget — WPF control hosted over its rect, same pattern as OBS.
        if (_renderer.CurrentLayout?.Widgets.FirstOrDefault(w => w.Type == WidgetType.DriverChat) is { } chW)
        {
            // EnsureChatPanel is called every frame the chat widget is present; placement then
            // follows the same scaling as the other hosts.
            EnsureChatPanel();
            double sx = ActualWidth / 1600.0, sy = ActualHeight / 900.0;
            ChatHost.Visibility = Visibility.Visible;
            ChatHost.Margin = new Thickness(chW.X * sx, chW.Y * sy, 0, 0);
            ChatHost.Width = Math.Max(1, chW.Width * sx);
            ChatHost.Height = Math.Max(1, chW.Height * sy);
            ChatHost.Opacity = Math.Clamp(chW.Opacity, 0.0, 1.0);
            ChatHost.IsHitTestVisible = !_clickthrough && DesignModeToggle.IsChecked != true
                                        && SelectModeToggle.IsChecked != true;
        }
        else if (ChatHost.Visibility != Visibility.Collapsed)
            ChatHost.Visibility = Visibility.Collapsed;

        // Update the status line only when its 3 s hold has expired, and assign Text only when it changed.
        if (DateTime.UtcNow >= _statusHold)
        {
            var status = snapshot == null ? "waiting for telemetry…"
                       : _source.IsReplaying ? $"▶ replay — {_source.ReplayName} (looping; Ctrl+O stops)"
                       : snapshot.Demo ? "demo data — start a sim to go live"
                       : $"live — {_source.SimName}";
            // Prefixes stack so the last applied ends up leftmost: .ibt logging, then telemetry
            // recording, then video, then the base status.
            if (_videoRecorder.IsRecording) status = $"● VIDEO {_videoRecorder.Elapsed:mm\\:ss} | " + status;
            if (_recorder.IsRecording) status = $"● TELEMETRY {_recorder.FrameCount}f | " + status;
            if (snapshot?.DiskLoggingActive == true && !_source.IsReplaying) status = "● iRacing .ibt | " + status;
            // Assigning only on change avoids a text update every frame.
            if (StatusText.Text != status) StatusText.Text = status;
        }
    }

    private void Flash(string message)
    {
        StatusText.Text = message;
        // Until this time passes, OnRendering leaves the status line alone; a newer flash replaces
        // the message and restarts the three seconds.
        _statusHold = DateTime.UtcNow.AddSeconds(3);
    }

    private void OnClosed(object? sender, EventArgs e)
    {
        _sessionTimer?.Stop();
        _hotTimer?.Stop(); _topmostTimer?.Stop(); _communityTimer?.Stop();
        SaveSessionIfChanged();
        // Rendering is unhooked before the renderer and surface are disposed so no frame draws
        // onto disposed objects.
        CompositionTarget.Rendering -= OnRendering;
        _obsPanel?.Shutdown();
        _kbPanel?.Shutdown();
        _chatPanel?.Shutdown();
        _chat.Dispose();
        _voice.Dispose();
        VrPose.Stop();
        // Clearing _running ends PollLoop after its current sleep; each Join waits at most 500 ms,
        // after which closing continues regardless.
        _running = false;
        _pollThread?.Join(500);
        _keyboardThread?.Join(500);
        _recorder.Dispose();
        _videoRecorder.Dispose();
        _source?.Dispose();
        _renderer?.Dispose();
        _surface?.Dispose();
        _diManager?.Dispose();
    }

    /// <summary>
    /// Keeps the selected-widget field, the renderer's selection and the properties panel in step;
    /// null hides the panel.
    /// </summary>
    private void SetSelectedWidget(Widget? w)
    {
        _selectedWidget = w;
        if (_renderer != null) _renderer.SelectedWidget = w;
        if (w != null)
        {
            // The label falls back to the widget type name and is shown in upper case.
            SelectedWidgetLabel.Text = (w.Label ?? w.Type.ToString()).ToUpperInvariant();
            WidgetPropertiesPanel.Visibility = Visibility.Visible;
            WidgetOpacitySlider.Value = w.Opacity;
            WidgetBgOpacitySlider.Value = w.BackgroundOpacity;
            WidgetBorderlessCheckbox.IsChecked = w.Borderless;
            WidgetShadowCheckbox.IsChecked = w.ShowShadow;
            return;
        }
        SelectedWidgetLabel.Text = "No Widget Selected";
        WidgetPropertiesPanel.Visibility = Visibility.Collapsed;
    }

    // ---- Media widget buttons (codes as DashRenderer.DrawMedia assigns them) ----

    private void HandleMediaClick(int code)
    {
        // Codes 11–15 act on the loaded video, so without one they flash a hint and do nothing;
        // for example 13 (play/pause) with no video only shows the message.
        if (code is >= 11 and <= 15 && !_videoLoaded) { Flash("no video loaded - OPEN a recording first"); return; }
        // Any exception from a media action is shown as a status flash prefixed "media:" instead
        // of propagating.
        try
        {
            switch (code)
            {
                case 1: RecToggle(MediaJob); break;
                case 2: TakeScreenshot(); break;
                case 3:
                    RecOpts.CaptureAllScreens = !RecOpts.CaptureAllScreens;
                    RecOpts.Save();
                    Flash(RecOpts.CaptureAllScreens ? "capture: all screens" : "capture: the screen the overlay is on");
                    break;
                case 4:
                    new MediaSettingsWindow(RecOpts) { Owner = this }.ShowDialog();
                    // Clearing the cache makes the next frame rebuild the settings summary from
                    // the possibly changed options.
                    _mediaInfoCache = null;
                    break;
                case 5: UploadLastRecording(); break;
                case 6: RecCycleDelay(); break;
                case 7: RecCycleDuration(); break;
                case 8: RecToggleSaveAs(); break;
                case 10: OpenVideo(); break;
                case 11: VideoPlayer.Position = TimeSpan.Zero; break;
                // Back 10 s, floored at zero; for example 7 s becomes 0 and 25 s becomes 15 s.
                case 12: VideoPlayer.Position = VideoPlayer.Position > TimeSpan.FromSeconds(10) ? VideoPlayer.Position - TimeSpan.FromSeconds(10) : TimeSpan.Zero; break;
                case 13:
                    if (_videoPlaying) VideoPlayer.Pause(); else VideoPlayer.Play();
                    // The flag flips after each call and the renderer reads it on the next frame
                    // to draw the play or pause state.
                    _videoPlaying = !_videoPlaying;
                    break;
                case 14: VideoPlayer.Position += TimeSpan.FromSeconds(10); break;
                case 15:
                    VideoPlayer.Stop();
                    VideoPlayer.Source = null;
                    // Stopping clears the source and both flags, which collapses the video player
                    // on the next frame.
                    _videoLoaded = _videoPlaying = false;
                    break;
                // Codes 20–27 go to the sim replay controls.
                case >= 20 and <= 27: SimReplay(code); break;
            }
        }
        catch (Exception ex) { Flash("media: " + ex.Message); }
    }

    private void TakeScreenshot()
    {
        // Bounds cover every monitor's virtual screen, or just the monitor holding the overlay
        // window.
        var b = RecOpts.CaptureAllScreens ? Forms.SystemInformation.VirtualScreen
                                          : Forms.Screen.FromHandle(Hwnd).Bounds;
        System.IO.Directory.CreateDirectory(ScreenshotsDir);
        // The file name carries the local time to the second.
        string file = System.IO.Path.Combine(ScreenshotsDir, $"screenshot_{DateTime.Now:yyyy-MM-dd_HH-mm-ss}.png");
        using var bmp = new System.Drawing.Bitmap(b.Width, b.Height);
        // Copies the screen area starting at the bounds' corner into the bitmap's origin, at the
        // bounds' full size.
        using (var g = System.Drawing.Graphics.FromImage(bmp)) g.CopyFromScreen(b.Location, System.Drawing.Point.Empty, b.Size);
        bmp.Save(file, System.Drawing.Imaging.ImageFormat.Png);
        Flash("screenshot saved: " + file);
    }

    private void OpenVideo()
    {
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Open a recording to play",
            Filter = "Videos (*.mp4;*.mkv;*.wmv;*.avi;*.mov)|*.mp4;*.mkv;*.wmv;*.avi;*.mov|All files (*.*)|*.*",
            InitialDirectory = System.IO.Directory.Exists(VideosDir) ? VideosDir : null,
        };
        // Cancelling the dialog leaves any current video as it was.
        if (dlg.ShowDialog(this) != true) return;
        VideoPlayer.Source = new Uri(dlg.FileName);
        VideoPlayer.Play();
        _videoLoaded = _videoPlaying = true;
        Flash("▶ " + System.IO.Path.GetFileName(dlg.FileName));
    }

    // The latest recording: the screen recorder's own file, else the newest video in the videos folder.
    private async void UploadLastRecording()
    {
        // The flag blocks a second upload while the awaited one is still running; it is cleared in
        // finally whether the upload succeeds or fails.
        if (_ytUploading) { Flash("a YouTube upload is already running"); return; }
        // Picks the recorder's own file if it exists, else the most recently written .mp4 in the
        // videos folder, else nothing.
        string? last = System.IO.File.Exists(_videoRecorder.FilePath) ? _videoRecorder.FilePath
            : System.IO.Directory.Exists(VideosDir) ? new System.IO.DirectoryInfo(VideosDir).GetFiles("*.mp4")
                  .OrderByDescending(f => f.LastWriteTimeUtc).FirstOrDefault()?.FullName
            : null;
        if (last == null) { Flash("no recording to upload yet - press REC first"); return; }
        var dlg = new YtUploadWindow(System.IO.Path.GetFileName(last), System.IO.Path.GetFileNameWithoutExtension(last), "sim racing", "") { Owner = this };
        dlg.ShowDialog();
        if (!dlg.Confirmed) return;
        _ytUploading = true;
        // Progress is reported at zero before the upload starts so the media bar shows the upload
        // right away.
        OnYouTubeUploadProgress(0);
        try
        {
            // The returned address is shown in the status line once the upload completes.
            string url = await YouTubeUploader.UploadAsync(RecOpts, last, dlg.VideoTitle, dlg.VideoDescription, dlg.VideoTags, OnYouTubeUploadProgress);
            Flash("uploaded to YouTube (private): " + url);
        }
        catch (Exception ex) { Flash("YouTube upload failed: " + ex.Message); }
        finally { _ytUploading = false; _ytStatus = null; }
    }

    private void SimReplay(int code)
    {
        switch (code)
        {
            case 20: IrsdkBroadcast.ReplaySearch(ReplaySearchMode.ToStart); break;
            case 21: IrsdkBroadcast.ReplaySetPlaySpeed(-4); break;
            case 22: IrsdkBroadcast.ReplaySearch(ReplaySearchMode.PrevLap); break;
            case 23: IrsdkBroadcast.ReplaySetPlaySpeed(0); break;
            case 24: IrsdkBroadcast.ReplaySetPlaySpeed(1); break;
            case 25: IrsdkBroadcast.ReplaySearch(ReplaySearchMode.NextLap); break;
            case 26: IrsdkBroadcast.ReplaySetPlaySpeed(4); break;
            case 27: IrsdkBroadcast.ReplaySearch(ReplaySearchMode.ToEnd); break;
        }
        // The names are indexed by code minus 20, so their order matches the cases; for example
        // code 23 gives "pause".
        string[] names = { "to start", "rewind", "previous lap", "pause", "play", "next lap", "fast forward", "to end" };
        // The hint is appended whenever the source's sim name is not iRacing, after the command
        // has already been sent.
        Flash("sim replay: " + names[code - 20] + (_source?.SimName == "iRacing" ? "" : " - needs iRacing running"));
    }

}
