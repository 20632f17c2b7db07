/*
 * Runs dictation as a phase machine. Toggle, PttBegin/PttEnd, FinishDictation and Cancel lead into
 * Begin and Finish. Finish discards recordings that are too short or silent, can run echo
 * cancellation on a serial background chain, and then calls Enqueue. Enqueue either sends the WAV
 * at once or holds it in _pendingWavs until whisper-server reports Ready. Send counts jobs in
 * _inFlight, and each result passes through cleaning, corrections, hallucination filtering,
 * optional formatting and capitalization before Deliver inserts it according to the speech-quality
 * mode. The phase falls back to Idle only when _inFlight reaches zero and no new recording has
 * started.
 */
using Avalonia.Threading;
using Shepot.UI;
using Shepot.Win;

namespace Shepot.Core;

/// Сердце программы на ходу: машина состояний «записываю → распознаю → вставляю».
public sealed class DictationController
{
    /// <summary>
    /// Recording lasts while the microphone is open; Transcribing lasts while any finished
    /// recording is still being cleaned or recognized.
    /// </summary>
    public enum Phase { Idle, Recording, Transcribing }

    enum Source { Toggle, Ptt }

    public readonly WhisperServer Server = new();
    public readonly AudioCapture Recorder = new();
    public readonly HudWindow Hud;

    public Phase Current { get; private set; } = Phase.Idle;
    public event Action? OnPhaseChange;

    /// <summary>
    /// Records which input started the current recording, so PttEnd finishes only push-to-talk
    /// recordings and a toggle recording survives the release of right Alt.
    /// </summary>
    Source? _source;
    DispatcherTimer? _timer;
    DateTime _timerStarted;

    /// Сколько записей сейчас в обработке: фаза «распознаю» снимается,
    /// когда их не осталось.
    int _inFlight;
    /// <summary>
    /// Written only in SetPhase and kept equal to Current == Recording; volatile makes the value
    /// visible to readers on any thread through IsRecording.
    /// </summary>
    volatile bool _isRecordingFlag;

    public bool IsRecording => _isRecordingFlag;

    /// Записи вычитаются из звука компьютера по очереди, в порядке прихода.
    /// Список _pendingWavs меняет только UI-поток.
    Task _cleanup = Task.CompletedTask;
    readonly List<byte[]> _pendingWavs = [];

    public DictationController(HudWindow hud) {
        Hud = hud;
        // Server state events come from another thread and are marshalled to the UI thread;
        // reaching Ready sends the recordings queued while it was starting, a failed start drops
        // them.
        Server.OnState += state => Dispatcher.UIThread.Post(() => {
            // Ready sends the queued recordings. Failed drops them and returns to Idle only if
            // nothing else is in flight and the phase is Transcribing. OnPhaseChange is raised
            // after every server state change so listeners refresh even when the phase itself did
            // not change.
            if (state == WhisperServer.State.Ready) FlushPending();
            else if (state == WhisperServer.State.Failed && _pendingWavs.Count > 0) {
                _pendingWavs.Clear();
                if (_inFlight == 0 && Current == Phase.Transcribing) SetPhase(Phase.Idle);
                Hud.Flash("Ошибка распознавания");
                Beeps.ErrorCue();
                Log.Info("Ошибка распознавания: " + Server.FailureReason);
            }
            OnPhaseChange?.Invoke();
        });
        // Auto-stop arrives from the recorder and is posted, so Finish runs on the UI thread.
        Recorder.OnAutoStop = () => Dispatcher.UIThread.Post(Finish);
        Hud.OnDone = () => FinishDictation();
        Hud.OnCancelClick = () => Cancel();
    }

    void SetPhase(Phase p) {
        Current = p;
        _isRecordingFlag = p == Phase.Recording;
        OnPhaseChange?.Invoke();
    }

    /// Завершить запись нажатием на кнопку в облаке (галочка).
    public void FinishDictation() {
        if (Current != Phase.Recording) return;
        Finish();
    }

    /// Поднять модель; если её нет на диске — начать загрузку.
    public void StartServer() {
        var model = ModelCatalog.ById(Settings.Shared.ModelId);
        var mm = ModelManager.Shared;
        // With no model on disk, a download starts unless one is already running, and no server is
        // started.
        if (!mm.IsDownloaded(model)) {
            if (!mm.IsDownloading(model)) mm.Download(model);
            return;
        }
        if (model.Engine == EngineKind.GigaAm) {
            // У GigaAm нет постоянного процесса: каждый файл — свой короткий
            // запуск распознавателя, готовить тут нечего.
            Server.Stop();
            OnPhaseChange?.Invoke();
            return;
        }
        // Подсказка для Whisper: последние 30 выученных исправлений.
        var prompt = Settings.Shared.Prompt;
        string hint = Corrections.PromptHint(30);
        // The hint is appended after a space only when it is non-empty, so the prompt from
        // settings is passed unchanged when nothing has been learned.
        if (hint.Length > 0) prompt = prompt + " " + hint;
        Server.Start(mm.PathFor(model), Settings.Shared.Language, prompt);
    }

