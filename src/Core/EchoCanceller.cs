/*
 * Removes the echo of a known reference signal from a 16 kHz microphone recording. Process scales
 * both signals to doubles and splits long recordings into overlapping 20 s blocks. For each block
 * it estimates the delay by GCC-PHAT (CoarseLag), gives up on the whole call if the microphone is
 * a near copy (LoopRho), refines the lag and clock drift (Drift), and resamples the reference to
 * match (Align). CancelBlock then fits per-bin STFT filters and suppresses what remains. Blocks
 * are crossfaded, rounded back to 16-bit, and a per-call Workspace caches the FFT plans and
 * windows that all stages share.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;

namespace Shepot.Core;

// Removes system-playback echo from a microphone recording using the recorded playback as the
// reference signal: coarse delay, clock drift, a linear per-bin filter and residual suppression.
public static class EchoCanceller
{
    private const int Fs = 16000;
    /// <summary>
    /// Frames of 1024 samples (64 ms) at a 256-sample hop overlap by 75%. Bins = 513 is the
    /// non-redundant half of a real spectrum. Each per-bin filter reaches back Taps - 1 = 7 hops,
    /// which is 112 ms.
    /// </summary>
    private const int Size = 1024;
    private const int Hop = 256;
    private const int Taps = 8;
    private const int Bins = Size / 2 + 1;
    /// <summary>
    /// Edges of 24 bands used for the per-band gain. Each band covers bins from one edge up to the
    /// next, and the bands widen toward high frequencies. The last edge equals Bins, so every bin
    /// falls in exactly one band.
    /// </summary>
    private static readonly int[] BandEdges = [0, 3, 4, 5, 6, 7, 9, 11, 14, 18, 22, 28, 35, 44, 55, 69, 86, 107, 134, 168, 210, 262, 328, 410, 513];
    /// <summary>
    /// Align places the reference 64 samples (4 ms) ahead of its estimated echo. If the lag was
    /// overestimated by up to that much, the echo still arrives after the reference, where the
    /// causal per-bin filter can model it.
    /// </summary>
    private const int GuardSamples = 4 * Fs / 1000;
    /// <summary>
    /// 8000 samples (500 ms): the largest accepted delay, the shortest recording Process handles,
    /// and the least overlap LoopRho needs.
    /// </summary>
    private const int LagMax = 500 * Fs / 1000;
    /// <summary>
    /// 320000 samples (20 s) per block, with 32000 samples (2 s) shared between neighbours; blocks
    /// are used only for recordings over 30 s.
    /// </summary>
    private const int Block = 20 * Fs;
    private const int Overlap = 2 * Fs;
    // Past samples kept in front of each block so delays beyond the pre-roll are modelled exactly
    private const int Hist = 256 * Fs / 1000;
    // Reference lookback in front of each block: the filter's own lag plus the analysis padding
    private const int Ext = (Taps - 1) * Hop + 3 * Hop;

    /// <summary>
    /// Diagnostics from Process. Blocks counts blocks whose cancellation was accepted, Loop marks a
    /// near-copy microphone, and Peak is the largest CoarseLag strength seen. LagMs and DriftPpm
    /// get one entry per block that passed both the strength test and the loop test, even if
    /// CancelBlock later rejected that block.
    /// </summary>
    public sealed class Report
    {
        public int Blocks;
        public bool Loop;
        public double Peak;
        public int ElapsedMs;
        public List<double> LagMs = [];
        public List<double> DriftPpm = [];
    }

    /// <summary>
    /// preRoll is the number of reference samples that come before microphone sample 0, as
    /// AlignReference returns in Start. lagMin limits how far the microphone may lead the
    /// reference; the default is -800 samples (-50 ms).
    /// </summary>
    public static (short[] Mic, Report Report) Process(short[] mic, short[] reference, int preRoll = 0, int lagMin = -50 * (Fs / 1000))
    {
        var stopwatch = Stopwatch.StartNew();
        var info = new Report();
        var count = mic.Length;
        // Recordings under 500 ms, or a missing or empty reference, come back unchanged with an
        // empty report.
        if (count < LagMax || reference == null || reference.Length == 0)
            return (mic, info);

        var micScaled = new double[count];
        for (var i = 0; i < count; i++)
            micScaled[i] = mic[i] / 32768.0;

        // Reference array starts 256 ms before microphone sample 0
        var hist = new double[Hist + count];
        // hist[Hist + i] must hold reference[preRoll + i], the playback heard with mic sample i.
        // With preRoll = 1000, from = -3096, so copying starts at hist[3096] and reference[1000]
        // lands at hist[4096]. A preRoll above 4096 skips leading reference samples instead. Any
        // gaps stay zero.
        var from = preRoll - Hist;
        var dest = 0;
        if (from < 0)
        {
            dest = -from;
            from = 0;
        }
        // Limited by both the reference and hist. It is negative when from passes the end of the
        // reference, and then nothing is copied.
        var length = Math.Min(reference.Length - from, Hist + count - dest);
        for (var i = 0; i < length; i++)
            hist[dest + i] = reference[from + i] / 32768.0;

        var blocks = new List<int> { 0 };
        if (count > 30 * Fs)
        {
            blocks.Clear();
            int stride = 18 * Fs;   // 20 s blocks every 18 s, the 2 s overlap fades between them
            // For 40 s (640000 samples) the starts are 0, 288000 and 576000. The last start leaves
            // only 64000 samples, under 6 s, so it is dropped and the block at 288000 runs to the
            // end, 22 s long.
            for (var start = 0; start < count - Overlap; start += stride)
                blocks.Add(start);
            if (count - blocks[^1] < 6 * Fs)
                blocks.RemoveAt(blocks.Count - 1);
        }

        // A single Workspace serves every block, so FFT plans and windows are built once per call.
        var workspace = new Workspace();
        var blended = new double[count];
        for (var index = 0; index < blocks.Count; index++)
        {
            var start = blocks[index];
            // Only the last block runs to the end of the recording. Every other block is exactly
            // Block long, so it overlaps its successor by exactly Overlap samples.
            var end = index == blocks.Count - 1 ? count : Math.Min(count, start + Block);
            var n = end - start;
            var samples = new double[n];
            Array.Copy(micScaled, start, samples, 0, n);
            var (lag, peak) = CoarseLag(micScaled, hist, start, n, lagMin, workspace);
            info.Peak = Math.Max(info.Peak, peak);
            // A strength under 6 leaves the block as raw microphone. This includes the (0, 0) that
            // CoarseLag returns for an inactive reference or a lag at the edge of the range.
            if (peak >= 6)
            {
                // A loop in any block ends the whole call and discards blocks that were already
                // cancelled, so Blocks is reset.
                if (LoopRho(micScaled, hist, start, n, lag) > 0.8)
                {
                    // Microphone is a near copy of the playback: leave the recording untouched
                    info.Loop = true;
                    info.Blocks = 0;
                    info.ElapsedMs = (int)stopwatch.ElapsedMilliseconds;
                    return (mic, info);
                }
                var (ppm, fine) = Drift(micScaled, hist, start, n, lag, workspace);
                // The lag is stored in milliseconds (16 samples per ms) and the relative rate in
                // parts per million.
                info.LagMs.Add(fine / (Fs / 1000.0));
                info.DriftPpm.Add(ppm * 1_000_000);
                // fine is the lag at the block's mid-point. Align extends the reference Ext
                // samples into the past so the filter taps have history from the first frame.
                var result = CancelBlock(samples, Align(hist, start, end, fine, ppm), workspace);
                // null means the filter removed too little, so the raw block is kept and not
                // counted.
                if (result != null)
                {
                    samples = result;
                    info.Blocks++;
                }
            }
            // Otherwise the block is left unprocessed
            for (var i = 0; i < n; i++)
            {
                var weight = 1.0;
                // Linear crossfade: at each sample of the 2 s overlap, the fade-in of this block
                // and the fade-out of the previous block sum to 1. For example, at i = 0 the
                // weights are 0.5/32000 and 1 - 0.5/32000. The outer edges of the first and last
                // block keep weight 1.
                if (index > 0 && i < Overlap) weight = (i + 0.5) / Overlap;
                if (index < blocks.Count - 1 && i >= n - Overlap) weight = 1 - (i - (n - Overlap) + 0.5) / Overlap;
                blended[start + i] += samples[i] * weight;
            }
        }
        info.ElapsedMs = (int)stopwatch.ElapsedMilliseconds;

        // Returns the caller's own array, so the output is bit-identical to the input when nothing
        // was cancelled.
        if (info.Blocks == 0)
            return (mic, info);

        var output = new short[count];
        for (var i = 0; i < count; i++)
        {
            // Rounds half to even and clamps to the 16-bit range, since the processed signal can
            // exceed full scale.
            var value = Math.Round(blended[i] * 32768.0, MidpointRounding.ToEven);
            output[i] = (short)Math.Max(-32768, Math.Min(32767, value));
        }
        info.ElapsedMs = (int)stopwatch.ElapsedMilliseconds;
        return (output, info);
    }

    // Offset is where the reference starts relative to microphone sample zero: negative when the
    // reference starts before it. Up to 256 ms of earlier reference is kept in front.
    public static (short[] Samples, int Start) AlignReference(short[] reference, int offset, int count)
    {
        // A non-positive count or a missing reference yields an empty array with start 0.
        if (count <= 0 || reference == null || reference.Length == 0)
            return ([], 0);
        // For offset = -10000, neg = 10000 and at most 4096 of those samples are kept, so skip =
        // 5904 and reference[10000] lands at result[4096], the position of microphone sample 0.
        // For offset = 500 nothing is kept in front, and reference[0] lands at result[500]. The
        // returned start is the preRoll that Process expects.
        var neg = Math.Max(0, -offset);
        var start = Math.Min(neg, Hist);
        var skip = neg - start;
        var dest = Math.Max(0, offset);
        var result = new short[start + count];
        // This is negative when skip passes the end of the reference, and the guard then leaves
        // result all zero.
        var copy = Math.Min(reference.Length - skip, start + count - dest);
        if (copy > 0)
            Array.Copy(reference, skip, result, dest, copy);
        return (result, start);
    }

    // Milliseconds of voicing, counted over 50 ms frames whose RMS exceeds the threshold
    public static double VoicedMs(short[] samples, float threshold)
    {
        double ms = 0;
        // Frames are 800 samples (50 ms). A shorter final frame adds its own length, so 400
        // samples add 25 ms.
        for (var start = 0; start < samples.Length; start += Fs / 20)
        {
            var n = Math.Min(Fs / 20, samples.Length - start);
            float energy = 0;
            for (var i = start; i < start + n; i++)
            {
                var x = samples[i] / 32768f;
                energy += x * x;
            }
            if (MathF.Sqrt(energy / n) > threshold)
                ms += n / (Fs / 1000.0);
        }
        return ms;
    }

    /// <summary>
    /// True when the mean square over the range exceeds 1e-7, an RMS of about 3.2e-4 of full scale.
    /// An empty range counts as inactive.
    /// </summary>
    private static bool Active(double[] x, int from, int count)
    {
        if (count <= 0) return false;
        double energy = 0;
        for (var i = from; i < from + count; i++)
            energy += x[i] * x[i];
        return energy / count > 1e-7;
    }

    // Accumulates the GCC-PHAT cross-spectrum between (optionally windowed) segments of mic and
    // reference over 100-4000 Hz.
    private static void AddPhat(double[] mic, int ms, double[] reference, int rs, int count, int len,
        double[]? win, Workspace ws, double[] accRe, double[] accIm)
    {
        // len is a power of two no smaller than count, so the segments are zero-padded. Fresh
        // buffers are allocated on every call.
        var fft = ws.GetFft(len);
        var micRe = new double[len]; var micIm = new double[len];
        var refRe = new double[len]; var refIm = new double[len];
        if (win != null)
            for (var i = 0; i < count; i++)
            {
                micRe[i] = mic[ms + i] * win[i];
                refRe[i] = reference[rs + i] * win[i];
            }
        else
            for (var i = 0; i < count; i++)
            {
                micRe[i] = mic[ms + i];
                refRe[i] = reference[rs + i];
            }
        fft.Transform(micRe, micIm, false);
        fft.Transform(refRe, refIm, false);
        // Only bins between 100 and 4000 Hz contribute; for len = 65536 these are bins 410 to
        // 16384. Each bin is scaled to unit magnitude (PHAT weighting), so every frequency in the
        // band counts equally and the correlation peak stays narrow.
        var kLo = (int)Math.Ceiling(100.0 * len / Fs);
        var kHi = (int)Math.Floor(4000.0 * len / Fs);
        for (var k = kLo; k <= kHi; k++)
        {
            // Cross-spectrum of the microphone times the conjugate of the reference. Its inverse
            // transform peaks at positive lags when the microphone trails the reference.
            var xr = micRe[k] * refRe[k] + micIm[k] * refIm[k];
            var xi = micIm[k] * refRe[k] - micRe[k] * refIm[k];
            var mag = Math.Sqrt(xr * xr + xi * xi) + 1e-12;
            accRe[k] += xr / mag;
            accIm[k] += xi / mag;
        }
    }

    /// <summary>
    /// Rebuilds the full Hermitian spectrum from bins 0 to len/2 so the inverse FFT yields a real
    /// correlation. Index i holds lag i, and negative lags wrap to index len + lag.
    /// </summary>
    private static double[] Correlation(double[] accRe, double[] accIm, int len, Workspace ws)
    {
        var re = new double[len]; var im = new double[len];
        for (var i = 0; i <= len / 2; i++)
        {
            re[i] = accRe[i]; im[i] = accIm[i];
        }
        for (var i = 1; i < len / 2; i++)
        {
            re[len - i] = accRe[i]; im[len - i] = -accIm[i];
        }
        ws.GetFft(len).Transform(re, im, true);
        var scale = 1.0 / len;
        for (var i = 0; i < len; i++) re[i] *= scale;
        return re;
    }

    private static double Rms(double[] x)
    {
        double energy = 0;
        foreach (var v in x) energy += v * v;
        return Math.Sqrt(energy / x.Length);
    }

    // GCC-PHAT over the whole block when it is shorter than 65536 samples; longer blocks average
    // up to three half-overlapped Hann windows. Lag is in samples, the first one reaching 70% of
    // the peak; the returned strength is the peak over the correlation's RMS.
    private static (int Lag, double Peak) CoarseLag(double[] mic, double[] rh, int s, int n, int lagMin, Workspace ws)
    {
        var len = 65536;
        double[] accRe, accIm;
        var refStart = Hist + s;
        // Short block in one go; otherwise only windows where the reference is active
        if (n < len)
        {
            if (!Active(rh, refStart, n))
                return (0, 0);
            // Padding to a power of two of at least 2n keeps the circular correlation from
            // wrapping; for n = 20000, len = 65536.
            len = 1;
            while (len < 2 * n) len <<= 1;
            // The accumulators hold only the non-negative half of the spectrum, and Correlation
            // mirrors it.
            accRe = new double[len / 2 + 1]; accIm = new double[len / 2 + 1];
            AddPhat(mic, s, rh, refStart, n, len, null, ws, accRe, accIm);
        }
        else
        {
            accRe = new double[len / 2 + 1]; accIm = new double[len / 2 + 1];
            var hann = ws.Hann(len);
            int count = 0;
            // Uses windows of 65536 samples at a 32768-sample hop. Inactive windows are skipped,
            // and at most the first three active ones are summed.
            for (var start = 0; start + len <= n && count < 3; start += len / 2)
            {
                if (!Active(rh, refStart + start, len))
                    continue;
                AddPhat(mic, s + start, rh, refStart + start, len, len, hann, ws, accRe, accIm);
                count++;
            }
            if (count == 0)
                return (0, 0);
        }
        var corr = Correlation(accRe, accIm, len, ws);
        // The search runs from lagMin (default -800) to 8000 samples, narrowed to half the block
        // on each side.
        var minLag = Math.Max(lagMin, -(n / 2));
        var maxLag = Math.Min(LagMax, n / 2);
        var peak = double.NegativeInfinity;
        for (var i = minLag; i <= maxLag; i++)
            peak = Math.Max(peak, corr[((i % len) + len) % len]);
        int best = minLag;
        for (var i = minLag; i <= maxLag; i++)
            if (corr[((i % len) + len) % len] >= 0.7 * peak)
            {
                best = i;
                break;
            }
        // A lag at either end of the search range means the delay lies outside it
        if (best == minLag || best == maxLag)
            return (0, 0);
        // Strength is the peak divided by the RMS of all len correlation values; Process needs at
        // least 6.
        return (best, peak / (Rms(corr) + 1e-12));
    }

    // Normalised correlation at the estimated lag: near one when the microphone is a delayed
    // copy of the reference.
    private static double LoopRho(double[] mic, double[] rh, int s, int n, int lag)
    {
        // Limits i so that both mic[s + i] and the reference at i - lag lie inside the block. For
        // lag = 1000 and n = 320000, i runs from 1000 to 319999. Fewer than 8000 usable samples
        // returns 0, which means no loop.
        var from = Math.Max(0, lag);
        var to = Math.Min(n, n + lag);
        if (to - from < LagMax) return 0;
        double xy = 0, xx = 0, yy = 0;
        for (var i = from; i < to; i++)
        {
            var x = mic[s + i];
            // reference at block time i - lag
            var y = rh[Hist + s + i - lag];
            xy += x * y; xx += x * x; yy += y * y;
        }
        // Uncentred correlation magnitude in [0, 1]. The sign is ignored, so an inverted copy also
        // counts.
        return Math.Abs(xy) / (Math.Sqrt(xx * yy) + 1e-12);
    }

    // Relative clock rate of the reference against the microphone across the block: local
    // correlations are stacked along a lag that grows linearly with time, and the slope that
    // concentrates the most energy wins. Drift only counts when it clearly beats no stretch.
    private static (double Rate, double LagCoarse) Drift(double[] mic, double[] rh, int s, int n, int lag0, Workspace ws)
    {
        double Energy(double[] st) { double v = 0; foreach (var x in st) v += x * x; return v; }
        // Window times in ts are measured from this mid-point, so the stretch pivots there and the
        // returned lag is the lag at mid-block, which is how Align applies it.
        var mid = n / 2.0;
        const int seg = 8192;   // 512 ms
        // Blocks under 6 s keep the coarse lag with no drift.
        if (n < 6 * Fs)
            return (0, lag0);
        var hann = ws.Hann(2 * seg);
        var ts = new List<double>();
        var cs = new List<double[]>();
        // For a candidate rate x, reads each window's correlation within 24 samples either side of
        // lag x * t, using linear interpolation, and sums across windows. g[96] is lag 0, so index
        // 72 + k is lag k - 24. When x matches the true drift, every window's peak lands on the
        // same k and the sum's energy is highest.
        double[] Stack(double x)
        {
            var sum = new double[49];
            for (var j = 0; j < ts.Count; j++)
            {
                var g = cs[j];
                var lag = 72 + x * ts[j];
                var f = (int)Math.Floor(lag);
                var fr = lag - f;
                for (var k = 0; k <= 48; k++)
                    sum[k] += g[f + k] * (1 - fr) + g[f + k + 1] * fr;
            }
            return sum;
        }
        // Uses windows of 16384 samples at an 8192-sample hop. A window is used only when its
        // reference range, shifted by lag0, also lies inside the block and the reference there is
        // active.
        for (var start = 0; start + 2 * seg <= n; start += seg)
        {
            var refStart = start - lag0;
            if (refStart < 0 || refStart + 2 * seg > n) continue;
            if (!Active(rh, Hist + s + refStart, 2 * seg)) continue;
            var accRe = new double[seg + 1]; var accIm = new double[seg + 1];
            AddPhat(mic, s + start, rh, Hist + s + refStart, 2 * seg, 2 * seg, hann, ws, accRe, accIm);
            var c = Correlation(accRe, accIm, 2 * seg, ws);
            var scale = Rms(c) + 1e-12;
            // normalised local correlation over +-96 samples
            var g = new double[193];
            // Keeps lags -96 to 96 around lag0, divided by the window's correlation RMS so loud
            // windows do not dominate the stack.
            for (var lag = -96; lag <= 96; lag++)
                g[lag + 96] = c[(lag % (2 * seg) + 2 * seg) % (2 * seg)] / scale;
            cs.Add(g);
            ts.Add(start + seg - mid);
        }
        // Needs at least five windows whose centres span 3 s or more.
        if (ts.Count < 5 || ts[^1] - ts[0] < 3 * Fs)
            return (0, lag0);
        var ends = Math.Max(Math.Abs(ts[0]), Math.Abs(ts[^1]));
        // Rates are capped at 200 ppm, and also at a 70-sample shift for the farthest window. This
        // keeps Stack inside g: 72 ± 70, plus up to 49, stays within 2..191. Each step moves the
        // farthest window by half a sample. With ends = 151808, step is about 3.29e-6, and 60
        // steps each side give 121 candidates.
        var maxX = Math.Min(0.0002, 70 / ends);
        var step = 1.0 / (2 * ends);
        int steps = (int)Math.Floor(maxX / step);
        double bestScore = -1, bestX = 0;
        for (var index = -steps; index <= steps; index++)
        {
            var x = index * step;
            var stack = Energy(Stack(x));
            if (stack > bestScore)
            {
                bestScore = stack;
                bestX = x;
            }
        }
        var zero = Energy(Stack(0));
        // Drift is accepted only when it raises stack energy at least 30% above no stretch and
        // exceeds 3 ppm. Otherwise the coarse lag stands and Align does a plain shift.
        if (bestScore < 1.3 * zero || Math.Abs(bestX) < 3e-6)
            return (0, lag0);
        var s0 = Stack(bestX);
        // The peak position of the best stack, 0 to 48 with 24 meaning no change, refines the lag
        // by up to ±24 samples. Ties go to the first maximum.
        int offset = 0;
        for (var k = 1; k <= 48; k++)
            if (s0[k] > s0[offset]) offset = k;
        return (bestX, lag0 + offset - 24);
    }

    // Reference as the microphone heard it: shifted by the lag and, when drift was found,
    // stretched about the block's mid-point with cubic interpolation.
    private static double[] Align(double[] rh, int s, int e, double lag, double b)
    {
        // Positions outside the reference read as zero, so interpolation near either end fades out
        // instead of indexing out of range.
        double At(int i) => i >= 0 && i < rh.Length ? rh[i] : 0;
        var count = e - s;
        var ext = new double[Ext + count];
        if (b == 0)
        {
            // Without drift this is an integer shift: ext[Ext + t] = rh[Hist + s + t - lag +
            // GuardSamples] for block time t. The first Ext entries cover the time before the
            // block.
            var rounded = (int)Math.Round(lag, MidpointRounding.ToEven);
            var offset = rounded - GuardSamples;
            var index = Hist + s - Ext - offset;
            var dest = 0;
            if (index < 0) { dest = -index; index = 0; }
            var copy = Math.Min(rh.Length - index, Ext + count - dest);
            for (var i = 0; i < copy; i++)
                ext[dest + i] = rh[index + i];
            return ext;
        }
        var mid = count / 2.0;
        for (var i = 0; i < Ext + count; i++)
        {
            var sample = i - Ext;
            // The same mapping as the integer case, plus a stretch b * (sample - mid) that is zero
            // at the block's mid-point. For example, b = 1e-4 moves a sample 100000 samples from
            // the middle by 10 samples.
            var position = Hist + s + sample - lag - b * (sample - mid) + GuardSamples;
            var idx = (int)Math.Floor(position);
            var f = position - idx;
            var m = At(idx - 1); var n0 = At(idx); var n1 = At(idx + 1); var n2 = At(idx + 2);
            // Catmull-Rom cubic through four neighbouring samples, evaluated at fraction f by
            // Horner's rule; at f = 0 it returns n0 exactly.
            var a = 0.5 * (n1 - m);
            var b2 = m - 2.5 * n0 + 2 * n1 - 0.5 * n2;
            var c = 0.5 * (n2 - m) + 1.5 * (n0 - n1);
            ext[i] = ((c * f + b2) * f + a) * f + n0;
        }
        return ext;
    }

    // Same-length convolution with a centred kernel, treating values beyond the ends as zero
    private static double[] ConvSame(double[] v, double[] ker)
    {
        // The kernel must have odd length to be centred. Values beyond the ends count as zero and
        // the sum is not renormalised, so smoothed values drop near the edges: a five-tap 0.2
        // average of all ones gives 0.6 at the first element.
        var half = (ker.Length - 1) / 2;
        var n = v.Length;
        var result = new double[n];
        for (var i = 0; i < n; i++)
        {
            double sum = 0;
            var lo = Math.Max(0, i - half); var hi = Math.Min(n - 1, i + half);
            for (var j = lo; j <= hi; j++) sum += v[j] * ker[i - j + half];
            result[i] = sum;
        }
        return result;
    }

    private static double[] Ones(int n) { var a = new double[n]; Array.Fill(a, 1); return a; }

    /// <summary>
    /// q is in percent, and the first count entries of sorted must be ascending. Ranks in between
    /// are interpolated linearly. With count = 11 and q = 30 the position is 3, returning
    /// sorted[3]; with q = 10 and count = 6 it is 0.5, averaging the first two.
    /// </summary>
    private static double Percentile(double[] sorted, int count, double q)
    {
        if (count == 0) return 0;
        var position = q / 100.0 * (count - 1);
        var low = (int)Math.Floor(position);
        if (low + 1 >= count) return sorted[count - 1];
        return sorted[low] + (sorted[low + 1] - sorted[low]) * (position - low);
    }

    // 1024-sample square-root Hann STFT at a 256-sample hop, starting pad samples before the
    // signal; spectra are stored bin by bin, frames contiguous.
    private static void Stft(double[] x, int pad, int frames, Workspace ws, double[] outRe, double[] outIm)
    {
        // Frame m covers x from m * Hop - pad for Size samples, with zeros outside x. Only the
        // first 513 bins are stored, since the rest mirror them for real input.
        var fft = ws.GetFft(Size);
        var window = ws.Window;
        var count = x.Length;
        var re = new double[Size]; var im = new double[Size];
        for (var m = 0; m < frames; m++)
        {
            var start = m * Hop - pad;
            for (var i = 0; i < Size; i++)
            {
                var j = start + i;
                re[i] = j >= 0 && j < count ? x[j] * window[i] : 0;
                im[i] = 0;
            }
            fft.Transform(re, im, false);
            for (var k = 0; k < Bins; k++)
            {
                outRe[k * frames + m] = re[k];
                outIm[k * frames + m] = im[k];
            }
        }
    }

    /// <summary>
    /// Weighted least squares for bin k. It finds 8 complex taps z minimising, over frames, w times
    /// the squared magnitude of M[i] - sum_j R[i - j] z[j], where R[i - j] is the reference j
    /// frames earlier. Three passes reweight frames so that those with a large residual count less.
    /// It touches only the slice k * T to k * T + T - 1 of w, y and e, so bins run independently
    /// under Parallel.For.
    /// </summary>
    private static void FitBin(int k, int T, double[] mRe, double[] mIm, double[] rRe, double[] rIm,
        double[] w, double[] yRe, double[] yIm, double[] eRe, double[] eIm)
    {
        // Reference spectra carry Taps - 1 extra leading frames. Reference frame i + 7 therefore
        // lines up with microphone frame i, and tap j reads frame i + 7 - j.
        var m0 = k * T; var r0 = k * (T + Taps - 1) + Taps - 1;
        var aRe = new double[Taps * Taps];
        var aIm = new double[Taps * Taps];
        var vRe = new double[Taps]; var vIm = new double[Taps];
        var lowerRe = new double[Taps * Taps]; var lowerIm = new double[Taps * Taps];
        var bRe = new double[Taps]; var bIm = new double[Taps];
        var zRe = new double[Taps]; var zIm = new double[Taps];
        var q = new double[T];
        for (var pass = 0; pass < 3; pass++)
        {
            Array.Clear(aRe); Array.Clear(aIm); Array.Clear(bRe); Array.Clear(bIm);
            // Builds the normal equations A z = b, with A the sum of w conj(R) R^T and b the sum
            // of w conj(R) M. Only the upper triangle of A is accumulated; it is then mirrored as
            // its conjugate.
            for (var i = 0; i < T; i++)
            {
                var wt = w[m0 + i];
                var ur = mRe[m0 + i]; var ui = mIm[m0 + i];
                for (var j = 0; j < Taps; j++)
                {
                    var pr = rRe[r0 + i - j] * wt; var pi = -rIm[r0 + i - j] * wt;
                    bRe[j] += pr * ur - pi * ui;
                    bIm[j] += pr * ui + pi * ur;
                    for (var l = j; l < Taps; l++)
                    {
                        var qr = rRe[r0 + i - l]; var qi = rIm[r0 + i - l];
                        aRe[j * Taps + l] += pr * qr - pi * qi;
                        aIm[j * Taps + l] += pr * qi + pi * qr;
                    }
                }
            }
            double trace = 0;
            for (var i = 0; i < Taps; i++) trace += aRe[i * Taps + i];
            // Adds 0.1% of the mean diagonal to the diagonal, which regularises the solve when the
            // reference is weak or its delayed frames are nearly dependent.
            var eps = 1e-3 * trace / Taps + 1e-12;
            for (var i = 0; i < Taps; i++) { aRe[i * Taps + i] += eps; aIm[i * Taps + i] = 0; }// Hermitian: imaginary diagonal is zero
            for (var i = 0; i < Taps; i++)
            {
                for (var j = i + 1; j < Taps; j++)
                {
                    aRe[j * Taps + i] = aRe[i * Taps + j];
                    aIm[j * Taps + i] = -aIm[i * Taps + j];
                }
            }
            // Cholesky factorisation A = L L^H. A non-positive pivot zeroes the taps, so this
            // bin's echo estimate is zero and its residual equals the microphone.
            bool ok = true;
            for (var i = 0; i < Taps; i++)
            {
                var diag = aRe[i * Taps + i];
                for (var j = 0; j < i; j++)
                    diag -= lowerRe[i * Taps + j] * lowerRe[i * Taps + j] + lowerIm[i * Taps + j] * lowerIm[i * Taps + j];
                if (diag <= 0) { ok = false; break; }
                var root = Math.Sqrt(diag);
                lowerRe[i * Taps + i] = root; lowerIm[i * Taps + i] = 0;
                for (var j = i + 1; j < Taps; j++)
                {
                    var offRe = aRe[j * Taps + i]; var offIm = aIm[j * Taps + i];
                    for (var l = 0; l < i; l++)
                    {
                        offRe -= lowerRe[j * Taps + l] * lowerRe[i * Taps + l] + lowerIm[j * Taps + l] * lowerIm[i * Taps + l];
                        offIm -= lowerIm[j * Taps + l] * lowerRe[i * Taps + l] - lowerRe[j * Taps + l] * lowerIm[i * Taps + l];
                    }
                    lowerRe[j * Taps + i] = offRe / root; lowerIm[j * Taps + i] = offIm / root;
                }
            }
            if (ok)
            {
                // Forward substitution solves L v = b, then back substitution solves L^H z = v
                // using the conjugate of L.
                for (var i = 0; i < Taps; i++)
                {
                    var yr = bRe[i]; var yi = bIm[i];
                    for (var j = 0; j < i; j++)
                    {
                        yr -= lowerRe[i * Taps + j] * vRe[j] - lowerIm[i * Taps + j] * vIm[j];
                        yi -= lowerRe[i * Taps + j] * vIm[j] + lowerIm[i * Taps + j] * vRe[j];
                    }
                    vRe[i] = yr / lowerRe[i * Taps + i]; vIm[i] = yi / lowerRe[i * Taps + i];
                }
                for (var i = Taps - 1; i >= 0; i--)
                {
                    var yr = vRe[i]; var yi = vIm[i];
                    for (var j = i + 1; j < Taps; j++)
                    {
                        yr -= lowerRe[j * Taps + i] * zRe[j] + lowerIm[j * Taps + i] * zIm[j];
                        yi -= lowerRe[j * Taps + i] * zIm[j] - lowerIm[j * Taps + i] * zRe[j];
                    }
                    zRe[i] = yr / lowerRe[i * Taps + i]; zIm[i] = yi / lowerRe[i * Taps + i];
                }
            }
            else
            {
                Array.Clear(zRe); Array.Clear(zIm);
            }
            // The echo estimate y and residual e are rewritten on every pass, and the third pass
            // leaves the final values.
            for (var i = 0; i < T; i++)
            {
                double rr = 0, ri = 0;
                for (var j = 0; j < Taps; j++)
                {
                    var qr = rRe[r0 + i - j]; var qi = rIm[r0 + i - j];
                    rr += qr * zRe[j] - qi * zIm[j];
                    ri += qr * zIm[j] + qi * zRe[j];
                }
                yRe[m0 + i] = rr; yIm[m0 + i] = ri;
                eRe[m0 + i] = mRe[m0 + i] - rr; eIm[m0 + i] = mIm[m0 + i] - ri;
            }
            // After each of the first two passes, a frame's weight becomes the inverse of its
            // residual power averaged with its neighbours (always divided by three, even at the
            // ends). 0.1% of the mean is added first, and the weights are then normalised to
            // average 1. The weights from pass two stay in w and also drive the band gain in
            // CancelBlock.
            if (pass < 2)
            {
                double total = 0;
                for (var i = 0; i < T; i++)
                {
                    double d2 = eRe[m0 + i] * eRe[m0 + i] + eIm[m0 + i] * eIm[m0 + i];
                    if (i > 0) d2 += eRe[m0 + i - 1] * eRe[m0 + i - 1] + eIm[m0 + i - 1] * eIm[m0 + i - 1];
                    if (i + 1 < T) d2 += eRe[m0 + i + 1] * eRe[m0 + i + 1] + eIm[m0 + i + 1] * eIm[m0 + i + 1];
                    q[i] = d2 / 3;
                    total += q[i];
                }
                total /= T;
                double sum = 0;
                for (var i = 0; i < T; i++)
                {
                    w[m0 + i] = 1.0 / (q[i] + 1e-3 * total + 1e-12);
                    sum += w[m0 + i];
                }
                sum /= T;
                for (var i = 0; i < T; i++) w[m0 + i] /= sum;
            }
        }
    }

    // Fits an 8-tap filter per STFT bin, refines its output with a complex gain per band, then
    // suppresses residual echo with a per-bin leak estimate and a per-frame speech mask.
    // Returns null when the filter explains too little of the microphone.
    private static double[]? CancelBlock(double[] mic, double[] rext, Workspace ws)
    {
        var count = mic.Length;
        // Microphone analysis starts 3 hops (768 samples) before the block, and Align's Ext
        // includes the same 768 samples, so both spectra share one frame grid.
        var pad = 3 * Hop;
        var padded = pad + count + Size;
        // Pads so that (padded - Size) is a multiple of Hop. For 320000 samples: 768 + 320000 +
        // 1024 = 321792, already aligned, so T = 1 + 320768 / 256 = 1254 frames.
        padded += (Hop - (padded - Size) % Hop) % Hop;   // Whole number of hops so synthesis covers the block
        var T = 1 + (padded - Size) / Hop;
        // The reference needs Taps - 1 more frames than the microphone to supply the filter's
        // history.
        var frames = T + Taps - 1;
        var mRe = new double[Bins * T]; var mIm = new double[Bins * T];
        var rRe = new double[Bins * frames]; var rIm = new double[Bins * frames];
        Stft(mic, pad, T, ws, mRe, mIm);
        Stft(rext, 0, frames, ws, rRe, rIm);
        var w = new double[Bins * T]; Array.Fill(w, 1);
        var yRe = new double[Bins * T]; var yIm = new double[Bins * T];
        var eRe = new double[Bins * T]; var eIm = new double[Bins * T];
        Parallel.For(0, Bins, k => FitBin(k, T, mRe, mIm, rRe, rIm, w, yRe, yIm, eRe, eIm));
        // Per band, a complex gain between microphone and filter output, smoothed over 63 frames
        var gainWin = new double[63];
        double gainWinSum = 0;
        // A 64-point Hann without its zero endpoints, normalised to sum 1. Its 63 frames span
        // about 1 s at a 16 ms hop.
        for (var i = 0; i < 63; i++) { gainWin[i] = 0.5 - 0.5 * Math.Cos(2 * Math.PI * (i + 1) / 64); gainWinSum += gainWin[i]; }
        for (var i = 0; i < 63; i++) gainWin[i] /= gainWinSum;
        for (var bnd = 0; bnd < BandEdges.Length - 1; bnd++)
        {
            int f0 = BandEdges[bnd], f1 = BandEdges[bnd + 1];
            var dr = new double[T]; var pr = new double[T]; var xx = new double[T];
            for (var k = f0; k < f1; k++)
            {
                var k0 = k * T;
                for (var i = 0; i < T; i++)
                {
                    var wt = w[k0 + i];
                    // dr + i pr sums w M conj(Y) over the band's bins, and xx sums w |Y|^2. These
                    // are the terms of the least-squares complex gain that maps Y onto M.
                    dr[i] += wt * (mRe[k0 + i] * yRe[k0 + i] + mIm[k0 + i] * yIm[k0 + i]);
                    pr[i] += wt * (mIm[k0 + i] * yRe[k0 + i] - mRe[k0 + i] * yIm[k0 + i]);
                    xx[i] += wt * (yRe[k0 + i] * yRe[k0 + i] + yIm[k0 + i] * yIm[k0 + i]);
                }
            }
            double floorBand = 0;
            for (var i = 0; i < T; i++) floorBand += xx[i];
            // Adding 5% of the band's mean filter power to the numerator's real part and to the
            // denominator pulls the gain toward 1 where the filter output is weak. When xx is zero
            // the gain is exactly 1.
            floorBand = 0.05 * floorBand / T;
            var drz = ConvSame(dr, gainWin); var prz = ConvSame(pr, gainWin); var xxz = ConvSame(xx, gainWin);
            for (var i = 0; i < T; i++)
            {
                var den = xxz[i] + floorBand + 1e-30;
                var gainR = (drz[i] + floorBand) / den; var gainI = prz[i] / den;
                var mag = Math.Sqrt(gainR * gainR + gainI * gainI);
                // Keep the gain magnitude within [0.5, 2]
                var corr = Math.Max(0.5, Math.Min(2, mag)) / Math.Max(mag, 1e-9);
                gainR *= corr; gainI *= corr;
                drz[i] = gainR; prz[i] = gainI;
            }
            for (var k = f0; k < f1; k++)
            {
                var k0 = k * T;
                for (var i = 0; i < T; i++)
                {
                    // Applies the band gain to every bin in the band and recomputes the residual.
                    var yr = yRe[k0 + i] * drz[i] - yIm[k0 + i] * prz[i];
                    var yi = yRe[k0 + i] * prz[i] + yIm[k0 + i] * drz[i];
                    yRe[k0 + i] = yr; yIm[k0 + i] = yi;
                    eRe[k0 + i] = mRe[k0 + i] - yr; eIm[k0 + i] = mIm[k0 + i] - yi;
                }
            }
        }
        // Microphone and residual power over bins 4-255
        var micPower = 0.0; var residPower = 0.0;
        // Bins 4 to 255 span 62.5 Hz to about 3984 Hz, at 15.625 Hz per bin.
        for (var k = 4; k < Hop; k++)
        {
            var k0 = k * T;
            for (var i = 0; i < T; i++)
            {
                micPower += mRe[k0 + i] * mRe[k0 + i] + mIm[k0 + i] * mIm[k0 + i];
                residPower += eRe[k0 + i] * eRe[k0 + i] + eIm[k0 + i] * eIm[k0 + i];
            }
        }
        // The residual must fall below the microphone power by at least 3%, or by 16/T for short
        // blocks. At T = 1254 the limit is 97% of microphone power; at T = 200 it is 92%.
        if (residPower > (1 - Math.Max(0.03, 16.0 / T)) * micPower)
            return null;   // The filter removed too little: pass the microphone through
        // Per-bin leak factor. Over frames where the echo estimate is above its median, it takes
        // the ratio of residual to echo power; the 30th percentile of those ratios times 2.8 gives
        // g. Bins with fewer than 8 such frames keep 0. g is then averaged over 5 bins and capped
        // at 1.
        var g = new double[Bins];
        var y2 = new double[T]; var ysort = new double[T]; var leak = new double[T];
        for (var k = 0; k < Bins; k++)
        {
            var k0 = k * T;
            for (var i = 0; i < T; i++) y2[i] = yRe[k0 + i] * yRe[k0 + i] + yIm[k0 + i] * yIm[k0 + i];
            Array.Copy(y2, ysort, T); Array.Sort(ysort);
            var med = T % 2 == 1 ? ysort[T / 2] : 0.5 * (ysort[T / 2 - 1] + ysort[T / 2]);
            int n = 0;
            for (var i = 0; i < T; i++)
            {
                if (y2[i] <= med) continue;
                var e2 = eRe[k0 + i] * eRe[k0 + i] + eIm[k0 + i] * eIm[k0 + i];
                leak[n++] = e2 / (y2[i] + 1e-30);
            }
            if (n < 8) continue;
            Array.Sort(leak, 0, n);
            g[k] = Percentile(leak, n, 30) * 2.8;
        }
        g = ConvSame(g, [0.2, 0.2, 0.2, 0.2, 0.2]);
        for (var i = 0; i < Bins; i++) g[i] = Math.Min(g[i], 1);
        // Per-frame speech mask from residual power against the expected leak and a noise floor
        var resid = new double[T]; var expected = new double[T];
        for (var k = 4; k < Hop; k++)
        {
            var k0 = k * T;
            for (var m = 0; m < T; m++)
            {
                resid[m] += eRe[k0 + m] * eRe[k0 + m] + eIm[k0 + m] * eIm[k0 + m];
                expected[m] += g[k] * (yRe[k0 + m] * yRe[k0 + m] + yIm[k0 + m] * yIm[k0 + m]);
            }
        }
        Array.Copy(resid, ysort, T); Array.Sort(ysort);
        // The noise floor is the 10th percentile of per-frame residual power.
        double floor = Percentile(ysort, T, 10);
        var mask = new double[T];
        for (var m = 0; m < T; m++)
            mask[m] = resid[m] < 2 * expected[m] + floor && expected[m] > 0.5 * floor ? 0 : 1;
        // A frame counts as speech only if some 1 lies within 8 frames and a cluster of at least 3
        // in 5 frames lies within 10. Isolated 1s therefore drop out, while frames with little
        // expected echo always pass. Other frames get 0.1 rather than 0.
        var widened = ConvSame(mask, Ones(17));
        var finer = ConvSame(mask, Ones(5));
        for (var m = 0; m < T; m++) finer[m] = finer[m] >= 3 ? 1 : 0;
        var finerWide = ConvSame(finer, Ones(21));
        var speech = new double[T];
        for (var m = 0; m < T; m++)
            speech[m] = widened[m] > 0 && finerWide[m] > 0 || expected[m] <= 0.5 * floor ? 1 : 0.1;
        // Smooth the mask over 7 frames
        var maskWin = new double[7];
        double maskWinSum = 0;
        for (var i = 0; i < 7; i++) { maskWin[i] = 0.5 - 0.5 * Math.Cos(2 * Math.PI * (i + 1) / 8); maskWinSum += maskWin[i]; }
        for (var i = 0; i < 7; i++) maskWin[i] /= maskWinSum;
        speech = ConvSame(speech, maskWin);
        var fft = ws.GetFft(Size);
        var window = ws.Window;
        var output = new double[padded];
        var re = new double[Size]; var im = new double[Size];
        var norm = 1.0 / Size;
        for (var m = 0; m < T; m++)
        {
            for (var k = 0; k < Bins; k++)
            {
                var kk = k * T + m;
                var echoPow = yRe[kk] * yRe[kk] + yIm[kk] * yIm[kk];
                var residPow = eRe[kk] * eRe[kk] + eIm[kk] * eIm[kk];
                // Spectral subtraction per bin, floored at 0.1 and then scaled by the frame's
                // speech value. With g = 0.1 and echo power equal to residual power, the gain is 1
                // - 0.2 = 0.8.
                var gain = Math.Max(1 - 2 * g[k] * echoPow / (residPow + 1e-30), 0.1) * speech[m];
                re[k] = eRe[kk] * gain; im[k] = eIm[kk] * gain;
            }
            // Mirrors bins 1 to 511 into 1023 down to 513 as complex conjugates so the inverse
            // transform is real. Bins 0 and 512 stay as computed.
            for (var k = 1; k < Size - Bins + 1; k++) { re[Size - k] = re[k]; im[Size - k] = -im[k]; }
            fft.Transform(re, im, true);
            var start = m * Hop;
            // The inverse transform is unscaled, so norm applies 1/Size. The square-root Hann
            // synthesis window times the analysis window gives a Hann, and four Hann frames at a
            // quarter-frame hop sum to 2.
            for (var i = 0; i < Size; i++) output[start + i] += re[i] * norm * window[i];
        }
        var result = new double[count];
        // Skips the pad samples the analysis began with and halves the result to undo the window
        // sum of 2.
        for (var i = 0; i < count; i++) result[i] = output[pad + i] * 0.5;
        return result;
    }

    /// <summary>
    /// A per-call cache of FFT plans and periodic Hann windows, keyed by length and filled on first
    /// use. It also holds the square-root Hann that Stft and the overlap-add in CancelBlock share.
    /// </summary>
    private sealed class Workspace
    {
        private readonly Dictionary<int, Fft> _ffts = [];
        private readonly Dictionary<int, double[]> _hanns = [];
        public readonly double[] Window = new double[Size];

        public Workspace()
        {
            for (var n = 0; n < Size; n++)
                Window[n] = Math.Sqrt(0.5 - 0.5 * Math.Cos(2 * Math.PI * n / Size));
        }

        public Fft GetFft(int n)
        {
            if (!_ffts.TryGetValue(n, out var f)) _ffts[n] = f = new Fft(n);
            return f;
        }

        public double[] Hann(int n)
        {
            if (_hanns.TryGetValue(n, out var h)) return h;
            h = new double[n];
            // Periodic Hann (divides by n, not n - 1): it starts at 0, and its last value is small
            // but non-zero.
            for (var i = 0; i < n; i++) h[i] = 0.5 - 0.5 * Math.Cos(2 * Math.PI * i / n);
            _hanns[n] = h;
            return h;
        }
    }

    /// <summary>
    /// In-place iterative radix-2 transform. n must be a power of two for the bit-reversal table
    /// and butterflies to cover every index. The inverse only flips the sine sign and does not
    /// scale, so callers divide by n themselves.
    /// </summary>
    private sealed class Fft
    {
        private readonly int _n;
        private readonly double[] _cos;
        private readonly double[] _sin;
        private readonly int[] _rev;

        public Fft(int n)
        {
            _n = n;
            _cos = new double[n / 2];
            _sin = new double[n / 2];
            for (var i = 0; i < n / 2; i++)
            {
                var ang = 2 * Math.PI * i / n;
                _cos[i] = Math.Cos(ang);
                _sin[i] = Math.Sin(ang);
            }
            int bits = 0;
            while ((1 << bits) < n) bits++;
            _rev = new int[n];
            for (var i = 0; i < n; i++)
            {
                var r = i;
                var rr = 0;
                for (var b = 0; b < bits; b++)
                {
                    rr = (rr << 1) | (r & 1);
                    r >>= 1;
                }
                _rev[i] = rr;
            }
        }

        public void Transform(double[] re, double[] im, bool inverse)
        {
            var n = _n;
            // Bit-reversal permutation. Swapping only when j > i exchanges each pair once.
            for (var i = 0; i < n; i++)
            {
                var j = _rev[i];
                if (j > i)
                {
                    (re[i], re[j]) = (re[j], re[i]);
                    (im[i], im[j]) = (im[j], im[i]);
                }
            }
            for (var size = 2; size <= n; size <<= 1)
            {
                var half = size / 2;
                var stride = n / size;
                for (var start = 0; start < n; start += size)
                {
                    for (var j = 0; j < half; j++)
                    {
                        var c = _cos[j * stride];
                        // The forward transform uses e^(-2πij/size) and the inverse its conjugate.
                        // stride maps each stage onto the shared n-point table; for n = 16 and
                        // size 4, every fourth twiddle is read.
                        var s = inverse ? _sin[j * stride] : -_sin[j * stride];
                        var ur = re[start + j + half];
                        var ui = im[start + j + half];
                        var tr = ur * c - ui * s;
                        var ti = ur * s + ui * c;
                        re[start + j + half] = re[start + j] - tr;
                        im[start + j + half] = im[start + j] - ti;
                        re[start + j] += tr;
                        im[start + j] += ti;
                    }
                }
            }
        }
    }
}
