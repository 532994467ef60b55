using System.Runtime.InteropServices;

namespace IrSdk;

/// <summary>
/// Fire-and-forget control messages the iRacing simulator listens for via a registered broadcast
/// window message (<c>IRSDK_BROADCASTMSG</c>). This is the *control* half — it's the one mechanism
/// that lets a tool actually act (pit box, replay navigation, chat, camera), not just watch.
///
/// Wire format: <c>WPARAM = MAKELONG(command, arg1)</c>, <c>LPARAM = MAKELONG(arg2, arg3)</c> where
/// the args are 16-bit, sent via PostMessage to HWND_BROADCAST.
/// </summary>
public static class IrsdkBroadcast
{
    private static readonly IntPtr HWND_BROADCAST = new(0xffff);
    private static uint _msgId;
    private static uint MsgId => _msgId != 0 ? _msgId : (_msgId = RegisterWindowMessage("IRSDK_BROADCASTMSG"));

    private const int BroadcastPitCommand = 9;       // a = PitCommandMode, var = value
    private const int BroadcastReplaySearch = 5;     // a = ReplaySearchMode
    private const int BroadcastReplaySetPlaySpeed = 3;
    private const int BroadcastCamSwitchPos = 0;
    private const int BroadcastCamSwitchNum = 1;
    private const int BroadcastCamSetState = 2;
    private const int BroadcastChatCommand = 8;      // a = ChatCommandMode, var = macro
    private const int BroadcastTelemCommand = 10;    // a = TelemCommandMode
    private const int BroadcastVideoCapture = 13;    // a = VideoCaptureMode

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern uint RegisterWindowMessage(string lpString);

    [DllImport("user32.dll")]
    private static extern bool PostMessage(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);

    private static IntPtr MakeLong(int lo, int hi) => new((long)(uint)(((hi & 0xffff) << 16) | (lo & 0xffff)));

    public static void PitCommand(PitCommandMode mode, int var = 0) =>
        PostMessage(HWND_BROADCAST, MsgId, MakeLong(BroadcastPitCommand, (int)mode), new IntPtr(var));

    public static void ReplaySetPlaySpeed(int speed, bool slowMotion = false) =>
        PostMessage(HWND_BROADCAST, MsgId, MakeLong(BroadcastReplaySetPlaySpeed, speed), new IntPtr(slowMotion ? 1 : 0));

    public static void ReplaySearch(ReplaySearchMode mode) =>
        PostMessage(HWND_BROADCAST, MsgId, MakeLong(BroadcastReplaySearch, (int)mode), IntPtr.Zero);

    public static void TelemCommand(TelemCommandMode mode) =>
        PostMessage(HWND_BROADCAST, MsgId, MakeLong(BroadcastTelemCommand, (int)mode), IntPtr.Zero);

    public static void CamSwitchPos(int position, int group, int camera = 0) =>
        PostMessage(HWND_BROADCAST, MsgId, MakeLong(BroadcastCamSwitchPos, position), MakeLong(group, camera));

    public static void CamSwitchNum(int paddedCarNumber, int group, int camera = 0) =>
        PostMessage(HWND_BROADCAST, MsgId, MakeLong(BroadcastCamSwitchNum, paddedCarNumber), MakeLong(group, camera));

    public static void CamSetState(CameraState state) =>
        PostMessage(HWND_BROADCAST, MsgId, MakeLong(BroadcastCamSetState, (int)state), IntPtr.Zero);

    public static void ChatCommand(ChatCommandMode mode, int macro = 0) =>
        PostMessage(HWND_BROADCAST, MsgId, MakeLong(BroadcastChatCommand, (int)mode), new IntPtr(macro));

    public static void VideoCapture(VideoCaptureMode mode) =>
        PostMessage(HWND_BROADCAST, MsgId, MakeLong(BroadcastVideoCapture, (int)mode), IntPtr.Zero);
}
