using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using IrSdk;
using Microsoft.Win32;

namespace WpfDash;

public partial class MainWindow : System.Windows.Window
{
    /// <summary>Builds the hotkey table from the user's <see cref="KeyboardConfig"/>. Called once the
    /// config has been loaded; the second tuple item is the action, the third lets the key fire
    /// in any mode, also while the overlay is click-through.</summary>
    private (Func<KeyBinding>, Action, bool)[] BuildHotActions() => new (Func<KeyBinding>, Action, bool)[]
    {
        (() => _keyConfig.ToggleClickthrough, () => { SetClickthrough(!_clickthrough); Flash(_clickthrough ? "clickthrough ON (overlay)" : "interactive — drag widgets to move, edges to resize, Ctrl+wheel scales overlay"); }, true),
        // Esc goes through EscapeAction.
        (() => _keyConfig.ExitApp,             EscapeAction, false),
        (() => _keyConfig.LayoutClassic,       () => SelectPreset(0), false),
        (() => _keyConfig.LayoutMinimal,       () => SelectPreset(1), false),
        (() => _keyConfig.LayoutRacing,        () => SelectPreset(2), false),
        (() => _keyConfig.LayoutAnalysis,      () => SelectPreset(3), false),
        (() => _keyConfig.OpenLayoutEditor,    OpenLayoutDesigner, false),
        (() => _keyConfig.SaveLayout,          SaveLayoutAs, false),
        (() => _keyConfig.LoadLayout,          () => CyclePreset(1), false),
        (() => _keyConfig.PrevLayout,          () => CyclePreset(-1), false),
        (() => _keyConfig.Undo,                UndoLayout, false),
        (() => _keyConfig.ResetDefaults,       ResetDefaults, false),
        (() => _keyConfig.OpenHotkeyEditor,    OpenHotkeyEditor, false),
        (() => _keyConfig.ToggleRecording,     ToggleRecording, false),
        (() => _keyConfig.OpenReplay,          OpenReplay, false),
        (() => _keyConfig.ToggleIRacingLog,    ToggleIRacingDiskLog, true),
        (() => _keyConfig.RecenterKneeboard,   () => { OkbRemote.Recenter(); Flash("kneeboard recentered"); }, true),
        (() => _keyConfig.ToggleFade,          () => SetOverlayFade(null, announce: true), true),
        (() => _keyConfig.ResetRpmPeak,        () => { _renderer?.ResetRpmPeak(); Flash("peak rpm reset"); }, true),
        (() => _keyConfig.ToggleKneeboard,     () => { OkbRemote.ToggleVisibility(); Flash("kneeboard toggled"); }, true),
        (() => _keyConfig.ToggleHelp,          ToggleHelp, true),
        (() => _keyConfig.ChatToggleMic,       ChatToggleMic, true),
        (() => _keyConfig.ChatOpenText,        ChatOpenText, true),
        (() => _keyConfig.ChatToggleMute,      ChatToggleMute, true),
        // The stopwatch keys dispatch through StopwatchAction.
        (() => _keyConfig.StopwatchStartStop,  () => StopwatchAction(0), true),
        (() => _keyConfig.RecenterVr,          RecenterVrView, true),
        (() => _keyConfig.StopwatchLap,        () => StopwatchAction(1), true),
        (() => _keyConfig.StopwatchReset,      () => StopwatchAction(2), true),
        (() => _keyConfig.FloDeeSummon,        () => Flash("◉ " + FloDeeLink.Run("VizFloDee")), true),
    };

