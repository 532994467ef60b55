/*
 * Two enums used with broadcast messages: camera state flags that combine bit by bit, and video
 * capture modes that are one numbered choice each.
 */
namespace IrSdk
{
    /// <summary>Kamera durum bayrakları (CamCameraState BroadcastMsg)</summary>
    [System.Flags]
    public enum CameraState
    {
        /// <summary>
        /// Each value is a single bit, so several states can be held at once; IsSessionScreen
        /// together with UiHidden is 0x0009.
        /// </summary>
        IsSessionScreen       = 0x0001,
        IsScenicActive        = 0x0002,
        CamToolActive         = 0x0004,
        UiHidden              = 0x0008,
        UseAutoShotSelection  = 0x0010,
        UseTemporaryEdits     = 0x0020,
        UseKeyAcceleration    = 0x0040,
        UseKey10xAcceleration = 0x0080,
        UseMouseAimMode       = 0x0100,
    }

    /// <summary>BroadcastMsg ile VideoCapture — public/irsdk_defines.h'ye birebir eşleme.</summary>
    public enum VideoCaptureMode
    {
        TriggerScreenShot = 0,
        StartVideoCapture = 1,
        EndVideoCapture   = 2,
        ToggleVideoCapture = 3,
        ShowVideoTimer    = 4,
        HideVideoTimer    = 5,
    }
}
