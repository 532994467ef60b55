/*
 * Lets the user rebind each overlay action to a keyboard combination or a controller button,
 * editing the KeyboardConfig passed in. Each action is a row holding a label, a getter and a
 * setter, and BuildRows draws one grid line per row with a keyboard button and a controller
 * button. Clicking either button starts a capture, storing the target button, the setter and the
 * current binding in shared fields. A key caught by PreviewKeyDown, or a new controller button
 * found by a 50 ms timer polling the owner window's DiManager, fills the binding, passes it to the
 * setter, ends the capture and redraws every row. Setters write into the config object at once;
 * OnSave only persists it and closes.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Collections.Generic;
using System.Linq;

namespace WpfDash;

public partial class HotkeyEditor : Window
{
    /// <summary>
    /// The config being edited; every row setter assigns into this same object, so edits are live
    /// in memory even if the window closes without Save.
    /// </summary>
    private readonly KeyboardConfig _cfg;
    /// <summary>
    /// The keyboard button awaiting a key. Each click calls CancelCapture first, so at most one of
    /// this and _capturingDi is set at a time.
    /// </summary>
    private Button? _capturingKb;
    private Button? _capturingDi;
    /// <summary>
    /// Setter of the row under capture; null whenever no capture is active, which both capture
    /// handlers check before doing anything.
    /// </summary>
    private Action<KeyBinding>? _apply;
    /// <summary>
    /// The row's binding read at click time; it is filled with the captured key or button before
    /// being handed to _apply, and CancelCapture reads it to restore the button text.
    /// </summary>
    private KeyBinding? _tempBind;
    private System.Windows.Threading.DispatcherTimer? _diTimer;
    /// <summary>
    /// Controller buttons already held when a controller capture began, so a button that is still
    /// down is not taken as the new binding.
    /// </summary>
    private readonly List<(string Device, int Btn)> _ignoredButtons = new();

    /// <summary>
    /// Ties a display label to one KeyboardConfig property through a getter and setter, so
    /// BuildRows and the capture handlers need no per-action code.
    /// </summary>
    private sealed record BindRow(string Label, Func<KeyBinding> Get, Action<KeyBinding> Set);

    private readonly List<BindRow> _rows;

    public HotkeyEditor(KeyboardConfig cfg)
    {
        InitializeComponent();
        DrawnCursorOverlay.Attach(this);
        _cfg = cfg;

        _rows = new List<BindRow>
        {
            new("Toggle clickthrough (global)",        () => cfg.ToggleClickthrough,  b => cfg.ToggleClickthrough = b),
            new("Quit RaceVisor",                       () => cfg.ExitApp,             b => cfg.ExitApp = b),
            new("Layout: Classic",                     () => cfg.LayoutClassic,       b => cfg.LayoutClassic = b),
            new("Layout: Minimal",                     () => cfg.LayoutMinimal,       b => cfg.LayoutMinimal = b),
            new("Layout: Racing",                      () => cfg.LayoutRacing,        b => cfg.LayoutRacing = b),
            new("Layout: Advanced Analysis",           () => cfg.LayoutAnalysis,      b => cfg.LayoutAnalysis = b),
            new("Open layout designer",                () => cfg.OpenLayoutEditor,    b => cfg.OpenLayoutEditor = b),
            new("Save layout as.",                       () => cfg.SaveLayout,          b => cfg.SaveLayout = b),
            new("Next layout preset (cycle)",          () => cfg.LoadLayout,          b => cfg.LoadLayout = b),
            new("Prev layout preset (cycle)",          () => cfg.PrevLayout,          b => cfg.PrevLayout = b),
            new("Undo layout change",                  () => cfg.Undo,                b => cfg.Undo = b),
            new("Reset overlay to defaults",           () => cfg.ResetDefaults,       b => cfg.ResetDefaults = b),
            new("Open this hotkey editor",             () => cfg.OpenHotkeyEditor,    b => cfg.OpenHotkeyEditor = b),
            new("Start/stop telemetry recording",      () => cfg.ToggleRecording,     b => cfg.ToggleRecording = b),
            new("Open/stop replay (RaceVisor or iRacing .ibt)", () => cfg.OpenReplay, b => cfg.OpenReplay = b),
            new("iRacing .ibt disk telemetry on / off (global)", () => cfg.ToggleIRacingLog, b => cfg.ToggleIRacingLog = b),
            new("Recenter kneeboard (OpenKneeboard, global)", () => cfg.RecenterKneeboard, b => cfg.RecenterKneeboard = b),
            new("Fade overlay out / in (global)",       () => cfg.ToggleFade,          b => cfg.ToggleFade = b),
            new("Reset peak rpm marker (global)",       () => cfg.ResetRpmPeak,        b => cfg.ResetRpmPeak = b),
            new("Kneeboard on / off (OpenKneeboard, global)", () => cfg.ToggleKneeboard, b => cfg.ToggleKneeboard = b),
            new("Help (searchable docs, global)",       () => cfg.ToggleHelp,          b => cfg.ToggleHelp = b),
            new("Chat: push-to-talk (HOLD, global)",   () => cfg.ChatPushToTalk,      b => cfg.ChatPushToTalk = b),
            new("Chat: open mic on / off (global)",    () => cfg.ChatToggleMic,       b => cfg.ChatToggleMic = b),
            new("Chat: open text chat (global)",       () => cfg.ChatOpenText,        b => cfg.ChatOpenText = b),
            new("Chat: mute on / off (global)",        () => cfg.ChatToggleMute,      b => cfg.ChatToggleMute = b),
            new("Stopwatch: start / stop (global)",    () => cfg.StopwatchStartStop,  b => cfg.StopwatchStartStop = b),
            new("SteamVR: recentre the view (global) - put the car back around you", () => cfg.RecenterVr, b => cfg.RecenterVr = b),
            new("Stopwatch: lap (global)",             () => cfg.StopwatchLap,        b => cfg.StopwatchLap = b),
            new("Stopwatch: reset (global)",           () => cfg.StopwatchReset,      b => cfg.StopwatchReset = b),
            new("FloDee: open / close (global)",       () => cfg.FloDeeSummon,        b => cfg.FloDeeSummon = b),
        };

        // Rows must exist before the timer and key handler run, since both act on buttons that
        // BuildRows creates.
        BuildRows();
        PreviewKeyDown += OnKeyCapture;

        // Polls every 50 ms for the whole life of the window, not just during a capture; OnDiTimer
        // returns at once when nothing is being captured.
        _diTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(50) };
        _diTimer.Tick += OnDiTimer;
        _diTimer.Start();
    }

    /// <summary>
    /// Clears and rebuilds the whole panel from the current config, so every button object is new
    /// after each call; any capture pointing at an old button must be cancelled before calling
    /// this.
    /// </summary>
    private void BuildRows()
    {
        RowsPanel.Children.Clear();

        // Header
        var hdr = new Grid { Margin = new Thickness(0, 0, 0, 10) };
        // Column widths match the row grids below (star, 130, 15 spacer, 150) so the headings line
        // up with the button columns.
        hdr.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        hdr.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(130) });
        hdr.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(15) }); // spacer
        hdr.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(150) });

        var actionH = new TextBlock { Text = "Action", Foreground = new SolidColorBrush(Color.FromRgb(125, 143, 163)), FontWeight = FontWeights.Bold };
        var kbH = new TextBlock { Text = "Keyboard", Foreground = new SolidColorBrush(Color.FromRgb(125, 143, 163)), FontWeight = FontWeights.Bold };
        var diH = new TextBlock { Text = "Controller", Foreground = new SolidColorBrush(Color.FromRgb(125, 143, 163)), FontWeight = FontWeights.Bold };
        Grid.SetColumn(actionH, 0); Grid.SetColumn(kbH, 1); Grid.SetColumn(diH, 3);

        hdr.Children.Add(actionH); hdr.Children.Add(kbH); hdr.Children.Add(diH);
        RowsPanel.Children.Add(hdr);

        foreach (var row in _rows)
        {
            var grid = new Grid { Margin = new Thickness(0, 3, 0, 3) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(130) }); // kb
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(15) });  // spacer
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(150) }); // di

            var lbl = new TextBlock { Text = row.Label, Foreground = new SolidColorBrush(Color.FromRgb(215, 227, 239)), VerticalAlignment = VerticalAlignment.Center, FontSize = 13 };
            Grid.SetColumn(lbl, 0);

            var kb = row.Get();
            var kbBtn = new Button
            {
                Content = kb.Vk == 0 ? "None" : KeyboardConfig.Describe(kb),
                Background = new SolidColorBrush(Color.FromRgb(29, 40, 53)),
                Foreground = new SolidColorBrush(Color.FromRgb(56, 182, 255)),
                FontWeight = FontWeights.SemiBold,
                Padding = new Thickness(8, 3, 8, 3)
            };
            
            var cl = kb.Controller;
            var diBtn = new Button
            {
                Content = cl.Button == -1 ? "None" : $"Btn {cl.Button}",
                Background = new SolidColorBrush(Color.FromRgb(29, 40, 53)),
                Foreground = new SolidColorBrush(Color.FromRgb(61, 220, 132)),
                FontWeight = FontWeights.SemiBold,
                Padding = new Thickness(8, 3, 8, 3),
                ToolTip = cl.DeviceName
            };

            var r = row;
            kbBtn.Click += (s, e) =>
            {
                // Ends any capture in progress on another button, restoring its text, before this
                // one takes over the shared fields.
                CancelCapture(); 
                _capturingKb = kbBtn;
                _apply = r.Set;
                _tempBind = r.Get();
                kbBtn.Content = "press a key.";
                kbBtn.Foreground = new SolidColorBrush(Color.FromRgb(255, 176, 32));
                WarnText.Text = "";
            };
            
            diBtn.Click += (s, e) =>
            {
                CancelCapture();
                _capturingDi = diBtn;
                _apply = r.Set;
                _tempBind = r.Get();
                // Snapshot of held buttons, taken only when the owner is MainWindow; with any
                // other owner the list stays empty and OnDiTimer never captures.
                _ignoredButtons.Clear();
                if (Owner is MainWindow mw)
                {
                    _ignoredButtons.AddRange(mw.DiManager.GetPressedButtons());
                }
                diBtn.Content = "press button.";
                diBtn.Foreground = new SolidColorBrush(Color.FromRgb(255, 176, 32));
                WarnText.Text = "";
            };

            Grid.SetColumn(kbBtn, 1);
            Grid.SetColumn(diBtn, 3);

            grid.Children.Add(lbl);
            grid.Children.Add(kbBtn);
            grid.Children.Add(diBtn);
            RowsPanel.Children.Add(grid);
        }
    }
    
    /// <summary>
    /// Restores the shown binding on whichever button was capturing, then clears all capture state;
    /// callers that apply a binding must call _apply before this, since it nulls _apply and
    /// _tempBind.
    /// </summary>
    private void CancelCapture()
    {
        // a capture that is given up shows its binding again, not the orange prompt
        if (_capturingKb != null && _tempBind != null) { _capturingKb.Content = _tempBind.Vk == 0 ? "None" : KeyboardConfig.Describe(_tempBind); _capturingKb.Foreground = new SolidColorBrush(Color.FromRgb(56, 182, 255)); }
        if (_capturingDi != null && _tempBind != null) { _capturingDi.Content = _tempBind.Controller.Button == -1 ? "None" : $"Btn {_tempBind.Controller.Button}"; _capturingDi.Foreground = new SolidColorBrush(Color.FromRgb(61, 220, 132)); }
        _capturingKb = null;
        _capturingDi = null;
        _apply = null;
        _tempBind = null;
    }
    
    private void OnDiTimer(object? sender, EventArgs e)
    {
        if (_capturingDi == null || _apply == null || _tempBind == null) return;
        if (Owner is MainWindow mw)
        {
             // FirstOrDefault on the tuple list yields the default value (null device name, index
             // 0) when every pressed button was already held at click time.
             var newPress = mw.DiManager.GetPressedButtons().FirstOrDefault(p => !_ignoredButtons.Any(i => i.Device == p.DeviceName && i.Btn == p.ButtonIndex));
            // Treats the default tuple as "no new press"; any real press with a device name
            // passes.
            if (newPress.DeviceName != null || newPress.ButtonIndex != 0)
            {
                _tempBind.Controller.DeviceName = newPress.DeviceName;
                _tempBind.Controller.Button = newPress.ButtonIndex;
                _apply(_tempBind);
                // Cancel before BuildRows so the capture state is cleared before the buttons it
                // refers to are replaced.
                CancelCapture();
                BuildRows();
            }
        }
    }

    private void OnKeyCapture(object sender, KeyEventArgs e)
    {
        if (_capturingKb is null || _apply is null || _tempBind is null) return;

        // While Alt is held WPF reports Key.System and puts the real key in SystemKey, so Alt
        // combinations still capture the actual key.
        var key = (e.Key == Key.System ? e.SystemKey : e.Key);
        // A modifier alone does not end the capture and is not marked handled; the handler waits
        // for the main key that follows while the modifier is held.
        if (key is Key.LeftCtrl or Key.RightCtrl or Key.LeftShift or Key.RightShift or Key.LeftAlt or Key.RightAlt
            or Key.LWin or Key.RWin) return;

        e.Handled = true;   // the key is the binding; the focused button must not take it too (Enter or Space would click it again)
        var vk = KeyInterop.VirtualKeyFromKey(key);
        // Only the Ctrl state is stored in the binding; Shift and Alt held with the key are not
        // recorded.
        var ctrl = (Keyboard.Modifiers & ModifierKeys.Control) != 0;

        // Bare Escape clears the binding to "None"; Ctrl+Escape is stored as a normal binding.
        if (key == Key.Escape && !ctrl)
        {
            _tempBind.Vk = 0; _tempBind.Ctrl = false;
        }
        else
        {
            _tempBind.Vk = vk; _tempBind.Ctrl = ctrl;
        }

        _apply(_tempBind);
        CancelCapture();
        BuildRows();

        // Flags bindings without Ctrl on the letter and digit virtual-key ranges or 0x20 (space).
        // For example, bare K gives 0x4B, inside 0x41–0x5A, so the warning shows; Ctrl+K or F5
        // (0x74) does not.
        bool warnBare = !ctrl && (vk is >= 0x41 and <= 0x5A or >= 0x30 and <= 0x39 || vk == 0x20);
        WarnText.Text = warnBare ? "? Bare letter/digit keys often clash with sim controls - Ctrl-combos or F-keys are safer." : "";
    }

    private void OnSave(object sender, RoutedEventArgs e)
    {
        // Persists the config; row edits, resets and presets are not written to storage until this
        // runs.
        _cfg.Save();
        Close();
    }
    
    private void OnResetDefaults(object sender, RoutedEventArgs e)
    {
        // Overwrites every binding with the values of a freshly constructed config, then redraws;
        // nothing is saved until OnSave.
        _cfg.CopyFrom(new KeyboardConfig());
        BuildRows();
    }

    private void OnG29Preset(object sender, RoutedEventArgs e)
    {
        // Replaces the config with the G29 preset in memory; as the message says, it is only kept
        // after Save.
        _cfg.ApplyG29Preset();
        BuildRows();
        WarnText.Text = "Logitech G29 defaults loaded! Buttons 0-3 mapped to Layouts. Click Save to keep.";
    }

    protected override void OnClosed(EventArgs e)
    {
        // Stops the polling timer so it no longer ticks against a closed window.
        _diTimer?.Stop();
        base.OnClosed(e);
    }
}
