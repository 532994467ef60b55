/*
 * Loads the OpenVR runtime from a Steam install and reads the headset pose on a background thread,
 * independent of any game telemetry. Attaching happens only when a vrserver process exists. It
 * binds the exports once and resolves the IVRSystem pose call, then hands VrPerf a lambda for
 * fetching the compositor interface. Each loop pass (about every 33 ms) stores pitch and height
 * and then calls VrPerf.Poll. TearDown clears availability and detaches VrPerf before shutting the
 * runtime down, so a later pass can reattach from scratch.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;

namespace WpfDash;

// Head pose straight off the headset through OpenVR, independent of whatever
// the game publishes as telemetry. A background thread polls the HMD pose at
// ~30Hz and drives VrPerf.Poll off the same iteration.
public static class VrPose
{
    public static bool Available => _available;

    // Pitch in degrees. Null if SteamVR isn't running, OpenVR can't be
    // loaded, or the headset isn't tracking.
    public static float? PitchDeg => _available ? _pitchMilliDeg / 1000f : null;
    /// <summary>
    /// Vertical position of the headset, taken from the translation column of the pose matrix.
    /// </summary>
    public static float? HeadY    => _available ? _headYMilli / 1000f : null;

    public static string Status { get; private set; } = "not started";

    /// <summary>
    /// The poll thread writes these and the properties read them from other threads. Values are
    /// kept in thousandths as ints: a pitch of 12.345 degrees is stored as 12345 and divided by
    /// 1000 on read.
    /// </summary>
    static volatile bool _available;
    static volatile int _pitchMilliDeg;
    static volatile int _headYMilli;
    static Thread? _thread;
    static volatile bool _running;

    // Background application: reads poses and timings, never presents.
    const int VRApplication_Background = 3;
    const int TrackingUniverseSeated = 0;
    const int TrackingUniverseStanding = 1;
    const string IVRSystemVersion = "FnTable:IVRSystem_022";

    static InitInternalFn? _init;
    static GetGenericInterfaceFn? _getInterface;
    static ShutdownInternalFn? _shutdown;
    static GetPosesFn? _getPoses;

    // Default Steam install first, then every library folder it lists.
    static string? FindDll()
    {
        // The default install root always comes first. Each quoted "path" entry in
        // libraryfolders.vdf is added after its doubled backslashes are collapsed, so
        // D:\\SteamLibrary becomes D:\SteamLibrary. Duplicates are skipped.
        var steamRoots = new List<string> { @"C:\Program Files (x86)\Steam" };
        // If the vdf can't be read, the search falls back to the default root alone.
        try
        {
            string vdf = @"C:\Program Files (x86)\Steam\steamapps\libraryfolders.vdf";
            if (File.Exists(vdf))
            {
                foreach (string raw in File.ReadAllLines(vdf))
                {
                    var m = System.Text.RegularExpressions.Regex.Match(raw, "\"path\"\\s*\"(.+?)\"");
                    if (!m.Success) continue;
                    string p = m.Groups[1].Value.Replace("\\\\", "\\");
                    if (!steamRoots.Contains(p)) steamRoots.Add(p);
                }
            }
        }
        catch { }
        foreach (string root in steamRoots)
        {
            string dll = Path.Combine(root, @"steamapps\common\SteamVR\bin\win64\openvr_api.dll");
            if (File.Exists(dll)) return dll;
        }
        return null;
    }

    public static void Start()
    {
        // Calling Start again while a thread exists does nothing.
        if (_thread != null) return;
        _running = true;
        _thread = new Thread(Loop) { IsBackground = true, Name = "openvr-pose" };
        _thread.Start();
    }

    public static void Stop()
    {
        _running = false;
        // The loop only sees _running on its next check, so the wait is capped at 500 ms before
        // TearDown runs.
        _thread?.Join(500);
        _thread = null;
        TearDown();
    }

    static bool TryAttach()
    {
        try
        {
            // Initialising OpenVR without a running server would start SteamVR.
            if (Process.GetProcessesByName("vrserver").Length == 0)
            {
                Status = "SteamVR not running";
                return false;
            }

            // The DLL is loaded and its three exports are bound only once. Later reattaches reuse
            // these delegates and just call init again.
            if (_init == null)
            {
                string? dll = FindDll();
                if (dll == null)
                {
                    Status = "openvr_api.dll not found";
                    return false;
                }
                nint module = NativeLibrary.Load(dll);
                _init = Marshal.GetDelegateForFunctionPointer<InitInternalFn>(NativeLibrary.GetExport(module, "VR_InitInternal"));
                _getInterface = Marshal.GetDelegateForFunctionPointer<GetGenericInterfaceFn>(NativeLibrary.GetExport(module, "VR_GetGenericInterface"));
                _shutdown = Marshal.GetDelegateForFunctionPointer<ShutdownInternalFn>(NativeLibrary.GetExport(module, "VR_ShutdownInternal"));
            }

            int error = 0;
            // The return value is ignored, and success is judged only by the error out-parameter.
            // A non-zero error code appears in Status.
            _init(ref error, VRApplication_Background);
            if (error != 0)
            {
                Status = $"OpenVR init failed ({error})";
                return false;
            }

            nint ptr = _getInterface!(IVRSystemVersion, ref error);
            if (ptr == IntPtr.Zero || error != 0)
            {
                Status = $"IVRSystem unavailable ({error})";
                // The runtime was just initialised, so it is shut down again before reporting
                // failure.
                try { _shutdown!(); } catch { }
                return false;
            }

            // Reads the leading function-table pointers in declaration order. The pose call is the
            // twelfth slot, so the struct's field order must match OpenVR's table.
            var vt = Marshal.PtrToStructure<IVRSystemTable>(ptr);
            if (vt.GetDeviceToAbsoluteTrackingPose == IntPtr.Zero)
            {
                Status = "pose function missing";
                return false;
            }
            _getPoses = Marshal.GetDelegateForFunctionPointer<GetPosesFn>(vt.GetDeviceToAbsoluteTrackingPose);

            // The error code is discarded here. VrPerf.Attach treats a zero pointer as unavailable
            // and tries the next version.
            VrPerf.Attach(ver =>
            {
                int err = 0;
                return _getInterface!(ver, ref err);
            });
            // An empty Status means attached and polling.
            Status = "";
            return true;
        }
        catch (Exception ex)
        {
            Status = "OpenVR error: " + ex.GetType().Name;
            return false;
        }
    }

    // IVRChaperone slot 8 is ResetZeroPose.
    public static bool RecenterSeated()
    {
        try
        {
            // Requires a live tracked pose and a bound interface function.
            if (!_available || _getInterface == null) return false;
            int error = 0;
            nint cp = _getInterface("FnTable:IVRChaperone_004", ref error);
            if (cp == IntPtr.Zero || error != 0) return false;
            // Reads function-table slot 8 directly, so this depends on that table version's
            // layout.
            nint reset = Marshal.ReadIntPtr(cp, 8 * IntPtr.Size);
            if (reset == IntPtr.Zero) return false;
            Marshal.GetDelegateForFunctionPointer<ResetZeroPoseFn>(reset)(TrackingUniverseSeated);
            return true;
        }
        catch { return false; }
    }

    static void TearDown()
    {
        // Cleared first, so PitchDeg and HeadY return null while teardown is in progress.
        _available = false;
        _getPoses = null;
        VrPerf.Detach();
        try { _shutdown?.Invoke(); } catch { }
    }

    static void Loop()
    {
        var poses = new TrackedDevicePose[1];
        while (_running)
        {
            // A failed attach waits 3 seconds before retrying, which keeps process scans and init
            // attempts infrequent.
            if (_getPoses == null && !TryAttach())
            {
                Thread.Sleep(3000);
                continue;
            }
            try
            {
                // Requests one pose in standing space with zero prediction. Index 0 is the
                // headset.
                _getPoses!(TrackingUniverseStanding, 0f, poses, 1);
                var pose = poses[0];
                if (pose.PoseIsValid && pose.DeviceIsConnected)
                {
                    var m = pose.DeviceToAbsoluteTracking;
                    // Pitch is the arcsine of the negated row-1, column-2 rotation element. The
                    // value is clamped because float rounding can push it past ±1, where Asin
                    // returns NaN. For example, m6 = -0.5 gives 30 degrees, which is stored as
                    // 30000.
                    _pitchMilliDeg = (int)(MathF.Asin(Math.Clamp(-m.m6, -1f, 1f)) * 180f / MathF.PI * 1000f);
                    _headYMilli = (int)(m.m7 * 1000f);
                    _available = true;
                }
                else
                {
                    // Not tracking makes the getters return null, but frame timing is still polled
                    // below.
                    _available = false;
                }
                VrPerf.Poll();
            }
            catch
            {
                // Any failure is treated as the runtime going away. After teardown, the next pass
                // finds _getPoses null and tries to attach again.
                TearDown();
                Status = "SteamVR disconnected";
                Thread.Sleep(2000);
            }
            Thread.Sleep(33);
        }
        // Also runs when Stop ends the loop, so the runtime is shut down from this thread.
        TearDown();
    }

    private delegate uint InitInternalFn(ref int error, int applicationType);
    private delegate nint GetGenericInterfaceFn([MarshalAs(UnmanagedType.LPStr)] string version, ref int error);
    private delegate void ShutdownInternalFn();
    private delegate void GetPosesFn(int origin, float predictedSecondsToPhotons, [In, Out] TrackedDevicePose[] poses, uint poseCount);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate void ResetZeroPoseFn(int origin);

    /// <summary>
    /// Row-major 3x4 transform: m0–m2, m4–m6 and m8–m10 hold the rotation, and m3, m7 and m11 hold
    /// the translation.
    /// </summary>
    private struct HmdMatrix34
    {
        public float m0;
        public float m1;
        public float m2;
        public float m3;
        public float m4;
        public float m5;
        public float m6;
        public float m7;
        public float m8;
        public float m9;
        public float m10;
        public float m11;
    }

    // Leading slots of the IVRSystem function table, up to the pose call.
    private struct IVRSystemTable
    {
        public nint GetRecommendedRenderTargetSize;
        public nint GetProjectionMatrix;
        public nint GetProjectionRaw;
        public nint ComputeDistortion;
        public nint GetEyeToHeadTransform;
        public nint GetTimeSinceLastVsync;
        public nint GetD3D9AdapterIndex;
        public nint GetDXGIOutputInfo;
        public nint GetOutputDevice;
        public nint IsDisplayOnDesktop;
        public nint SetDisplayVisibility;
        public nint GetDeviceToAbsoluteTrackingPose;
    }

    /// <summary>
    /// Must match OpenVR's pose layout for the array marshalling to work. Each bool is marshalled
    /// as a single byte.
    /// </summary>
    private struct TrackedDevicePose
    {
        public HmdMatrix34 DeviceToAbsoluteTracking;
        public float vx;
        public float vy;
        public float vz;
        public float avx;
        public float avy;
        public float avz;
        public int TrackingResult;
        [MarshalAs(UnmanagedType.I1)]
        public bool PoseIsValid;
        [MarshalAs(UnmanagedType.I1)]
        public bool DeviceIsConnected;
    }
}
