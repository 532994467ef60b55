/*
 * Gives names to the integer track-location codes, from -1 through 3.
 */
namespace IrSdk;

/// <summary>iRacing track-location values (CarState.TrackSurface).</summary>
public static class TrkLoc
{
    public const int NotInWorld = -1, OffTrack = 0, InPitStall = 1, ApproachingPits = 2, OnTrack = 3;
}
