/*
 * Runs the program's command-line modes in-process through TestSetup.Run and checks their exit
 * codes and printed output. The modes covered are text formatting from stdin, auto-formatting from
 * timed segments, resampling, echo cancellation and diagnostics. One test launches the built
 * executable as a separate process with its own HOME. Its settings written by one run must be
 * visible to the next, and a broken settings file must fall back to defaults. The remaining tests
 * call Cleaner and WavWriter directly.
 */
using System.Diagnostics;
using Shepot.Core;
using Xunit;

namespace Shepot.Tests;

/// <summary>Служебные режимы на настройках, чистке и WAV; настройки между запусками.</summary>
public class CoreJobTests
{
    /// <summary>
    /// Re-reads Paths.Support on every access, so it follows the current HOME.
    /// </summary>
    static string DataDir => Paths.Support;

    [Fact]
    public void FormatFromStdinAppliesCleanupCorrectionAndMacro()
    {
        // The correction file must be in place before the run so that "проэкт" is replaced. The
        // finally block deletes it again for the other tests.
        File.WriteAllText(Path.Combine(DataDir, "corrections.json"), "{\"проэкт\": \"проект\"}");
        // The original reader is restored in finally. Otherwise later tests would keep reading
        // from this StringReader.
        var was = Console.In;
        // The input holds a bracketed mark, a space before a period, a misspelling and the word
        // "Подпись.", which the expected output shows expanding into a signature block.
        Console.SetIn(new StringReader("Новый проэкт [музыка] готов . Подпись."));
        try
        {
            var (code, output) = TestSetup.Run("--format", "plain");
            Assert.Equal(0, code);
            // StartsWith checks only the start of the signature, not the whole expansion.
            Assert.StartsWith("Новый проект готов.\n\n—\nС уважением,", output);
        }
        finally { Console.SetIn(was); File.Delete(Path.Combine(DataDir, "corrections.json")); }
    }

    [Fact]
    public void AutoFormatTurnsPausesIntoHeadingAndParagraphs()
    {
        var path = Path.Combine(TestSetup.Home, "segs.json");
        // Times are in milliseconds. The first segment is followed by a 1800 ms pause, and the
        // second and third are 1700 ms apart. The expected output turns the short first line into
        // a heading and each later segment into a paragraph.
        File.WriteAllText(path, """
            [{"text":"Итоги недели","start":0,"end":1200},
             {"text":"Мы закончили первую часть работы и отправили отчёт заказчику.","start":3000,"end":6500},
             {"text":"Дальше нужно согласовать сроки второго этапа с командой.","start":8200,"end":11500}]
            """);
        var (code, output) = TestSetup.Run("--auto-format", path);
        Assert.Equal(0, code);
        Assert.Equal("## Итоги недели\n\nМы закончили первую часть работы и отправили отчёт заказчику.\n\n" +
                     "Дальше нужно согласовать сроки второго этапа с командой.", output.TrimEnd());
    }

    [Fact]
    public void ResampleTestTurns48kStereoInto16kMonoKeepingPitch()
    {
        // 96000 interleaved values hold 48000 stereo frames, one second at 48 kHz, with the same
        // sample in both channels.
        var stereo = new short[96000];
        for (int i = 0; i < 48000; i++)
            stereo[2 * i] = stereo[2 * i + 1] = (short)(12000 * Math.Sin(2 * Math.PI * 440 * i / 48000));
        var wav = WavWriter.Data(stereo, 48000);
        // Two channels: channel count, byte rate and block align of the header.
        BitConverter.GetBytes((short)2).CopyTo(wav, 22);
        BitConverter.GetBytes(48000 * 4).CopyTo(wav, 28);
        BitConverter.GetBytes((short)4).CopyTo(wav, 32);
        string input = Path.Combine(TestSetup.Home, "st48.wav"), output = Path.Combine(TestSetup.Home, "out16.wav");
        File.WriteAllBytes(input, wav);

        var (code, text) = TestSetup.Run("--resample-test", input, output);
        Assert.Equal(0, code);
        Assert.Contains("48000 Гц × 2 → 16000 Гц: 48000 →", text);
        var res = File.ReadAllBytes(output);
        // Offset 24 of the header holds the sample rate.
        Assert.Equal(16000, BitConverter.ToInt32(res, 24));
        var samples = WavWriter.Samples(res)!;
        Assert.InRange(samples.Length, 15900, 16100);
        int crossings = 0;
        for (int i = 1; i < samples.Length; i++) if ((samples[i - 1] < 0) != (samples[i] < 0)) crossings++;
        // A 440 Hz tone changes sign about 880 times a second. Halving that recovers the pitch, so
        // a wrong rate would move it out of 435–445.
        Assert.InRange(crossings / 2, 435, 445);
    }

