// SKELETON: to be replaced by the real implementation (issue 8).
using Avalonia.Controls;

namespace Shepot.UI;

public sealed class TourWindow : Window
{
    public static bool ShouldOffer => false;
    public static void Open(bool initial = false, int startStep = -1) { }
    public static void Snapshot(string path) { }
}
