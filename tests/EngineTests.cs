/*
 * Drives the speech engines and the text advisor against stub executables from the stubs folder,
 * selected through SHEPOT_* environment variables. Each test saves the previous variable values
 * through Env and restores them in finally, deleting any model files it created. Model files are
 * created at their expected sizes without real content, and test audio is a 440 Hz tone on chosen
 * intervals. The tests check state changes, segment timing, errors for missing binaries or models,
 * and that a silent server process is killed.
 */
using System.Text.Json;
using Shepot.Core;
using Xunit;

namespace Shepot.Tests;

/// <summary>Движки распознавания и советник против стоек из stubs/ (нужен python3).</summary>
public class EngineTests
{
    /// <summary>
    /// Resolved once when the class is first used. If no stubs folder exists above the output
    /// directory, type initialisation throws.
    /// </summary>
    internal static readonly string Stubs = FindStubs();

    static string FindStubs()
    {
        // Walks up from the test output directory to the first parent that contains stubs.
        for (var d = new DirectoryInfo(AppContext.BaseDirectory); d != null; d = d.Parent)
            if (Directory.Exists(Path.Combine(d.FullName, "stubs"))) return Path.Combine(d.FullName, "stubs");
        throw new DirectoryNotFoundException("stubs/");
    }

    /// <summary>Ставит переменную окружения и возвращает прежнее значение.</summary>
    static string? Env(string name, string? value)
    {
        // Returns the old value so the finally blocks can put it back, including null.
        var was = Environment.GetEnvironmentVariable(name);
        Environment.SetEnvironmentVariable(name, value);
        return was;
    }