    [Fact]
    public void AecTestRemovesDelayedReferenceFromVoice()
    {
        // A fixed seed makes the noise, and with it the residual check, repeatable.
        var rnd = new Random(1);
        // Six seconds at 16 kHz. 640 samples is a 40 ms echo delay.
        int n = 16000 * 6, delay = 640;
        var reference = new short[n];
        var voice = new double[n];
        var mic = new short[n];
        for (int i = 0; i < n; i++)
        {
            // The two tones switch frequency every 8000 and 5000 samples (0.5 s and 0.3125 s),
            // with noise added on top.
            reference[i] = (short)(6000 * (Math.Sin(2 * Math.PI * (220 + 110 * (i / 8000 % 3)) * i / 16000)
                                           + 0.5 * Math.Sin(2 * Math.PI * (330 + 55 * (i / 5000 % 4)) * i / 16000)
                                           + 0.3 * (rnd.NextDouble() * 2 - 1)));
            // The max(0, sin 2.5 Hz) envelope lets the voice sound for 0.2 s out of every 0.4 s.
            voice[i] = (5000 * Math.Sin(2 * Math.PI * (150 + 40 * Math.Sin(2 * Math.PI * 0.7 * i / 16000)) * i / 16000)
                        + 2500 * Math.Sin(2 * Math.PI * 1200 * i / 16000) + 800 * (rnd.NextDouble() * 2 - 1))
                       * Math.Max(0, Math.Sin(2 * Math.PI * 2.5 * i / 16000));
            // The mic signal is the voice plus the reference scaled by 0.35 and delayed by 40 ms.
            mic[i] = (short)(voice[i] + (i >= delay ? 0.35 * reference[i - delay] : 0));
        }
        string micPath = Path.Combine(TestSetup.Home, "mic.wav"), refPath = Path.Combine(TestSetup.Home, "ref.wav"),
               outPath = Path.Combine(TestSetup.Home, "aec.wav");
        File.WriteAllBytes(micPath, WavWriter.Data(mic, 16000));
        File.WriteAllBytes(refPath, WavWriter.Data(reference, 16000));

        var (code, text) = TestSetup.Run("--aec-test", micPath, refPath, outPath);
        Assert.Equal(0, code);
        Assert.Matches(@"^блоков [1-9]", text);
        var cleaned = WavWriter.Samples(File.ReadAllBytes(outPath))!;
        // RMS difference from the clean voice, sample by sample.
        double Residual(short[] s) => Math.Sqrt(s.Select((v, i) => (v - voice[i]) * (v - voice[i])).Average());
        // The canceller must cut the echo error to under a quarter of the raw mic's error.
        Assert.True(Residual(cleaned) < Residual(mic) / 4);
    }

    [Fact]
    public void DiagPrintsEverySection()
    {
        var (code, text) = TestSetup.Run("--diag");
        Assert.Equal(0, code);
        foreach (var section in new[] { "── Программа", "── Система", "── Распознавание", "── Микрофон", "── Управление", "── журнал (хвост)" })
            Assert.Contains(section, text);
    }