    /// Переключатель (во всех режимах: нажал — пишет, нажал ещё раз — готово).
    public void Toggle() {
        if (IsRecording) Finish();
        else Begin(Source.Toggle);
    }

    /// <summary>
    /// PttBegin is ignored while a recording is running, whichever input started it.
    /// </summary>
    public void PttBegin() { if (Current != Phase.Recording) Begin(Source.Ptt); }
    public void PttEnd()    { if (Current == Phase.Recording && _source == Source.Ptt) Finish(); }

    public void Cancel() {
        if (Current != Phase.Recording) return;
        // The samples returned by Stop are discarded. The phase goes back to Transcribing instead
        // of Idle while earlier recordings are still in flight.
        Recorder.Stop();
        StopTimer();
        OutputMute.End();
        SetPhase(_inFlight > 0 ? Phase.Transcribing : Phase.Idle);
        Hud.Flash("Отменено");
        Beeps.StopCue();
    }

    void Begin(Source s) {
        if (Current == Phase.Recording) return;

        var model = ModelCatalog.ById(Settings.Shared.ModelId);
        // Модели нет на диске: начинаем загрузку, а не падаем в «whisper.cpp не найден».
        if (!ModelManager.Shared.IsDownloaded(model)) {
            // While a download is running, its progress is shown (0.5 shows as 50%) and no new
            // download starts. In both cases recording does not begin.
            if (ModelManager.Shared.Progress(model.Id) is { } p)
                Hud.Flash($"Модель загружается: {(int)(p * 100)}%");
            else {
                Hud.Flash("Модель не загружена — начинаю загрузку");
                ModelManager.Shared.Download(model);
            }
            Beeps.ErrorCue();
            return;
        }

        // Сервер греется уже во время записи, а не после неё.
        if (model.Engine == EngineKind.Whisper && Server.Current is WhisperServer.State.Stopped or WhisperServer.State.Failed)
            StartServer();

        // При приглушённом звуке компьютера вычитать нечего: эталон
        // записывается, только если глушение выключено.
        bool mute = Settings.Shared.MuteWhileDictating;
        // The reference is captured only when echo cancellation is on and muting is off.
        Recorder.CaptureReference = Settings.Shared.EchoCancel && !mute;

        // If the microphone fails to start, the phase stays unchanged and the Windows microphone
        // privacy page is opened; a failure to open that page is ignored.
        try { Recorder.Start(); }
        catch (Exception e) {
            Hud.Flash("Микрофон недоступен — проверьте доступ в Параметрах");
            Beeps.ErrorCue();
            Log.Info("Ошибка старта записи: " + e.Message);
            // Открываем страницу доступа к микрофону в Параметрах Windows.
            try { System.Diagnostics.Process.Start(
                new System.Diagnostics.ProcessStartInfo("ms-settings:privacy-microphone") { UseShellExecute = true }) ; }
            catch { }
            return;
        }
        _source = s;
        SetPhase(Phase.Recording);
        Hud.ShowRecording();
        // The level callback is set after the recorder starts, and each level is posted to the UI
        // thread for the HUD.
        Recorder.OnLevel = lvl => Dispatcher.UIThread.Post(() => Hud.UpdateLevel(lvl));
        StartTimer();

        // When output is muted, the start cue is not played.
        if (mute) OutputMute.Begin();
        else Beeps.StartCue();
    }

