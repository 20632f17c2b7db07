/*
 * Builds and drives the app's tabbed settings window, which reads and writes the shared Settings
 * object and calls into the model, advisor, corrections and hotkey services. One lazily created
 * instance is reused: ShowSettings and OpenForShot create it on first use, and closing only hides
 * it. Each control's change handler writes one setting, saves at once and, where needed, calls a
 * static callback that the running App assigns. Refresh copies the settings back into the controls
 * with the _loading flag raised, so those handlers ignore the programmatic changes and nothing is
 * written back.
 */
using System.Collections.ObjectModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Threading;
using Shepot.Core;
using Shepot.Win;

namespace Shepot.UI;

/// <summary>
/// Окно настроек с вкладками: основные, модель, клавиши, звук, вставка,
/// форматирование, грамотная речь и словарь. Окно создаётся один раз и только
/// прячется при закрытии, чтобы вкладка и список моделей сохранялись.
/// </summary>
public sealed class SettingsWindow : Window
{
    /// <summary>
    /// The single reused window; null until the first ShowSettings or OpenForShot call, and kept
    /// alive afterwards because OnClosing hides instead of closing.
    /// </summary>
    static SettingsWindow? _instance;
    /// <summary>Перезапустить движок, когда сменилась модель.</summary>
    public static Action? RestartEngine;
    /// <summary>Открыть окно проверки обновлений.</summary>
    public static Action? CheckUpdates;
    /// <summary>Пересобрать плашку диктовки у работающего App.</summary>
    public static Action? PreviewHud;
    /// <summary>Пересобрать режим «микрофон наготове» у работающего App.</summary>
    public static Action? ApplyMicStandby;

    /// <summary>
    /// Posts to the UI thread so any thread can call it, creates the window on first use, and
    /// re-reads settings before showing so a window hidden earlier does not show stale values.
    /// </summary>
    public static void ShowSettings()
    {
        Dispatcher.UIThread.Post(() =>
        {
            _instance ??= new SettingsWindow();
            _instance.Refresh();
            _instance.Show();
            _instance.Activate();
        });
    }

    /// <summary>Обновить содержимое, если окно уже открыто (после входа, скачивания модели).</summary>
    public static void RefreshIfVisible()
    {
        // A hidden window is skipped here because ShowSettings refreshes it anyway before showing
        // it again.
        Dispatcher.UIThread.Post(() =>
        {
            if (_instance is { IsVisible: true }) _instance.Refresh();
        });
    }

    /// <summary>
    /// Each Ids array is parallel to its Titles array: a combo box shows the titles, and the
    /// selected index picks the stored id at the same position, so both arrays must keep the same
    /// order and length.
    /// </summary>
    static readonly string[] LangIds = { "ru", "en", "auto" };
    static readonly string[] LangTitles = { "Русский", "Английский", "Определять автоматически" };
    static readonly string[] HudIds = { "full", "compact", "dot" };
    static readonly string[] HudTitles =
        { "Полная: текст и кнопки", "Компактная: точка и таймер", "Только точка" };
    static readonly string[] SqIds = { "off", "highlight", "autoclean", "autopilot" };
    static readonly string[] SqTitles =
    {
        "Выключено", "Подсвечивать и спрашивать",
        "Автоматически убирать паразитов", "Автопилот: ИИ переписывает сам",
    };
    static readonly string[] StyleIds = { "neutral", "simple", "business", "legal", "kids", "gopnik", "zek", "dog", "cat" };
    static readonly string[] StyleTitles =
        { "Как у автора", "Простая и ясная", "Деловая", "Юридически выверенная",
          "Детская", "Гопник 🧢", "Зэк 🚬", "Собака 🐶", "Кошка 🐱" };