    /// <summary>Shared body of the pit-service widget's button and its hotkey: start/stop toggles the
    /// race-clock stopwatch, lap records a split only while it's running, reset only while stopped.</summary>
    private void StopwatchAction(int act)
    {
        if (_renderer == null) return;
        var sw = _renderer.Stopwatch;
        switch (act)
        {
            case 0: // start / stop
                Flash(sw.StartStop() ? "⏱ stopwatch running" : $"⏱ stopwatch stopped at {DashRenderer.FmtStopwatch(sw.Elapsed)}");
                break;
            case 1: // lap — only meaningful while running
                if (!sw.Running) { Flash("⏱ stopwatch is not running"); break; }
                double? lap = sw.Lap();
                if (lap is double split)
                    Flash($"⏱ lap {sw.Laps.Count}: {DashRenderer.FmtStopwatch(split)}");
                break;
            case 2: // reset — refused while running so a stray tap doesn't wipe it mid-run
                if (sw.Running) { Flash("⏱ stop the stopwatch before resetting"); break; }
                sw.Reset();
                Flash("⏱ stopwatch reset");
                break;
        }
    }

    private void ToggleRecording()
    {
        if (_recorder.IsRecording)
        {
            int frames = _recorder.FrameCount;
            string file = Path.GetFileName(_recorder.FilePath);
            _recorder.Stop();
            RecIndicator.Opacity = 0;
            Flash($"recording stopped — {frames} frames → {file}");
        }
        else
        {
            _recorder.Start(TelemetryDir, _meta);
            RecIndicator.Opacity = 1;
            Flash("● recording telemetry (Ctrl+R stops)");
        }
    }

    private void ToggleIRacingDiskLog()
    {
        if (_source == null || _source.SimName != "iRacing")
        {
            Flash("iRacing .ibt logging needs iRacing running");
            return;
        }
        // Same as iRacing's Alt+L: start or stop depending on the live DiskLoggingActive state.
        bool active = _latest?.DiskLoggingActive ?? false;
        IrsdkBroadcast.TelemCommand(active ? TelemCommandMode.Stop : TelemCommandMode.Start);
        Flash(active
            ? "iRacing .ibt telemetry stopped - file is in Documents\\iRacing\\telemetry"
            : "● iRacing .ibt telemetry started (same as Alt+L; press again to stop)");
    }

    /// <summary>Load a recorded telemetry file (<c>.jsonl.gz</c> by default) and play it back at real-time
    /// pace through the full dashboard — the way to run the overlay without driving.</summary>
    private void OpenReplay()
    {
        if (_source == null) return;
        if (_source.IsReplaying)
        {
            _source.StopReplay();
            _metaVersion = -1;
            Flash("replay stopped — back to live/demo");
            return;
        }

        var dlg = new OpenFileDialog
        {
            Title = "Open a telemetry recording (RaceVisor .jsonl.gz or iRacing .ibt)",
            Filter = "Telemetry recordings (*.jsonl.gz;*.ibt)|*.jsonl.gz;*.ibt|RaceVisor telemetry (*.jsonl.gz)|*.jsonl.gz|iRacing telemetry (*.ibt)|*.ibt|All files (*.*)|*.*",
            InitialDirectory = Directory.Exists(TelemetryDir) ? TelemetryDir : null,
        };
        if (dlg.ShowDialog(this) != true) return;
        if (_source.StartReplay(dlg.FileName))
        {
            _metaVersion = -1; // force the session block to be re-pushed from the recording
            Flash($"▶ replaying {Path.GetFileName(dlg.FileName)} (Ctrl+O stops)");
        }
        else
        {
            Flash(dlg.FileName.EndsWith(".ibt", StringComparison.OrdinalIgnoreCase)
                ? "could not read that .ibt - is iRacing still writing it, or is it empty?"
                : "could not load that file as a telemetry recording");
        }
    }

    internal DirectInputManager? DiManager => _diManager;

