/*
 * Tests the telemetry layer: recording snapshots to gzip JSON-lines files and replaying them,
 * parsing session YAML, and replaying a hand-built .ibt file. They also cover
 * AutoTelemetrySource's fallback to demo data, the opponent differential, and segment timing.
 * Recordings go into a fresh folder under TestEnv.Home per test. AutoTelemetrySource is driven
 * through StartReplay, StopReplay and Poll. Without a replay it produces demo snapshots, which
 * PollUntil waits for because a Poll can return null. DifferentialEngine and SegmentTimer get
 * hand-made snapshots so each expected number can be traced by hand.
 */
using System.IO.Compression;
using System.Text;
using IrSdk;
using Xunit;
using Car = IrSdk.TelemetrySnapshot.CarState;

namespace Dash.Tests;

public class IrSdkTests
{
    /// <summary>
    /// A GUID in the folder name keeps each test's recordings apart from every other test's.
    /// </summary>
    private static string NewDir() => Directory.CreateDirectory(Path.Combine(TestEnv.Home, "irsdk-" + Guid.NewGuid().ToString("N"))).FullName;

    /// <summary>
    /// Up to 200 polls 10 ms apart, about 2 s in all, before giving up with TimeoutException.
    /// </summary>
    private static TelemetrySnapshot PollUntil(AutoTelemetrySource src)
    {
        for (int i = 0; i < 200; i++) { var s = src.Poll(); if (s != null) return s; Thread.Sleep(10); }
        throw new TimeoutException("no snapshot");
    }

    /// <summary>
    /// Every frame has gear 3, is on track, has car 0 on lap 2, and gives the tyres middle
    /// temperatures of 80 plus the wheel index. That is why tyre 2 reads back as 82.
    /// </summary>
    private static TelemetrySnapshot Frame(double t)
    {
        var s = new TelemetrySnapshot { SessionTime = t, Gear = 3, IsOnTrack = true, Cars = [new Car { Idx = 0, Lap = 2 }] };
        for (int w = 0; w < 4; w++) s.Tires[w] = new TelemetrySnapshot.TireInfo { TempM = 80 + w };
        return s;
    }

    [Fact]
    public void RecordedSessionReplaysThroughAutoSource()
    {
        var dir = NewDir();
        using var rec = new TelemetryRecorder();
        rec.Start(dir, new SessionMeta { TrackName = "Test Ring", Demo = true });
        // a new session restarts SessionTime mid-recording
        for (int i = 0; i < 20; i++) rec.Write(Frame(300 + i * 0.1));
        // Frames are 0.1 s apart, wider than the 1/15 s throttle, so all 20 + 60 = 80 frames are
        // kept even though time jumps back from 301.9 to 0.
        for (int i = 0; i < 60; i++) rec.Write(Frame(i * 0.1));
        rec.Stop();
        Assert.Equal(80, rec.FrameCount);

        using var src = new AutoTelemetrySource();
        Assert.True(src.StartReplay(rec.FilePath!));
        var s = src.Poll();
        // The first poll comes from the start of the file, in the first session's 300 to 302
        // range.
        Assert.InRange(s.SessionTime, 300, 302);
        // The first session holds 20 frames, or 2 s. After 2.5 s playback is in the restarted
        // part, so SessionTime is small.
        Thread.Sleep(2500);   // playback moves on past the reset
        Assert.InRange(src.Poll().SessionTime, 0, 6);
        Assert.Equal(3, s.Gear);
        // Replayed snapshots and meta report Demo false even though the recorded meta said true.
        Assert.False(s.Demo);
        Assert.Equal(82, s.Tires[2].TempM);
        Assert.Equal(2, s.Cars[0].Lap);
        var meta = src.GetSessionMeta();
        Assert.Equal("Test Ring", meta.TrackName);
        Assert.False(meta.Demo);
        Assert.Equal(5000, src.SessionVersion);
    }

    [Fact]
    public void RecorderThrottlesAndKeepsGoingWhenTimeGoesBack()
    {
        var dir = NewDir();
        using var rec = new TelemetryRecorder();
        rec.Write(Frame(0)); // not started: nothing happens
        Assert.False(rec.IsRecording);
        rec.Start(dir, null);
        foreach (var t in new[] { 5.0, 5.01, 5.05, 5.07, 0.0, 0.02, 0.1 }) rec.Write(Frame(t));
        // A second Stop and a Write after stopping change nothing, so the count stays at the four
        // frames written while recording.
        rec.Stop(); rec.Stop();
        rec.Write(Frame(9));
        // 5.0, 5.07, then the session restarts at 0.0 and 0.1; 5.01/5.05/0.02 fall inside 1/15 s
        Assert.Equal(4, rec.FrameCount);
        var replay = new ReplayTelemetrySource(rec.FilePath!);
        Assert.Equal(4, replay.FrameCount);
        Assert.Equal("", replay.Meta.TrackName); // no META line without meta
    }

