/*
 * Keeps a live BGRA copy of another top-level window, picked by title, for overlays to draw.
 * Callers get one shared instance per title through Get, which records the request time and starts
 * a background thread; Sweep or Clear later stop and drop instances. The thread finds the window
 * through ListWindows and FindWindowByTitle, renders it with PrintWindow into a reused bitmap,
 * copies the pixels into a fresh array, and publishes Frame, Width, Height and Version together
 * under FrameLock. Readers should take FrameLock so the four values they read belong to the same
 * frame.
 */
using System.Runtime.InteropServices;
using System.Drawing;
using System.Drawing.Imaging;
using System.Text;

namespace WpfDash;

/// <summary>
/// Window portal for multi-monitor overlays. Captures an arbitrary window by TITLE.
/// PrintWindow + PW_RENDERFULLCONTENT grabs it even when overlapped by other windows.
/// </summary>
public sealed class WindowPortalCapture : IDisposable
{
    private const uint PW_RENDERFULLCONTENT = 0x00000002;
    private const int GWL_EXSTYLE = -20;
    private const long WS_EX_TOOLWINDOW = 0x00000080;

    [DllImport("user32.dll")] private static extern bool EnumWindows(EnumWindowsProc cb, nint lParam);
    [DllImport("user32.dll")] private static extern bool IsWindowVisible(nint hWnd);
    [DllImport("user32.dll")] private static extern bool IsWindow(nint hWnd);
    [DllImport("user32.dll")] private static extern bool IsIconic(nint hWnd);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetWindowText(nint hWnd, StringBuilder text, int count);
    [DllImport("user32.dll")] private static extern int GetWindowTextLength(nint hWnd);
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(nint hWnd, out uint pid);
    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")]
    private static extern nint GetWindowLongPtr(nint hWnd, int idx);
    [DllImport("user32.dll")] private static extern bool PrintWindow(nint hWnd, nint hdc, uint flags);

    [StructLayout(LayoutKind.Sequential)]
    private struct RECT { public int Left, Top, Right, Bottom; }
    [DllImport("user32.dll")] private static extern bool GetWindowRect(nint hWnd, out RECT rect);

    private delegate bool EnumWindowsProc(nint hWnd, nint lParam);

    public readonly record struct WindowInfo(nint Hwnd, string Title, string Process);

    // Shared instances — one per configured window title. Any group needing
    // the same window shares ONE capture instance, never double-polling the same HWND.
    private static readonly Dictionary<string, WindowPortalCapture> _byTitle =
        new(StringComparer.OrdinalIgnoreCase);
    private static readonly object _lock = new();

    public static WindowPortalCapture Get(string title)
    {
        lock (_lock)
        {
            // The dictionary ignores case, so requests for "notepad" and "Notepad" share one
            // instance and one thread.
            if (!_byTitle.TryGetValue(title, out var c)) { c = new WindowPortalCapture(title); _byTitle[title] = c; }
            // Every Get refreshes this timestamp, so a consumer must keep calling Get at least
            // every 5 seconds or Sweep disposes the instance.
            c._lastRequest = System.Diagnostics.Stopwatch.GetTimestamp();
            // Nothing happens here while a thread exists; a disposed instance has already left the
            // dictionary, so the next Get builds a new one.
            c.EnsureRunning();
            return c;
        }
    }

    // An instance that no overlay has requested for ~5s is disposed.
    public static void Sweep()
    {
        lock (_lock)
        {
            // ToList takes a snapshot so entries can be removed from the dictionary while looping
            // over it.
            foreach (var kv in _byTitle.ToList())
                if (System.Diagnostics.Stopwatch.GetElapsedTime(kv.Value._lastRequest).TotalSeconds > 5)
                {
                    // Dispose only signals the loop, so the thread may finish its current capture
                    // and sleep before it exits.
                    kv.Value.Dispose();
                    _byTitle.Remove(kv.Key);
                }
        }
    }

    // Drops the capture of one window title at once, instead of waiting for Sweep.
    public static void Clear(string title)
    {
        lock (_lock)
            if (_byTitle.Remove(title, out var c)) c.Dispose();
    }

