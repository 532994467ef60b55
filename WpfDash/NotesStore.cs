using System.IO;
using System.Text.Json;
using IrSdk;

namespace WpfDash;

/// <summary>
/// Per-track driver notes, stored as one JSON file in the user's documents folder.
/// Entries are keyed by track (and track configuration); "General" applies to every session.
/// </summary>
public sealed class NotesStore
{
    /// <summary>The always-present bucket — same text regardless of which session is loaded.</summary>
    public const string General = "General";

    private static string Path => System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), AppPaths.Brand, "notes.json");

    private readonly Dictionary<string, string> _notes = new(StringComparer.OrdinalIgnoreCase);

    public NotesStore()
    {
        try
        {
            if (File.Exists(Path))
            {
                var loaded = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(Path));
                if (loaded != null) foreach (var kv in loaded) _notes[kv.Key] = kv.Value;
            }
        }
        catch { /* corrupt file — start fresh */ }
    }

    public string Get(string key) => _notes.TryGetValue(key, out var t) ? t : "";

    public void Set(string key, string text)
    {
        if (string.IsNullOrEmpty(text)) _notes.Remove(key);
        else _notes[key] = text;
        Save();
    }

    public IEnumerable<string> Keys =>
        _notes.Keys.OrderBy(k => k != General).ThenBy(k => k);

    private void Save()
    {
        try
        {
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path)!);
            File.WriteAllText(Path, JsonSerializer.Serialize(_notes, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch { /* notes are a convenience — never crash the overlay */ }
    }

    /// <summary>Map a session to its notes key — never null; demo or unknown track falls back to General.</summary>
    public static string KeyFor(SessionMeta? meta)
    {
        if (meta == null || meta.Demo || string.IsNullOrWhiteSpace(meta.TrackName)) return General;
        if (!string.IsNullOrWhiteSpace(meta.TrackConfig)) return meta.TrackName + " · " + meta.TrackConfig;
        return meta.TrackName;
    }
}
