/*
 * Shows a non-modal update offer on the UI thread and returns at once a task that completes with
 * the user's choice of Update, Later or Skip. The window is built inside Dispatcher.UIThread.Post,
 * so Offer may be called from any thread. Every way of closing it, including the title-bar button,
 * ends in Choose, which completes the task exactly once.
 */
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Shepot.Core;
using static Shepot.Core.Updater;

namespace Shepot.UI;

public static class UpdateDialog
{
    /// Диалог нового обновления.
    public static Task<OfferChoice> Offer(FeedInfo feed)
    {
        // Completed from the UI thread by Choose; the caller awaits it without blocking the UI.
        var tcs = new TaskCompletionSource<OfferChoice>();
        Dispatcher.UIThread.Post(() =>
        {
            bool answered = false;
            Window w = null!;
            // answered is set before Close because Close raises Closing, which calls Choose again;
            // the guard turns that second call into a no-op, so the choice made by a button is not
            // overwritten with Later.
            void Choose(OfferChoice c) { if (answered) return; answered = true; tcs.TrySetResult(c); w.Close(); }

            string notes = string.IsNullOrWhiteSpace(feed.Notes) ? "Новая версия готова к установке." : feed.Notes;

            w = new Window
            {
                Title = "Обновление — Шёпот",
                Width = 540, SizeToContent = SizeToContent.Height,
                CanResize = false, WindowStartupLocation = WindowStartupLocation.CenterScreen,
            };

            var update = new Button { Content = "Обновить", Padding = new Thickness(22, 5), Background = new SolidColorBrush(Color.FromRgb(37, 99, 235)), Foreground = Brushes.White };
            update.Click += (_, __) => Choose(OfferChoice.Update);
            var later = new Button { Content = "Позже", Padding = new Thickness(18, 5) };
            later.Click += (_, __) => Choose(OfferChoice.Later);
            var skip = new Button { Content = "Пропустить эту версию", Padding = new Thickness(14, 5) };
            skip.Click += (_, __) => Choose(OfferChoice.Skip);
            // Closing with the window's own close button resolves as Later, never as Update.
            w.Closing += (_, __) => Choose(OfferChoice.Later);  // крестик = «Позже», не обновлять силой

            w.Content = new StackPanel
            {
                Margin = new Thickness(20), Spacing = 12,
                Children =
                {
                    new TextBlock { Text = $"Доступно обновление: Шёпот {feed.Version}", FontSize = 16, FontWeight = FontWeight.Bold },
                    new TextBlock { Text = notes, TextWrapping = TextWrapping.Wrap },
                    new TextBlock
                    {
                        Text = $"Текущая версия: {Updater.CurrentVersion}. "
                             + "Программа скачает установщик, поставит новую версию без запроса прав администратора и запустится заново.",
                        TextWrapping = TextWrapping.Wrap, FontSize = 11.5,
                        Foreground = new SolidColorBrush(Color.FromRgb(119, 119, 128)),
                    },
                    new StackPanel
                    {
                        Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Spacing = 10,
                        Children = { skip, later, update },
                    },
                },
            };
            // Show rather than ShowDialog: no owner window is blocked, and Activate brings the
            // offer to the front.
            w.Show(); w.Activate();
        });
        return tcs.Task;
    }
}
