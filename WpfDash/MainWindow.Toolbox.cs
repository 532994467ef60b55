/*
 * Runs the main window's designer toolbox. Toggling design mode shows or hides the toolbox and
 * loads its controls from the selected widget and the renderer's current layout. The handlers then
 * edit that layout, and most return early when there is no renderer or no selected widget. Adding,
 * deleting, clearing and the all-borderless toggle call PushUndo before changing anything, so
 * UndoLayout can restore them; the per-widget sliders and checkboxes do not. The rest opens
 * property dialogs for the first widget of a given type, saves layouts under a name and starts the
 * community track sync.
 */
using System;
using System.Buffers.Binary;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows;
using Vortice.Direct3D11;
using Vortice.DXGI;

namespace WpfDash
{
    public partial class MainWindow : Window
    {
        private static readonly int[] RecDelaySteps    = { 0, 3, 5, 10, 30 };
        private static readonly int[] RecDurationSteps = { 0, 10, 30, 60, 120, 300, 600 };

        /// <summary>
        /// Win32 value that tells SetWindowPos to place a window above all non-topmost windows.
        /// </summary>
        private static readonly IntPtr HWND_TOPMOST = new IntPtr(-1);

        private void OnDesignModeToggled(object sender, RoutedEventArgs e)
        {
            if (DesignModeToggle.IsChecked == true)
            {
                DesignerToolbox.Visibility = Visibility.Visible;
                // Re-applies the current selection now that the toolbox is visible again.
                SetSelectedWidget(_selectedWidget);
                RefreshPresetsToolbox();
                // The toolbox controls are null-checked because this handler can run before every
                // named control exists.
                if (SaveLayoutNameInput != null)
                    SaveLayoutNameInput.Text = LayoutStore.SuggestSaveName(LayoutNameText.Text);
                if (OverlayOpacitySliderInToolbox != null && _renderer != null)
                    OverlayOpacitySliderInToolbox.Value = _renderer.CurrentLayout.OverlayOpacity;
            }
            else
            {
                DesignerToolbox.Visibility = Visibility.Collapsed;
                SetSelectedWidget(null);
            }
        }

        private void OnWidgetOpacityChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (_selectedWidget == null) return;
            _selectedWidget.Opacity = e.NewValue;
            // Math.Round uses banker's rounding, so 0.456 shows "46%" but 0.125 shows "12%", not
            // 13.
            WidgetOpacityLabel.Text = $"Widget Opacity: {Math.Round(e.NewValue * 100)}%";
        }

        private void OnWidgetBgOpacityChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (_selectedWidget == null) return;
            _selectedWidget.BackgroundOpacity = e.NewValue;
            WidgetBgOpacityLabel.Text = $"Background Only: {Math.Round(e.NewValue * 100)}%";
        }

        private void OnWidgetPropertiesChanged(object sender, RoutedEventArgs e)
        {
            if (_selectedWidget == null) return;
            // IsChecked is a nullable bool, so an indeterminate checkbox counts as false here.
            _selectedWidget.Borderless = WidgetBorderlessCheckbox.IsChecked == true;
            _selectedWidget.ShowShadow = WidgetShadowCheckbox.IsChecked == true;
        }

        private void OnAllBorderlessToggled(object sender, RoutedEventArgs e)
        {
            if (_renderer == null) return;
            bool borderless = AllBorderlessCheckbox.IsChecked == true;
            // One undo snapshot is taken before the loop, so a single undo restores every widget's
            // previous border state.
            PushUndo();
            foreach (var widget in _renderer.CurrentLayout.Widgets)
                widget.Borderless = borderless;
            // The per-widget checkbox is synced only while a widget is selected, because it
            // describes that widget alone.
            if (WidgetBorderlessCheckbox != null && _selectedWidget != null)
                WidgetBorderlessCheckbox.IsChecked = borderless;
            Flash(borderless ? "all widget backgrounds hidden (content stays)" : "all widget backgrounds restored");
        }

        private void OnDeleteSelectedWidget(object sender, RoutedEventArgs e)
        {
            if (_selectedWidget == null || _renderer == null) return;
            PushUndo();
            _renderer.CurrentLayout.Remove(_selectedWidget);
            SetSelectedWidget(null);
        }

        /// <summary>
        /// Double-clicking a palette entry adds it the same way the Add button does.
        /// </summary>
        private void OnWidgetPaletteDoubleClick(object sender, MouseButtonEventArgs e) =>
            OnAddWidgetFromPalette(sender, e);

        private void OnAddWidgetFromPalette(object sender, RoutedEventArgs e)
        {
            // Nothing happens unless the selected palette item carries a string Tag.
            if (WidgetPaletteList.SelectedItem is not ListBoxItem item) return;
            if (item.Tag is not string tag) return;
            var (typeName, orient) = Widget.ParsePaletteTag(tag);
            // Type names that do not parse to a WidgetType are ignored without any message.
            if (Enum.TryParse<WidgetType>(typeName, out var type))
                AddWidget(type, orient, item.Content?.ToString() ?? tag);
        }

        private void AddWidget(WidgetType type, WidgetOrientation orient, string paletteName)
        {
            if (_renderer == null) return;
            PushUndo();
            // Size depends on orientation first. KneeboardPose gets 320x440 only when the
            // orientation is neither horizontal nor vertical, and any other type in that case gets
            // 500x300.
            var (width, height) = orient switch
            {
                WidgetOrientation.Horizontal => (340, 110),
                WidgetOrientation.Vertical => (140, 340),
                _ when type == WidgetType.KneeboardPose => (320, 440),
                _ => (500, 300),
            };
            // Strips a trailing parenthetical and the whitespace before it, so "Gauge (tall)"
            // becomes the label "Gauge".
            var label = Regex.Replace(paletteName, @"\s*\(.*\)$", "");
            // Each new widget starts at the same fixed position, 550,300.
            var widget = new Widget(type, 550, 300, width, height, label) { Orientation = orient };
            _renderer.CurrentLayout.Add(widget);
            SetSelectedWidget(widget);
            Flash("Added " + widget.Label + " to layout");
        }

        private void RefreshPresetsToolbox()
        {
            if (PresetsToolboxPanel == null) return;
            // The panel is rebuilt from scratch, so calling this again does not duplicate buttons.
            PresetsToolboxPanel.Children.Clear();
            foreach (var preset in _presets)
            {
                var button = new Button
                {
                    Content = preset.Label,
                    Margin = new Thickness(0, 0, 0, 4),
                    Padding = new Thickness(6, 4, 6, 4),
                    Background = new SolidColorBrush(Color.FromRgb(29, 40, 53)),
                    Foreground = new SolidColorBrush(Color.FromRgb(215, 227, 239)),
                    BorderThickness = new Thickness(0),
                    FontWeight = FontWeights.SemiBold,
                    HorizontalContentAlignment = HorizontalAlignment.Left,
                };
                // The label, not the list index, is captured. The click looks the preset up again,
                // so a list that changed after the buttons were built still selects the right
                // preset, and a preset that is gone makes the click do nothing.
                string presetName = preset.Label;
                button.Click += (s, ev) =>
                {
                    int index = _presets.FindIndex(p => p.Label == presetName);
                    if (index < 0) return;
                    SelectPreset(index);
                    if (SaveLayoutNameInput != null)
                        SaveLayoutNameInput.Text = LayoutStore.SuggestSaveName(presetName);
                };
                PresetsToolboxPanel.Children.Add(button);
            }
        }

        private void OnSaveLayoutNameKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Enter) return;
            // Marking Enter as handled keeps it from being processed further once the save runs.
            e.Handled = true;
            OnSaveLayoutFromToolbox(sender, e);
        }

        private void OnSaveLayoutFromToolbox(object sender, RoutedEventArgs e)
        {
            if (_renderer == null) return;
            // Null text becomes empty, and a name that normalizes to empty is rejected with a
            // message.
            string name = LayoutStore.NormalizeSaveName(SaveLayoutNameInput.Text ?? "");
            if (string.IsNullOrEmpty(name))
            {
                Flash("Please enter a preset name");
                return;
            }
            // Names are compared case-insensitively. The confirmation appears only when the name
            // already exists, and any answer but Yes cancels the save.
            if (LayoutStore.SavedNames().Any(s => string.Equals(s, name, StringComparison.OrdinalIgnoreCase))
                && MessageBox.Show("“" + name + "” already exists. Overwrite it?", "Overwrite layout?",
                       MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;
            LayoutStore.Save(name, _renderer.CurrentLayout);
            // The layout is registered only after it has been written.
            RegisterSavedLayout(name);
        }

        private void OnOverlayOpacityChangedInToolbox(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // ValueChanged can fire while the XAML is still loading, before the window is
            // initialized.
            if (!IsInitialized) return;
            if (_renderer == null) return;
            _renderer.CurrentLayout.OverlayOpacity = e.NewValue;
            // Keeps the main overlay slider showing the same value as the toolbox slider.
            OverlayOpacitySlider.Value = e.NewValue;
        }

        private void OnUndoLayout(object sender, RoutedEventArgs e) => UndoLayout();

        private void OnResetDefaultsLayout(object sender, RoutedEventArgs e)
        {
            ResetDefaults();
            // The selection is cleared because the selected widget may no longer belong to the
            // reset layout.
            SetSelectedWidget(null);
        }

        private void OnClearAllWidgets(object sender, RoutedEventArgs e)
        {
            if (_renderer == null) return;
            PushUndo();
            // The widget list is emptied directly, after PushUndo, so undo can bring it back.
            _renderer.CurrentLayout.Widgets.Clear();
            SetSelectedWidget(null);
            Flash("layout cleared");
        }

        /// <summary>
        /// The sync task is discarded rather than awaited, and announce is true.
        /// </summary>
        private void OnSyncCommunityTracks(object sender, EventArgs e) => _ = SyncCommunityTracksAsync(announce: true);

        /// <summary>
        /// Immutable record pairing display text with an Action to invoke.
        /// </summary>
        private sealed record FindHit(string Kind, string Label, string Detail, Action Run);

        private void OnOpenChatProperties(object sender, RoutedEventArgs e)
        {
            // Opens properties for only the first DriverChat widget; a missing renderer, layout or
            // widget makes this do nothing.
            if (_renderer?.CurrentLayout?.Widgets.FirstOrDefault(x => x.Type == WidgetType.DriverChat) is { } w)
                OpenWidgetProperties(w);
        }

        // Menu action: refresh the community track library in the background.
        private async void SyncCommunityTracksFromMenu(SurfaceMenuItem item)
        {
            // The flash message is shown here because this call passes announce: false.
            Flash("syncing community track library...");
            await SyncCommunityTracksAsync(announce: false);
        }

        // Upload progress for the menu item's live label.
        private void OnYouTubeUploadProgress(int pct) => _ytStatus = $"↑ YouTube {pct}%";

        /// <summary>
        /// Delta is signed (to - from) and the bound is inclusive: from 10 to 12.5 with tol 2 gives
        /// delta 2.5 and false. A negative tol or a NaN input always returns false.
        /// </summary>
        internal static bool WithinTolerance(double from, double to, double tol, out double delta)
        {
            delta = to - from;
            return Math.Abs(delta) <= tol;
        }

        private void OnOpenObsProperties(object sender, RoutedEventArgs e)
        {
            // Same first-match lookup as the chat handler, for the Obs widget.
            if (_renderer?.CurrentLayout?.Widgets.FirstOrDefault(x => x.Type == WidgetType.Obs) is { } w)
                OpenWidgetProperties(w);
        }

        private void OnOpenKneeboardProperties(object sender, RoutedEventArgs e)
        {
            // Same first-match lookup, for the KneeboardPose widget.
            if (_renderer?.CurrentLayout?.Widgets.FirstOrDefault(x => x.Type == WidgetType.KneeboardPose) is { } w)
                OpenWidgetProperties(w);
        }
    }
}