    [Fact]
    public void ReplaySkipsCorruptLinesAndTakesTheLastMeta()
    {
        // Writes the file by hand, so a broken line and two META lines can be placed where the
        // recorder would not put them.
        var path = Path.Combine(NewDir(), "x.jsonl.gz");
        using (var w = new StreamWriter(new GZipStream(File.Create(path), CompressionLevel.Fastest)))
        {
            w.WriteLine("META:{\"TrackName\":\"A\"}");
            w.WriteLine("{not json");
            w.WriteLine(System.Text.Json.JsonSerializer.Serialize(Frame(1)));
            w.WriteLine("META:{\"TrackName\":\"B\",\"Demo\":true}");
        }
        var r = new ReplayTelemetrySource(path);
        // The unparseable line is skipped without failing the read, leaving only the one valid
        // frame.
        Assert.Equal(1, r.FrameCount);
        Assert.Equal("B", r.Meta.TrackName);
        // The last META line sets the track to B, but Demo still reads false, as with recorded
        // replays.
        Assert.False(r.Meta.Demo);
    }

    /// <summary>
    /// Shared by the parser tests and written into the .ibt file. It lists two sessions, nests
    /// setup values up to three keys deep, includes a pace car, and marks the player by
    /// DriverUserID 555.
    /// </summary>
    private const string Yaml = """
        WeekendInfo:
         TrackDisplayName: Test Ring
         TrackConfigName: GP
         TrackLengthOfficial: 4.20 km
         TrackID: 77
         EventType: Race
        SessionInfo:
         Sessions:
         - SessionNum: 0
           SessionType: Practice
         - SessionNum: 1
           SessionType: Race
        CarSetup:
         UpdateCount: 3
         Tires:
          LeftFront:
           ColdPressure: 165 kPa
         Chassis:
          Front:
           ArbBlades: 2
        DriverInfo:
         DriverCarIdx: 1
         DriverUserID: 555
         DriverCarRedLine: 7500.000 rpm
         DriverCarSLShiftRPM: 7100.0
         Drivers:
         - CarIdx: 0
           UserName: Pace Car
           CarIsPaceCar: 1
         - CarIdx: 1
           UserName: Me Driver
           UserID: 555
           CarNumber: "7"
           IRating: 2500
         - CarIdx: 2
           UserName: Other
           UserID: 9
        """;

    [Fact]
    public void SessionYamlIsParsed()
    {
        var m = LiveTelemetrySource.ParseSessionYaml(Yaml);
        Assert.Equal(("Test Ring", "GP", "4.20 km", 77, "Race"), (m.TrackName, m.TrackConfig, m.TrackLength, m.TrackId, m.EventType));
        Assert.Equal("Race", m.SessionType); // the latest session
        // Setup values are flattened to slash-joined key paths, and UpdateCount is not among them.
        Assert.Equal([new("Tires/LeftFront/ColdPressure", "165 kPa"), new("Chassis/Front/ArbBlades", "2")], m.SetupItems);
        // The numbers are taken from "7500.000 rpm" and "7100.0", dropping the unit.
        Assert.Equal((7500d, 7100d), (m.CarRedline, m.SlShiftRpm));
        Assert.Equal([1, 2], m.Drivers.Select(d => d.CarIdx)); // pace car left out
        Assert.Equal(("7", 2500), (m.Drivers[0].CarNumber, m.Drivers[0].IRating));
        // Both DriverUserID and DriverCarIdx point to Me Driver in this YAML.
        Assert.Equal("Me Driver", m.PlayerName);
    }

    [Fact]
    public void SessionYamlFallbacksAndBadInput()
    {
        // no user id (team / AI session): the DriverCarIdx entry names the player
        var m = LiveTelemetrySource.ParseSessionYaml(Yaml.Replace("DriverUserID: 555", "DriverUserID: 0").Replace("DriverCarIdx: 1", "DriverCarIdx: 2"));
        Assert.Equal("Other", m.PlayerName);
        // Empty text and YAML with a syntax error both give empty meta instead of throwing.
        foreach (var bad in new[] { "", "WeekendInfo: [unclosed" })
        {
            var e = LiveTelemetrySource.ParseSessionYaml(bad);
            Assert.Equal("", e.TrackName);
            Assert.Empty(e.Drivers);
        }
    }

