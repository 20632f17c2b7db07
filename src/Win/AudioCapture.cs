using System.Diagnostics;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using Shepot.Core;

namespace Shepot.Win;

/// <summary>Запись с микрофона по умолчанию (WASAPI) и, для вычитания эха, звука самого
/// компьютера (WASAPI loopback с устройства вывода по умолчанию). Отдаёт 16 кГц mono 16 бит.</summary>
public sealed class AudioCapture
{
    private const int MaxMinutes = 10; // a longer recording ends by itself
    // Reference kept in front of the recording: as much as EchoCanceller.AlignReference uses.
    private static readonly long PreTicks = Stopwatch.Frequency * 256 / 1000;

    public bool CaptureReference;
    public Action<float>? OnLevel;
    public Action? OnAutoStop;
    public short[] Reference { get; private set; } = Array.Empty<short>();
    public int ReferencePreRoll { get; private set; }

    // Capture threads and the UI thread meet here. Dispose waits for the capture thread, so it is
    // never called under the lock.
    private readonly object _lock = new();
    private WasapiCapture? _mic, _loop;
    private string? _micId, _loopId;
    private bool _keepMic, _keepLoop; // standby: devices stay open between recordings
    private bool _recording, _autoStopped;
    private Track? _micTrack, _refTrack;
    // Standby: mono loopback blocks with the time of their first frame, only the last 256 ms.
    private readonly Queue<(float[] M, long First)> _pre = new();
    private double _levelSum;
    private int _levelFrames;
    private short[] _last = [];

    public void Start()
    {
        // Вне Windows микрофона нет: DictationController покажет «Микрофон недоступен…».
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("запись звука есть только в Windows");
        lock (_lock)
        {
            if (_recording) return;
            if (_mic == null)
            {
                var dev = Default(DataFlow.Capture) ?? throw new InvalidOperationException("микрофон не найден");
                _mic = Open(dev);
                _micId = dev.ID;
            }
            // Without a playback device the dictation goes on, just without a reference.
            if (CaptureReference && _loop == null)
            {
                try
                {
                    if (Default(DataFlow.Render) is { } dev) { _loop = Open(dev); _loopId = dev.ID; }
                }
                catch (Exception e) { Log.Info("Звук компьютера не записать: " + e.Message); }
            }
            _micTrack = new Track(_mic.WaveFormat);
            _refTrack = CaptureReference && _loop != null ? new Track(_loop.WaveFormat) : null;
            // Standby: the reference starts with what played just before the key press.
            Trim(Stopwatch.GetTimestamp());
            if (_refTrack != null)
                foreach (var (m, first) in _pre) _refTrack.Add(m, first);
            _pre.Clear();
            _levelSum = 0;
            _levelFrames = 0;
            _autoStopped = false;
            _recording = true;
        }
    }

    public short[] Stop()
    {
        short[] samples;
        WasapiCapture? mic = null, loop = null;
        lock (_lock)
        {
            if (!_recording) return [];
            _recording = false;
            samples = _micTrack!.Finish();
            if (_refTrack != null)
            {
                // Where the reference starts against mic sample 0, in 16 kHz samples.
                var offset = (int)Math.Round((_refTrack.Start - _micTrack.Start) * 16000.0 / Stopwatch.Frequency);
                (Reference, ReferencePreRoll) = EchoCanceller.AlignReference(_refTrack.Finish(), offset, samples.Length);
            }
            else (Reference, ReferencePreRoll) = (Array.Empty<short>(), 0);
            _micTrack = _refTrack = null;
            _last = samples;
            if (!_keepMic) (mic, _mic) = (_mic, null);
            if (!_keepLoop) (loop, _loop) = (_loop, null);
        }
        mic?.Dispose();
        loop?.Dispose();
        return samples;
    }

    public double VoicedDurationMs() => EchoCanceller.VoicedMs(_last, 0.012f);

