/*
 * Edits one MediaSettings object supplied by the caller: the constructor copies its values into
 * the controls, OnSave writes them all back and persists them, and several change handlers write
 * to the same object while the window is still open. Because the object is shared, those live
 * edits remain even if the window is cancelled. Handlers check for null fields because WPF can
 * raise value and check events during InitializeComponent, before _settings and the named labels
 * are assigned. The YouTube and community-sync buttons pass the same object to async helpers and
 * disable themselves until the call finishes.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using NAudio.CoreAudioApi;

namespace WpfDash;

/// <summary>
/// Settings window for capture, overlay behaviour, YouTube upload and the Community Track Library.
/// </summary>
public partial class MediaSettingsWindow : Window
{
    private readonly MediaSettings _settings;
    public bool Saved { get; private set; }

    public MediaSettingsWindow(MediaSettings settings)
    {
        InitializeComponent();
        _settings = settings;

        // Index mappings here must mirror those in OnSave and the XAML item order; an unlisted
        // value such as 24 fps selects index 1 and is saved back as 30.
        FpsBox.SelectedIndex = settings.Fps switch { 15 => 0, 60 => 2, _ => 1 };
        // Index 0 stands for MaxWidth 0, and any width not listed also lands there.
        ResBox.SelectedIndex = settings.MaxWidth switch { 3840 => 1, 2560 => 2, 1920 => 3, 1280 => 4, _ => 0 };
        // The fallback index 2 corresponds to 12 Mbps in OnSave.
        BitrateBox.SelectedIndex = settings.BitrateMbps switch { 4 => 0, 8 => 1, 20 => 3, 30 => 4, 50 => 5, _ => 2 };
        AllScreensBox.IsChecked = settings.CaptureAllScreens;
        TooltipsBox.IsChecked = settings.ShowTooltips;
        // Clamped to the slider range, so a stored 200 Hz shows as 120 and is saved as 120.
        HzSlider.Value = Math.Clamp(settings.OverlayHz, 1, 120);
        CursorSlider.Value = Math.Clamp(settings.CursorSize, 3, 64);
        LegacyTransparencyBox.IsChecked = settings.LegacyTransparency;
        DrawnCursorBox.IsChecked = settings.DrawnCursor;
        HotZonesBox.IsChecked = settings.HotZones;
        LookDownBox.IsChecked = settings.LookDownFadeEnabled;
        LookDownSlider.Value = Math.Clamp(settings.LookDownFadeDeg, 5, 80);

        // Community Track Library is shown as available soon: its controls stay disabled and dimmed.
        CommComingSoonNote.Visibility = Visibility.Visible;
        // These disabled controls are still loaded from and written back to the settings, so their
        // stored values carry through a save unchanged.
        foreach (var c in new Control[] { CommDownloadBox, PioneerOptInBox, PioneerNotStaffBox, PioneerNameBox, CommSyncBtn })
        {
            c.IsEnabled = false;
            c.Opacity = 0.55;
        }

        EdgeGrabSlider.Value = Math.Clamp(settings.EdgeGrabMargin, 8, 72);
        ShowHandlesBox.IsChecked = settings.ShowResizeHandles;
        StickyDragBox.IsChecked = settings.StickyDrag;
        SnapBox.IsChecked = settings.SnapEnabled;
        GlobalBarBox.IsChecked = settings.GlobalControlBar;

        // Each item's Tag is the exact string stored in AudioSource: "none", "system" or "mic:"
        // plus the device ID.
        AudioBox.Items.Add(new ComboBoxItem { Content = "No audio", Tag = "none" });
        AudioBox.Items.Add(new ComboBoxItem { Content = "System audio (what you hear)", Tag = "system" });
        try
        {
            // If enumeration throws, only the two fixed entries remain.
            using var enumerator = new MMDeviceEnumerator();
            foreach (var d in enumerator.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active))
                AudioBox.Items.Add(new ComboBoxItem { Content = "Mic: " + d.FriendlyName, Tag = "mic:" + d.ID });
        }
        catch { /* no capture devices / audio service down */ }
        YtClientIdBox.Text = settings.YtClientId;
        YtClientSecretBox.Text = settings.YtClientSecret;
        // Only the presence of a refresh token decides this status; the token is not checked here.
        YtStatusText.Text = string.IsNullOrEmpty(settings.YtRefreshToken)
            ? "Not connected"
            : "Connected ✓";
        CommDownloadBox.IsChecked = settings.CommunityTracksDownload;
        PioneerOptInBox.IsChecked = settings.PioneerOptIn;
        PioneerNotStaffBox.IsChecked = settings.PioneerNotStaff;
        PioneerNameBox.Text = settings.PioneerDisplayName;
        CommStatusText.Text = CommunityStatusLine();
        // System audio is the default, so a saved microphone that is no longer active falls back
        // to it.
        AudioBox.SelectedIndex = 1;
        for (int i = 0; i < AudioBox.Items.Count; i++)
            if (AudioBox.Items[i] is ComboBoxItem item && (string?)item.Tag == settings.AudioSource)
            { AudioBox.SelectedIndex = i; break; }
        if (settings.AudioSource == "none") AudioBox.SelectedIndex = 0;
    }

    private void OnSave(object sender, RoutedEventArgs e)
    {
        // Reverse of the constructor mapping; any unmatched index saves 30 fps.
        _settings.Fps = FpsBox.SelectedIndex switch { 0 => 15, 2 => 60, _ => 30 };
        _settings.MaxWidth = ResBox.SelectedIndex switch { 1 => 3840, 2 => 2560, 3 => 1920, 4 => 1280, _ => 0 };
        _settings.BitrateMbps = BitrateBox.SelectedIndex switch
        { 0 => 4, 1 => 8, 3 => 20, 4 => 30, 5 => 50, _ => 12 };
        _settings.CaptureAllScreens = AllScreensBox.IsChecked == true;
        _settings.ShowTooltips = TooltipsBox.IsChecked == true;
        // With nothing selected, the source falls back to "system".
        _settings.AudioSource = (AudioBox.SelectedItem as ComboBoxItem)?.Tag as string ?? "system";
        _settings.OverlayHz = Math.Clamp(HzSlider.Value, 1, 120);
        _settings.CursorSize = Math.Clamp(CursorSlider.Value, 3, 64);
        _settings.LegacyTransparency = LegacyTransparencyBox.IsChecked == true;
        _settings.DrawnCursor = DrawnCursorBox.IsChecked == true;
        _settings.HotZones = HotZonesBox.IsChecked == true;
        _settings.LookDownFadeEnabled = LookDownBox.IsChecked == true;
        _settings.LookDownFadeDeg = Math.Clamp(LookDownSlider.Value, 5, 80);
        _settings.EdgeGrabMargin = Math.Clamp(EdgeGrabSlider.Value, 8, 72);
        _settings.ShowResizeHandles = ShowHandlesBox.IsChecked == true;
        _settings.StickyDrag = StickyDragBox.IsChecked == true;
        _settings.SnapEnabled = SnapBox.IsChecked == true;
        _settings.GlobalControlBar = GlobalBarBox.IsChecked == true;
        _settings.YtClientId = YtClientIdBox.Text.Trim();
        _settings.YtClientSecret = YtClientSecretBox.Text.Trim();
        _settings.CommunityTracksDownload = CommDownloadBox.IsChecked == true;
        _settings.PioneerOptIn = PioneerOptInBox.IsChecked == true;
        _settings.PioneerNotStaff = PioneerNotStaffBox.IsChecked == true;
        _settings.PioneerDisplayName = PioneerNameBox.Text.Trim();
        // Saved is set only after persisting, letting the caller tell a save from a cancel.
        _settings.Save();
        Saved = true;
        Close();
    }

    /// <summary>
    /// Closing without saving does not undo values the change handlers already wrote to _settings.
    /// </summary>
    private void OnCancel(object sender, RoutedEventArgs e) => Close();

    // ------------------------------------------------------------------
    // Community Track Library — shown as available soon.
    private string CommunityStatusLine() =>
        "Community Track Library — available soon — these settings are saved but not active yet.";

    private void OnPioneerOptInChanged(object sender, RoutedEventArgs e)
    {
        // Guards against the event firing during InitializeComponent, before _settings is
        // assigned.
        if (_settings == null) return;
        // Opting in without the not-staff tick shows the eligibility hint instead of the normal
        // status line.
        if (PioneerOptInBox.IsChecked == true && PioneerNotStaffBox.IsChecked != true)
        {
            CommStatusText.Text = "Tick \"I am not iRacing staff\" to be eligible for Pioneer credit (shapes still get shared).";
            return;
        }
        CommStatusText.Text = CommunityStatusLine();
    }

    private async void OnCommunitySync(object sender, RoutedEventArgs e)
    {
        // The current checkbox value is applied to the shared settings for the sync, but not
        // written to disk here.
        _settings.CommunityTracksDownload = CommDownloadBox.IsChecked == true;
        CommSyncBtn.IsEnabled = false;
        CommStatusText.Text = "syncing…";
        // Any sync failure is swallowed; the status line and button are restored either way.
        try { await TrackPioneers.SyncAsync(_settings); }
        catch { /* offline/down */ }
        CommStatusText.Text = CommunityStatusLine();
        CommSyncBtn.IsEnabled = true;
    }

    private void OnOpenPioneers(object sender, RoutedEventArgs e)
    {
        TrackPioneers.OpenPioneersPage();
    }

    private void OnHzChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // The "0" format rounds, so 59.6 displays as "60 Hz".
        if (HzLabel != null) HzLabel.Text = $"{e.NewValue:0} Hz";
    }

    private void OnLegacyTransparencyChanged(object sender, RoutedEventArgs e)
    {
        if (_settings == null) return;
        _settings.LegacyTransparency = LegacyTransparencyBox.IsChecked == true;
        // Persisted immediately because the change needs an application restart rather than
        // waiting for OnSave.
        _settings.Save();
        MessageBox.Show("Restart RaceVisor for the transparency change to take effect.",
            "RaceVisor", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private void OnDrawnCursorChanged(object sender, RoutedEventArgs e)
    {
        if (_settings == null) return;
        _settings.DrawnCursor = DrawnCursorBox.IsChecked == true;
        _settings.Save();
    }

    private void OnHotZonesChanged(object sender, RoutedEventArgs e)
    {
        if (_settings == null) return;
        _settings.HotZones = HotZonesBox.IsChecked == true;
        _settings.Save();
    }

    private void OnLookDownChanged(object sender, RoutedEventArgs e)
    {
        if (_settings == null) return;
        // Unlike the neighbouring toggles, this only updates the object and reaches disk on OnSave
        // or another Save call.
        _settings.LookDownFadeEnabled = LookDownBox.IsChecked == true;
    }

    private void OnLookDownDegChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (LookDownLabel != null) LookDownLabel.Text = $"{e.NewValue:0} deg";
        // Written live to the shared object, so consumers of it see the new angle before the
        // window saves.
        if (_settings != null) _settings.LookDownFadeDeg = e.NewValue;
    }

    private void OnCursorChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (CursorLabel != null) CursorLabel.Text = $"{e.NewValue:0} px";
        if (_settings != null) _settings.CursorSize = e.NewValue;
    }

    private void OnEdgeGrabChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (EdgeGrabLabel != null) EdgeGrabLabel.Text = $"{e.NewValue:0} px";
        if (_settings != null) _settings.EdgeGrabMargin = e.NewValue;
    }

    /// <summary>
    /// These presets move the slider, which raises OnHzChanged to refresh the label; the rate is
    /// stored only by OnSave.
    /// </summary>
    private void OnLowPower(object sender, RoutedEventArgs e) => HzSlider.Value = 30;
    private void OnDefaultPower(object sender, RoutedEventArgs e) => HzSlider.Value = 60;

    // ------------------------------------------------------------------
    // YouTube auto-upload setup.

    private void OnYtSetupGuide(object sender, RoutedEventArgs e)
    {
        try
        {
            // UseShellExecute must be true for a URL to open in the default browser on .NET Core
            // and later.
            Process.Start(new ProcessStartInfo(
                "https://console.cloud.google.com/apis/credentials") { UseShellExecute = true });
        }
        catch { /* no browser */ }
    }

    private async void OnConnectYouTube(object sender, RoutedEventArgs e)
    {
        // The trimmed credentials are stored and saved first because ConnectAsync reads them from
        // _settings.
        _settings.YtClientId = YtClientIdBox.Text.Trim();
        _settings.YtClientSecret = YtClientSecretBox.Text.Trim();
        _settings.Save();
        YtConnectBtn.IsEnabled = false;
        YtStatusText.Text = "Waiting for browser consent…";
        try
        {
            var error = await YouTubeUploader.ConnectAsync(_settings);
            // A null result means success; any other string is shown as the error text.
            YtStatusText.Text = error ?? "Connected ✓";
        }
        catch (Exception ex)
        {
            YtStatusText.Text = "failed: " + ex.Message;
        }
        finally
        {
            // Re-enabled in finally so the button returns after success, a returned error or an
            // exception.
            YtConnectBtn.IsEnabled = true;
        }
    }
}