    /// <summary>
    /// SetLength gives the file its full size without writing any content, which is enough for
    /// checks that look only at the file's presence and size.
    /// </summary>
    internal static void Sparse(string path, long size)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        using var f = File.Create(path);
        f.SetLength(size);
    }

    /// <summary>WAV 16 кГц: тон 440 Гц на отрезках (с, с), тишина между ними.</summary>
    static byte[] Tones(double seconds, params (double From, double To)[] tones)
    {
        // Every sample outside the given intervals stays 0, which produces silence.
        var s = new short[(int)(seconds * 16000)];
        foreach (var (from, to) in tones)
            for (int i = (int)(from * 16000); i < (int)(to * 16000); i++)
                s[i] = (short)(8000 * Math.Sin(2 * Math.PI * 440 * i / 16000));
        return WavWriter.Data(s, 16000);
    }

    static string SpeechFile(params string[] lines)
    {
        var path = Path.Combine(TestSetup.Home, "speech.txt");
        File.WriteAllLines(path, lines);
        return path;
    }

    /// <summary>
    /// Polls every 50 ms for up to 15 s. A timeout is not reported here, so the assertion that
    /// follows decides the result.
    /// </summary>
    static void WaitFor(Func<bool> done)
    {
        var until = DateTime.Now.AddSeconds(15);
        while (!done() && DateTime.Now < until) Thread.Sleep(50);
    }

    [Fact]
    public void ParseTestPrintsSegmentsInMsAndNothingWithoutSegments()
    {
        var json = Path.Combine(TestSetup.Home, "server.json");
        // Start and end come in seconds with leading spaces. The expected output shows 1.2 → 1200
        // ms, 4.07 → 4070 ms, and trimmed text.
        File.WriteAllText(json, """{"text":" Раз два. Три.","segments":[{"id":0,"text":" Раз два.","start":1.2,"end":3.4},{"id":1,"text":" Три.","start":3.4,"end":4.07}]}""");
        var (code, output) = TestSetup.Run("--parse-test", json);
        Assert.Equal(0, code);
        Assert.Equal("[1200–3400 мс] «Раз два.»\n[3400–4070 мс] «Три.»", output.TrimEnd().ReplaceLineEndings("\n"));

        File.WriteAllText(json, """{"text":""}""");
        (code, output) = TestSetup.Run("--parse-test", json);
        Assert.Equal(0, code);
        // Without segments, the mode prints nothing and still exits with 0.
        Assert.Equal("", output);
    }

    [Fact]
    public void ParseSegmentsTakesMissingNumbersAsZero()
    {
        // The first segment has no numbers, and the second has a string for end. Both missing and
        // non-numeric values come back as 0, and text is trimmed.
        using var doc = JsonDocument.Parse("""{"segments":[{"text":"  без чисел "},{"start":0.5,"end":"x"}]}""");
        var segs = WhisperServer.ParseSegments(doc.RootElement);
        Assert.Equal(new SpeechSegment("без чисел", 0, 0, 0, 0), segs[0]);
        Assert.Equal(new SpeechSegment("", 500, 0, 0, 0), segs[1]);
    }

    [Fact]
    public async Task WhisperServerStartsTranscribesAndStops()
    {
        var model = ModelManager.Shared.PathFor(ModelCatalog.ById("small"));
        // The model file for "small" gets a size of 466,000,000 bytes.
        Sparse(model, 466_000_000);
        var bin = Env("SHEPOT_WHISPER_BIN", Path.Combine(Stubs, "whisper-server"));
        var speech = Env("SHEPOT_STUB_SPEECH", SpeechFile("Первая фраза.", "Вторая фраза."));
        var server = new WhisperServer();
        try
        {
            server.Start(model, "auto", "Привет.");
            // Starting is left either for Ready or for Failed. The next line requires Ready.
            WaitFor(() => server.Current != WhisperServer.State.Starting);
            Assert.Equal(WhisperServer.State.Ready, server.Current);

            var done = new TaskCompletionSource<(TranscriptionResult R, string? E)>();
            // The tones sit at 0.5–1.5 s and 2.5–3.5 s. The expected segments carry exactly those
            // bounds in milliseconds.
            server.Transcribe(Tones(4, (0.5, 1.5), (2.5, 3.5)), (r, e) => done.SetResult((r, e)));
            var (result, error) = await done.Task.WaitAsync(TimeSpan.FromSeconds(15));
            Assert.Null(error);
            Assert.Equal("Первая фраза. Вторая фраза.", result.Text);
            Assert.Equal(new[] { ("Первая фраза.", 500, 1500), ("Вторая фраза.", 2500, 3500) },
                result.Segments.Select(s => (s.Text, s.StartMs, s.EndMs)));

            // Завершение убитого процесса не превращает Stopped в Failed.
            server.Stop();
            // Gives the killed process time to exit and its exit handling time to run before the
            // state is checked.
            Thread.Sleep(500);
            Assert.Equal(WhisperServer.State.Stopped, server.Current);
        }
        finally
        {
            server.Stop();
            Env("SHEPOT_WHISPER_BIN", bin);
            Env("SHEPOT_STUB_SPEECH", speech);
            File.Delete(model);
        }
    }

    [Fact]
    public void WhisperServerFailsWithoutBinaryAndWhenProcessExits()
    {
        var bin = Env("SHEPOT_WHISPER_BIN", Path.Combine(TestSetup.Home, "no-such-server"));
        var server = new WhisperServer();
        try
        {
            // With a missing binary, Start fails at once, with no wait, and the reason names the
            // path.
            server.Start(Path.Combine(TestSetup.Home, "missing.bin"), "ru", "");
            Assert.Equal(WhisperServer.State.Failed, server.Current);
            Assert.Contains("no-such-server", server.FailureReason);

            // Стойка без файла модели пишет причину в stderr и выходит с кодом 1.
            Env("SHEPOT_WHISPER_BIN", Path.Combine(Stubs, "whisper-server"));
            // Now the binary exists but the model file does not, so the failure arrives
            // asynchronously from the stub's stderr.
            server.Start(Path.Combine(TestSetup.Home, "missing.bin"), "ru", "");
            WaitFor(() => server.Current != WhisperServer.State.Starting);
            Assert.Equal(WhisperServer.State.Failed, server.Current);
            Assert.Contains("failed to open model", server.FailureReason);
        }
        finally
        {
            server.Stop();
            Env("SHEPOT_WHISPER_BIN", bin);
        }
    }

    [Fact]
    public async Task GigaAmTranscribesThroughSherpaAndReportsMissingModelFile()
    {
        var m = ModelCatalog.ById("gigaam-v3");
        var dir = ModelManager.Shared.UserDir(m);
        // The catalogue gives sizes in MB. Each file is created at MB × 1,000,000 bytes.
        for (int i = 0; i < m.Files.Length; i++)
            Sparse(Path.Combine(dir, m.Files[i]), (long)(m.FileSizesMB[i] * 1_000_000));
        var bin = Env("SHEPOT_SHERPA_BIN", Path.Combine(Stubs, "sherpa-onnx-offline"));
        var speech = Env("SHEPOT_STUB_SPEECH", SpeechFile("Привет, это первая фраза.", "Вторая фраза."));
        try
        {
            Task<(TranscriptionResult? R, string? E)> Run()
            {
                var done = new TaskCompletionSource<(TranscriptionResult?, string?)>();
                GigaAmEngine.Shared.Transcribe(Tones(3.5, (0.5, 1.5), (2.2, 3.2)), (r, e) => done.SetResult((r, e)));
                return done.Task.WaitAsync(TimeSpan.FromSeconds(15));
            }
            var (result, error) = await Run();
            Assert.Null(error);
            // Слова разложены по отрезку: последнее слово на 1.25 с и 2.7 с, конец — плюс 240 мс.
            var segs = result!.Segments;
            Assert.Equal(new[] { "Привет, это первая фраза.", "Вторая фраза." }, segs.Select(s => s.Text));
            Assert.Equal(new[] { 500, 2200 }, segs.Select(s => s.StartMs));
            Assert.InRange(segs[0].EndMs, 1489, 1490);
            Assert.InRange(segs[1].EndMs, 2939, 2940);

            // Removing a single model file is enough for the engine to report the whole model as
            // not loaded.
            File.Delete(Path.Combine(dir, "joiner.onnx"));
            (result, error) = await Run();
            Assert.Null(result);
            Assert.Equal("модель GigaAM не загружена", error);
        }
        finally
        {
            Env("SHEPOT_SHERPA_BIN", bin);
            Env("SHEPOT_STUB_SPEECH", speech);
            // Removes the whole model folder, including the sparse files.
            Directory.Delete(dir, true);
        }
    }

    [Fact]
    public void AdvisorTestEditsThroughLlamaServerAndDogNeedsNoModel()
    {
        var bin = Env("SHEPOT_LLAMA_BIN", Path.Combine(Stubs, "llama-server"));
        try
        {
            // The advisor model file does not exist yet, so business mode fails with exit code 1.
            var (code, output) = TestSetup.Run("--advisor-test", "Ну, я, короче, приду завтра.", "5", "business");
            Assert.Equal(1, code);
            Assert.Equal("ОШИБКА: модель советника не загружена", output.Trim());

            (code, output) = TestSetup.Run("--advisor-test", "Привет, как дела?", "5", "dog");
            Assert.Equal(0, code);
            Assert.Contains("ТЕКСТ: " + AdvisorEngine.AnimalTranslate("Привет, как дела?", false), output);

            // A 2 GB sparse file stands in for the model so the stub server can be started.
            Sparse(AdvisorEngine.ModelPath, 2_000_000_000);
            (code, output) = TestSetup.Run("--advisor-test", "Ну, я, короче, приду завтра.", "5", "business");
            Assert.Equal(0, code);
            Assert.Equal("ИИ-ОЦЕНКА: 3 из 5\nТЕКСТ: Я приду завтра.", output.TrimEnd().ReplaceLineEndings("\n"));

            // A server that never answers /health is stopped when the wait ends, not left running.
            var silent = Path.Combine(TestSetup.Home, "silent-llama");
            // The script writes its PID to "<script>.pid" and then execs sleep. Because exec keeps
            // that same PID, the recorded PID is the one that must be killed.
            File.WriteAllText(silent, "#!/bin/sh\necho $$ > \"$0.pid\"\nexec sleep 600\n");
            File.SetUnixFileMode(silent, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            Env("SHEPOT_LLAMA_BIN", silent);
            // Suggest is awaited synchronously. It should time out on the health check and throw
            // AdvisorException.
            var e = Assert.Throws<AdvisorException>(() => AdvisorEngine.Shared.Suggest("Привет.", "business", 5, true).GetAwaiter().GetResult());
            Assert.Contains("советник не отвечает", e.Message);
            // GetProcessById throws ArgumentException when no process has that ID, which shows the
            // silent server was stopped.
            Assert.Throws<ArgumentException>(() => System.Diagnostics.Process.GetProcessById(int.Parse(File.ReadAllText(silent + ".pid"))));
        }
        finally
        {
            Env("SHEPOT_LLAMA_BIN", bin);
            // Deletes the 2 GB file even if an assertion failed.
            File.Delete(AdvisorEngine.ModelPath);
        }
    }
}