    public void SetStandby(bool active, bool withReference)
    {
        if (!OperatingSystem.IsWindows()) return;
        var micDev = active ? Default(DataFlow.Capture) : null;
        var loopDev = active && withReference ? Default(DataFlow.Render) : null;
        // An open microphone switches a Bluetooth headset to its hands-free profile and the sound
        // in it degrades, so with one standby stays off.
        if (micDev == null || IsBluetooth(micDev)) micDev = loopDev = null;
        WasapiCapture? mic = null, loop = null;
        try
        {
            lock (_lock)
            {
                _keepMic = micDev != null;
                _keepLoop = loopDev != null;
                // During a recording the change waits for Stop.
                if (_recording) return;
                // Closed when not wanted or when the default device has changed.
                if (_mic != null && _micId != micDev?.ID) (mic, _mic) = (_mic, null);
                if (_loop != null && _loopId != loopDev?.ID) { (loop, _loop) = (_loop, null); _pre.Clear(); }
                if (micDev != null && _mic == null) { _mic = Open(micDev); _micId = micDev.ID; }
                if (loopDev != null && _loop == null) { _loop = Open(loopDev); _loopId = loopDev.ID; }
            }
        }
        finally
        {
            // Outside the lock, and even when opening the new device failed.
            mic?.Dispose();
            loop?.Dispose();
        }
    }

    private WasapiCapture Open(MMDevice dev)
    {
        var loopback = dev.DataFlow == DataFlow.Render;
        var c = loopback ? new WasapiLoopbackCapture(dev) : new WasapiCapture(dev);
        if (loopback) c.DataAvailable += OnLoopData;
        else c.DataAvailable += OnMicData;
        c.RecordingStopped += OnStopped;
        // Access denied or a busy device throws here, before any capture thread exists.
        try { c.StartRecording(); }
        catch { c.Dispose(); throw; }
        return c;
    }

    private static MMDevice? Default(DataFlow flow)
    {
        using var en = new MMDeviceEnumerator();
        return en.HasDefaultAudioEndpoint(flow, Role.Console) ? en.GetDefaultAudioEndpoint(flow, Role.Console) : null;
    }

