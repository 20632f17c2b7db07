/*
 * Drives program windows in headless Avalonia the way a user would. Windows are found by title
 * among all windows recorded on opening. Buttons are pressed by raising Click only when they are
 * visible and enabled, with the dispatcher pumped around each step, and text is typed character by
 * character. Each test that changes Settings.Shared or data files under the test home restores or
 * deletes them in finally. Asserts check window state, saved files and the results handed to
 * callbacks. The review tests share one phrase and issue list.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.Threading;
using Shepot.Core;
using Shepot.UI;
using Xunit;

namespace Shepot.Tests;

/// <summary>Окна программы в headless-Avalonia: открыть, нажать, как пользователь, проверить итог.</summary>
public class WindowsTests
{
    /// <summary>
    /// Every window opened in the test process is added here by a class handler registered once in
    /// the static constructor, so windows that program code opens itself can be found.
    /// </summary>
    static readonly List<Window> Opened = new();
    static WindowsTests() => Window.WindowOpenedEvent.AddClassHandler<Window>((w, _) => Opened.Add(w));

    /// <summary>
    /// Pumps pending UI jobs so a window just requested is open, then returns the most recently
    /// opened window whose title starts with the prefix; older windows with the same title are
    /// skipped.
    /// </summary>
    static Window Last(string title)
    {
        Dispatcher.UIThread.RunJobs();
        return Opened.Last(w => w.Title!.StartsWith(title));
    }

    /// <summary>
    /// First throws when nothing matches, which fails the test at the lookup.
    /// </summary>
    static T Find<T>(Control root, Func<T, bool> match) where T : Control =>
        root.GetLogicalDescendants().OfType<T>().First(match);

    /// <summary>
    /// Only buttons whose Content is exactly this string match.
    /// </summary>
    static Button Btn(Control root, string text) => Find<Button>(root, b => b.Content as string == text);

    /// <summary>
    /// Joins every TextBlock text under root with newlines, so an expected text can span
    /// neighbouring blocks.
    /// </summary>
    static string Texts(Control root) =>
        string.Join("\n", root.GetLogicalDescendants().OfType<TextBlock>().Select(t => t.Text));

    /// <summary>Нажатие кнопки: скрытая или выключенная кнопка не нажимается.</summary>
    static void Click(Button b)
    {
        // Jobs run first so visibility and enabled state are current, and again after the click so
        // its effects are in place for the asserts.
        Dispatcher.UIThread.RunJobs();
        Assert.True(b.IsEffectivelyVisible && b.IsEffectivelyEnabled, b.Content + " недоступна");
        b.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Dispatcher.UIThread.RunJobs();
    }

    static void Type(TextBox box, string text)
    {
        // Focus and SelectAll make the typed text replace the box's content; each character is
        // sent to the window as keyboard text input.
        box.Focus();
        box.SelectAll();
        foreach (var ch in text) ((Window)TopLevel.GetTopLevel(box)!).KeyTextInput(ch.ToString());
        Dispatcher.UIThread.RunJobs();
    }

    [AvaloniaFact]
    public void LicenceAcceptSavesEditionDeclineSavesNothingReadOnlyOnlyCloses()
    {
        // Edition 0 makes the licence count as not yet accepted.
        var was = Settings.Shared.EulaAcceptedVersion;
        Settings.Shared.EulaAcceptedVersion = 0;
        try
        {
            bool? decided = null;
            var w = new EulaWindow(readOnly: false, onDecision: d => decided = d);
            w.Show();
            Assert.Contains("редакция 3", Texts(w));
            Click(Btn(w, "Отказываюсь"));
            // Declining reports false, closes the window and leaves acceptance still needed.
            Assert.False(decided);
            Assert.False(w.IsVisible);
            Assert.True(EulaWindow.NeedsAcceptance);

            w = new EulaWindow(readOnly: false, onDecision: d => decided = d);
            w.Show();
            Click(Btn(w, "Принимаю"));
            Assert.True(decided);
            Assert.False(EulaWindow.NeedsAcceptance);
            // Accepting writes edition 3 to the settings file at once.
            Assert.Contains("\"EulaAcceptedVersion\": 3", File.ReadAllText(Paths.SettingsFile));

            w = new EulaWindow(readOnly: true);
            w.Show();
            // The read-only window has a single button, «Закрыть».
            Assert.Equal(new object?[] { "Закрыть" }, w.GetLogicalDescendants().OfType<Button>().Select(b => b.Content));
            Click(Btn(w, "Закрыть"));
            Assert.False(w.IsVisible);
        }
        finally { Settings.Shared.EulaAcceptedVersion = was; Settings.Shared.Save(); }
    }

    [AvaloniaFact]
    public void SettingsShowSavedValueAndSaveChangeAtOnce()
    {
        var was = Settings.Shared.Sounds;
        Settings.Shared.Sounds = false;
        try
        {
            SettingsWindow.ShowSettings();
            var w = Last("Настройки");
            var sounds = Find<CheckBox>(w, c => c.Content is "Звуковые сигналы начала и конца записи");
            Assert.False(sounds.IsChecked);
            // Ticking the box writes through to Settings.Shared and the settings file at once,
            // with no save step.
            sounds.IsChecked = true;
            Assert.True(Settings.Shared.Sounds);
            Assert.Contains("\"Sounds\": true", File.ReadAllText(Paths.SettingsFile));
            w.Close();
            Assert.False(w.IsVisible);
        }
        finally { Settings.Shared.Sounds = was; Settings.Shared.Save(); }
    }

    [AvaloniaFact]
    public void SpeechTabRefusesAutopilotWithoutAdvisorAndShowsAdvisorOnlyWhereUsed()
    {
        var was = (Settings.Shared.StyleAdvisor, Settings.Shared.SpeechQualityMode);
        Settings.Shared.StyleAdvisor = false;
        try
        {
            SettingsWindow.ShowSettings();
            var w = Last("Настройки");
            Find<TabControl>(w, _ => true).SelectedIndex = 6;
            var mode = Find<ComboBox>(w, c => c.Items.Contains("Выключено"));
            var advisor = Find<CheckBox>(w, c => c.Content is string s && s.StartsWith("Советник стиля"));
            var visible = new List<bool>();
            // Each mode index saves its id, and the advisor checkbox is visible only in highlight
            // mode.
            foreach (var (i, id) in new[] { (0, "off"), (1, "highlight"), (2, "autoclean") })
            {
                mode.SelectedIndex = i;
                Dispatcher.UIThread.RunJobs();
                Assert.Equal(id, Settings.Shared.SpeechQualityMode);
                visible.Add(advisor.IsEffectivelyVisible);
            }
            Assert.Equal(new[] { false, true, false }, visible);

            // With the advisor off, index 3 is refused: the saved mode stays autoclean, the box
            // goes back to index 2 and a window titled «Автопилот» explains why.
            mode.SelectedIndex = 3;
            Dispatcher.UIThread.RunJobs();
            Assert.Equal("autoclean", Settings.Shared.SpeechQualityMode);
            Assert.Equal(2, mode.SelectedIndex);
            Assert.Contains("Автопилоту нужен включённый советник", Texts(Last("Автопилот")));
            w.Close();
        }
        finally { (Settings.Shared.StyleAdvisor, Settings.Shared.SpeechQualityMode) = was; Settings.Shared.Save(); }
    }

    [AvaloniaFact]
    public void ModelCanBeMadeActiveAndOnlyInactiveOneDeleted()
    {
        var (was, small) = (Settings.Shared.ModelId, ModelCatalog.ById("small"));
        // Writes a file where the model manager looks for «small», so the delete button has
        // something to remove.
        File.WriteAllText(ModelManager.Shared.PathFor(small), "ggml");
        try
        {
            SettingsWindow.ShowSettings();
            var w = Last("Настройки");
            Find<TabControl>(w, _ => true).SelectedIndex = 1;
            // The model list is the ListBox with one row per catalog entry.
            var list = Find<ListBox>(w, l => l.ItemCount == ModelCatalog.All.Count);
            var row = ModelCatalog.All.IndexOf(small);

            // The active model's row starts with ✓, and deleting it leaves its file on disk.
            list.SelectedIndex = row;
            Click(Btn(w, "Сделать активной"));
            Assert.Equal("small", Settings.Shared.ModelId);
            Assert.StartsWith("✓ Whisper Small", (string)list.Items[row]!);
            Click(Btn(w, "Удалить с диска"));
            Assert.True(File.Exists(ModelManager.Shared.PathFor(small)));

            // Once row 0 is active, the former model can be deleted from disk.
            list.SelectedIndex = 0;
            Click(Btn(w, "Сделать активной"));
            list.SelectedIndex = row;
            Click(Btn(w, "Удалить с диска"));
            Assert.False(File.Exists(ModelManager.Shared.PathFor(small)));
            w.Close();
        }
        finally { Settings.Shared.ModelId = was; Settings.Shared.Save(); File.Delete(ModelManager.Shared.PathFor(small)); }
    }

    [AvaloniaFact]
    public void DictionaryAddsPairThroughLearnDialogOnlyWithBothFieldsAndRemovesIt()
    {
        SettingsWindow.ShowSettings();
        var w = Last("Настройки");
        Find<TabControl>(w, _ => true).SelectedIndex = 7;
        Click(Btn(w, "Добавить пару…"));
        var learn = Last("Выучить слово");
        var boxes = learn.GetLogicalDescendants().OfType<TextBox>().ToList();
        Type(boxes[0], "БЛОКАУДИОКНИГА");
        // With only the first field filled, «Выучить» keeps the dialog open and stores nothing.
        Click(Btn(learn, "Выучить"));
        Assert.True(learn.IsVisible);
        Assert.Empty(Corrections.Load());

        Type(boxes[1], "блок аудиокниг");
        Click(Btn(learn, "Выучить"));
        Assert.False(learn.IsVisible);
        // The key is stored in lower case while the replacement keeps its spaces.
        Assert.Equal(new[] { ("блокаудиокнига", "блок аудиокниг") }, Corrections.Load());
        var dict = Find<ListBox>(w, l => l.ItemCount == 1);
        // Each row shows the key and the value separated by an arrow.
        Assert.Equal("блокаудиокнига   →   блок аудиокниг", dict.Items[0]);

        dict.SelectedIndex = 0;
        Click(Btn(w, "Удалить"));
        Assert.Empty(Corrections.Load());
        Assert.Equal(0, dict.ItemCount);

        // A corrections file that is not valid JSON is left byte for byte as it was when a new
        // pair is learned.
        File.WriteAllText(Paths.CorrectionsFile, "{\"проэкт\": \"проект\",");
        Click(Btn(w, "Добавить пару…"));
        learn = Last("Выучить слово");
        boxes = learn.GetLogicalDescendants().OfType<TextBox>().ToList();
        Type(boxes[0], "пороль");
        Type(boxes[1], "пароль");
        Click(Btn(learn, "Выучить"));
        Assert.Equal("{\"проэкт\": \"проект\",", File.ReadAllText(Paths.CorrectionsFile));
        File.Delete(Paths.CorrectionsFile);
        w.Close();
    }

    [AvaloniaFact]
    public void HudSizesFollowStyle()
    {
        var (was, hud) = (Settings.Shared.HudStyle, new HudWindow());
        var sizes = new List<string>();
        try
        {
            // Each HUD style sets its own size on ShowRecording: full is 460×66, compact is 30
            // high and narrower, dot is 26×26.
            foreach (var style in new[] { "full", "compact", "dot" })
            {
                Settings.Shared.HudStyle = style;
                hud.ShowRecording();
                sizes.Add($"{hud.Width}x{hud.Height}");
            }
            Assert.Equal("460x66", sizes[0]);
            Assert.EndsWith("x30", sizes[1]);
            Assert.Equal("26x26", sizes[2]);
            Assert.True(double.Parse(sizes[1].Split('x')[0]) < 460);

            // With dot still set, processing keeps the dot size, while Flash widens the window to
            // fit its message.
            hud.ShowProcessing();
            Assert.Equal("26x26", $"{hud.Width}x{hud.Height}");
            hud.Flash("Скопировано в буфер — Ctrl+V");
            Assert.True(hud.Width > 100);
            Assert.Contains("Скопировано в буфер — Ctrl+V", Texts(hud));
        }
        finally { Settings.Shared.HudStyle = was; hud.Hide(); }
    }

    [AvaloniaFact]
    public void MacroEditorAddsRenamesEditsDeletesSavesAndReportsDuplicates()
    {
        // Without a macros file, the editor starts with the two macros «дата» and «подпись».
        File.Delete(Paths.MacrosFile);
        try
        {
            MacroEditorWindow.ShowEditor();
            var w = Last("Макросы");
            var list = Find<ListBox>(w, _ => true);
            var trigger = Find<TextBox>(w, t => t.Watermark!.StartsWith("ключевая"));
            var body = Find<TextBox>(w, t => t.Watermark!.StartsWith("текст"));
            Assert.Equal(new[] { "дата", "подпись" }, list.Items.Select(r => r!.ToString()));

            // The new row gets focus in the trigger box with the caret at the end of the typed
            // text, and typing renames the selected row.
            Click(Btn(w, "+ Добавить"));
            Type(trigger, "адрес");
            Assert.True(trigger.IsFocused && trigger.IsEnabled);
            Assert.Equal(5, trigger.CaretIndex);
            Type(body, "ул. Ленина, 1");
            Assert.Equal("адрес", list.SelectedItem!.ToString());
            // Running the UI loop for 700 ms lets the editor's deferred save reach the file, which
            // then holds three macros.
            Dispatcher.UIThread.MainLoop(new CancellationTokenSource(700).Token);
            var saved = MacroStore.LoadRaw();
            Assert.Equal("ул. Ленина, 1", saved["адрес"]);
            Assert.Equal(3, saved.Count);

            // A trigger that already exists is reported as a duplicate and not saved, so the
            // stored «подпись» keeps its original text.
            Click(Btn(w, "+ Добавить"));
            Type(trigger, "подпись");
            Dispatcher.UIThread.MainLoop(new CancellationTokenSource(700).Token);
            Assert.Contains("Повторы пропущены: подпись", Texts(w));
            Assert.StartsWith("—", MacroStore.LoadRaw()["подпись"]);

            // The first Delete removes the selected duplicate row, and the second removes row 0,
            // «дата».
            Click(Btn(w, "− Удалить"));
            list.SelectedIndex = 0;
            Click(Btn(w, "− Удалить"));
            Assert.Equal(new[] { "подпись", "адрес" }, list.Items.Select(r => r!.ToString()));
            w.Close();
            Assert.False(w.IsVisible);
            // Closing saves the remaining macros in list order.
            Assert.Equal(new[] { "подпись", "адрес" }, MacroStore.LoadRaw().Keys);
        }
        finally { File.Delete(Paths.MacrosFile); }
    }

    /// <summary>
    /// The shared phrase carries a Style range over all of it, a removable filler «Ну» at 0..2 and
    /// a phrasing mistake «более лучше» at 8..19.
    /// </summary>
    static readonly string Phrase = "Ну, это более лучше, чем было вчера.";
    static readonly List<SpeechIssue> Issues = new()
    {
        new() { Kind = IssueKind.Style, Text = Phrase, Hint = "длинно", Range = new(0, Phrase.Length) },
        new() { Kind = IssueKind.Filler, Text = "Ну", Hint = "слово-паразит", Removable = true, Range = new(0, 2) },
        new() { Kind = IssueKind.Phrasing, Text = "более лучше", Hint = "лучше без «более»", Range = new(8, 11) },
    };

    /// <summary>
    /// Opens a review with no previous score, presses one button and returns the decision given to
    /// the callback, or null if none was given.
    /// </summary>
    static ReviewDecision? Review(ReviewMode mode, string button)
    {
        ReviewDecision? got = null;
        SpeechReviewWindow.ShowReview(Phrase, Issues, 0, null, mode, d => got = d);
        Click(Btn(Last("Грамотная речь"), button));
        return got;
    }

    [AvaloniaFact]
    public void ReviewShowsScoreTintsHintsAndEachButtonsDecision()
    {
        SpeechReviewWindow.ShowReview(Phrase, Issues, 0, 2, ReviewMode.Dictation, _ => { });
        var w = Last("Грамотная речь");
        // The score label is green at 4 or more, amber at 3 and red below 3.
        int score = SpeechQuality.Score(Issues);
        var label = Find<TextBlock>(w, t => t.Text?.Contains(" из 5 — ") == true);
        Assert.Equal($"{SpeechQuality.Stars(score)}  {score} из 5 — {SpeechQuality.Verdict(score)}", label.Text);
        Assert.Equal(score >= 4 ? Color.FromRgb(46, 125, 50) : score == 3 ? Color.FromRgb(224, 138, 0) : Color.FromRgb(192, 57, 43),
            ((ISolidColorBrush)label.Foreground!).Color);
        // Passing 2 as the previous score adds the retry line.
        Assert.Contains("Повторная попытка · прошлая оценка: 2 из 5", Texts(w));
        // The phrase is split into runs at issue bounds: the filler and the phrasing mistake get
        // their own tints, and the sentence-wide Style tint fills the gaps between them.
        var runs = Find<SelectableTextBlock>(w, _ => true).Inlines!.OfType<Run>()
            .Select(r => (r.Text, ((ISolidColorBrush?)r.Background)?.Color)).ToList();
        Assert.Equal(new (string?, Color?)[]
        {
            ("Ну", Color.FromArgb(89, 255, 213, 79)), (", это ", Color.FromArgb(56, 77, 208, 225)),
            ("более лучше", Color.FromArgb(89, 239, 83, 80)), (", чем было вчера.", Color.FromArgb(56, 77, 208, 225)),
        }, runs);
        Assert.Contains("• «Ну» — слово-паразит\n• «более лучше» — лучше без «более»", Texts(w));
        // The copy button exists but is hidden in Dictation mode.
        Assert.False(Btn(w, "Скопировать очищенный (−1)").IsVisible);

        var clean = SpeechQuality.Clean(Phrase, Issues);
        Assert.Equal((ReviewAction.Insert, Phrase), Decision(Review(ReviewMode.Dictation, "Как есть")));
        Assert.Equal((ReviewAction.Insert, clean), Decision(Review(ReviewMode.Dictation, "Вставить очищенный (−1)")));
        Assert.Equal((ReviewAction.Cancel, ""), Decision(Review(ReviewMode.Dictation, "Отмена")));
        Assert.Equal((ReviewAction.Retry, ""), Decision(Review(ReviewMode.Dictation, "🎙 Повторить фразу")));
        // A retry keeps the current score for the next attempt to take.
        Assert.Equal(score, SpeechReviewWindow.TakeRetryScore());
        Assert.Equal((ReviewAction.CopyClean, clean), Decision(Review(ReviewMode.Inspect, "Скопировать очищенный (−1)")));
        Assert.Equal((ReviewAction.Close, ""), Decision(Review(ReviewMode.Inspect, "Закрыть")));
    }

    static (ReviewAction, string) Decision(ReviewDecision? d) => (d!.Action, d.Text);

    [AvaloniaFact]
    public void ReviewAdvisorLineFollowsAdvisorState()
    {
        var s = Settings.Shared;
        // The advisor settings are restored in finally.
        var was = (s.StyleAdvisor, s.AdvisorIntensity, s.AdvisorStyle);
        string Line(Action set)
        {
            set();
            SpeechReviewWindow.ShowReview(Phrase, Issues, 0, null, ReviewMode.Dictation, _ => { });
            return Texts(Last("Грамотная речь"));
        }
        try
        {
            Assert.Contains("Советник выключен.", Line(() => s.StyleAdvisor = false));
            Assert.Contains("Вмешательство: 0 — советник только подсвечивает.", Line(() => { s.StyleAdvisor = true; s.AdvisorIntensity = 0; }));
            Assert.Contains("Модель советника ещё не загружена", Line(() => s.AdvisorIntensity = 5));
            Assert.Contains("собачий переводчик", Line(() => s.AdvisorStyle = "dog"));
            s.AdvisorStyle = "cat";
            // In the animal style, the copy button returns AdvisorEngine's translation of the
            // phrase.
            var d = Review(ReviewMode.Inspect, "Скопировать перевод");
            Assert.Equal((ReviewAction.CopyClean, AdvisorEngine.AnimalTranslate(Phrase, true)), Decision(d));

            // The answer of the llama-server stand-in, which drops the set-off «Ну».
            Environment.SetEnvironmentVariable("SHEPOT_LLAMA_BIN", Path.Combine(EngineTests.Stubs, "llama-server"));
            // SHEPOT_LLAMA_BIN points the engine at the llama-server from the engine tests, and a
            // file of 2,000,000,000 bytes at the model path lets the advisor run.
            EngineTests.Sparse(AdvisorEngine.ModelPath, 2_000_000_000);
            Line(() => s.AdvisorStyle = "business");
            var w = Last("Грамотная речь");
            // Runs the UI loop in 100 ms slices, for up to about ten seconds, until the AI score
            // appears.
            for (int i = 0; i < 100 && !Texts(w).Contains("ИИ-оценка"); i++)
                Dispatcher.UIThread.MainLoop(new CancellationTokenSource(100).Token);
            Assert.Contains("ИИ-оценка: 3 из 5", Texts(w));
            Assert.Contains("Это более лучше, чем было вчера.", Texts(w));
            Assert.True(Btn(w, "Вставить вариант советника").IsVisible);
        }
        finally
        {
            (s.StyleAdvisor, s.AdvisorIntensity, s.AdvisorStyle) = was;
            // The server is shut down and the model file and variable are removed, so later tests
            // do not start the advisor.
            AdvisorEngine.Shared.Shutdown();
            File.Delete(AdvisorEngine.ModelPath);
            Environment.SetEnvironmentVariable("SHEPOT_LLAMA_BIN", null);
        }
    }

    [AvaloniaFact]
    public void UpdateOfferGivesThreeAnswersAndCloseMeansLater()
    {
        // An empty button name means closing the window, which must count as Later.
        foreach (var (button, answer) in new[] { ("Обновить", Updater.OfferChoice.Update),
                     ("Позже", Updater.OfferChoice.Later), ("Пропустить эту версию", Updater.OfferChoice.Skip), ("", Updater.OfferChoice.Later) })
        {
            var offer = UpdateDialog.Offer(new Updater.FeedInfo { Version = "1.5.0" });
            var w = Last("Обновление");
            Assert.Contains("Доступно обновление: Шёпот 1.5.0\nНовая версия готова к установке.", Texts(w));
            if (button == "") w.Close(); else Click(Btn(w, button));
            // Offer returns a task that completes with the dialog's answer.
            Assert.Equal(answer, offer.Result);
            Assert.False(w.IsVisible);
        }
    }

    [AvaloniaFact]
    public void FeedbackChecksLengthAndConsentShowsPayloadAndOffersMailWithoutNetwork()
    {
        var w = new FeedbackDialog();
        w.Show();
        // The message is the multi-line box, and the status line is the TextBlock with a red
        // foreground of 0xC0.
        var message = Find<TextBox>(w, t => t.AcceptsReturn);
        var status = Find<TextBlock>(w, t => t.Foreground is ISolidColorBrush { Color.R: 0xC0 });
        // «  не идёт » is ten characters with its spaces but seven without them, and it is
        // rejected as too short.
        Type(message, "  не идёт ");
        Click(Btn(w, "Отправить"));
        Assert.Equal("Опишите чуть подробнее — от 10 символов.", status.Text);

        Type(message, "Не вставляется текст в Блокнот");
        Click(Btn(w, "Отправить"));
        Assert.StartsWith("Отметьте согласие", status.Text);

        // The preview shows the program details and the log tail that would be sent.
        Click(Btn(w, "Что будет отправлено?"));
        var payload = Find<TextBox>(Last("Сведения"), _ => true).Text!;
        Assert.Contains("── Программа", payload);
        Assert.Contains("── журнал (хвост)", payload);

        Find<CheckBox>(w, c => ((TextBlock)c.Content!).Text!.StartsWith("Я прочитал")).IsChecked = true;
        Click(Btn(w, "Отправить"));
        // Sending finishes later, so jobs are pumped every 50 ms for up to 30 s until the status
        // line appears.
        for (var t = DateTime.Now; !status.IsVisible && DateTime.Now - t < TimeSpan.FromSeconds(30); Thread.Sleep(50))
            Dispatcher.UIThread.RunJobs();
        // Without network, the status gives a mail contact instead and the send button is enabled
        // again.
        Assert.Equal("Сеть недоступна. Напишите нам: support@feedback.example", status.Text);
        Assert.True(Btn(w, "Отправить").IsEnabled);
        w.Close();
    }

    [AvaloniaFact]
    public void AboutShowsVersionAndBuildFromApp()
    {
        var w = new AboutWindow();
        w.Show();
        // The version and build shown come from App.
        Assert.Contains($"Версия {App.Version} для Windows (сборка {App.Build})", Texts(w));
        w.Close();
    }
}