    private void KeyboardMonitorLoop()
    {
        _hotActions = BuildHotActions();
        var held = new bool[_hotActions.Length];
        while (_running)
        {
            try
            {
                bool interactive = !_clickthrough && _windowActive;
                bool ctrl = (GetAsyncKeyState(VK_LCONTROL) & 0x8000) != 0 || (GetAsyncKeyState(VK_RCONTROL) & 0x8000) != 0;
                // Ctrl+Alt+Shift+` = emergency restore: interactive mode with the default layout.
                // Fires once per press; the held guard keeps a long press from queueing repeats.
                bool emergency = (GetAsyncKeyState(0x11) & 0x8000) != 0
                              && (GetAsyncKeyState(0x12) & 0x8000) != 0
                              && (GetAsyncKeyState(0x10) & 0x8000) != 0
                              && (GetAsyncKeyState(0xC0) & 0x8000) != 0;
                if (emergency && !_emergencyPressed)
                {
                    _emergencyPressed = true;
                    Dispatcher.Invoke(() =>
                    {
                        SetClickthrough(false);
                        ResetDefaults();
                        Flash("EMERGENCY RESTORE — defaults loaded, interactive mode (Ctrl+Alt+Shift+`)");
                    });
                }
                else if (!emergency)
                {
                    _emergencyPressed = false;
                }
                // Ctrl+Alt+Shift+1 = every opacity back to 100%, undoable. Held guard as above, so
                // one press pushes one undo step.
                bool opRescue = (GetAsyncKeyState(0x11) & 0x8000) != 0
                             && (GetAsyncKeyState(0x12) & 0x8000) != 0
                             && (GetAsyncKeyState(0x10) & 0x8000) != 0
                             && (GetAsyncKeyState(0x31) & 0x8000) != 0;
                if (opRescue && !_opacityRescuePressed)
                {
                    _opacityRescuePressed = true;
                    Dispatcher.Invoke(() =>
                    {
                        if (_renderer == null) return;
                        PushUndo();
                        foreach (var w in _renderer.CurrentLayout.Widgets)
                        {
                            w.Opacity = 1.0;
                            w.BackgroundOpacity = 1.0;
                        }
                        _renderer.CurrentLayout.OverlayOpacity = 1.0;
                        ApplyOverlayOpacity(1.0);
                        Flash("all opacities → 100% (Ctrl+Alt+Shift+1, Ctrl+Z to undo)");
                    });
                }
                else if (!opRescue)
                {
                    _opacityRescuePressed = false;
                }
                // DirectInput polled ONCE per cycle, shared by every binding below (push-to-talk and each
                // hotkey).
                var di = new System.Collections.Generic.List<(string, int)>();
                try { di = _diManager!.GetPressedButtons().ToList(); }
                catch (Exception diEx)
                {
                    di = new System.Collections.Generic.List<(string, int)>();
                    DxSurface.LogState($"DirectInput poll failed: {diEx.GetType().Name}");
                }

                // Push-to-talk: held state of the key (plus Ctrl if the binding asks for it) or of a
                // matched controller button.
                var ptt = _keyConfig.ChatPushToTalk;
                bool pttDown = ptt is { Vk: not 0 } && (GetAsyncKeyState(ptt.Vk) & 0x8000) != 0 && (!ptt.Ctrl || ctrl);
                if (!pttDown && ptt?.Controller is { Button: >= 0 } cptt)
                    foreach (var (pid, pbtn) in di) if (cptt.Matches(pid, pbtn)) { pttDown = true; break; }
                _pttDown = pttDown;
                if (!_chatSettings.OpenMic)     // open mic keeps transmitting
                    _voice.Transmitting = pttDown;

                for (int i = 0; i < _hotActions!.Length; i++)
                {
                    var (getBinding, run, anyMode) = _hotActions[i];
                    var b = getBinding();
                    if (b == null) continue;

                    // Keyboard: the key must be down, and Ctrl held exactly when the binding asks for it.
                    bool keys = b.Vk != 0 && (GetAsyncKeyState(b.Vk) & 0x8000) != 0 && b.Ctrl == ctrl;

                    // Controller: any pressed button this binding matches.
                    bool pad = false;
                    if (b.Controller is { Button: >= 0 } cb)
                        foreach (var (pid, pbtn) in di) if (cb.Matches(pid, pbtn)) { pad = true; break; }

                    bool fire = (keys && (interactive || anyMode)) || pad;
                    if (fire && !held[i])
                    {
                        held[i] = true;
                        // BeginInvoke, not Invoke: Invoke would block this monitor thread until the UI
                        // thread finishes the action. Posted operations still run in order.
                        Dispatcher.BeginInvoke(new Action(() =>
                        {
                            try { run(); }
                            catch { /* a failing action must not kill the monitor thread */ }
                        }));
                    }
                    else if (!fire)
                        held[i] = false;
                }
            }
            catch (Exception ex)
            {
                DxSurface.LogState($"hotkey poll: {ex.GetType().Name} {ex.Message}");
            }
            Thread.Sleep(50);
        }
    }

