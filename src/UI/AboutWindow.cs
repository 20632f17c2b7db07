/*
 * Builds a fixed-size About window, centred on screen, with a stack of text blocks: a bold title,
 * a version line filled from App.Version and App.Build, a description paragraph and a smaller grey
 * credits block. Everything is set in the constructor, and nothing in the window reacts to input.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace Shepot.UI;

public sealed class AboutWindow : Window
{
    public AboutWindow()
    {
        Title = "О программе — Шёпот";
        Width = 420;
        // Only the width is fixed at 420; the height follows the stacked text, and the wrapping
        // blocks break their lines within that width instead of widening the window.
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;

        // A muted grey brush, used only for the small credits block at the bottom.
        var grey = new SolidColorBrush(Color.FromRgb(0x88, 0x88, 0x90));
        Content = new StackPanel
        {
            Margin = new Thickness(24), Spacing = 8,
            Children =
            {
                new TextBlock { Text = "Шёпот", FontSize = 24, FontWeight = FontWeight.Bold },
                new TextBlock {
                    Text = $"Версия {App.Version} для Windows (сборка {App.Build})"
                },
                new TextBlock
                {
                    Text = "Локальная голосовая диктовка для русского языка.\n" +
                           "Распознавание, разбор речи и переписывание стиля\n" +
                           "идут на вашем компьютере — звук и текст\n" +
                           "никуда не отправляются.",
                    TextWrapping = TextWrapping.Wrap,
                },
                new TextBlock
                {
                    Text = "© 2026 Студия Пример, г. Примерск · studio.example\n" +
                           "Движки: whisper.cpp (MIT), sherpa-onnx (Apache-2.0),\n" +
                           "llama.cpp (MIT), модели Whisper (MIT, OpenAI),\n" +
                           "GigaAM-v3 (MIT, Сбер), Qwen3-4B (Apache-2.0, Alibaba)",
                    FontSize = 11.5, Foreground = grey, TextWrapping = TextWrapping.Wrap,
                },
            },
        };
    }
}
