/*
 * Shows the agreement text in a scrolling window, either as a read-only view with one close button
 * or as a first-run prompt whose accept and decline buttons report the choice through an optional
 * callback. Acceptance is stored as a version number in the shared settings. NeedsAcceptance
 * compares that number with CurrentVersion, so raising the constant asks users who accepted an
 * older version again.
 */
using System;
using System.IO;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Shepot.Core;

namespace Shepot.UI;

/// <summary>Окно EULA: принятие соглашения на первом запуске или просмотр уже принятой версии.</summary>
public sealed class EulaWindow : Window
{
    public const int CurrentVersion = 3;
    /// <summary>
    /// True while the stored version is below CurrentVersion: a stored 2 against the constant 3
    /// gives true, and a stored 3 gives false.
    /// </summary>
    public static bool NeedsAcceptance => Settings.Shared.EulaAcceptedVersion < CurrentVersion;

    /// <summary>readOnly — просмотр версии после принятия (только «Закрыть»).</summary>
    public EulaWindow(bool readOnly, Action<bool>? onDecision = null)
    {
        Title = "Лицензионное соглашение — Шёпот";
        Width = 680; Height = 640;
        CanResize = true;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;

        var text = new TextBlock
        {
            Text = Text, TextWrapping = TextWrapping.Wrap, FontSize = 13,
            Margin = new Thickness(20),
        };
        var scroll = new ScrollViewer { Content = text };

        Control actions;
        if (readOnly)
        {
            var close = new Button { Content = "Закрыть", Padding = new Thickness(24, 6) };
            close.Click += (_, __) => Close();
            actions = new StackPanel
            {
                Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(20, 10),
                Children = { close },
            };
        }
        else
        {
            var decline = new Button { Content = "Отказываюсь", Padding = new Thickness(20, 6) };
            // Declining leaves the settings untouched, so NeedsAcceptance stays true; closing the
            // window by its frame button invokes the callback with neither value.
            decline.Click += (_, __) => { onDecision?.Invoke(false); Close(); };
            var accept = new Button
            {
                Content = "Принимаю", Padding = new Thickness(26, 6),
                Background = new SolidColorBrush(Color.FromRgb(0x1E, 0x40, 0xAF)),
                Foreground = Brushes.White,
            };
            accept.Click += (_, __) =>
            {
                // The version is saved before the callback runs, so a caller that checks
                // NeedsAcceptance inside the callback already sees false.
                Settings.Shared.EulaAcceptedVersion = CurrentVersion;
                Settings.Shared.Save();
                onDecision?.Invoke(true);
                Close();
            };
            actions = new StackPanel
            {
                Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right,
                Spacing = 10, Margin = new Thickness(20, 10),
                Children = { decline, accept },
            };
        }

        var dock = new DockPanel();
        // The buttons are docked and added first, so the scroll viewer, added last, fills the
        // remaining space.
        DockPanel.SetDock(actions, Dock.Bottom);
        dock.Children.Add(actions);
        dock.Children.Add(scroll);
        Content = dock;
    }

    /// <summary>EULA text, read from EULA.txt in the program folder.</summary>
    public static string Text
    {
        get
        {
            var path = Path.Combine(Paths.AppDir, "EULA.txt");
            // The file is re-read on each access and this getter never throws: a missing file or a
            // read failure yields a message string, which is then shown as the agreement body.
            try { return File.Exists(path) ? File.ReadAllText(path) : "Файл EULA.txt не найден."; }
            catch (Exception e) { return "Не удалось прочитать EULA.txt: " + e.Message; }
        }
    }
}
