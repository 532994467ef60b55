using System.IO;
using System.Text.Json;

namespace WpfDash;

/// <summary>Named layouts saved as JSON in a "layouts" folder under the app's folder in Documents.</summary>
public static class LayoutStore
{
    public static string Dir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), AppPaths.Brand, "layouts");

    public static List<string> SavedNames()
    {
        try
        {
            InitializeDefaults();
            if (!Directory.Exists(Dir)) return new List<string>();
            return Directory.GetFiles(Dir, "*.json")
            .Select(Path.GetFileNameWithoutExtension).Where(n => !string.IsNullOrEmpty(n))
            .Select(n => n!) // non-null after the Where filter
            .OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToList();
        }
        catch { return new List<string>(); }
    }

    public static WidgetLayout? Load(string name)
    {
        try
        {
            InitializeDefaults();
            var path = Path.Combine(Dir, name + ".json");
            return JsonSerializer.Deserialize<WidgetLayout>(File.ReadAllText(path));
        }
        catch { return null; }
    }

    /// <summary>If the typed name has no date+time stamp, appends "yyyyMMdd_HHmm"
    /// so a named save is never silently clobbered by an overlapping one. A name already starting or ending
    /// in the stamp is left alone, so re-saving the same name reuses (overwrites) it.</summary>
    public static string NormalizeSaveName(string name)
    {
        name = (name ?? string.Empty).Trim();
        if (name.Length == 0) return string.Empty;
        foreach (var ch in Path.GetInvalidFileNameChars()) name = name.Replace(ch, '_');
        var stamped = System.Text.RegularExpressions.Regex.IsMatch(name, @"^\d{8}_\d{4}") ||
            System.Text.RegularExpressions.Regex.IsMatch(name, @"\d{8}_\d{4}$");
        if (!stamped) name = $"{name} {DateTime.Now:yyyyMMdd_HHmm}";
        return name;
    }

    /// <summary>Proposes a clean name for a design: strips any PRIOR leading or trailing date+time stamp
    /// first, so re-saving a layout previously saved "SectorTrail 20250803_1645" suggests
    /// something like "SectorTrail 20260803_1020" instead of nesting stamps
    /// ("SectorTrail 20250803_1645 20260803_1020").</summary>
    public static string SuggestSaveName(string current)
    {
        var baseName = System.Text.RegularExpressions.Regex.Replace(
            (current ?? string.Empty).Trim(), @"^\d{8}_\d{4}[\s_-]*", "").Trim();
        // two-sided strip: also drop a stamp at the END, which is where a normal save puts it
        baseName = System.Text.RegularExpressions.Regex.Replace(baseName, @"[\s_-]*\d{8}_\d{4}$", "").Trim();
        if (baseName.Length == 0) baseName = "Layout";
        return $"{baseName} {DateTime.Now:yyyyMMdd_HHmm}";
    }

    public static void Save(string name, WidgetLayout layout)
    {
        Directory.CreateDirectory(Dir);
        File.WriteAllText(Path.Combine(Dir, name + ".json"),
            JsonSerializer.Serialize(layout, new JsonSerializerOptions { WriteIndented = true }));
    }

    public static void Delete(string name)
    {
        try { File.Delete(Path.Combine(Dir, name + ".json")); } catch { }
    }

    /// <summary>Once-per-install: write every hand-authored default layout into the catalog,
    /// so a fresh install opens on a full set of built-ins instead of an empty dash. Marker files
    /// record that this has been done.</summary>
    public static void InitializeDefaults(bool force = false)
    {
        try
        {
            Directory.CreateDirectory(Dir);
            // The megas are far larger than the original defaults. Keep that creation
            // once-per-install too, so deleting/customizing a Mega does not regenerate it.
            var megaMarker = Path.Combine(Dir, ".megas_created_v1");
            if (force || !File.Exists(megaMarker))
            {
                for (var number = 1; number <= 30; number++)
                    Save($"Mega {number:00}", MegaLayouts.Build(number));
                File.WriteAllText(megaMarker, DateTime.UtcNow.ToString("o"));
            }
            var marker = Path.Combine(Dir, ".defaults_created");
            // Skip once the defaults were created: what the user deletes or saves since then stays as it is.
            if (!force && File.Exists(marker)) return;
            // Replace the curated catalogue wholesale. The 20 numbered sets were authored
            // together, so stale/custom entries from an older install must not linger with
            // the same names and overlap or stack over the new numbered sets.
            foreach (var file in Directory.GetFiles(Dir, "*.json")) { try { File.Delete(file); } catch { } }
            for (var number = 1; number <= 30; number++)
                Save($"Mega {number:00}", MegaLayouts.Build(number));
            Save("Layout 01", DefaultLayouts.Layout01()); Save("Layout 02", DefaultLayouts.Layout02());
            Save("Layout 03", DefaultLayouts.Layout03()); Save("Layout 04", DefaultLayouts.Layout04());
            Save("Layout 05", DefaultLayouts.Layout05()); Save("Layout 06", DefaultLayouts.Layout06());
            Save("Layout 07", DefaultLayouts.Layout07()); Save("Layout 08", DefaultLayouts.Layout08());
            Save("Layout 09", DefaultLayouts.Layout09()); Save("Layout 10", DefaultLayouts.Layout10());
            Save("Layout 11", DefaultLayouts.Layout11()); Save("Layout 12", DefaultLayouts.Layout12());
            Save("Layout 13", DefaultLayouts.Layout13()); Save("Layout 14", DefaultLayouts.Layout14());
            Save("Layout 15", DefaultLayouts.Layout15()); Save("Layout 16", DefaultLayouts.Layout16());
            Save("Layout 17", DefaultLayouts.Layout17()); Save("Layout 18", DefaultLayouts.Layout18());
            Save("Layout 19", DefaultLayouts.Layout19()); Save("Layout 20", DefaultLayouts.Layout20());
            File.WriteAllText(marker, DateTime.UtcNow.ToString("o"));
        }
        catch { }
    }

    /// <summary>Recovery: delete every saved layout and reinstall the built-in defaults, back to a
    /// known state if a layout ever won't open or loads no widgets. Also clears the saved session.</summary>
    public static void ResetToDefaults()
    {
        try
        {
            if (Directory.Exists(Dir))
                foreach (var f in Directory.GetFiles(Dir, "*.json")) { try { File.Delete(f); } catch { } }
            InitializeDefaults(force: true);
            ClearSession();
        }
        catch { }
    }

    private static string LastFile => Path.Combine(Dir, ".last");
    /// <summary>Name of the layout last opened/saved — reopened on the next launch.</summary>
    public static string? LastName
    {
        get { try { return File.Exists(LastFile) ? File.ReadAllText(LastFile).Trim() : null; } catch { return null; } }
        set { try { Directory.CreateDirectory(Dir); File.WriteAllText(LastFile, value ?? ""); } catch { } }
    }

    private static string SessionFile => Path.Combine(Dir, ".session");
    /// <summary>The unsaved dash state as of the last launch/quit, with unsaved placements intact.</summary>
    public static WidgetLayout? LoadSession()
    {
        try
        {
            if (!File.Exists(SessionFile)) return null;
            return JsonSerializer.Deserialize<WidgetLayout>(File.ReadAllText(SessionFile));
        }
        catch { return null; }
    }
    public static string SessionJson(WidgetLayout layout) => JsonSerializer.Serialize(layout);
    public static void SaveSession(string json)
    {
        try
        {
            Directory.CreateDirectory(Dir);
            var temporary = SessionFile + ".tmp";
            File.WriteAllText(temporary, json); // written aside first, then moved over the session file.
            File.Move(temporary, SessionFile, overwrite: true);
        }
        catch { }
    }
    public static void ClearSession()
    {
        try { File.Delete(SessionFile); } catch { }
    }

    private static string FavFile => Path.Combine(Dir, ".fav");
    /// <summary>Layout pinned as the favourite.</summary>
    public static string? FavName
    {
        get { try { return File.Exists(FavFile) ? File.ReadAllText(FavFile).Trim() : null; } catch { return null; } }
        set { try { Directory.CreateDirectory(Dir); File.WriteAllText(FavFile, value ?? ""); } catch { } }
    }

    private static string LastDesignerFile => Path.Combine(Dir, ".lastdesigner");
    /// <summary>The design open in the Designer last run.</summary>
    public static string? LastDesignerName
    {
        get { try { return File.Exists(LastDesignerFile) ? File.ReadAllText(LastDesignerFile).Trim() : null; } catch { return null; } }
        set { try { Directory.CreateDirectory(Dir); File.WriteAllText(LastDesignerFile, value ?? ""); } catch { } }
    }
}