    /// Как после перезапуска: отдельный процесс программы со своей папкой данных.
    static string RunProgram(string home, params string[] args)
    {
        // Starts the built "Shepot" executable from the test output folder, so settings are read
        // from disk just as on a fresh start.
        var psi = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "Shepot")) { RedirectStandardOutput = true };
        foreach (var a in args) psi.ArgumentList.Add(a);
        // Under HOME, the data folder is Library/Application Support/Shepot, as the next test
        // builds it.
        psi.Environment["HOME"] = home;
        using var p = Process.Start(psi)!;
        // Stdout is read to the end before WaitForExit, so a full pipe cannot block the child.
        var output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return output;
    }

    [Fact]
    public void SettingsSurviveRestartAndBrokenFileGivesDefaults()
    {
        var home = Path.Combine(TestSetup.Home, "restart");
        var dir = Path.Combine(home, "Library", "Application Support", "Shepot");
        Directory.CreateDirectory(dir);
        // Invalid JSON. The assertions below expect default settings instead of a failure.
        File.WriteAllText(Path.Combine(dir, "settings.json"), "{ это не json");
        var diag = RunProgram(home, "--diag");
        Assert.Contains("формат markdown; грамотная речь: off", diag);
        Assert.Contains("лицензия принята: ред. 0", diag);

        // HOME is pointed at the restart folder so the new Settings saves there. The finally block
        // restores it for the other tests.
        Environment.SetEnvironmentVariable("HOME", home);
        try
        {
            var s = new Settings { OutputFormat = "plain", SpeechQualityMode = "autoclean" };
            s.PushHistory("первое");
            s.PushHistory("второе");
            // "первое" is pushed twice, but diag then reports two history entries.
            s.PushHistory("первое");
        }
        finally { Environment.SetEnvironmentVariable("HOME", TestSetup.Home); }
        diag = RunProgram(home, "--diag");
        Assert.Contains("формат plain; грамотная речь: autoclean", diag);
        Assert.Contains("История: 2 записей", diag);
        // The saved plain format applies, so the heading comes out as plain text without Markdown.
        Assert.Equal("Итоги", RunProgram(home, "--format", "Заголовок: итоги.").TrimEnd());
    }

    [Fact]
    public void CleanerDropsEveryKindOfMark()
    {
        // Bracketed, parenthesised and starred marks, ♪ and [BLANK_AUDIO] are dropped. Runs of
        // spaces and newlines collapse, and spaces before punctuation go away.
        Assert.Equal("Привет, мир! Как дела?",
            Cleaner.Clean("  [музыка] Привет ,  (смех) мир *вздох* ! ♪ Как\nдела [BLANK_AUDIO] ? "));
        // Input that is only a mark becomes an empty string.
        Assert.Equal("", Cleaner.Clean("[BLANK_AUDIO]"));
    }

    [Fact]
    public void WavSamplesSkipForeignChunksAndRejectNonWav()
    {
        var wav = WavWriter.Data(new short[] { 1, -2, 3 }, 16000);
        // A LIST chunk of 6 bytes between "fmt " and "data".
        var list = new byte[] { (byte)'L', (byte)'I', (byte)'S', (byte)'T', 6, 0, 0, 0, 1, 2, 3, 4, 5, 6 };
        // 36 bytes is the RIFF header (12) plus the 24-byte fmt chunk, so the LIST chunk lands
        // right before "data".
        var withList = wav[..36].Concat(list).Concat(wav[36..]).ToArray();
        Assert.Equal(new short[] { 1, -2, 3 }, WavWriter.Samples(withList));
        Assert.Null(WavWriter.Samples("это не wav-файл"u8.ToArray()));
        var float32 = (byte[])wav.Clone();
        // Offset 20 is the audio format field. Format 3 (IEEE float) must be rejected, just like
        // non-RIFF bytes.
        BitConverter.GetBytes((short)3).CopyTo(float32, 20);
        Assert.Null(WavWriter.Samples(float32));
    }
}