    void Finish() {
        if (Current != Phase.Recording) return;
        // Samples, reference, pre-roll and voiced duration are read right after Stop, before the
        // timer, mute and cue are torn down.
        short[] samples = Recorder.Stop();
        var reference  = Recorder.Reference;
        int preRoll    = Recorder.ReferencePreRoll;
        double voicedMs = Recorder.VoicedDurationMs();
        StopTimer();
        OutputMute.End();
        Beeps.StopCue();

        // At 16 kHz, 4000 samples is 250 ms.
        // Earlier recordings may still be processing, as in Cancel.
        if (samples.Length <= 4000) {
            SetPhase(_inFlight > 0 ? Phase.Transcribing : Phase.Idle);
            Hud.Flash("Слишком коротко");
            return;
        }
        // Есть ли в записи вообще голос: на тишине Whisper выдумывает текст.
        if (voicedMs < 250) {
            SetPhase(_inFlight > 0 ? Phase.Transcribing : Phase.Idle);
            Hud.Flash("Похоже, тишина");
            Log.Info($"Запись отброшена: звука {(int)voicedMs} мс из {samples.Length / 16} мс");
            return;
        }
        SetPhase(Phase.Transcribing);
        Hud.ShowProcessing("Распознаю…");

        // With an empty reference there is nothing to subtract, and the recording goes straight to
        // Enqueue.
        if (reference.Length == 0) {
            Enqueue(WavWriter.Data(samples, 16000));
            return;
        }

        // Вычитание — на фоновом потоке, записи обрабатываются по порядку прихода.
        _inFlight++;
        // TaskScheduler.Default runs the job on the thread pool after the previous job, whatever
        // that job's outcome was.
        _cleanup = _cleanup.ContinueWith(_ => {
            var clean = samples;
            var rep = new EchoCanceller.Report();
            try {
                (clean, rep) = EchoCanceller.Process(samples, reference, preRoll, -800);
                // Для отладки сохраняем записи до и после вычитания.
                if (Settings.Shared.DebugKeepAudio) {
                    var dir = Paths.Support;
                    File.WriteAllBytes(Path.Combine(dir, "last-mic.wav"),   WavWriter.Data(samples, 16000));
                    File.WriteAllBytes(Path.Combine(dir, "last-ref.wav"),   WavWriter.Data(reference, 16000));
                    File.WriteAllBytes(Path.Combine(dir, "last-clean.wav"), WavWriter.Data(clean, 16000));
                    File.WriteAllText(Path.Combine(dir, "last-audio.txt"),
                        $"разбег эталона {preRoll} сэмплов; проверка: " +
                        $"Shepot --aec-test last-mic.wav last-ref.wav out.wav -800 {preRoll}\n");
                }
            } catch (Exception e) {
                // Не вышло — распознаётся запись как есть.
                clean = samples;
                Log.Info("Вычитание звука компьютера не удалось: " + e.Message);
            }
            // После вычитания голос меряется заново: если остался только
            // звук компьютера, распознавать нечего.
            double cleanMs = rep.Blocks > 0
                ? EchoCanceller.VoicedMs(clean, 0.012f)
                : voicedMs;

            // Очередь в сервер — на UI-потоке: список _pendingWavs не потокобезопасен.
            Dispatcher.UIThread.Post(() => {
                _inFlight--;
                if (rep.Blocks > 0)
                    Log.Info($"Звук компьютера вычтен: блоков {rep.Blocks}, задержка {(rep.LagMs.Count > 0 ? (int)rep.LagMs[0] : 0)} мс, " +
                             $"звука {(int)voicedMs} → {(int)cleanMs} мс, {rep.ElapsedMs} мс");
                else if (rep.Loop)
                    Log.Info("Звук компьютера не вычитался: микрофон совпадает с системным звуком");
                else Log.Info($"Звук компьютера: в записи не найден (значимость {rep.Peak:F1})");
                // Пока шла обработка, могла начаться новая запись: её фазу не трогаем.
                if (cleanMs < 250) {
                    // A clean result under 250 ms is dropped. The phase is reset only when nothing
                    // is in flight and it is still Transcribing, and the flash is skipped while a
                    // new recording is running.
                    if (_inFlight == 0 && Current == Phase.Transcribing) SetPhase(Phase.Idle);
                    if (Current != Phase.Recording)
                        Hud.Flash("Слышен только звук компьютера");
                    return;
                }
                Enqueue(WavWriter.Data(clean, 16000));
            });
        }, TaskScheduler.Default);
    }

    /// Пока сервер не готов, записи копятся и уходят в него, когда он поднимется.
    void Enqueue(byte[] wav) {
        var model = ModelCatalog.ById(Settings.Shared.ModelId);
        // GigaAM — короткий запуск распознавателя на каждый файл: копить нечего.
        if (model.Engine == EngineKind.GigaAm) { Send(wav); return; }
        // While the server is Starting, the WAV is queued and waits for the Ready event, and no
        // second start is issued.
        if (Server.Current == WhisperServer.State.Ready) { Send(wav); return; }
        _pendingWavs.Add(wav);
        Hud.ShowProcessing("Готовлю модель…");
        if (Server.Current is WhisperServer.State.Stopped or WhisperServer.State.Failed)
            StartServer();
    }