    private static bool IsBluetooth(MMDevice dev)
    {
        try
        {
            // The endpoint's adapter: Bluetooth ones are enumerated as \\?\BTHENUM#…, \\?\BTHHFENUM#….
            var adapter = dev.DeviceTopology.GetConnector(0).ConnectedToDeviceId;
            return adapter.Contains(@"\\?\bth", StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }

    private void OnMicData(object? sender, WaveInEventArgs e)
    {
        lock (_lock)
        {
            // In standby nothing is taken from the microphone before Start.
            if (!_recording || sender != _mic || _micTrack == null) return;
            var rate = _micTrack.Format.SampleRate;
            var m = _micTrack.Push(e.Buffer, e.BytesRecorded, Stopwatch.GetTimestamp());
            foreach (var x in m) _levelSum += x * x;
            _levelFrames += m.Length;
            if (_levelFrames >= rate / 20)
            {
                // RMS over about 50 ms on a dB scale: −60 dB → 0, −10 dB → 1.
                var db = 10 * Math.Log10(_levelSum / _levelFrames + 1e-12);
                OnLevel?.Invoke((float)Math.Clamp((db + 60) / 50, 0, 1));
                _levelSum = 0;
                _levelFrames = 0;
            }
            if (!_autoStopped && _micTrack.Frames >= (long)rate * 60 * MaxMinutes)
            {
                _autoStopped = true;
                OnAutoStop?.Invoke();
            }
        }
    }

    private void OnLoopData(object? sender, WaveInEventArgs e)
    {
        lock (_lock)
        {
            if (_loop == null || sender != _loop) return;
            var now = Stopwatch.GetTimestamp();
            if (_recording && _refTrack != null) { _refTrack.Push(e.Buffer, e.BytesRecorded, now); return; }
            var m = Mono(e.Buffer, e.BytesRecorded, _loop.WaveFormat);
            _pre.Enqueue((m, now - m.Length * Stopwatch.Frequency / _loop.WaveFormat.SampleRate));
            Trim(now);
        }
    }

    // Drops standby blocks that began more than 256 ms ago.
    private void Trim(long now)
    {
        while (_pre.Count > 0 && _pre.Peek().First < now - PreTicks) _pre.Dequeue();
    }

    // The device stopped by itself (unplugged, disabled): its capture is dropped, and a recording
    // from that microphone ends.
    private void OnStopped(object? sender, StoppedEventArgs e)
    {
        lock (_lock)
        {
            if (sender == null || (sender != _mic && sender != _loop)) return;
            if (e.Exception != null) Log.Info("Устройство звука остановилось: " + e.Exception.Message);
            // Dispose joins the capture thread, which may be the one raising this event.
            var c = (WasapiCapture)sender;
            Task.Run(c.Dispose);
            if (sender == _loop) { _loop = null; _pre.Clear(); return; }
            _mic = null;
            if (_recording && !_autoStopped)
            {
                _autoStopped = true;
                OnAutoStop?.Invoke();
            }
        }
    }

    /// <summary>Буфер устройства → mono: каналы усредняются. Формат — микс-формат устройства:
    /// обычно 32-бит float, иногда целые 16/24/32 бита.</summary>
    internal static float[] Mono(byte[] buf, int bytes, WaveFormat f)
    {
        int ch = f.Channels, size = f.BitsPerSample / 8;
        var isFloat = f.Encoding == WaveFormatEncoding.IeeeFloat ||
                      f is WaveFormatExtensible x && x.SubFormat == NAudio.Dmo.AudioMediaSubtypes.MEDIASUBTYPE_IEEE_FLOAT;
        var mono = new float[bytes / (size * ch)];
        for (int i = 0, p = 0; i < mono.Length; i++)
        {
            float sum = 0;
            for (var c = 0; c < ch; c++, p += size)
            {
                if (isFloat) { sum += BitConverter.ToSingle(buf, p); continue; }
                // Integer samples are moved to the top of an int, so every width scales alike.
                var v = 0;
                for (var b = 0; b < size; b++) v |= buf[p + b] << (8 * (4 - size + b));
                sum += v / 2147483648f;
            }
            mono[i] = sum / ch;
        }
        return mono;
    }

    /// <summary>Дорожка одного устройства: буферы → mono → Resampler16k, и время её первого кадра.</summary>
    internal sealed class Track(WaveFormat format)
    {
        private static readonly float[] Zeros = new float[4800];
        private readonly Resampler16k _rs = new(format.SampleRate);
        private readonly List<short> _out = [];
        public readonly WaveFormat Format = format;
        public long Start;  // Stopwatch ticks of the first frame
        public long Frames; // device frames taken, filled gaps included

        // now is the buffer's arrival time: its last frame was captured just before it.
        public float[] Push(byte[] buf, int bytes, long now)
        {
            var m = Mono(buf, bytes, Format);
            Add(m, now - m.Length * Stopwatch.Frequency / Format.SampleRate);
            return m;
        }

        public void Add(float[] m, long first)
        {
            if (Frames == 0) Start = first;
            // Loopback delivers nothing while the computer is silent. Such a gap becomes zeros so
            // the track keeps time; delivery jitter under 100 ms is left alone.
            var gap = (first - Start) * Format.SampleRate / Stopwatch.Frequency - Frames;
            if (gap > Format.SampleRate / 10)
                for (Frames += gap; gap > 0; gap -= Zeros.Length)
                    _rs.Push(Zeros, (int)Math.Min(gap, Zeros.Length), _out);
            _rs.Push(m, m.Length, _out);
            Frames += m.Length;
        }

        public short[] Finish()
        {
            _rs.Flush(_out);
            return _out.ToArray();
        }
    }
}
