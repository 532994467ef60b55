using System;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace WpfDash;

// Build age. <BuildDate> is stamped at publish and embedded as assembly
// metadata; a build without the stamp is undated and never ages.
//
//   >= 30 days old: stale notice ("update soon"). Still runs.
//   >= 60 days old: expiry message text; the hard stop itself is disabled.
public static class BuildInfo
{
    public const int WarnAfterDays = 30;
    public const int HardStopAfterDays = 60;

    // Hard-stop is DISABLED: the age warning still fires, but the app always
    // runs (IsExpired is always false).
    public const bool HardStopEnabled = false;

    // Where stale builds point testers.
    public const string DownloadUrl = "https://racevisor.example/download.html";

    private static DateTime? ReadBuildDate()
    {
        try
        {
            var asm = Assembly.GetEntryAssembly();
            var meta = asm?.GetCustomAttributes<AssemblyMetadataAttribute>()
                          .FirstOrDefault(a => a.Key == "BuildDate");
            if (meta?.Value != null &&
                DateTime.TryParse(meta.Value, null, DateTimeStyles.RoundtripKind, out var stamped))
                return stamped.ToUniversalTime();
        }
        catch { /* ignore */ }
        return null;
    }

    public static DateTime? BuiltUtc => _built;

    public static int AgeDays => _built == null ? 0
        : Math.Max(0, (int)(DateTime.UtcNow - _built.Value).TotalDays);

    public static bool IsStale => _built != null && AgeDays >= WarnAfterDays;
    public static bool IsExpired => false;  // hard-stop disabled — never expires

    public static string? StaleNotice => IsStale
        ? $"⚠ This RaceVisor build is {AgeDays} days old — get a current one at racevisor.example/download.html"
        : null;

    public static string ExpiredMessage =>
        $"This RaceVisor build is {AgeDays} days old and has expired.\n\n" +
        $"Pre-1.0 builds are set to stop after {HardStopAfterDays} days so that known-buggy " +
        $"versions do not stay in use indefinitely.\n\nDownload a current build:\n{DownloadUrl}";

    private static readonly DateTime? _built = ReadBuildDate();
}
