namespace IrSdk
{
    /// <summary>BroadcastMsg TelemCommand — telemetri kaydını kontrol eder (disk'e yazar)</summary>
    public enum TelemCommandMode
    {
        Stop,
        Start,
        Restart,
    }
}
