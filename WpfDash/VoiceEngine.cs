using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace WpfDash;

/// <summary>
/// Team voice. Mic → μ-law 16 kHz mono in 20 ms frames → <see cref="FrameReady"/>;
/// received frames decode and mix into one output.
/// </summary>
public sealed class VoiceEngine : IDisposable
{
    public const int SampleRate = 16000;
    static readonly WaveFormat PcmFormat = new(SampleRate, 16, 1);

    private readonly ConcurrentDictionary<int, BufferedWaveProvider> _buffers = new();
    private readonly object _audioLock = new();   // guards the capture/mixer/playback fields
    public string Status { get; private set; } = "audio off";
    private WaveInEvent? _in;
    private WaveOutEvent? _out;
    private MixingSampleProvider? _mixer;
    private VolumeSampleProvider? _volume;
    private volatile bool _transmit, _muted;
    private float _micGain = 1f;
    private float _level;
    public bool Transmitting { get => _transmit; set => _transmit = value; }
    public bool Muted { get => _muted; set => _muted = value; }
    public float MicGain { get => _micGain; set => _micGain = (float)Math.Clamp(value, 0.1, 4.0); }
    // Output gain, applied after the mixer. Reads 1 while audio is off.
    public float Volume { get => _volume?.Volume ?? 1f; set { if (_volume != null) _volume.Volume = (float)Math.Clamp(value, 0.0, 2.0); } }
    public float MicLevel => _level;
    public bool Running { get; private set; }
    // Actually encoding frames right now. The mic meter reads capture whether or not anyone is talking.
    public bool Sending => _transmit && (DateTime.UtcNow - _lastSentUtc).TotalMilliseconds < 200;
    private DateTime _lastSentUtc = DateTime.MinValue;

    /// <summary>One outbound 20 ms μ-law frame.</summary>
    public event Action<byte[]>? FrameReady;

    /// <summary>Per-peer gate: returns true to drop that peer's audio.</summary>
    public Func<int, bool>? IsPeerMuted;

    // ---------------- devices ----------------

    public static IEnumerable<string> InputDevices()
    {
        for (int i = 0; i < WaveInEvent.DeviceCount; i++)
        {
            string name;
            try { name = WaveInEvent.GetCapabilities(i).ProductName; }
            catch { continue; }   // device present in the list but offline right now
            yield return name;
        }
    }
    public static IEnumerable<string> OutputDevices()
    {
        for (int i = 0; i < WaveInterop.waveOutGetNumDevs(); i++)
        {
            string name;
            try { name = OutputName(i); }
            catch { continue; }
            yield return name;
        }
    }

    // Playback device names through WaveInterop: the WaveOut class lives in NAudio.WinForms, which isn't referenced.
    private static string OutputName(int i)
    {
        NAudio.MmException.Try(WaveInterop.waveOutGetDevCaps((IntPtr)i, out var caps, System.Runtime.InteropServices.Marshal.SizeOf<WaveOutCapabilities>()), "waveOutGetDevCaps");
        return caps.ProductName;
    }

    private static int FindInput(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return 0;
        for (int i = 0; i < WaveInEvent.DeviceCount; i++)
        {
            try { if (WaveInEvent.GetCapabilities(i).ProductName.Contains(name, StringComparison.OrdinalIgnoreCase)) return i; }
            catch { }
        }
        return 0;
    }
    private static int FindOutput(string name)
    {
        // -1 = the Windows default device.
        if (string.IsNullOrWhiteSpace(name)) return -1;
        for (int i = 0; i < WaveInterop.waveOutGetNumDevs(); i++)
        {
            try { if (OutputName(i).Contains(name, StringComparison.OrdinalIgnoreCase)) return i; }
            catch { }
        }
        return -1;
    }

    // ---------------- lifecycle ----------------

    public void Start(ChatSettings s)
    {
        Stop();
        lock (_audioLock)
        {
        MicGain = (float)s.MicGain;
        string problems = "";
        try
        {
            // Playback is independent of capture: a bad mic must not silence everyone else.
            _mixer = new MixingSampleProvider(WaveFormat.CreateIeeeFloatWaveFormat(SampleRate, 1)) { ReadFully = true };
            _volume = new VolumeSampleProvider(_mixer) { Volume = (float)Math.Clamp(s.Volume, 0, 2) };
            _out = new WaveOutEvent { DeviceNumber = FindOutput(s.OutputDevice), DesiredLatency = 120, NumberOfBuffers = 4 };
            _out.Init(_volume);
            _out.Play();
        }
        catch (Exception e) { problems += "playback: " + e.Message + ' '; _out?.Dispose(); _out = null; }

        try
        {
            _in = new WaveInEvent { DeviceNumber = FindInput(s.InputDevice), WaveFormat = PcmFormat, BufferMilliseconds = 20, NumberOfBuffers = 4 };
            _in.DataAvailable += OnData;
            _in.StartRecording();
        }
        catch (Exception e) { problems += "mic: " + e.Message; _in?.Dispose(); _in = null; }

        // Report which side failed, if any.
        Running = _in != null || _out != null;
        Status = problems.Length == 0 ? "audio on" : problems.Trim();
        }
    }

