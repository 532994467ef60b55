using System.IO;
using System.IO.Compression;
using System.Text.Json;

namespace IrSdk
{
    /// <summary>
    /// Oturum boyunca telemetriyi diske kaydeder
    ///
    /// - GZip sıkıştırma
    ///   - Telemetri ~15 Hz'e indirilir
    ///   - Kayıt başında META satırı yazılır
    ///
    /// </summary>
    public sealed class TelemetryRecorder : IDisposable
    {
        private const double RecordHz = 15;

        private StreamWriter? _writer;
        private double _lastWrite = -1;

        public bool   IsRecording => _writer != null;
        public string? FilePath   { get; private set; }
        public int    FrameCount  { get; private set; }

        public void Start(string dir, SessionMeta? meta)
        {
            Stop();
            Directory.CreateDirectory(dir);
            // File names have one-second resolution, so two starts within the same second target
            // the same path.
            FilePath = Path.Combine(dir, $"racevisor_{DateTime.Now:yyyyMMdd_HHmmss}.jsonl.gz");
            var fs = File.Create(FilePath);
            // Disposing the writer also closes the GZip stream and file, which writes the GZip
            // trailer.
            _writer = new StreamWriter(new GZipStream(fs, CompressionLevel.Fastest));
            if (meta != null)
                _writer.WriteLine("META:" + JsonSerializer.Serialize(meta));
            FrameCount = 0;
            _lastWrite = -1;
        }

        public void Write(TelemetrySnapshot s)
        {
            var w = _writer; if (w == null) return;
            // Writes are throttled on SessionTime rather than wall clock, keeping at least 1/15 s
            // (about 67 ms) between frames; a step back in time (new session, looping replay) writes at once.
            if (_lastWrite >= 0 && s.SessionTime >= _lastWrite && s.SessionTime - _lastWrite < 1.0 / RecordHz) return;
            _lastWrite = s.SessionTime;
            // A failed write drops that frame and is not counted in FrameCount.
            try { w.WriteLine(JsonSerializer.Serialize(s)); FrameCount++; }
            catch { }
        }

        public void Stop()
        {
            // Stop can be called repeatedly, and Start calls it first to close any previous file.
            try { _writer?.Flush(); _writer?.Dispose(); } catch { }
            _writer = null;
        }

        public void Dispose() => Stop();
    }
}
