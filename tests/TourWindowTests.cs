using System.Reflection;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Shepot.Core;
using Shepot.UI;
using Xunit;

namespace Shepot.Tests;

public class TourWindowTests
{
    /// <summary>Открытое окно экскурсии; вызывающие его не видят, поэтому — через поле.</summary>
    static TourWindow? Current() =>
        (TourWindow?)typeof(TourWindow).GetField("_open", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null);

    static string Counter() =>
        Current()!.GetLogicalDescendants().OfType<TextBlock>().First(t => t.Text?.StartsWith("Шаг") == true).Text!;

    static void Press(string title) =>
        Current()!.GetLogicalDescendants().OfType<Button>().First(b => (string?)b.Content == title)
            .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    [AvaloniaFact]
    public void OpensAtClampedStepAndMovesWithNextAndBack()
    {
        TourWindow.Open(startStep: 99);
        Assert.Equal("Шаг 7 из 7", Counter());
        // A second call brings the same window to the given step; without a step it stays put.
        var window = Current();
        TourWindow.Open(startStep: 1);
        TourWindow.Open();
        Assert.Same(window, Current());
        Assert.Equal("Шаг 2 из 7", Counter());
        Press("Назад");
        Press("Назад");
        Assert.Equal("Шаг 1 из 7", Counter());
        Press("Далее");
        Press("Далее");
        Assert.Equal("Шаг 3 из 7", Counter());
        // «Далее» on the last step closes the window; the next Open builds a new one at step 1.
        TourWindow.Open(startStep: 6);
        Press("Далее");
        Assert.Null(Current());
        Assert.False(window!.IsVisible);
        TourWindow.Open(startStep: -5);
        Assert.NotSame(window, Current());
        Assert.Equal("Шаг 1 из 7", Counter());
        Press("Закрыть");
        Assert.Null(Current());
    }

    [AvaloniaFact]
    public void OnlyTheInitialOpenStopsTheOffer()
    {
        var was = Settings.Shared.TourShown;
        try
        {
            Settings.Shared.TourShown = false;
            TourWindow.Open();
            Assert.True(TourWindow.ShouldOffer);
            Current()!.Close();
            TourWindow.Open(initial: true);
            Assert.False(TourWindow.ShouldOffer);
            // Saved, so the next start does not offer it again.
            Assert.Contains("\"TourShown\": true", File.ReadAllText(Paths.SettingsFile));
        }
        finally
        {
            Current()?.Close();
            Settings.Shared.TourShown = was;
            Settings.Shared.Save();
        }
    }

    [AvaloniaFact]
    public void SnapshotWritesPngOfWindowSizeOnlyWhileOpen()
    {
        Current()?.Close();
        var path = Path.Combine(TestSetup.Home, "tour.png");
        TourWindow.Snapshot(path);
        Assert.False(File.Exists(path));
        TourWindow.Open(startStep: 2);
        Dispatcher.UIThread.RunJobs();
        TourWindow.Snapshot(path);
        Current()!.Close();
        // PNG: signature, then IHDR width and height as big-endian ints at bytes 16 and 20.
        var png = File.ReadAllBytes(path);
        Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, png[..4]);
        Assert.Equal(520, System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(16)));
        Assert.Equal(400, System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(20)));
    }
}
