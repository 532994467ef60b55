using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace WpfDash;

/// <summary>
/// The dash's link to FloDee, the outside launcher app: is it running, start it, and open / close
/// its window. Its other actions need FloDee's remote control, which this link doesn't speak, so
/// the only action offered is the open / close one. Returns the text the callers flash.
/// </summary>
public static class FloDeeLink
{
    public readonly record struct FloDeeAction(string Id, string Name, string Description);

    public static IReadOnlyList<FloDeeAction> Actions { get; } =
        new[] { new FloDeeAction("VizFloDee", "Open / Close FloDee", "starts FloDee if needed") };

    [DllImport("user32.dll")] private static extern nint GetForegroundWindow();
    [DllImport("user32.dll")] private static extern bool SetForegroundWindow(nint hWnd);
    [DllImport("user32.dll")] private static extern bool ShowWindow(nint hWnd, int cmd);

    private static long _checkedAt = -1000;
    private static bool _running;

    /// <summary>Process check, at most once a second (the widget reads it every frame).</summary>
    public static bool IsRunning
    {
        get
        {
            if (Environment.TickCount64 - _checkedAt >= 1000)
            {
                var ps = Process.GetProcessesByName("FloDee");
                _running = ps.Length > 0;
                foreach (var p in ps) p.Dispose();
                _checkedAt = Environment.TickCount64;
            }
            return _running;
        }
    }

    public static string State => IsRunning ? "running (no remote control)" : "not running";

    private static IEnumerable<string> ExeCandidates() => new[]
    {
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "FloDee", "FloDee.exe"),
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "FloDee", "FloDee.exe"),
    };

    public static string Run(string id)
    {
        if (id != "VizFloDee") return "FloDee's actions need its remote control";
        var p = Process.GetProcessesByName("FloDee").FirstOrDefault();
        if (p == null)
        {
            // Not installed where expected: the shell still finds it if it is registered.
            var exe = ExeCandidates().FirstOrDefault(File.Exists) ?? "FloDee.exe";
            try { Process.Start(new ProcessStartInfo(exe) { UseShellExecute = true }); }
            catch { return "FloDee not found - install it or start it once yourself"; }
            _checkedAt = -1000;
            return "starting FloDee…";
        }
        using (p)
        {
            nint h = p.MainWindowHandle;
            if (h == 0) return "FloDee is running without a window";
            if (GetForegroundWindow() == h) { ShowWindow(h, 6); return "FloDee closed"; }   // SW_MINIMIZE
            ShowWindow(h, 9);                                                                // SW_RESTORE
            SetForegroundWindow(h);
            return "FloDee opened";
        }
    }
}
