using System.Runtime.InteropServices;

namespace WpfDash;

// SteamVR-only GPU-side timing, read from the IVRCompositor frame timings.
//
//   AppGpuMs    — how long the game spends rendering a frame, and therefore
//                 what it is costing out of your frame budget
//   Reprojected — frames that were CPU- and/or GPU-bound and had to be
//                 synthesised. This is the one that turns into motion sickness.
//
// GPU timing is comparable across machines where CPU timing isn't, so this is
// better context for other drivers' pace than wall-clock intervals are.
public static class VrPerf
{
    // Latest stats. Null = SteamVR running but no VR app presenting right now.
    public static Stats? Current { get; private set; }
    public static string Status { get; private set; } = "SteamVR not running";

    // ReprojectionFlags bits from the OpenVR docs.
    const uint ReprojectionReasonCpu = 1u << 0;
    const uint ReprojectionReasonGpu = 1u << 1;
    const uint ReprojectionAsync = 1u << 2;
    const uint ReprojectionMotion = 1u << 3;
    const uint ThrottleMask = 0xF00;

    private delegate uint GetFrameTimingsFn(
        [In, Out] FrameTiming[] timings,
        uint count);

    private static GetFrameTimingsFn? _getTimings;

    static FrameTiming[] _buf = new FrameTiming[16];
    static uint _lastIndex;

    // Rolling window, trimmed to ~1s regardless of how often we poll — at
    // 72Hz a one-second window is ~70 entries, which is responsive but
    // doesn't jitter on a single bad frame.
    static readonly List<FrameTiming> _window = new();
    static double _lastPublish;

    // Called from VrPose once IVRSystem is up; the compositor interface is
    // fetched through the same VR_GetGenericInterface.
    internal static void Attach(Func<string, nint> getInterface)
    {
        _getTimings = null;
        // Interface version and the vtable slot of GetFrameTimings in it.
        string[][] versions =
        {
            new[] { "FnTable:IVRCompositor_028", "10" },
            new[] { "FnTable:IVRCompositor_027", "9" },
            new[] { "FnTable:IVRCompositor_026", "9" }
        };
        foreach (var v in versions)
        {
            try
            {
                nint iface = getInterface(v[0]);
                if (iface == 0) continue;
                var vt = Marshal.ReadIntPtr(iface, int.Parse(v[1]) * IntPtr.Size);
                if (vt == 0) continue;
                _getTimings = Marshal.GetDelegateForFunctionPointer<GetFrameTimingsFn>(vt);
                Status = "";
                return;
            }
            catch { }
        }
        Status = "compositor timing unavailable";
    }

    internal static void Detach()
    {
        _getTimings = null;
        Current = null;
        _window.Clear();
        _lastIndex = 0;
        if (Status.Length == 0) Status = "SteamVR not running";
    }

