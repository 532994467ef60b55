/*
 * Provides twenty fixed dashboard presets. Each is a static method that builds a new WidgetLayout,
 * adds Widget objects with hard-coded positions and sizes, and returns it. The numeric arguments
 * follow the order type, x, y, width, height, as in MegaLayouts, and a label string comes last.
 * Many presets keep a 20-unit margin and 20-unit gutters inside the 1600x900 canvas that
 * MegaLayouts also targets. No state is shared between calls, so each call returns an independent
 * layout the caller can edit freely.
 */
namespace WpfDash;

/// <summary>
/// Positions are literals, not computed, so moving one widget means checking its neighbours by
/// hand. The comments below give the edges each preset lines up to.
/// </summary>
public static class DefaultLayouts
{
    public static WidgetLayout Layout01()
    {
        // Three columns, x 20..520, 540..1040 and 1060..1580, so the right edge leaves a 20-unit
        // margin on a 1600-wide canvas.
        var l = new WidgetLayout();
        l.Add(new Widget(WidgetType.ControlBar, 540, 20, 500, 120, "Control Bar"));
        l.Add(new Widget(WidgetType.RPM, 20, 20, 500, 300, "RPM"));
        l.Add(new Widget(WidgetType.Inputs, 20, 340, 500, 200, "Inputs"));
        l.Add(new Widget(WidgetType.Media, 20, 560, 500, 320, "Media"));
        // Tires starts at y 156, below the Control Bar, which ends at 20 + 120 = 140.
        l.Add(new Widget(WidgetType.Tires, 540, 156, 500, 310, "Tires"));
        l.Add(new Widget(WidgetType.FuelEngine, 540, 480, 500, 400, "Fuel"));
        l.Add(new Widget(WidgetType.Timing, 1060, 20, 520, 480, "Timing"));
        // Timing ends at y 20 + 480 = 500 and Diff starts at 510; both columns end at y 880.
        l.Add(new Widget(WidgetType.Differential, 1060, 510, 520, 370, "Diff"));
        return l;
    }

    public static WidgetLayout Layout02()
    {
        // A narrow left column (x 20..420) beside a wide Timing panel spanning x 440..1580.
        var l = new WidgetLayout();
        l.Add(new Widget(WidgetType.ControlBar, 440, 900, 700, 60, "Control Bar"));
        l.Add(new Widget(WidgetType.RPM, 20, 20, 400, 250, "RPM"));
        l.Add(new Widget(WidgetType.TrackMap, 20, 290, 400, 340, "Track Map"));
        l.Add(new Widget(WidgetType.Timing, 440, 20, 1140, 870, "Timing"));
        return l;
    }

    public static WidgetLayout Layout03()
    {
        // Three columns, x 20..420, 440..1140 and 1150..1580, separated by gaps of 20 and 10.
        var l = new WidgetLayout();
        l.Add(new Widget(WidgetType.ControlBar, 440, 860, 700, 60, "Control Bar"));
        l.Add(new Widget(WidgetType.Inputs, 20, 20, 400, 150, "Inputs"));
        l.Add(new Widget(WidgetType.Tires, 20, 180, 400, 250, "Tires"));
        l.Add(new Widget(WidgetType.ShiftLightIndicator, 440, 20, 700, 80, "Shift Light"));
        l.Add(new Widget(WidgetType.RpmGaugeHorizontal, 440, 110, 700, 100, "RPM"));
        // Gear and Speed sit side by side: Gear spans x 440..690 and Speed starts 10 units later
        // at 700.
        l.Add(new Widget(WidgetType.Gear, 440, 220, 250, 250, "Gear"));
        l.Add(new Widget(WidgetType.SpeedKmh, 700, 220, 250, 150, "Speed"));
        l.Add(new Widget(WidgetType.Timing, 440, 480, 700, 370, "Timing"));
        l.Add(new Widget(WidgetType.Radar, 1150, 20, 430, 400, "Radar"));
        l.Add(new Widget(WidgetType.FuelEngine, 1150, 430, 430, 420, "Fuel"));
        return l;
    }

    public static WidgetLayout Layout04()
    {
        // The top band holds RPM and Inputs on the left with Timing and the Control Bar on the
        // right. The bottom band, y 440..880, is split between two graphs at x 20..800 and
        // 810..1580.
        var l = new WidgetLayout();
        l.Add(new Widget(WidgetType.ControlBar, 410, 270, 390, 60, "Control Bar"));
        l.Add(new Widget(WidgetType.RPM, 20, 20, 380, 250, "RPM"));
        l.Add(new Widget(WidgetType.Inputs, 20, 280, 380, 150, "Inputs"));
        l.Add(new Widget(WidgetType.Timing, 410, 20, 770, 240, "Timing"));
        l.Add(new Widget(WidgetType.DeltaGraph, 20, 440, 780, 440, "Delta"));
        l.Add(new Widget(WidgetType.GapGraph, 810, 440, 770, 440, "Gap"));
        return l;
    }