    /// <summary>Writes an .ibt: header, disk sub-header, variable headers, session YAML, then fixed-size records.</summary>
    private static string WriteIbt(string dir, int records, int countField, int trailing = 0)
    {
        (string Name, int Type, int Off, int Count)[] vars =
            [("SessionTime", 5, 0, 1), ("Speed", 4, 8, 1), ("Gear", 2, 12, 1), ("IsOnTrack", 1, 16, 1), ("PlayerCarIdx", 2, 20, 1), ("CarIdxLapDistPct", 4, 24, 3), ("SessionNum", 2, 36, 1)];
        // Each record is 40 bytes, since SessionNum at offset 36 is the last 4-byte field. 144 is
        // used both as the offset of the first variable header and as the stride between headers.
        const int bufLen = 40, varHdr = 144;
        var yaml = Encoding.Latin1.GetBytes(Yaml);
        // The YAML sits straight after the variable headers, and records begin one byte past its
        // end.
        int yamlOff = varHdr + vars.Length * varHdr, recOff = yamlOff + yaml.Length + 1;
        var ms = new MemoryStream();
        var w = new BinaryWriter(ms);
        // The header is written as a run of 32-bit ints. It includes the YAML length and offset,
        // the variable count and header offset, and the record length.
        w.Write(2); w.Write(1); w.Write(60); w.Write(1); w.Write(yaml.Length); w.Write(yamlOff);
        w.Write(vars.Length); w.Write(varHdr); w.Write(1); w.Write(bufLen);
        // At offset 48 come the record count and the offset where records start.
        ms.Position = 48; w.Write(records); w.Write(recOff);
        // At offset 112 come the start time as a long and 0.25 as a double; the later test expects
        // the 0.25 to surface as 250 ms. countField is the record count that the reader is
        // expected to distrust.
        ms.Position = 112; w.Write(1_700_000_000L); w.Write(0.25); w.Write(0.0); w.Write(3); w.Write(countField);
        for (int i = 0; i < vars.Length; i++)
        {
            ms.Position = varHdr + i * varHdr;
            w.Write(vars[i].Type); w.Write(vars[i].Off); w.Write(vars[i].Count); w.Write(0);
            w.Write(Encoding.ASCII.GetBytes(vars[i].Name));
        }
        ms.Position = yamlOff; w.Write(yaml);
        ms.Position = recOff;
        for (int r = 0; r < records; r++)
        {
            // The fields follow vars in order. SessionTime steps by 1/60 s from 100, Speed is r,
            // gear is 3, on track is 1, and player car is 0. Lap fractions are 0.1, -1 and 0.5 for
            // cars 0 to 2, and SessionNum is 0.
            w.Write(100 + r / 60.0); w.Write((float)r); w.Write(3); w.Write(1); w.Write(0);
            w.Write(0.1f); w.Write(-1f); w.Write(0.5f); w.Write(0);
        }
        // Extra bytes after the records leave a part-record at the end, so a count taken from file
        // length has to round down to 50.
        w.Write(new byte[trailing]);
        var path = Path.Combine(dir, $"t{countField}.ibt");
        File.WriteAllBytes(path, ms.ToArray());
        return path;
    }

    [Fact]
    public void IbtFileReplaysThroughAutoSource()
    {
        var path = WriteIbt(NewDir(), 120, 120);
        using var src = new AutoTelemetrySource();
        Assert.True(src.StartReplay(path));
        var s = src.Poll();
        // 120 records span 2 s from 100, so the first poll lands in that window.
        Assert.InRange(s.SessionTime, 100, 102);
        Assert.Equal(3, s.Gear);
        Assert.True(s.IsOnTrack);
        Assert.Equal([0, 2], s.Cars.Select(c => c.Idx)); // car 1 is not in the world
        Assert.Equal(("Test Ring", "Practice"), (src.GetSessionMeta().TrackName, src.GetSessionMeta().SessionType)); // SessionNum 0 runs, not the last planned
        Assert.Equal(Yaml, src.RawSessionYaml);
        Assert.Equal("t120.ibt", src.ReplayName);
    }

    [Fact]
    public void IbtRecordCountComesFromFileLengthWhenHeaderIsWrong()
    {
        var dir = NewDir();
        // Neither 0 nor 500 matches the 50 records written, so the count comes from the file
        // length instead.
        foreach (var field in new[] { 0, 500 })
        {
            using var r = new IbtReplaySource(WriteIbt(dir, 50, field, trailing: 10));
            Assert.Equal(50, r.RecordCount);
            Assert.Equal(new DateTime(2023, 11, 14, 22, 13, 20, 250, DateTimeKind.Utc), r.SessionStartUtc);
        }
    }

