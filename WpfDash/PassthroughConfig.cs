using System.IO;
using System.Text;
using System.Text.Json;

namespace WpfDash;

/// <summary>
/// Shares RaceVisor's layout (widget on/off, passthrough geometry) with the OpenXR API layer
/// (RaceVisor.PassthroughLayer), which reads <c>%LocalAppData%\RaceVisor\passthrough.json</c>.
///
/// The pose and physical size come from OKB's settings (Views.json on disk); the portal
/// polygons are the passthrough widgets' mask points mapped onto that size.
/// </summary>
public static class PassthroughConfig
{
    public static string Dir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RaceVisor");
    public static string PathFile => Path.Combine(Dir, "passthrough.json");
    public static string LayerDir => Path.Combine(Dir, "PassthroughLayer");
    public static string LayerManifest => Path.Combine(LayerDir,
        "XR_APILAYER_RACEVISOR_passthrough.json");

    static bool _follow;
    static string _last = "";
    static double _recenter = Math.Floor((DateTime.UtcNow - DateTime.UnixEpoch).TotalSeconds);

    /// <summary>Ask the running layer to re-anchor on its next frame. Fed with the millisecond
    /// Unix epoch so the rising edge of the "recenter" field is the instant the button was
    /// pressed — every rewrite after that carries the same value.</summary>
    public static void Recenter()
    {
        _recenter = Math.Floor((DateTime.UtcNow - DateTime.UnixEpoch).TotalSeconds * 1000);
        _last = ""; // widget geometry may be unchanged, but the layer still needs the command
    }

    public static bool Follow
    {
        get => _follow;
        set { if (_follow != value) { _follow = value; _last = ""; } }
    }

    public static void Sync(WidgetLayout? layout)
    {
        try
        {
            var portals = new List<string>();
            var pose = OkbSettings.Read();
            if (layout is not null && pose is not null)
            {
                const double aspect = 1280.0 / 720.0;
                var w = pose.Width; var h = pose.Height;
                if (w / h > aspect) w = h * aspect; else h = w / aspect;
                foreach (var wg in layout.Widgets)
                    if (wg.Type == WidgetType.Passthrough)
                    {
                        var pv = wg.PortalMaskPoints();
                        if (pv.Count < 3)
                            pv = new() { (0, 0), (1, 0), (1, 1), (0, 1) };
                        var sb = new StringBuilder("{\"pose\":{");
                        sb.Append(string.Create(System.Globalization.CultureInfo.InvariantCulture,
                            $"\"x\":{pose.X:0.####},\"y\":{pose.EyeY:0.####},\"z\":{pose.Z:0.####}," +
                            $"\"rx\":{pose.RX:0.####},\"ry\":{pose.RY:0.####},\"rz\":{pose.RZ:0.####}"));
                        sb.Append("},\"polygon\":[");
                        for (int i = 0; i < pv.Count; i++)
                        {
                            var px = wg.X + pv[i].X * wg.Width;
                            var py = wg.Y + pv[i].Y * wg.Height;
                            var x = (px / 1600.0 - 0.5) * w;
                            var y = (0.5 - py / 900.0) * h;
                            if (i > 0) sb.Append(',');
                            sb.Append(string.Create(System.Globalization.CultureInfo.InvariantCulture,
                                $"[{x:0.####},{y:0.####}]"));
                        }
                        sb.Append("]}");
                        portals.Add(sb.ToString());
                    }
            }
            var json = string.Create(System.Globalization.CultureInfo.InvariantCulture,
                $"{{\"enabled\":{(portals.Count > 0 ? "true" : "false")},\"follow\":{(_follow ? "true" : "false")},\"recenter\":{_recenter:0},\"portals\":[{string.Join(",", portals)}]}}");
            if (json == _last) return;
            Directory.CreateDirectory(Dir);
            File.WriteAllText(PathFile, json);
            _last = json;
        }
        catch { }
    }

    /// <summary>Is the OpenXR API layer registered for implicit load? (HKLM value 0 under
    /// ...\OpenXR\1\ApiLayers\Implicit keyed by manifest path.)</summary>
    public static bool Installed
    {
        get
        {
            try
            {
                using var k = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
                    @"SOFTWARE\Khronos\OpenXR\1\ApiLayers\Implicit");
                return k?.GetValue(LayerManifest) is int v && v == 0 && File.Exists(LayerManifest);
            }
            catch { return false; }
        }
    }

    /// <summary>Unpack the layer DLL + manifest into RaceVisor\PassthroughLayer (the manifest's
    /// library_path is relative to itself). Per-user, no elevation needed.</summary>
    static bool ExtractLayer(out string error)
    {
        error = "";
        try
        {
            Directory.CreateDirectory(LayerDir);
            var asm = typeof(PassthroughConfig).Assembly;
            // File on disk is named after {YourLayerName} per the OpenXR spec; manifest is
            // embedded as-is.
            foreach (var (res, dest) in new[]
            {
                ("RaceVisor.PassthroughLayer.dll", "XR_APILAYER_RACEVISOR_passthrough.dll"),
                ("RaceVisor.PassthroughLayer.json", "XR_APILAYER_RACEVISOR_passthrough.json"),
            })
            {
                using var s = asm.GetManifestResourceStream(res);
                if (s is null) { error = $"{res} is not in this build"; return false; }
                using (var f = File.Create(Path.Combine(LayerDir, dest)))
                    s.CopyTo(f);
            }
            return true;
        }
        catch (Exception e) { error = e.Message; return false; }
    }

    /// <summary>Register/unregister via an elevated PowerShell (HKLM write needs admin; shows one
    /// UAC prompt). Installing also extracts the layer files first, so a bundled build can
    /// self-install without a separate installer. Returns a status message.</summary>
    public static string Install(bool remove)
    {
        if (!remove && !ExtractLayer(out var extractErr))
            return "passthrough layer: " + extractErr;
        var name = LayerManifest.Replace("'", "''");
        var cmd = remove
            ? $"Remove-ItemProperty -Path 'HKLM:\\SOFTWARE\\Khronos\\OpenXR\\1\\ApiLayers\\Implicit' -Name '{name}' -ErrorAction SilentlyContinue"
            : $"$k='HKLM:\\SOFTWARE\\Khronos\\OpenXR\\1\\ApiLayers\\Implicit'; if(-not (Test-Path $k)){{New-Item -Path $k -Force|Out-Null}}; New-ItemProperty -Path $k -Name '{name}' -PropertyType DWord -Value 0 -Force|Out-Null";
        try
        {
            using var p = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
                "powershell.exe", "-NoProfile -ExecutionPolicy Bypass -WindowStyle Hidden -Command \"" +
                cmd.Replace("\"", "\\\"") + "\"")
            { UseShellExecute = true, Verb = "runas", CreateNoWindow = true,
              WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden });
            p?.WaitForExit(30000);
        }
        catch (Exception e)
        {
            return "passthrough layer: " + (e.Message.Contains("cancel", StringComparison.OrdinalIgnoreCase)
                ? "UAC prompt declined" : e.Message);
        }
        if (!remove)
            return Installed
                ? "passthrough layer installed - set Meta Quest Link as the OpenXR runtime and restart the sim"
                : "passthrough layer: not registered (check the UAC prompt)";
        return Installed ? "passthrough layer: still registered (check the UAC prompt)"
                         : "passthrough layer removed - restart the sim";
    }
}
