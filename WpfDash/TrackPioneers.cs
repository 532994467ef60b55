using System.IO;
using System.Net.Http;
using System.Numerics;
using System.Text.Json;
using System.Text.Json.Serialization;
using IrSdk;

namespace WpfDash;

/// <summary>
/// Community track library: pioneer credits per track key, cached on disk.
/// The library is not switched on yet; syncing only reports the coming-soon text.
/// </summary>
public static class TrackPioneers
{
    /// <summary>The switch between "coming soon" and "on".</summary>
    public const bool FeatureEnabled = false;

    public const string ComingSoonText = "Community Track Library — available soon";

    /// <summary>Pioneers page, linked from Settings.</summary>
    public const string PioneersPage = "https://community.example/racevisor-pioneers.html";

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(25) };
    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };
    private static readonly object Lock = new();
    private static Dictionary<string, Credit> _credits = new(StringComparer.OrdinalIgnoreCase);
    private static bool _loaded;
    public static string LastStatus { get; private set; } = "never synced";

    private const string Server = "https://community.example/api/apexdash_tracks.php";
    private static string IndexFile => Path.Combine(TrackMapLearner.CacheDir, "_community_index.json");

    // Version string — never throws.
    private static string AppVersion
    {
        get { try { return "RaceVisor " + (typeof(TrackPioneers).Assembly.GetName().Version?.ToString(3) ?? "0.0.0"); } catch { return "RaceVisor"; } }
    }

    /// <summary>Pioneer credit for one track key. Disk-cached so the credit survives restarts.</summary>
    public sealed record Credit(string Key, string Name, string Config, int TrackId,
                                string Pioneer, DateTime DiscoveredUtc);

    private static void EnsureLoaded()
    {
        lock (Lock)
        {
            if (_loaded) return;
            _loaded = true;
            try
            {
                if (File.Exists(IndexFile))
                {
                    var list = JsonSerializer.Deserialize<List<Credit>>(File.ReadAllText(IndexFile), Json);
                    if (list != null) foreach (var c in list) _credits[c.Key] = c;
                }
            }
            catch { }
        }
    }

    private static void SaveIndex()
    {
        try
        {
            Directory.CreateDirectory(TrackMapLearner.CacheDir);
            List<Credit> list;
            lock (Lock) list = _credits.Values.ToList();
            File.WriteAllText(IndexFile, JsonSerializer.Serialize(list, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch { }
    }

    /// <summary>The pioneer credit for a track key, or null. Overlay thread safe.</summary>
    public static Credit CreditFor(string key)
    {
        if (string.IsNullOrEmpty(key)) return null;
        EnsureLoaded();
        lock (Lock) return _credits.TryGetValue(key, out var c) ? c : null;
    }

    /// <summary>How many track credits are known right now.</summary>
    public static int KnownCount { get { EnsureLoaded(); lock (Lock) return _credits.Count; } }

    private static DateTime ParseUtc(string s)
    {
        return DateTime.TryParse(s, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out var d) ? d : DateTime.MinValue;
    }

    private static string ServerUrl(MediaSettings settings) => Server;

    // ==================================================================
    // SYNC
    // ==================================================================

    private sealed class ListResp
    {
        public bool Ok { get; set; }
        public string Error { get; set; }
        public List<TrackRow> Tracks { get; set; }
    }
    private sealed class TrackRow
    {
        public string Key { get; set; } = "";
        public string Name { get; set; } = "";
        public string Config { get; set; } = "";
        [JsonPropertyName("track_id")] public int TrackId { get; set; }
        public string Pioneer { get; set; } = "";
        [JsonPropertyName("discovered_at")] public string DiscoveredAt { get; set; } = "";
        public float[][] Points { get; set; }
    }

    /// <summary>
    /// While the library is coming soon this only reports the coming-soon text,
    /// which also lands in LastStatus for the Settings "Sync now" button.
    /// </summary>
    public static async Task<string> SyncAsync(MediaSettings settings)
    {
        string msg = ComingSoonText;
        LastStatus = msg;
        return msg;
    }

    private static string Short(Exception ex)
    {
        string m = (ex.InnerException ?? ex).Message;
        return m.Length <= 60 ? m : m[..60] + "…";
    }

    // ==================================================================
    // SUBMIT
    // ==================================================================

    private sealed class SubmitResp
    {
        public bool Ok { get; set; }
        public string Status { get; set; } = "";
        public string Error { get; set; }
        public string Pioneer { get; set; }
        [JsonPropertyName("discovered_at")] public string DiscoveredAt { get; set; }
        public string Message { get; set; }
    }

    /// <summary>Claiming a track is not available yet; always returns null.</summary>
    public static async Task<string> SubmitAsync(MediaSettings settings, string key, Vector2[] path, SessionMeta meta)
    {
        return null;
    }

    /// <summary>Open the pioneers page in the default browser.</summary>
    public static void OpenPioneersPage()
    {
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(PioneersPage) { UseShellExecute = true }); }
        catch { }
    }
}