    internal static void Poll()
    {
        var getTimings = _getTimings;
        if (getTimings == null) return;
        try
        {
            uint structSize = (uint)Marshal.SizeOf<FrameTiming>();
            for (int i = 0; i < _buf.Length; i++) _buf[i].Size = structSize;
            uint n = getTimings(_buf, (uint)_buf.Length);
            if (n == 0)
            {
                // Compositor fine, nothing presenting.
                Status = "no VR app presenting";
                return;
            }

            // Oldest first. Keep only frames we haven't seen.
            for (int i = (int)n - 1; i >= 0; i--)
            {
                var f = _buf[i];
                if (f.FrameIndex > _lastIndex || _lastIndex == 0)
                {
                    _lastIndex = f.FrameIndex;
                    _window.Add(f);
                }
            }

            double now = _window.Count > 0 ? _window[^1].SystemTimeInSeconds : 0;
            _window.RemoveAll(f => now - f.SystemTimeInSeconds > 1.0);

            if (now - _lastPublish < 0.5) return;
            _lastPublish = now;

            float windowSec = _window.Count > 1
                ? (float)(_window[^1].SystemTimeInSeconds - _window[0].SystemTimeInSeconds) : 0;
            if (_window.Count < 8 || windowSec < 0.4f)
            {
                Current = null;
                Status = "no VR app presenting";
                return;
            }

            int count = _window.Count;
            float gpu = 0, compositorGpu = 0, cpu = 0, waitCpu = 0;
            int dropped = 0, reprojected = 0, throttleMax = 0;
            bool reprojCpu = false, reprojGpu = false, motion = false;
            for (int i = 0; i < count; i++)
            {
                var f = _window[i];
                dropped += (int)f.NumDroppedFrames;
                if ((f.ReprojectionFlags & (ReprojectionReasonCpu | ReprojectionReasonGpu | ReprojectionMotion)) != 0)
                    reprojected++;
                reprojCpu |= (f.ReprojectionFlags & ReprojectionReasonCpu) != 0;
                reprojGpu |= (f.ReprojectionFlags & ReprojectionReasonGpu) != 0;
                motion |= (f.ReprojectionFlags & ReprojectionMotion) != 0;
                throttleMax = Math.Max(throttleMax, (int)(f.ReprojectionFlags & ThrottleMask) >> 8);
                gpu += f.TotalRenderGpuMs;
                compositorGpu += f.CompositorRenderGpuMs;
                cpu += f.PresentCallCpuMs;
                waitCpu += f.NewFrameReadyMs - f.WaitGetPosesCalledMs;
            }

            // Compositor pace. The compositor renders once per vsync, so its
            // frame index advancing over elapsed time is the refresh rate.
            var first = _window[0];
            var last = _window[^1];
            double frames = (double)last.FrameIndex - first.FrameIndex;
            double elapsed = last.SystemTimeInSeconds - first.SystemTimeInSeconds;
            float refreshHz = elapsed > 0.05 && frames > 0
                ? (float)(frames / elapsed) : 0f;

            // Timestamps jitter, so a measured rate within 3Hz of a common
            // headset refresh rate reads as that rate.
            float[] snap = { 72f, 80f, 90f, 120f, 144f };
            foreach (float s in snap)
                if (MathF.Abs(refreshHz - s) <= 3f) { refreshHz = s; break; }

            // Average vsyncs each app frame stays on screen; the app's frame
            // rate is the refresh rate divided by it.
            float vsyncsPerFrame = (float)_window.Average(f => Math.Max(1, (int)f.NumFramePresents));
            float fps = refreshHz > 0 ? refreshHz / vsyncsPerFrame : 0f;
            float frameIntervalMs = refreshHz > 0 ? 1000f / refreshHz * vsyncsPerFrame : 0f;

            Current = new Stats(
                Fps: fps,
                RefreshHz: refreshHz,
                AppGpuMs: gpu / count,
                CompositorGpuMs: compositorGpu / count,
                FrameIntervalMs: frameIntervalMs,
                Dropped: dropped,
                Reprojected: reprojected,
                Frames: count,
                ReprojCpu: reprojCpu,
                ReprojGpu: reprojGpu,
                Motion: motion,
                PresentCpuMs: cpu / count,
                Throttle: throttleMax,
                AppCpuMs: waitCpu / count);
            Status = "";
        }
        catch { Status = "timing read failed"; }
    }

    public sealed record Stats(
        float Fps, float RefreshHz,
        float AppGpuMs, float CompositorGpuMs, float FrameIntervalMs,
        int Dropped, int Reprojected, int Frames,
        bool ReprojCpu, bool ReprojGpu, bool Motion, float PresentCpuMs,
        int Throttle, float AppCpuMs)
    {
        public float BudgetMs => RefreshHz > 1f ? 1000f / RefreshHz : 11.1f;
        public bool Throttled => Throttle > 0;
    }

    // Compositor_FrameTiming as OpenVR lays it out, including the inline HMD pose.
    private struct FrameTiming
    {
        public uint Size;
        public uint FrameIndex;
        public uint NumFramePresents;
        public uint NumMisPresented;
        public uint NumDroppedFrames;
        public uint ReprojectionFlags;
        public double SystemTimeInSeconds;
        public float PreSubmitGpuMs;
        public float PostSubmitGpuMs;
        public float TotalRenderGpuMs;
        public float CompositorRenderGpuMs;
        public float CompositorRenderCpuMs;
        public float CompositorIdleCpuMs;
        public float ClientFrameIntervalMs;
        public float PresentCallCpuMs;
        public float WaitForPresentCpuMs;
        public float SubmitFrameMs;
        public float WaitGetPosesCalledMs;
        public float NewPosesReadyMs;
        public float NewFrameReadyMs;
        public float CompositorUpdateStartMs;
        public float CompositorUpdateEndMs;
        public float CompositorRenderStartMs;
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
        public uint NumVSyncsReadyForUse;
        public uint NumVSyncsToFirstView;
    }
}
