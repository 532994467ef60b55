using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace WpfDash;

/// <summary>
/// System-wide media transport — drives whatever app holds Windows' "now playing" session
/// (Spotify, Chrome/YouTube, Edge, a radio player, etc.) exactly like the keyboard's media keys do,
/// so any player the user wires to media keys is supported with zero per-app plumbing.
/// </summary>
public static class MediaKeys
{
    private const byte VK_MEDIA_NEXT_TRACK = 0xB0;
    private const byte VK_MEDIA_PREV_TRACK = 0xB1;
    private const byte VK_MEDIA_STOP       = 0xB2;
    private const byte VK_MEDIA_PLAY_PAUSE = 0xB3;
    private const uint KEYEVENTF_EXTENDEDKEY = 0x0001;
    private const uint KEYEVENTF_KEYUP       = 0x0002;

    [DllImport("user32.dll")]
    private static extern void keybd_event(byte vk, byte scan, uint flags, nuint extra);

    private static void Tap(byte vk)
    {
        keybd_event(vk, 0, KEYEVENTF_EXTENDEDKEY, 0);
        keybd_event(vk, 0, KEYEVENTF_EXTENDEDKEY | KEYEVENTF_KEYUP, 0);
    }

    public static void PlayPause() => Tap(VK_MEDIA_PLAY_PAUSE);
    public static void Next() => Tap(VK_MEDIA_NEXT_TRACK);
    public static void Previous() => Tap(VK_MEDIA_PREV_TRACK);
    public static void Stop() => Tap(VK_MEDIA_STOP);

    // "Now playing" — best-effort title scan over player windows. The window title for
    // Spotify is the track, for YouTube it contains the video title, for radio it's the station.
    // No GSMTC/WinRT here on purpose: this is a plain Win32 title scan.
    //
    // Returns the *currently playing* player's title where it can tell: a genuinely-playing
    // player wins over a paused one.
    //
    // Cached ~2 s and refreshed on a background task: scanning every process is slow enough to
    // hitch a live overlay, so the caller always gets the last known title straight away.
    public static string NowPlaying()
    {
        var now = Environment.TickCount64;
        if (now - _cachedAt >= TtlMs && Interlocked.CompareExchange(ref _scanning, 1, 0) == 0)
        {
            _cachedAt = now;
            Task.Run(() =>
            {
                try { _cached = Scan(); }
                finally { Interlocked.Exchange(ref _scanning, 0); }
            });
        }
        return _cached;
    }

    private static string Scan()
    {
        var best = "";
        Process[] procs = [];
        try
        {
            procs = Process.GetProcesses();
            foreach (var p in procs)
            {
                string title;
                try { title = p.MainWindowTitle; } catch { continue; }
                if (string.IsNullOrWhiteSpace(title)) continue;
                var name = p.ProcessName.ToLowerInvariant();
                if (name == "spotify")
                {
                    // Only a real "Artist - Track" window means playing. A paused Spotify sits
                    // with the generic title "Spotify" (or "Spotify Free/Premium") — hold that
                    // as a fallback other players can override.
                    if (!title.StartsWith("Spotify", StringComparison.OrdinalIgnoreCase))
                    {
                        best = $"{title}  (Spotify)";
                        break; // a real, playing track always wins
                    }
                    if (best.Length == 0) best = "Spotify (paused)";
                }
                else if (name is "firefox" or "chrome" or "msedge" or "brave" or "opera" or "vivaldi")
                {
                    // Browsers only count while the tab title looks like music or video.
                    if (title.Contains("YouTube", StringComparison.OrdinalIgnoreCase)
                     || title.Contains("Music", StringComparison.OrdinalIgnoreCase)
                     || title.Contains("SoundCloud", StringComparison.OrdinalIgnoreCase)
                     || title.Contains("Twitch", StringComparison.OrdinalIgnoreCase))
                    {
                        // "<tab title> - <browser>": keep the tab title.
                        var at = title.LastIndexOf(" — ", StringComparison.Ordinal);
                        if (at < 0) at = title.LastIndexOf(" - ", StringComparison.Ordinal);
                        var track = at > 0 ? title[..at] : title;
                        if (best.Length == 0 || best.EndsWith("(paused)"))
                            best = $"{track}  ({p.ProcessName})";
                    }
                }
                else if (name is "vlc" or "wmplayer" or "musicbee" or "foobar2000" or "applemusic" or "itunes"
                              or "deezer" or "tidal")
                {
                    if (best.Length == 0 || best.EndsWith("(paused)")) best = $"{title}  ({p.ProcessName})";
                }
            }
        }
        catch { /* best-effort; caller shows a fallback */ }
        finally { foreach (var p in procs) p.Dispose(); }
        return best;
    }

    private static long _cachedAt;
    private static int _scanning;
    private static volatile string _cached = "";
    private const long TtlMs = 2000;
}
