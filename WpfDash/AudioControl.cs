using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using NAudio.CoreAudioApi;
using NAudio.CoreAudioApi.Interfaces;

namespace WpfDash;

// Device-level audio control the way Windows' own dialogs do it. The
// Output/Input rows give per-device volume and mute and switch the default
// device via the same IPolicyConfig call Windows uses internally. A per-app
// layer sits under it: the audio sessions on the current default output show
// up as app rows with their own volume and mute.
//
// COM interop only (NAudio.CoreAudioApi, already a dependency for sound
// cues). Refreshes run off the UI thread.
public sealed partial class AudioControl
{
    public enum RowKind { Output, Input, App }

    public sealed class Row
    {
        public RowKind Kind;
        public string Id = "";                 // device id, or "app:name"
        public string Name = "";
        public float Volume;                   // linear 0..1
        public bool Muted;
        public bool IsDefault;
        public bool Active;                    // session: audibly playing right now
        internal MMDevice? Device;             // null for app rows
        internal AudioSessionControl? Session; // null for device rows
    }
    public List<Row> Rows { get; private set; } = new();
    public string Status { get; private set; } = "";

    private readonly MMDeviceEnumerator _enum = new();
    private readonly Stopwatch _since = Stopwatch.StartNew();
    private long _lastRefreshMs = -10000;      // device topology (count/name/default), 2s
    private long _lastVolumesMs = -10000;      // volume/mute/active sweep, 250ms
    private int _busy;

    // Keep the panel alive, cheaply: volumes and activity get a light sweep
    // every 250ms, device topology only every minIntervalMs. Off-UI-thread,
    // single-flight (a slow COM call never stacks up) and internally throttled.
    public void Refresh(int minIntervalMs = 2000)
    {
        long now = _since.ElapsedMilliseconds;
        bool rebuild = now - _lastRefreshMs >= minIntervalMs;
        bool sweep = now - _lastVolumesMs >= 250;
        if (!rebuild && !sweep) return;
        if (Interlocked.CompareExchange(ref _busy, 1, 0) != 0) return;
        if (rebuild) _lastRefreshMs = now;
        _lastVolumesMs = now;
        var snapshot = Rows;   // which sessions to poll, captured on the UI thread
        Task.Run(() =>
        {
            try { if (rebuild) Rebuild(); else ReadVolumes(snapshot); Status = ""; }
            catch (Exception ex) { Status = "audio: " + ex.Message; }
            finally { Interlocked.Exchange(ref _busy, 0); }
        });
    }

    private static void ReadVolumes(List<Row> rows)
    {
        foreach (var r in rows)
        {
            try
            {
                if (r.Device != null)
                {
                    r.Volume = r.Device.AudioEndpointVolume.MasterVolumeLevelScalar;
                    r.Muted = r.Device.AudioEndpointVolume.Mute;
                }
                else if (r.Session != null)
                {
                    r.Volume = r.Session.SimpleAudioVolume.Volume;
                    r.Muted = r.Session.SimpleAudioVolume.Mute;
                    r.Active = r.Session.AudioMeterInformation.MasterPeakValue > 0.001f;
                }
            }
            catch { /* device or session gone — next topology rebuild refreshes */ }
        }
    }

