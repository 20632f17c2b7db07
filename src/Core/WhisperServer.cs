/*
 * Runs a whisper-server child process on a loopback port and sends recordings to it over HTTP.
 * Start first calls Kill, which ends any previous process and bumps a generation counter. It then
 * launches the server and polls /health in the background until it answers 200. The Exited handler
 * and the poller report through SetState, which drops reports from generations that have been
 * superseded. Transcribe posts WAV bytes to the port recorded by Start and hands back text and
 * segments through a callback.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text.Json;

namespace Shepot.Core;

/// <summary>
/// Модели Whisper распознаёт whisper.cpp в режиме HTTP-сервера (whisper-server, в комплекте):
/// один процесс в фоне, модель грузится один раз, каждая запись уходит на POST /inference.
/// </summary>
public sealed class WhisperServer
{
    public enum State { Stopped, Starting, Ready, Failed }

    public State Current { get; private set; } = State.Stopped;
    public event Action<State>? OnState;
    public string FailureReason { get; private set; } = "";

    public static string BinaryPath
    {
        get
        {
            // When the environment variable is set and non-empty, it overrides the bundled path
            // under the engines folder.
            var env = Environment.GetEnvironmentVariable("SHEPOT_WHISPER_BIN");
            if (!string.IsNullOrEmpty(env)) return env;
            string name = OperatingSystem.IsWindows() ? "whisper-server.exe" : "whisper-server";
            return Path.Combine(Paths.EnginesDir, "whisper", name);
        }
    }

    private Process? _process;
    /// <summary>
    /// Kill resets this to 0; Transcribe reads it once when called, so a later restart does not
    /// redirect a request that is already in flight.
    /// </summary>
    private int _port;
    /// <summary>
    /// Each Kill increments this; Start captures the value, and each of its callbacks carries it,
    /// so a replaced process cannot change Current.
    /// </summary>
    private int _generation;
    private readonly object _gate = new();
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromMinutes(5) };

    /// <summary>Состояние меняет только текущее поколение: старый процесс, который Stop или
    /// новый Start уже заменили, ничего не трогает.</summary>
    private void SetState(int gen, State s, string reason = "")
    {
        lock (_gate)
        {
            if (gen != _generation) return;
            Current = s; FailureReason = reason;
        }
        // The event is raised after the lock is released, so a slow handler does not hold _gate.
        OnState?.Invoke(s);
    }

    public void Start(string modelPath, string language, string prompt)
    {
        int gen = Kill();
        // A missing binary fails this generation at once, and no process or poll is started.
        if (!File.Exists(BinaryPath)) { SetState(gen, State.Failed, "нет whisper-server: " + BinaryPath); return; }
        int port = _port = FreePort();
        var psi = new ProcessStartInfo
        {
            FileName = BinaryPath, UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardOutput = true, RedirectStandardError = true,
        };
        psi.ArgumentList.Add("-m"); psi.ArgumentList.Add(modelPath);
        psi.ArgumentList.Add("--host"); psi.ArgumentList.Add("127.0.0.1");
        psi.ArgumentList.Add("--port"); psi.ArgumentList.Add(port.ToString());
        psi.ArgumentList.Add("-l"); psi.ArgumentList.Add(language);
        psi.ArgumentList.Add("--prompt"); psi.ArgumentList.Add(prompt);
        // The thread count is the processor count minus two, but never below four: 6 on 8 cores, 4
        // on 4 cores.
        psi.ArgumentList.Add("-t"); psi.ArgumentList.Add(Math.Max(4, Environment.ProcessorCount - 2).ToString());

        var p = new Process { StartInfo = psi, EnableRaisingEvents = true };
        // Последняя строка stderr — причина, если процесс завершится сам.
        string lastError = "";
        // Stdout is redirected and must still be drained; the empty handler keeps its pipe from
        // filling and stalling the server.
        p.OutputDataReceived += (_, __) => { };
        p.ErrorDataReceived += (_, e) =>
        {
            if (string.IsNullOrWhiteSpace(e.Data)) return;
            lastError = e.Data.Trim();
            Log.Info("whisper-server: " + lastError);
        };
        // This also fires after Kill, but by then the generation has moved on, so SetState ignores
        // the Failed report.
        p.Exited += (_, _) =>
        {
            // WaitForExit() without a timeout also waits for stderr to be read to the end.
            try { p.WaitForExit(); } catch { }
            SetState(gen, State.Failed, "whisper-server завершился" + (lastError.Length > 0 ? ": " + lastError : ""));
        };
        SetState(gen, State.Starting);
        try { p.Start(); }
        catch (Exception e) { SetState(gen, State.Failed, e.Message); return; }
        p.BeginOutputReadLine(); p.BeginErrorReadLine();
        _process = p;
        Log.Info($"whisper-server запущен, порт {port}, модель {Path.GetFileName(modelPath)}");

        _ = Task.Run(async () =>
        {
            // Up to 200 polls, each a 300 ms pause plus at most 2 s, so the model gets at least a
            // minute to load; whisper-server answers 503 while it loads.
            for (int attempt = 0; attempt < 200; attempt++)
            {
                // The poll stops quietly once a newer Start or Stop has taken over or the process
                // has died; the Exited handler reports the death.
                if (gen != _generation || p.HasExited) return;
                try
                {
                    using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(2));
                    using var r = await _http.GetAsync($"http://127.0.0.1:{port}/health", cts.Token);
                    // Any other status, such as 503 while the model loads, a timeout or a refused
                    // connection, leads to another poll after 300 ms.
                    if (r.StatusCode == HttpStatusCode.OK) { SetState(gen, State.Ready); return; }
                }
                catch { }
                await Task.Delay(300);
            }
            // After 200 polls the generation is marked Failed, but the process is left running.
            SetState(gen, State.Failed, "whisper-server не отвечает");
        });
    }

    /// <summary>Новое поколение и остановка процесса; возвращает это поколение.</summary>
    private int Kill()
    {
        int gen;
        // Incrementing under the lock makes every callback of the previous start stale before its
        // process is killed.
        lock (_gate) gen = ++_generation;
        if (_process != null)
        {
            // The whole tree is killed; an exception, for example from a process that already
            // exited, is ignored.
            try { _process.Kill(entireProcessTree: true); } catch { }
            _process = null;
        }
        _port = 0;
        return gen;
    }

    public void Stop() => SetState(Kill(), State.Stopped);

    /// <summary>Распознать WAV в фоновом потоке. Исключений не бросает: ошибка приходит
    /// строкой в completion.</summary>
    public void Transcribe(byte[] wav, Action<TranscriptionResult, string?> completion)
    {
        int port = _port;
        Task.Run(async () =>
        {
            TranscriptionResult? result = null;
            string? error = null;
            try
            {
                using var form = new MultipartFormDataContent();
                var file = new ByteArrayContent(wav);
                file.Headers.ContentType = new MediaTypeHeaderValue("audio/wav");
                form.Add(file, "file", "audio.wav");
                // verbose_json asks for per-segment timings and scores, which ParseSegments reads;
                // temperature 0 asks for deterministic decoding.
                form.Add(new StringContent("verbose_json"), "response_format");
                form.Add(new StringContent("0"), "temperature");
                using var resp = await _http.PostAsync($"http://127.0.0.1:{port}/inference", form);
                string body = await resp.Content.ReadAsStringAsync();
                if (!resp.IsSuccessStatusCode) throw new Exception($"HTTP {(int)resp.StatusCode}: {body}");
                using var doc = JsonDocument.Parse(body);
                var root = doc.RootElement;
                string text = root.TryGetProperty("text", out var t) ? t.GetString() ?? "" : "";
                result = new TranscriptionResult(text.Trim(), ParseSegments(root));
            }
            catch (Exception e) { error = "whisper-server: " + e.Message; }
            // On failure the callback still receives an empty result together with the error text,
            // so the result it gets is never null.
            completion(result ?? new TranscriptionResult("", new()), error);
        });
    }

    /// <summary>Сегменты ответа verbose_json: время в секундах → мс; нет числа — 0.</summary>
    public static List<SpeechSegment> ParseSegments(JsonElement root)
    {
        var list = new List<SpeechSegment>();
        if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("segments", out var segs)
            || segs.ValueKind != JsonValueKind.Array) return list;
        foreach (var s in segs.EnumerateArray())
        {
            // A missing or non-numeric field becomes 0; a start of 1.2346 s becomes 1235 ms after
            // rounding.
            double Num(string name) => s.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetDouble() : 0;
            string text = s.TryGetProperty("text", out var t) && t.ValueKind == JsonValueKind.String ? t.GetString()!.Trim() : "";
            list.Add(new SpeechSegment(text, (int)Math.Round(Num("start") * 1000), (int)Math.Round(Num("end") * 1000),
                Num("no_speech_prob"), Num("avg_logprob")));
        }
        return list;
    }

    public static int FreePort()
    {
        // Binding to port 0 lets the OS choose an unused loopback port, which is read back and
        // then released.
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    public static void KillStrays()
    {
        // Every failure here is swallowed, so the method does not throw.
        try
        {
            string exe = Path.GetFullPath(BinaryPath);
            foreach (var p in Process.GetProcessesByName("whisper-server"))
            {
                // Only copies of this exact binary are killed; access errors are swallowed per process.
                try { if (string.Equals(Path.GetFullPath(p.MainModule?.FileName ?? ""), exe, StringComparison.OrdinalIgnoreCase)) p.Kill(true); } catch { }
            }
        }
        catch { }
    }
}
