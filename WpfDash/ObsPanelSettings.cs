using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace WpfDash;

/// <summary>
/// Persisted settings + state snapshot for the OBS Synergos panel, stored in its own file alongside
/// the other panels' settings. The OBS WebSocket password is DPAPI-encrypted: the file lives under
/// Documents and is trivially syncable — never store the raw password.
/// </summary>
public class ObsPanelSettings
{
    private static readonly JsonSerializerOptions JsonOpts = new() { WriteIndented = true };

    private static string SettingsDir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), AppPaths.Brand);
    private static string SettingsPath => Path.Combine(SettingsDir, "obs-panel.json");

    /// <summary>When true, a finished recording selects its file in Explorer.</summary>
    public bool ObsAfterRecordOpenExplorer { get; set; } = false;

    // ── Connection defaults (per-panel override via title-bar right-click) ──
    public string ObsHost { get; set; } = "127.0.0.1";
    public int ObsPort { get; set; } = 4455;
    [JsonConverter(typeof(EncryptedStringConverter))]
    public string ObsPassword { get; set; } = "";
    public bool ObsAutoConnect { get; set; } = true;
    public bool ObsShowPreview { get; set; } = true;

    // ── Synergos helpers ──
    /// <summary>YouTube RTMP stream key (DPAPI-encrypted).</summary>
    [JsonConverter(typeof(EncryptedStringConverter))]
    public string ObsYouTubeStreamKey { get; set; } = "";
    /// <summary>One-click favorite scene names, shown as a button bar.</summary>
    public List<string> ObsFavoriteScenes { get; set; } = new();
    /// <summary>Named input groups: e.g. tapping "PC Audio" mutes/unmutes all of those inputs together.</summary>
    public Dictionary<string, List<string>> ObsSourceGroups { get; set; } = new();
    /// <summary>Named state snapshots captured from the current OBS state; restorable from the UI.</summary>
    public List<ObsStateSnapshot> ObsSnapshots { get; set; } = new();

    public static ObsPanelSettings Load()
    {
        try
        {
            if (File.Exists(SettingsPath))
                return JsonSerializer.Deserialize<ObsPanelSettings>(File.ReadAllText(SettingsPath), JsonOpts) ?? new ObsPanelSettings();
        }
        catch { }
        return new ObsPanelSettings();
    }

    public void Save()
    {
        try
        {
            Directory.CreateDirectory(SettingsDir);
            File.WriteAllText(SettingsPath, JsonSerializer.Serialize(this, JsonOpts));
        }
        catch { }
    }

    public static string DefaultCaptureImageFolder()
        => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), AppPaths.Brand);
}

/// <summary>
/// A named capture of OBS state. Captures scene/profile/collection, studio mode, every input's
/// volume + mute, and every scene item's visibility (keyed "scene::source" so two scenes can share
/// a source name).
/// </summary>
public class ObsStateSnapshot
{
    public string Name { get; set; } = "";
    public string Scene { get; set; } = "";
    public string Profile { get; set; } = "";
    public string SceneCollection { get; set; } = "";
    public bool StudioMode { get; set; }
    public Dictionary<string, double> InputVolumes { get; set; } = new();
    public Dictionary<string, bool> InputMutes { get; set; } = new();
    /// <summary>Key is "Scene::Source" (Scene::Group for group-level visibility rows).</summary>
    public Dictionary<string, bool> SourceVisibility { get; set; } = new();
}

/// <summary>
/// Encrypts a string with DPAPI (current-user scope) when written to JSON, and transparently decrypts
/// it when read back. Falls back to plaintext if decryption fails (works both for pre-existing
/// plaintext data and for settings migrated to a different machine).
/// </summary>
public class EncryptedStringConverter : JsonConverter<string>
{
    public override string Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        var value = reader.GetString();
        if (string.IsNullOrEmpty(value)) return value!;
        try
        {
            var bytes = Convert.FromBase64String(value);
            var decrypted = ProtectedData.Unprotect(bytes, null, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(decrypted);
        }
        catch
        {
            return value; // not base64 / not ours — return as-is (migration or pre-existing plaintext)
        }
    }

    public override void Write(Utf8JsonWriter writer, string value, JsonSerializerOptions options)
    {
        if (string.IsNullOrEmpty(value)) { writer.WriteStringValue(value ?? ""); return; }
        var bytes = ProtectedData.Protect(Encoding.UTF8.GetBytes(value), null, DataProtectionScope.CurrentUser);
        writer.WriteStringValue(Convert.ToBase64String(bytes));
    }
}
