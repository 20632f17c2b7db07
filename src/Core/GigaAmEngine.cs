/*
 * Transcribes a WAV by writing it to a temp file, running the sherpa-onnx command-line binary on
 * it with the GigaAM model files, and parsing the JSON line it prints. Transcribe moves the
 * blocking work of Run onto a pool task and reports either a result or an error message through
 * one callback. Segments turns the per-token timestamps from that JSON into phrase segments split
 * at pauses. The model folder and its presence check come from ModelManager, so the model must be
 * downloaded or bundled first.
 */
using System.Diagnostics;
using System.Text.Json;
using Avalonia.Threading;

namespace Shepot.Core;

/// <summary>
/// GigaAM-v3 (Сбер): русская модель распознавания, int8-ONNX, работает через sherpa-onnx.
///
/// Движок — отдельный exe (engines/sherpa/), как whisper-cli: модель грузится при
/// каждом запуске процесса и освобождается вместе с ним. JSON на stdout — с таймкодами
/// каждого токена; границы говора выводятся по паузам.
/// </summary>
public sealed class GigaAmEngine
{
    public static readonly GigaAmEngine Shared = new();

    /// <summary>Путь к бинарю sherpa-onnx-offline (переопределяется переменной
    /// окружения SHEPOT_SHERPA_BIN; по умолчанию — из комплекта приложения).</summary>
    public static string BinaryPath =>
        Environment.GetEnvironmentVariable("SHEPOT_SHERPA_BIN") is { Length: > 0 } env
            ? env
            : Path.Combine(Paths.EnginesDir, "sherpa", "sherpa-onnx-offline.exe");

    /// <summary>Распознать WAV (16 кГц mono PCM16, как пишет Recorder). Работает в фоновом
    /// потоке, completion вызывается там же. Исключений не бросает: ошибка возвращается
    /// через completion.</summary>
    public void Transcribe(byte[] wav, Action<TranscriptionResult?, string?> completion)
    {
        // The completion runs on a pool thread, so callers that touch UI must dispatch it
        // themselves.
        Task.Run(() =>
        {
            try { completion(Run(wav), null); }
            catch (Exception ex) { completion(null, ex.Message); }
        });
    }

