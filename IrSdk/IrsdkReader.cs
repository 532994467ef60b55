/*
 * Reads telemetry from either the simulator's named shared memory or a recorded telemetry file. In
 * both cases it opens a read-only view, parses the header into a case-insensitive table of
 * variable name to type, offset and count, and copies one data record into a private byte buffer
 * that the typed getters decode. In live use, Poll reconnects when needed, reloads the session
 * text when its update counter changes, and copies the buffer holding the highest tick. In file
 * use, OpenFile reads the header fields and session text once, and SeekRecord copies a chosen
 * record. Getters read only the last copied record, and Disconnect resets all the state the two
 * modes share.
 */
using System.Buffers.Binary;
using System.IO.MemoryMappedFiles;
using System.Text;

namespace IrSdk;

/// <summary>Reads the iRacing telemetry SDK shared memory.</summary>
public sealed class IrsdkReader : IDisposable
{
    private const string MemMapName = "Local\\IRSDKMemMapFileName";
    /// <summary>
    /// Size of one variable header entry; ReadVarHeaders reads type, offset, count and a 32-byte
    /// name from each one.
    /// </summary>
    private const int VarHeaderSize = 144;
    /// <summary>
    /// Cap on buffer entries scanned by Poll; each entry is 16 bytes starting at header offset 48.
    /// </summary>
    private const int MaxBufs = 4;
    private const int HeaderSize = 112;
    private const int DiskSubHeaderSize = 32;

    private MemoryMappedFile? _mmf;
    private MemoryMappedViewAccessor? _view;
    /// <summary>
    /// Byte offset of record 0 in file mode; SeekRecord adds index times the record length to it.
    /// </summary>
    private int _firstRecordOffset;
    /// <summary>
    /// Holds the current record, and every getter decodes from it; it stays empty until Poll or
    /// OpenFile sizes it.
    /// </summary>
    private byte[] _dataBuf = Array.Empty<byte>();
    /// <summary>
    /// Starts at -1 so that any tick of zero or more counts as new.
    /// </summary>
    private int _lastTick = -1;
    private int _lastSessionInfoUpdate = -1;

    public bool IsConnected { get; private set; }
    public string SessionInfoYaml { get; private set; } = "";
    public int SessionInfoVersion { get; private set; }
    public bool IsFile { get; private set; }
    public int RecordCount { get; private set; }
    public int TickRate { get; private set; } = 60;
    public DateTime SessionStartUtc { get; private set; }
    public int SessionLapCount { get; private set; }

    /// <summary>
    /// Type is the variable's type code, Offset its byte position inside a record, and Count its
    /// number of elements.
    /// </summary>
    public readonly record struct VarInfo(int Type, int Offset, int Count);

    private readonly Dictionary<string, VarInfo> _vars = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Returns true at once if already connected, in file mode too; any failure, such as the
    /// mapping not existing, is rolled back through Disconnect.
    /// </summary>
    public bool TryConnect()
    {
        if (IsConnected) return true;
        try
        {
            _mmf = MemoryMappedFile.OpenExisting(MemMapName, MemoryMappedFileRights.Read);
            _view = _mmf.CreateViewAccessor(0, 0, MemoryMappedFileAccess.Read);
            ReadVarHeaders();
            IsConnected = true;
            return true;
        }
        catch
        {
            Disconnect();
            return false;
        }
    }

    /// <summary>Opens an iRacing .ibt telemetry recording via the same shared-memory API.</summary>
    public bool OpenFile(string path)
    {
        Disconnect();
        try
        {
            _mmf = MemoryMappedFile.CreateFromFile(path, FileMode.Open, null, 0, MemoryMappedFileAccess.Read);
            _view = _mmf.CreateViewAccessor(0, 0, MemoryMappedFileAccess.Read);
            ReadVarHeaders();
            // A file whose header lists no variables is rejected, so later getters always have a
            // table.
            if (_vars.Count == 0) throw new InvalidDataException("no variable table");
            // Read from header offset 8 and clamped to at least 1.
            TickRate = Math.Max(1, ReadInt(8)); // tickRate
            var siLen = HdrSessionInfoLen;
            int siOff = HdrSessionInfoOffset;
            var siBuf = new byte[siLen];
            _view.ReadArray(siOff, siBuf, 0, siLen);
            // The text ends at the first NUL byte, or runs the whole length if there is none.
            int siEnd = Array.IndexOf(siBuf, (byte)0);
            SessionInfoYaml = Encoding.Latin1.GetString(siBuf, 0, siEnd < 0 ? siLen : siEnd);
            SessionInfoVersion++;
            // disk sub-header follows the main header
            var unix = _view.ReadInt64(HeaderSize);
            var fracSeconds = _view.ReadDouble(HeaderSize + 8);
            SessionStartUtc = DateTime.UnixEpoch.AddSeconds(unix + fracSeconds);
            SessionLapCount = ReadInt(HeaderSize + 24);
            RecordCount = ReadInt(HeaderSize + 28);
            // Offset 52 is the buffer-offset field of the first 16-byte buffer entry at 48.
            _firstRecordOffset = ReadInt(52); // varBuf[0].bufOffset
            int bufLen = HdrBufLen;
            long fileLen = new FileInfo(path).Length;
            // Counts whole records that fit after the first offset. For a 10,000-byte file, offset
            // 2,000 and length 800, this gives 8,000 / 800 = 10; a header count that is zero,
            // negative or larger than this is replaced.
            int derived = (int)Math.Max(0, (fileLen - _firstRecordOffset) / Math.Max(1, bufLen));
            if (RecordCount <= 0 || RecordCount > derived) RecordCount = derived;
            if (RecordCount == 0) throw new InvalidDataException("no telemetry records");
            // Sized to exactly one record, and SeekRecord uses this length as the stride between
            // records.
            _dataBuf = new byte[bufLen];
            IsFile = true;
            IsConnected = true;
            return true;
        }
        catch
        {
            Disconnect();
            return false;
        }
    }

