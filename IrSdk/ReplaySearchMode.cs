/*
 * Replay search targets: start and end, then previous/next pairs. They are numbered from zero in
 * declared order, so reordering changes their values.
 */
namespace IrSdk
{
    /// <summary>BroadcastMsg ReplaySearch — arama modları</summary>
    public enum ReplaySearchMode
    {
        ToStart, ToEnd,
        PrevSession, NextSession,
        PrevLap, NextLap,
        PrevFrame, NextFrame,
        PrevIncident, NextIncident,
    }
}
