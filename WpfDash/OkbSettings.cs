using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace WpfDash;

/// <summary>
/// Reads, writes and orchestrates OpenKneeboard's user settings, for users who would
/// rather not open OKB at all. Everything here lands in OKB's own profile store:
///   %LocalAppData%\OpenKneeboard\Settings\Profiles\&lt;profile GUID&gt;\Views.json
/// RaceVisor acts on the first View of that file.
/// </summary>
public static class OkbSettings
{
    public sealed record Pose(double X, double EyeY, double Z, double RX,
                              double RY, double RZ, double Width, double Height);

    static string SettingsRoot => Path.Combine(Environment.GetFolderPath(
        Environment.SpecialFolder.LocalApplicationData), "OpenKneeboard", "Settings");

    /// <summary>The profile RaceVisor should act on: prefer the GUID OKB has activated
    /// (it is ActiveProfile in Profiles.json), otherwise fall back to the first profile
    /// that actually has a Views.json.</summary>
    public static string? ViewsFile
    {
        get
        {
            try
            {
                var profiles = Path.Combine(SettingsRoot, "Profiles.json");
                if (File.Exists(profiles))
                {
                    var j = JsonNode.Parse(File.ReadAllText(profiles));
                    var active = j?["ActiveProfile"]?.GetValue<string>();
                    if (!string.IsNullOrEmpty(active))
                    {
                        var f = Path.Combine(SettingsRoot, "Profiles", active, "Views.json");
                        if (File.Exists(f)) return f;
                    }
                }
                var dir = Path.Combine(SettingsRoot, "Profiles");
                if (Directory.Exists(dir))
                    foreach (var p in Directory.GetDirectories(dir))
                    {
                        var f = Path.Combine(p, "Views.json");
                        if (File.Exists(f)) return f;
                    }
                // Pre-profiles OKB kept settings flat in Settings\.
                var flat = Path.Combine(SettingsRoot, "Views.json");
                return File.Exists(flat) ? flat : null;
            }
            catch { return null; }
        }
    }

    /// <summary>Our own backup of the file as it was when we first wrote it. Kept next to
    /// OKB's file rather than in RaceVisor's folder on purpose, so the two travel together.</summary>
    public static string? BackupFile => ViewsFile is { } f ? f + ".racevisor-backup" : null;

    public static bool HasBackup => BackupFile is { } b && File.Exists(b);

    // Use the first view; its pose and size sit under VR.Config.
    static JsonNode? View0(JsonNode root) => root["Views"]?[0];
    internal static double ReadNumber(JsonNode? n, string k, double def) => n?[k]?.GetValue<double>() ?? def;

    public static Pose? Read()
    {
        try
        {
            var file = ViewsFile;
            if (file is null) return null;
            var root = JsonNode.Parse(File.ReadAllText(file));
            var vr = View0(root!)?["VR"]?["Config"];
            var pose = vr?["Pose"];
            var phy = vr?["MaximumPhysicalSize"];
            return new Pose(
                ReadNumber(pose, "X", 0.15), ReadNumber(pose, "EyeY", -0.7), ReadNumber(pose, "Z", -0.4),
                ReadNumber(pose, "RX", -1.2566370614359172), ReadNumber(pose, "RY", -0.09817477042468103),
                ReadNumber(pose, "RZ", 0), ReadNumber(phy, "Width", 0.4), ReadNumber(phy, "Height", 0.75));
        }
        catch { return null; }
    }

    /// <summary>Write a pose into OKB's first view. Writes OKB's file directly, so the caller
    /// should only do this while OKB is NOT running — OKB rewrites its settings file on exit
    /// and would overwrite the change.</summary>
    public static bool Write(Pose p)
    {
        try
        {
            var file = ViewsFile;
            if (file is null) return false;
            EnsureBackup(file);
            var root = JsonNode.Parse(File.ReadAllText(file));
            if (root is null) return false;
            var view0 = View0(root);
            if (view0 is null) return false;
            var vr = view0["VR"] as JsonObject ?? new JsonObject();
            view0["VR"] = vr;
            var cfg = vr["Config"] as JsonObject ?? new JsonObject();
            vr["Config"] = cfg;
            cfg["Pose"] = new JsonObject
            {
                ["X"] = p.X, ["EyeY"] = p.EyeY, ["Z"] = p.Z,
                ["RX"] = p.RX, ["RY"] = p.RY, ["RZ"] = p.RZ,
            };
            cfg["MaximumPhysicalSize"] = new JsonObject { ["Width"] = p.Width, ["Height"] = p.Height };
            var tmp = file + ".tmp";
            File.WriteAllText(tmp, root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
            File.Move(tmp, file, overwrite: true);
            return true;
        }
        catch { return false; }
    }

    static void EnsureBackup(string f)
    {
        try
        {
            var bak = f + ".racevisor-backup";
            if (!File.Exists(bak)) File.Copy(f, bak);
        }
        catch { }
    }

    /// <summary>Put OKB's settings back the way they were before RaceVisor first wrote them.</summary>
    public static bool RestoreOriginal()
    {
        try
        {
            var file = ViewsFile;
            if (file is null || !File.Exists(file + ".racevisor-backup")) return false;
            File.Copy(file + ".racevisor-backup", file, overwrite: true);
            return true;
        }
        catch { return false; }
    }

    static string? AppExe => new[]
    {
        @"C:\Program Files\OpenKneeboard\bin\OpenKneeboardApp.exe",
        @"C:\Program Files (x86)\OpenKneeboard\bin\OpenKneeboardApp.exe",
    }.FirstOrDefault(File.Exists);

    public static bool IsRunning
    {
        get
        {
            var found = System.Diagnostics.Process.GetProcessesByName("OpenKneeboardApp");
            foreach (var p in found) p.Dispose();
            return found.Length > 0;
        }
    }

    /// <summary>Close OKB and start it again. Used after writing a setting, because OKB holds
    /// its settings in memory from startup and would otherwise rewrite over the file on exit.</summary>
    public static bool Restart()
    {
        try
        {
            var exe = AppExe;
            if (exe is null) return false;
            foreach (var p in System.Diagnostics.Process.GetProcessesByName("OpenKneeboardApp"))
                try
                {
                    if (!p.CloseMainWindow()) p.Kill();
                    p.WaitForExit(4000);
                    if (!p.HasExited) p.Kill();
                }
                catch { }
                finally { p.Dispose(); }
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(exe) { UseShellExecute = true })?.Dispose();
            return true;
        }
        catch { return false; }
    }
}