    TranscriptionResult Run(byte[] wav)
    {
        var m = ModelCatalog.ById("gigaam-v3");
        // The folder is the user's copy when complete, else the bundled one; the process is
        // started only after both the model check and the binary check pass.
        var dir = ModelManager.Shared.GigaAmDir(m);
        if (!ModelManager.Shared.IsDownloaded(m)) throw new Exception("модель GigaAM не загружена");
        if (!File.Exists(BinaryPath)) throw new Exception("в комплекте нет sherpa-onnx (переустановите приложение)");

        // A unique temp name keeps concurrent transcriptions apart, and the finally block removes
        // the file on success and on failure.
        var tmp = Path.Combine(Path.GetTempPath(), $"shepot-gigaam-{Guid.NewGuid()}.wav");
        File.WriteAllBytes(tmp, wav);
        try
        {
            var psi = new ProcessStartInfo
            {
                FileName = BinaryPath,
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = System.Text.Encoding.UTF8,
            };
            psi.ArgumentList.Add($"--encoder={Path.Combine(dir, "encoder.int8.onnx")}");
            psi.ArgumentList.Add($"--decoder={Path.Combine(dir, "decoder.onnx")}");
            psi.ArgumentList.Add($"--joiner={Path.Combine(dir, "joiner.onnx")}");
            psi.ArgumentList.Add($"--tokens={Path.Combine(dir, "tokens.txt")}");
            psi.ArgumentList.Add("--model-type=nemo_transducer");
            // Two cores are left free, but the thread count never drops below four: 8 cores give
            // 6, and 4 cores give 4.
            psi.ArgumentList.Add($"--num-threads={Math.Max(4, Environment.ProcessorCount - 2)}");
            psi.ArgumentList.Add(tmp);

            var proc = Process.Start(psi) ?? throw new Exception("не удалось запустить sherpa-onnx");
            using (proc)
            {
                // Stderr is drained asynchronously and discarded so the child cannot stall on a
                // full stderr pipe while stdout is being read to the end.
                proc.ErrorDataReceived += (_, _) => { };
                proc.BeginErrorReadLine();
                // JSON — на stdout; читаем целиком до выхода процесса.
                var stdout = proc.StandardOutput.ReadToEnd();
                // On the three-minute timeout the whole process tree is killed before the error is
                // raised.
                if (!proc.WaitForExit(180_000))
                {
                    try { proc.Kill(true); } catch { }
                    throw new Exception("sherpa-onnx завис и был остановлен");
                }
                if (proc.ExitCode != 0) throw new Exception($"sherpa-onnx завершился с кодом {proc.ExitCode}");

                // Only the first stdout line containing a quoted text key is parsed, so other
                // printed lines are ignored; having no such line is an error.
                using var doc = JsonDocument.Parse(
                    stdout.Split('\n').FirstOrDefault(l => l.Contains("\"text\""))
                        ?? throw new Exception("не удалось разобрать ответ sherpa-onnx"));
                var root = doc.RootElement;
                var text = root.TryGetProperty("text", out var tEl) ? tEl.GetString() ?? "" : null;
                if (text == null) throw new Exception("не удалось разобрать ответ sherpa-onnx");

                var tokens = new List<string>();
                var timestamps = new List<double>();
                // Missing or non-array tokens or timestamps leave these lists empty, and Segments
                // then returns no segments.
                if (root.TryGetProperty("tokens", out var tok) && tok.ValueKind == JsonValueKind.Array)
                    foreach (var tk in tok.EnumerateArray()) tokens.Add(tk.GetString() ?? "");
                if (root.TryGetProperty("timestamps", out var ts) && ts.ValueKind == JsonValueKind.Array)
                    foreach (var tm in ts.EnumerateArray()) timestamps.Add(tm.GetDouble());

                return new TranscriptionResult(text, Segments(tokens, timestamps));
            }
        }
        finally
        {
            try { File.Delete(tmp); } catch { }
        }
    }

    /// <summary>Границы говора по паузе ≥600 мс перед токеном, начинающим слово;
    /// конец сегмента = таймкод последнего токена + 240 мс.</summary>
    public static List<SpeechSegment> Segments(List<string> tokens, List<double> timestamps, double gapMs = 600)
    {
        var segments = new List<SpeechSegment>();
        // Timestamps are in seconds and segment bounds are stored in whole milliseconds;
        // mismatched or empty lists give no segments.
        if (tokens.Count != timestamps.Count || tokens.Count == 0) return segments;
        var current = new System.Text.StringBuilder();
        var currentStart = timestamps[0];
        void Flush(double endTs)
        {
            var t = current.ToString().Trim();
            if (t.Length > 0)
                segments.Add(new SpeechSegment(t, (int)(currentStart * 1000), (int)(endTs * 1000), 0, 0));
            current.Clear();
        }
        // Хвост после последнего токена сегмента.
        const double PadMs = 240;
        var prevTs = timestamps[0];
        for (var i = 0; i < tokens.Count; i++)
        {
            var ts = timestamps[i];
            // A split happens only at a token with a leading space, meaning a word start, after a
            // pause of at least gapMs with text already collected. Example: tokens ' hel', 'lo', '
            // world' at 0.0, 0.2 and 1.0 s give an 800 ms gap, so 'hello' becomes 0..440 ms and
            // 'world' becomes 1000..1240 ms.
            if (i > 0 && (ts - prevTs) * 1000 >= gapMs && current.Length > 0 && tokens[i].StartsWith(" "))
            {
                Flush(prevTs + PadMs / 1000);
                currentStart = ts;
            }
            current.Append(tokens[i]);
            prevTs = ts;
        }
        Flush(prevTs + PadMs / 1000);
        return segments;
    }
}
