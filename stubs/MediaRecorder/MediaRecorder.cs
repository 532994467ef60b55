// Stand-in for the screen recorder (desktop capture encoded to MP4), which can't be had here: only the members the app calls.
// It holds the one MediaSettings the app edits, records nothing, and says so through LastError.
using System;

namespace WpfDash;

public sealed class MediaRecorder : IDisposable
{
    public MediaSettings Settings { get; } = MediaSettings.Load();
    public bool IsRecording => false;
    public string? FilePath => null;
    public TimeSpan Elapsed => TimeSpan.Zero;
    public string? LastError { get; private set; }

    public void Start(string folder) => LastError = "screen capture isn't available in this build (stand-in recorder)";

    public void Stop() { }

    public void Dispose() => Stop();
}
