/*
 * Checks that the app's settings stores, notes, stopwatch, track-map learner, kneeboard pose
 * writer and webcam control parser keep their values across reloads, and fall back safely on
 * missing or bad input. Each store reads and writes real files under per-user folders, and TestEnv
 * points HOME at a fresh temp folder before any test runs. Many tests compare the JSON
 * serialization of two objects rather than the objects, so every public property is compared by
 * value. Tests that share a file delete or overwrite it first, so they do not depend on what
 * earlier tests left behind.
 */
using System.Numerics;
using System.Text.Json;
using System.Text.Json.Nodes;
using IrSdk;
using WpfDash;
using Xunit;

namespace Dash.Tests;

public class SettingsTests
{
    static string Json(object? o) => JsonSerializer.Serialize(o);
    /// <summary>
    /// Builds a path under the Documents folder, where the hotkey, media and notes files live.
    /// </summary>
    static string Docs(params string[] p) =>
        Path.Combine([Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), .. p]);

    [Fact]
    public void HotkeysSaveAndLoadBack()
    {
        var cfg = KeyboardConfig.Load();
        // Sets both a key and a controller part, so the round trip covers the nested binding too.
        cfg.StopwatchLap = new KeyBinding(0x4C, true) { Controller = new ControllerBinding { DeviceName = "Fanatec", Button = 7 } };
        cfg.Save();
        Assert.Equal(Json(cfg), Json(KeyboardConfig.Load()));
    }

    [Fact]
    public void MissingCorruptOrUnboundHotkeyFileGivesDefaults()
    {
        var file = Docs("iRacing", "irDash_hotkeys.json");
        var defaults = Json(new KeyboardConfig());
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        // File.Delete does not throw when the file is absent, but it needs the folder, which is
        // why the folder is created first.
        File.Delete(file);
        Assert.Equal(defaults, Json(KeyboardConfig.Load()));
        Assert.True(File.Exists(file));                          // written out for hand editing
        Assert.Equal(("Ctrl+S", "Ctrl+N"), (KeyboardConfig.Describe(new KeyboardConfig().SaveLayout), KeyboardConfig.Describe(new KeyboardConfig().LoadLayout)));
        File.WriteAllText(file, "{ not json");
        Assert.Equal(defaults, Json(KeyboardConfig.Load()));
        Assert.Equal("{ not json", File.ReadAllText(file));      // left for the user to mend, not overwritten
        // A binding with key code 0 leaves no key to restore click-through, so Load rejects the
        // whole file and returns defaults.
        File.WriteAllText(file, """{"ToggleClickthrough":{"Vk":0}}""");   // no way back to click-through
        Assert.Equal(defaults, Json(KeyboardConfig.Load()));
    }

    [Fact]
    public void ControllerButtonFiresOnlyOnItsOwnDevice()
    {
        // The preset is applied to a throwaway instance, and Load then reads it back, so applying
        // it must also save it.
        new KeyboardConfig().ApplyG29Preset();
        var b = KeyboardConfig.Load().LayoutMinimal.Controller;
        Assert.True(b.Matches("Logitech G29 Driving Force Racing Wheel", 1));
        // A lower-case, shortened device name still matches, so the name check ignores case and
        // does not need the full name.
        Assert.True(b.Matches("logitech g29", 1));
        Assert.False(b.Matches("Logitech G29 Driving Force Racing Wheel", 2));
        Assert.False(b.Matches("Fanatec CSL DD", 1));
        // A binding with no device name matches no device, rather than matching any pad.
        Assert.False(new ControllerBinding { Button = 1 }.Matches("Any pad", 1));
    }

    [Fact]
    public void MediaSettingsSaveAndLoadBack()
    {
        var s = MediaSettings.Load();
        // A MaxWidth of 2560 shows as "1440p" in Describe, and the other fields appear in the same
        // order: fps, bitrate, then audio source.
        s.Fps = 60; s.MaxWidth = 2560; s.BitrateMbps = 20; s.AudioSource = "mic"; s.OkbTabOverlay = "Dash";
        s.CommunityLastSyncUtc = new DateTime(2025, 1, 2, 3, 4, 5, DateTimeKind.Utc);
        s.Save();
        var back = MediaSettings.Load();
        Assert.Equal(Json(s), Json(back));
        Assert.Equal("1440p · 60fps · 20Mb · mic", back.Describe());
        // ResetToDefaults must bring every field back to a new instance's values, including the
        // sync timestamp.
        back.ResetToDefaults();
        Assert.Equal(Json(new MediaSettings()), Json(back));
    }

    [Fact]
    public void MissingOrCorruptMediaFileGivesDefaults()
    {
        var file = Docs("iRacing", "irDash_media.json");
        var defaults = Json(new MediaSettings());
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.Delete(file);
        Assert.Equal(defaults, Json(MediaSettings.Load()));
        // "null" is valid JSON that deserializes to null, so Load must still return a default
        // object for it.
        foreach (var bad in new[] { "{ not json", "null" })
        {
            File.WriteAllText(file, bad);
            Assert.Equal(defaults, Json(MediaSettings.Load()));
        }
    }

    [Fact]
    public void NotesAreKeptPerTrackAcrossRestarts()
    {
        var spa = new SessionMeta { TrackName = "Spa", TrackConfig = "Endurance" };
        var notes = new NotesStore();
        notes.Set(NotesStore.KeyFor(spa), "brake at the 100 board");
        notes.Set(NotesStore.General, "tyres cold on lap 1");
        // A fresh store reads from disk, so Set has to persist straight away with no separate save
        // call.
        var next = new NotesStore();
        Assert.Equal("brake at the 100 board", next.Get(NotesStore.KeyFor(spa)));
        // The same track without its config gets its own key, and an unknown key reads as an empty
        // string, not null.
        Assert.Equal("", next.Get(NotesStore.KeyFor(new SessionMeta { TrackName = "Spa" })));
        Assert.Equal(NotesStore.General, next.Keys.First());
    }

    [Fact]
    public void NotesFallBackToGeneralAndEmptyTextRemovesTheEntry()
    {
        // A null session, a demo session and a blank track name all map to the General key.
        Assert.Equal(NotesStore.General, NotesStore.KeyFor(null));
        Assert.Equal(NotesStore.General, NotesStore.KeyFor(new SessionMeta { Demo = true, TrackName = "Spa" }));
        Assert.Equal(NotesStore.General, NotesStore.KeyFor(new SessionMeta { TrackName = " " }));
        new NotesStore().Set("Zolder", "kerbs");
        // Setting empty text under a key that differs only in case removes the "Zolder" entry, so
        // keys compare without regard to case.
        new NotesStore().Set("zolder", "");
        Assert.DoesNotContain("Zolder", new NotesStore().Keys);
        // A notes file that cannot be parsed yields an empty store instead of an exception.
        File.WriteAllText(Docs(AppPaths.Brand, "notes.json"), "[broken");
        Assert.Empty(new NotesStore().Keys);
    }

    [Fact]
    public void StopwatchSplitsLaps()
    {
        var sw = new StopwatchModel();
        // StartStop returns true when the clock is now running and false when it is now stopped.
        Assert.True(sw.StartStop());
        Thread.Sleep(30);
        // Lap returns the split in seconds. The bounds sit a little below the 30 ms and 10 ms
        // sleeps to allow for timer slack.
        Assert.True(sw.Lap() >= 0.025);
        Thread.Sleep(10);
        Assert.True(sw.Lap() >= 0.008);
        Assert.False(sw.StartStop());
        // The first Lap after stopping records the time left since the last split. The next one
        // has nothing new and returns null.
        sw.Lap();
        Assert.Null(sw.Lap());                                    // stopped clock: nothing new to split
        // The recorded laps plus the current lap add up to Elapsed, to 9 decimal places.
        Assert.Equal(sw.Elapsed, sw.Laps.Sum() + sw.CurrentLap, 9);
        Assert.Equal(sw.Laps.Min(), sw.BestLap);
        sw.Reset();
        Assert.Empty(sw.Laps);
        Assert.False(sw.HasTime);
    }

    // One lap of a circle of radius r at speed v, sampled every 50 ms.
    static IEnumerable<TelemetrySnapshot> CircleLap(int lap, double r, float v, Func<float, bool>? pit = null)
    {
        // The sample count is the lap time divided by 50 ms. For r = 150 and v = 40, 942.5 m / 40
        // = 23.56 s, which gives 471 samples.
        int n = (int)(2 * Math.PI * r / v / 0.05);
        for (int i = 0; i < n; i++)
        {
            float pct = i / (float)n;
            // Speed stays constant while heading turns one full revolution per lap, so following
            // the samples traces a circle. Multiplying the lap number by 1000 keeps the session
            // times of different laps apart.
            yield return new TelemetrySnapshot
            {
                Lap = lap, LapDistPct = pct, SessionTime = lap * 1000 + i * 0.05, VelocityX = v,
                YawNorth = (float)(2 * Math.PI * pct), IsOnTrack = true, OnPitRoad = pit?.Invoke(pct) ?? false,
            };
        }
    }

    [Fact]
    public void TrackMapIsLearnedFromALapAndLoadedNextSession()
    {
        // Maps are saved to disk, so a random suffix keeps this key from clashing with maps from
        // other runs.
        var key = "Test ring " + Guid.NewGuid().ToString("N")[..6];
        Vector2[]? learned = null;
        Action<string, Vector2[]> onLearned = (k, p) => { if (k == key) learned = p; };
        // Learned is a static event, so the handler is removed in finally to keep it out of other
        // tests.
        TrackMapLearner.Learned += onLearned;
        try
        {
            var m = new TrackMapLearner();
            // The first sample of lap 2 marks the end of lap 1 and triggers learning.
            foreach (var s in CircleLap(1, 150, 40).Append(CircleLap(2, 150, 40).First())) m.Feed(s, key);
            Assert.True(m.Ready);
            Assert.Same(m.Path, learned);
            // The learned path is scaled into a unit square around (0.5, 0.5), so every point of
            // the circle lies 0.42 to 0.48 from the centre.
            Assert.All(m.Path, p => Assert.InRange(Vector2.Distance(p, new Vector2(0.5f, 0.5f)), 0.42f, 0.48f));
            Assert.Contains(key, TrackMapLearner.SavedMaps());

            var next = new TrackMapLearner();
            // A new learner becomes Ready on its first sample by loading the saved map for the
            // key.
            next.Feed(CircleLap(5, 150, 40).First(), key);
            Assert.True(next.Ready);
            Assert.Equal(m.Path, next.Path);
        }
        finally { TrackMapLearner.Learned -= onLearned; }
    }

    [Fact]
    public void PitLaneOrTinyLapsTeachNoMap()
    {
        var key = "Test pits " + Guid.NewGuid().ToString("N")[..6];
        var m = new TrackMapLearner();
        var laps = CircleLap(1, 150, 40, pct => pct is > 0.4f and < 0.6f)   // 48 buckets in the pit lane
            .Concat(CircleLap(2, 5, 2))                                      // full lap, but a 10 m circle
            .Append(CircleLap(3, 150, 40).First());
        // Lap 1 is rejected for its pit-road samples and lap 2 for its small size, so nothing is
        // learned or saved.
        foreach (var s in laps) m.Feed(s, key);
        Assert.False(m.Ready);
        Assert.False(TrackMapLearner.HasSaved(key));
    }

    [Fact]
    public void KneeboardPoseIsWrittenAndTheOriginalRestored()
    {
        var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "OpenKneeboard", "Settings");
        // Deleting the whole settings tree gives each kneeboard test the same empty starting
        // point.
        if (Directory.Exists(root)) Directory.Delete(root, true);
        var guid = "{" + Guid.NewGuid() + "}";
        var views = Path.Combine(root, "Profiles", guid, "Views.json");
        Directory.CreateDirectory(Path.GetDirectoryName(views)!);
        // A second profile with no views checks that Read follows ActiveProfile and not just any
        // profile folder.
        Directory.CreateDirectory(Path.Combine(root, "Profiles", "{other}"));
        File.WriteAllText(Path.Combine(root, "Profiles", "{other}", "Views.json"), """{"Views":[]}""");
        // With $$ raw strings, single braces are literal JSON and only {{guid}} is interpolated.
        File.WriteAllText(Path.Combine(root, "Profiles.json"), $$"""{"ActiveProfile":"{{guid}}"}""");
        const string original = """{"Views":[{"Name":"K","VR":{"Config":{"Pose":{"X":0.1,"EyeY":-0.6,"Z":-0.5,"RX":-1.2,"RY":0,"RZ":0},"MaximumPhysicalSize":{"Width":0.3,"Height":0.5},"ZoomScale":2}}}]}""";
        File.WriteAllText(views, original);

        // Pose reads X, EyeY, Z, RX, RY and RZ from Pose, then Width and Height from
        // MaximumPhysicalSize.
        Assert.Equal(new OkbSettings.Pose(0.1, -0.6, -0.5, -1.2, 0, 0, 0.3, 0.5), OkbSettings.Read());
        var pose = new OkbSettings.Pose(0.2, -0.55, -0.45, -1.0, 0.1, 0.05, 0.35, 0.6);
        // After two writes, RestoreOriginal must still bring back the text from before the first
        // write.
        Assert.True(OkbSettings.Write(pose with { X = 0.3 }));
        Assert.True(OkbSettings.Write(pose));
        Assert.Equal(pose, OkbSettings.Read());
        // Writing the pose leaves other keys such as ZoomScale untouched.
        Assert.Equal(2, JsonNode.Parse(File.ReadAllText(views))!["Views"]![0]!["VR"]!["Config"]!["ZoomScale"]!.GetValue<int>());
        Assert.True(OkbSettings.RestoreOriginal());
        Assert.Equal(original, File.ReadAllText(views));
    }

    [Fact]
    public void KneeboardWithoutUsableViewsIsLeftAlone()
    {
        var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "OpenKneeboard", "Settings");
        if (Directory.Exists(root)) Directory.Delete(root, true);
        // With no settings folder, Read gives null and Write and RestoreOriginal both report
        // failure.
        Assert.Null(OkbSettings.Read());
        Assert.False(OkbSettings.Write(new OkbSettings.Pose(0, 0, 0, 0, 0, 0, 1, 1)));
        Assert.False(OkbSettings.RestoreOriginal());
        Directory.CreateDirectory(root);
        File.WriteAllText(Path.Combine(root, "Views.json"), """{"Views":[]}""");   // pre-profile OKB, no view yet
        Assert.False(OkbSettings.Write(new OkbSettings.Pose(0, 0, 0, 0, 0, 0, 1, 1)));
    }

    [Fact]
    public void WebcamControlsTextParsesAndFormatsBack()
    {
        // Entries split on ';' and are trimmed. Each value splits at the first '=' only. Empty
        // entries and entries without '=' are dropped, and key lookup ignores case.
        var d = WebcamFeed.ParseControls(" Exposure = -6 ;Focus=auto;;Powerline=50;junk;Zoom=1=2");
        Assert.Equal("-6", d["exposure"]);
        Assert.Equal("auto", d["Focus"]);
        Assert.Equal("1=2", d["Zoom"]);
        Assert.False(d.ContainsKey("junk"));
        // Formatting and then parsing again gives an equal dictionary.
        Assert.Equal(d, WebcamFeed.ParseControls(WebcamFeed.FormatControls(d)));
        Assert.Empty(WebcamFeed.ParseControls(null!));
    }
}
