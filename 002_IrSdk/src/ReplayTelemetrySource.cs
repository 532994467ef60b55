using System.IO;
using System.IO.Compression;
using System.Text.Json;

namespace IrSdk
{
    /// <summary>TelemetryRecorder'ın disk'e yazdığı GZip JSONL dosyasını döngüsel oynatır.</summary>
    public sealed class ReplayTelemetrySource : IReplaySource
    {
        public SessionMeta Meta { get; } = new();
        public string Name { get; }
        public string RawSessionYaml => "";
        public int FrameCount => _frames.Count;

        private readonly List<TelemetrySnapshot> _frames = new();
        private readonly double   _t0;
        private readonly DateTime _start = DateTime.UtcNow;
        private int               _idx;

        public ReplayTelemetrySource(string path)
        {
            Name = Path.GetFileName(path);
            using var fs = File.OpenRead(path);
            using var gz = new GZipStream(fs, CompressionMode.Decompress);
            using var sr = new StreamReader(gz);
            string? line;
            // Unparseable lines are skipped, so one corrupt line does not discard the rest of the
            // file.
            while ((line = sr.ReadLine()) != null)
            {
                try
                {
                    if (line.StartsWith("META:"))
                    {
                        var m = JsonSerializer.Deserialize<SessionMeta>(line.Substring(5));
                        // A later META line replaces an earlier one.
                        if (m != null) { Meta = m; Meta.Demo = false; }
                        continue;
                    }
                    var snap = JsonSerializer.Deserialize<TelemetrySnapshot>(line);
                    if (snap != null) _frames.Add(snap);
                }
                catch { }
            }
            // Poll indexes the first and last frames, so an empty file is rejected here.
            if (_frames.Count == 0) throw new InvalidDataException("no telemetry frames in file");
            _t0    = _frames[0].SessionTime;
        }

        public TelemetrySnapshot Poll()
        {
            double span = _frames[^1].SessionTime - _t0;
            // The playhead loops over the recorded span; for example, with a 60 s span, 75 s of
            // wall time maps to 15 s.
            double playhead = span > 0.5
                ? _t0 + ((DateTime.UtcNow - _start).TotalSeconds % span)
                : _t0;
            // On loop wrap the playhead moves back, so scanning restarts from the first frame.
            if (_idx >= _frames.Count || _frames[_idx].SessionTime > playhead) _idx = 0;
            while (_idx + 1 < _frames.Count && _frames[_idx + 1].SessionTime <= playhead) _idx++;
            // The stored frame instance itself is returned and modified, not a copy.
            var snap = _frames[_idx]; snap.Demo = false;
            return snap;
        }

        public void Dispose() { }
    }
}