    [Fact]
    public void DemoDataHasFrontsAndRearsInTyreOrder()
    {
        using var src = new AutoTelemetrySource();
        var s = PollUntil(src);
        // With no sim and no replay the source falls back to demo data.
        Assert.Equal("demo", src.SimName);
        Assert.False(src.IsLive);
        Assert.True(s.Demo && s.IsOnTrack);
        // LF, RF, LR, RR: the fronts (0, 1) run cooler than the rears (2, 3)
        Assert.Equal([91f, 91f, 95f, 95f], s.Tires.Select(t => t.TempM));
        var meta = src.GetSessionMeta();
        // The player is in the field, each car has a driver entry, and positions run 1 to n with
        // each used once.
        Assert.Contains(s.Cars, c => c.Idx == s.PlayerCarIdx);
        Assert.Equal(s.Cars.Length, meta.Drivers.Count);
        Assert.Equal(Enumerable.Range(1, s.Cars.Length), s.Cars.Select(c => c.Position).Order());
    }

    [Fact]
    public void ReplayStartAndStopFallBackToDemo()
    {
        var dir = NewDir();
        var good = Path.Combine(dir, "good.jsonl.gz");
        // Records one frame and moves the finished file to a fixed name, using FilePath after
        // Stop.
        using (var rec = new TelemetryRecorder()) { rec.Start(dir, null); rec.Write(Frame(1)); rec.Stop(); File.Move(rec.FilePath!, good); }
        var junk = Path.Combine(dir, "junk.ibt");
        // 300 zero bytes with an .ibt name must not be taken for a readable file.
        File.WriteAllBytes(junk, new byte[300]);
        var empty = Path.Combine(dir, "empty.jsonl.gz");
        // Meta without frames writes only a META line, which is not a replayable file.
        using (var rec = new TelemetryRecorder()) { rec.Start(dir, new SessionMeta()); rec.Stop(); File.Move(rec.FilePath!, empty); }

        using var src = new AutoTelemetrySource();
        foreach (var bad in new[] { junk, empty, Path.Combine(dir, "missing.jsonl.gz") })
            Assert.False(src.StartReplay(bad));
        Assert.False(src.IsReplaying);

        Assert.True(src.StartReplay(good));
        Assert.Equal("replay", src.SimName);
        Assert.False(src.Poll().Demo);
        Assert.False(src.StartReplay(junk)); // a failed start also ends the running replay
        Assert.False(src.IsReplaying);

        Assert.True(src.StartReplay(good));
        // StopReplay clears ReplayName and sends polling back to demo data.
        src.StopReplay();
        Assert.Null(src.ReplayName);
        Assert.Equal("demo", src.SimName);
        Assert.True(PollUntil(src).Demo);
    }

    [Fact]
    public void DifferentialAgainstChosenOpponent()
    {
        using var src = new AutoTelemetrySource();
        // Before any poll there is no snapshot to compare against.
        Assert.Null(src.GetDifferential()); // nothing polled yet
        var s = PollUntil(src);
        var meta = src.GetSessionMeta();
        src.SetSelectedOpponent(3);
        var d = src.GetDifferential();
        var opp = s.Cars.Single(c => c.Idx == 3);
        Assert.Equal(meta.Drivers[3].Name, d.OpponentName);
        // RelativeRpm is the opponent's rpm minus the player's.
        Assert.Equal(opp.Rpm - s.Rpm, d.RelativeRpm);
        Assert.Equal(opp.Gear, d.OpponentGear);
        Assert.True(d.GapIsReal);
    }

