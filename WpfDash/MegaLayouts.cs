namespace WpfDash;

/// <summary>Generates a full 1600x900 layout for each mega-layout variant.</summary>
public static class MegaLayouts
{
    /// <summary>Builds variant <paramref name="variant"/>: a dense, ordered,
    /// non-overlapping 1600x900 placement of one widget of every type. Each variant permutes
    /// the widget set, keeps each widget's design aspect ratio (drawn heights are uniform), and varies
    /// the scale and arrangement.</summary>
    public static WidgetLayout Build(int variant)
    {
        var rng = new Random(unchecked(7331 + variant));
        var all = Enum.GetValues<WidgetType>().ToList();

        List<WidgetType> order = (variant % 5) switch
        {
            0 => all.OrderByDescending(Area).ToList(),   // biggest first
            1 => all.OrderBy(Area).ToList(),             // smallest first
            2 => [.. all],                               // catalog order
            3 => [.. all.AsEnumerable().Reverse()],      // reverse catalog
            _ => all.OrderBy(_ => rng.Next()).ToList(),  // shuffled
        };

        // Every third variant puts one widget first at double height.
        WidgetType? feature = null;
        if (variant % 3 == 0)
        {
            var pick = new[] { WidgetType.Timing, WidgetType.RPM, WidgetType.TrackMap, WidgetType.Radar, WidgetType.Media, WidgetType.FuelEngine }[(variant / 3) % 6];
            feature = pick;
            order.Remove(pick);
            order.Insert(0, pick);
        }

        int rows = 3 + (variant / 5) % 4;                       // 3..6 rows
        double rowH = 880.0 / rows;                              // vertical slot per row
        var layout = new WidgetLayout();
        const double pad = 8;
        double x = pad, yTop = pad, rowMaxH = 0;
        foreach (var t in order)
        {
            var (w, h) = DashRenderer.DesignSize(t);
            double slotH = rowH * (feature == t ? 2.0 : 1.0) - pad;
            double slotW = Math.Clamp(slotH * w / h, 70, 560);   // drawn height ~= slotH
            if (x + slotW > 1600 - pad && x > pad) { x = pad; yTop += rowMaxH + pad; rowMaxH = 0; }
            layout.Add(new Widget(t, x, yTop, slotW, slotH));
            x += slotW + pad;
            rowMaxH = Math.Max(rowMaxH, slotH);
        }

        if (variant % 2 == 1)
            foreach (var wd in layout.Widgets) wd.X = 1600 - wd.X - wd.Width;

        // Move the content to the origin, then stretch it to fill the 1600x900 canvas.
        double minX = layout.Widgets.Min(w => w.X), minY = layout.Widgets.Min(w => w.Y);
        double maxX = layout.Widgets.Max(w => w.X + w.Width), maxY = layout.Widgets.Max(w => w.Y + w.Height);
        double sx = 1600.0 / (maxX - minX), sy = 900.0 / (maxY - minY);
        foreach (var wd in layout.Widgets)
        {
            wd.X = (wd.X - minX) * sx;
            wd.Width *= sx;
            wd.Y = (wd.Y - minY) * sy;
            wd.Height *= sy;
        }
        return layout;
    }

    private static double Area(WidgetType t)
    {
        var (w, h) = DashRenderer.DesignSize(t);
        return (double)w * (double)h;
    }
}