    public static WidgetLayout Layout05()
    {
        // Layout18 repeats the first five widgets here exactly and swaps Tire Wear for a Steering
        // Wheel, so edits to the shared part belong in both.
        var l = new WidgetLayout();
        l.Add(new Widget(WidgetType.ControlBar, 440, 20, 700, 60, "Control Bar"));
        l.Add(new Widget(WidgetType.Spotter, 440, 640, 700, 220, "Spotter"));
        l.Add(new Widget(WidgetType.Radar, 1160, 480, 420, 380, "Radar"));
        l.Add(new Widget(WidgetType.Timing, 440, 90, 700, 540, "Timing"));
        l.Add(new Widget(WidgetType.Tires, 20, 20, 400, 300, "Tires"));
        l.Add(new Widget(WidgetType.TireWearTrends, 20, 330, 400, 300, "Tire Wear"));
        return l;
    }

    public static WidgetLayout Layout06()
    {
        // A left column of three stacked panels (60, 380 and 380 high, 20 apart) sits next to a
        // Timing panel filling x 540..1580 and y 20..880.
        var l = new WidgetLayout();
        l.Add(new Widget(WidgetType.ControlBar, 20, 20, 500, 60, "Control Bar"));
        l.Add(new Widget(WidgetType.FuelEngine, 20, 100, 500, 380, "Fuel"));
        l.Add(new Widget(WidgetType.FuelConsumption, 20, 500, 500, 380, "Fuel Use"));
        l.Add(new Widget(WidgetType.Timing, 540, 20, 1040, 860, "Timing"));
        return l;
    }

    public static WidgetLayout Layout07()
    {
        // The left column is Control Bar, then Media, then Weather. The right side has an RPM bar
        // across x 540..1580 with Speed and Gear below it.
        var l = new WidgetLayout();
        l.Add(new Widget(WidgetType.ControlBar, 20, 20, 500, 60, "Control Bar"));
        l.Add(new Widget(WidgetType.Media, 20, 100, 500, 350, "Media"));
        l.Add(new Widget(WidgetType.Weather, 20, 470, 500, 250, "Weather"));
        l.Add(new Widget(WidgetType.RpmGaugeHorizontal, 540, 20, 1040, 100, "RPM"));
        l.Add(new Widget(WidgetType.SpeedKmh, 540, 140, 300, 150, "Speed"));
        l.Add(new Widget(WidgetType.Gear, 860, 140, 150, 150, "Gear"));
        return l;
    }

    public static WidgetLayout Layout08()
    {
        // Layout19 is this preset plus a Steering Wheel, so the two should stay in step.
        var l = new WidgetLayout();
        l.Add(new Widget(WidgetType.ControlBar, 20, 20, 500, 60, "Control Bar"));
        l.Add(new Widget(WidgetType.GForce, 20, 100, 500, 450, "G-Force"));
        l.Add(new Widget(WidgetType.Inputs, 20, 570, 500, 310, "Inputs"));
        l.Add(new Widget(WidgetType.RpmGaugeHorizontal, 540, 20, 1040, 120, "RPM"));
        l.Add(new Widget(WidgetType.SpeedMph, 540, 160, 300, 150, "Speed"));
        return l;
    }

    public static WidgetLayout Layout09()
    {
        var l = new WidgetLayout();
        l.Add(new Widget(WidgetType.ControlBar, 20, 20, 500, 60, "Control Bar"));
        l.Add(new Widget(WidgetType.RpmGaugeHorizontal, 540, 20, 1040, 100, "RPM"));
        l.Add(new Widget(WidgetType.Tires, 20, 100, 500, 350, "Tires"));
        // Timing spans x 540..1040 and the Differential panel 1060..1580. Its label reads
        // Opponent, so the string argument need not match the widget type.
        l.Add(new Widget(WidgetType.Timing, 540, 140, 500, 450, "Timing"));
        l.Add(new Widget(WidgetType.Differential, 1060, 140, 520, 450, "Opponent"));
        l.Add(new Widget(WidgetType.Inputs, 20, 470, 500, 250, "Inputs"));
        return l;
    }

