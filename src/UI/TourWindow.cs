using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Shepot.Core;

namespace Shepot.UI;

/// <summary>Экскурсия по программе: несколько шагов по одному, «Назад» / «Далее».
/// Окно одно; настоящее закрытие, не прятанье, — в режиме --tour с ним завершается программа.</summary>
public sealed class TourWindow : Window
{
    private static TourWindow? _open;

    /// <summary>Шаги пересказывают только то, что уже говорят окна и меню программы.</summary>
    private static readonly (string Title, string Text)[] Steps =
    {
        ("Что такое Шёпот",
         "Локальная голосовая диктовка для русского языка. Распознавание, разбор речи и " +
         "переписывание стиля идут на вашем компьютере — звук и текст никуда не отправляются.\n\n" +
         "Программа работает из трея. Дальше — как диктовать и где что найти."),
        ("Диктовка: начать и закончить",
         "Нажмите клавишу-переключатель (её выбирают в настройках, вкладка «Клавиши») и говорите; " +
         "нажмите её ещё раз — запись остановится, текст распознается и вставится в активное окно.\n\n" +
         "Рация: удерживайте правый Alt, пока говорите.\n" +
         "Во время записи: Enter — закончить и вставить, Esc — отменить.\n" +
         "Клик по значку в трее — начать или закончить диктовку.\n\n" +
         "Распознанный текст всегда остаётся в буфере обмена — если вставка не сработала, нажмите Ctrl+V."),
        ("Плашка диктовки",
         "Во время записи внизу по центру экрана видна плашка: «Говорите…», счётчик, уровень звука " +
         "и кнопки «✓ Готово» и «✕». Пока текст распознаётся, на ней «Распознаю…».\n\n" +
         "Вид плашки и её прозрачность — в настройках, вкладка «Основные»: полная (текст и кнопки), " +
         "компактная (точка и таймер) или только точка. В компактном виде и в «точке» кнопок нет: " +
         "закончить — Enter, горячая клавиша или клик по индикатору, отменить — Esc."),
        ("Голосовые команды и авторазметка",
         "Команды произносятся отдельной фразой:\n" +
         "• «новый абзац», «новая строка»\n" +
         "• «заголовок: …», «подзаголовок: …»\n" +
         "• «список», «нумерованный список», «пункт», «конец списка»\n\n" +
         "Авторазметка расставляет абзацы, заголовки и списки сама — по паузам и по строению речи; " +
         "ручные команды всегда важнее. Макросы — свои фразы-заготовки (например «подпись»). " +
         "Всё это и формат вывода (Markdown или обычный текст) — на вкладке «Форматирование»."),
        ("Выучить слово",
         "Если программа путает слово, выделите его в любом приложении и нажмите Ctrl+Shift+Пробел, " +
         "затем впишите, как правильно. Программа запомнит пару и будет исправлять распознавание сама. " +
         "Обе формы вводятся в именительном падеже.\n\n" +
         "Все пары «как распознаётся → как правильно» — в настройках, вкладка «Словарь»: " +
         "там их можно добавить и удалить."),
        ("Грамотная речь",
         "На вкладке «Грамотная речь» включается фильтр. Он работает локально, по правилам: " +
         "слова-паразиты, повторы, спорные формулировки, тяжёлые предложения.\n\n" +
         "Режимы: подсвечивать и спрашивать, автоматически убирать паразитов или автопилот — " +
         "ИИ переписывает сам (нужен советник стиля, локальная модель Qwen3-4B).\n\n" +
         "Оценка 1–5: 5 из 5 — вставка молча; 4 — плашка с разбором по клику; 1–3 — окно разбора."),
        ("Где что лежит",
         "В меню значка в трее: «Настройки…», «Макросы…», «История» (последние надиктованные тексты — " +
         "клик копирует в буфер), «Выучить слово из выделенного», «О программе…».\n\n" +
         "Модель распознавания выбирается в настройках, вкладка «Модель».\n\n" +
         "Экскурсию можно открыть снова: «Экскурсия по программе…» в меню трея или в настройках."),
    };

