/*
 * Shows a topmost dialog where the user types a misrecognised form and its correct form, then
 * passes both trimmed strings to a callback from the caller. ShowSingle keeps at most one dialog
 * alive through the static _open field, which the Closed handler resets.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace Shepot.UI;

/// <summary>Явное обучение: пара «как распознаётся → как правильно» (БЛОКАУДИОКНИГА → БЛОК АУДИОКНИГ).
/// Оба слова вводятся в именительном падеже.</summary>
public sealed class LearnDialog : Window
{
    /// <summary>
    /// The one live dialog, or null when none is shown; it is set in ShowSingle and cleared when
    /// the window closes.
    /// </summary>
    private static LearnDialog? _open;

    private LearnDialog(string? selectedText, Action<string, string> onSave)
    {
        Title = "Выучить слово — Шёпот";
        Width = 480;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        Topmost = true;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;

        var hint = new TextBlock
        {
            Text = "Программа запомнит пару и будет исправлять распознавание сама.\n" +
                   "Обе формы вводятся в именительном падеже.",
            TextWrapping = TextWrapping.Wrap,
            FontSize = 12,
            Foreground = new SolidColorBrush(Color.FromRgb(0x88, 0x88, 0x90)),
        };
        // The selection is prefilled trimmed and lowercased, so a selection " Блок " becomes
        // "блок".
        var wrongBox = new TextBox
        {
            Watermark = "как распознаётся (неправильно)",
            Text = selectedText?.Trim().ToLowerInvariant() ?? "",
        };
        var rightBox = new TextBox { Watermark = "как правильно" };

        var cancel = new Button { Content = "Отмена", Padding = new Thickness(18, 5) };
        cancel.Click += (_, _) => Close();
        var save = new Button
        {
            Content = "Выучить",
            Padding = new Thickness(22, 5),
            Background = new SolidColorBrush(Color.FromRgb(0x1e, 0x40, 0xaf)),
            Foreground = Brushes.White,
        };
        save.Click += (_, _) =>
        {
            // Both fields are trimmed again here because the user may have edited them; the right
            // form is passed as typed, not lowercased.
            string wrong = wrongBox.Text?.Trim() ?? "", right = rightBox.Text?.Trim() ?? "";
            // If either field is blank after trimming, the click does nothing and the dialog stays
            // open.
            if (wrong.Length == 0 || right.Length == 0) return;
            onSave?.Invoke(wrong, right);
            Close();
        };

        Content = new StackPanel
        {
            Margin = new Thickness(20),
            Spacing = 10,
            Children =
            {
                hint,
                new TextBlock { Text = "Как распознаётся:" },
                wrongBox,
                new TextBlock { Text = "Как правильно:" },
                rightBox,
                new StackPanel
                {
                    Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right,
                    Spacing = 10, Children = { cancel, save },
                },
            },
        };
        // A non-empty selection moves the caret to the correction box. A whitespace-only selection
        // counts as non-empty here even though the prefilled box ends up empty.
        Opened += (_, _) => (selectedText?.Length > 0 ? rightBox : wrongBox).Focus();
    }

    /// <summary>
    /// True from the first ShowSingle call until that dialog's Closed event fires.
    /// </summary>
    public static bool IsOpen => _open is not null;

    public static void ShowSingle(string? selectedText, Action<string, string> onSave)
    {
        // When a dialog is already open, the new selectedText and onSave are ignored and the
        // existing dialog keeps its first callback.
        if (_open is null)
        {
            _open = new LearnDialog(selectedText, onSave);
            _open.Closed += (_, _) => _open = null;
            _open.Show();
        }
        // Runs in both branches, so a repeated call brings the existing dialog to the front.
        _open.Activate();
    }
}
