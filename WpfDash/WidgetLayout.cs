using System.Text.Json.Serialization;

namespace WpfDash;

/// <summary>The whole dash: the panel size in panel-units + the widgets on it.</summary>
public sealed class WidgetLayout
{
    public List<Widget> Widgets { get; set; } = new();
    public double PanelWidth { get; set; } = 1600;
    public double PanelHeight { get; set; } = 900;
    /// <summary>Overall dash background alpha (0..1) over the transparent window.</summary>
    public double OverlayOpacity { get; set; } = 1.0;

    public void Add(Widget w) => Widgets.Add(w);
    public void Remove(Widget w) => Widgets.Remove(w);

    /// <summary>Deep-enough copy for undo snapshots (widgets are records-of-scalars).</summary>
    public WidgetLayout Clone()
    {
        var l = new WidgetLayout { PanelWidth = PanelWidth, PanelHeight = PanelHeight, OverlayOpacity = OverlayOpacity };
        foreach (var w in Widgets) l.Add(w.Clone());
        return l;
    }

    /// <summary>First widget under a panel-space point.</summary>
    public Widget? HitTest(double x, double y) =>
        Widgets.FirstOrDefault(w => x >= w.X && x < w.X + w.Width && y >= w.Y && y < w.Y + w.Height);
}
