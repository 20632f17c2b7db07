using System.Runtime.InteropServices;
using System.Text;
using Avalonia.Threading;
using Shepot.Core;

namespace Shepot.Win;

/// <summary>Доставка текста в активное окно: через буфер обмена и нажатие Ctrl+V.</summary>
public static class TextInsert
{
    private const ushort VK_CONTROL = 0x11, VK_LSHIFT = 0xA0, VK_RSHIFT = 0xA1;

    /// <summary>Вставка надиктованного по настройкам «Вставка».</summary>
    public static void Insert(string text)
    {
        var s = Settings.Shared;
        if (s.AppendSpace) text += " ";
        // Без автовставки текст просто остаётся в буфере — пользователь вставит его сам.
        if (s.AutoPaste) Paste(text);
        else Clipboard.SetText(text, true);
    }

    /// <summary>Текст на место выделения: без пробела в конце и без истории.</summary>
    public static void PasteRaw(string text) => Paste(text);

    public static bool ForegroundIsConsole()
    {
        if (!OperatingSystem.IsWindows()) return false;
        var cls = new StringBuilder(64);
        Native.GetClassNameW(Native.GetForegroundWindow(), cls, cls.Capacity);
        // conhost, Windows Terminal, mintty (Git Bash), PuTTY, ConEmu: Ctrl+C там прерывает программу.
        return cls.ToString() is "ConsoleWindowClass" or "CASCADIA_HOSTING_WINDOW_CLASS"
            or "mintty" or "PuTTY" or "VirtualConsoleClass";
    }

    public static void SendCopy() => Chord(0x43); // C

    private static void Paste(string text)
    {
        if (!OperatingSystem.IsWindows()) return;
        var saved = Settings.Shared.RestoreClipboard ? Clipboard.Snapshot() : null;
        Clipboard.SetText(text, true);
        uint seq = Clipboard.Sequence();
        Chord(0x56); // V
        if (saved == null) return;
        // The target reads the clipboard when it handles Ctrl+V, some time later. The old content
        // goes back only if nobody has written to the clipboard since our own write.
        DispatcherTimer.RunOnce(() =>
        {
            if (Clipboard.Sequence() == seq) Clipboard.Restore(saved);
        }, TimeSpan.FromMilliseconds(600));
    }

    private static void Chord(ushort key)
    {
        if (!OperatingSystem.IsWindows()) return;
        var keys = new List<(ushort, bool)>();
        // Shift still held after Ctrl+Shift+Space would turn Ctrl+C into Ctrl+Shift+C.
        foreach (var shift in new[] { VK_LSHIFT, VK_RSHIFT })
            if ((Native.GetAsyncKeyState(shift) & 0x8000) != 0) keys.Add((shift, true));
        keys.AddRange(new[] { (VK_CONTROL, false), (key, false), (key, true), (VK_CONTROL, true) });
        Keys(keys.ToArray());
    }

    /// <summary>Нажатия через SendInput: (клавиша, отпускание).</summary>
    internal static void Keys(params (ushort vk, bool up)[] keys)
    {
        var inputs = keys.Select(k => new Native.INPUT
        {
            type = 1, // INPUT_KEYBOARD
            u = new Native.INPUTUNION { ki = new Native.KEYBDINPUT
            {
                wVk = k.vk,
                wScan = (ushort)Native.MapVirtualKeyW(k.vk, 0), // MAPVK_VK_TO_VSC
                dwFlags = k.up ? 2u : 0u,                        // KEYEVENTF_KEYUP
            } },
        }).ToArray();
        if (Native.SendInput((uint)inputs.Length, inputs, Marshal.SizeOf<Native.INPUT>()) != inputs.Length)
            Log.Info("SendInput не прошёл: " + Marshal.GetLastPInvokeError());
    }
}