    /// <summary>Reads record <paramref name="index"/> into the data buffer (file mode).</summary>
    public bool SeekRecord(int index)
    {
        if (!IsFile || _view == null || index < 0 || index >= RecordCount) return false;
        // The long multiply keeps large index-by-length products from overflowing int.
        _view.ReadArray(_firstRecordOffset + index * (long)_dataBuf.Length, _dataBuf, 0, _dataBuf.Length);
        return true;
    }

    /// <summary>
    /// Clears _vars, so afterwards getters return defaults even though _dataBuf keeps its old
    /// bytes; the -1 markers make the next Poll treat everything as new.
    /// </summary>
    private void Disconnect()
    {
        _view?.Dispose();
        _view = null;
        _mmf?.Dispose();
        _mmf = null;
        IsConnected = false;
        IsFile = false;
        RecordCount = 0;
        _vars.Clear();
        _lastTick = -1;
        _lastSessionInfoUpdate = -1;
    }

    // ---- Raw shared memory helpers ----

    // irsdk_header offsets
    private int HdrStatus => ReadInt(4);
    private int HdrSessionInfoUpdate => ReadInt(12);
    private int HdrSessionInfoLen => ReadInt(16);
    private int HdrSessionInfoOffset => ReadInt(20);
    private int HdrNumVars => ReadInt(24);
    private int HdrVarHeaderOffset => ReadInt(28);
    private int HdrNumBuf => ReadInt(32);
    private int HdrBufLen => ReadInt(36);

    /// <summary>
    /// Assumes a view is open; every caller reaches it inside a try block or after opening.
    /// </summary>
    private int ReadInt(long offset) => _view!.ReadInt32(offset);

    /// <summary>
    /// Entry i starts at the var header offset plus i * 144. Empty names are skipped, and a
    /// repeated name keeps the last entry.
    /// </summary>
    private void ReadVarHeaders()
    {
        _vars.Clear();
        int count = HdrNumVars;
        int off = HdrVarHeaderOffset;
        var buf = new byte[VarHeaderSize];
        for (int i = 0; i < count; i++)
        {
            _view!.ReadArray(off + i * (long)VarHeaderSize, buf, 0, VarHeaderSize);
            int type = BitConverter.ToInt32(buf, 0);
            int varOffset = BitConverter.ToInt32(buf, 4);
            int varCount = BitConverter.ToInt32(buf, 8);
            string name = ReadCString(buf, 16, 32);
            if (name.Length > 0) _vars[name] = new VarInfo(type, varOffset, varCount);
        }
    }

    /// <summary>
    /// Stops at the first NUL or after max bytes, so a name filling all 32 bytes without a
    /// terminator is still read.
    /// </summary>
    private static string ReadCString(byte[] buf, int start, int max)
    {
        int end = start;
        while (end < start + max && buf[end] != 0) end++;
        return Encoding.ASCII.GetString(buf, start, end - start);
    }

    // ---- Polling ----