    public static WidgetLayout Layout10()
    {
        // Layout17 starts from this arrangement, adds a Steering Wheel at x 1030 and moves the
        // vertical RPM gauge from x 1030 to 1350.
        var l = new WidgetLayout();
        l.Add(new Widget(WidgetType.ControlBar, 20, 20, 500, 60, "Control Bar"));
        l.Add(new Widget(WidgetType.GForce, 20, 100, 500, 450, "G-Force"));
        l.Add(new Widget(WidgetType.SpeedKmh, 540, 20, 300, 150, "Speed"));
        l.Add(new Widget(WidgetType.Gear, 860, 20, 150, 150, "Gear"));
        l.Add(new Widget(WidgetType.Inputs, 540, 190, 470, 300, "Inputs"));
        // A tall, narrow gauge, 150 wide by 600 high, running from y 20 to 620.
        l.Add(new Widget(WidgetType.RpmGaugeVertical, 1030, 20, 150, 600, "RPM"));
        return l;
    }

    public static WidgetLayout Layout11()
    {
        // A compact preset confined to x 20..420; Speed spans 20..220 and Gear 240..420 on the
        // same row.
        var l = new WidgetLayout();
        l.Add(new Widget(WidgetType.ControlBar, 20, 20, 400, 60, "Control Bar"));
        l.Add(new Widget(WidgetType.RPM, 20, 100, 400, 250, "RPM"));
        l.Add(new Widget(WidgetType.SpeedKmh, 20, 370, 200, 120, "Speed"));
        l.Add(new Widget(WidgetType.Gear, 240, 370, 180, 180, "Gear"));
        return l;
    }

    public static WidgetLayout Layout12()
    {
        // Media takes x 20..1020 and y 100..700. Weather, Speed and Gear share the column that
        // starts at x 1040.
        var l = new WidgetLayout();
        l.Add(new Widget(WidgetType.ControlBar, 20, 20, 500, 60, "Control Bar"));
        l.Add(new Widget(WidgetType.Media, 20, 100, 1000, 600, "Media"));
        l.Add(new Widget(WidgetType.Weather, 1040, 100, 540, 300, "Weather"));
        l.Add(new Widget(WidgetType.SpeedKmh, 1040, 420, 260, 150, "Speed"));
        l.Add(new Widget(WidgetType.Gear, 1320, 420, 150, 150, "Gear"));
        return l;
    }

    public static WidgetLayout Layout13()
    {
        // Two rows below the Control Bar, y 100..500 and 520..880, each split into x 20..720 and a
        // second panel starting at 740.
        var l = new WidgetLayout();
        l.Add(new Widget(WidgetType.ControlBar, 20, 20, 500, 60, "Control Bar"));
        l.Add(new Widget(WidgetType.Weather, 20, 100, 700, 400, "Weather"));
        l.Add(new Widget(WidgetType.Radar, 740, 100, 500, 400, "Radar"));
        l.Add(new Widget(WidgetType.Tires, 20, 520, 700, 360, "Tires"));
        l.Add(new Widget(WidgetType.Timing, 740, 520, 840, 360, "Timing"));
        return l;
    }

    public static WidgetLayout Layout14()
    {
        // Inputs is the largest panel (1000x600). RPM and Speed stack in the column starting at x
        // 1040.
        var l = new WidgetLayout();
        l.Add(new Widget(WidgetType.ControlBar, 20, 20, 500, 60, "Control Bar"));
        l.Add(new Widget(WidgetType.Inputs, 20, 100, 1000, 600, "Inputs"));
        l.Add(new Widget(WidgetType.RPM, 1040, 100, 540, 350, "RPM"));
        l.Add(new Widget(WidgetType.SpeedKmh, 1040, 470, 300, 150, "Speed"));
        return l;
    }

    public static WidgetLayout Layout15()
    {
        // The centre column from x 440 holds the Control Bar, the RPM bar (y 100..180) and the
        // Steering Wheel (y 200..700). Inputs sits to the left, and Gear and Speed sit to the
        // right at x 960.
        var l = new WidgetLayout();
        l.Add(new Widget(WidgetType.ControlBar, 440, 20, 700, 60, "Control Bar"));
        l.Add(new Widget(WidgetType.SteeringWheel, 440, 200, 500, 500, "Steering Wheel"));
        l.Add(new Widget(WidgetType.Inputs, 20, 200, 400, 300, "Inputs"));
        l.Add(new Widget(WidgetType.RpmGaugeHorizontal, 440, 100, 500, 80, "RPM"));
        l.Add(new Widget(WidgetType.Gear, 960, 200, 200, 200, "Gear"));
        l.Add(new Widget(WidgetType.SpeedMph, 960, 420, 200, 120, "Speed"));
        return l;
    }