    void FlushPending() {
        // The list is copied and emptied before sending, so each queued WAV is sent exactly once.
        var pending = _pendingWavs.ToList();
        _pendingWavs.Clear();
        foreach (var wav in pending) Send(wav);
    }

    void Send(byte[] wav) {
        // Every send raises the counter, and the posted completion lowers it; the phase becomes
        // Idle only at zero and only if it is still Transcribing.
        _inFlight++;
        var model = ModelCatalog.ById(Settings.Shared.ModelId);
        Action<TranscriptionResult, string?> done = (transcription, error) => {
            Dispatcher.UIThread.Post(() => {
                _inFlight--;
                if (_inFlight == 0 && Current == Phase.Transcribing) SetPhase(Phase.Idle);
                if (error != null) {
                    Hud.Flash("Ошибка распознавания");
                    Beeps.ErrorCue();
                    Log.Info("Ошибка распознавания: " + error);
                    return;
                }
                ProcessResult(transcription);
            });
        };
        // The engine is chosen from the model selected at send time, not from the one used when
        // the recording started.
        Action<byte[], Action<TranscriptionResult, string?>> transcribe = model.Engine == EngineKind.GigaAm
            ? (w, c) => GigaAmEngine.Shared.Transcribe(w, c)
            : (w, c) => Server.Transcribe(w, c);
        transcribe(wav, done);
    }

    void ProcessResult(TranscriptionResult transcription) {
        var corrections = Corrections.Load();
        var displaySegments = new List<SpeechSegment>();
        // Each segment is cleaned and corrected, skipped if empty, and dropped if it looks like a
        // hallucination; the kept segments retain their timings for auto-formatting.
        foreach (var segment in transcription.Segments) {
            var text = Corrections.Apply(Cleaner.Clean(segment.Text), corrections);
            if (text.Length == 0) continue;
            if (Hallucinations.ShouldDrop(text, segment.NoSpeechProb, segment.AvgLogprob)) {
                Log.Info($"Отброшен сегмент-галлюцинация: «{text}» " +
                         $"(noSpeech={segment.NoSpeechProb:F2}, logprob={segment.AvgLogprob:F2})");
                continue;
            }
            displaySegments.Add(new SpeechSegment(text, segment.StartMs, segment.EndMs, segment.NoSpeechProb, segment.AvgLogprob));
        }

        string cleaned;
        // With no segments, the whole text is checked with zero scores. If segments existed but
        // were all dropped, cleaned is empty and the HUD shows "Не расслышал".
        if (transcription.Segments.Count == 0) {
            string whole = Corrections.Apply(Cleaner.Clean(transcription.Text), corrections);
            if (Hallucinations.ShouldDrop(whole, 0d, 0d))
                cleaned = "";
            else cleaned = whole;
        } else {
            cleaned = string.Join(" ", displaySegments.Select(s => s.Text));
        }
        string inserted = cleaned;
        if (cleaned.Length > 0 && Settings.Shared.FormattingEnabled) {
            var macros = MacroStore.LoadNormalized();
            var cfg = new FormatterConfig {
                Format = FormatterConfig.ParseFormat(Settings.Shared.OutputFormat),
                Macros = macros,
            };
            var annotated = cleaned;
            // Auto-formatting replaces the text only when Annotate returns non-null; macro names
            // are passed so they are taken into account.
            if (Settings.Shared.AutoFormat) {
                var auto = AutoFormatter.Annotate(displaySegments, new HashSet<string>(macros.Keys));
                if (auto is not null) {
                    annotated = auto;
                    Log.Info($"Авторазметка применена ({displaySegments.Count} сегментов)");
                }
            }
            inserted = TextFormatter.Process(annotated, cfg);
        }
        // Заглавная буква — последняя стадия, после форматирования.
        inserted = TextFormatter.CapitalizeFirstLetter(inserted);
        if (inserted.Length == 0) {
            Hud.Flash("Не расслышал");
            return;
        }
        Deliver(inserted);
    }

    // ── грамотная речь ─────────────────────────────────────────────────────

    static string Head(string s) => s.Length <= 80 ? s : s[..80];

    /// <summary>
    /// Every delivery path records the text in history before inserting it.
    /// </summary>
    static void Insert(string text) {
        Settings.Shared.PushHistory(text);
        TextInsert.Insert(text);
    }

