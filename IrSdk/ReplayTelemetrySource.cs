/*
 * Loops a GZip file of JSON lines in the format TelemetryRecorder writes. The constructor reads
 * the whole file. A line starting with "META:" becomes the session metadata, and every other line
 * becomes a snapshot. It then builds a rising playback clock with one time per frame. Poll takes
 * the elapsed wall time modulo the clock's span and returns the last frame whose clock time has
 * been reached. It walks forward from the previous index and restarts at zero when the playhead
 * wraps.
 */
using System.IO;
using System.IO.Compression;
using System.Text.Json;

namespace IrSdk
{
    /// <summary>TelemetryRecorder'ın disk'e yazdığı GZip JSONL dosyasını döngüsel oynatır.</summary>
    public sealed class ReplayTelemetrySource : IReplaySource
    {
        /// <summary>
        /// If the file has no META line, Meta stays a new empty instance; a later META line
        /// replaces an earlier one.
        /// </summary>
        public SessionMeta Meta { get; } = new();
        public string Name { get; }
        public string RawSessionYaml => "";
        public int FrameCount => _frames.Count;

        private readonly List<TelemetrySnapshot> _frames = new();
        private readonly double[] _clock;   // rising playback time of each frame
        private readonly DateTime _start = DateTime.UtcNow;
        private int               _idx;

        public ReplayTelemetrySource(string path)
        {
            Name = Path.GetFileName(path);
            using var fs = File.OpenRead(path);
            using var gz = new GZipStream(fs, CompressionMode.Decompress);
            using var sr = new StreamReader(gz);
            string? line;
            // A line that fails to deserialize is skipped, and reading goes on with the next line.
            while ((line = sr.ReadLine()) != null)
            {
                try
                {
                    if (line.StartsWith("META:"))
                    {
                        var m = JsonSerializer.Deserialize<SessionMeta>(line.Substring(5));
                        if (m != null) { Meta = m; Meta.Demo = false; }
                        continue;
                    }
                    var snap = JsonSerializer.Deserialize<TelemetrySnapshot>(line);
                    if (snap != null) _frames.Add(snap);
                }
                catch { }
            }
            // At least one frame is required, so Poll can always read _clock[^1] and
            // _frames[_idx].
            if (_frames.Count == 0) throw new InvalidDataException("no telemetry frames in file");
            // Frames play in file order at their recorded pace. Where SessionTime goes back (a new
            // session) or jumps by over a second, the step is the recorder's 1/15 s instead.
            _clock = new double[_frames.Count];
            for (int i = 1; i < _frames.Count; i++)
            {
                double dt = _frames[i].SessionTime - _frames[i - 1].SessionTime;
                // For example, SessionTime 10.00 then 10.07 adds 0.07 s. A drop to 5.0, or a jump
                // of 3 s, adds 1/15 ≈ 0.067 s instead.
                _clock[i] = _clock[i - 1] + (dt > 0 && dt <= 1 ? dt : 1.0 / 15);
            }
        }

        public TelemetrySnapshot Poll()
        {
            double span = _clock[^1];
            // With a span of 0.5 s or less, such as a single frame, the playhead stays at 0 and
            // the first frame is returned.
            double playhead = span > 0.5
                ? (DateTime.UtcNow - _start).TotalSeconds % span
                : 0;
            // When the playhead has wrapped behind the current frame, the scan restarts from the
            // first frame.
            if (_idx >= _frames.Count || _clock[_idx] > playhead) _idx = 0;
            while (_idx + 1 < _frames.Count && _clock[_idx + 1] <= playhead) _idx++;
            // The stored frame is returned as is, with Demo cleared on it, so callers share the
            // instance.
            var snap = _frames[_idx]; snap.Demo = false;
            return snap;
        }

        /// <summary>
        /// Nothing stays open, because the file is fully read and closed in the constructor.
        /// </summary>
        public void Dispose() { }
    }
}
