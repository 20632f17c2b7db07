/*
 * Shows a notice window on the UI thread with a title, wrapping text and a close button, and
 * declares the decision type and enums for a review step.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Threading;

namespace Shepot.UI;

public static class Msg
{
    public static void Show(string title, string text)
    {
        // Posting queues the window build, so Show may be called from any thread and returns
        // before the window exists.
        Dispatcher.UIThread.Post(() =>
        {
            // Width stays 520 while height follows the content, so long text wraps instead of
            // widening the window.
            var w = new Window
            {
                Title = $"{title} — Шёпот",
                Width = 520,
                SizeToContent = SizeToContent.Height,
                CanResize = false,
                WindowStartupLocation = WindowStartupLocation.CenterScreen,
            };
            var ok = new Button { Content = "Понятно", Padding = new(22, 5),
                                  HorizontalAlignment = HorizontalAlignment.Right };
            ok.Click += (_, _) => w.Close();
            w.Content = new StackPanel
            {
                Margin = new(20), Spacing = 14,
                Children =
                {
                    new TextBlock { Text = title, FontSize = 16, FontWeight = Avalonia.Media.FontWeight.Bold },
                    new TextBlock { Text = text, TextWrapping = Avalonia.Media.TextWrapping.Wrap },
                    ok
                }
            };
            // Opens without blocking; Activate then asks to bring it forward.
            w.Show();
            w.Activate();
        });
    }
}

public sealed class ReviewDecision
{
    public ReviewAction Action;
    /// <summary>
    /// Starts empty rather than null.
    /// </summary>
    public string Text = "";
}

/// <summary>Inspect — разбор уже вставленного текста; Dictation — диктовка ждёт решения.</summary>
public enum ReviewMode { Inspect, Dictation }

public enum ReviewAction { Insert, CopyClean, Cancel, Retry, Close }