    /// Вставка распознанного текста по выбранному режиму «грамотной речи».
    void Deliver(string text) {
        string mode = Settings.Shared.SpeechQualityMode;
        // Removable issues are cleaned out of the text before insertion. The HUD then shows the
        // removed count, hides on a score of 5, or shows the score with stars.
        if (mode == "autoclean") {
            var issues = SpeechQuality.Analyze(text);
            int score = SpeechQuality.Score(issues);
            int removable = issues.Count(i => i.Removable);
            Insert(removable > 0 ? SpeechQuality.Clean(text, issues) : text);
            if (removable > 0)
                Hud.Flash($"Убрано {removable} · оценка {score} из 5");
            else if (score == 5)
                Hud.Hide();
            else
                Hud.Flash($"Грамотная речь: {score} из 5 {SpeechQuality.Stars(score)}");
            return;
        }
        if (mode == "autopilot") {
            Hud.ShowProcessing("Автопилот переписывает…");
            // The continuation is posted to the UI thread. A fault or a refusal inserts the
            // original text. A rewrite is used only when the score is not 5 and the text is
            // non-empty and different; the flash adds the original score when one is known.
            AdvisorEngine.Shared.Suggest(text).ContinueWith(t => Dispatcher.UIThread.Post(() => {
                if (t.IsFaulted) {
                    Insert(text);
                    Hud.Flash("Автопилот недоступен — вставлен оригинал");
                    return;
                }
                var a = t.Result;
                if (a.Refused) {
                    // Модель ответила отказом вместо переписанного текста:
                    // вставляется оригинал, ответ — в журнал.
                    Insert(text);
                    Hud.Flash("Автопилот не справился — вставлен оригинал");
                    Log.Info("Автопилот: мета-ответ модели отброшен: «" + Head(a.Text) + "»");
                    return;
                }
                bool improved = a.Score != 5 && a.Text.Length > 0 && a.Text != text;
                Insert(improved ? a.Text : text);
                if (improved) Hud.Flash($"Автопилот ✎{(a.Score is { } s ? $" · исходник {s} из 5" : "")}");
                else Hud.Hide();
            }));
            return;
        }
        if (mode == "highlight") {
            var issues = SpeechQuality.Analyze(text);
            int score = SpeechQuality.Score(issues);
            // When a previous score is present, it is shown as the "before" value next to the new
            // result.
            int? prevScore = SpeechReviewWindow.TakeRetryScore();
            if (score == 5) {
                Insert(text);
                if (prevScore is { } was)
                    Hud.Flash($"Стало 5 из 5 ★★★★★ (было {was}) — отлично!");
                else
                    Hud.Hide();
                return;
            }
            if (score == 4) {
                // Мелкие огрехи — бейдж на HUD ведёт к разбору.
                Insert(text);
                // A score of 4 inserts the text at once; the review opened from the badge inspects
                // it, with IntPtr.Zero as the window handle.
                Hud.ShowTappableBadge("★★★★☆ 4 из 5 — мелкие огрехи",
                    "нажмите, чтобы посмотреть разбор",
                    () => SpeechReviewWindow.ShowReview(text, issues, IntPtr.Zero, prevScore,
                        ReviewMode.Inspect, HandleReviewDecision));
                return;
            }
            // Окно, куда пойдёт вставка, запоминается до показа разбора.
            var target = ForegroundApp.Capture();
            Hud.Hide();
            SpeechReviewWindow.ShowReview(text, issues, target, prevScore,
                ReviewMode.Dictation, HandleReviewDecision);
            return;
        }
        Insert(text);
        Hud.Hide();
    }

    void HandleReviewDecision(ReviewDecision d) {
        switch (d.Action) {
        case ReviewAction.Insert:
            Insert(d.Text); break;
        case ReviewAction.CopyClean:
            Clipboard.SetText(d.Text, false);
            Hud.Flash("Очищенный вариант в буфере — Ctrl+V, чтобы заменить"); break;
        case ReviewAction.Cancel:
            Hud.Flash("Отменено"); break;
        case ReviewAction.Retry:
            // Повторная запись — с небольшой паузой.
            DispatcherTimer.RunOnce(Toggle, TimeSpan.FromMilliseconds(400));
            break;
        case ReviewAction.Close: break;
        }
    }

    void StartTimer() {
        _timerStarted = DateTime.Now;
        // Ticks every half second and shows minutes and seconds: 75 seconds display as "1:15".
        _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(0.5) };
        _timer.Tick += (_, _) => {
            var elapsed = (int)(DateTime.Now - _timerStarted).TotalSeconds;
            Hud.UpdateTimer($"{elapsed / 60}:{elapsed % 60:D2} · Enter — готово · Esc — отмена");
        };
        _timer.Start();
    }

    void StopTimer() { _timer?.Stop(); _timer = null; }
}