    /// <summary>
    /// Controls are assigned only in the constructor; default! only satisfies nullable analysis
    /// until then.
    /// </summary>
    readonly ComboBox _lang = default!, _hotkey = default!, _format = default!,
        _sqMode = default!, _style = default!, _hudStyle = default!;
    readonly Slider _hudAlpha = default!;
    readonly TextBlock _hudAlphaLabel = default!;
    readonly CheckBox _sounds = default!, _autostart = default!, _autoUpdate = default!,
        _ptt = default!, _echo = default!, _mute = default!, _standby = default!,
        _paste = default!, _space = default!, _clip = default!, _commands = default!,
        _autoFmt = default!, _advisor = default!;
    readonly TabControl _tabs = default!;
    readonly Slider _intensity = default!;
    readonly TextBlock _intensityLabel = default!;
    readonly TextBlock _advisorStatus = default!;
    readonly TextBlock _diskLabel = default!;
    readonly TextBlock _versionLabel = default!;
    readonly ListBox _models = default!;
    readonly ListBox _dict = default!;
    readonly ObservableCollection<string> _modelRows = new();
    readonly ObservableCollection<string> _dictRows = new();
    readonly StackPanel _advisorGroup = default!;
    /// <summary>
    /// Raised by Refresh while it sets control values; every change handler returns early while it
    /// is true, so reloading neither saves nor fires RestartEngine, PreviewHud or ApplyMicStandby.
    /// </summary>
    bool _loading;

