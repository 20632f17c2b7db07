// SKELETON: to be replaced by the real implementation (issue 9).
using System.Runtime.InteropServices;

namespace Shepot.Win;

public static class Native
{
    [StructLayout(LayoutKind.Sequential)]
    public struct MEMORYSTATUSEX { public uint dwLength; public uint dwMemoryLoad; public ulong ullTotalPhys; public ulong ullAvailPhys; }
    public static bool AttachConsole(int pid) => false;
    public static uint RegisterClipboardFormatW(string name) => 0;
    public static IntPtr GetWindowLongPtrW(IntPtr h, int i) => IntPtr.Zero;
    public static IntPtr SetWindowLongPtrW(IntPtr h, int i, IntPtr v) => IntPtr.Zero;
    public static bool GlobalMemoryStatusEx(ref MEMORYSTATUSEX m) => false;
    public static double IdleSeconds() => 0;
}

public static class Clipboard
{
    public static List<(uint fmt, byte[] data)>? Snapshot() => null;
    public static void Restore(List<(uint fmt, byte[] data)> formats) { }
    public static string? GetText() => null;
    public static void SetText(string text, bool transient) { }
    public static uint Sequence() => 0;
}

public static class ForegroundApp
{
    public static nint Capture() => 0;
    public static void Restore(nint window) { }
}

public static class TextInsert
{
    public static void Insert(string text) { }
    public static bool ForegroundIsConsole() => false;
    public static void SendCopy() { }
    public static void PasteRaw(string text) { }
}