    [Fact]
    public void DifferentialGapSourcesAndClosingSpeed()
    {
        var e = new DifferentialEngine();
        var me = new Car { Idx = 0, Lap = 2, LapDistPct = 0.5f };
        var opp = new Car { Idx = 4, Lap = 2, LapDistPct = 0.6f, TrackSurface = TrkLoc.OnTrack };
        var s = new TelemetrySnapshot { PlayerCarIdx = 0, Lap = 2, LapDistPct = 0.5f, LastLapTime = 100, Cars = [me, opp] };
        Assert.Null(e.Calculate(s, null)); // nobody chosen
        e.SelectOpponent(9);
        Assert.Null(e.Calculate(s, null)); // not in the field

        e.SelectOpponent(4);
        // 0.6 − 0.5 = 0.1 of the 100 s last lap gives 10 s, flagged as not real. The name falls
        // back to "Car 4" without meta.
        var d = e.Calculate(s, null)!; // lap-fraction estimate on the last lap time
        Assert.Equal((10f, false, "Car 4"), (MathF.Round(d.GapToOpponent, 3), d.GapIsReal, d.OpponentName));

        me.EstTime = 50; opp.EstTime = 58; s.LastLapTime = 0; // EstTime on the 90 s default lap
        d = e.Calculate(s, new SessionMeta { Drivers = [new() { CarIdx = 4, Name = "Rival" }] })!;
        // 58 − 50 = 8 s, taken as real. The reference lap is 90 s because LastLapTime is 0, and
        // the name comes from meta.
        Assert.Equal((8f, true, 90f, "Rival"), (d.GapToOpponent, d.GapIsReal, d.ReferenceLapTime, d.OpponentName));

        me.GapToLeader = 12; opp.GapToLeader = 9; // official gaps win
        // 12 − 9 = 3 s, taken ahead of the EstTime gap.
        Assert.Equal(3f, e.Calculate(s, null)!.GapToOpponent);

        me.GapToLeader = 11; s.SessionTime = 2.5; // 3 s → 2 s over 2.5 s
        d = e.Calculate(s, null)!;
        // The gap goes from 3 s to 2 s over 2.5 s: (2 − 3) / 2.5 = −0.4 s per second. At that rate
        // 2 / 0.4 = 5 s to close.
        Assert.Equal(-0.4f, d.GapClosingSpeed, 3);
        Assert.True(d.IsClosing);
        Assert.Equal(5f, d.SecondsToClose, 3);

        e.SelectOpponent(5); e.SelectOpponent(4); // a new choice clears the history
        s.SessionTime = 3;
        // After a fresh choice there is a single gap sample, so no closing speed can be derived.
        Assert.Equal(0f, e.Calculate(s, null)!.GapClosingSpeed);

        opp.TrackSurface = TrkLoc.NotInWorld;
        // An opponent that is not in the world gives no differential.
        Assert.Null(e.Calculate(s, null));
    }

    private static TelemetrySnapshot At(double t, float pct, bool onTrack = true) => new() { SessionTime = t, LapDistPct = pct, IsOnTrack = onTrack };

    [Fact]
    public void SegmentTimesOverALap()
    {
        var timer = new SegmentTimer();
        // 120 samples per 60 s lap, 10 samples (5 s) per segment, two laps
        for (int i = 0; i <= 240; i++) timer.Update(At(i * 0.5, (i % 120 + 0.5f) / 120f));
        Assert.All(timer.LastSegTimes, t => Assert.Equal(5f, t, 3));
        Assert.All(timer.BestSegTimes, t => Assert.Equal(5f, t, 3));
        Assert.Equal(0, timer.CurrentSegment);
    }

    [Fact]
    public void SegmentTimerRules()
    {
        var timer = new SegmentTimer();
        // seg(n) is the middle of segment n, away from both of its edges.
        float seg(int n) => (n + 0.5f) / SegmentTimer.SegmentCount;
        timer.Update(At(0, seg(0)));   // the first sample lands mid-segment: segment 0 is not timed
        timer.Update(At(2, seg(1)));
        timer.Update(At(5, seg(2)));
        timer.Update(At(6, seg(2), onTrack: false)); // leaving the track drops the running segment
        timer.Update(At(10, seg(2)));  // back in the car mid-segment: not timed
        timer.Update(At(13, seg(3)));
        timer.Update(At(16, seg(5)));  // skipped a segment: neither 3 nor 5 is timed
        timer.Update(At(20, seg(6)));
        timer.Update(At(23, seg(7)));
        timer.Update(At(23.3, seg(8))); // 0.3 s is implausible
        // Segment 1 ran from 2 to 5 s, giving 3 s. Segment 6 ran from 20 to 23 s, also 3 s. Every
        // other segment was dropped by the rules noted above.
        Assert.Equal([0, 3f, 0, 0, 0, 0, 3f, 0], timer.LastSegTimes.Take(8));

        timer.Update(At(30, seg(0)));
        timer.Update(At(31, seg(1)));
        timer.Update(At(35, seg(2))); // slower than the 3 s best
        // Segment 1 from 31 to 35 s takes 4 s. LastSegTimes takes it, while the best stays at 3 s.
        Assert.Equal((4f, 3f), (timer.LastSegTimes[1], timer.BestSegTimes[1]));

        // A fraction of exactly 1.0 maps to the last segment rather than one past the end.
        timer.Update(At(36, 1.0f));
        Assert.Equal(SegmentTimer.SegmentCount - 1, timer.CurrentSegment);
        timer.Reset();
        Assert.All(timer.BestSegTimes, t => Assert.Equal(0f, t));
    }
}
