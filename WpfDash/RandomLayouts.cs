using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;

namespace WpfDash;

/// <summary>
/// Composes a layout from a *discipline* - endurance, sprint, oval, time trial - because a
/// thousand widgets in random positions is a puzzle, while maybe eight that belong together
/// is a shopping list. Each is something you'd actually want to see.
/// </summary>
public static class RandomLayouts
{
    // Core is what the discipline is *about*; Extras are drawn from, not all used.
    private sealed record Discipline(string Name, string Why, WidgetType[] Core, WidgetType[] Extras, int MaxExtras);

    // Core only; MaxExtras is how far past the core a given roll is allowed to stray. A
    // sprint is mostly core because there is no fuel strategy to show, but it still draws
    // two extras - otherwise Random keeps producing the same four widgets.
    private static readonly Discipline[] Disciplines =
    [
        new("Endurance", "long stints: fuel, tyres, the pit plan and the clock matter more than the last tenth",
            [WidgetType.GearRpm, WidgetType.PitPlanner, WidgetType.FuelEngine, WidgetType.Tires,
             WidgetType.Timing, WidgetType.ClockRemain, WidgetType.SpotterLeft, WidgetType.SpotterRight, WidgetType.SpotterStatus],
            [WidgetType.TireWearTrends, WidgetType.Radar, WidgetType.Weather, WidgetType.FuelConsumption,
             WidgetType.Notes, WidgetType.PitService, WidgetType.ClockTrack], 3),
        new("Sprint", "short race: position, gaps, the car behind and the pedals - nothing you will not use in 20 minutes",
            [WidgetType.GearRpm, WidgetType.Timing, WidgetType.Radar, WidgetType.Differential,
             WidgetType.Brake, WidgetType.Throttle, WidgetType.SpotterLeft, WidgetType.SpotterRight],
            [WidgetType.DeltaGraph, WidgetType.GapGraph, WidgetType.FuelEngine, WidgetType.SpotterStatus,
             WidgetType.BrakeGForceBar, WidgetType.ThrottleGForceBar, WidgetType.TrackBarHorizontal], 2),
        new("Oval", "oval: the spotter is everything, then fuel and tyre falloff, then who is around you",
            [WidgetType.SpotterLeft, WidgetType.SpotterRight, WidgetType.SpotterStatus, WidgetType.Radar,
             WidgetType.FuelEngine, WidgetType.Tires, WidgetType.Timing, WidgetType.SpeedMph],
            [WidgetType.PitPlanner, WidgetType.TireWearTrends, WidgetType.TrackBarHorizontal,
             WidgetType.GapGraph, WidgetType.ClockRemain], 2),
        new("Time trial", "alone on track: the delta, the inputs and the g - everything is about the lap",
            [WidgetType.GearRpm, WidgetType.DeltaGraph, WidgetType.Timing, WidgetType.Inputs,
             WidgetType.GForce, WidgetType.Brake, WidgetType.Throttle],
            [WidgetType.CornerPaceAnalysis, WidgetType.BrakeGForceBar, WidgetType.ThrottleGForceBar,
             WidgetType.GForceLatBar, WidgetType.GForceLongBar, WidgetType.SteerGForceBar,
             WidgetType.SteeringWheel, WidgetType.TrackMap], 3),
        new("VR cockpit", "kneeboard-sized: big, few, readable, plus the things that keep the headset on",
            [WidgetType.GearRpm, WidgetType.Timing, WidgetType.FuelEngine, WidgetType.SpotterStatus,
             WidgetType.KneeboardPose],
            [WidgetType.Radar, WidgetType.PitPlanner, WidgetType.AudioMixer, WidgetType.Notes,
             WidgetType.VrPerf, WidgetType.ClockAll, WidgetType.StopwatchDigital], 2),
        new("Drift / rally", "car control: steering, pedals, lateral g and the wheel - position is beside the point",
            [WidgetType.SteeringWheel, WidgetType.Clutch, WidgetType.Brake, WidgetType.Throttle,
             WidgetType.GForceLatBar, WidgetType.GearRpm, WidgetType.SpeedKmh],
            [WidgetType.GForce, WidgetType.GForceLongBar, WidgetType.ThrottleGForceBar,
             WidgetType.Inputs, WidgetType.Weather, WidgetType.Tires], 2),
    ];

    private static readonly Random Rng = new();

    // Canvas the layout is packed into.
    private const double Width = 1600, Height = 900;