    private readonly TextBlock _counter, _title, _text;
    private readonly Button _back, _next;
    private int _step;

    private TourWindow()
    {
        Title = "Экскурсия по программе — Шёпот";
        // A fixed size keeps the buttons in place from step to step.
        Width = 520; Height = 400;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;

        _counter = new TextBlock
        {
            FontSize = 12, VerticalAlignment = VerticalAlignment.Center,
            Foreground = new SolidColorBrush(Color.FromRgb(0x88, 0x88, 0x90)),
        };
        _title = new TextBlock { FontSize = 20, FontWeight = FontWeight.Bold, TextWrapping = TextWrapping.Wrap };
        _text = new TextBlock { TextWrapping = TextWrapping.Wrap, LineHeight = 20 };

        var close = new Button { Content = "Закрыть", Padding = new Thickness(18, 5) };
        close.Click += (_, _) => Close();
        _back = new Button { Content = "Назад", Padding = new Thickness(18, 5) };
        _back.Click += (_, _) => Go(_step - 1);
        _next = new Button
        {
            Content = "Далее",
            Padding = new Thickness(22, 5),
            Background = new SolidColorBrush(Color.FromRgb(0x1e, 0x40, 0xaf)),
            Foreground = Brushes.White,
        };
        // «Далее» on the last step ends the tour.
        _next.Click += (_, _) => { if (_step == Steps.Length - 1) Close(); else Go(_step + 1); };

        var bar = new DockPanel { Margin = new Thickness(0, 14, 0, 0) };
        DockPanel.SetDock(bar, Dock.Bottom);
        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 10, Children = { close, _back, _next },
        };
        DockPanel.SetDock(buttons, Dock.Right);
        bar.Children.Add(buttons);
        bar.Children.Add(_counter);
        DockPanel.SetDock(_title, Dock.Top);
        _title.Margin = new Thickness(0, 0, 0, 12);

        Content = new DockPanel { Margin = new Thickness(24), Children = { bar, _title, _text } };
    }

    /// <summary>Экскурсия ещё ни разу не показывалась.</summary>
    public static bool ShouldOffer => !Settings.Shared.TourShown;

    /// <summary>Открыть экскурсию или поднять уже открытую; <paramref name="startStep"/> −1 — первый
    /// шаг для нового окна, а у открытого — оставить текущий. <paramref name="initial"/> — показ при
    /// первом запуске: запоминается, чтобы больше не предлагать.</summary>
    public static void Open(bool initial = false, int startStep = -1)
    {
        if (initial)
        {
            Settings.Shared.TourShown = true;
            Settings.Shared.Save();
        }
        // Go clamps: -1 (and anything below) is the first step, anything past the end the last.
        if (_open is null)
        {
            _open = new TourWindow();
            // Clearing the field on close lets the next call build a fresh window.
            _open.Closed += (_, _) => _open = null;
            _open.Go(startStep);
            _open.Show();
        }
        else if (startStep != -1) _open.Go(startStep);
        _open.Activate();
    }

    /// <summary>Снимок содержимого окна в PNG для самопроверки вёрстки.</summary>
    public static void Snapshot(string path)
    {
        // Does nothing if the window is not open.
        if (_open is null) return;
        // The window itself is rendered, not only its Content, so the theme background is in the
        // picture. 96 DPI gives one pixel per unit: 520×400 makes a 520×400 PNG.
        var size = new PixelSize((int)_open.Width, (int)_open.Height);
        using var bitmap = new Avalonia.Media.Imaging.RenderTargetBitmap(size, new Vector(96, 96));
        bitmap.Render(_open);
        bitmap.Save(path);
    }

    private void Go(int step)
    {
        _step = Math.Clamp(step, 0, Steps.Length - 1);
        _counter.Text = $"Шаг {_step + 1} из {Steps.Length}";
        _title.Text = Steps[_step].Title;
        _text.Text = Steps[_step].Text;
        _back.IsEnabled = _step > 0;
    }
}
