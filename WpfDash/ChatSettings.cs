using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace WpfDash;

/// <summary>Driver-chat preferences; lives in My Docs\&lt;brand folder&gt;\driver-chat.json.</summary>
public sealed class ChatSettings
{
    private static readonly JsonSerializerOptions Opts = new() { WriteIndented = true };

    internal static string Dir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), AppPaths.Brand);
    private static string PathFile => Path.Combine(Dir, "driver-chat.json");

    public string DisplayName { get; set; } = Environment.UserName;
    public bool   OpenMic     { get; set; }      // hot-mic vs push-to-talk
    public int    HostPort    { get; set; } = 41777;
    public string LastJoinAddress { get; set; } = "";
    public bool   AutoHost    { get; set; }
    public bool   AutoJoin    { get; set; }

    // Host access control.
    public bool ApproveEachJoin { get; set; }     // every connection waits for your approve/deny
    [JsonIgnore] public bool HasPassword => RoomPasswordStore.Length > 0;   // hosting currently gated by a password
    [JsonIgnore] public string JoinPassword => ChatDpapi.Unprotect(RoomPasswordDpapi);
    public void SetRoomPassword(string plain)
    {
        plain = (plain ?? "").Trim();
        RoomPasswordStore  = plain.Length == 0 ? "" : ChatPassword.Store(plain);
        RoomPasswordDpapi  = plain.Length == 0 ? "" : ChatDpapi.Protect(plain);
    }
    // Mic device by name: "" = Windows default capture device.
    public string InputDevice  { get; set; } = "";
    public string OutputDevice { get; set; } = "";   // same for playback
    public double Volume      { get; set; } = 1.0;    // playback gain
    public double MicGain     { get; set; } = 1.0;    // send-side mic gain
    public bool FlashIncomingText { get; set; } = true;

    public bool RelockAfterSend { get; set; } = true;

    public bool PlayJoinLeaveTone { get; set; } = true;

    /// <summary>Show the public IP, looked up via NetInfo.</summary>
    public bool ShowPublicIp { get; set; } = true;

    public string RoomPasswordStore { get; set; } = "";
    public string RoomPasswordDpapi { get; set; } = "";   // DPAPI-protected copy of the password

    // Transport (TLS default), allow-list gate, password gate.
    public bool   UseTls             { get; set; } = true;
    public string AllowList          { get; set; } = "";
    public bool   PublicNeedsPassword { get; set; } = true;
    public Dictionary<string, string> PinnedHosts { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    public static ChatSettings Load()
    {
        try { if (File.Exists(PathFile)) return JsonSerializer.Deserialize<ChatSettings>(File.ReadAllText(PathFile), Opts) ?? new(); }
        catch { }
        return new();
    }
    public void Save()
    {
        try { Directory.CreateDirectory(Dir); File.WriteAllText(PathFile, JsonSerializer.Serialize(this, Opts)); }
        catch { }
    }
}