    public static WidgetLayout Layout16()
    {
        var l = new WidgetLayout();
        l.Add(new Widget(WidgetType.ControlBar, 20, 20, 500, 60, "Control Bar"));
        l.Add(new Widget(WidgetType.RpmGaugeHorizontal, 540, 20, 1040, 100, "RPM"));
        l.Add(new Widget(WidgetType.Gear, 540, 140, 180, 180, "Gear"));
        l.Add(new Widget(WidgetType.SpeedKmh, 740, 140, 240, 150, "Speed"));
        l.Add(new Widget(WidgetType.SteeringWheel, 1000, 140, 250, 250, "Steering Wheel"));
        // Timing is added last but placed in the left column under the Control Bar, from y 100 to
        // 600.
        l.Add(new Widget(WidgetType.Timing, 20, 100, 500, 500, "Timing"));
        return l;
    }

    public static WidgetLayout Layout17()
    {
        var l = new WidgetLayout();
        l.Add(new Widget(WidgetType.ControlBar, 20, 20, 500, 60, "Control Bar"));
        l.Add(new Widget(WidgetType.GForce, 20, 100, 500, 450, "G-Force"));
        l.Add(new Widget(WidgetType.SpeedKmh, 540, 20, 300, 150, "Speed"));
        l.Add(new Widget(WidgetType.Gear, 860, 20, 150, 150, "Gear"));
        l.Add(new Widget(WidgetType.Inputs, 540, 190, 470, 300, "Inputs"));
        l.Add(new Widget(WidgetType.SteeringWheel, 1030, 20, 300, 300, "Steering Wheel"));
        l.Add(new Widget(WidgetType.RpmGaugeVertical, 1350, 20, 150, 600, "RPM"));
        return l;
    }

    public static WidgetLayout Layout18()
    {
        // Differs from Layout05 only in the last widget, a 400x400 Steering Wheel under Tires.
        var l = new WidgetLayout();
        l.Add(new Widget(WidgetType.ControlBar, 440, 20, 700, 60, "Control Bar"));
        l.Add(new Widget(WidgetType.Spotter, 440, 640, 700, 220, "Spotter"));
        l.Add(new Widget(WidgetType.Radar, 1160, 480, 420, 380, "Radar"));
        l.Add(new Widget(WidgetType.Timing, 440, 90, 700, 540, "Timing"));
        l.Add(new Widget(WidgetType.Tires, 20, 20, 400, 300, "Tires"));
        l.Add(new Widget(WidgetType.SteeringWheel, 20, 330, 400, 400, "Steering Wheel"));
        return l;
    }

    public static WidgetLayout Layout19()
    {
        // The first five widgets match Layout08. The extra Steering Wheel sits right of Speed, at
        // x 860..1160 and y 160..460.
        var l = new WidgetLayout();
        l.Add(new Widget(WidgetType.ControlBar, 20, 20, 500, 60, "Control Bar"));
        l.Add(new Widget(WidgetType.GForce, 20, 100, 500, 450, "G-Force"));
        l.Add(new Widget(WidgetType.Inputs, 20, 570, 500, 310, "Inputs"));
        l.Add(new Widget(WidgetType.RpmGaugeHorizontal, 540, 20, 1040, 120, "RPM"));
        l.Add(new Widget(WidgetType.SpeedMph, 540, 160, 300, 150, "Speed"));
        l.Add(new Widget(WidgetType.SteeringWheel, 860, 160, 300, 300, "Steering Wheel"));
        return l;
    }

    public static WidgetLayout Layout20()
    {
        // The Spotter spans x 20..1040 and y 460..710, under Gear, Speed and Inputs. The Steering
        // Wheel stays to its right at x 1060..1360.
        var l = new WidgetLayout();
        l.Add(new Widget(WidgetType.ControlBar, 20, 20, 500, 60, "Control Bar"));
        l.Add(new Widget(WidgetType.RpmGaugeHorizontal, 540, 20, 1040, 100, "RPM"));
        l.Add(new Widget(WidgetType.Gear, 20, 100, 250, 250, "Gear"));
        l.Add(new Widget(WidgetType.SpeedKmh, 290, 100, 230, 150, "Speed"));
        l.Add(new Widget(WidgetType.Inputs, 540, 140, 500, 300, "Inputs"));
        l.Add(new Widget(WidgetType.SteeringWheel, 1060, 140, 300, 300, "Steering Wheel"));
        l.Add(new Widget(WidgetType.Spotter, 20, 460, 1020, 250, "Spotter"));
        return l;
    }
}
