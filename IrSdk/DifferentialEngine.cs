/*
 * Compares the player with one chosen opponent from a snapshot's car list, giving a time gap, its
 * rate of change and rpm, gear and steering differences. Each Calculate call appends one gap
 * sample, and changing the opponent clears the history.
 */
namespace IrSdk;

/// <summary>
/// Computes real-time differential and relative telemetry metrics between the player
/// and a user-selected opponent. Maintains a rolling gap-history window for closing-speed
/// derivation.
/// </summary>
public sealed class DifferentialEngine
{
    /// <summary>
    /// −1 means no opponent is chosen, and Calculate returns null until one is.
    /// </summary>
    private int _selectedOpponentIdx = -1;

    private readonly List<float> _gapHistory = new(2048);
    private readonly List<double> _timeHistory = new(2048);
    private const int MaxGapHistory = 1800; // ~30s at 60 Hz
    private const double ClosingWindowSec = 2.0;

    public void SelectOpponent(int carIdx)
    {
        if (carIdx != _selectedOpponentIdx)
        {
            _selectedOpponentIdx = carIdx;
            _gapHistory.Clear();
            _timeHistory.Clear();
        }
    }

    public DifferentialTelemetry? Calculate(TelemetrySnapshot current, SessionMeta? meta)
    {
        if (_selectedOpponentIdx < 0)
            return null;

        var oppCar = current.Cars.FirstOrDefault(c => c.Idx == _selectedOpponentIdx);
        if (oppCar == null || oppCar.TrackSurface == TrkLoc.NotInWorld)
            return null;

        var playerCar = current.Cars.FirstOrDefault(c => c.Idx == current.PlayerCarIdx);
        var oppName = meta?.Drivers.FirstOrDefault(d => d.CarIdx == _selectedOpponentIdx)?.Name
                      ?? $"Car {_selectedOpponentIdx}";

        // Picks the last lap, else the best lap, else 90 s, ignoring times of 1 s or less.
        float refLap = current.LastLapTime > 1f ? current.LastLapTime
            : current.BestLapTime > 1f ? current.BestLapTime : 90f;

        float gap;
        bool gapIsReal = false;

        // The gap is positive when the opponent is ahead; for example, player 12.4 s and opponent
        // 10.1 s behind the leader gives 2.3 s. The leader has a gap of 0, so this case is skipped
        // whenever either car leads.
        if (playerCar != null && playerCar.GapToLeader > 0f && oppCar.GapToLeader > 0f)
        {
            gap = playerCar.GapToLeader - oppCar.GapToLeader;
            gapIsReal = true;
        }
        else if (playerCar != null && (playerCar.EstTime > 0f || oppCar.EstTime > 0f))
        {
            float playerTotal = playerCar.Lap * refLap + playerCar.EstTime;
            float oppTotal = oppCar.Lap * refLap + oppCar.EstTime;
            gap = oppTotal - playerTotal;
            gapIsReal = true;
        }
        else
        {
            // Falls back to lap fractions alone and is not flagged real. For example, an opponent
            // at 5.25 laps and the player at 5.10 with a 90 s reference gives 13.5 s.
            gap = (oppCar.Lap + oppCar.LapDistPct - (current.Lap + current.LapDistPct)) * refLap;
        }

        _gapHistory.Add(gap);
        _timeHistory.Add(current.SessionTime);
        if (_gapHistory.Count > MaxGapHistory)
        {
            _gapHistory.RemoveAt(0);
            _timeHistory.RemoveAt(0);
        }

        float closingSpeed = 0f;
        double now = current.SessionTime;
        // Finds the newest sample at least 2 s old, or the oldest one, and takes the change in the
        // absolute gap over that span. Spans of 0.2 s or less are skipped. For example, |gap| 3.0
        // now and 3.4 two seconds ago gives −0.2 s/s, so negative means closing.
        for (int i = _gapHistory.Count - 1; i >= 0; i--)
        {
            double age = now - _timeHistory[i];
            if (age >= ClosingWindowSec || i == 0)
            {
                if (age > 0.2)
                    closingSpeed = (float)((MathF.Abs(gap) - MathF.Abs(_gapHistory[i])) / age);
                break;
            }
        }

        return new DifferentialTelemetry
        {
            OpponentCarIdx = _selectedOpponentIdx,
            OpponentName = oppName,
            GapToOpponent = gap,
            GapClosingSpeed = closingSpeed,
            GapIsReal = gapIsReal,
            OpponentRpm = oppCar.Rpm,
            OpponentGear = oppCar.Gear,
            OpponentSteerRad = oppCar.SteerRad,
            RelativeRpm = oppCar.Rpm - current.Rpm,
            RelativeGear = oppCar.Gear - current.Gear,
            RelativeSteerRad = oppCar.SteerRad - current.SteeringAngleRad,
            ReferenceLapTime = refLap,
            GapHistory = new List<float>(_gapHistory)
        };
    }
}