    private void Rebuild()
    {
        var rows = new List<Row>();
        string defOut = "", defIn = "";
        try { defOut = _enum.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia).ID; } catch { }
        try { defIn = _enum.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Communications).ID; } catch { }

        foreach (var d in _enum.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active))
            rows.Add(new Row { Kind = RowKind.Output, Id = d.ID, Name = Short(d.FriendlyName),
                               IsDefault = d.ID == defOut, Device = d });
        foreach (var d in _enum.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active))
            rows.Add(new Row { Kind = RowKind.Input, Id = d.ID, Name = Short(d.FriendlyName),
                               IsDefault = d.ID == defIn, Device = d });

        // per-app sessions on the current default output, one row per app
        // name; expired sessions are skipped.
        var procNames = _procNames;
        var livePids = new HashSet<uint>();            // names of pids no longer playing are dropped: a pid can be reused
        try
        {
            var sessions = _enum.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia).AudioSessionManager.Sessions;
            var seen = new HashSet<string>();          // one row per app name
            for (int i = 0; i < sessions.Count; i++)
            {
                var s = sessions[i];
                if (s.State == AudioSessionState.AudioSessionStateExpired) continue;  // App already exiting
                string name;
                try
                {
                    uint pid = s.GetProcessID;
                    livePids.Add(pid);
                    if (pid == 0 || s.IsSystemSoundsSession) name = "System sounds";
                    else if (!procNames.TryGetValue(pid, out name!))
                    {
                        try { name = Process.GetProcessById((int)pid).ProcessName; }
                        catch { name = "pid " + pid; }
                        if (name.Equals("iRacingDashWpf", StringComparison.OrdinalIgnoreCase))
                            name = "RaceVisor";
                        procNames[pid] = name;
                    }
                }
                catch { name = "app"; }
                if (!seen.Add(name)) continue;     // second session of same app: keep first
                rows.Add(new Row { Kind = RowKind.App, Id = "app:" + name, Name = name,
                                   Session = s });
            }
        }
        catch { }
        foreach (var pid in procNames.Keys.Where(k => !livePids.Contains(k)).ToList()) procNames.Remove(pid);

        // sensible order: output devices, input devices, apps
        var ordered =
            rows.Where(r => r.Kind == RowKind.Output).OrderByDescending(r => r.IsDefault).ThenBy(r => r.Name)
            .Concat(rows.Where(r => r.Kind == RowKind.Input).OrderByDescending(r => r.IsDefault).ThenBy(r => r.Name))
            .Concat(rows.Where(r => r.Kind == RowKind.App).OrderBy(r => r.Name == "System sounds").ThenBy(r => r.Name))
            .ToList();
        ReadVolumes(ordered);   // initial fill before the swap
        var old = Rows;
        Rows = ordered;
        foreach (var r in old) { r.Device?.Dispose(); r.Session?.Dispose(); }   // release the replaced rows' COM objects and callbacks
    }

    private static string Short(string friendly)
        => friendly.Length > 38 ? friendly[..37] + "…" : friendly;

    // makes a device the default output or input; app rows are refused
    public string SetDefault(Row r)
    {
        if (r.Device == null) return "not a device";
        try
        {
            var pc = (IPolicyConfig)new PolicyConfigClient();
            // every role at once, as the Sounds panel does; the first role
            // that fails stops the switch and is reported.
            foreach (int role in new[] { (int)Role.Console, (int)Role.Multimedia, (int)Role.Communications })
            {
                int hr = pc.SetDefaultEndpoint(r.Id, role);
                if (hr != 0) return $"could not switch ({hr:X8})";
            }
            _lastRefreshMs = -10000;              // next poll reflects it
            return (r.Kind == RowKind.Output ? "output" : "mic") + " → " + r.Name;
        }
        catch (Exception ex) { return "switch failed: " + ex.Message; }
    }

    public string SetVolume(Row r, float v)
    {
        v = Math.Clamp(v, 0f, 1f);
        try
        {
            if (r.Device != null) r.Device.AudioEndpointVolume.MasterVolumeLevelScalar = v;
            else if (r.Session != null) r.Session.SimpleAudioVolume.Volume = v;
            r.Volume = v;
            return $"{r.Name}: {v * 100f:0}%";
        }
        catch (Exception ex) { return "volume failed: " + ex.Message; }
    }

    public string ToggleMute(Row r)
    {
        try
        {
            bool to = !r.Muted;
            if (r.Device != null) r.Device.AudioEndpointVolume.Mute = to;
            else if (r.Session != null) r.Session.SimpleAudioVolume.Mute = to;
            r.Muted = to;
            return r.Name + ": " + (to ? "muted" : "unmuted");
        }
        catch (Exception ex) { return "mute failed: " + ex.Message; }
    }

    // The undocumented audio-policy interface Windows' own Sound settings use
    // to switch the default device.
    [ComImport, Guid("f8679f50-850a-41cf-9c72-430f290290c8"),
     InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IPolicyConfig
    {
        [PreserveSig] int GetMixFormat(string deviceId, IntPtr format);
        [PreserveSig] int GetDeviceFormat(string deviceId, bool isDefault, IntPtr format);
        [PreserveSig] int ResetDeviceFormat(string deviceId);
        [PreserveSig] int SetDeviceFormat(string deviceId, IntPtr endpointFormat, IntPtr mixFormat);
        [PreserveSig] int GetProcessingPeriod(string deviceId, bool isDefault, IntPtr defaultPeriod, IntPtr minPeriod);
        [PreserveSig] int SetProcessingPeriod(string deviceId, IntPtr period);
        [PreserveSig] int GetShareMode(string deviceId, IntPtr mode);
        [PreserveSig] int SetShareMode(string deviceId, IntPtr mode);
        [PreserveSig] int GetPropertyValue(string deviceId, bool bFxStore, IntPtr key, IntPtr value);
        [PreserveSig] int SetPropertyValue(string deviceId, bool bFxStore, IntPtr key, IntPtr value);
        [PreserveSig] int SetDefaultEndpoint([MarshalAs(UnmanagedType.LPWStr)] string deviceId, int role);
        [PreserveSig] int SetEndpointVisibility(string deviceId, bool visible);
    }

    // The COM class behind IPolicyConfig.
    [ComImport, Guid("870af99c-171d-4f9e-af0d-e63df40c2bc9")]
    private class PolicyConfigClient { }


    private readonly Dictionary<uint, string> _procNames = new();

}
