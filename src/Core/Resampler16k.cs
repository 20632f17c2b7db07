namespace Shepot.Core;

/// <summary>Ресэмплер с любой частоты в 16 кГц (Whisper ждёт mono PCM 16 кГц, а
/// устройства обычно пишут 44.1/48 кГц). Полифазный sinc-фильтр с окном Ханна
/// отрезает частоты выше половины выходной частоты, чтобы не было наложения спектров.
/// Работает потоково: между блоками сохраняется буфер необработанного хвоста.</summary>
public sealed class Resampler16k
{
    const int Phases = 64; // точность сдвига фаз

    readonly bool _bypass;
    readonly double _step;     // input samples per output sample = inRate/16000
    readonly int _half;        // sinc half-width (input samples)
    readonly float[] _table;   // per-phase FIR coefficients, Hann-windowed sinc
    float[] _buf = new float[8192];
    int _count;                // samples currently buffered
    double _pos;               // fractional input position of the next output sample

    public Resampler16k(int rate)
    {
        _bypass = rate == 16000;
        if (_bypass) return;
        _step = rate / 16000.0;
        // Low-pass cutoff slightly below the 8 kHz Nyquist of the 16 kHz output,
        // leaving room for the filter's transition band.
        var cutoff = Math.Min(1.0, 16000.0 / rate) * 0.94;
        // The filter half-width grows as the cutoff drops; from 48 kHz the cutoff is 0.3133 and
        // the half-width 52 input samples.
        _half = (int)Math.Ceiling(16 / cutoff);
        int len = 2 * _half;
        // One extra phase row lets interpolation at phase 63 read row 64 without going out of
        // bounds.
        _table = new float[(Phases + 1) * len];
        for (var p = 0; p <= Phases; p++)
        {
            var frac = p / (double)Phases; // offset of the sample being produced inside input gap
            double sum = 0;
            var row = new double[len];
            for (var j = 0; j < len; j++)
            {
                var x = j - _half + 1 - frac; // distance (input samples) from the produced sample
                var s = cutoff * x;
                var sinc = Math.Abs(s) < 1e-9 ? 1.0 : Math.Sin(Math.PI * s) / (Math.PI * s);
                var win = 0.5 + 0.5 * Math.Cos(Math.PI * x / _half); // hann window
                // Taps outside the window are zeroed, and each row is then normalized to unit DC
                // gain.
                row[j] = Math.Abs(x) < _half ? cutoff * sinc * win : 0;
                sum += row[j];
            }
            for (var j = 0; j < len; j++)
                _table[p * len + j] = (float)(row[j] / sum); // normalize DC gain to 1
        }
        // seed: the buffer starts with _half - 1 zero samples of left context
        _buf = new float[8192 + len];
        // Pre-filling the left context with zeros lets the first output sample be computed without
        // a special case.
        _count = _half - 1;
        _pos = _half - 1;
    }

    public void Push(float[] input, int count, List<short> output)
    {
        if (_bypass)
        {
            for (var i = 0; i < count; i++) output.Add(ToShort(input[i]));
            return;
        }
        // The buffer grows at least twofold so repeated pushes do not reallocate every time.
        if (_count + count > _buf.Length) Array.Resize(ref _buf, Math.Max(_buf.Length * 2, _count + count));
        Array.Copy(input, 0, _buf, _count, count);
        _count += count;
        Drain(output);
    }

    public void Flush(List<short> output)
    {
        if (_bypass) return;
        // Досылаем нули, чтобы последние отсчёты прошли через фильтр.
        var zero = new float[_half];
        Push(zero, zero.Length, output);
    }

    void Drain(List<short> output)
    {
        int len = 2 * _half;
        while (true)
        {
            var k = (int)Math.Floor(_pos);
            // Output stops when the kernel would reach past buffered data; the rest waits for the
            // next Push or Flush.
            if (k + _half >= _count) break; // not enough future context to the right
            var ph = (_pos - k) * Phases;
            var r = (int)ph;
            var delta = (float)(ph - r);
            int off1 = r * len, off2 = (r + 1) * len;
            int start = k - _half + 1;
            float v = 0;
            for (var j = 0; j < len; j++)
            {
                var coef = _table[off1 + j] * (1 - delta) + _table[off2 + j] * delta; // linear interpolation
                v += _buf[start + j] * coef;
            }
            output.Add(ToShort(v));
            _pos += _step;
        }
        // Samples left of the next kernel start are discarded and positions shifted, keeping the
        // buffer bounded.
        var keepFrom = (int)Math.Floor(_pos) - _half + 1;
        if (keepFrom > 0)
        {
            Array.Copy(_buf, keepFrom, _buf, 0, _count - keepFrom);
            _count -= keepFrom;
            _pos -= keepFrom;
        }
    }

    static short ToShort(float v)
    {
        var i = Math.Round(v * 32768.0);
        // Values beyond full scale are clipped to the short range instead of wrapping around.
        return (short)Math.Max(short.MinValue, Math.Min(short.MaxValue, i));
    }
}
