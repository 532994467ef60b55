/*
 * Plays an iRacing .ibt telemetry file in a loop against the wall clock. The constructor opens the
 * file through IrsdkReader and parses session metadata from its YAML, using record 0's SessionNum.
 * It also measures the playback duration from the first and last SessionTime. Poll maps elapsed
 * real time onto a record index and builds a snapshot from that record. That snapshot is cached
 * until the index moves. The reader stays open until Dispose.
 */
using System.IO;

namespace IrSdk
{
    /// <summary>iRacing'in kendi telemetri dosyası (.ibt) — gerçek veri.</summary>
    public sealed class IbtReplaySource : IReplaySource
    {
        public SessionMeta Meta { get; }
        public string Name { get; }
        public string RawSessionYaml => _reader.SessionInfoYaml;
        public int RecordCount => _reader.RecordCount;
        public DateTime SessionStartUtc => _reader.SessionStartUtc;

        private readonly IrsdkReader _reader = new();
        private readonly double _t0, _duration;
        private readonly DateTime _start = DateTime.UtcNow;
        private int _idx = -1;
        private TelemetrySnapshot? _last;

        public IbtReplaySource(string path)
        {
            Name = Path.GetFileName(path);
            if (!_reader.OpenFile(path)) throw new InvalidDataException("not an iRacing .ibt telemetry file");
            _reader.SeekRecord(0); // record 0's SessionNum tells which planned session the file holds
            Meta = LiveTelemetrySource.ParseSessionYaml(_reader.SessionInfoYaml, _reader.GetInt("SessionNum"));
            Meta.Demo = false;
            _reader.SeekRecord(0); _t0 = _reader.GetDouble("SessionTime", 0);
            _reader.SeekRecord(_reader.RecordCount - 1);
            double end = _reader.GetDouble("SessionTime", 0);
            // If the last SessionTime is not more than 0.5 s past the first, the duration falls
            // back to record count over tick rate. For example, 3600 records at 60 Hz give 60 s.
            _duration = end > _t0 + 0.5 ? end - _t0 : _reader.RecordCount / (double)_reader.TickRate;
            // The 0.5 s floor keeps the modulo and division in Poll away from zero.
            if (_duration < 0.5) _duration = 0.5;
        }

        public TelemetrySnapshot Poll()
        {
            // Worked example: with a 60 s duration and 3600 records, 90 s after start the loop is
            // 30 s in, which gives 0.5 × 3600 = record 1800. The clamp keeps the index between 0
            // and RecordCount − 1.
            int idx = Math.Clamp((int)(((DateTime.UtcNow - _start).TotalSeconds % _duration) / _duration * _reader.RecordCount),
                                 0, _reader.RecordCount - 1);
            // The reader seeks and a new snapshot is built only when the index changes or nothing
            // is cached yet. Repeated polls within one record return the same instance.
            if (idx != _idx || _last == null)
            {
                _idx = idx;
                _reader.SeekRecord(idx);
                _last = LiveTelemetrySource.BuildSnapshot(_reader);
            }
            var last = _last!;
            // Demo is cleared on the cached instance itself, which callers share.
            last.Demo = false;
            return last;
        }

        public void Dispose() => _reader.Dispose();
    }
}
