/*
 * Edits one dashboard widget live from a dialog. The constructor copies the widget's current
 * values into the controls, clamping each one into its slider's range, and shows only the panels
 * that fit the widget's type. Each change handler writes straight back into that same widget
 * object, so the dashboard shows edits while the dialog is still open. A clone taken at
 * construction, plus clones of any other widgets changed by apply-to-all, lets OnClosed roll
 * everything back unless Done or Delete set a flag first. The _ready flag and several per-section
 * loading flags stop handlers from writing while code, not the user, is setting control values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace WpfDash;

public partial class WidgetPropertiesWindow : Window
{
    /// <summary>
    /// The widget edited in place. Every handler changes this instance directly rather than a
    /// working copy, which is why cancelling needs the snapshot in _before.
    /// </summary>
    private readonly Widget _w;
    /// <summary>
    /// Stays false until the constructor has filled every control. Setting a slider's Value or a
    /// checkbox's IsChecked from code raises the same events as a user change. Without this guard,
    /// an early OnChanged would read sliders that are not loaded yet and write their defaults into
    /// the widget.
    /// </summary>
    private bool _ready;
    /// <summary>
    /// Clone taken before any control is touched. OnClosed copies from it when the dialog is closed
    /// without Done or Delete.
    /// </summary>
    private readonly Widget _before;
    /// <summary>
    /// Set only by Done. Together with DeleteRequested, it tells OnClosed to keep the edits instead
    /// of restoring.
    /// </summary>
    private bool _saved;
    /// <summary>
    /// Pre-dialog state of other layout widgets changed by apply-to-all, keyed by the live
    /// instance. Only the first snapshot per widget is stored, so several clicks still roll back to
    /// the state from before the dialog opened.
    /// </summary>
    private readonly Dictionary<Widget, Widget> _othersBefore = new();
    /// <summary>
    /// Layout that apply-to-all walks. It is null when the one-argument constructor is used, and
    /// then that button only shows a message.
    /// </summary>
    private readonly WidgetLayout? _layout;
    /// <summary>
    /// True while the constructor sets both shadow sliders, so OnShadowChanged does not write
    /// half-loaded angle and distance pairs.
    /// </summary>
    private bool _shadowLoading;
    /// <summary>
    /// True while the constructor sets the over-rev slider, so the Auto mapping in
    /// OnRpmOverRevPctChanged is not applied during loading.
    /// </summary>
    private bool _overRevLoading;

    /// <summary>
    /// Set by Delete just before closing. OnClosed then skips the restore, and code holding the
    /// window can read the flag after it closes.
    /// </summary>
    public bool DeleteRequested { get; private set; }

    /// <summary>
    /// Same as the two-argument form with no layout, so apply-to-all is unavailable.
    /// </summary>
    public WidgetPropertiesWindow(Widget w) : this(w, null) { }

    public WidgetPropertiesWindow(Widget w, WidgetLayout? layout)
    {
        // Creates the XAML controls. Values set in XAML can already raise change events here,
        // which is why several handlers check label controls for null before using them.
        InitializeComponent();
        // never taller than the screen (small laptops / tiny @2x UI)
        MaxHeight = SystemParameters.WorkArea.Height - 24;
        _w = w;
        _layout = layout;
        // Snapshot is taken before any control assignment, so it holds the widget exactly as
        // passed in.
        _before = w.Clone();
        // Falls back to the enum name when the widget has no label.
        TitleText.Text = (w.Label ?? w.Type.ToString()).ToUpperInvariant();

        OpacitySlider.Value = w.Opacity;
        BgSlider.Value = w.BackgroundOpacity;
        FontSlider.Value = w.FontScale;
        AccentBox.Text = w.AccentColor;
        // font picker: default + every installed font (alphabetical)
        FontBox.Items.Add("Default (Segoe UI)");
        foreach (var fam in System.Windows.Media.Fonts.SystemFontFamilies
                     .Select(f => f.Source).OrderBy(s => s, StringComparer.OrdinalIgnoreCase))
            FontBox.Items.Add(fam);
        // An empty FontFamily selects index 0. A stored family that is not installed gives IndexOf
        // -1, and Math.Max turns that into 0, so the picker shows the default rather than no
        // selection.
        FontBox.SelectedIndex = string.IsNullOrWhiteSpace(w.FontFamily) ? 0
            : Math.Max(0, FontBox.Items.IndexOf(w.FontFamily));
        TextOutlineBox.IsChecked = w.TextOutline;
        OutlineColorBox.Text = w.TextOutlineColor;
        // Out-of-range stored values are clamped only for display. For example, a stored width of
        // 0.2 shows as 0.14, while the widget keeps 0.2 until the user moves the slider, because
        // the handler ignores changes before _ready. The same applies to every clamp below.
        OutlineWidthSlider.Value = Math.Clamp(w.TextOutlineWidth, 0.02, 0.14);
        BorderlessBox.IsChecked = w.Borderless;
        ShadowBox.IsChecked = w.ShowShadow;
        // Angle is clamped to 0–359 and distance to 0–30 while the flag keeps OnShadowChanged out.
        _shadowLoading = true;
        ShadowAngleSlider.Value = Math.Clamp(w.ShadowAngle, 0, 359);
        ShadowDistSlider.Value = Math.Clamp(w.ShadowDistance, 0, 30);
        _shadowLoading = false;
        // Labels are filled directly here because OnShadowChanged returned early while loading.
        UpdateShadowLabels();

        if (w.Type == WidgetType.TrackMap)
        {
            MapPanel.Visibility = Visibility.Visible;
            MapRotateBox.IsChecked = w.MapRotate;
            MapChaseBox.IsChecked = w.MapChase;
            MapFocusSelBox.IsChecked = w.MapFocusSelected;
            MapZoomSlider.Value = Math.Clamp(w.MapZoom, 1.0, 6.0);
        }
        // The three spotter types share one panel. The extra status rows appear only for
        // SpotterStatus.
        if (w.Type is WidgetType.SpotterLeft or WidgetType.SpotterRight or WidgetType.SpotterStatus)
        {
            SpotterPanel.Visibility = Visibility.Visible;
            SpotStatusRows.Visibility = w.Type == WidgetType.SpotterStatus
                ? Visibility.Visible : Visibility.Collapsed;
            SpotHoldSlider.Value = Math.Clamp(w.SpotterHoldSec, 0, 2);
            SpotNoTextBox.IsChecked = w.SpotterNoText;
            SpotDelaySlider.Value = Math.Clamp(w.SpotterClearDelaySec, 0, 3);
            SpotRangeSlider.Value = Math.Clamp(w.SpotterClearRangeM, 0, 30);
        }
        // RPM-style widgets get the flash options. The over-rev checkbox is shown only for the
        // horizontal and vertical gauges.
        if (w.Type == WidgetType.RpmGaugeHorizontal || w.Type == WidgetType.RpmGaugeVertical || w.Type == WidgetType.RPM
            || w.Type == WidgetType.ShiftLightIndicator || w.Type == WidgetType.GearRpm)
        {
            RpmFlashPanel.Visibility = Visibility.Visible;
            RpmFlashBox.IsChecked = w.RpmFlash;
            RpmOverRevBox.IsChecked = w.RpmOverRevLight;
            _overRevLoading = true;
            // Example: a stored 0 or a negative value (Auto) puts the slider at 49.
            // UpdateOverRevLabel shows that as "Auto", and OnRpmOverRevPctChanged writes it back
            // as 0. A stored 130 is shown as 120.
            RpmOverRevPctSlider.Value = w.RpmOverRevPct <= 0 ? 49 // below 50 = Auto
                : Math.Clamp(w.RpmOverRevPct, 50, 120);
            _overRevLoading = false;
            UpdateOverRevLabel();
            RpmOverRevBox.Visibility = w.Type is WidgetType.RpmGaugeHorizontal or WidgetType.RpmGaugeVertical ? Visibility.Visible : Visibility.Collapsed;
        }
        // Same type list as the block above, this time for the peak-hold options.
        if (w.Type == WidgetType.RpmGaugeHorizontal || w.Type == WidgetType.RpmGaugeVertical || w.Type == WidgetType.RPM
            || w.Type == WidgetType.ShiftLightIndicator || w.Type == WidgetType.GearRpm)
        {
            RpmPeakPanel.Visibility = Visibility.Visible;
            // The combo index is used as the RpmPeakMode value, so the combo's item order must
            // follow the enum order. OnRpmPeakChanged casts back the same way.
            RpmPeakBox.SelectedIndex = (int)w.RpmPeak;
            RpmPeakSecSlider.Value = Math.Clamp(w.RpmPeakHoldSec, 0.5, 10);
            RpmPeakMinSlider.Value = Math.Clamp(w.RpmPeakMinPct, 0, 100);
        }
        // Steering bar types are grouped here because they appear in three of the sections below.
        bool steerBars = w.Type is WidgetType.SteeringBar or WidgetType.SteerGForceBar;
        if (steerBars || w.Type is WidgetType.Inputs or WidgetType.SteeringWheel)
        {
            SteerPanel.Visibility = Visibility.Visible;
            SteerInvertBox.IsChecked = w.SteerInvert;
        }
        // Both steering bar types show the bar rows. The swap checkbox and gradient-lane row are
        // visible only for SteerGForceBar.
        if (steerBars)
        {
            // Swap and lane rows are the steering-bar options only.
            bool barOpts = w.Type == WidgetType.SteerGForceBar;
            SteerBarRows.Visibility = Visibility.Visible;
            SteerSwapBox.Visibility = SteerGradRow.Visibility = barOpts ? Visibility.Visible : Visibility.Collapsed;
            SteerSwapBox.IsChecked = w.SteerGSwap;
            SteerAutoBox.IsChecked = w.SteerAutoScale;
            // The range slider is disabled while auto-scale is on. OnSteerBarChanged keeps this in
            // step when the checkbox changes.
            SteerRangeSlider.IsEnabled = !w.SteerAutoScale;
            SteerRangeSlider.Value = Math.Clamp(w.SteerRangeDeg, 30, 900);
            SteerGradLanesBox.SelectedIndex = Math.Clamp(w.BarGradientLanes, 0, 2);
        }
        // All G-force types share one panel, including SteerGForceBar. The circle-only rows are
        // shown just for GForce.
        if (w.Type == WidgetType.GForce || w.Type is WidgetType.BrakeGForceBar or WidgetType.ThrottleGForceBar
            or WidgetType.GForceLongBar or WidgetType.GForceLatBar || w.Type == WidgetType.SteerGForceBar)
        {
            GDotSlider.Value = Math.Clamp(w.GDotSize, 0.5, 4);
            // longitudinal inversion is not offered on the steering bar
            GInvLongBox.Visibility = w.Type == WidgetType.SteerGForceBar ? Visibility.Collapsed : Visibility.Visible;
            GForcePanel.Visibility = Visibility.Visible;
            GCircleOnlyRows.Visibility = w.Type == WidgetType.GForce ? Visibility.Visible : Visibility.Collapsed;
            GLockHBox.IsChecked = w.GLockHorizontal;
            GLockVBox.IsChecked = w.GLockVertical;
            GTrailBox.IsChecked = w.GTrail;
            GPeakBox.IsChecked = w.GPeakHold;
            GPeakSecSlider.Value = Math.Clamp(w.GPeakHoldSec, 1, 30);
            GInvLongBox.IsChecked = w.GInvertLong;
            GInvLatBox.IsChecked = w.GInvertLat;
            GAutoBox.IsChecked = w.GAutoScale;
            GRangeSlider.IsEnabled = !w.GAutoScale;
            GRangeSlider.Value = Math.Clamp(w.GRange, 1, 5);
            GSmoothSlider.Value = Math.Clamp(w.GSmoothing, 0, 0.9);
        }
        // Both scale sliders are limited to 0.5–2.5. The leave threshold allows up to 20 m,
        // against 15 m for enter.
        if (w.Type == WidgetType.Radar)
        {
            RadarPanel.Visibility = Visibility.Visible;
            RadarWSlider.Value = Math.Clamp(w.RadarScaleX, 0.5, 2.5);
            RadarHSlider.Value = Math.Clamp(w.RadarScaleY, 0.5, 2.5);
            RadarEnterSlider.Value = Math.Clamp(w.RadarEnterThreshold, 3, 15);
            RadarLeaveSlider.Value = Math.Clamp(w.RadarLeaveThreshold, 3, 20);
            RadarSwapBox.IsChecked = w.RadarSwapSides;
        }
        // Type groups used below. Pedals and G bars get orientation and invert controls, and RPM
        // bar types share the bars panel with Inputs.
        bool pedalish = w.Type is WidgetType.Clutch or WidgetType.Brake or WidgetType.Throttle;
        bool barish = w.Type is WidgetType.ThrottleGForceBar or WidgetType.BrakeGForceBar or WidgetType.GForceLongBar
            or WidgetType.GForceLatBar;
        bool rpmBarish = w.Type is WidgetType.RpmGaugeHorizontal or WidgetType.RpmGaugeVertical
            || w.Type == WidgetType.GearRpm;
        // For GearRpm, the tick row, the tick-label checkbox and the gradient colour row are
        // hidden, whichever panels end up visible.
        BarTickRow.Visibility = BarTickLabelBox.Visibility = BarGradColorRow.Visibility =
            w.Type == WidgetType.GearRpm ? Visibility.Collapsed : Visibility.Visible;
        // RPM bar types and Inputs load the bars panel here. The other bar-like types load it in
        // the next block; the two groups do not overlap.
        if (rpmBarish || w.Type == WidgetType.Inputs)
        {
            BarsPanel.Visibility = Visibility.Visible;
            _barLoading = true;
            BarTickSlider.Value = Math.Clamp(w.BarTicks, 0, 50);
            BarTickLabelBox.IsChecked = w.BarTickLabels;
            // For RPM types the gradient checkbox means the opposite of RpmFlatFill. A checked box
            // means RpmFlatFill is false. OnBarChanged maps it back the same way.
            BarGradientBox.IsChecked = rpmBarish ? !w.RpmFlatFill : w.BarGradient;
            BarGradFixedBox.IsChecked = w.BarGradientFixed;
            SelectByTag(BarGradColorBox, w.BarGradientColor ?? "");
            BarGradColorBox.IsEnabled = !rpmBarish; // RPM palette is fixed
            _barLoading = false;
            UpdateBarTickLabel();
        }
        // Pedals, G bars and steering bars get orientation, reverse fill and the bars panel. The
        // invert checkbox inside is visible only for pedals.
        if (pedalish || barish || steerBars)
        {
            OrientationPanel.Visibility = Visibility.Visible;
            // Example: an Orientation value of 1 selects index 0. OnOrientationChanged adds the 1
            // back. A value of 0 gives index -1, which leaves the combo with no selection.
            OrientationBox.SelectedIndex = (int)w.Orientation - 1; // the combo has no Auto
            PedalInvertPanel.Visibility = Visibility.Visible;
            PedalInvertBox.Visibility = pedalish ? Visibility.Visible : Visibility.Collapsed;
            PedalInvertBox.IsChecked = w.PedalInvert;
            ReverseFillBox.IsChecked = w.ReverseFill;
            BarsPanel.Visibility = Visibility.Visible;
            _barLoading = true;
            BarTickSlider.Value = Math.Clamp(w.BarTicks, 0, 50);
            BarTickLabelBox.IsChecked = w.BarTickLabels;
            BarGradientBox.IsChecked = w.BarGradient;
            BarGradFixedBox.IsChecked = w.BarGradientFixed;
            SelectByTag(BarGradColorBox, w.BarGradientColor ?? "");
            _barLoading = false;
            UpdateBarTickLabel();
        }
        if (pedalish)
        {
            PedalFlashPanel.Visibility = Visibility.Visible;
            PedalFlashBox.IsChecked = w.PedalFlash;
            PedalFlashSlider.Value = Math.Clamp(w.PedalFlashPct, 1, 100);
        }
        _rotLoading = true;
        // Wraps any angle into 0–360. For example, -90 gives ((-90 % 360) + 360) % 360 = 270, and
        // 450 gives 90.
        RotSlider.Value = ((w.Rotation % 360) + 360) % 360;
        // snap = rotation step in degrees; below 1 = free
        SelectByTag(RotSnapBox, ((int)Math.Round(w.RotationSnap)).ToString());
        _rotLoading = false;
        // Label is written here because OnRotationChanged returned early while _rotLoading was
        // set.
        RotValue.Text = $"{RotSlider.Value:0}°";
        // The window list is enumerated only for portal widgets, since FillPortalList queries the
        // open windows.
        if (w.Type == WidgetType.WindowPortal) { PortalPanel.Visibility = Visibility.Visible; FillPortalList(); }
        if (w.Type == WidgetType.PitPlanner)
        {
            PitPanel.Visibility = Visibility.Visible;
            PitReserveSlider.Value = Math.Clamp(w.PitReserveLaps, 0, 5);
            // Shown with one decimal, matching the rounding OnPitReserveChanged applies.
            PitReserveValue.Text = $"{PitReserveSlider.Value:0.0} laps";
        }
        if (w.Type == WidgetType.IconBar)
        {
            IconsPanel.Visibility = Visibility.Visible;
            LaunchersBox.Text = w.Launchers ?? "";
            // The comma list is split with empty entries removed and each entry trimmed. For
            // example, "a, b,,c" becomes {a, b, c}. Each catalog key then starts checked if it is
            // in this set.
            var chosen = new HashSet<string>((w.IconSet ?? "")
                .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
            foreach (var (key, label) in DashRenderer.IconCatalog)
            {
                var cb = new CheckBox
                {
                    Content = label, Tag = key, IsChecked = chosen.Contains(key),
                    Foreground = System.Windows.Media.Brushes.White, Margin = new Thickness(0, 2, 0, 2)
                };
                // Any click rebuilds the whole IconSet from every checkbox, not just the one
                // clicked.
                cb.Click += (_, _) => RebuildIconSet();
                IconChecks.Children.Add(cb);
            }
        }
        // From here on, handlers write into _w.
        _ready = true;
        // The three main slider labels are filled once here, because OnChanged returned early
        // while loading.
        UpdateLabels();
    }

    // ── Launchers editor (one per line: Name | path) ──────────────────
    private void OnLaunchersChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        // Stores the raw text unchanged. The text is parsed into entries only by
        // Widget.ParseLaunchers, which the import below also uses.
        if (_ready) _w.Launchers = LaunchersBox.Text;
    }

    private void OnLauncherBrowse(object sender, RoutedEventArgs e)
    {
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Pick an app, script, shortcut or file to launch from the Icon Bar",
            Filter = "Apps, scripts, shortcuts (*.exe;*.bat;*.cmd;*.ps1;*.lnk;*.url)|*.exe;*.bat;*.cmd;*.ps1;*.lnk;*.url|All files (*.*)|*.*",
        };
        // A cancelled or closed file dialog leaves the list untouched.
        if (dlg.ShowDialog(this) != true) return;
        var name = System.IO.Path.GetFileNameWithoutExtension(dlg.FileName);
        // Appends a new "Name | path" line. Example: an empty box gives "\ntool |
        // C:\Tools\tool.exe", and TrimStart drops the leading newline. Setting Text fires
        // OnLaunchersChanged, which stores the result in the widget.
        LaunchersBox.Text = (LaunchersBox.Text.TrimEnd() + "\n" + name + " | " + dlg.FileName).TrimStart();
    }

    /// <summary>Pull exe/shortcut entries from FloDee's settings.json into the launcher list -
    /// FloDee folders (PWAs) are skipped since we can't launch those.</summary>
    private void OnLauncherImportFloDee(object sender, RoutedEventArgs e)
    {
        // Any failure, such as an unreadable file, malformed JSON or a root that is not an object
        // (TryGetProperty then throws), is caught and shown as a message. The launcher box is only
        // changed at the very end, after every item has been read.
        try
        {
            // Looks for settings.json in a fixed folder under the user's roaming AppData.
            var path = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "FloDee", "settings.json");
            if (!System.IO.File.Exists(path))
            {
                MessageBox.Show("FloDee's settings were not found on this PC (AppData\\Roaming\\FloDee\\settings.json).",
                    "Import FloDee shortcuts");
                return;
            }
            // The using statement disposes the JsonDocument, returning its pooled buffers, when
            // the method exits.
            using var doc = System.Text.Json.JsonDocument.Parse(System.IO.File.ReadAllText(path));
            // Expects a root object holding an array. A missing property, or one that is not an
            // array, ends the import with a message.
            if (!doc.RootElement.TryGetProperty("UserGridItems", out var items)
                || items.ValueKind != System.Text.Json.JsonValueKind.Array)
            {
                MessageBox.Show("No user grid items in FloDee's settings.", "Import FloDee shortcuts");
                return;
            }
            // Paths already in the box are compared case-insensitively. Adding to this set below
            // also drops duplicates inside the imported list itself.
            var existing = new HashSet<string>(Widget.ParseLaunchers(LaunchersBox.Text).Select(l => l.Path),
                StringComparer.OrdinalIgnoreCase);
            var added = new List<string>();
            foreach (var item in items.EnumerateArray())
            {
                // Array items that are not strings become null and are skipped by the next check.
                var p = item.ValueKind == System.Text.Json.JsonValueKind.String ? item.GetString() : null;
                // Blank entries and paths that exist as directories are skipped, so only file
                // entries remain.
                if (string.IsNullOrWhiteSpace(p) || System.IO.Directory.Exists(p)) continue; // FloDee folder/shortcut
                // The extension is lowercased before the check, so "C:\x\Tool.EXE" passes as
                // ".exe". The allowed list matches the browse dialog's first filter.
                if (System.IO.Path.GetExtension(p).ToLowerInvariant() is not
                    (".exe" or ".lnk" or ".bat" or ".cmd" or ".ps1" or ".url")) continue;
                // Add returns false for a path already present, so each path is added at most
                // once.
                if (!existing.Add(p)) continue;
                added.Add(System.IO.Path.GetFileNameWithoutExtension(p) + " | " + p);
            }
            if (added.Count == 0)
            {
                MessageBox.Show("Nothing new to import - every FloDee app is already here "
                    + "(folders are skipped).", "Import FloDee shortcuts");
                return;
            }
            // Uses the same append-then-TrimStart pattern as the browse button. Setting Text also
            // stores the result through OnLaunchersChanged.
            LaunchersBox.Text = (LaunchersBox.Text.TrimEnd() + "\n" + string.Join("\n", added)).TrimStart();
            MessageBox.Show($"Imported {added.Count} FloDee shortcut(s). Delete the lines you don't want on this bar.",
                "Import FloDee shortcuts");
        }
        catch (Exception ex)
        {
            MessageBox.Show("Import failed: " + ex.Message, "Import FloDee shortcuts");
        }
    }

    // ── Window portal ─────────────────────────────────────────────────
    private void FillPortalList()
    {
        // Rebuilds the title list from the currently open windows. This runs on load and on every
        // refresh.
        PortalBox.Items.Clear();
        foreach (var win in WindowPortalCapture.ListWindows())
            PortalBox.Items.Add(win.Title);
        // Text is set after the list is filled, so the editable combo shows the stored title even
        // when no open window has it.
        PortalBox.Text = _w.PortalWindow ?? "";
        // The crop edges are multiplied by 100 to land on the 0–100 percent sliders. _cropLoading
        // matters when this runs from the refresh button after _ready, because otherwise
        // OnCropChanged would rewrite PortalCrop from partly updated sliders.
        var (l, t, r, b) = _w.PortalCropRect();
        _cropLoading = true;
        CropL.Value = l * 100; CropT.Value = t * 100; CropR.Value = r * 100; CropB.Value = b * 100;
        _cropLoading = false;
        UpdateCropLabels();
        UpdateMaskInfo();
    }
    /// <summary>
    /// True while crop sliders are set from code, so OnCropChanged does not write PortalCrop in the
    /// middle of an update.
    /// </summary>
    private bool _cropLoading;

    private void UpdateCropLabels()
    {
        // The value labels can still be null while InitializeComponent raises the first slider
        // events.
        if (CropLv == null) return;
        CropLv.Text = $"{CropL.Value:0}"; CropTv.Text = $"{CropT.Value:0}";
        CropRv.Text = $"{CropR.Value:0}"; CropBv.Text = $"{CropB.Value:0}";
    }

    private void OnCropChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // Runs only on user changes. The null checks cover events raised before all four sliders
        // exist.
        if (!_ready || _cropLoading || CropL == null || CropB == null) return;
        // keep the four edges from crossing
        if (sender == CropL && CropL.Value > CropR.Value - 2) CropR.Value = Math.Min(100, CropL.Value + 2);
        // Moving one edge pushes the opposite edge to keep a 2-point gap. Example: L set to 60
        // with R at 61 moves R to 62. Moving R fires this handler again with CropR as sender, and
        // that pass finds the gap satisfied.
        if (sender == CropR && CropR.Value < CropL.Value + 2) CropL.Value = Math.Max(0, CropR.Value - 2);
        if (sender == CropT && CropT.Value > CropB.Value - 2) CropB.Value = Math.Min(100, CropT.Value + 2);
        if (sender == CropB && CropB.Value < CropT.Value + 2) CropT.Value = Math.Max(0, CropB.Value - 2);
        // A crop covering the whole frame is stored as an empty string, the same value OnCropReset
        // writes.
        bool full = CropL.Value <= 0 && CropT.Value <= 0 && CropR.Value >= 100 && CropB.Value >= 100;
        // Formatted with the invariant culture so the stored text does not depend on the user's
        // locale. For example, the result is "10,0,100,90".
        _w.PortalCrop = full ? "" : string.Create(System.Globalization.CultureInfo.InvariantCulture,
            $"{CropL.Value:0},{CropT.Value:0},{CropR.Value:0},{CropB.Value:0}");
        UpdateCropLabels();
    }

    private void UpdateMaskInfo()
    {
        if (MaskInfo == null) return;
        // The count of mask points decides both the message and whether the clear button is
        // visible.
        int n = _w.PortalMaskPoints().Count;
        MaskClearBtn.Visibility = n > 0 ? Visibility.Visible : Visibility.Collapsed;
        MaskInfo.Text = n > 0
            ? $"Mask with {n} corners is on - only the inside of that shape shows. Redraw it on the overlay "
              + "(right-click the portal → Draw mask) or clear it here."
            : "No mask. Draw one on the overlay: unlock (F12), right-click the portal → Draw mask, "
              + "click the corners on the picture, right-click or Enter to finish.";
    }

    private void OnPitReserveChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (!_ready || PitReserveValue == null) return;
        // Rounded to one decimal, so 1.26 is stored as 1.3.
        _w.PitReserveLaps = Math.Round(PitReserveSlider.Value, 1);
        PitReserveValue.Text = $"{_w.PitReserveLaps:0.0} laps";
    }

    /// <summary>
    /// Selects the first ComboBoxItem whose Tag string equals the given tag; an item with a null
    /// Tag matches only "". With no match, index 0 is chosen, but only if the box has nothing
    /// selected, so an existing selection is kept.
    /// </summary>
    private static void SelectByTag(ComboBox box, string tag)
    {
        for (int i = 0; i < box.Items.Count; i++)
            if (box.Items[i] is ComboBoxItem it && ((it.Tag as string ?? "") == tag)) { box.SelectedIndex = i; return; }
        if (box.Items.Count > 0 && box.SelectedIndex < 0) box.SelectedIndex = 0;
    }

    private void OnShadowChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // Returns before the distance label exists, because these events can fire during
        // InitializeComponent.
        if (!_ready || _shadowLoading || ShadowDistValue == null) return;
        // Angle and distance are both written whichever slider moved.
        _w.ShadowAngle = ShadowAngleSlider.Value; _w.ShadowDistance = ShadowDistSlider.Value;
        UpdateShadowLabels();
    }
    private void UpdateShadowLabels()
    {
        if (ShadowAngleValue == null) return;
        ShadowAngleValue.Text = $"{ShadowAngleSlider.Value:0}°";
        ShadowDistValue.Text = $"{ShadowDistSlider.Value:0} px";
    }

    private bool _rotLoading;

    private void OnRotationChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (!_ready || _rotLoading || RotValue == null) return;
        // A step below 1 means free rotation. Example: with step 15 and the slider at 37, 37/15 =
        // 2.47 rounds to 2, giving 30. At 355, the result is 24 × 15 = 360, which the wrap turns
        // into 0.
        double step = _w.RotationSnap;
        double v = RotSlider.Value;
        if (step >= 1) v = Math.Round(v / step) * step;
        v = ((v % 360) + 360) % 360;
        // Writing the snapped value back raises ValueChanged again. _rotLoading makes that nested
        // call return, so it cannot recurse. The 0.01 tolerance skips writes for rounding noise.
        if (Math.Abs(v - RotSlider.Value) > 0.01) { _rotLoading = true; RotSlider.Value = v; _rotLoading = false; }
        _w.Rotation = v;
        RotValue.Text = $"{v:0}°";
    }

    private void OnRotSnapChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!_ready || _rotLoading || RotSnapBox.SelectedItem is not ComboBoxItem it) return;
        // A tag that will not parse stores 0, meaning free rotation. The current angle is not
        // re-snapped here; the new step takes effect the next time the slider moves.
        _w.RotationSnap = double.TryParse(it.Tag as string, out var v) ? v : 0;
    }

    private void OnRotPreset(object sender, RoutedEventArgs e)
    {
        // The preset button's Tag holds the angle in degrees. It is written directly, without
        // snapping or wrapping.
        if (!_ready || sender is not Button b || !double.TryParse(b.Tag as string, out var v)) return;
        _rotLoading = true; RotSlider.Value = v; _rotLoading = false;
        _w.Rotation = v;
        RotValue.Text = $"{v:0}°";
    }

    private bool _barLoading;

    private void UpdateBarTickLabel()
    {
        if (BarTickValue == null) return;
        // Values below 1 read as "off"; otherwise, 10 shows as "every 10%".
        BarTickValue.Text = BarTickSlider.Value >= 1 ? $"every {BarTickSlider.Value:0}%" : "off";
    }

    private void OnBarSliderChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (!_ready || _barLoading || BarTickValue == null) return;
        // Tick spacing is stored as a whole percent.
        _w.BarTicks = Math.Round(BarTickSlider.Value);
        UpdateBarTickLabel();
    }

    private void OnBarChanged(object sender, RoutedEventArgs e)
    {
        // Every checkbox in the bars panel is read on any change. For RPM types the gradient box
        // drives RpmFlatFill, inverted; for all other types it drives BarGradient.
        if (!_ready || _barLoading) return;
        _w.BarTickLabels = BarTickLabelBox.IsChecked == true;
        _w.BarGradientFixed = BarGradFixedBox.IsChecked == true;
        if (_w.Type is WidgetType.RpmGaugeHorizontal or WidgetType.RpmGaugeVertical
            || _w.Type == WidgetType.GearRpm)
            _w.RpmFlatFill = BarGradientBox.IsChecked != true; // unchecked = solid fill
        else
            _w.BarGradient = BarGradientBox.IsChecked == true;
    }

    private void OnBarGradColorChanged(object sender, SelectionChangedEventArgs e)
    {
        // The selected item's Tag is the stored colour key. An item without a Tag stores "".
        if (!_ready || _barLoading || BarGradColorBox.SelectedItem is not ComboBoxItem it) return;
        _w.BarGradientColor = it.Tag as string ?? "";
    }

    private void OnSpotterNoTextChanged(object sender, RoutedEventArgs e)
    {
        if (!_ready) return;
        _w.SpotterNoText = SpotNoTextBox.IsChecked == true;
    }

    private void OnMaskClear(object sender, RoutedEventArgs e)
    {
        // An empty mask string clears the mask. The info text and clear button are refreshed to
        // match.
        _w.PortalMask = "";
        UpdateMaskInfo();
    }

    private void OnCropReset(object sender, RoutedEventArgs e)
    {
        // Resets to the full frame with the loading flag set, so OnCropChanged does not also write
        // PortalCrop.
        _cropLoading = true;
        CropL.Value = 0; CropT.Value = 0; CropR.Value = 100; CropB.Value = 100;
        _cropLoading = false;
        _w.PortalCrop = "";
        UpdateCropLabels();
    }

    private void OnPortalRefresh(object sender, RoutedEventArgs e) => FillPortalList();

    private void OnPortalChanged(object sender, SelectionChangedEventArgs e)
    {
        // Only a title picked from the list is stored here. Typed text is handled on focus loss by
        // OnPortalTyped.
        if (_ready && PortalBox.SelectedItem is string title) _w.PortalWindow = title;
    }

    private void OnPortalTyped(object sender, System.Windows.Input.KeyboardFocusChangedEventArgs e)
    {
        if (!_ready) return;
        // Typed titles are stored trimmed when the combo loses keyboard focus, even if they match
        // no open window.
        _w.PortalWindow = (PortalBox.Text ?? "").Trim();
    }

    private void RebuildIconSet()
    {
        // Keys are collected in the order of the checkboxes, which is catalog order, not click
        // order.
        var keys = new List<string>();
        foreach (var child in IconChecks.Children)
            if (child is CheckBox cb && cb.IsChecked == true && cb.Tag is string key) keys.Add(key);
        _w.IconSet = string.Join(",", keys);
    }

    private void UpdateLabels()
    {
        // The sliders hold fractions, so 0.85 is shown as 85%.
        OpacityLbl.Text = $"Widget opacity: {OpacitySlider.Value * 100:0}%";
        BgLbl.Text = $"Background only: {BgSlider.Value * 100:0}%";
        FontLbl.Text = $"Font size: {FontSlider.Value * 100:0}%";
    }

    private void OnChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (!_ready) return;
        _w.Opacity = OpacitySlider.Value;
        _w.BackgroundOpacity = BgSlider.Value;
        // All three sliders are written whenever any of them moves. Borderless is copied from the
        // checkbox only while the background stays above 1%; at 0.01 or below, the current
        // Borderless value is left unchanged.
        _w.FontScale = FontSlider.Value;
        // no background left to frame → drop the frame so it can't get lost
        if (_w.BackgroundOpacity > 0.01)
            _w.Borderless = BorderlessBox.IsChecked == true;
        UpdateLabels();
    }

    private void OnChangedCheck(object sender, RoutedEventArgs e)
    {
        if (!_ready) return;
        // Any of the three checkboxes writes all three flags.
        _w.Borderless = BorderlessBox.IsChecked == true;
        _w.ShowShadow = ShadowBox.IsChecked == true;
        _w.TextOutline = TextOutlineBox.IsChecked == true;
    }

    private void OnFontChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!_ready) return;
        // Index 0 is the default entry and is stored as an empty string. Any other index stores
        // the family name.
        _w.FontFamily = FontBox.SelectedIndex > 0 ? (FontBox.SelectedItem as string ?? "") : "";
    }

    private void OnAccentTyped(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        if (!_ready) return;
        // The text is stored trimmed on every keystroke, with no format check in this method.
        _w.AccentColor = AccentBox.Text.Trim();
    }

    private void OnSwatch(object sender, RoutedEventArgs e)
    {
        // Setting the text fires OnAccentTyped, which is where the colour is actually stored.
        if (sender is Button b) AccentBox.Text = (string)b.Tag;
    }

    // ── Text outline colour ───────────────────────────────────────────
    private void OnOutlineSwatch(object sender, RoutedEventArgs e)
    {
        // Setting the text goes through OnOutlineColorTyped, which also switches the outline on.
        if (sender is Button b) OutlineColorBox.Text = (string)b.Tag;
    }

    private void OnOutlineColorTyped(object sender, TextChangedEventArgs e)
    {
        if (!_ready) return;
        // Any non-empty text both stores the colour and turns the outline on, in the checkbox and
        // the widget alike.
        _w.TextOutlineColor = OutlineColorBox.Text.Trim();
        // typing a colour is clearly an intent to use the outline
        if (_w.TextOutlineColor.Length > 0 && TextOutlineBox.IsChecked != true)
        {
            TextOutlineBox.IsChecked = true;
            _w.TextOutline = true;
        }
    }

    private void OnOutlineWidthChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // The label is updated before the _ready check so it shows the initial value; for example,
        // 0.06 shows as "6%".
        if (OutlineWidthLabel is not null) OutlineWidthLabel.Text = $"{e.NewValue * 100:0}%";
        if (!_ready) return;
        _w.TextOutlineWidth = e.NewValue;
    }

    // ── Eyedropper: grab any colour from any app on screen ────────────
    private System.Windows.Threading.DispatcherTimer? _dropTimer;
    /// <summary>
    /// Accent text from before picking started. Cancel writes it back.
    /// </summary>
    private string _dropOriginal = "";
    private bool _dropArmed;   // left button must be released once before a click counts

    /// <summary>
    /// Win32 calls used to read a screen pixel and poll the cursor and keys without capturing the
    /// mouse.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern IntPtr GetDC(IntPtr hWnd);
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern int ReleaseDC(IntPtr hWnd, IntPtr hDC);
    [System.Runtime.InteropServices.DllImport("gdi32.dll")]
    private static extern uint GetPixel(IntPtr hdc, int x, int y);
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool GetCursorPos(out DropPoint p);
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern short GetAsyncKeyState(int vKey);
    /// <summary>
    /// Standard virtual-key codes for the left mouse button and Esc.
    /// </summary>
    private const int VK_LBUTTON = 0x01;
    private const int VK_ESCAPE = 0x1B;

    /// <summary>
    /// Two ints, laid out like the Win32 POINT that GetCursorPos fills.
    /// </summary>
    private struct DropPoint { public int X, Y; }

    private void OnDropper(object sender, RoutedEventArgs e)
    {
        // A second click on the button while picking cancels and restores the original colour.
        if (_dropTimer != null) { StopDropper(keep: false); return; }
        _dropOriginal = AccentBox.Text;
        _dropArmed = false;                      // clicking the button itself must not count
        DropperPreview.Visibility = Visibility.Visible;
        DropperHint.Text = "Click anywhere to grab that color · Esc to cancel";
        DropperBtn.Content = "⊕ Picking…";
        // The cross cursor shows only while the pointer is over this window.
        Cursor = System.Windows.Input.Cursors.Cross;

        // Poll the cursor and read the real screen pixel under it via GDI.
        // Writing the hex into AccentBox updates the whole widget live
        // while you move around.
        _dropTimer = new System.Windows.Threading.DispatcherTimer
            { Interval = TimeSpan.FromMilliseconds(25) };
        // DispatcherTimer ticks run on the UI thread, so controls can be updated directly. The 25
        // ms interval gives about 40 reads per second.
        _dropTimer.Tick += (_, _) =>
        {
            if (!GetCursorPos(out var p)) return;
            // A null window handle gives a DC for the whole screen. It is released in finally even
            // if GetPixel throws.
            IntPtr dc = GetDC(IntPtr.Zero);
            uint px;
            try { px = GetPixel(dc, p.X, p.Y); }
            finally { ReleaseDC(IntPtr.Zero, dc); }
            if (px == 0xFFFFFFFF) return;        // off-screen / failed read
            // GetPixel returns a COLORREF with red in the low byte. Example: 0x00336699 gives r =
            // 0x99, g = 0x66, b = 0x33, which becomes "#996633".
            byte r = (byte)(px & 0xFF), g = (byte)((px >> 8) & 0xFF), b = (byte)((px >> 16) & 0xFF);
            string hex = $"#{r:X2}{g:X2}{b:X2}";
            DropperPreview.Background = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(r, g, b));
            DropperHint.Text = hex + " · click to keep · Esc to cancel";
            // Writing the text goes through OnAccentTyped, so the widget's accent follows the
            // pointer live.
            AccentBox.Text = hex;

            // The high bit 0x8000 means the key is down right now. Esc is checked before the mouse
            // so it always cancels.
            if ((GetAsyncKeyState(VK_ESCAPE) & 0x8000) != 0) { StopDropper(keep: false); return; }
            bool down = (GetAsyncKeyState(VK_LBUTTON) & 0x8000) != 0;
            if (!down) { _dropArmed = true; return; }     // first poll after the opening click
            // The click that started picking may still be held at the first tick. That tick just
            // returns with the flag false. A later tick with the button up arms the flag, and the
            // next tick that sees it down keeps the colour.
            if (_dropArmed) StopDropper(keep: true);
        };
        _dropTimer.Start();
    }

    private void StopDropper(bool keep)
    {
        // The timer is stopped before the field is cleared, so no further ticks run.
        _dropTimer?.Stop();
        _dropTimer = null;
        Cursor = System.Windows.Input.Cursors.Arrow;
        DropperBtn.Content = "⊕ Pick color from screen";
        DropperPreview.Visibility = Visibility.Collapsed;
        // Cancel writes back the saved text, which re-stores it through OnAccentTyped. Keep leaves
        // the picked hex in place and reports it.
        if (!keep) AccentBox.Text = _dropOriginal;
        else DropperHint.Text = "Picked " + AccentBox.Text;
        if (!keep) DropperHint.Text = "";
    }

    private void OnRpmOverRevPctChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (!_ready || _overRevLoading || RpmOverRevPctValue == null) return;
        // Slider values below 50 store 0, meaning Auto; anything else stores the percentage as is.
        _w.RpmOverRevPct = RpmOverRevPctSlider.Value < 50 ? 0 : RpmOverRevPctSlider.Value; // <50 = Auto
        UpdateOverRevLabel();
    }

    private void UpdateOverRevLabel()
    {
        if (RpmOverRevPctValue == null) return;
        RpmOverRevPctValue.Text = RpmOverRevPctSlider.Value < 50 ? "Auto" : $"{RpmOverRevPctSlider.Value:0}% redline";
    }

    private void OnRpmFlashChanged(object sender, RoutedEventArgs e)
    {
        if (!_ready) return;
        // Both checkboxes are written on any change to either one.
        _w.RpmFlash = RpmFlashBox.IsChecked == true;
        _w.RpmOverRevLight = RpmOverRevBox.IsChecked == true;
    }

    private void OnPedalFlashChanged(object sender, RoutedEventArgs e)
    {
        if (!_ready) return;
        _w.PedalFlash = PedalFlashBox.IsChecked == true;
    }
    private void OnPedalFlashPctChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // The label is updated before the _ready check so the loaded value shows.
        if (PedalFlashLbl != null) PedalFlashLbl.Text = $"Flash above: {e.NewValue:0}%";
        if (!_ready) return;
        _w.PedalFlashPct = Math.Round(e.NewValue);
    }

    private void OnRpmPeakChanged(object sender, SelectionChangedEventArgs e)
    {
        // A cleared selection (-1) is ignored rather than cast to the enum.
        if (!_ready || RpmPeakBox.SelectedIndex < 0) return;
        _w.RpmPeak = (RpmPeakMode)RpmPeakBox.SelectedIndex;
    }

    private void OnRpmPeakSecChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (RpmPeakSecLbl != null) RpmPeakSecLbl.Text = $"Hold for: {e.NewValue:0.0} s";
        if (!_ready) return;
        // Rounded to tenths of a second.
        _w.RpmPeakHoldSec = Math.Round(e.NewValue, 1);
    }

    private void OnRpmPeakMinChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // Values below 1 read as "always"; otherwise, 80 shows "80% of redline".
        if (RpmPeakMinLbl != null) RpmPeakMinLbl.Text = e.NewValue < 1
            ? "Show only above: always" : $"Show only above: {e.NewValue:0}% of redline";
        if (!_ready) return;
        _w.RpmPeakMinPct = Math.Round(e.NewValue);
    }

    /// <summary>
    /// Runs only when the owner is a MainWindow; any other owner makes this a no-op.
    /// </summary>
    private void OnResetRpmPeak(object sender, RoutedEventArgs e)
    {
        (Owner as MainWindow)?.ResetRpmPeakFromProperties();
    }

    private void OnReverseFillChanged(object sender, RoutedEventArgs e)
    {
        if (!_ready) return;
        _w.ReverseFill = ReverseFillBox.IsChecked == true;
    }

    private void OnPedalInvertChanged(object sender, RoutedEventArgs e)
    {
        if (!_ready) return;
        _w.PedalInvert = PedalInvertBox.IsChecked == true;
    }

    private void OnSteerInvertChanged(object sender, RoutedEventArgs e)
    {
        if (!_ready) return;
        _w.SteerInvert = SteerInvertBox.IsChecked == true;
    }

    private void OnGDotChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // The dot size is a fraction, so 1.5 shows as "150%".
        if (GDotLbl != null) GDotLbl.Text = $"Dot size: {e.NewValue * 100:0}%";
        if (!_ready) return;
        _w.GDotSize = Math.Round(e.NewValue, 2);
    }

    private void OnSteerBarChanged(object sender, RoutedEventArgs e)
    {
        if (!_ready) return;
        // Both steering flags are written on any change to either checkbox.
        _w.SteerGSwap = SteerSwapBox.IsChecked == true;
        _w.SteerAutoScale = SteerAutoBox.IsChecked == true;
        SteerRangeSlider.IsEnabled = !_w.SteerAutoScale;   // scale follows the telemetry
    }

    private void OnSteerRangeChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (SteerRangeLbl != null) SteerRangeLbl.Text = $"Full lock: {e.NewValue:0}° each way";
        if (!_ready) return;
        // Full-lock range is stored in whole degrees.
        _w.SteerRangeDeg = Math.Round(e.NewValue);
    }

    // 0 = plain tape, higher = lanes vs your last laps
    private void OnSteerGradLanesChanged(object sender, SelectionChangedEventArgs e)
    {
        // A cleared selection is stored as 0 instead of -1.
        if (!_ready) return;
        _w.BarGradientLanes = Math.Max(0, SteerGradLanesBox.SelectedIndex);
    }

    private void OnGForceChanged(object sender, RoutedEventArgs e)
    {
        if (!_ready) return;
        // All seven G-force flags are written on any checkbox change.
        _w.GLockHorizontal = GLockHBox.IsChecked == true;
        _w.GLockVertical = GLockVBox.IsChecked == true;
        _w.GTrail = GTrailBox.IsChecked == true;
        _w.GPeakHold = GPeakBox.IsChecked == true;
        _w.GInvertLong = GInvLongBox.IsChecked == true;
        _w.GInvertLat = GInvLatBox.IsChecked == true;
        _w.GAutoScale = GAutoBox.IsChecked == true;
        GRangeSlider.IsEnabled = !_w.GAutoScale;
    }

    private void OnGForceSliderChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // Both labels are refreshed from both sliders, because this one handler serves both.
        if (GRangeLbl != null) GRangeLbl.Text = $"Full scale: {GRangeSlider.Value:0.#} g";
        if (GSmoothLbl != null) GSmoothLbl.Text = GSmoothSlider.Value < 0.05
            ? "Smoothing: off" : $"Smoothing: {GSmoothSlider.Value:0.0}";
        if (!_ready) return;
        // Example: 2.3 × 2 = 4.6 rounds to 5, stored as 2.5. Math.Round rounds halves to even by
        // default, so 2.25 gives 4.5, then 4, stored as 2.0.
        _w.GRange = Math.Round(GRangeSlider.Value * 2) / 2; // half-g steps
        _w.GSmoothing = Math.Round(GSmoothSlider.Value, 1);
    }

    private void OnGPeakSecChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (GPeakSecLbl != null) GPeakSecLbl.Text = $"Hold peak for: {e.NewValue:0} s";
        if (!_ready) return;
        // Hold time is stored in whole seconds.
        _w.GPeakHoldSec = Math.Round(e.NewValue);
    }

    private void OnSpotterSliderChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (SpotHoldLbl != null) SpotHoldLbl.Text = $"Stay lit after the call: {SpotHoldSlider.Value:0.0} s";
        if (SpotDelayLbl != null) SpotDelayLbl.Text = $"Say CLEAR after: {SpotDelaySlider.Value:0.0} s";
        // Below 0.5 m the label reads off. The rounding below then stores 0.
        if (SpotRangeLbl != null) SpotRangeLbl.Text = SpotRangeSlider.Value < 0.5
            ? "CLEAR needs no car within: off (spotter only)"
            : $"CLEAR needs no car within: {SpotRangeSlider.Value:0} m";
        if (!_ready) return;
        // Hold and delay are stored in tenths of a second; range is stored in whole metres.
        _w.SpotterHoldSec = Math.Round(SpotHoldSlider.Value, 1);
        _w.SpotterClearDelaySec = Math.Round(SpotDelaySlider.Value, 1);
        _w.SpotterClearRangeM = Math.Round(SpotRangeSlider.Value);
    }

    private void OnRadarSliderChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (RadarWLbl != null) RadarWLbl.Text = $"Car width: {RadarWSlider.Value:0.0}x";
        if (RadarHLbl != null) RadarHLbl.Text = $"Car length: {RadarHSlider.Value:0.0}x";
        if (RadarEnterLbl != null) RadarEnterLbl.Text = $"Alongside within: {RadarEnterSlider.Value:0} m";
        if (RadarLeaveLbl != null) RadarLeaveLbl.Text = $"Clear again beyond: {RadarLeaveSlider.Value:0} m";
        if (!_ready) return;
        // Keeps leave at or above enter. Example: enter 12 with leave 8 raises leave to 12. That
        // assignment fires this handler again, which finds the two equal and writes all four
        // values.
        if (RadarLeaveSlider.Value < RadarEnterSlider.Value) RadarLeaveSlider.Value = RadarEnterSlider.Value;
        // The scale values are stored unrounded; the two thresholds are rounded to whole metres.
        _w.RadarScaleX = RadarWSlider.Value;
        _w.RadarScaleY = RadarHSlider.Value;
        _w.RadarEnterThreshold = Math.Round(RadarEnterSlider.Value);
        _w.RadarLeaveThreshold = Math.Round(RadarLeaveSlider.Value);
    }

    private void OnRadarChanged(object sender, RoutedEventArgs e)
    {
        if (!_ready) return;
        _w.RadarSwapSides = RadarSwapBox.IsChecked == true;
    }

    private void OnOrientationChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!_ready || OrientationBox.SelectedIndex < 0) return;
        // Adds back the 1 that the constructor subtracted when choosing the index.
        _w.Orientation = (WidgetOrientation)(OrientationBox.SelectedIndex + 1);
    }

    private void OnMapChanged(object sender, RoutedEventArgs e)
    {
        if (!_ready) return;
        // All three map flags are written on any change to one of them.
        _w.MapRotate = MapRotateBox.IsChecked == true;
        _w.MapChase = MapChaseBox.IsChecked == true;
        _w.MapFocusSelected = MapFocusSelBox.IsChecked == true;
    }

    private void OnMapZoomChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (MapZoomLbl != null) MapZoomLbl.Text = $"Chase zoom: {e.NewValue:0.0}×";
        if (!_ready) return;
        // Zoom is stored unrounded, unlike most sliders here.
        _w.MapZoom = e.NewValue;
    }

    private void OnDelete(object sender, RoutedEventArgs e)
    {
        // The flag is set before Close so OnClosed skips the restore.
        DeleteRequested = true;
        Close();
    }

    private void OnDone(object sender, RoutedEventArgs e)
    {
        // Marks the edits as kept before closing.
        _saved = true;
        Close();
    }

    /// <summary>
    /// Closes without setting a flag, so OnClosed restores the snapshot. Closing through the title
    /// bar takes the same path.
    /// </summary>
    private void OnCancel(object sender, RoutedEventArgs e) => Close();

    /// <summary>Stamp this widget's look onto every other widget on the layout (undone with the rest).</summary>
    private void OnCopyOpacityToAll(object sender, RoutedEventArgs e)
    {
        // Without a layout there are no other widgets to change.
        if (_layout is null)
        {
            MessageBox.Show("Not available from here.", "Apply to all");
            return;
        }
        int n = 0;
        foreach (var other in _layout.Widgets)
        {
            // Skips the edited widget by reference.
            if (ReferenceEquals(other, _w)) continue;
            // Only the first snapshot is kept for each widget, so Cancel restores the state from
            // before any apply-to-all click.
            if (!_othersBefore.ContainsKey(other)) _othersBefore[other] = other.Clone();
            // Copies only opacity, background opacity and the borderless flag.
            other.Opacity = _w.Opacity;
            other.BackgroundOpacity = _w.BackgroundOpacity;
            other.Borderless = _w.Borderless;
            n++;
        }
        // The count excludes the edited widget itself.
        MessageBox.Show($"Applied to {n} other widget(s). Cancel still undoes this.", "Apply to all");
    }

    protected override void OnClosed(EventArgs e)
    {
        _dropTimer?.Stop();   // an eyedropper still picking must not write the accent colour after the restore below
        base.OnClosed(e);
        // Done or Delete keep every change; any other close falls through to the restore.
        if (_saved || DeleteRequested) return;
        // cancelled / closed → restore the widget exactly as it was when we opened
        _w.CopyStyleFrom(_before);
        _w.IconSet = _before.IconSet;
        _w.PortalWindow = _before.PortalWindow;
        _w.PortalCrop = _before.PortalCrop;
        _w.Rotation = _before.Rotation;
        _w.ShadowAngle = _before.ShadowAngle; _w.ShadowDistance = _before.ShadowDistance;
        _w.RotationSnap = _before.RotationSnap;
        _w.BarTicks = _before.BarTicks;
        _w.BarTickLabels = _before.BarTickLabels;
        _w.BarGradient = _before.BarGradient;
        _w.BarGradientColor = _before.BarGradientColor;
        _w.BarGradientLanes = _before.BarGradientLanes;
        _w.GDotSize = _before.GDotSize;
        _w.SteerGSwap = _before.SteerGSwap;
        _w.SteerAutoScale = _before.SteerAutoScale;
        _w.SteerRangeDeg = _before.SteerRangeDeg;
        _w.SpotterNoText = _before.SpotterNoText;
        _w.RpmOverRevLight = _before.RpmOverRevLight;
        _w.RpmOverRevPct = _before.RpmOverRevPct;
        _w.RpmPeak = _before.RpmPeak;
        _w.RpmPeakHoldSec = _before.RpmPeakHoldSec;
        _w.RpmPeakMinPct = _before.RpmPeakMinPct;
        _w.RpmFlatFill = _before.RpmFlatFill;
        _w.PortalMask = _before.PortalMask;
        _w.PitReserveLaps = _before.PitReserveLaps;
        _w.Launchers = _before.Launchers;
        _w.MapRotate = _before.MapRotate;
        _w.MapChase = _before.MapChase;
        _w.MapFocusSelected = _before.MapFocusSelected;
        _w.MapZoom = _before.MapZoom;
        // Widgets changed by apply-to-all are rolled back from their own snapshots too.
        foreach (var kv in _othersBefore) kv.Key.CopyStyleFrom(kv.Value);
    }
}