    // Idempotent: detaches capture, closes both devices and resets state.
    public void Stop()
    {
        lock (_audioLock)
        {
            try
            {
                if (_in != null)
                {
                    _in.DataAvailable -= OnData;
                    _in.StopRecording();
                    _in.Dispose();
                }
            }
            catch { }
            try { _out?.Stop(); _out?.Dispose(); }
            catch { }

            _in = null;
            _out = null;
            _mixer = null;
            _volume = null;
            _buffers.Clear();
            Running = false;
            Status = "audio off";
            _level = 0;
        }
    }

    private void OnData(object? sender, WaveInEventArgs e)
    {
        int n = e.BytesRecorded / 2;
        if (n == 0) return;

        // PCM16 → μ-law, applying mic gain with clipping
        float gain = _micGain, peak = 0f;
        var mulaw = new byte[n];
        for (int i = 0; i < n; i++)
        {
            int s = BitConverter.ToInt16(e.Buffer, i * 2);
            if (gain != 1f) s = Math.Clamp((int)(s * gain), short.MinValue, short.MaxValue);
            float a = Math.Abs(s) / 32768f;
            if (a > peak) peak = a;
            mulaw[i] = NAudio.Codecs.MuLawEncoder.LinearToMuLawSample((short)s);
        }
        _level = peak;
        if (!_transmit) return;          // meter still shows the mic, just no broadcast
        _lastSentUtc = DateTime.UtcNow;
        FrameReady?.Invoke(mulaw);
    }

    /// <summary>Decode and mix a peer's frame. Each sender id gets its own buffer so two people's
    /// frames don't interleave in one buffer.</summary>
    public void Play(int peerId, byte[] mulaw)
    {
        if (_muted || _mixer == null) return;
        if (IsPeerMuted?.Invoke(peerId) ?? false) return;   // muted peer
        BufferedWaveProvider buf;
        lock (_audioLock)   // checked again under the lock: a buffer kept while Stop ran would be in no mixer
        {
            if (_mixer == null) return;
            buf = _buffers.GetOrAdd(peerId, _ =>
            {
                var b = new BufferedWaveProvider(PcmFormat) { DiscardOnBufferOverflow = true, BufferDuration = TimeSpan.FromSeconds(2), ReadFully = true };
                _mixer?.AddMixerInput(b.ToSampleProvider());   // the audio lock is already held
                return b;
            });
        }
        var pcm = new byte[mulaw.Length * 2];
        for (int i = 0; i < mulaw.Length; i++)
        {
            short s = NAudio.Codecs.MuLawDecoder.MuLawToLinearSample(mulaw[i]);
            pcm[i * 2] = (byte)(s & 0xFF);
            pcm[i * 2 + 1] = (byte)(s >> 8);
        }
        try { buf.AddSamples(pcm, 0, pcm.Length); } catch { /* format mismatch can't happen: always our own PcmFormat */ }
    }

    /// <summary>Rising/falling two-tone cue.</summary>
    public void Tone(bool rising)
    {
        if (_mixer == null || _muted) return;
        try
        {
            var buf = _buffers.GetOrAdd(int.MinValue, _ =>
            {
                var b = new BufferedWaveProvider(PcmFormat) { DiscardOnBufferOverflow = true, BufferDuration = TimeSpan.FromSeconds(1), ReadFully = true };
                lock (_audioLock) _mixer?.AddMixerInput(b.ToSampleProvider());
                return b;
            });
            int n = 2666;    // two halves of about 83 ms each
            var pcm = new byte[n * 2];
            for (int i = 0; i < n; i++)
            {
                double f = i < n / 2 ? (rising ? 660 : 880) : (rising ? 880 : 660);
                // short fade in and out
                double env = Math.Min(1.0, Math.Min(i, n - i) / 160.0);
                short s = (short)(Math.Sin(2 * Math.PI * f * i / SampleRate) * 6000 * env);
                pcm[i * 2] = (byte)(s & 0xFF);
                pcm[i * 2 + 1] = (byte)(s >> 8);
            }
            buf.AddSamples(pcm, 0, pcm.Length);
        }
        catch { }
    }

    public void Dispose() => Stop();
}
