using NAudio.Wave;
using Shepot.Core;

namespace Shepot.Win;

/// <summary>Звуковые сигналы записи: тон строится в коде, играет NAudio, вызов не ждёт звука.</summary>
public static class Beeps
{
    public static void StartCue() => Play((660, 70), (990, 90));    // вверх
    public static void StopCue() => Play((990, 70), (660, 90));     // вниз
    public static void ErrorCue() => Play((220, 140), (165, 200));  // низко

    private static void Play(params (double hz, int ms)[] notes)
    {
        if (!OperatingSystem.IsWindows() || !Settings.Shared.Sounds) return;
        // Opening the device takes a moment, so even that happens off the caller's thread.
        Task.Run(() =>
        {
            try
            {
                const int rate = 44100;
                var pcm = new MemoryStream();
                var w = new BinaryWriter(pcm);
                foreach (var (hz, ms) in notes)
                {
                    int n = rate * ms / 1000;
                    for (int i = 0; i < n; i++)
                    {
                        // 5 ms fade at both ends of each note, or its edges click.
                        double fade = Math.Min(1, Math.Min(i, n - i) / (rate * 0.005));
                        w.Write((short)(Math.Sin(2 * Math.PI * hz * i / rate) * fade * 0.25 * short.MaxValue));
                    }
                }
                pcm.Position = 0;
                var tone = new RawSourceWaveStream(pcm, new WaveFormat(rate, 16, 1));
                var output = new WaveOutEvent();
                output.PlaybackStopped += (_, _) => { output.Dispose(); tone.Dispose(); };
                output.Init(tone);
                output.Play();
            }
            catch (Exception e) { Log.Info("Звуковой сигнал не прозвучал: " + e.Message); }
        });
    }
}
