namespace Shepot.Win;

/// <summary>Окно, куда пойдёт вставка: запомнить и потом вернуть его на передний план.</summary>
public static class ForegroundApp
{
    public static nint Capture() => OperatingSystem.IsWindows() ? Native.GetForegroundWindow() : 0;

    public static void Restore(nint window)
    {
        if (!OperatingSystem.IsWindows() || window == 0 || !Native.IsWindow(window)) return;
        if (Native.IsIconic(window)) Native.ShowWindow(window, 9); // SW_RESTORE
        // Windows refuses the foreground to a program in the background; joined to the input of
        // the thread that holds it now, the switch is allowed.
        uint self = Native.GetCurrentThreadId();
        uint front = Native.GetWindowThreadProcessId(Native.GetForegroundWindow(), out _);
        bool attached = front != 0 && front != self && Native.AttachThreadInput(self, front, true);
        Native.BringWindowToTop(window);
        Native.SetForegroundWindow(window);
        if (attached) Native.AttachThreadInput(self, front, false);
    }
}
