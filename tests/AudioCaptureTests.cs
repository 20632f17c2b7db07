using System.Diagnostics;
using NAudio.Wave;
using Shepot.Win;
using Xunit;

namespace Shepot.Tests;

public class AudioCaptureTests
{
    // 48 kHz stereo float, as WASAPI's mix format gives it: left 0.5·sin, right 0.1·sin at 440 Hz.
    static byte[] Tone(int frames)
    {
        var buf = new byte[frames * 8];
        for (var i = 0; i < frames; i++)
        {
            var s = (float)Math.Sin(2 * Math.PI * 440 * i / 48000);
            BitConverter.TryWriteBytes(buf.AsSpan(i * 8), 0.5f * s);
            BitConverter.TryWriteBytes(buf.AsSpan(i * 8 + 4), 0.1f * s);
        }
        return buf;
    }

    // Feeds 10 ms WASAPI packets; arrival(k) is packet k's arrival time in ms.
    static short[] Feed(byte[] tone, Func<int, double> arrival)
    {
        var track = new AudioCapture.Track(new WaveFormatExtensible(48000, 32, 2));
        for (var k = 0; k * 3840 < tone.Length; k++)
            track.Push(tone[(k * 3840)..((k + 1) * 3840)], 3840, (long)(arrival(k) * Stopwatch.Frequency / 1000));
        return track.Finish();
    }

    static int Crossings(short[] s, int from, int to)
    {
        var n = 0;
        for (var i = from + 1; i < to; i++) if ((s[i - 1] < 0) != (s[i] < 0)) n++;
        return n;
    }

    [Fact]
    public void OneSecondOfStereoFloatBecomes16kMonoAt440Hz()
    {
        var s = Feed(Tone(48000), k => 1000 + (k + 1) * 10);
        // 16000 samples plus the resampler's flushed tail.
        Assert.InRange(s.Length, 16000, 16040);
        // 440 Hz: 880 sign changes a second.
        Assert.InRange(Crossings(s, 0, 16000), 876, 884);
        // Channels averaged: (0.5 + 0.1) / 2 = 0.3 of full scale, not 0.5 (left only) or 0.6 (sum).
        var peak = s.Take(16000).Max(v => Math.Abs((int)v)) / 32768.0;
        Assert.InRange(peak, 0.29, 0.31);
    }

    [Fact]
    public void SilentGapIsFilledButDeliveryJitterIsNot()
    {
        // Packets 0..49 arrive up to 40 ms late; then loopback sends nothing for 500 ms.
        var s = Feed(Tone(96000), k => k < 50 ? (k + 1) * 10 + (k % 2 == 1 ? 40 : 0) : 1000 + (k - 49) * 10);
        // 0.5 s, 0.5 s of zeros, 1.5 s: the track keeps time.
        Assert.InRange(s.Length, 40000, 40040);
        Assert.All(s[8200..15800], v => Assert.InRange((int)v, -2, 2));
        Assert.InRange(Crossings(s, 16000, 40000), 1316, 1324);
    }
}
