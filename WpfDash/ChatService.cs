using System.Text.Json.Serialization;

namespace WpfDash;

/// <summary>One connected seat.</summary>
public sealed class ChatPeer
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    [JsonIgnore] public bool Muted { get; set; }              // muted locally

    // Live voice state for the panel's speaking indicator.
    [JsonIgnore] public DateTime LastVoiceUtc { get; set; }    // last voice frame received
    [JsonIgnore] public bool Speaking => (DateTime.UtcNow - LastVoiceUtc).TotalMilliseconds < 300;
}

/// <summary>One entry in the text chat.</summary>
public sealed class ChatMessage
{
    public DateTime Time { get; init; } = DateTime.Now;
    public string From { get; init; } = "";
    public int   FromId { get; init; }
    public string Text { get; init; } = "";
    /// <summary>System line rather than a message from a driver.</summary>
    public bool System { get; init; }
}
