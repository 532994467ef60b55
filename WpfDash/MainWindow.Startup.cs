/*
 * Builds the overlay window's startup sequence and its right-click menu system. The constructor
 * handles build expiry, chooses the transparency mode and restores the saved window placement.
 * OnSourceInitialized runs once the native handle exists; it creates the GPU surface and renderer,
 * starts the telemetry poll and keyboard threads, and starts the recurring dispatcher timers.
 * Menus are lists of SurfaceMenuItem handed to the renderer, and ActivateMenuItem enters submenus
 * by pushing the parent onto _menuStack and leaves them by popping it. Webcam recording is wrapped
 * in a cached RecJob with the same IsRunning/Start/Stop shape as screen recording.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using IrSdk;

namespace WpfDash
{
    public partial class MainWindow : Window
    {
        // Lazily builds the screen-recording job.
        private RecJob MediaJob => _mediaJob ?? (_mediaJob = new RecJob {
            Name = "screen",
            IsRunning = () => _videoRecorder.IsRecording,
            Start = () => { _videoRecorder.Start(VideosDir);
                            // Start resolves to null when the recorder reports it is recording,
                            // otherwise to the recorder's last error, or a generic message if
                            // there is none.
                            return System.Threading.Tasks.Task.FromResult(_videoRecorder.IsRecording ? null : (_videoRecorder.LastError ?? "couldn't start")); },
            Stop = () => { string f = _videoRecorder.FilePath; _videoRecorder.Stop();
                           // The file path is read before Stop is called, and it is returned only
                           // if stopping left no error; otherwise the task yields null.
                           return System.Threading.Tasks.Task.FromResult(_videoRecorder.LastError == null ? f : null); }
        });
        private RecJob WebcamJob(WebcamFeed feed) {
            // The job is cached on the feed itself, so every menu built for the same camera reuses
            // one RecJob and its countdown state.
            return feed.Job ?? (feed.Job = new RecJob {
                Name = "webcam",
                IsRunning = () => feed.IsRecording,
                Start = async () => { System.IO.Directory.CreateDirectory(VideosDir); return await feed.StartRecordingAsync(VideosDir); },   // null = started, else error
                Stop = () => feed.StopRecordingAsync()                                  // task → saved path (null on error)
            });
        }
        // Full submenu for a webcam widget.
        private List<SurfaceMenuItem> WebcamMenuItems(Widget wgt) {
            var kids = new List<SurfaceMenuItem>();
            // A null or blank device name becomes "", which the "First camera found" entry below
            // also treats as the default camera.
            WebcamFeed feed = WebcamFeed.Get((wgt.WebcamDevice ?? "").Trim());
            RecJob job = WebcamJob(feed);
            // The label follows a fixed priority: an active recording offers Stop, a running
            // countdown offers Cancel, and only otherwise is Start offered. All three cases go
            // through the same RecToggle call.
            kids.Add(new SurfaceMenuItem { Label = feed.IsRecording ? "■ Stop recording"
                                                  : job.CountdownLeft > 0 ? "✕ Cancel start timer"
                                                  : "● Start recording (MP4, videos folder)",
                                           Click = _ => RecToggle(job) });
            kids.Add(new SurfaceMenuItem { Label = "Recording options (timer, length, save as)", Children = RecordingOptionItems() });
            string wLast = feed.LastRecording;
            // The entry appears only when the last recording still exists on disk, so a deleted
            // file hides it. Shell-launch failures are swallowed.
            if (wLast != null && File.Exists(wLast))
                kids.Add(new SurfaceMenuItem { Label = "Open last webcam video", Click = _ => { try { Process.Start(new ProcessStartInfo(wLast) { UseShellExecute = true }); } catch { } } });

            // Display-mode values are 0 = always shown, 1 = pop up on motion, 2 = blinking light
            // only, matching the flash messages below.
            var showMode = new List<SurfaceMenuItem>();
            foreach (var sm in new[] {
                ("Always show", 0),
                ("Hidden - pop up when something moves", 1),
                ("Hidden - just a blinking light on motion", 2) })
            {
                string label = sm.Item1;
                // Each click handler closes over its own label and mode copy, so picking an entry
                // writes that entry's value.
                int mode = sm.Item2;
                showMode.Add(new SurfaceMenuItem { Label = label, Checkable = true, Checked = wgt.WebcamShowMode == mode,
                    Click = _ => { PushUndo(); wgt.WebcamShowMode = mode;
                                   Flash(mode == 0 ? "webcam always shown"
                                       : mode == 1 ? "webcam pops up on motion (always shown while unlocked)"
                                       : "webcam shows only a blinking light on motion (always shown while unlocked)"); } });
            }
            foreach (int secs in new[] { 5, 8, 15, 30 })
            {
                int sec = secs;
                // Pop-up seconds is a double, so the tick uses a 0.5 tolerance; a stored 8.0
                // checks the "8 s" entry, and a value like 10 checks none.
                showMode.Add(new SurfaceMenuItem { Label = $"Pop-up stays {sec} s after movement stops", Checkable = true, Checked = Math.Abs(wgt.WebcamPopSeconds - sec) < 0.5,
                    Click = _ => { PushUndo(); wgt.WebcamPopSeconds = sec; Flash($"pop-up stays {sec} s"); } });
            }
            kids.Add(new SurfaceMenuItem { Label = "Display (always / pop up / light only)", Children = showMode });

            // Selecting this stores an empty device name, which is ticked whenever the stored name
            // is null or whitespace.
            var pick = new List<SurfaceMenuItem> { new SurfaceMenuItem { Label = "First camera found", Checkable = true, Checked = string.IsNullOrWhiteSpace(wgt.WebcamDevice),
                                                    Click = _ => { PushUndo(); wgt.WebcamDevice = ""; Flash("webcam: first camera"); } } };
            foreach (string nm in WebcamFeed.CameraNames)
            {
                string name = nm;
                // Names match case-insensitively, so a stored name differing only in case still
                // shows as the selected camera.
                pick.Add(new SurfaceMenuItem { Label = name, Checkable = true, Checked = string.Equals(wgt.WebcamDevice, name, StringComparison.OrdinalIgnoreCase),
                    Click = _ => { PushUndo(); wgt.WebcamDevice = name; Flash("webcam: " + name); } });
            }
            kids.Add(new SurfaceMenuItem { Label = "Pick camera", Children = pick });
            // StaysOpen keeps the menu up after the click, so the handler sets it.Checked itself
            // to refresh the tick on the live item.
            kids.Add(new SurfaceMenuItem { Label = "Mirror (like a rear-view mirror)", Checkable = true, Checked = wgt.WebcamMirror, StaysOpen = true,
                Click = it => { PushUndo(); wgt.WebcamMirror = !wgt.WebcamMirror; it.Checked = wgt.WebcamMirror; } });
            kids.Add(new SurfaceMenuItem { Label = "Motion alert (flash when someone comes in)", Checkable = true, Checked = wgt.WebcamMotionAlert, StaysOpen = true,
                Click = it => { PushUndo(); wgt.WebcamMotionAlert = !wgt.WebcamMotionAlert; it.Checked = wgt.WebcamMotionAlert; } });
            var sens = new List<SurfaceMenuItem>();
            // Sensitivity presets are 0.2, 0.5 and 0.8; a stored value is ticked when it lies
            // within 0.05 of one, so 0.52 shows as Medium.
            foreach ((string label, double val) in new[] { ("Low (big movement only)", 0.2), ("Medium", 0.5), ("High (small movement)", 0.8) })
                sens.Add(new SurfaceMenuItem { Label = label, Checkable = true, Checked = Math.Abs(wgt.WebcamSensitivity - val) < 0.05,
                    Click = _ => { PushUndo(); wgt.WebcamSensitivity = val; Flash("motion sensitivity: " + label); } });
            kids.Add(new SurfaceMenuItem { Label = "Motion sensitivity", Children = sens });
            // motion mask: only movement inside the drawn region counts
            kids.Add(new SurfaceMenuItem { Label = "Draw motion zone (click corners round the door, right-click to finish)",
                Click = _ => BeginMaskDraw(wgt) });
            // The clear option is offered only when a motion zone already has points.
            if (wgt.PortalMaskPoints().Count > 0)
                kids.Add(new SurfaceMenuItem { Label = "Clear motion zone (watch the whole picture)",
                    Click = _ => { PushUndo(); wgt.PortalMask = ""; Flash("motion zone cleared - the whole picture is watched"); } });
            kids.Add(new SurfaceMenuItem { Label = "Camera settings (focus, exposure, …)", Children = WebcamSettingsItems(wgt) });
            return kids;
        }

        // Camera adjustment items for a webcam widget.
        private List<SurfaceMenuItem> WebcamSettingsItems(Widget wgt) {
            var kids = new List<SurfaceMenuItem>();
            WebcamFeed feed = WebcamFeed.Get((wgt.WebcamDevice ?? "").Trim());
            // When the camera isn't running, the submenu holds one label with no Click, which
            // ActivateMenuItem ignores.
            if (!feed.Started) { kids.Add(new SurfaceMenuItem { Label = "(camera not running - " + feed.Status + ")" }); return kids; }
            var controls = feed.Engine.GetControls();
            if (controls.Count == 0)
                kids.Add(new SurfaceMenuItem { Label = feed.Engine.SharedOnly ? "(another app controls this camera's settings)" : "(this camera has no adjustable settings)" });
            foreach (var ci in controls)
            {
                var ctl = ci;
                bool auto = ctl.Auto;   // the menu stays open, so each click flips the state it last set
                if (ctl.AutoSupported)
                    kids.Add(new SurfaceMenuItem { Label = (ctl.Name == "Focus" ? "Autofocus" : "Auto " + ctl.Label.ToLowerInvariant()), Checkable = true, Checked = auto, StaysOpen = true,
                        Click = it => { auto = !auto; feed.Engine.SetAuto(ctl.Name, auto); it.Checked = auto; Flash(ctl.Label + " auto: " + (auto ? "on" : "off")); } });
                // The +/− step is about a tenth of the range, snapped to the control's own step
                // and never smaller than it. Example: Min 0, Max 255, Step 1 gives 255/10/1 =
                // 25.5, which rounds to 26, so each press moves 26.
                double step = Math.Max(ctl.Step, Math.Round((ctl.Max - ctl.Min) / 10.0 / ctl.Step) * ctl.Step);
                foreach ((int dir, string sym) in new[] { (-1, "−"), (1, "+") })
                    kids.Add(new SurfaceMenuItem { Label = ctl.Label + " " + sym, StaysOpen = true,
                        Click = _ => { int v = (int)Math.Clamp(feed.Engine.GetValue(ctl.Name) + dir * step, ctl.Min, ctl.Max);
                                       feed.Engine.SetValue(ctl.Name, v); Flash(ctl.Label + ": " + v); } });
            }
            // Null means the camera exposes no anti-flicker control, and the submenu is left out
            // entirely.
            int? pl = feed.Engine.GetPowerline();
            if (pl.HasValue)
            {
                var modes = new List<SurfaceMenuItem>();
                // Auto is passed as -1, and the entry whose value equals the current setting gets
                // the tick.
                foreach ((string label, int hz) in new[] { ("Off", 0), ("50 Hz", 50), ("60 Hz (US)", 60), ("Auto", -1) })
                    modes.Add(new SurfaceMenuItem { Label = label, Checkable = true, Checked = pl == hz,
                        Click = _ => { feed.Engine.SetPowerline(hz); Flash("anti-flicker: " + label); } });
                kids.Add(new SurfaceMenuItem { Label = "Anti-flicker", Children = modes });
            }
            // Reset is offered only when the camera reported adjustable controls.
            if (controls.Count > 0)
                kids.Add(new SurfaceMenuItem { Label = "Reset to camera defaults", Click = _ => { feed.Engine.ResetDefaults(); Flash("camera settings reset"); } });
            return kids;
        }

        /// <summary>
        /// Every output folder lives under the user's Documents folder as root\sub.
        /// </summary>
        private static string DocsDir(string root, string sub) =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), root, sub);
        private static string TelemetryDir => DocsDir("iRacing", "telemetry");
        private static string VideosDir => DocsDir(AppPaths.Brand, "videos");
        private static string ScreenshotsDir => DocsDir(AppPaths.Brand, "screenshots");

        /// <summary>
        /// The overlay starts click-through; OnSourceInitialized applies this with
        /// SetClickthrough(true).
        /// </summary>
        private bool _clickthrough = true;
        private readonly KeyboardConfig _keyConfig = KeyboardConfig.Load();
        private readonly Stack<WidgetLayout> _undoStack = new Stack<WidgetLayout>();
        // Records live session telemetry.
        private readonly TelemetryRecorder _recorder = new TelemetryRecorder();
        private int _metaVersion = -1;
        private readonly ChatSettings _chatSettings = ChatSettings.Load();
        private readonly DriverChatSession _chat = new DriverChatSession();
        private readonly VoiceEngine _voice = new VoiceEngine();
        private readonly MediaRecorder _videoRecorder = new MediaRecorder();

        // ---- sim-style surface menu helpers -----------------------------------
        private readonly DispatcherTimer _winSaveTimer = new DispatcherTimer(); // debounce for window placement saves
        /// <summary>
        /// Holds the parent menus of the current submenu for back navigation. ActivateMenuItem
        /// pushes and pops it, and showing or closing a menu empties it.
        /// </summary>
        private readonly List<(string Title, List<SurfaceMenuItem> Items)> _menuStack = new List<(string, List<SurfaceMenuItem>)>();
        private DateTime _lastEscapePress = DateTime.MinValue;   // for double-press-to-quit
        private DirectInputManager _diManager = new DirectInputManager(); // DirectInput wheel buttons
        private DateTime _lastWheelFadeUndo = DateTime.MinValue;  // throttles wheel fade+undo combos
        /// <summary>
        /// Each preset pairs a menu label with a factory that builds a fresh WidgetLayout when
        /// chosen.
        /// </summary>
        private List<(string Label, Func<WidgetLayout> Make)> _presets = new List<(string, Func<WidgetLayout>)>();
        private double _fadeTarget = 1.0;   // layout fade
        private readonly Dictionary<Widget, (double X, double Y, double W, double H)> _grabRects
            = new Dictionary<Widget, (double X, double Y, double W, double H)>();
        private DateTime _statusHold = DateTime.MinValue;

        public MainWindow()
        {
            // An expired build shows a warning, tries to open a web page, requests shutdown and
            // returns before InitializeComponent, so none of the window setup runs.
            if (BuildInfo.IsExpired)
            {
                MessageBox.Show(BuildInfo.ExpiredMessage, "RaceVisor — build expired",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                try { Process.Start(new ProcessStartInfo("https://racevisor-app.example/racevisor.html") { UseShellExecute = true }); }
                catch { }
                Application.Current.Shutdown();
                return;
            }
            InitializeComponent();
            // per-pixel transparency via DWM unless legacy transparency is set
            try { _dwmTransparency = !MediaSettings.Load().LegacyTransparency;
                  if (_dwmTransparency) AllowsTransparency = false; }
            catch { _dwmTransparency = false; }
            SourceInitialized += OnSourceInitialized;
            Closed += OnClosed;
            Activated += (s, e) => _windowActive = true;
            Deactivated += (s, e) => _windowActive = false;
            VideoPlayer.MediaEnded += (s, e) => { _videoPlaying = false; VideoPlayer.Position = TimeSpan.Zero; };
            InitDriverChat();
            // Default position is 65% across and 15% down the primary screen. It is replaced only
            // by a saved size of at least 300×170, the same minimum SaveWindowPlacement enforces.
            Left = SystemParameters.PrimaryScreenWidth * 0.65;
            Top = SystemParameters.PrimaryScreenHeight * 0.15;
            try { // restore where the overlay last was
                var cfg = _videoRecorder?.Settings ?? MediaSettings.Load();
                if (cfg.WinWidth >= 300 && cfg.WinHeight >= 170) { Width = cfg.WinWidth; Height = cfg.WinHeight; Left = cfg.WinLeft; Top = cfg.WinTop; }
            } catch { }
            // Every size or location change restarts this 1.5 s timer, and its tick stops it
            // before saving. A drag therefore saves once, 1.5 s after it ends.
            _winSaveTimer.Interval = TimeSpan.FromSeconds(1.5);
            _winSaveTimer.Tick += (_, _) => { _winSaveTimer.Stop(); SaveWindowPlacement(); };
            SizeChanged += (_, _) => { _winSaveTimer.Stop(); _winSaveTimer.Start(); };
            LocationChanged += (_, _) => { _winSaveTimer.Stop(); _winSaveTimer.Start(); };
        }

        // remember the window's size/position (debounced, called when it changes)
        private void SaveWindowPlacement()
        {
            try {
                // Placement is saved only in the Normal state and above 300×170, so maximized,
                // minimized or tiny windows never overwrite the stored values.
                if (WindowState != WindowState.Normal || ActualWidth < 300 || ActualHeight < 170) return;
                MediaSettings m = _videoRecorder.Settings;
                m.WinLeft = Left; m.WinTop = Top; m.WinWidth = ActualWidth; m.WinHeight = ActualHeight; m.Save();
            } catch { }
        }

        // fit the window to 16:9 at the top-left of the main screen for VR use
        private void SizeForVr()
        {
            double sw = SystemParameters.PrimaryScreenWidth, sh = SystemParameters.PrimaryScreenHeight;
            // Example: 1920×1080 gives 1920×1080; 2560×1600 gives 2560×1440; 3440×1440 is
            // height-capped to 2560×1440.
            double w = Math.Min(sw, sh * 16.0 / 9.0), h = w * 9.0 / 16.0;   // full width when it fits, else height-capped
            PushUndo();
            Left = 0; Top = 0; Width = w; Height = h;
            Flash($"overlay sized for VR: {w:0}×{h:0} - the kneeboard is a picture of this window, bigger = sharper");
            SaveWindowPlacement();
        }

        private void OnSourceInitialized(object sender, EventArgs e)
        {
            // The native handle exists only from SourceInitialized onward, which is why surface
            // creation, transparency and topmost setup happen here rather than in the constructor.
            IntPtr hwnd = new WindowInteropHelper(this).Handle;
            if (_dwmTransparency) EnableDwmTransparency(hwnd);
            InstallBlinkTrace(hwnd);
            ReassertTopmost();
            // The surface is fixed at 1600×900. Menu placement in ShowSurfaceMenu clamps to this
            // size, not to the window size.
            _surface = new DxSurface(1600, 900, hwnd);
            Flash(_surface.AdapterMatched ? "GPU: " + _surface.AdapterName
                : "GPU: " + _surface.AdapterName + " — adapter match FAILED (flicker possible on hybrid graphics)");
            // The renderer draws into the surface's render target, so it must be created after the
            // surface and before the image source is shown.
            _renderer = new DashRenderer(_surface.RenderTarget, _surface.TextFactory);
            SurfaceImage.Source = _surface.ImageSource;

            _source = new AutoTelemetrySource();

            // The running flag is set before the poll thread starts, so the loop sees it from its
            // first check. Both threads are background threads and do not keep the process alive
            // on exit.
            _running = true;
            _pollThread = new Thread(PollLoop) { IsBackground = true, Name = "irsdk-poll" };
            _pollThread.Start();
            
            // Dedicated keyboard monitoring thread
            _keyboardThread = new Thread(KeyboardMonitorLoop)
            {
                IsBackground = true,
                Name = "keyboard-monitor"
            };
            _keyboardThread.Start();
            
            CompositionTarget.Rendering += OnRendering;
            SetClickthrough(true);

            VrPose.Start();
            InitLayoutPresets();
            // Widgets are fitted only after the renderer exists, since the layout comes from it.
            FitLayout(_renderer.CurrentLayout);  // snap widgets back onto the new surface
            ClampWindowToScreen();

            // Session state is checked every 5 s; SaveSessionIfChanged decides whether anything is
            // written.
            _sessionTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
            _sessionTimer.Tick += (s, e2) => SaveSessionIfChanged();
            _sessionTimer.Start();

            // keep the passthrough config in step with the current layout
            var passSync = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            passSync.Tick += (_, _) => PassthroughConfig.Sync(_renderer?.CurrentLayout);
            passSync.Start();
            // hot-zone hit-test
            _hotTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) };
            _hotTimer.Tick += HotZoneTick;
            _hotTimer.Start();
            _topmostTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
            _topmostTimer.Tick += (_, _) => ReassertTopmost();
            _topmostTimer.Start();
            // community track library, refreshed now and then while auto-download is on
            _communityTimer = new DispatcherTimer { Interval = TimeSpan.FromHours(6) };
            _communityTimer.Tick += OnSyncCommunityTracks;
            // The 6-hour timer starts only if community download is enabled at startup; it is not
            // started for a setting turned on later.
            if (_videoRecorder.Settings.CommunityTracksDownload) _communityTimer.Start();
            TrackMapLearner.Learned += OnTrackLearned;
        }

        /// <summary>Download the newest community track shapes; optionally show the result.</summary>
        private async System.Threading.Tasks.Task SyncCommunityTracksAsync(bool announce)
        {
            // The sync always runs; announce only decides whether its result message is flashed.
            string msg = await TrackPioneers.SyncAsync(_videoRecorder.Settings);
            if (announce) Flash(msg);
        }

        // a lap-derived track shape just got saved: submit it, or point to where sharing is set up
        private async void OnTrackLearned(string key, System.Numerics.Vector2[] path)
        {
            // This is async void, so the catch keeps a failed submit from surfacing as an
            // unhandled exception on the dispatcher.
            try {
                string msg = await TrackPioneers.SubmitAsync(_videoRecorder.Settings, key, path, _meta);
                // A non-null message from the submit is shown and ends the handler. The sharing
                // hint appears only when there is no message and the user hasn't opted in.
                if (msg != null) { Flash(msg); return; }
                if (!_videoRecorder.Settings.PioneerOptIn)
                    Flash("track shape learned & saved · share it and claim Pioneer credit: Settings → Community Track Library");
            } catch { }
        }
        // ---- sim-style surface menu (right-click the overlay) ---------------

        private void ShowSurfaceMenu(string title, List<SurfaceMenuItem> items, Point sp)
        {
            if (_renderer == null) return;
            _menuStack.Clear();
            _renderer.MenuTitle = title; _renderer.Menu = items; _renderer.MenuScroll = 0; _renderer.MenuHover = -1;
            // The height estimate counts at most 20 rows: 34 px title + 30 px per row + 8 px
            // padding. With 5 items that is 192, so Y may go down to 708. The Y minimum stays 80
            // even when the menu is taller than the room left.
            float h = 34f + Math.Min(items.Count, 20) * 30f + 8f;
            _renderer.MenuPos = new Vector2((float)Math.Clamp(sp.X + 6, 0, 1260), (float)Math.Clamp(sp.Y + 6, 80, Math.Max(80f, 900f - h)));
        }

        private void CloseSurfaceMenu()
        {
            _menuStack.Clear();
            if (_renderer != null) { _renderer.Menu = null; _renderer.MenuHover = -1; _renderer.MenuScroll = 0; }
        }

        private void ActivateMenuItem(SurfaceMenuItem it)
        {
            if (_renderer == null) return;
            // Back restores the parent menu from the stack. With no parent left, it closes the
            // menu.
            if (it.IsBack)
            {
                if (_menuStack.Count > 0)
                {
                    var prev = _menuStack[_menuStack.Count - 1];
                    _menuStack.RemoveAt(_menuStack.Count - 1);
                    _renderer.MenuTitle = prev.Title; _renderer.Menu = prev.Items;
                    _renderer.MenuScroll = 0; _renderer.MenuHover = -1;
                }
                else CloseSurfaceMenu();
                return;
            }
            if (it.Children != null)
            {
                // The current menu is saved before being replaced, and a back item is always put
                // first in each submenu.
                _menuStack.Add((_renderer.MenuTitle, _renderer.Menu));
                var kids = new List<SurfaceMenuItem> { new SurfaceMenuItem { Label = "‹ back", IsBack = true } };
                kids.AddRange(it.Children);
                _renderer.MenuTitle = it.Label; _renderer.Menu = kids;
                _renderer.MenuScroll = 0; _renderer.MenuHover = -1;
                return;
            }
            if (it.Click == null) return;
            it.Click(it);
            // After a click the menu closes unless the item is StaysOpen, which is why toggles
            // update their own tick.
            if (!it.StaysOpen) CloseSurfaceMenu();
        }

        // Escape: close the topmost menu or panel; a double press quits.
        private void EscapeAction()
        {
            // motion-zone drawing in progress: Esc cancels it first
            if (EndMaskDraw(commit: false)) return;
            // chat input has focus: Esc cancels editing
            if (_chatPanel != null && _chatPanel.InputHasFocus) { _chatPanel.CancelInput(); return; }
            // notes editor open → Escape saves & closes it
            if (_renderer?.NotesEditing == true) { Flash("📝 " + _renderer.NotesAction("done")); return; }
            if (HelpHost.Visibility == Visibility.Visible)
            {
                HelpHost.Visibility = Visibility.Collapsed;
                Flash("help closed");
                return;
            }
            // in-overlay surface menu closes first
            if (_renderer?.Menu != null)
            {
                CloseSurfaceMenu();
                Flash("menu closed");
                return;
            }
            // then the in-overlay properties panel
            if (_renderer?.PropsFor != null)
            {
                _renderer.PropsFor = null;
                Flash("properties panel closed");
                return;
            }
            // Only the first visible owned window is closed per press.
            foreach (Window w in OwnedWindows)
            {
                if (w.IsVisible) { w.Close(); Flash("panel closed"); return; }
            }
            // A second press within 2 s quits. The timestamp is set only when a press reaches this
            // point, so presses that closed something else don't count toward quitting.
            if ((DateTime.UtcNow - _lastEscapePress).TotalSeconds < 2.0) { Close(); return; }
            _lastEscapePress = DateTime.UtcNow;
            Flash("press Esc again to quit RaceVisor");
        }
    }
}