    /// <summary>
    /// Stopwatch timestamp of the last Get, which Sweep reads.
    /// </summary>
    private long _lastRequest;
    private System.Threading.Thread? _thread;
    /// <summary>
    /// Volatile so the capture thread sees a stop request set from another thread.
    /// </summary>
    private volatile bool _stop;
    private nint _hwnd;

    public string Title { get; }
    public bool Found { get; private set; }
    public bool Minimized { get; private set; }
    public string MatchedTitle { get; private set; } = "";
    public int Width { get; private set; }
    public int Height { get; private set; }

    public readonly object FrameLock = new();
    /// <summary>
    /// Each frame goes into a new array that is never changed afterwards, so a reader can keep the
    /// old reference after releasing the lock.
    /// </summary>
    public byte[]? Frame { get; private set; } // BGRA
    /// <summary>
    /// Goes up by one per published frame, so consumers can spot new frames without comparing
    /// pixels.
    /// </summary>
    public int Version { get; private set; }
    /// <summary>
    /// Turned into a period in Loop: 12 gives 83 ms, and anything above 50 is held to a 20 ms
    /// floor.
    /// </summary>
    public int TargetFps { get; set; } = 12;

    private WindowPortalCapture(string title) { Title = title; }

    private void EnsureRunning()
    {
        if (_thread != null) return;
        _stop = false;
        _thread = new System.Threading.Thread(Loop)
        {
            IsBackground = true,
            Name = $"WindowPortal:{Title}",
            Priority = System.Threading.ThreadPriority.BelowNormal,
        };
        _thread.Start();
    }

