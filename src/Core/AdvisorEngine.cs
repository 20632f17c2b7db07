/*
 * Manages a local text-restyling model: it downloads the model file, runs llama-server as a child
 * process on a loopback port, sends one chat-completion request per phrase and parses the two-line
 * reply into an Advice. Callers go through Suggest, which checks settings and files, starts the
 * server on demand through StartServerIfNeeded, posts the prompt built by UserPrompt and hands the
 * reply to ParseAdvice. Each Suggest call re-arms a 300 s idle timer whose callback calls
 * Shutdown. All state changes pass through SetState. A generation counter, shared by startup, the
 * Exited handler and Shutdown, lets stale processes and polling loops see that they are out of
 * date.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Shepot.Core;

/// <summary>
/// Мозг «Советника стиля»: локальная языковая модель для исправления текста под стиль.
/// Модель (Qwen3-4B-Instruct-2507, Q4_K_M, ~2.4 ГБ) загружается с
/// Hugging Face (зеркало hf-mirror.com), обслуживается движком
/// llama.cpp (llama-server, поставляется в комплекте), который работает локально в фоне
/// и по протоколу OpenAI-compatible API: POST /v1/chat/completions.
/// </summary>
public sealed class AdvisorEngine
{
    /// <summary>
    /// Lifecycle seen by the UI: NoModel or Idle when no server runs, Downloading while the file is
    /// fetched, Starting until /health answers, Ready while the server serves, Failed with a reason
    /// in FailureReason.
    /// </summary>
    public enum Status { NoModel, Downloading, Idle, Starting, Ready, Failed }

    public Status Current { get; private set; } = Status.NoModel;
    /// <summary>
    /// Raised synchronously on whichever thread calls SetState: the download task, the process
    /// Exited callback, the idle timer or the caller of Suggest. Handlers that touch UI must
    /// marshal themselves.
    /// </summary>
    public event Action? OnState;
    /// <summary>
    /// Fraction 0..1, updated only during a download and only about every 4 MB, so handlers see
    /// coarse steps.
    /// </summary>
    public double DownloadProgress { get; private set; }
    public string? FailureReason { get; private set; }

    /// <summary>
    /// Single process-wide instance; the server process, port and timer are instance state, so a
    /// second instance would start its own server.
    /// </summary>
    public static readonly AdvisorEngine Shared = new();

    public const string ModelFile = "Qwen3-4B-Instruct-2507-Q4_K_M.gguf";
    public const string ModelRepo = "unsloth/Qwen3-4B-Instruct-2507-GGUF";
    public const int ModelSizeMB = 2400;
    public const string ModelTitle = "Qwen3-4B";

    public static string ModelDir => Path.Combine(Paths.Models, "advisor");
    public static string ModelPath => Path.Combine(ModelDir, ModelFile);
    public bool ModelDownloaded
    {
        // Presence alone is not enough: a file of 1,920,000,000 bytes or less, such as a leftover
        // from an interrupted copy, counts as not downloaded.
        get { var f = new FileInfo(ModelPath); return f.Exists && f.Length > 1_920_000_000L; }
    }
    /// <summary>
    /// Every transition clears FailureReason unless a reason is given, and always fires OnState,
    /// even when the status has not changed; download progress relies on this.
    /// </summary>
    private void SetState(Status s, string reason = "") { Current = s; FailureReason = reason; OnState?.Invoke(); }

    public void DownloadModel()
    {
        // A second call while a download runs is ignored, so only one background task ever writes
        // the .part file.
        if (Current == Status.Downloading) return;
        if (ModelDownloaded) { SetState(Status.Idle); return; }
        DownloadProgress = 0;
        SetState(Status.Downloading);
        // Fire-and-forget: the result is reported only through state changes, and
        // DownloadModelAsync never throws because it catches per attempt.
        _ = Task.Run(DownloadModelAsync);
    }

    private async Task DownloadModelAsync()
    {
        Directory.CreateDirectory(ModelDir);
        Exception? firstError = null;
        // Two attempts in fixed order: the main host first, then the mirror. The first attempt
        // that succeeds returns; the error kept for the report is the one from the main host.
        foreach (bool mirror in new[] { false, true })
        {
            // HF может быть заблокирован — быстро переходим на зеркало
            string host = mirror ? "https://hf-mirror.com" : "https://huggingface.co";
            string url = $"{host}/{ModelRepo}/resolve/main/{ModelFile}";
            Log.Info("Советник: загрузка модели из " + host);
            try
            {
                using var resp = await _dl.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
                if (resp.StatusCode != HttpStatusCode.OK)
                    throw new Exception($"HTTP {(int)resp.StatusCode}");
                // Without Content-Length the progress divides by the nominal ModelSizeMB; for
                // example, 1,200,000,000 bytes received of 2,400,000,000 expected gives 0.5.
                long expected = resp.Content.Headers.ContentLength ?? ModelSizeMB * 1_000_000L;
                // Data goes to a .part file and is renamed only after the size check, so ModelPath
                // never holds a half-written file.
                string tmp = ModelPath + ".part";
                await using (var src = await resp.Content.ReadAsStreamAsync())
                await using (var dst = File.Create(tmp))
                {
                    var buf = new byte[65536];
                    long got = 0, lastReport = 0;
                    int n;
                    while ((n = await src.ReadAsync(buf)) > 0)
                    {
                        await dst.WriteAsync(buf.AsMemory(0, n));
                        got += n;
                        // Throttles UI updates to one per ~4 MB instead of one per 64 KB buffer.
                        if (got - lastReport > 4_000_000)
                        {
                            lastReport = got;
                            // Math.Max guards against a Content-Length of 0; Math.Min caps
                            // progress at 1 when the server sends more than it announced.
                            DownloadProgress = Math.Min(1, (double)got / Math.Max(expected, 1));
                            SetState(Status.Downloading);
                        }
                    }
                }
                // A transfer that ended early without an exception is caught here; the partial
                // file is removed and the mirror gets its turn.
                if (new FileInfo(tmp).Length <= 900_000_000L)
                { File.Delete(tmp); throw new Exception("файл модели неполный"); }
                // File.Move without overwrite fails if the target exists, so an older copy is
                // removed first.
                if (File.Exists(ModelPath)) File.Delete(ModelPath);
                File.Move(tmp, ModelPath);
                Log.Info($"Советник: модель загружена ({new FileInfo(ModelPath).Length} байт)");
                SetState(Status.Idle);
                return;   // успех
            }
            catch (Exception e)
            {
                // ??= keeps the main host's error, so the failure message names the first cause,
                // not the mirror's.
                firstError ??= e;
                if (!mirror) Log.Info("Советник: HF недоступен (" + e.Message + ") — пробую зеркало");
            }
        }
        // Reached only when both hosts failed.
        SetState(Status.Failed, "не удалось загрузить модель: " + (firstError?.Message ?? "?"));
    }

    /// <summary>
    /// The server is stopped first because it holds the model file open; the delete error is
    /// swallowed and the final state comes from what is actually on disk.
    /// </summary>
    public void DeleteModel()
    {
        Shutdown();
        try { if (File.Exists(ModelPath)) File.Delete(ModelPath); } catch { }
        // If the delete failed and a full file remains, the state goes back to Idle rather than
        // NoModel.
        SetState(ModelDownloaded ? Status.Idle : Status.NoModel);
    }

    // ---- Процесс llama-server ----

    public static string BinaryPath
    {
        get
        {
            // The SHEPOT_LLAMA_BIN environment variable overrides the bundled binary location; an
            // empty value is treated as unset.
            var env = Environment.GetEnvironmentVariable("SHEPOT_LLAMA_BIN");
            if (!string.IsNullOrEmpty(env)) return env;
            string name = OperatingSystem.IsWindows() ? "llama-server.exe" : "llama-server";
            return Path.Combine(Paths.EnginesDir, "llama", name);
        }
    }
    public static bool BinaryAvailable => File.Exists(BinaryPath);

    /// <summary>
    /// _process, _port and _idleTimer belong to the currently running server; Shutdown resets all
    /// three.
    /// </summary>
    private Process? _process;
    private int _port;
    /// <summary>
    /// Incremented on every start and every Shutdown; closures capture the value current when they
    /// were created and compare it to detect that they are stale.
    /// </summary>
    private int _generation;
    private Timer? _idleTimer;
    /// <summary>
    /// Separate clients: completion requests give up after 120 s, while the model download may take
    /// up to 30 minutes.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(120) };
    private readonly HttpClient _dl = new() { Timeout = TimeSpan.FromMinutes(30) };
    /// <summary>
    /// Serializes server startup so that concurrent Suggest calls cannot launch two processes.
    /// </summary>
    private readonly SemaphoreSlim _startGate = new(1, 1);

    /// <summary>
    /// Returns true when a live, healthy server is ready. Returns false when the model or binary is
    /// missing, when startup fails, or when Shutdown intervened; the last two also set Failed or
    /// the Shutdown state.
    /// </summary>
    private async Task<bool> StartServerIfNeeded()
    {
        // Fast path without the gate; it is checked again after waiting, because another caller
        // may have finished starting the server meanwhile.
        if (Current == Status.Ready && _process is { HasExited: false }) return true;
        await _startGate.WaitAsync();
        try
        {
            if (Current == Status.Ready && _process is { HasExited: false }) return true;
            if (!ModelDownloaded || !BinaryAvailable) return false;

            // The new generation makes any earlier Exited handler or polling loop harmless.
            _generation++;
            int gen = _generation;
            _port = WhisperServer.FreePort();
            var psi = new ProcessStartInfo
            {
                FileName = BinaryPath, UseShellExecute = false, CreateNoWindow = true,
                RedirectStandardOutput = true, RedirectStandardError = true,
            };
            psi.ArgumentList.Add("-m"); psi.ArgumentList.Add(ModelPath);
            psi.ArgumentList.Add("--host"); psi.ArgumentList.Add("127.0.0.1");
            psi.ArgumentList.Add("--port"); psi.ArgumentList.Add(_port.ToString());
            // Context of 2048 tokens, all layers offloaded with -ngl 99, and threads = max(4,
            // cores − 2): 8 cores give 6 threads, 4 cores give 4.
            psi.ArgumentList.Add("-c"); psi.ArgumentList.Add("2048");
            psi.ArgumentList.Add("-t"); psi.ArgumentList.Add(Math.Max(4, Environment.ProcessorCount - 2).ToString());
            psi.ArgumentList.Add("-ngl"); psi.ArgumentList.Add("99");
            psi.ArgumentList.Add("--jinja");

            var p = new Process { StartInfo = psi, EnableRaisingEvents = true };
            // Stdout is redirected and read but discarded; stderr lines go to the advisor log.
            p.OutputDataReceived += (_, __) => { };
            p.ErrorDataReceived += (_, e) => { if (e.Data != null) Log.Advisor(e.Data); };
            p.Exited += (_, _) =>
            {
                // An exit caused by Shutdown or by a newer start has a stale gen and is ignored,
                // so only an unexpected crash reports Failed.
                if (gen != _generation) return;
                SetState(Status.Failed, "советник завершился");
            };
            SetState(Status.Starting);
            try { p.Start(); }
            catch (Exception e) { SetState(Status.Failed, e.Message); return false; }
            p.BeginOutputReadLine(); p.BeginErrorReadLine();
            _process = p;
            Log.Info($"Советник: llama-server запущен, порт {_port}");

            // Up to 201 probes, each with a 2 s timeout followed by a 300 ms pause; if every probe
            // fails at once this waits about 60 s, and longer when probes hang.
            for (int attempt = 0; attempt <= 200; attempt++)
            {
                // Shutdown during startup bumps the generation; the loop then stops without
                // touching the state Shutdown already set.
                if (gen != _generation) return false;
                try
                {
                    using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(2));
                    var r = await _http.GetStringAsync($"http://127.0.0.1:{_port}/health", cts.Token);
                    if (r.Contains("ok"))
                    {
                        SetState(Status.Ready);
                        return true;
                    }
                }
                catch { }
                await Task.Delay(300);
            }
            // The server that never answered is stopped, so the next call does not start a second one
            // beside it.
            Shutdown();
            SetState(Status.Failed, "советник не отвечает");
            return false;
        }
        finally { _startGate.Release(); }
    }

    /// <summary>
    /// Safe to call with no server running. It cancels the idle timer, kills the process tree, and
    /// sets the state to Idle or NoModel according to the model file.
    /// </summary>
    public void Shutdown()
    {
        // Invalidates the captured generation of the running process, so its Exited event does not
        // report Failed.
        _generation++;
        _idleTimer?.Dispose(); _idleTimer = null;
        if (_process != null)
        {
            // Waiting for the exit releases the model file before DeleteModel removes it.
            try { _process.Kill(entireProcessTree: true); _process.WaitForExit(5000); } catch { }
            _process.Dispose();
            _process = null;
        }
        // Port 0 marks that no server is bound.
        _port = 0;
        SetState(ModelDownloaded ? Status.Idle : Status.NoModel);
    }

    private void ScheduleIdleShutdown()
    {
        // при простое 5 минут — выгружаем модель из памяти
        _idleTimer?.Dispose();
        // Each request resets the timer, so the server stops 300 s after the last Suggest call ends.
        _idleTimer = new Timer(_ =>
        {
            Log.Info("Советник: остановлен по простою");
            Shutdown();
        }, null, TimeSpan.FromSeconds(300), Timeout.InfiniteTimeSpan);
    }

    /// <summary>
    /// Kills llama-server processes left over from an earlier run, matched by the full path of
    /// their executable, so other copies of llama-server elsewhere are left alone. Processes whose
    /// module path cannot be read are skipped.
    /// </summary>
    public static void KillStrays()
    {
        try
        {
            string exe = Path.GetFullPath(BinaryPath);
            foreach (var p in Process.GetProcessesByName("llama-server"))
            {
                try { if (string.Equals(Path.GetFullPath(p.MainModule?.FileName ?? ""), exe, StringComparison.OrdinalIgnoreCase)) p.Kill(true); } catch { }
            }
        }
        catch { }
    }

    // ---- Подсказка ----

    public sealed class Advice
    {
        /// <summary>1..5 — насколько фраза уже соответствует стилю; null — не оценено.</summary>
        public int? Score;
        public string Text = null!;
        /// <summary>Модель вместо стилизации ответила отказом/мета-комментарием — фразу трогать нельзя.</summary>
        public bool Refused;
    }

    public const string SystemPrompt = "Ты — опытный редактор русского языка. Отвечай строго в заданном формате, без пояснений.";

    /// <summary>
    /// Maps a style key to the prompt line describing it; any key not listed, including null-free
    /// unknown values, falls back to the author's natural style.
    /// </summary>
    public static string StyleInstruction(string style) => style switch
    {
        "simple" =>
            "Целевой стиль: простая и ясная речь — короткие предложения, обычные слова, без канцелярита.",
        "business" =>
            "Целевой стиль: деловая речь — вежливо, чётко, профессионально, без просторечий.",
        "legal" =>
            "Целевой стиль: юридически аккуратная речь — точные однозначные формулировки, официально-деловой тон.",
        "kids" =>
            "Целевой стиль: простое дружелюбное объяснение, понятное ребёнку, тёплый тон.",
        "gopnik" =>
            "Целевой стиль (шуточный): дворовый гопник с раёна. ПЕРЕСКАЖИ фразу целиком его словами — " +
            "замени лексику и обороты, перестрой предложения; жаргон должен быть вплетён внутрь фразы, " +
            "а не приклеен в начало или конец. Не оставляй исходные предложения нетронутыми. " +
            "Словарь: «слышь», «братан», «по-братски», «чё почём», «в натуре», «короче», «нормас», " +
            "«зырь», «скинуть», «забить стрелку» (назначить встречу), «перетереть» (обсудить), «тема», «движ». " +
            "Каждое словечко используй строго по его значению в скобках и согласуй грамматически с фразой. " +
            "Пример: «Добрый день! Отправляю отчёт, завтра обсудим оплату.» → " +
            "«Здарова! Слышь, скидываю тебе отчёт, завтра перетрём за оплату, по-братски.» " +
            "Развязный, но добродушный тон. Строго без мата и оскорблений. Смысл сохрани полностью.",
        "zek" =>
            "Целевой стиль (шуточный): бывалый сиделец степенно травит байку. ПЕРЕСКАЖИ фразу целиком его языком — " +
            "замени лексику и обороты, перестрой предложения; феня должна быть вплетена внутрь, а не приклеена по краям. " +
            "Не оставляй исходные предложения нетронутыми. " +
            "Словарь лёгкой фени: «начальник» (обращение), «в натуре», «по понятиям» (по правилам), «братва», " +
            "«малява» (письмо, сообщение), «перетереть» (обсудить), «базар» (разговор), «козырный» (отличный), " +
            "«чифирнуть» (попить чайку — только про чай, не про дела). " +
            "Каждое словечко используй строго по его значению в скобках и согласуй грамматически с фразой; " +
            "не подставляй словечки туда, где их смысл не подходит. " +
            "Пример: «Добрый день! Отправляю отчёт, завтра обсудим оплату.» →" +
            "«Здорово, начальник. Малява с отчётом уже уходит, а завтра перетрём базар за оплату — всё по понятиям.» " +
            "Строго без мата, без любых угроз и давления, без романтизации преступлений. Смысл сохрани полностью.",
        _ => "Целевой стиль: естественная речь автора — сохраняй его манеру и разговорный тон.",
    };

    /// <summary>
    /// Buckets the 0–10 slider: 0–3 minimal, 4–6 moderate, 7–9 high. Every value of 10 or more gets
    /// the fixed "10 из 10" text, so 12 is reported as 10. For example, 5 gives the moderate line
    /// with "5 из 10".
    /// </summary>
    public static string IntensityInstruction(int i)
    {
        if (i < 4) return $"Степень вмешательства {i} из 10 — минимальная: исправляй только явные ошибки и слова-паразиты, формулировки автора сохраняй почти дословно.";
        if (i < 7) return $"Степень вмешательства {i} из 10 — умеренная: поправь порядок слов и пунктуацию, разбей слишком длинные предложения, сохраняя манеру автора.";
        if (i < 10) return $"Степень вмешательства {i} из 10 — высокая: свободно перефразируй ради ясности и целевого стиля, сохраняя смысл.";
        return "Степень вмешательства 10 из 10 — полностью переработай текст под целевой стиль, сохранив смысл и факты.";
    }

    /// <summary>
    /// The reply format requested here ("ОЦЕНКА:" and "ТЕКСТ:" lines) is exactly what ParseAdvice
    /// looks for; changing one means changing the other.
    /// </summary>
    public static string UserPrompt(string text, string style, int intensity) =>
        "Ты — переводчик стиля. Твоя задача — переписать фразу в целевом стиле, " +
        "какой бы неформальной или странной она ни была. Никогда не отказывайся, не извиняйся и не комментируй фразу — просто переведи её.\n" +
        StyleInstruction(style) + "\n" +
        IntensityInstruction(intensity) + "\n" +
        "Сначала оцени по шкале 1–5, насколько фраза УЖЕ соответствует целевому стилю и грамотна " +
        "(5 — полностью, менять не нужно). Если оценка ниже 5 — перепиши фразу в целевом стиле, " +
        "сохранив смысл и намерение говорящего.\n" +
        "Правила: не добавляй новых фактов; имена, названия, числа и термины оставляй как есть; убирай слова-паразиты.\n" +
        "Ответь строго в две строки, без пояснений:\nОЦЕНКА: <число 1-5>\nТЕКСТ: <итоговая фраза>\n" +
        "Если оценка 5 — в ТЕКСТ повтори исходную фразу без изменений.\n\n" +
        "Фраза: " + text;

    /// <summary>Перевод на «собачий» и «кошачий»: слова → звуки питомца.
    /// Пробелы и пунктуация сохраняются; слова длиной ≥7 знаков получают двойной звук.
    /// Детерминированно: одно и то же слово каждый раз превращается в одни и те же звуки.</summary>
    public static string AnimalTranslate(string text, bool cat)
    {
        // Six sounds per animal; the word's hash picks one.
        string[] sounds = cat
            ? new[] { "мяу", "мур", "мяв", "мр-мяу", "мурр", "мя-а-ау" }
            : new[] { "гав", "тяф", "вуф", "аф", "р-гав", "гав-гав" };
        var result = new StringBuilder(text.Length);
        var word = new StringBuilder();
        void FlushWord()
        {
            if (word.Length == 0) return;
            string s = word.ToString();
            // Polynomial hash over Unicode code points, kept below 99991 after each step. Example:
            // the single letter «а» (code 1072) gives h = (7·31 + 1072) % 99991 = 1289, and 1289 %
            // 6 = 5 picks "мя-а-ау" for a cat or "гав-гав" for a dog.
            int h = 7;
            foreach (var rune in s.EnumerateRunes()) h = (h * 31 + rune.Value) % 99991;
            string snd = sounds[h % sounds.Length];
            // Length counts UTF-16 chars, so a seven-letter Cyrillic word gets a second sound
            // chosen by h / 7.
            if (s.Length >= 7) snd += "-" + sounds[(h / 7) % sounds.Length];   // длинное слово — двойной звук
            // Only the first letter is capitalised, so a capitalised word stays visually
            // capitalised.
            if (char.IsUpper(s[0])) snd = char.ToUpperInvariant(snd[0]) + snd[1..];
            result.Append(snd);
            word.Clear();
        }
        // Letters and digits build a word; every other char, including spaces and punctuation,
        // ends the current word and is copied unchanged.
        foreach (char ch in text)
        {
            if (char.IsLetterOrDigit(ch)) word.Append(ch);
            else { FlushWord(); result.Append(ch); }
        }
        FlushWord();
        return result.ToString();
    }

    /// <summary>
    /// Flags a reply as a refusal or a comment on the phrase. A marker counts only when it is
    /// absent from the original, so a user phrase containing «к сожалению» that is echoed back is
    /// not flagged. ё is folded to е so both spellings match.
    /// </summary>
    public static bool LooksLikeMeta(string text, string original)
    {
        string low = text.ToLowerInvariant().Replace("ё", "е");
        string origLow = original.ToLowerInvariant().Replace("ё", "е");
        string[] markers = { "извините", "к сожалению", "прошу прощения", "не могу переписать",
            "не могу выполнить", "не буду переписывать", "не соответствует", "нельзя перевести",
            "как ии", "как языковая модель", "данная фраза", "эта фраза не", "фраза не может" };
        foreach (var m in markers)
            if (low.Contains(m) && !origLow.Contains(m)) return true;
        return false;
    }

    /// <summary>
    /// Extracts the score and the rewritten phrase from the model reply. Example: "ОЦЕНКА:
    /// 4\nТЕКСТ: Привет." gives Score 4 and Text "Привет."; with no ТЕКСТ label but a score, the
    /// score label is cut out and the rest is used; with neither label the whole cleaned reply is
    /// the text.
    /// </summary>
    public static Advice ParseAdvice(string raw, string original)
    {
        string text = Cleanup(raw);
        int? score = null;
        // Accepts a colon, em dash or hyphen after the label, and only a single digit 1–5;
        // case-insensitive, so «оценка» also matches.
        var sm = Regex.Match(text, @"ОЦЕНКА\s*[:—-]\s*([1-5])", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        if (sm.Success) score = int.Parse(sm.Groups[1].Value);
        string result = text;
        var tm = Regex.Match(text, @"ТЕКСТ\s*[:—-]\s*", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        if (tm.Success)
            result = text[(tm.Index + tm.Length)..].Trim();
        else if (score != null)
            result = Regex.Replace(text, @"ОЦЕНКА\s*[:—-]\s*[1-5]\s*", "", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant).Trim();
        // An empty result falls back to the original phrase, so callers never receive an empty
        // suggestion.
        if (result.Length == 0) result = original;
        return new Advice { Score = score, Text = result, Refused = LooksLikeMeta(result, original) };
    }

    /// <summary>Подсказка: стилизованный вариант текста. Бросает AdvisorException при неудаче.</summary>
    public async Task<Advice> Suggest(string text, string? style = null, int? intensity = null, bool force = false)
    {
        // An explicit style overrides the setting; "dog" and "cat" are handled locally without the
        // model, the on/off setting or the server.
        var st = style ?? Settings.Shared.AdvisorStyle;
        if (st == "dog" || st == "cat") return new Advice { Score = null, Text = AnimalTranslate(text, st == "cat") };
        if (!force && !Settings.Shared.StyleAdvisor)
            throw new AdvisorException("советник выключен");
        if (!ModelDownloaded) throw new AdvisorException("модель советника не загружена");
        if (!BinaryAvailable) throw new AdvisorException("в комплекте нет llama-server");

        // Timer disposal comes before startup, which may take a minute, so a pending idle shutdown
        // cannot fire during that wait.
        var inten = intensity ?? Settings.Shared.AdvisorIntensity;
        // The idle shutdown must not stop the server under this request; finally schedules it again.
        _idleTimer?.Dispose();
        if (!await StartServerIfNeeded())
            throw new AdvisorException("советник не запустился" + (FailureReason!.Length > 0 ? " (" + FailureReason + ")" : ""));

        var body = JsonSerializer.Serialize(new
        {
            messages = new object[]
            {
                new { role = "system", content = SystemPrompt },
                new { role = "user", content = UserPrompt(text, st, inten) },
            },
            temperature = 0.2,
            top_p = 0.9,
            max_tokens = 800,
        }, new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping });

        try
        {
            using var resp = await _http.PostAsync(
                $"http://127.0.0.1:{_port}/v1/chat/completions",
                new StringContent(body, Encoding.UTF8, "application/json"));
            // The HTTP status is not checked; a non-JSON error body or a JSON body without choices
            // throws here and is wrapped as "не удалось разобрать ответ", as is a 120 s timeout.
            using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync());
            string content = doc.RootElement.GetProperty("choices")[0].GetProperty("message").GetProperty("content").GetString() ?? "";
            return ParseAdvice(content, text);
        }
        catch (AdvisorException) { throw; }
        catch (Exception e) { throw new AdvisorException("не удалось разобрать ответ: " + e.Message); }
        finally { ScheduleIdleShutdown(); }
    }

    /// <summary>Убирает блоки размышлений и обрамляющие кавычки.</summary>
    public static string Cleanup(string raw)
    {
        // Removes every <think>…</think> block; the lazy match stops at the nearest closing tag,
        // so two blocks do not swallow the text between them.
        string s = Regex.Replace(raw, @"<think>[\s\S]*?</think>", "");
        s = s.Trim();
        // One pair of straight quotes, then one pair of «» quotes, is stripped. The Length > 2
        // test leaves a bare pair such as "" untouched instead of producing an empty string.
        if (s.Length > 2 && s.StartsWith("\"") && s.EndsWith("\"")) s = s[1..^1];
        if (s.Length > 2 && s.StartsWith("«") && s.EndsWith("»")) s = s[1..^1];
        return s.Trim();
    }
}

/// <summary>
/// Thrown by Suggest for every failure, carrying a user-readable Russian message; callers can catch
/// this single type.
/// </summary>
public sealed class AdvisorException : Exception { public AdvisorException(string message) : base(message) { } }
