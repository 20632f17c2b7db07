using System.Runtime.InteropServices;
using System.Text;
using Shepot.Core;

namespace Shepot.Win;

/// <summary>Буфер обмена Windows: снимок байт в байт, возврат, текст и счётчик записей.
/// На других системах буфера нет: снимок null, текст null, запись ничего не делает.</summary>
public static class Clipboard
{
    private const uint CF_UNICODETEXT = 13, GMEM_MOVEABLE = 0x0002;

    /// <summary>Все форматы в глобальной памяти; пустой буфер — пустой список, не открылся — null.</summary>
    public static List<(uint fmt, byte[] data)>? Snapshot()
    {
        if (!OperatingSystem.IsWindows() || !Open()) return null;
        var list = new List<(uint fmt, byte[] data)>();
        try
        {
            int kept = 0;
            for (uint f = Native.EnumClipboardFormats(0); f != 0; f = Native.EnumClipboardFormats(f))
            {
                // GDI handles (bitmap, palette, metafiles), owner-display and private/GDI-object
                // ranges are not global memory and can't be copied as bytes.
                if (f is 2 or 3 or 9 or 14 or 0x80 or 0x82 or 0x83 or 0x8E or (>= 0x200 and <= 0x3FF)) continue;
                // Windows lists the format really placed first, then those it converts it to; only
                // the first of each family (text, image) is kept, the rest Windows synthesizes again.
                int family = f is 1 or 7 or CF_UNICODETEXT ? 1 : f is 8 or 17 ? 2 : 0;
                if ((kept & family) != 0) continue;
                var h = Native.GetClipboardData(f);
                if (h == IntPtr.Zero) continue;
                var data = new byte[(int)Native.GlobalSize(h)];
                if (data.Length > 0)
                {
                    var p = Native.GlobalLock(h);
                    if (p == IntPtr.Zero) continue;
                    Marshal.Copy(p, data, 0, data.Length);
                    Native.GlobalUnlock(h);
                }
                list.Add((f, data));
                kept |= family;
            }
        }
        finally { Native.CloseClipboard(); }
        return list;
    }

    /// <summary>Очищает буфер и кладёт ровно эти форматы; null (снимок не удался) — ничего не трогает.</summary>
    public static void Restore(List<(uint fmt, byte[] data)>? formats)
    {
        if (!OperatingSystem.IsWindows() || formats == null || !Open()) return;
        try
        {
            // Opened without an owner window: fine, since nothing is delay-rendered.
            Native.EmptyClipboard();
            foreach (var (fmt, data) in formats)
            {
                var h = Native.GlobalAlloc(GMEM_MOVEABLE, (UIntPtr)data.Length);
                if (h == IntPtr.Zero) continue;
                if (data.Length > 0)
                {
                    var p = Native.GlobalLock(h);
                    if (p == IntPtr.Zero) { Native.GlobalFree(h); continue; }
                    Marshal.Copy(data, 0, p, data.Length);
                    Native.GlobalUnlock(h);
                }
                // Memory the clipboard accepted belongs to the system now; a refused block is ours.
                if (Native.SetClipboardData(fmt, h) == IntPtr.Zero) Native.GlobalFree(h);
            }
        }
        finally { Native.CloseClipboard(); }
    }

    public static string? GetText()
    {
        if (!OperatingSystem.IsWindows() || !Open()) return null;
        try
        {
            var h = Native.GetClipboardData(CF_UNICODETEXT);
            if (h == IntPtr.Zero) return null;
            var p = Native.GlobalLock(h);
            if (p == IntPtr.Zero) return null;
            // Read no further than the block, and stop at the terminating NUL.
            var s = Marshal.PtrToStringUni(p, (int)Native.GlobalSize(h) / 2);
            Native.GlobalUnlock(h);
            int end = s.IndexOf('\0');
            return end >= 0 ? s[..end] : s;
        }
        finally { Native.CloseClipboard(); }
    }

    /// <summary>Заменяет буфер текстом. transient — текст на пути в окно: Windows не берёт его
    /// в журнал буфера (Win+V) и не показывает программам-наблюдателям.</summary>
    public static void SetText(string text, bool transient)
    {
        var formats = new List<(uint fmt, byte[] data)> { (CF_UNICODETEXT, Encoding.Unicode.GetBytes(text + "\0")) };
        if (transient && OperatingSystem.IsWindows())
        {
            formats.Add((Native.RegisterClipboardFormatW("ExcludeClipboardContentFromMonitorProcessing"), new byte[4]));
            formats.Add((Native.RegisterClipboardFormatW("CanIncludeInClipboardHistory"), new byte[4])); // DWORD 0
        }
        Restore(formats);
    }

    /// <summary>Растёт при каждой записи в буфер — так видно чужую запись.</summary>
    public static uint Sequence() => OperatingSystem.IsWindows() ? Native.GetClipboardSequenceNumber() : 0;

    private static bool Open()
    {
        // Another program may hold the clipboard for a moment; retry for about a quarter second.
        for (int i = 0; i < 10; i++)
        {
            if (Native.OpenClipboard(IntPtr.Zero)) return true;
            Thread.Sleep(25);
        }
        Log.Info("Буфер обмена занят другой программой");
        return false;
    }
}
