using IrSdk;

namespace IrSdk
{
    /// <summary>
    /// Sektor (segment) zamanlayıcı
    /// </summary>
    public sealed class SegmentTimer
    {
        /// <summary>
        /// Each segment covers one twelfth of a lap, so LapDistPct 0.25 falls in segment 3.
        /// </summary>
        public const int SegmentCount = 12;

        public float[] LastSegTimes { get; } = new float[SegmentCount];
        public float[] BestSegTimes { get; } = new float[SegmentCount];
        public int CurrentSegment { get; private set; } = 0;

        private int    _lastSeg  = -1;
        private double _segEnter = 0;
        private bool   _wholeSeg;   // the current segment was entered at its boundary

        public void Update(TelemetrySnapshot s)
        {
            if (!s.IsOnTrack) { _lastSeg = -1; return; }

            // The clamp keeps LapDistPct 1.0, or a value slightly out of range, inside the array.
            int seg = Math.Clamp((int)(s.LapDistPct * SegmentCount), 0, SegmentCount - 1);
            CurrentSegment = seg;

            // The first on-track sample usually lands mid-segment, so that segment is not timed.
            if (_lastSeg < 0)
            {
                _lastSeg  = seg;
                _segEnter = s.SessionTime;
                _wholeSeg = false;
                return;
            }

            if (seg != _lastSeg)
            {
                // Only a step to the next segment, including the wrap from 11 to 0, enters it at its
                // boundary; a segment reached by a skip or reversal is not timed either.
                bool next = seg == (_lastSeg + 1) % SegmentCount;
                if (next && _wholeSeg)
                {
                    float elapsed = (float)(s.SessionTime - _segEnter);
                    // Times of 0.5 s or less and 300 s or more are dropped as implausible.
                    if (elapsed > 0.5f && elapsed < 300f)
                    {
                        LastSegTimes[_lastSeg] = elapsed;
                        // A best of zero means no time has been recorded for that segment yet.
                        if (BestSegTimes[_lastSeg] <= 0 || elapsed < BestSegTimes[_lastSeg])
                            BestSegTimes[_lastSeg] = elapsed;
                    }
                }
                _segEnter = s.SessionTime;
                _lastSeg  = seg;
                _wholeSeg = next;
            }
        }

        public void Reset()
        {
            Array.Clear(LastSegTimes);
            Array.Clear(BestSegTimes);
            _lastSeg = -1;
        }
    }
}
