/*
 * Holds the comparison between the player and one selected opponent car. It keeps the time gap,
 * how fast that gap changes, a gap history, and the opponent's rpm, gear and steering alongside
 * values relative to them. Derived properties turn the gap and closing speed into time and laps to
 * close.
 */
using System;
using System.Collections.Generic;

namespace IrSdk
{
    /// <summary>
    /// Diferansıyal Analiz sistemi — aktif rakip üzerinden
    /// </summary>
    public sealed class DifferentialTelemetry
    {
        public int    OpponentCarIdx    { get; set; }
        public string OpponentName      { get; set; } = "";
        public float  GapToOpponent     { get; set; } = 0;   // s
        public float  GapClosingSpeed   { get; set; } = 0;   // s/saniye (-= yaklaşıyor)
        public float  ReferenceLapTime  { get; set; } = 90f;
        /// <summary>
        /// The −0.01 s/s threshold stops a tiny drift from counting as closing.
        /// </summary>
        public bool   IsClosing         => GapClosingSpeed < -0.01f;
        /// <summary>
        /// The result is 0 when not closing or when the gap is within 0.01 s. For example, a 2 s
        /// gap with GapClosingSpeed −0.5 gives 2 / 0.5 = 4 s.
        /// </summary>
        public float  SecondsToClose    => IsClosing && MathF.Abs(GapToOpponent) > 0.01f
                                         ? MathF.Abs(GapToOpponent) / -GapClosingSpeed
                                         : 0;
        /// <summary>
        /// This continues the example: 4 s against the default 90 s reference lap gives about 0.044
        /// laps. The result is 0 when the reference lap time is not positive or nothing is closing.
        /// </summary>
        public float  LapsToClose       => ReferenceLapTime > 0 && SecondsToClose > 0
                                         ? SecondsToClose / ReferenceLapTime
                                         : 0;

        public bool  GapIsReal         { get; set; } = false;

        public List<float> GapHistory  { get; set; } = new();

        // Rakip (aktif seçili)
        public float  OpponentRpm     { get; set; }
        public int    OpponentGear    { get; set; }
        public float  OpponentSteerRad{ get; set; }

        // Göreli değer
        public float  RelativeRpm     { get; set; }
        public int    RelativeGear    { get; set; }
        public float  RelativeSteerRad{ get; set; }
    }
}