    private void OpenHotkeyEditor()
    {
        OkbRemote.SetTab(_videoRecorder.Settings.OkbTabHotkeys);
        var editor = new HotkeyEditor(_keyConfig) { Owner = this };
        editor.ShowDialog();
        OkbRemote.SetTab(_videoRecorder.Settings.OkbTabOverlay);
    }

    // Wheel-driven changes share one undo step per burst: a new snapshot is pushed only after
    // a 1.5 s pause.
    private void PushUndoWheelBurst()
    {
        if ((DateTime.UtcNow - _lastWheelFadeUndo).TotalSeconds > 1.5) PushUndo();
        _lastWheelFadeUndo = DateTime.UtcNow;
    }

    private void PushUndo()
    {
        if (_renderer != null)
            _undoStack.Push(_renderer.CurrentLayout.Clone());
    }

    private void UndoLayout()
    {
        if (_renderer != null && _undoStack.Count > 0)
        {
            _renderer.CurrentLayout = _undoStack.Pop();
            ApplyOverlayOpacity(_renderer.CurrentLayout.OverlayOpacity);
            Flash($"undo — {_undoStack.Count} more step(s) available");
        }
        else Flash("nothing to undo");
    }

    private void ResetDefaults()
    {
        PushUndo();
        if (_renderer != null)
            _renderer.CurrentLayout = DefaultLayouts.Layout01();
        _presetIndex = 0;
        // Keep the shown and remembered layout name in step with the reset.
        LayoutNameText.Text = "Layout 01";
        LayoutStore.LastName = "Layout 01";
        SaveSessionIfChanged(); // next launch reopens the defaults, not the pre-reset stack
        ApplyOverlayOpacity(1.0);
        Width = 1300; Height = 760;
        Left = System.Windows.SystemParameters.PrimaryScreenWidth * 0.65;
        Top = System.Windows.SystemParameters.PrimaryScreenHeight * 0.15;
        ClampWindowToScreen();
        Flash("reset to defaults (Ctrl+Z to undo layout)");
    }

    public void ApplyLayout(WidgetLayout layout)
    {
        if (_renderer != null)
        {
            PushUndo();
            FitLayout(layout);
            _renderer.CurrentLayout = layout;
            Flash($"Layout: {layout.Widgets.Count} widgets");
        }
    }

    /// <summary>The shown layout's name (the designer suggests it when saving).</summary>
    public string CurrentLayoutName => LayoutNameText.Text;

    /// <summary>A layout was just saved into the layouts folder: put it in the preset cycle as the current one.</summary>
    public void RegisterSavedLayout(string name)
    {
        RefreshPresets();
        int i = _presets.FindIndex(p => string.Equals(p.Label, name, StringComparison.OrdinalIgnoreCase));
        if (i >= 0) _presetIndex = i;
        LayoutNameText.Text = name;
        LayoutStore.LastName = name;
        Flash("saved: " + name);
    }

    private void OpenLayoutDesigner()
    {
        OkbRemote.SetTab(_videoRecorder.Settings.OkbTabDesigner);
        var d = new LayoutDesigner { Owner = this };
        if (_renderer != null) d.OpenWith(_renderer.CurrentLayout, LayoutNameText.Text);
        d.ShowDialog();
        OkbRemote.SetTab(_videoRecorder.Settings.OkbTabOverlay);
    }

    /// <summary>Rebuild the preset list from every layout saved in the layouts folder.</summary>
    private void RefreshPresets()
    {
        _presets = new System.Collections.Generic.List<(string, Func<WidgetLayout>)>();
        foreach (var n in LayoutStore.SavedNames())
        {
            var name = n;
            _presets.Add((name, () => LayoutStore.Load(name) ?? new WidgetLayout()));
        }
        RefreshPresetsToolbox();
    }