    private void Loop()
    {
        // Owned by the capture thread only and reused across ticks until the window size changes.
        Bitmap? bmp = null;
        var sw = System.Diagnostics.Stopwatch.StartNew();
        // EnumWindows is not run every tick; the window is re-resolved on a timer.
        long nextEnum = 0;
        while (!_stop)
        {
            long t0 = sw.ElapsedMilliseconds;
            try
            {
                // Re-resolve when the handle is missing or no longer valid, or every 500ms.
                if (_hwnd == IntPtr.Zero || !IsWindow(_hwnd) || t0 >= nextEnum)
                {
                    var (h, t) = FindWindowByTitle(Title);
                    _hwnd = h;
                    MatchedTitle = t;
                    Found = h != IntPtr.Zero;
                    // For example, a search at t0 = 1200 means the next scheduled search is at
                    // 1700 ms, unless the handle becomes invalid first.
                    nextEnum = t0 + 500;
                }
                if (Found)
                {
                    Minimized = IsIconic(_hwnd);
                    // A minimized window is not captured, so Frame keeps the last image taken
                    // before it was minimized.
                    if (!Minimized && GetWindowRect(_hwnd, out var rc))
                    {
                        // Clamped to 1 so the Bitmap constructor never gets a zero or negative
                        // size from an empty rectangle.
                        int w = Math.Max(1, rc.Right - rc.Left), h = Math.Max(1, rc.Bottom - rc.Top);
                        if (bmp == null || bmp.Width != w || bmp.Height != h)
                        {
                            bmp?.Dispose();
                            bmp = new Bitmap(w, h, PixelFormat.Format32bppArgb);
                        }
                        bool ok;
                        using (var g = Graphics.FromImage(bmp))
                        {
                            // PrintWindow draws into a raw device context, and the finally
                            // releases it even if the call throws.
                            var hdc = g.GetHdc();
                            try { ok = PrintWindow(_hwnd, hdc, PW_RENDERFULLCONTENT); }
                            finally { g.ReleaseHdc(hdc); }
                        }
                        if (ok)
                        {
                            // Bulk copy of the locked bits, row by row when the stride is padded.
                            var data = bmp.LockBits(new Rectangle(0, 0, w, h),
                                ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
                            try
                            {
                                // Tightly packed output, for example 800x600 gives 1,920,000
                                // bytes.
                                var px = new byte[w * h * 4];
                                // Matching stride means no row padding, so a single copy is
                                // enough; any other stride takes the per-row path.
                                if (data.Stride == w * 4)
                                    System.Runtime.InteropServices.Marshal.Copy(data.Scan0, px, 0, px.Length);
                                else
                                    for (int y = 0; y < h; y++)
                                        System.Runtime.InteropServices.Marshal.Copy(
                                            data.Scan0 + y * data.Stride, px, y * w * 4, w * 4);
                                lock (FrameLock) { Frame = px; Width = w; Height = h; Version++; }
                            }
                            finally { bmp.UnlockBits(data); }
                        }
                    }
                }
            }
            catch { }
            // With TargetFps 12 the delay is 83 ms; a capture that took 30 ms then sleeps 53 ms,
            // and the sleep is never shorter than 1 ms.
            int delay = Math.Max(20, 1000 / Math.Max(1, TargetFps));
            int elapsed = (int)(sw.ElapsedMilliseconds - t0);
            System.Threading.Thread.Sleep(Math.Max(1, delay - elapsed));
        }
        bmp?.Dispose();
    }

    /// <summary>
    /// Does not wait for the thread; the loop sees _stop on its next check and disposes its bitmap
    /// as it exits.
    /// </summary>
    public void Dispose() { _stop = true; _thread = null; }

    /// <summary>All visible, titled top-level windows (for the picker UI).</summary>
    public static List<WindowInfo> ListWindows()
    {
        var res = new List<WindowInfo>();
        // Windows of this process are skipped so the overlay never lists or captures itself.
        int me = Environment.ProcessId;
        EnumWindows((hwnd, _) =>
        {
            if (!IsWindowVisible(hwnd)) return true;
            int len = GetWindowTextLength(hwnd);
            if (len == 0) return true;
            // One extra slot for the terminating null, and Capacity is passed as the buffer size
            // GetWindowText may fill.
            var sb = new StringBuilder(len + 1);
            GetWindowText(hwnd, sb, sb.Capacity);
            string title = sb.ToString();
            if (title.Length == 0) return true;
            // Skip tool windows (tray popups etc.)
            nint ex = GetWindowLongPtr(hwnd, GWL_EXSTYLE);
            if ((ex.ToInt64() & WS_EX_TOOLWINDOW) != 0) return true;
            GetWindowThreadProcessId(hwnd, out uint pid);
            if (pid == me) return true;
            string proc = "";
            try { proc = System.Diagnostics.Process.GetProcessById((int)pid).ProcessName; } catch { }
            // Drop the desktop host + Settings, which never usefully portal.
            if ((title == "Program Manager" || title == "Settings") && proc is "explorer" or "SystemSettings")
                return true;
            res.Add(new WindowInfo(hwnd, title, proc));
            return true;
        }, IntPtr.Zero);
        // Sorted by title ignoring case, and this order decides which window FindWindowByTitle
        // picks among several matches.
        return res.OrderBy(w => w.Title, StringComparer.OrdinalIgnoreCase).ToList();
    }

    private static (nint hwnd, string title) FindWindowByTitle(string needle)
    {
        // A blank needle returns no match, because Contains with an empty string would match every
        // window.
        if (string.IsNullOrWhiteSpace(needle)) return (IntPtr.Zero, "");
        var all = ListWindows();
        // An exact title wins; for example "Calc" matches "Calculator" only when no window is
        // titled exactly "Calc".
        var exact = all.FirstOrDefault(w => string.Equals(w.Title, needle, StringComparison.OrdinalIgnoreCase));
        // A default WindowInfo has a zero Hwnd, which is how FirstOrDefault's no-match result is
        // recognised.
        if (exact.Hwnd != IntPtr.Zero) return (exact.Hwnd, exact.Title);
        var partial = all.FirstOrDefault(w => w.Title.Contains(needle, StringComparison.OrdinalIgnoreCase));
        return partial.Hwnd == IntPtr.Zero ? (IntPtr.Zero, "") : (partial.Hwnd, partial.Title);
    }
}