    /// <summary>
    /// Builds every tab's controls and handlers first, then assembles the tab control, then calls
    /// Refresh once to load the current values.
    /// </summary>
    SettingsWindow()
    {
        Title = "Настройки Шёпота"; Width = 700; Height = 520;
        CanResize = false; WindowStartupLocation = WindowStartupLocation.CenterScreen;

        // Вкладка «Основные».
        _lang = Combo(LangTitles, i => { Settings.Shared.Language = LangIds[i]; Save(); RestartEngine?.Invoke(); });
        _sounds = Check("Звуковые сигналы начала и конца записи",
            v => { Settings.Shared.Sounds = v; Save(); });
        // Besides storing the wish, the handler switches the system autostart entry immediately
        // through Autostart.SetEnabled.
        _autostart = Check("Запускать «Шёпот» при входе в систему",
            v => { Settings.Shared.AutostartWanted = v; Save(); Autostart.SetEnabled(v); });
        _autoUpdate = Check("Проверять обновления автоматически",
            v => { Settings.Shared.AutoUpdateCheck = v; Save(); });
        var check = Btn("Проверить сейчас", () => CheckUpdates?.Invoke());
        var tour = Btn("Экскурсия по программе…", () => TourWindow.Open());
        _versionLabel = Secondary("");
        // PreviewHud lets the running App rebuild the dictation panel at once, so the user sees
        // the new style without restarting.
        _hudStyle = Combo(HudTitles, i =>
        {
            Settings.Shared.HudStyle = HudIds[i]; Save();
            PreviewHud?.Invoke();
        });
        // The slider is in transparency percent (0 to 80), while the setting stores opacity, so
        // the opacity it can set runs from 100 down to 20.
        _hudAlpha = new Slider { Minimum = 0, Maximum = 80, Width = 300, VerticalAlignment = VerticalAlignment.Center };
        _hudAlphaLabel = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        _hudAlpha.PropertyChanged += (_, e) =>
        {
            // PropertyChanged fires for every property of the slider, so only Value changes are
            // handled, and none while Refresh is loading.
            if (e.Property != RangeBase.ValueProperty || _loading) return;
            // Converts transparency to stored opacity: a slider value of 29.6 rounds to 30, giving
            // HudOpacity 70 and the label "30 %"; Refresh applies the reverse, 100 − HudOpacity.
            Settings.Shared.HudOpacity = 100 - (int)Math.Round(_hudAlpha.Value);
            _hudAlphaLabel.Text = $"{100 - Settings.Shared.HudOpacity} %";
            Save();
            PreviewHud?.Invoke();
        };
        // Page wraps each tab's content in a ScrollViewer, which keeps long tabs usable in this
        // fixed 700×520 window that cannot be resized.
        var general = Page(Row("Язык распознавания:", _lang), _sounds, _autostart, _autoUpdate,
            new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, Children = { check, tour } },
            Spacer(), Row("Панель диктовки:", _hudStyle),
            new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, Children =
                { new TextBlock { Text = "Прозрачность:", Width = 160, VerticalAlignment = VerticalAlignment.Center }, _hudAlpha, _hudAlphaLabel } },
            Secondary("В компактном виде и в «точке» кнопок нет: закончить — Enter, горячая клавиша или клик по индикатору, отменить — Esc. Сообщения показываются одной строкой."),
            Spacer(), _versionLabel);

        // Вкладка «Модель».
        _models = new ListBox { ItemsSource = _modelRows, Height = 250 };
        _diskLabel = Secondary("");
        // Changing the active model saves it, asks the App to restart the recognition engine, then
        // refreshes so the check mark moves to the new row.
        var use = Btn("Сделать активной", () =>
        {
            var m = SelectedModel(); if (m is null) return;
            Settings.Shared.ModelId = m.Id; Save(); RestartEngine?.Invoke(); Refresh();
        });
        // Already-downloaded models are ignored; the immediate Refresh shows the state at that
        // moment, and later progress appears through RefreshIfVisible or the next Refresh.
        var download = Btn("Загрузить", () =>
        {
            var m = SelectedModel();
            if (m is null || ModelManager.Shared.IsDownloaded(m)) return;
            ModelManager.Shared.Download(m); Refresh();
        });
        // The active model cannot be deleted from here; the user must make another model active
        // first.
        var delete = Btn("Удалить с диска", () =>
        {
            var m = SelectedModel();
            if (m is null || m.Id == Settings.Shared.ModelId) return;
            ModelManager.Shared.Delete(m); Refresh();
        });
        var how = Btn("Какую модель выбрать?", () => Msg.Show(
            "Модели распознавания",
            "GigaAM-v3 (Сбер) — рекомендуется: только русский, быстрая на обычном процессоре, ставит пунктуацию, не выдумывает титры на тишине.\n\nWhisper Turbo v3 — точнее на смешанной речи и терминах, но на процессоре без видеокарты заметно медленнее и требует больше памяти.\n\nWhisper Small / Medium — компромисс для слабых машин.\n\nМодели скачиваются один раз и лежат в %APPDATA%\\Shepot\\models."));
        var model = Page(_models,
            new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { use, download, delete, how } },
            _diskLabel,
            Secondary("Смена модели перезапускает движок распознавания. GigaAM-v3 — только русский."));

        // Вкладка «Клавиши».
        _hotkey = Combo(KeyboardHook.TogglePresets.Select(p => p.Title).ToArray(), i =>
        {
            // The combo's items come from KeyboardHook.TogglePresets in order, so the selected
            // index maps straight back to the preset whose Id is stored.
            Settings.Shared.TogglePreset = KeyboardHook.TogglePresets[i].Id; Save();
        });
        _ptt = Check("Рация: удерживать правый Alt, пока говорите",
            v => { Settings.Shared.PttEnabled = v; Save(); });
        var hotkeys = Page(Row("Переключатель диктовки:", _hotkey), _ptt, Spacer(),
            Secondary("Во время записи: Enter — закончить и вставить, Esc — отменить.\n" +
                      "Ctrl+Shift+Пробел — выучить выделенное слово (словарь распознавания).\n" +
                      "Клик по значку в трее — начать или закончить диктовку."));

        // Вкладка «Звук» — чтобы в диктовку не попадало то, что играет сам компьютер.
        _echo = Check("Убирать звук компьютера из диктовки",
            v => { Settings.Shared.EchoCancel = v; Save(); ApplyMicStandby?.Invoke(); });
        // Each sound option calls ApplyMicStandby after saving, since echo cancelling, muting and
        // standby all change how the App keeps the microphone open.
        _mute = Check("Приглушать звук компьютера на время диктовки",
            v => { Settings.Shared.MuteWhileDictating = v; Save(); ApplyMicStandby?.Invoke(); });
        _standby = Check("Микрофон наготове — запись начинается мгновенно",
            v => { Settings.Shared.MicStandby = v; Save(); ApplyMicStandby?.Invoke(); });
        var sound = Page(_echo,
            Secondary("Если во время диктовки на компьютере идёт видео или музыка, Шёпот вычитает этот звук из записи и распознаёт только ваш голос. Звук при этом продолжает играть. В наушниках ничего вычитать не нужно — настройка просто не срабатывает.\n" +
                      "Шёпот слушает звук компьютера только во время диктовки и никуда его не сохраняет."),
            Spacer(), _mute,
            Secondary("Запасной способ: пока идёт запись, звук выключается, после — возвращается. Вычитание при этом не нужно и не работает; сигнал начала записи не слышен."),
            Spacer(), _standby,
            Secondary("Обычно микрофон включается в момент нажатия клавиши, и на это может уходить до полсекунды — начало фразы пропадает. С этой настройкой микрофон (а при включённом вычитании — и звук компьютера) слушается всё время, пока вы за компьютером, и запись стартует сразу. До нажатия клавиши ничего не записывается и не сохраняется. Значок микрофона на панели задач будет гореть постоянно. С Bluetooth-наушниками не действует: иначе в них упало бы качество звука."));

        // Вкладка «Вставка».
        _paste = Check("Вставлять текст в активное окно (Ctrl+V)",
            v => { Settings.Shared.AutoPaste = v; Save(); });
        _space = Check("Добавлять пробел после фразы",
            v => { Settings.Shared.AppendSpace = v; Save(); });
        _clip = Check("Возвращать прежнее содержимое буфера обмена",
            v => { Settings.Shared.RestoreClipboard = v; Save(); });
        var pasting = Page(_paste, _space, _clip, Spacer(),
            Secondary("Распознанный текст всегда остаётся в буфере обмена — если вставка не сработала, нажмите Ctrl+V."));

        // Вкладка «Форматирование».
        _commands = Check("Голосовые команды и макросы",
            v => { Settings.Shared.FormattingEnabled = v; Save(); });
        _autoFmt = Check("Авторазметка по паузам и смыслу",
            v => { Settings.Shared.AutoFormat = v; Save(); });
        // Index 0 stores "markdown" and index 1 "plain"; Refresh maps every stored value other
        // than "plain" back to index 0.
        _format = Combo(new[] { "Markdown (заголовки, списки)", "Обычный текст" },
            i => { Settings.Shared.OutputFormat = i == 0 ? "markdown" : "plain"; Save(); });
        var macros = Btn("Макросы…", () => MacroEditorWindow.ShowEditor());
        var commands = Btn("Какие команды понимает…", () => Msg.Show(
            "Голосовые команды",
            "Команды произносятся отдельной фразой:\n\n" +
            "• «новый абзац», «новая строка»\n" +
            "• «заголовок: …», «подзаголовок: …»\n" +
            "• «список», «нумерованный список», «пункт», «конец списка»\n\n" +
            "Авторазметка расставляет абзацы, заголовки и списки сама — по паузам и по строению речи; ручные команды всегда важнее.\n\n" +
            "Макросы — свои фразы-заготовки (например «подпись»)."));
        var format = Page(_commands, _autoFmt, Row("Формат вывода:", _format),
            new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { macros, commands } });

        // Вкладка «Грамотная речь» — советник и фильтр паразитов в одном месте.
        _sqMode = Combo(SqTitles, i =>
        {
            // «Автопилот» без советника работал бы молча — не даём сохранить такое состояние.
            var mode = SqIds[i];
            // Choosing autopilot while the style advisor is off is refused: nothing is saved, and
            // the message explains that the advisor must be enabled first.
            if (mode == "autopilot" && !Settings.Shared.StyleAdvisor)
            {
                Msg.Show("Автопилот", "Автопилоту нужен включённый советник стиля: поставьте галочку «Советник стиля» и дождитесь загрузки модели.");
                // Refresh puts the combo back on the saved mode; because _loading is raised during
                // it, resetting the selection does not re-enter this handler.
                Refresh();
                return;
            }
            // Refresh after saving also shows or hides the advisor group, which is visible only
            // for the highlight and autopilot modes.
            Settings.Shared.SpeechQualityMode = mode; Save();
            Refresh();
        });
        _advisor = Check("Советник стиля (локальный ИИ, Qwen3-4B, ~2,4 ГБ)", v =>
        {
            Settings.Shared.StyleAdvisor = v; Save();
            // The download starts only when the model is missing and not already downloading, so
            // toggling the checkbox repeatedly does not start a second download.
            if (v && !AdvisorEngine.Shared.ModelDownloaded
                && AdvisorEngine.Shared.Current != AdvisorEngine.Status.Downloading)
            {
                Msg.Show("Модель советника", "Начинаю загрузку модели Qwen3-4B (~2,4 ГБ). Она скачивается один раз и работает потом без интернета. Диктовать можно и во время загрузки.");
                AdvisorEngine.Shared.DownloadModel();
            }
            // Turning the advisor off while autopilot is selected drops the mode to highlight,
            // which keeps autopilot from being saved without the advisor.
            if (!v && Settings.Shared.SpeechQualityMode == "autopilot")
            {
                Settings.Shared.SpeechQualityMode = "highlight"; Save();
            }
            Refresh();
        });
        _advisorStatus = Secondary("");
        _style = Combo(StyleTitles, i => { Settings.Shared.AdvisorStyle = StyleIds[i]; Save(); });
        // Snapping to ticks of 1 keeps the value a whole number from 0 to 10, so the rounding
        // below only removes floating-point noise.
        _intensity = new Slider { Minimum = 0, Maximum = 10, TickFrequency = 1,
            IsSnapToTickEnabled = true, Width = 300, VerticalAlignment = VerticalAlignment.Center };
        _intensityLabel = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        _intensity.PropertyChanged += (_, e) =>
        {
            // Same filter as the opacity slider: only Value changes outside Refresh are saved.
            if (e.Property != RangeBase.ValueProperty || _loading) return;
            Settings.Shared.AdvisorIntensity = (int)Math.Round(_intensity.Value);
            _intensityLabel.Text = $"{Settings.Shared.AdvisorIntensity} из 10";
            Save();
        };
        var deleteAdvisor = Btn("Удалить модель советника", () =>
        {
            AdvisorEngine.Shared.DeleteModel(); Refresh();
        });
        // The advisor controls are grouped in one panel so that Refresh can hide them all
        // together, depending on the speech quality mode.
        _advisorGroup = new StackPanel { Spacing = 8, Children =
        {
            Secondary("Переписывание фраз — советник в окне разбора и автопилот:"),
            _advisor,
            _advisorStatus,
            Row("Стиль:", _style),
            new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, Children =
                { new TextBlock { Text = "Вмешательство:", Width = 160, VerticalAlignment = VerticalAlignment.Center }, _intensity, _intensityLabel } },
            Secondary("0 — только подсветка правилами · 5 — умеренная правка · 10 — полная переработка под стиль. Собака и кошка — мгновенные переводчики, ИИ-модель им не нужна."),
            deleteAdvisor,
        }};
        var filter = Btn("Что ищет фильтр…", () => Msg.Show(
            "Грамотная речь",
            "Фильтр работает локально, по правилам:\n\n• слова-паразиты в обособленной позиции («ну», «как бы», «короче»);\n• повторы слова подряд и навязчивое повторение по всей фразе;\n• спорные формулировки («более лучше», «согласно договора», «оплатить за»);\n• тяжёлые предложения: длиннее 30 слов, 6+ запятых, «который» дважды, три предложения подряд с одного слова.\n\nОценка 1–5: формулировки весят вдвое больше паразитов. 5 из 5 — вставка молча; 4 — плашка с разбором по клику; 1–3 — окно разбора."));
        var quality = Page(Row("Режим:", _sqMode), _advisorGroup, filter);

        // Вкладка «Словарь» — пары «что распознаётся → как правильно» (словарь исправлений).
        _dict = new ListBox { ItemsSource = _dictRows, Height = 250 };
        // The dialog opens with an empty word; after a pair is added, the engine restarts, because
        // the corrections feed the recognition model's prompt, and the list is reloaded.
        var addPair = Btn("Добавить пару…", () => LearnDialog.ShowSingle("", (wrong, right) =>
        {
            Corrections.Add(wrong, right); RestartEngine?.Invoke(); Refresh();
        }));
        var removePair = Btn("Удалить", () =>
        {
            // A selected index of −1 means no row is selected.
            if (_dict.SelectedIndex < 0) return;
            var pairs = Corrections.Load();
            // The list is read again from Corrections rather than from the displayed rows, and the
            // range check guards against the file having fewer pairs than the list now shows.
            if (_dict.SelectedIndex >= pairs.Count) return;
            // The pair is removed by its recognised (wrong) spelling, Item1; the row index is
            // matched to the loaded pairs by position, which works because Refresh builds the rows
            // from Corrections.Load in the same order.
            Corrections.Remove(pairs[_dict.SelectedIndex].Item1);
            RestartEngine?.Invoke(); Refresh();
        });
        // OpenFile creates the corrections file if it is missing, so the editor always has
        // something to open.
        var openFile = Btn("Файл…", () => OpenFile(Paths.CorrectionsFile));
        var dict = Page(
            Secondary("Пары «как распознаётся → как правильно». Правильные написания попадают в подсказку модели."),
            _dict,
            new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { addPair, removePair, openFile } },
            Secondary("Быстрое обучение: выделите слово в любом приложении и нажмите Ctrl+Shift+Пробел."));

        // The tabs are added in a fixed order, and OpenForShot selects them by this index.
        _tabs = new TabControl();
        _ = _tabs.Items.Add(new TabItem { Header = "Основные", Content = general });
        _ = _tabs.Items.Add(new TabItem { Header = "Модель", Content = model });
        _ = _tabs.Items.Add(new TabItem { Header = "Клавиши", Content = hotkeys });
        _ = _tabs.Items.Add(new TabItem { Header = "Звук", Content = sound });
        _ = _tabs.Items.Add(new TabItem { Header = "Вставка", Content = pasting });
        _ = _tabs.Items.Add(new TabItem { Header = "Форматирование", Content = format });
        _ = _tabs.Items.Add(new TabItem { Header = "Грамотная речь", Content = quality });
        _ = _tabs.Items.Add(new TabItem { Header = "Словарь", Content = dict });
        Content = new Border { Padding = new Thickness(12), Child = _tabs };

        // Loads current settings into every control; it must run after all controls exist, because
        // Refresh touches each of them.
        Refresh();
    }

    /// <summary>Открыть окно сразу на вкладке с индексом <paramref name="tab"/> (для автоснимка).</summary>
    public static void OpenForShot(int tab)
    {
        // Unlike ShowSettings, this runs directly rather than posting, so the caller must already
        // be on the UI thread that Avalonia controls require.
        _instance ??= new SettingsWindow();
        _instance.Refresh();
        // Clamps the requested tab to a valid index: with 8 tabs, 12 becomes 7 and −3 becomes 0.
        _instance._tabs.SelectedIndex = Math.Max(0, Math.Min(
            _instance._tabs.ItemCount - 1, tab));
        _instance.Show();
    }

    /// <summary>Снимок содержимого окна в PNG для самопроверки вёрстки.</summary>
    public static void Snapshot(string path)
    {
        // Returns silently when the window has not been created yet or its content is not a
        // visual.
        if (_instance?.Content is not Visual root) return;
        // The bitmap uses the window's set Width and Height (700×520) at 96 DPI, which gives one
        // pixel per device-independent unit.
        var size = new PixelSize((int)_instance.Width, (int)_instance.Height);
        using var bitmap = new Avalonia.Media.Imaging.RenderTargetBitmap(size, new Vector(96, 96));
        bitmap.Render(root);
        bitmap.Save(path);
    }

    /// <summary>Заполнить элементы управления текущими настройками, без обратной записи.</summary>
    public void Refresh()
    {
        // Must be set before any control is touched and cleared only at the end, otherwise each
        // assignment below would trigger its save handler.
        _loading = true;
        var s = Settings.Shared;
        // Unknown stored ids (IndexOf returns −1) show the first item instead of leaving the combo
        // empty; that fallback is not saved because _loading is set.
        _lang.SelectedIndex = Math.Max(0, Array.IndexOf(LangIds, s.Language));
        _sounds.IsChecked = s.Sounds;
        _echo.IsChecked = s.EchoCancel;
        _mute.IsChecked = s.MuteWhileDictating;
        _standby.IsChecked = s.MicStandby;
        _autostart.IsChecked = s.AutostartWanted;
        _autoUpdate.IsChecked = s.AutoUpdateCheck;
        _hudStyle.SelectedIndex = Math.Max(0, Array.IndexOf(HudIds, s.HudStyle));
        // Inverse of the slider handler: opacity 70 shows as transparency 30.
        _hudAlpha.Value = 100 - s.HudOpacity;
        _hudAlphaLabel.Text = $"{100 - s.HudOpacity} %";
        _versionLabel.Text =
            $"Шёпот {App.Version} (сборка {App.Build}) · " +
            "© 2026 Тихая Мастерская, г. Приречный · quietworks.example";

        // The user's row selection is remembered before the rows are rebuilt, so refreshing for
        // download progress does not lose it.
        var selection = _models.SelectedIndex;
        _modelRows.Clear();
        foreach (var m in ModelCatalog.All)
        {
            var progress = ModelManager.Shared.Progress(m.Id);
            // Downloads in progress take priority over every other state; a progress of 0.437
            // shows as "загрузка 43%" because the cast truncates.
            var state = progress.HasValue ? $"загрузка {(int)(progress.Value * 100)}%"
                : ModelManager.Shared.IsBundled(m) ? "в комплекте"
                : ModelManager.Shared.IsDownloaded(m) ? "на диске"
                : $"не загружена, {m.SizeMB} МБ";
            var check = s.ModelId == m.Id ? "✓ " : "    ";
            _modelRows.Add($"{check}{m.Title} — {state} · {m.Note}");
        }
        // Rows are added in ModelCatalog.All order, so a row index is a catalog index; if the old
        // selection is out of range, the active model's row is selected, or none when it is not in
        // the catalog.
        _models.SelectedIndex = selection >= 0 && selection < _modelRows.Count
            ? selection : ModelCatalog.All.FindIndex(m => m.Id == s.ModelId);
        // Uses decimal megabytes with integer division, so 1,500,000,000 bytes shows as 1500 МБ.
        _diskLabel.Text = $"Занято моделями на диске: {ModelManager.Shared.DiskUsageBytes() / 1_000_000} МБ";

        // An unknown preset id falls back to the first preset in the list.
        _hotkey.SelectedIndex = Math.Max(0, KeyboardHook.TogglePresets
            .ToList().FindIndex(p => p.Id == s.TogglePreset));
        _ptt.IsChecked = s.PttEnabled;
        _paste.IsChecked = s.AutoPaste;
        _space.IsChecked = s.AppendSpace;
        _clip.IsChecked = s.RestoreClipboard;
        _commands.IsChecked = s.FormattingEnabled;
        _autoFmt.IsChecked = s.AutoFormat;
        // The advisor group's visibility follows the mode here; that is why the mode handlers call
        // Refresh after saving.
        _format.SelectedIndex = s.OutputFormat == "plain" ? 1 : 0;
        _sqMode.SelectedIndex = Math.Max(0, Array.IndexOf(SqIds, s.SpeechQualityMode));
        _advisor.IsChecked = s.StyleAdvisor;
        _style.SelectedIndex = Math.Max(0, Array.IndexOf(StyleIds, s.AdvisorStyle));
        _intensity.Value = s.AdvisorIntensity;
        _intensityLabel.Text = $"{s.AdvisorIntensity} из 10";
        _advisorStatus.Text = AdvisorStatusText();
        _advisorGroup.IsVisible = s.SpeechQualityMode is "highlight" or "autopilot";

        // The selected pair is restored only when its index still exists after the list is
        // rebuilt; for example, after the last row is removed the selection stays cleared.
        var dictSelection = _dict.SelectedIndex;
        _dictRows.Clear();
        foreach (var (wrong, right) in Corrections.Load())
            _dictRows.Add($"{wrong}   →   {right}");
        if (dictSelection >= 0 && dictSelection < _dictRows.Count) _dict.SelectedIndex = dictSelection;

        // From here on, user changes to the controls are saved again.
        _loading = false;
    }

    static string AdvisorStatusText()
    {
        var a = AdvisorEngine.Shared;
        // A missing advisor binary overrides every engine status, since the advisor cannot run at
        // all in that case.
        if (!AdvisorEngine.BinaryAvailable) return "В этой сборке нет llama-server — советник недоступен.";
        return a.Current switch
        {
            AdvisorEngine.Status.Downloading => $"Модель загружается: {(int)(a.DownloadProgress * 100)}%…",
            AdvisorEngine.Status.NoModel => "Модель не загружена (скачается при включении советника).",
            AdvisorEngine.Status.Starting => "Модель запускается…",
            AdvisorEngine.Status.Ready => "Модель загружена и работает.",
            AdvisorEngine.Status.Failed => "Сбой советника: " + a.FailureReason,
            _ => "Модель на диске, запустится при первом обращении.",
        };
    }

    ModelInfo? SelectedModel()
    {
        var i = _models.SelectedIndex;
        // Maps the list's selected index straight into ModelCatalog.All, relying on Refresh adding
        // rows in catalog order; returns null when nothing is selected or the index is out of
        // range.
        return i < 0 || i >= ModelCatalog.All.Count ? null : ModelCatalog.All[i];
    }

    /// <summary>
    /// Every handler saves immediately after changing a value; there is no separate apply step.
    /// </summary>
    static void Save() => Settings.Shared.Save();

    static void OpenFile(string path)
    {
        try
        {
            // A missing file is first created with an empty JSON object so that the editor has a
            // file to open.
            if (!File.Exists(path)) File.WriteAllText(path, "{\n}\n");
            // Uses Notepad on Windows and the system "open" command elsewhere; the path is quoted
            // to survive spaces, and any exception is swallowed, so a failure leaves the window
            // unchanged.
            _ = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = OperatingSystem.IsWindows() ? "notepad.exe" : "open",
                Arguments = "\"" + path + "\"",
                UseShellExecute = true,
            });
        }
        catch { }
    }

    static Control Spacer() => new Border { Height = 6 };

    /// <summary>
    /// Small gray wrapped text used for hints and for status labels that Refresh fills in later.
    /// </summary>
    static TextBlock Secondary(string text) => new()
    {
        Text = text, FontSize = 11.5, TextWrapping = Avalonia.Media.TextWrapping.Wrap,
        Foreground = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.FromRgb(119, 119, 128)),
    };

    static Button Btn(string title, Action click)
    {
        var b = new Button { Content = title, Padding = new Thickness(14, 5) };
        b.Click += (_, _) => click();
        return b;
    }

    CheckBox Check(string title, Action<bool> setter)
    {
        var c = new CheckBox { Content = title };
        // Reacts only to user changes; an indeterminate (null) state is passed to the setter as
        // false.
        c.IsCheckedChanged += (_, _) => { if (!_loading) setter(c.IsChecked == true); };
        return c;
    }

    ComboBox Combo(string[] titles, Action<int> setter)
    {
        var c = new ComboBox { ItemsSource = titles, MinWidth = 300 };
        // Ignores changes made by Refresh, and index −1, which occurs when the selection is
        // cleared.
        c.SelectionChanged += (_, _) => { if (!_loading && c.SelectedIndex >= 0) setter(c.SelectedIndex); };
        return c;
    }

    static Control Row(string label, Control control) => new StackPanel
    {
        Orientation = Orientation.Horizontal, Spacing = 10,
        Children = { new TextBlock { Text = label, Width = 160, VerticalAlignment = VerticalAlignment.Center }, control },
    };

    /// <summary>
    /// Stacks the given controls vertically with uniform margins and spacing, in argument order,
    /// inside a scroll viewer.
    /// </summary>
    static Control Page(params Control[] children)
    {
        var panel = new StackPanel { Margin = new Thickness(18, 14), Spacing = 10 };
        foreach (var child in children) panel.Children.Add(child);
        return new ScrollViewer { Content = panel };
    }

    protected override void OnClosing(WindowClosingEventArgs e)
    {
        // Cancelling the close and hiding instead keeps the single instance, its selected tab and
        // its list selections alive for the next ShowSettings.
        e.Cancel = true;
        Hide();
    }
}
