/*
 * Shows one reusable review window for a dictated phrase. It scores the phrase, tints each issue's
 * character ranges in the text, lists the hints and fills a style-advisor pane, then reports the
 * user's choice through a one-shot callback. ShowReview posts to the UI thread, creates the window
 * on first use and hands the data to Populate, which first cancels any review still awaiting a
 * decision. Every button and the window's close go through Finish, which clears the callback
 * before calling it, so each review gets at most one decision. The retry button leaves its score
 * in a static slot that TakeRetryScore reads and clears.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Shepot.Core;
using Shepot.Win;

namespace Shepot.UI;

/// Окно разбора продиктованной фразы: оценка, подсветка замечаний, советник стиля и выбор,
/// что вставить (как есть, очищенный вариант или вариант советника).
public sealed class SpeechReviewWindow : Window
{
    /// <summary>
    /// The single window instance is created lazily on the UI thread and kept for reuse, because
    /// closing is turned into hiding.
    /// </summary>
    static SpeechReviewWindow? _instance;
    /// <summary>
    /// Written by the retry button and consumed by TakeRetryScore, so the next review can show it
    /// as the previous score.
    /// </summary>
    static int? _retryScore;

    readonly TextBlock _scoreLabel;
    readonly TextBlock _attemptLabel;
    readonly SelectableTextBlock _textView;
    readonly TextBlock _hintsView;
    readonly TextBlock _advisorTitle;
    readonly TextBlock _advisorView;
    readonly Button _advisorBtn;
    readonly Button _cleanBtn;
    readonly Button _copyBtn;
    readonly Button _asisBtn;
    readonly Button _cancelBtn;

    /// <summary>
    /// State of the current review; the buttons read these fields at click time, so they always act
    /// on the latest Populate.
    /// </summary>
    string _pendingText = "";
    List<SpeechIssue> _pendingIssues = new();
    /// <summary>
    /// Handle of the window to refocus before inserting; zero skips refocusing.
    /// </summary>
    nint _prevWindow;
    ReviewMode _mode;
    string? _advisorSuggestion;
    /// <summary>
    /// Null means no review is waiting for a decision; Finish and Populate clear it before invoking
    /// it.
    /// </summary>
    Action<ReviewDecision>? _completion;

    /// Оценка фразы, с которой пользователь ушёл на повтор; читается один раз.
    public static int? TakeRetryScore()
    {
        // Read-and-clear: a second call without a new retry returns null.
        var score = _retryScore;
        _retryScore = null;
        return score;
    }

    public static void ShowReview(string text, List<SpeechIssue> issues, nint prevWindow, int? previousScore,
        ReviewMode mode, Action<ReviewDecision> completion)
    {
        // Posting lets callers on any thread use this; the window is built and filled on the UI
        // thread.
        Dispatcher.UIThread.Post(() =>
        {
            // Reusing the instance means a new call replaces whatever review is showing.
            _instance ??= new SpeechReviewWindow();
            _instance.Populate(text, issues, prevWindow, previousScore, mode, completion);
        });
    }

    static IBrush Rgb(byte r, byte g, byte b) => new SolidColorBrush(Color.FromRgb(r, g, b));

    /// <summary>
    /// Wraps a control in a bordered, fixed-height box that scrolls vertically when the content is
    /// taller.
    /// </summary>
    static ScrollViewer Framed(Control child, Thickness padding, double height) => new()
    {
        Content = new Border { Padding = padding, Child = child },
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        BorderBrush = Rgb(204, 204, 210),
        BorderThickness = new Thickness(1),
        Height = height,
    };

    /// <summary>
    /// Inspect mode reports Close and every other mode reports Cancel, for both the cancel button
    /// and the window close.
    /// </summary>
    ReviewDecision CancelDecision() => new()
    {
        Action = _mode == ReviewMode.Inspect ? ReviewAction.Close : ReviewAction.Cancel
    };

    /// <summary>
    /// Builds the layout once; all per-review content is set later by Populate.
    /// </summary>
    SpeechReviewWindow()
    {
        Title = "Грамотная речь — Шёпот";
        Width = 660;
        Height = 640;
        CanResize = true;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;

        _scoreLabel = new TextBlock { FontSize = 20, FontWeight = FontWeight.Bold };
        _attemptLabel = new TextBlock { FontSize = 11.5, Foreground = Rgb(119, 119, 128), IsVisible = false };

        _textView = new SelectableTextBlock { FontSize = 13.5, TextWrapping = TextWrapping.Wrap };
        var textScroll = Framed(_textView, new Thickness(10), 210);

        _advisorTitle = new TextBlock
        {
            Text = "💡 Советник стиля (локальный ИИ):", FontSize = 12, FontWeight = FontWeight.SemiBold
        };
        _advisorView = new TextBlock { FontSize = 12.5, TextWrapping = TextWrapping.Wrap };
        var advisorScroll = Framed(_advisorView, new Thickness(8, 6), 84);

        _advisorBtn = new Button
        {
            Content = "Вставить вариант советника",
            Padding = new Thickness(14, 5),
            IsVisible = false,
            HorizontalAlignment = HorizontalAlignment.Right,
        };
        _advisorBtn.Click += (_, _) => AdvisorTapped();

        _hintsView = new TextBlock
        {
            FontSize = 11.5, TextWrapping = TextWrapping.Wrap, Foreground = Rgb(102, 102, 112)
        };
        var hintsScroll = Framed(_hintsView, new Thickness(8, 6), 108);

        _cancelBtn = new Button { Content = "Отмена", Padding = new Thickness(16, 5) };
        _cancelBtn.Click += (_, _) => Finish(CancelDecision());

        var retryBtn = new Button { Content = "🎙 Повторить фразу", Padding = new Thickness(14, 5) };
        ToolTip.SetTip(retryBtn, "Продиктовать эту же мысль заново — попробуйте чище!");
        retryBtn.Click += (_, _) =>
        {
            // The score is computed from the issues of the phrase being abandoned, before Finish
            // clears the callback.
            _retryScore = SpeechQuality.Score(_pendingIssues);
            Finish(new ReviewDecision { Action = ReviewAction.Retry });
        };

        _asisBtn = new Button { Content = "Как есть", Padding = new Thickness(16, 5) };
        _asisBtn.Click += (_, _) => Finish(new ReviewDecision { Action = ReviewAction.Insert, Text = _pendingText });

        _cleanBtn = new Button
        {
            Content = "Вставить очищенный",
            Padding = new Thickness(16, 5),
            Background = Rgb(37, 99, 235),
            Foreground = Brushes.White,
        };
        _cleanBtn.Click += (_, _) => Finish(new ReviewDecision
        {
            Action = ReviewAction.Insert, Text = SpeechQuality.Clean(_pendingText, _pendingIssues)
        });

        _copyBtn = new Button
        {
            Content = "Скопировать очищенный",
            Padding = new Thickness(16, 5),
            Background = Rgb(37, 99, 235),
            Foreground = Brushes.White,
            IsVisible = false,
        };
        _copyBtn.Click += (_, _) => Finish(new ReviewDecision
        {
            Action = ReviewAction.CopyClean, Text = SpeechQuality.Clean(_pendingText, _pendingIssues)
        });

        // The star column is a spacer that pushes the as-is, clean and copy buttons to the right
        // edge, while cancel and retry stay on the left.
        var buttons = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,Auto,*,Auto,Auto,Auto") };
        void Place(Control c, int col)
        {
            Grid.SetColumn(c, col);
            buttons.Children.Add(c);
        }
        Place(_cancelBtn, 0);
        Place(retryBtn, 1);
        Place(_asisBtn, 3);
        Place(_cleanBtn, 4);
        Place(_copyBtn, 5);
        buttons.ColumnSpacing = 8;

        var root = new StackPanel { Margin = new Thickness(20), Spacing = 8 };
        root.Children.Add(_scoreLabel);
        root.Children.Add(_attemptLabel);
        root.Children.Add(textScroll);
        root.Children.Add(_advisorTitle);
        root.Children.Add(advisorScroll);
        root.Children.Add(_advisorBtn);
        root.Children.Add(new TextBlock { Text = "Замечания:", FontSize = 12, FontWeight = FontWeight.SemiBold });
        root.Children.Add(hintsScroll);
        root.Children.Add(buttons);
        Content = root;
    }

    void Populate(string text, List<SpeechIssue> issues, nint prevWindow, int? previousScore,
        ReviewMode mode, Action<ReviewDecision> completion)
    {
        // Предыдущий незавершённый разбор закрывается как отменённый.
        if (_completion != null)
        {
            // The callback is cleared before it is invoked, so reentry from inside it cannot
            // deliver a second decision.
            var previous = _completion;
            _completion = null;
            previous(CancelDecision());
        }

        _pendingText = text;
        _pendingIssues = issues;
        _prevWindow = prevWindow;
        _mode = mode;
        _completion = completion;

        int score = SpeechQuality.Score(issues);
        // Colour by score: 4 or 5 is green, 3 is orange, anything lower is red.
        _scoreLabel.Text = $"{SpeechQuality.Stars(score)}  {score} из 5 — {SpeechQuality.Verdict(score)}";
        _scoreLabel.Foreground = new SolidColorBrush(score >= 4 ? Color.FromRgb(46, 125, 50)
            : score == 3 ? Color.FromRgb(224, 138, 0)
            : Color.FromRgb(192, 57, 43));

        if (previousScore is int prev)
        {
            // For example, a previous score of 2 and a current score of 4 adds the progress
            // suffix; an equal or lower score shows only the previous value.
            _attemptLabel.Text = $"Повторная попытка · прошлая оценка: {prev} из 5" + (score > prev ? " — прогресс!" : "");
            _attemptLabel.IsVisible = true;
        }
        else
        {
            _attemptLabel.IsVisible = false;
        }

        BuildHighlightedText(text, issues);
        _hintsView.Text = issues.Count == 0
            ? "Замечаний нет."
            : string.Join("\n", issues.Select(i => "• «" + i.Text + "» — " + i.Hint));

        // The count of removable issues is shown in the button label; for example, 3 removable
        // issues give "(−3)". With none, the clean or copy button is hidden.
        int removable = issues.Count(i => i.Removable);
        // Dictation mode inserts into the target window; any other mode only offers copying, and
        // the cancel button reads "Close".
        if (mode == ReviewMode.Dictation)
        {
            _cancelBtn.Content = "Отмена";
            _asisBtn.IsVisible = true;
            _copyBtn.IsVisible = false;
            _cleanBtn.IsVisible = removable > 0;
            _cleanBtn.Content = $"Вставить очищенный (−{removable})";
        }
        else
        {
            _cancelBtn.Content = "Закрыть";
            _asisBtn.IsVisible = false;
            _cleanBtn.IsVisible = false;
            _copyBtn.IsVisible = removable > 0;
            _copyBtn.Content = $"Скопировать очищенный (−{removable})";
        }

        RefreshAdvisor(text);
        Show();
        Activate();
    }

    /// Подсветка замечаний по символам; стилевые идут первыми, чтобы остальные виды их перекрывали.
    void BuildHighlightedText(string text, List<SpeechIssue> issues)
    {
        // One nullable colour per character, where null means no background; later issues
        // overwrite earlier ones, so style tints end up under the other kinds.
        var colors = new Color?[text.Length];
        foreach (var issue in issues.Where(i => i.Kind == IssueKind.Style)
                     .Concat(issues.Where(i => i.Kind != IssueKind.Style)))
        {
            var (color, alpha) = issue.Kind switch
            {
                IssueKind.Filler => (Color.FromRgb(255, 213, 79), 0.35),
                IssueKind.Repetition => (Color.FromRgb(255, 152, 0), 0.35),
                IssueKind.Phrasing => (Color.FromRgb(239, 83, 80), 0.35),
                _ => (Color.FromRgb(77, 208, 225), 0.22),
            };
            // Alpha becomes a byte by truncation: 0.35 × 255 = 89.25 gives 89, and 0.22 × 255 =
            // 56.1 gives 56.
            var tint = Color.FromArgb((byte)(alpha * 255), color.R, color.G, color.B);
            // Covers the main range plus any extra ranges; bounds are clamped to the text, so
            // ranges past either end are trimmed instead of throwing.
            foreach (var range in new[] { issue.Range }.Concat(issue.ExtraRanges))
                for (int p = Math.Max(0, range.Location); p < Math.Min(text.Length, range.End); p++)
                    colors[p] = tint;
        }

        _textView.Inlines?.Clear();
        // If the block has no inline collection yet, a new one is filled and assigned at the end.
        var inlines = _textView.Inlines ?? new InlineCollection();
        int start = 0;
        // Merges each stretch of equally coloured characters into one Run; for "ну да" with only
        // the first two characters tinted, this gives a tinted "ну" and a plain " да".
        while (start < text.Length)
        {
            int end = start + 1;
            while (end < text.Length && colors[end] == colors[start]) end++;
            var run = new Run(text.Substring(start, end - start));
            if (colors[start] is { } background) run.Background = new SolidColorBrush(background);
            inlines.Add(run);
            start = end;
        }
        // Empty text produces no runs in the loop, so a single empty run is added.
        if (text.Length == 0) inlines.Add(new Run(""));
        _textView.Inlines = inlines;
    }

    void RefreshAdvisor(string text)
    {
        _advisorSuggestion = null;
        _advisorBtn.IsVisible = false;
        _advisorTitle.Text = "💡 Советник стиля (локальный ИИ):";

        string style = Settings.Shared.AdvisorStyle;
        // The animal styles skip the enabled flag, intensity and model checks and fill the
        // suggestion synchronously.
        if (style is "dog" or "cat")
        {
            _advisorTitle.Text = style == "cat"
                ? "💡 Советник (кошачий переводчик 🐱):"
                : "💡 Советник (собачий переводчик 🐶):";
            string translated = AdvisorEngine.AnimalTranslate(text, style == "cat");
            _advisorSuggestion = translated;
            _advisorView.Text = translated;
            _advisorBtn.Content = _mode == ReviewMode.Inspect ? "Скопировать перевод" : "Вставить перевод";
            _advisorBtn.IsVisible = true;
            return;
        }

        if (!Settings.Shared.StyleAdvisor)
        {
            _advisorView.Text = "Советник выключен. Включите в «Настройках» → «Грамотная речь» — локальная ИИ-модель предложит улучшенный вариант фразы (порядок слов, канцеляризмы).";
            return;
        }
        // An intensity of zero or below means highlighting only, with no rewrite requested.
        if (Settings.Shared.AdvisorIntensity <= 0)
        {
            _advisorView.Text = "Вмешательство: 0 — советник только подсвечивает. Поднимите уровень в «Настройках» → «Грамотная речь», чтобы получать переписанный вариант.";
            return;
        }
        if (!AdvisorEngine.Shared.ModelDownloaded)
        {
            _advisorView.Text = AdvisorEngine.Shared.Current == AdvisorEngine.Status.Downloading
                ? $"Модель советника загружается: {(int)(AdvisorEngine.Shared.DownloadProgress * 100)}%…"
                : "Модель советника ещё не загружена («Настройки» → «Грамотная речь»).";
            return;
        }

        _advisorView.Text = "Советник думает…";
        // Captures the phrase that was asked, so a late answer can be matched against the phrase
        // currently shown.
        string asked = text;
        // The continuation runs off the UI thread, so all control updates are posted back to it.
        AdvisorEngine.Shared.Suggest(text, null, null, false).ContinueWith(t =>
        {
            Dispatcher.UIThread.Post(() =>
            {
                // Ответ устарел: окно уже показывает другую фразу или закрыто.
                if (_pendingText != asked || !IsVisible) return;

                if (t.IsFaulted)
                {
                    // Faults come wrapped in an aggregate exception; the inner exception carries
                    // the useful message.
                    var error = t.Exception?.InnerException ?? t.Exception;
                    _advisorView.Text = "Советник недоступен: " + error?.Message;
                    return;
                }

                var advice = t.Result;
                // The AI score is shown in the title even when the advice is then refused or
                // judged unnecessary.
                if (advice.Score is int aiScore)
                    _advisorTitle.Text = $"💡 Советник стиля (ИИ-оценка: {aiScore} из 5):";
                if (advice.Refused)
                {
                    _advisorView.Text = "Советник не справился с этой фразой (ушёл в рассуждения). Попробуйте «Повторить фразу» или другой уровень вмешательства.";
                    return;
                }
                // A score of 5, empty text or unchanged text leaves the suggestion null and the
                // button hidden.
                if (advice.Score.GetValueOrDefault() == 5 || advice.Text.Length == 0 || advice.Text == asked)
                {
                    _advisorView.Text = "Фраза и так хороша — переписывать нечего ✓";
                    return;
                }

                _advisorSuggestion = advice.Text;
                _advisorView.Text = advice.Text;
                _advisorBtn.Content = _mode == ReviewMode.Inspect
                    ? "Скопировать вариант советника"
                    : "Вставить вариант советника";
                _advisorBtn.IsVisible = true;
            });
        });
    }

    void AdvisorTapped()
    {
        // Guards against a click when no suggestion is held.
        if (_advisorSuggestion == null) return;
        Finish(new ReviewDecision
        {
            Action = _mode == ReviewMode.Inspect ? ReviewAction.CopyClean : ReviewAction.Insert,
            Text = _advisorSuggestion
        });
    }

    void Finish(ReviewDecision decision)
    {
        // The callback is taken and cleared before hiding, so any further click or close in this
        // review delivers nothing.
        var callback = _completion;
        _completion = null;
        Hide();
        if (callback == null) return;

        // Перед вставкой возвращаем фокус в исходное окно и даём ему время активироваться.
        if (decision.Action == ReviewAction.Insert && decision.Text.Length > 0 && _prevWindow != IntPtr.Zero)
        {
            ForegroundApp.Restore(_prevWindow);
            DispatcherTimer.RunOnce(() => callback(decision), TimeSpan.FromMilliseconds(450));
            return;
        }
        callback(decision);
    }

    protected override void OnClosing(WindowClosingEventArgs e)
    {
        // Cancelling the close keeps the window alive for reuse; closing counts as a cancel of the
        // current review.
        e.Cancel = true;
        Finish(CancelDecision());
    }
}