    /// <summary>
    /// Waits for a new data tick. Returns true when fresh telemetry and session info are available.
    /// </summary>
    public bool Poll()
    {
        // Records in a file are selected with SeekRecord, so polling does nothing there.
        if (IsFile) return false;
        if (!IsConnected && !TryConnect()) return false;

        try
        {
            int status = HdrStatus;
            // Bit 0 of the status field; when it is clear, the view is released so the next Poll
            // tries a fresh connect.
            if ((status & 1) == 0) // StatusField.Connected
            {
                Disconnect();
                return false;
            }
            // Reloads the table if a connection ended up with no variables.
            if (_vars.Count == 0) ReadVarHeaders();

            int siUpdate = HdrSessionInfoUpdate;
            // On the first poll the marker is -1, so the session text is always loaded then.
            if (siUpdate != _lastSessionInfoUpdate)
            {
                int siLen = HdrSessionInfoLen;
                int siOff = HdrSessionInfoOffset;
                var siBuf = new byte[siLen];
                _view!.ReadArray(siOff, siBuf, 0, siLen);
                int siEnd = Array.IndexOf(siBuf, (byte)0);
                SessionInfoYaml = Encoding.Latin1.GetString(siBuf, 0, siEnd < 0 ? siLen : siEnd);
                _lastSessionInfoUpdate = siUpdate;
                SessionInfoVersion++;
            }

            // Each entry holds a tick at +0 and a buffer offset at +4, and the highest tick wins;
            // for ticks 100, 101 and 99 the second entry's offset is chosen.
            int numBufs = Math.Min(HdrNumBuf, MaxBufs);
            int bufLen = HdrBufLen;
            int bestTick = -1, bestOff = 0;
            for (int b = 0; b < numBufs; b++)
            {
                int tick = ReadInt(48 + b * 16);
                if (tick > bestTick)
                {
                    bestTick = tick;
                    bestOff = ReadInt(48 + b * 16 + 4);
                }
            }

            // With nothing newer than the last returned tick, the buffer is left as it was.
            if (bestTick <= _lastTick) return false;

            // Double-buffer check: ensure the buffer we read is still the same tick.
            if (_dataBuf.Length < bufLen) _dataBuf = new byte[bufLen];
            // After copying, the entries are scanned again to find which tick now owns bestOff. If
            // it is still bestTick the copy is kept; otherwise that newer tick is adopted and
            // copied again, for at most two attempts.
            for (int retry = 0; retry < 2; retry++)
            {
                _view!.ReadArray(bestOff, _dataBuf, 0, bufLen);
                int offCheck = -1;
                for (int b = 0; b < numBufs; b++)
                {
                    if (ReadInt(48 + b * 16 + 4) == bestOff) offCheck = ReadInt(48 + b * 16);
                }
                if (offCheck == bestTick) break;
                bestTick = offCheck;
            }

            _lastTick = bestTick;
            return true;
        }
        catch
        {
            Disconnect();
            return false;
        }
    }

    // ---- Variable accessors (by name) ----

    public bool Has(string name) => _vars.ContainsKey(name);

    public float GetFloat(string name, int index = 0)
    {
        // An unknown name or an index at or past Count returns 0.
        if (!_vars.TryGetValue(name, out var v) || index >= v.Count) return 0f;
        // Type codes: 1 is one byte, 2 and 3 are int32, 4 is float and 5 is double, each read at
        // its element size times the index.
        return v.Type switch
        {
            4 => BitConverter.ToSingle(_dataBuf, v.Offset + index * 4), // float
            5 => (float)BitConverter.ToDouble(_dataBuf, v.Offset + index * 8), // double
            2 or 3 => BitConverter.ToInt32(_dataBuf, v.Offset + index * 4), // int / bitfield
            1 => _dataBuf[v.Offset + index], // char/bool
            _ => 0f
        };
    }

    public double GetDouble(string name, int index = 0)
    {
        if (!_vars.TryGetValue(name, out var v) || index >= v.Count) return 0d;
        // Only type 5 keeps full double precision; other types go through GetFloat.
        return v.Type == 5
            ? BitConverter.ToDouble(_dataBuf, v.Offset + index * 8)
            : GetFloat(name, index);
    }

    public int GetInt(string name, int index = 0)
    {
        if (!_vars.TryGetValue(name, out var v) || index >= v.Count) return 0;
        // Float and double values are truncated toward zero by the cast.
        return v.Type switch
        {
            2 or 3 => BitConverter.ToInt32(_dataBuf, v.Offset + index * 4),
            1 => _dataBuf[v.Offset + index],
            4 => (int)BitConverter.ToSingle(_dataBuf, v.Offset + index * 4),
            5 => (int)BitConverter.ToDouble(_dataBuf, v.Offset + index * 8),
            _ => 0
        };
    }

    public bool GetBool(string name, int index = 0) => GetInt(name, index) != 0;

    // ---- Array accessors ----

    public float[] GetFloatArray(string name)
    {
        // The length comes from Count, and each element goes through the scalar getter, so
        // unsupported type codes yield zeros.
        if (!_vars.TryGetValue(name, out var v)) return Array.Empty<float>();
        var result = new float[v.Count];
        for (int i = 0; i < v.Count; i++) result[i] = GetFloat(name, i);
        return result;
    }

    public int[] GetIntArray(string name)
    {
        if (!_vars.TryGetValue(name, out var v)) return Array.Empty<int>();
        var result = new int[v.Count];
        for (int i = 0; i < v.Count; i++) result[i] = GetInt(name, i);
        return result;
    }

    public bool[] GetBoolArray(string name)
    {
        if (!_vars.TryGetValue(name, out var v)) return Array.Empty<bool>();
        var result = new bool[v.Count];
        for (int i = 0; i < v.Count; i++) result[i] = GetBool(name, i);
        return result;
    }

    public void Dispose() => Disconnect();
}