    private void InitLayoutPresets()
    {
        RefreshPresets();
        // One-time migration of the legacy single-file layout.
        string legacy = Path.Combine(Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments),
                                     "iRacing", "dashboard_layout.json");
        if (File.Exists(legacy) && LayoutStore.SavedNames().Count == 0)
        {
            try
            {
                var migrated = System.Text.Json.JsonSerializer.Deserialize<WidgetLayout>(File.ReadAllText(legacy));
                if (migrated != null)
                {
                    LayoutStore.Save("My Layout", migrated);
                    File.Delete(legacy);
                    RefreshPresets();
                }
            }
            catch { }
        }
        // Open on the last layout used, by name. A vanished name falls back to slot 1.
        string last = LayoutStore.LastName;
        int found = string.IsNullOrEmpty(last) ? -1 : _presets!.FindIndex(p => p.Label == last);
        _presetIndex = found >= 0 ? found : 0;
        if (_renderer != null)
        {
            // The autosaved session wins over file presets: whatever was on screen when it was
            // last saved, even if unsaved as a layout.
            var session = LayoutStore.LoadSession();
            if (session != null && session.Widgets.Count > 0)
            {
                _renderer.CurrentLayout = session;
                FitLayout(session);
                ApplyOverlayOpacity(session.OverlayOpacity);
                LayoutNameText.Text = _presets!.Count > 0 ? _presets[_presetIndex].Label : "Layout 01";
                _sessionJson = LayoutStore.SessionJson(session); // so a quiet next run doesn't rewrite it
                return;
            }
        }
        ApplyPreset(flash: false);
    }

    /// <summary>Cheap no-op unless the on-screen layout differs from the last session file
    /// written; otherwise writes it so the next launch shows the layout as left.</summary>
    private void SaveSessionIfChanged()
    {
        var layout = _renderer?.CurrentLayout;
        if (layout == null) return;
        string json;
        try { json = LayoutStore.SessionJson(layout); } catch { return; }
        if (json == _sessionJson) return;
        LayoutStore.SaveSession(json);
        _sessionJson = json;
    }

    private void ApplyPreset(bool flash = true)
    {
        if (_presets.Count == 0) return;
        var (name, build) = _presets[_presetIndex];
        if (_renderer != null)
        {
            // Carry the control bar's position and size over a preset switch, so it doesn't
            // jump every time a layout is switched.
            var prevBar = _renderer.CurrentLayout?.Widgets.FirstOrDefault(w => w.Type == WidgetType.ControlBar);
            PushUndo();
            _renderer.GroupSelection.Clear(); // ids belong to the layout being discarded
            _renderer.CurrentLayout = build();
            FitLayout(_renderer.CurrentLayout);
            if (prevBar != null)
            {
                var newBar = _renderer.CurrentLayout.Widgets.FirstOrDefault(w => w.Type == WidgetType.ControlBar);
                if (newBar != null)
                {
                    newBar.X = prevBar.X; newBar.Y = prevBar.Y;
                    newBar.Width = prevBar.Width; newBar.Height = prevBar.Height;
                }
            }
            ApplyOverlayOpacity(_renderer.CurrentLayout.OverlayOpacity);
        }
        LayoutNameText.Text = name;
        LayoutStore.LastName = name; // restored on next launch (InitLayoutPresets)
        if (flash) Flash($"layout: {name}  ({_presetIndex + 1}/{_presets.Count})");
    }

    /// <summary>True when point <paramref name="p"/> is over a visible child of the root
    /// <see cref="System.Windows.Controls.Panel"/> (a floated panel), skipping the surface
    /// <see cref="System.Windows.Controls.Image"/> backdrop and the <c>CursorOverlay</c>.</summary>
    private bool PointerOverHostedControl(System.Windows.Point p)
    {
        if (Content is not System.Windows.Controls.Panel host) return false;
        foreach (object child in host.Children)
        {
            if (child is not System.Windows.FrameworkElement fe) continue;
            if (fe == SurfaceImage || fe == CursorOverlay) continue; // backdrop + fixed (non-float) overlay
            if (fe.Visibility != System.Windows.Visibility.Visible || fe.ActualWidth < 1 || fe.ActualHeight < 1) continue;
            try
            {
                var topLeft = fe.TransformToAncestor(this).Transform(new System.Windows.Point(0, 0));
                if (p.X >= topLeft.X && p.Y >= topLeft.Y && p.X < topLeft.X + fe.ActualWidth && p.Y < topLeft.Y + fe.ActualHeight)
                    return true;
            }
            catch { /* detached during a layout pass: don't let it take the frame down */ }
        }
        return false;
    }

    /// <summary>Position the WPF cursor overlay at the real cursor while it is over a hosted panel
    /// (<see cref="PointerOverHostedControl"/>), and hide it everywhere else.</summary>
    private void SyncWpfCursor()
    {
        if (CursorOverlay == null) return;
        try
        {
            GetCursorPos(out var cp);
            var p = PointFromScreen(new System.Windows.Point(cp.X, cp.Y)); // device/physical -> window DIPs
            // One shared placement helper for the three ellipses (below).
            void Place(System.Windows.Shapes.Ellipse el, double rad, double thick)
            {
                el.Width = rad * 2; el.Height = rad * 2;
                el.StrokeThickness = thick;
                System.Windows.Controls.Canvas.SetLeft(el, p.X - rad);
                System.Windows.Controls.Canvas.SetTop(el, p.Y - rad);
            }
            bool onContent = p.X >= 0 && p.Y >= 0 && p.X < ActualWidth && p.Y < ActualHeight
                          && PointerOverHostedControl(p);
            if (!(onContent))
            {
                if (CursorOverlay.Visibility != System.Windows.Visibility.Collapsed)
                    CursorOverlay.Visibility = System.Windows.Visibility.Collapsed;
                return;
            }
            double rad = Math.Clamp(_videoRecorder.Settings.CursorSize, 3, 64) * (ActualWidth / 1600.0);
            double thick = Math.Max(1.6, rad * 0.26);   // the ring band
            // Halo and ring share the radius; the halo's stroke is twice the ring's.
            Place(CurHalo, rad, thick * 2);
            Place(CurRing, rad, thick);
            Place(CurDot, Math.Max(1.6, rad * 0.26), 1);
            CurDot.StrokeThickness = Math.Max(1, rad * 0.07);
            if (CursorOverlay.Visibility != System.Windows.Visibility.Visible)
                CursorOverlay.Visibility = System.Windows.Visibility.Visible;
            // Over a hosted panel the renderer gets no cursor position.
            _renderer!.CursorPos = null;
        }
        catch
        {
            CursorOverlay.Visibility = System.Windows.Visibility.Collapsed; // never leave it stuck where it was
        }
    }

    /// <summary>Fade the dashboard while looking down (head pitch in degrees, down is NEGATIVE).
    /// Two-threshold hysteresis so wobble doesn't flip it.</summary>
    private void UpdateLookDownFade()
    {
        var ms = _videoRecorder.Settings;
        if (!ms.LookDownFadeEnabled)
        {
            if (_lookDownFaded)
            {
                _lookDownFaded = false;
                SetOverlayFade(true, announce: false);
            }
            return;
        }
        if (VrPose.PitchDeg is not float pitch) return;            // no pose — hold state
        double down = Math.Clamp(ms.LookDownFadeDeg, 5, 80);
        if (!_lookDownFaded && pitch < -down)
        {
            _lookDownFaded = true;
            SetOverlayFade(false, announce: false);
        }
        else if (_lookDownFaded && pitch > -(down - 5))            // 5° hysteresis
        {
            _lookDownFaded = false;
            SetOverlayFade(true, announce: false);
        }
    }

    /// <summary>Hotkey toggle: show/hide the single floating help window.</summary>
    private void ToggleHelp()
    {
        if (HelpHost.Visibility == System.Windows.Visibility.Visible) { HelpHost.Visibility = System.Windows.Visibility.Collapsed; Flash("help closed"); return; }
        if (_helpPanel == null) { _helpPanel = new HelpPanelControl(Flash, () => { HelpHost.Visibility = System.Windows.Visibility.Collapsed; Flash("help closed"); }, _keyConfig, _videoRecorder.Settings); HelpHost.Child = _helpPanel; }
        SizeHelpHost();
        HelpHost.Visibility = System.Windows.Visibility.Visible;
        if (_clickthrough) SetClickthrough(false);                  // so you can read + click it
        _helpPanel.FocusSearch();
        Flash("help - type to search, Esc closes");
    }

    /// <summary>Help sized to the window, not screen-fixed, so its bottom rows stay reachable on a
    /// small window. Keeps a readable floor so it never collapses on a tiny window.</summary>
    private void SizeHelpHost()
    {
        HelpHost.Width = Math.Max(420, ActualWidth * 0.72);
        HelpHost.Height = Math.Max(300, ActualHeight * 0.80);
    }

    private void InitDriverChat()
    {
        _voice.FrameReady += f => _chat.SendVoice(f);                                 // TX
        _voice.IsPeerMuted = id => _chat.FindPeer(id)?.Muted ?? false;                // don't waste upstream on muted peers
        _chat.VoiceReceived += (id, f) => _voice.Play(id, f);                         // RX
        _chat.PeerJoinedOrLeft += joined => { if (_chatSettings.PlayJoinLeaveTone) _voice.Tone(joined); };
        _chat.MessageReceived += m =>
        {
            if (m.System || m.FromId == _chat.MyId || !_chatSettings.FlashIncomingText) return;
            Dispatcher.BeginInvoke(new Action(() => Flash("💬 " + m.From + ": " + m.Text)));
        };
        _chat.Changed += () => Dispatcher.BeginInvoke(new Action(() => {
            if (!_chat.IsConnected && _voice.Running) _voice.Stop();
        }));
        // Auto-host/join from settings — UI thread so VoiceEngine.Start isn't off-thread.
        if (_chatSettings.AutoHost || (_chatSettings.AutoJoin && _chatSettings.LastJoinAddress.Length > 0))
            Loaded += (_, _) =>
            {
                if (_chatSettings.AutoHost ? _chat.Host(_chatSettings.HostPort, _chatSettings.DisplayName, _chatSettings)
                                           : _chat.Join(_chatSettings.LastJoinAddress, _chatSettings.HostPort, _chatSettings.DisplayName, _chatSettings))
                { _voice.Start(_chatSettings); _voice.Transmitting = _chatSettings.OpenMic; }
                Flash("chat: " + _chat.Status);
            };
    }

    /// <summary>Creates and floats the panel on first open (mirrors <see cref="ToggleHelp"/>).</summary>
    private void EnsureChatPanel()
    {
        if (_chatPanel != null) return;
        _chatPanel = new ChatPanelControl(_chat, _voice, _chatSettings, _keyConfig, Flash);
        _chatPanel.InputDone += () =>
        {
            // Re-lock on send, only when chat unlocked the overlay - never yank a stack the
            // driver had unlocked themselves.
            if (_chatAutoUnlocked && _chatSettings.RelockAfterSend)
            {
                _chatAutoUnlocked = false;
                if (!_clickthrough) SetClickthrough(true);
            }
        };
        var menu = new System.Windows.Controls.ContextMenu();
        foreach (var mi in _chatPanel.BuildContextMenuItems()) menu.Items.Add(mi);
        menu.Items.Add(new System.Windows.Controls.Separator());
        var settingsItem = new System.Windows.Controls.MenuItem { Header = "Widget properties..." };
        settingsItem.Click += OnOpenChatProperties;
        menu.Items.Add(settingsItem);
        _chatPanel.ContextMenu = menu;
        ChatHost.Child = _chatPanel;
    }
}