    public static WidgetLayout Build(out string name, out string why)
    {
        var d = Disciplines[Rng.Next(Disciplines.Length)];
        var picked = new List<WidgetType>(d.Core);
        picked.AddRange(d.Extras.OrderBy(_ => Rng.Next()).Take(Rng.Next(0, d.MaxExtras + 1)));

        var l = new WidgetLayout();

        // Same rhythm as the other randoms: solid, half-tone or see-through panels, gradients a
        // coin flip - so a "random" roll still looks like one coherent panel set and a
        // different one next time, never a mix of styles.
        double bg = Rng.Next(3) switch { 0 => 1.0, 1 => 0.6, _ => 0.0 };
        bool gradient = Rng.Next(2) == 0;
        var ticks = (double)Rng.Next(3) switch { 0 => 0, 1 => 25, _ => 20 };

        const double margin = 14;
        double x = margin, y = margin, rowH = 0;
        var widgets = new List<Widget>();

        // Spotter lights get their own row, above the rest, rather than being placed by area.
        // They are short and wide, so the normal packer sorts them by descending area, puts
        // them after the taller widgets and then drops them for not fitting - and a set of
        // lights that exists but never shows is worse than not using them.
        var spotters = picked.Where(t => t is WidgetType.SpotterLeft or WidgetType.SpotterRight or WidgetType.SpotterStatus)
                             .OrderBy(t => t switch { WidgetType.SpotterStatus => 1, WidgetType.SpotterLeft => 0, _ => 2 })
                             .ToList();
        if (spotters.Count > 0)
        {
            double w = spotters.Sum(t => Box(t).W) + margin * (spotters.Count - 1);
            double left = (Width - w) / 2;                 // centred, since it is the headline row
            double h = 0;
            foreach (var t in spotters)
            {
                var (bw, bh) = Box(t);
                widgets.Add(Make(t, left, margin, bw, bh));
                left += bw + margin;
                h = Math.Max(h, bh);
            }
            y = margin + h + margin;       // the first widget goes beneath the lights
            rowH = 0;
            picked.RemoveAll(t => spotters.Contains(t));
        }

        // Biggest first: packing small ones into the top-left and then trying to fit a tall
        // rev bar next to them is how random layouts end up with things only half-placed.
        foreach (var t in picked.OrderByDescending(t => Box(t).W * Box(t).H))
        {
            var (bw, bh) = Box(t);
            if (x + bw > Width - margin) { x = margin; y += rowH + margin; rowH = 0; }
            if (y + bh > Height - margin) break;           // out of room; stop rather than overlap

            widgets.Add(Make(t, x, y, bw, bh));
            x += bw + margin;
            rowH = Math.Max(rowH, bh);
        }

        foreach (var w in widgets)
        {
            // No background at all means nothing can collide visually, and overlap is
            // allowed there for exactly that reason.
            w.BackgroundOpacity = bg;
            w.Borderless = bg <= 0.005;

            if (w.Type is WidgetType.GearRpm or WidgetType.SteeringBar
                       or WidgetType.Clutch or WidgetType.Brake or WidgetType.Throttle
                       or WidgetType.BrakeGForceBar or WidgetType.ThrottleGForceBar
                       or WidgetType.GForceLatBar or WidgetType.GForceLongBar)
            {
                w.BarGradient = gradient;
                w.BarTicks = ticks;
            }
            if (w.Type is WidgetType.GForce or WidgetType.BrakeGForceBar or WidgetType.ThrottleGForceBar
                       or WidgetType.GForceLatBar or WidgetType.GForceLongBar or WidgetType.SteerGForceBar)
                w.GAutoScale = Rng.Next(2) == 0;
            if (w.Type is WidgetType.SpotterLeft or WidgetType.SpotterRight or WidgetType.SpotterStatus)
                w.SpotterNoText = Rng.Next(3) == 0;

            l.Widgets.Add(w);
        }

        name = $"Random {d.Name} {DateTime.Now:yyyyMMdd_HHmm}";
        why = $"{d.Name}: {d.Why} - {widgets.Count} widgets"
            + (bg <= 0.005 ? ", see-through" : bg < 1 ? ", half-tone panels" : "")
            + (gradient ? ", gradient bars" : "");
        return l;
    }

    private static Widget Make(WidgetType t, double x, double y, double w, double h)
    {
        var wd = new Widget(t, x, y, w, h);
        // The pedal bars and the g-bars have a default orientation baked into their type,
        // so the flag has to follow the type or a vertical bar draws sideways.
        if (t is WidgetType.Clutch or WidgetType.Brake or WidgetType.Throttle or WidgetType.GForceLongBar)
            wd.Orientation = WidgetOrientation.Vertical;
        if (t is WidgetType.GearRpm or WidgetType.SteeringBar or WidgetType.GForceLatBar)
            wd.Orientation = WidgetOrientation.Horizontal;
        return wd;
    }

    /// <summary>
    /// Size and the ideal aspect ratio this *widget type* is drawn at.
    /// </summary>
    private static (double W, double H) Box(WidgetType t) => t switch
    {
        WidgetType.GearRpm => (260, 200),
        WidgetType.SpeedKmh or WidgetType.SpeedMph => (220, 150),
        WidgetType.Timing => (420, 260),
        WidgetType.Differential => (360, 200),
        WidgetType.Radar => (260, 340),
        WidgetType.PitPlanner => (380, 300),
        WidgetType.FuelEngine => (360, 300),
        WidgetType.Tires => (340, 260),
        WidgetType.TireWearTrends => (340, 200),
        WidgetType.DeltaGraph or WidgetType.GapGraph or WidgetType.FuelConsumption => (420, 180),
        WidgetType.Inputs => (360, 200),
        WidgetType.GForce => (240, 240),
        WidgetType.Clutch or WidgetType.Brake or WidgetType.Throttle or WidgetType.GForceLongBar => (110, 300),
        WidgetType.GForceLatBar => (360, 110),
        WidgetType.BrakeGForceBar or WidgetType.ThrottleGForceBar => (240, 300),
        WidgetType.SteerGForceBar => (360, 180),
        WidgetType.SteeringBar => (360, 110),
        WidgetType.SpotterLeft or WidgetType.SpotterRight => (160, 90),
        WidgetType.SpotterStatus => (200, 90),
        WidgetType.ClockLocal or WidgetType.ClockTrack or WidgetType.ClockRemain => (240, 90),
        WidgetType.ClockAll => (300, 200),
        WidgetType.SteeringWheel => (240, 240),
        WidgetType.TrackMap => (320, 320),
        WidgetType.TrackBarHorizontal => (700, 90),
        WidgetType.Weather => (300, 180),
        WidgetType.Notes => (360, 260),
        WidgetType.PitService => (300, 220),
        WidgetType.CornerPaceAnalysis => (420, 240),
        WidgetType.KneeboardPose => (400, 260),
        WidgetType.AudioMixer => (360, 260),
        WidgetType.VrPerf => (300, 200),
        WidgetType.StopwatchDigital => (300, 140),
        _ => (300, 200),     // any other type
    };
}
