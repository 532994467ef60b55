/*
 * Checks LayoutStore persistence: a save and load round trip, first-run seeding of 20 "Layout" and
 * 30 "Mega" stock names, deletion and reset, and time stamps on save names. It also checks that
 * generated random and mega layouts stay on the 1600×900 surface without overlapping. Layouts are
 * compared through their JSON, so any serialised property that differs fails a test. Stored
 * layouts persist between calls, which is why tests list SavedNames first so the stock set is
 * seeded.
 */
using System.Text.Json;
using WpfDash;
using Xunit;

namespace Dash.Tests;

public class LayoutTests
{
    /// <summary>
    /// Comparing serialised JSON checks every public property without needing equality on the
    /// layout types.
    /// </summary>
    static string Json(object? o) => JsonSerializer.Serialize(o);

    static void AssertOnSurfaceWithoutOverlaps(WidgetLayout l, string what)
    {
        // The eps margin means widgets that share an edge, or sit exactly on the surface border,
        // do not count as faults.
        const double eps = 1e-6;
        foreach (var w in l.Widgets)
            Assert.True(w.X >= -eps && w.Y >= -eps && w.X + w.Width <= 1600 + eps && w.Y + w.Height <= 900 + eps, $"{what}: {w} off the surface");
        for (int i = 0; i < l.Widgets.Count; i++)
            for (int j = i + 1; j < l.Widgets.Count; j++)
            {
                Widget a = l.Widgets[i], b = l.Widgets[j];
                bool overlap = a.X < b.X + b.Width - eps && b.X < a.X + a.Width - eps && a.Y < b.Y + b.Height - eps && b.Y < a.Y + a.Height - eps;
                Assert.False(overlap, $"{what}: {a} overlaps {b}");
            }
    }

    [Fact]
    public void SavedLayoutLoadsBack()
    {
        LayoutStore.SavedNames();                 // the app lists the catalogue (and seeds it) before any save
        var l = DefaultLayouts.Layout02();
        l.Add(new Widget(WidgetType.Brake, 10, 20, 110, 300, "Brake")
            { Orientation = WidgetOrientation.Vertical, PedalFlash = true, PedalFlashPct = 75, AccentColor = "#FF8800" });
        var name = LayoutStore.NormalizeSaveName("My dash");
        LayoutStore.Save(name, l);

        Assert.Contains(name, LayoutStore.SavedNames());
        // A saved layout loads back with the same JSON, including the added brake widget's pedal
        // and colour settings.
        Assert.Equal(Json(l), Json(LayoutStore.Load(name)));
        Assert.Null(LayoutStore.Load("no such layout"));
    }

    [Fact]
    public void FirstRunSeedsTheStockLayouts()
    {
        var names = LayoutStore.SavedNames();
        for (int i = 1; i <= 20; i++) Assert.Contains($"Layout {i:00}", names);
        for (int i = 1; i <= 30; i++) Assert.Contains($"Mega {i:00}", names);
        Assert.Equal(Json(DefaultLayouts.Layout01()), Json(LayoutStore.Load("Layout 01")));
    }

    [Fact]
    public void DeletedStockLayoutStaysGoneUntilResetToDefaults()
    {
        LayoutStore.SavedNames();
        LayoutStore.Delete("Mega 07");
        // A saved session exists at this point, so the reset below is shown clearing it.
        LayoutStore.SaveSession(LayoutStore.SessionJson(new WidgetLayout()));
        Assert.DoesNotContain("Mega 07", LayoutStore.SavedNames());
        Assert.NotNull(LayoutStore.LoadSession());
        // with fewer than 20 left, the user's own save stays and nothing comes back
        LayoutStore.Save("Mine", new WidgetLayout());
        foreach (var n in LayoutStore.SavedNames().Where(n => n is not ("Mine" or "Layout 01"))) LayoutStore.Delete(n);
        Assert.Equal(["Layout 01", "Mine"], LayoutStore.SavedNames());

        // Reset brings back deleted stock layouts and removes the saved session.
        LayoutStore.ResetToDefaults();
        Assert.Contains("Mega 07", LayoutStore.SavedNames());
        Assert.Null(LayoutStore.LoadSession());
    }

    [Fact]
    public void SaveNamesGetExactlyOneStamp()
    {
        // The name is trimmed, the slash becomes an underscore, and a stamp of eight digits, an
        // underscore and four digits is appended. A name already stamped at its start or end is
        // left as it is, and a blank name gives an empty string.
        Assert.Matches(@"^My_dash \d{8}_\d{4}$", LayoutStore.NormalizeSaveName(" My/dash "));
        Assert.Equal("20250803_1645 Quali", LayoutStore.NormalizeSaveName("20250803_1645 Quali"));
        Assert.Equal("Quali 20250803_1645", LayoutStore.NormalizeSaveName("Quali 20250803_1645"));
        Assert.Equal("", LayoutStore.NormalizeSaveName("  "));
        // Existing stamps are stripped and a fresh one goes at the end. A name that is only a
        // stamp falls back to "Layout".
        Assert.Matches(@"^SectorTrail \d{8}_\d{4}$", LayoutStore.SuggestSaveName("20250101_0900 SectorTrail 20250803_1645"));
        Assert.Matches(@"^Layout \d{8}_\d{4}$", LayoutStore.SuggestSaveName("20250803_1645"));
    }

    [Fact]
    public void RandomLayoutStaysOnTheSurfaceWithoutOverlaps()
    {
        // Random layouts are rebuilt 200 times so that rare placements are also checked.
        for (int n = 0; n < 200; n++)
        {
            var l = RandomLayouts.Build(out var name, out var why);
            Assert.StartsWith("Random ", name);
            Assert.Contains($"{l.Widgets.Count} widgets", why);
            AssertOnSurfaceWithoutOverlaps(l, name);
            // disciplines whose core holds the spotter lights always show them
            if (name.Contains("Endurance") || name.Contains("Sprint") || name.Contains("Oval"))
                Assert.True(l.Widgets.Any(w => w.Type == WidgetType.SpotterLeft) && l.Widgets.Any(w => w.Type == WidgetType.SpotterRight), name);
        }
    }

    [Fact]
    public void MegaLayoutsHoldEveryWidgetOnceWithoutOverlaps()
    {
        var all = Enum.GetValues<WidgetType>().OrderBy(t => t);
        for (int v = 1; v <= 30; v++)
        {
            var l = MegaLayouts.Build(v);
            // Each WidgetType occurs exactly once in every one of the 30 mega layouts.
            Assert.Equal(all, l.Widgets.Select(w => w.Type).OrderBy(t => t));
            AssertOnSurfaceWithoutOverlaps(l, $"Mega {v}");
        }
    }
}
