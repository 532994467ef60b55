using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace WpfDash;

/// <summary>
/// Drives OpenKneeboard remotely.
///
/// Preferred path is the C API: OpenKneeboard_CAPI64.dll's OpenKneeboard_send_utf8 is handed the
/// action name as a "RemoteUserAction".
///
/// Fallback, when the DLL is missing or unresolvable, is spawning the remote-control exes installed
/// next to the SET_TAB one.
/// </summary>
public static class OkbRemote
{
    private static string? _setTabExe;
    private static bool _searched;

    private static string? SetTabExe
    {
        get
        {
            if (_searched) return _setTabExe;
            _searched = true;
            string[] roots = { @"C:\Program Files\OpenKneeboard", @"C:\Program Files (x86)\OpenKneeboard" };
            foreach (var root in roots)
            {
                try
                {
                    if (!Directory.Exists(root)) continue;
                    _setTabExe = Directory.GetFiles(root, "OpenKneeboard-RemoteControl-SET_TAB.exe", SearchOption.AllDirectories).FirstOrDefault();
                    if (_setTabExe != null) break;
                }
                catch { }
            }
            return _setTabExe;
        }
    }

    public static bool Available => SetTabExe != null;

    // ── C API path ──────────────────────────────────────────────────────────────────────

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void SendUtf8(IntPtr name, nuint nameLen, IntPtr value, nuint valueLen);

    private static bool _dllTried;
    private static SendUtf8? _send;

    /// <summary>Located on disk and loaded lazily on first use.</summary>
    private static SendUtf8? Send
    {
        get
        {
            if (_dllTried) return _send;
            _dllTried = true;
            try
            {
                string[] roots = { @"C:\Program Files\OpenKneeboard", @"C:\Program Files (x86)\OpenKneeboard" };
                foreach (var root in roots)
                {
                    if (!Directory.Exists(root)) continue;
                    var dll = Directory.GetFiles(root, "OpenKneeboard_CAPI64.dll", SearchOption.AllDirectories).FirstOrDefault();
                    if (dll == null) continue;
                    var lib = NativeLibrary.Load(dll);
                    var ptr = NativeLibrary.GetExport(lib, "OpenKneeboard_send_utf8");
                    _send = Marshal.GetDelegateForFunctionPointer<SendUtf8>(ptr);
                    break;
                }
            }
            catch { _send = null; }
            return _send;
        }
    }

    /// <summary>
    /// Fires a named action. Returns nothing; failures are silent.
    /// </summary>
    public static void UserAction(string action)
    {
        var send = Send;
        if (send != null)
        {
            var name = Encoding.UTF8.GetBytes("RemoteUserAction");
            var value = Encoding.UTF8.GetBytes(action);
            var np = Marshal.AllocHGlobal(name.Length);
            var vp = Marshal.AllocHGlobal(value.Length);
            try
            {
                Marshal.Copy(name, 0, np, name.Length);
                Marshal.Copy(value, 0, vp, value.Length);
                send(np, (nuint)name.Length, vp, (nuint)value.Length);
                return;
            }
            catch { }
            finally { Marshal.FreeHGlobal(np); Marshal.FreeHGlobal(vp); }
        }

        try
        {
            var set = SetTabExe;
            if (set == null) return;
            var exe = Path.Combine(Path.GetDirectoryName(set)!, $"OpenKneeboard-RemoteControl-{action}.exe");
            if (!File.Exists(exe)) return;
            Process.Start(new ProcessStartInfo(exe) { UseShellExecute = false, CreateNoWindow = true })?.Dispose();
        }
        catch { }
    }

    // ── Named actions ───────────────────────────────────────────────────────────────────

    /// <summary>Recenters the overlay's head-locked position — in OKB and in passthrough both.</summary>
    public static void Recenter()
    {
        PassthroughConfig.Recenter();
        UserAction("RECENTER_VR");
    }

    public static void ToggleVisibility() => UserAction("TOGGLE_VISIBILITY");
    public static void Show() => UserAction("SHOW");
    public static void Hide() => UserAction("HIDE");

    /// <summary>
    /// Switches tabs by title through the SET_TAB remote-control exe, which takes the name as an argument.
    /// </summary>
    public static void SetTab(string tabTitle)
    {
        var exe = SetTabExe;
        if (exe == null || string.IsNullOrWhiteSpace(tabTitle)) return;
        try
        {
            var psi = new ProcessStartInfo(exe) { UseShellExecute = false, CreateNoWindow = true };
            psi.ArgumentList.Add("name");
            psi.ArgumentList.Add(tabTitle);
            Process.Start(psi)?.Dispose();
        }
        catch { }
    }
}
