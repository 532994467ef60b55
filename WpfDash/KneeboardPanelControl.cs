/*
 * Builds a WPF panel of eight sliders for the kneeboard's position, rotation and size, and keeps
 * them in step with the pose held in OpenKneeboard's settings through OkbSettings. Load reads the
 * file into the sliders under the _loading flag, so those changes are neither snapped nor written
 * back. Any other slider change restarts a 350 ms debounce timer whose tick calls Apply(false).
 * Apply converts the angle sliders from degrees to radians and writes the pose, then either
 * restarts OpenKneeboard (on an explicit Apply with the restart box ticked) or schedules a
 * recenter. A second timer recenters about 15 times a second while Follow head is on, and can also
 * drive the eye-height slider from the headset height.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;

namespace WpfDash;

/// <summary>
/// Edits the kneeboard pose stored in OpenKneeboard's settings file. Slider changes are written
/// automatically; optionally OpenKneeboard is recentered afterwards, or restarted on Apply so that it
/// picks the pose up. Reset puts OpenKneeboard's default pose back.
/// </summary>
public sealed class KneeboardPanelControl : UserControl
{
    private static readonly Brush Bg = new SolidColorBrush(Color.FromRgb(19, 26, 35));
    private static readonly Brush Fg = new SolidColorBrush(Color.FromRgb(215, 227, 239));
    private static readonly Brush Dim = new SolidColorBrush(Color.FromRgb(125, 143, 163));
    private static readonly Brush Accent = new SolidColorBrush(Color.FromRgb(56, 182, 255));
    private static readonly Brush BtnBg = new SolidColorBrush(Color.FromRgb(29, 40, 53));
    private static readonly Brush HoverBg = new SolidColorBrush(Color.FromRgb(39, 53, 69));

    private readonly Action<string> _flash;
    /// <summary>
    /// Each slider change stops and restarts this timer, so a drag produces one write once the
    /// value has been still for 350 ms, rather than one write per step.
    /// </summary>
    private readonly DispatcherTimer _debounce = new() { Interval = TimeSpan.FromMilliseconds(350) };
    /// <summary>
    /// 66 ms gives roughly 15 ticks a second; each tick recenters and, with + vertical on, also
    /// updates eye height.
    /// </summary>
    private readonly DispatcherTimer _follow = new() { Interval = TimeSpan.FromMilliseconds(66) };
    private readonly Slider _x, _y, _z, _rx, _ry, _rz, _w, _h;
    private readonly CheckBox _restart, _recenterAfter;
    private readonly ToggleButton _followBtn;
    private readonly TextBlock _status;
    /// <summary>
    /// True while Load copies file values into the sliders; it turns off both snapping and the
    /// debounced write in the slider handler.
    /// </summary>
    private bool _loading;
    private ToggleButton _vertBtn;
    private bool _programmatic;   // our own Value changes must not read as manual edits
    private double? _baseHeadY;    // head height at the moment follow was switched on; null until a pose is seen
    private double _baseEyeY;      // eye height at that same moment
    /// <summary>
    /// Eye height most recently pushed by FollowVertical, the reference point for its 1 cm
    /// deadband.
    /// </summary>
    private double _lastWrittenEyeY;
    private ToggleButton _snapBtn;

    // OpenKneeboard's default kneeboard pose, used by Reset.
    private const double DefX = 0.02;
    private const double DefY = -0.2;
    private const double DefZ = -0.3;
    /// <summary>
    /// Angles here are degrees, like the slider values; Apply turns them into radians when writing.
    /// </summary>
    private const double DefRX = -19d;
    private const double DefRY = 0d;
    private const double DefRZ = 1d;
    private const double DefW = 0.4;
    private const double DefH = 0.75;

    public KneeboardPanelControl(Action<string> flash)
    {
        _flash = flash;
        Background = Bg;

        var root = new StackPanel { Margin = new Thickness(8, 6, 8, 6) };
        Content = new Border
        {
            Background = Bg,
            BorderBrush = new SolidColorBrush(Color.FromRgb(34, 48, 63)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            Child = root,
        };

        root.Children.Add(new TextBlock { Text = "KNEEBOARD POSITION", Foreground = Accent, FontWeight = FontWeights.Bold, FontSize = 11,
            Margin = new Thickness(0, 0, 0, 4) });
        root.Children.Add(new TextBlock { Text = "Measured from your eyes at the last recenter (0,0,0). Recenter while seated in your driving position.",
            Foreground = Dim, FontSize = 10, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 4) });

        // Position sliders are in metres. The readouts treat positive X as right, positive Y as up
        // and negative Z as ahead of the eyes, and show a word instead of a length within 5 mm of
        // zero.
        _x = Row(root, "Left / right", -1.0, 1.0, 0.01, 0.0, v => Math.Abs(v) < 0.005 ? "centred" : Len(v) + (v > 0 ? " right" : " left"));
        _y = Row(root, "Eye height", -1.2, 0.6, 0.01, 0.0, v => Math.Abs(v) < 0.005 ? "at eye level" : Len(v) + (v > 0 ? " up" : " down"));
        _z = Row(root, "Forward", -1.5, 0.5, 0.01, 0.0, v => Math.Abs(v) < 0.005 ? "at your eyes" : v < 0 ? Len(v) + " ahead" : Len(v) + " back");
        // Angle sliders hold whole degrees in 1° steps, while the stored pose is in radians.
        _rx = Row(root, "Pitch", -90, 90, 1, 0.0, v => $"{v:0}°");
        _ry = Row(root, "Yaw", -180, 180, 1, 0.0, v => $"{v:0}°");
        _rz = Row(root, "Roll", -90, 90, 1, 0.0, v => $"{v:0}°");
        // OpenKneeboard's kneeboard default is 40 cm wide by 75 cm tall.
        _w = Row(root, "Width", 0.1, 1.5, 0.01, DefW, v => Len(v));
        _h = Row(root, "Height", 0.1, 1.5, 0.01, DefH, v => Len(v));

        var bar = new WrapPanel { Margin = new Thickness(0, 6, 0, 2) };
        bar.Children.Add(Btn("On / off", "Show or hide the kneeboard itself (OpenKneeboard TOGGLE_VISIBILITY) - park it after a layout tweak, bring it back when you want it.", (_, _) => { OkbRemote.ToggleVisibility(); Status("kneeboard toggled"); }));
        bar.Children.Add(Btn("Recenter", "Move the kneeboard's origin to where your head is right now (OpenKneeboard RECENTER_VR).", (_, _) => { OkbRemote.Recenter(); Status("recentered"); }));
        _followBtn = new ToggleButton
        {
            Content = "Follow head",
            Margin = new Thickness(0, 0, 4, 4), Padding = new Thickness(8, 2, 8, 2),
            Background = BtnBg, Foreground = Fg, BorderThickness = new Thickness(0),
            ToolTip = "Keeps recentering ~15x a second, so the kneeboard rides along with your head (position and yaw). Handy for a heads-up layout; turn it off for a knee-mounted one.",
        };
        // Checking starts the recenter timer and sets PassthroughConfig.Follow; unchecking stops
        // the timer and clears the flag.
        _followBtn.Checked += (_, _) => { _follow.Start(); PassthroughConfig.Follow = true; Status("following head - recentering 15x/s"); };
        _followBtn.Unchecked += (_, _) => { _follow.Stop(); PassthroughConfig.Follow = false; Status("follow off"); };
        bar.Children.Add(_followBtn);
        // Snap is on by default: every slider has its notch (position and angles dead centre, size
        // OpenKneeboard's default 40x75 cm) and the slider jumps onto it when it comes within ~3% of
        // the slider's range. The Reset button below puts OpenKneeboard's default pose back.
        _snapBtn = new ToggleButton
        {
            Content = "Snap",
            IsChecked = true,
            Margin = new Thickness(0, 0, 4, 4), Padding = new Thickness(8, 2, 8, 2),
            Background = BtnBg, Foreground = Fg, BorderThickness = new Thickness(0),
            ToolTip = "Sliders click to their notch (the tick mark: dead center for position and angles, OpenKneeboard's default for width and height) when you get close. Off = fully free.",
        };
        bar.Children.Add(_snapBtn);
        _vertBtn = new ToggleButton
        {
            Content = "+ vertical",
            Margin = new Thickness(0, 0, 4, 4), Padding = new Thickness(8, 2, 8, 2),
            Background = BtnBg, Foreground = Fg, BorderThickness = new Thickness(0),
            ToolTip = "Follow head also tracks height. OpenKneeboard's recenter only re-anchors yaw and horizontal position, so height is followed by writing the eye-height offset instead. Needs a SteamVR headset pose - it does nothing on the Meta runtime.",
        };
        // The height base is captured whenever + vertical is ticked, even if Follow head is off;
        // FollowVertical itself only runs from the follow timer.
        _vertBtn.Checked += (_, _) => { CaptureVerticalBase(); Status(VrPose.Available ? "following height too" : $"no headset pose - {VrPose.Status}"); };
        _vertBtn.Unchecked += (_, _) => Status("height follow off");
        bar.Children.Add(_vertBtn);
        StyleToggle(_followBtn);
        StyleToggle(_snapBtn);
        StyleToggle(_vertBtn);
        bar.Children.Add(Btn("Apply", "Write the pose to OpenKneeboard's settings now (also happens automatically as you drag).", (_, _) => Apply(true)));
        bar.Children.Add(Btn("Reload", "Read the pose back from OpenKneeboard's settings file.", (_, _) => Load()));
        bar.Children.Add(Btn("Reset sliders", "Put every slider back to its notch - centred position and angles, OpenKneeboard's default 40 x 75 cm size - and write that pose. Use this when you have dragged the kneeboard somewhere you cannot find it any more.", (_, _) => ResetSliders()));
        bar.Children.Add(Btn("Original", "Restore the settings file exactly as it was before RaceVisor first changed it.", (_, _) =>
        {
            // After a successful restore the sliders are reloaded from the restored file, and
            // OpenKneeboard is restarted only if the restart box is ticked.
            if (OkbSettings.RestoreOriginal()) { Load(); Status("original settings restored" + (_restart.IsChecked == true ? " - restarting OpenKneeboard" : "")); if (_restart.IsChecked == true) OkbSettings.Restart(); }
            else Status("no backup to restore");
        }));
        root.Children.Add(bar);

        _recenterAfter = new CheckBox
        {
            Content = "Recenter after each change (makes the new pose take effect at once)",
            IsChecked = true, Foreground = Dim, FontSize = 10, Margin = new Thickness(0, 4, 0, 2),
        };
        root.Children.Add(_recenterAfter);
        _restart = new CheckBox
        {
            Content = "Restart OpenKneeboard on Apply (ON: OpenKneeboard only reads the pose when it starts)",
            IsChecked = true, Foreground = Dim, FontSize = 10, Margin = new Thickness(0, 2, 0, 2),
            ToolTip = "OpenKneeboard loads the kneeboard pose once, at startup, and ignores the settings file afterwards - so a slider drag changes nothing until it restarts. Leave this ON and set your pose BEFORE launching the sim: OpenKneeboard injects into the game at launch, so restarting it mid-session leaves you with no kneeboard until the sim restarts too.",
        };
        root.Children.Add(_restart);
        root.Children.Add(new TextBlock { Text = "OpenKneeboard reads this pose only when it starts. Set it before you launch the sim - restarting OpenKneeboard while the sim is running leaves you with no kneeboard until the sim restarts.",
            Foreground = Dim, FontSize = 10, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 2) });
        _status = new TextBlock { Foreground = Dim, FontSize = 10, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 0) };
        root.Children.Add(_status);

        // One-shot: the tick stops its own timer before writing, so an idle panel does not keep
        // rewriting the file.
        _debounce.Tick += (_, _) => { _debounce.Stop(); Apply(false); };
        // Height follow rides on this same timer, so it only runs while Follow head is also on.
        _follow.Tick += (_, _) => { OkbRemote.Recenter(); if (_vertBtn?.IsChecked == true) FollowVertical(); };
        // Fills the sliders from the settings file as the last construction step, once every
        // control the handlers touch exists.
        Load();
    }

    /// <summary>
    /// Reads false while _snapBtn is still null, because the slider rows and their handlers are
    /// created earlier in the constructor.
    /// </summary>
    private bool Snap => _snapBtn?.IsChecked == true;

    // One labelled slider row with a tick mark at its notch. Width and height have their notch at
    // OpenKneeboard's default size, everything else at zero.
    private Slider Row(Panel parent, string name, double min, double max, double step, double notch, Func<double, string> fmt)
    {
        // Three columns: a fixed 78 px label, the slider taking the remaining width, and a fixed
        // 112 px readout.
        var row = new Grid { Margin = new Thickness(0, 1, 0, 1) };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(78) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(112) });
        var label = new TextBlock { Text = name, Foreground = Dim, FontSize = 11, VerticalAlignment = VerticalAlignment.Center };
        var val = new TextBlock { Foreground = Fg, FontSize = 11, VerticalAlignment = VerticalAlignment.Center, TextAlignment = TextAlignment.Right };
        var slider = new Slider
        {
            Minimum = min, Maximum = max, SmallChange = step, LargeChange = step * 10,
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(4, 0, 6, 0),
            Ticks = new DoubleCollection { notch },
            TickPlacement = TickPlacement.BottomRight,
            ToolTip = $"Notch at {fmt(notch)} - Snap makes the slider click to it",
        };
        // Snap: while the slider is moving, pull the Value onto the notch whenever it lands within
        // ~3% of the slider's range of it.
        slider.ValueChanged += (_, e) =>
        {
            // Snap window example: on Left / right (range 2 m) the window is 0.06 m, so a drag to
            // 0.04 becomes 0. On Width (range 1.4 m) it is 0.042 m, so 0.43 becomes the 0.40
            // notch. Setting Value re-enters this handler with NewValue equal to the notch, and
            // that second pass updates the readout and the debounce.
            if (Snap && !_loading && !_programmatic && e.NewValue != notch && Math.Abs(e.NewValue - notch) < (max - min) * 0.03)
            { slider.Value = notch; return; }
            // The readout updates even during Load; only the write is skipped then.
            val.Text = fmt(e.NewValue);
            if (_loading) return;
            // Code-driven changes such as a reset or height follow also reach here, since only
            // _loading skips the debounce.
            _debounce.Stop();
            _debounce.Start();
        };
        Grid.SetColumn(label, 0); Grid.SetColumn(slider, 1); Grid.SetColumn(val, 2);
        row.Children.Add(label); row.Children.Add(slider); row.Children.Add(val);
        parent.Children.Add(row);
        return slider;
    }

    /// <summary>
    /// Replaces ToggleButton's default chrome with a rounded Border whose background is
    /// template-bound, so the Background that Paint sets in StyleToggle is what shows.
    /// </summary>
    private static ControlTemplate FlatToggleTemplate()
    {
        var border = new FrameworkElementFactory(typeof(Border));
        border.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(BackgroundProperty));
        border.SetValue(Border.CornerRadiusProperty, new CornerRadius(3));
        border.SetValue(Border.PaddingProperty, new Thickness(8, 2, 8, 2));
        var content = new FrameworkElementFactory(typeof(ContentPresenter));
        content.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        content.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        border.AppendChild(content);
        return new ControlTemplate(typeof(ToggleButton)) { VisualTree = border };
    }

    private void StyleToggle(ToggleButton t)
    {
        t.Template = FlatToggleTemplate();
        // Colours the toggle from its checked state: accent background with bold black text when
        // on, the normal button look when off.
        void Paint()
        {
            bool on = t.IsChecked == true;
            t.Background = on ? Accent : BtnBg;
            t.Foreground = on ? Brushes.Black : Fg;
            t.FontWeight = on ? FontWeights.Bold : FontWeights.Normal;
        }
        t.Checked += (_, _) => Paint();
        t.Unchecked += (_, _) => Paint();
        // Runs once now so toggles that start checked, like Snap, are painted as on from the
        // beginning.
        Paint();
    }

    private static Button Btn(string text, string tip, RoutedEventHandler onClick)
    {
        var b = new Button
        {
            Content = text,
            Margin = new Thickness(0, 0, 4, 4), Padding = new Thickness(8, 2, 8, 2),
            BorderThickness = new Thickness(0),
            ToolTip = tip,
            Cursor = System.Windows.Input.Cursors.Hand,
            Template = FlatChrome.FlatTemplate(typeof(Button)),
        };
        // A per-button style supplies the normal, hover and disabled colours through setters and
        // triggers; FlatChrome provides the template and the disabled colours.
        var style = new Style(typeof(Button));
        style.Setters.Add(new Setter(Control.BackgroundProperty, BtnBg));
        style.Setters.Add(new Setter(Control.ForegroundProperty, Fg));
        var hover = new Trigger { Property = IsMouseOverProperty, Value = true };
        hover.Setters.Add(new Setter(Control.BackgroundProperty, HoverBg));
        style.Triggers.Add(hover);
        var disabledTrigger = new Trigger { Property = IsEnabledProperty, Value = false };
        disabledTrigger.Setters.Add(new Setter(Control.BackgroundProperty, FlatChrome.DisabledBg));
        disabledTrigger.Setters.Add(new Setter(Control.ForegroundProperty, FlatChrome.DisabledFg));
        style.Triggers.Add(disabledTrigger);
        b.Style = style;
        b.Click += onClick;
        return b;
    }

    private void Status(string s) => _status.Text = s;

    // ---- height follow: head height + a fixed eye-height offset ---------------------------------
    // Capture the head height and the eye-height value at the instant follow is switched on, then
    // from there write  eyeY = baseEyeY + (currentHeadY - baseHeadY), clamped to the slider's range.
    // It keeps whatever eye-height offset the driver set, instead of snapping to 0.

    private void CaptureVerticalBase()
    {
        // HeadY may be null without a headset pose; FollowVertical then adopts the first height it
        // sees as the base.
        _baseHeadY = VrPose.HeadY;
        _baseEyeY = _y.Value;
        _lastWrittenEyeY = _y.Value;
    }

    private void FollowVertical()
    {
        if (VrPose.HeadY is not { } headY) return;   // no headset pose (Meta runtime) - leave it alone
        _baseHeadY ??= headY;                        // the pose came later: its first height is the base
        // Example: base head 1.20 m, base eye -0.20 m and head now 1.30 m give eyeY -0.10. The
        // clamp keeps the result within the slider's -1.2 to 0.6.
        double eyeY = Math.Clamp(_baseEyeY + (headY - _baseHeadY.Value), _y.Minimum, _y.Maximum);
        if (Math.Abs(eyeY - _lastWrittenEyeY) < 0.01) return;   // 1 cm deadband
        _lastWrittenEyeY = eyeY;
        _programmatic = true;            // the slider move is code, not a manual nudge
        // Assigning the slider still fires its handler, which restarts the debounce timer, so the
        // new height reaches the file through Apply(false).
        try { _y.Value = eyeY; }
        finally { _programmatic = false; }
    }

    public void Load()
    {
        // Set before reading, so the value assignments below neither snap nor trigger a write. The
        // finally clears it on every path, including the missing-file return.
        _loading = true;
        try
        {
            var p = OkbSettings.Read();
            if (p is null) { Status("OpenKneeboard settings not found - run OpenKneeboard once first"); return; }
            _x.Value = p.X; _y.Value = p.EyeY; _z.Value = p.Z;
            // Stored angles are radians; for example, 0.5236 rad becomes 30°. A value outside a
            // slider's range is coerced by the Slider to its nearer end.
            _rx.Value = p.RX * 180 / Math.PI; _ry.Value = p.RY * 180 / Math.PI; _rz.Value = p.RZ * 180 / Math.PI;
            _w.Value = p.Width; _h.Value = p.Height;
            Status("loaded from " + Path.GetFileName(OkbSettings.ViewsFile) + (OkbSettings.HasBackup ? " (original backed up)" : ""));
        }
        finally { _loading = false; }
    }

    private bool Apply(bool explicitApply)
    {
        // Angles go back from slider degrees to radians, the inverse of Load; for example, the
        // default pitch of -19° becomes about -0.3316 rad.
        bool ok = OkbSettings.Write(new OkbSettings.Pose(
            _x.Value, _y.Value, _z.Value,
            _rx.Value * Math.PI / 180, _ry.Value * Math.PI / 180, _rz.Value * Math.PI / 180,
            _w.Value, _h.Value));
        if (!ok) { Status("could not write OpenKneeboard settings"); return false; }
        // Only an explicit Apply can restart OpenKneeboard, and that branch returns before any
        // recenter is scheduled.
        if (explicitApply && _restart.IsChecked == true)
        {
            Status(OkbSettings.Restart() ? "written - OpenKneeboard restarting (kneeboard back in a few seconds)" : "written - could not restart OpenKneeboard");
            _flash("kneeboard pose applied, OpenKneeboard restarting");
            return true;
        }
        if (_recenterAfter.IsChecked == true)
        {
            // Recenter a moment after the file has been written.
            var t = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
            t.Tick += (_, _) => { t.Stop(); OkbRemote.Recenter(); };
            t.Start();
        }
        // The status says whether the write was a button press or a debounced drag, and whether a
        // recenter is pending.
        Status((explicitApply ? "written to OpenKneeboard settings" : "written (auto)") + (_recenterAfter.IsChecked == true ? " + recenter" : ""));
        return true;
    }

    // Every slider back to OpenKneeboard's default kneeboard pose, including its 40 x 75 cm size,
    // then written via Apply(true) - the recovery when the kneeboard has been dragged out of sight.
    private void ResetSliders()
    {
        _programmatic = true;            // every slider write below is code, not a manual edit
        try
        {
            // These writes still restart the debounce timer, so an Apply(false) follows about 350
            // ms after the explicit write below.
            _x.Value = DefX;
            _y.Value = DefY;
            _z.Value = DefZ;
            _rx.Value = DefRX;
            _ry.Value = DefRY;
            _rz.Value = DefRZ;
            // OpenKneeboard's own default kneeboard size (40 x 75 cm).
            _w.Value = DefW; _h.Value = DefH;
        }
        finally { _programmatic = false; }
        if (!Apply(true)) return;   // keep the write failure on show
        Status("sliders reset to OpenKneeboard's default pose");
        _flash("kneeboard sliders reset");
    }

    private static string Len(double metres)
    {
        // The sign is dropped here and callers add the direction word. Example: 0.75 m is 75 cm
        // and 29.53 in, which rounds to 30 in and prints "75 cm / 2 ft 6 in". Under 12 in the
        // inches print with one decimal, so 0.3 m gives "30 cm / 11.8 in".
        double cm = Math.Abs(metres) * 100;
        double inches = Math.Abs(metres) * 39.3700787;
        string ft = inches < 12 ? $"{inches:0.#} in" : $"{Math.Floor(Math.Round(inches) / 12):0} ft {Math.Round(inches) % 12:0} in";
        return $"{cm:0} cm / {ft}";
    }

    public void Shutdown()
    {
        // A pending debounced write is dropped, and follow recentering ends along with it.
        _debounce.Stop();
        _follow.Stop();
    }
}
