using System;
using System.IO;
using System.Reflection;
using System.Text.Json;

namespace WpfDash;

/// <summary>
/// Media tile knobs: recording quality/length plus overlay preferences.
/// Persisted in Documents\iRacing\irDash_media.json.
/// </summary>
public sealed class MediaSettings
{
    /// <summary>Seconds to wait after [Rec] before rolling.</summary>
    public int RecStartDelaySec { get; set; }
    /// <summary>Recording length in seconds, 0 = until [Stop].</summary>
    public int RecDurationSec { get; set; }
    /// <summary>false = save quietly to the default folder, true = choose exactly where it goes.</summary>
    public bool RecSaveAs { get; set; }

    /// <summary>Frame rate cap for capture + encode.</summary>
    public int Fps { get; set; } = 30;
    /// <summary>Max output width in pixels; 0 = match the screen's native mode.</summary>
    public int MaxWidth { get; set; } = 0;
    /// <summary>H.264 video bitrate in Mb/s (megabits — bitrate is always bits, never bytes).</summary>
    public int BitrateMbps { get; set; } = 12;
    /// <summary>"none" | "system" (desktop audio, default) | "mic".</summary>
    public string AudioSource { get; set; } = "system";
    /// <summary>Capture every connected monitor instead of just the screen the dash is on. Off by default.</summary>
    public bool CaptureAllScreens { get; set; }

    /// <summary>Short label for the audio source.</summary>
    public string AudioLabel => AudioSource == "none" ? "no audio" : AudioSource == "system" ? "sys audio" : "mic";

    /// <summary>Short label for the output resolution.</summary>
    public string ResName => MaxWidth switch
    {
        0 => "Native",
        3840 => "4K",
        2560 => "1440p",
        1920 => "1080p",
        1280 => "720p",
        _ => $"{MaxWidth}px",
    };

    /// <summary>Last overlay window bounds (screen DIPs), restored at startup.</summary>
    public double WinLeft { get; set; }
    public double WinTop { get; set; }
    public double WinWidth { get; set; }
    public double WinHeight { get; set; }

    /// <summary>Draw our own pointer into the recording.</summary>
    public bool DrawnCursor { get; set; }
    /// <summary>How big that drawn cursor is, in DIP px.</summary>
    public double CursorSize { get; set; } = 16;
    /// <summary>The top row of Design hotkeys over the workspace. Off by default.</summary>
    public bool HotZones { get; set; }
    /// <summary>Gaze-pitch fade: widgets go transparent when looking down. Off = steady overlay.</summary>
    public bool LookDownFadeEnabled { get; set; }
    /// <summary>Angle at which the fade is fully invisible.</summary>
    public double LookDownFadeDeg { get; set; } = 35;
    public bool FollowHeadVertical { get; set; }
    public bool StickyDrag { get; set; }
    /// <summary>Legacy transparency mode. On by default.</summary>
    public bool LegacyTransparency { get; set; } = true;
    /// <summary>Pixels either side of a widget edge where a press still resizes instead of moving.</summary>
    public double EdgeGrabMargin { get; set; } = 28;
    /// <summary>Always-on resize grips on the edges of the selected widget.</summary>
    public bool ShowResizeHandles { get; set; } = true;
    /// <summary>Overlay repaint rate in Hz.</summary>
    public double OverlayHz { get; set; } = 60;
    /// <summary>Widget edges snap to the screen and to neighbours within this many pixels.</summary>
    public bool SnapEnabled { get; set; } = true;
    /// <summary>How close (px) a widget edge must be before it snaps.</summary>
    public double SnapDistance { get; set; } = 12;
    /// <summary>Draw the alignment lines while something snaps.</summary>
    public bool ShowSnapGuides { get; set; } = true;

    public bool GlobalControlBar { get; set; }
    /// <summary>Where the global control bar stands.</summary>
    public double GlobalControlBarX { get; set; } = 8;
    public double GlobalControlBarY { get; set; } = 8;

    public bool ShowTooltips { get; set; } = true;

    public string OkbTabOverlay { get; set; } = "RaceVisor";
    public string OkbTabDesigner { get; set; } = "Layout Designer";
    public string OkbTabHotkeys { get; set; } = "RaceVisor - Hotkeys & Controllers";

    /// <summary>YouTube upload: OAuth desktop client + refresh token.</summary>
    public string YtClientId { get; set; } = "";
    public string YtClientSecret { get; set; } = "";
    public string YtRefreshToken { get; set; } = "";
    /// <summary>Google's sign-in and API addresses, {0} being the host (accounts.google.com, oauth2.googleapis.com, www.googleapis.com).</summary>
    public string YtApiUrl { get; set; } = "https://{0}";

    /// <summary>Restores every settable property to its default value.</summary>
    public void ResetToDefaults()
    {
        var fresh = new MediaSettings();
        foreach (var p in typeof(MediaSettings).GetProperties())
            if (p.CanRead && p.CanWrite)
                try { p.SetValue(this, p.GetValue(fresh)); } catch { }
    }

    public DateTime CommunityLastSyncUtc { get; set; }
    public bool CommunityTracksDownload { get; set; } = true;

    public bool PioneerOptIn { get; set; } = false;
    public string PioneerDisplayName { get; set; } = "";
    public bool PioneerNotStaff { get; set; } = false;

    /// <summary>JSON file path for this host's preferences.</summary>
    private static string PathFile =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                     "iRacing", "irDash_media.json");

    public static MediaSettings Load()
    {
        try
        {
            if (File.Exists(PathFile))
                return JsonSerializer.Deserialize<MediaSettings>(File.ReadAllText(PathFile)) ?? new MediaSettings();
        }
        catch { }
        return new MediaSettings();
    }

    public void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(PathFile)!);
            File.WriteAllText(PathFile, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch { }
    }

    public string Describe() => $"{ResName} · {Fps}fps · {BitrateMbps}Mb · {AudioLabel}";
}
