/*
 * Declares the Win32 entry points and structures the program calls in kernel32 and user32. They
 * cover attaching to a console, reading memory status, global memory handles, window focus,
 * clipboard access, synthetic key presses with SendInput, a low-level keyboard hook with its
 * message loop, and idle time. Only IdleSeconds has a managed body. It fills LASTINPUTINFO and
 * turns its tick count into seconds.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace Shepot.Win;

/// <summary>Вызовы Win32 (user32, kernel32), которые нужны программе.</summary>
public static class Native
{
    // ── kernel32

    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern bool AttachConsole(int dwProcessId);

    /// <summary>
    /// Sequential layout keeps the native field order, so the struct can be passed by reference to
    /// GlobalMemoryStatusEx.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct MEMORYSTATUSEX
    {
        /// <summary>
        /// The caller must set this to the struct's marshalled size before the call, or
        /// GlobalMemoryStatusEx fails.
        /// </summary>
        public uint dwLength;
        public uint dwMemoryLoad;
        public ulong ullTotalPhys, ullAvailPhys, ullTotalPageFile, ullAvailPageFile,
                     ullTotalVirtual, ullAvailVirtual, ullAvailExtendedVirtual;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern bool GlobalMemoryStatusEx(ref MEMORYSTATUSEX m);

    /// <summary>
    /// The clipboard takes data for formats such as text as a global memory handle. Once
    /// SetClipboardData succeeds, the system owns that handle.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern IntPtr GlobalAlloc(uint uFlags, UIntPtr dwBytes);
    /// <summary>
    /// GlobalLock returns a pointer to the block. Each lock needs a matching GlobalUnlock before
    /// the handle is handed on.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern IntPtr GlobalLock(IntPtr hMem);
    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern bool GlobalUnlock(IntPtr hMem);
    /// <summary>
    /// GlobalSize reports the allocated size, which can be larger than the bytes actually written.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern UIntPtr GlobalSize(IntPtr hMem);
    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern IntPtr GlobalFree(IntPtr hMem);

    /// <summary>
    /// This is the native thread ID that AttachThreadInput and PostThreadMessageW expect, not the
    /// managed thread ID.
    /// </summary>
    [DllImport("kernel32.dll")]
    public static extern uint GetCurrentThreadId();
    /// <summary>
    /// Passing null returns the handle of the running executable, which can serve as the module
    /// handle for SetWindowsHookExW.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern IntPtr GetModuleHandleW(string? lpModuleName);

    // ── окна

    [DllImport("user32.dll", SetLastError = true)]
    public static extern IntPtr GetWindowLongPtrW(IntPtr hWnd, int nIndex);
    [DllImport("user32.dll", SetLastError = true)]
    public static extern IntPtr SetWindowLongPtrW(IntPtr hWnd, int nIndex, IntPtr dwNewLong);

    [DllImport("user32.dll")]
    public static extern IntPtr GetForegroundWindow();
    [DllImport("user32.dll")]
    public static extern bool SetForegroundWindow(IntPtr hWnd);
    [DllImport("user32.dll", SetLastError = true)]
    public static extern bool BringWindowToTop(IntPtr hWnd);
    [DllImport("user32.dll")]
    public static extern bool IsWindow(IntPtr hWnd);
    [DllImport("user32.dll")]
    public static extern bool IsIconic(IntPtr hWnd);
    [DllImport("user32.dll")]
    public static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);
    /// <summary>
    /// The return value is the ID of the thread that created the window. The owning process ID
    /// comes back through the out parameter.
    /// </summary>
    [DllImport("user32.dll")]
    public static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint processId);
    /// <summary>
    /// Joins the input state of two threads. A call with fAttach true has to be undone later by the
    /// same call with fAttach false.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)]
    public static extern bool AttachThreadInput(uint idAttach, uint idAttachTo, bool fAttach);
    /// <summary>
    /// Writes at most nMaxCount characters, terminator included, into the StringBuilder. It returns
    /// the length, or 0 on failure.
    /// </summary>
    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern int GetClassNameW(IntPtr hWnd, StringBuilder lpClassName, int nMaxCount);

    // ── буфер обмена

    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern uint RegisterClipboardFormatW(string lpszFormat);
    /// <summary>
    /// Only one window can hold the clipboard at a time, so this fails while another process has it
    /// open. Every success must be paired with CloseClipboard.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)]
    public static extern bool OpenClipboard(IntPtr hWndNewOwner);
    [DllImport("user32.dll", SetLastError = true)]
    public static extern bool CloseClipboard();
    [DllImport("user32.dll", SetLastError = true)]
    public static extern bool EmptyClipboard();
    /// <summary>
    /// Start with 0, then pass each returned format to get the next one. A return of 0 ends the
    /// enumeration.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)]
    public static extern uint EnumClipboardFormats(uint format);
    [DllImport("user32.dll", SetLastError = true)]
    public static extern IntPtr GetClipboardData(uint uFormat);
    [DllImport("user32.dll", SetLastError = true)]
    public static extern IntPtr SetClipboardData(uint uFormat, IntPtr hMem);
    /// <summary>
    /// The number changes on every clipboard write, so comparing two readings shows whether anyone
    /// wrote in between.
    /// </summary>
    [DllImport("user32.dll")]
    public static extern uint GetClipboardSequenceNumber();

    // ── клавиатура

    [StructLayout(LayoutKind.Sequential)]
    public struct KEYBDINPUT { public ushort wVk, wScan; public uint dwFlags, time; public IntPtr dwExtraInfo; }
    // MOUSEINPUT — самый длинный член объединения: без него INPUT короче, чем ждёт SendInput (40 байт на x64).
    [StructLayout(LayoutKind.Sequential)]
    public struct MOUSEINPUT { public int dx, dy; public uint mouseData, dwFlags, time; public IntPtr dwExtraInfo; }
    /// <summary>
    /// Both members sit at offset 0, which makes this a C union. Its size is set by the larger
    /// member, MOUSEINPUT.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    public struct INPUTUNION { [FieldOffset(0)] public MOUSEINPUT mi; [FieldOffset(0)] public KEYBDINPUT ki; }
    [StructLayout(LayoutKind.Sequential)]
    public struct INPUT { public uint type; public INPUTUNION u; }

    /// <summary>
    /// Returns how many events were inserted. cbSize must equal the marshalled size of INPUT.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)]
    public static extern uint SendInput(uint nInputs, INPUT[] pInputs, int cbSize);
    /// <summary>
    /// With map type 0, translates a virtual-key code into a hardware scan code.
    /// </summary>
    [DllImport("user32.dll")]
    public static extern uint MapVirtualKeyW(uint uCode, uint uMapType);
    /// <summary>
    /// The high bit, 0x8000, is set while the key is held down.
    /// </summary>
    [DllImport("user32.dll")]
    public static extern short GetAsyncKeyState(int vKey);

    /// <summary>
    /// For a low-level keyboard hook, lParam points to this structure.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct KBDLLHOOKSTRUCT { public uint vkCode, scanCode, flags, time; public IntPtr dwExtraInfo; }
    /// <summary>
    /// The delegate passed to SetWindowsHookExW must stay referenced for as long as the hook is
    /// installed, or the garbage collector can free it.
    /// </summary>
    public delegate IntPtr HookProc(int nCode, IntPtr wParam, IntPtr lParam);

    [DllImport("user32.dll", SetLastError = true)]
    public static extern IntPtr SetWindowsHookExW(int idHook, HookProc lpfn, IntPtr hMod, uint dwThreadId);
    [DllImport("user32.dll", SetLastError = true)]
    public static extern bool UnhookWindowsHookEx(IntPtr hhk);
    [DllImport("user32.dll")]
    public static extern IntPtr CallNextHookEx(IntPtr hhk, int nCode, IntPtr wParam, IntPtr lParam);

    [StructLayout(LayoutKind.Sequential)]
    public struct MSG { public IntPtr hwnd; public uint message; public IntPtr wParam, lParam; public uint time; public int ptX, ptY; }
    /// <summary>
    /// Returns int rather than bool because it returns -1 on error, 0 on WM_QUIT and a positive
    /// value otherwise.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)]
    public static extern int GetMessageW(out MSG lpMsg, IntPtr hWnd, uint wMsgFilterMin, uint wMsgFilterMax);
    /// <summary>
    /// Can post to a thread with no window, for example to wake a GetMessageW loop so it can stop.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)]
    public static extern bool PostThreadMessageW(uint idThread, uint msg, IntPtr wParam, IntPtr lParam);

    [StructLayout(LayoutKind.Sequential)]
    struct LASTINPUTINFO { public uint cbSize, dwTime; }
    [DllImport("user32.dll")]
    static extern bool GetLastInputInfo(ref LASTINPUTINFO plii);

    /// <summary>Сколько секунд не было ввода с клавиатуры и мыши.</summary>
    public static double IdleSeconds()
    {
        // cbSize must be set before the call.
        var li = new LASTINPUTINFO { cbSize = (uint)Marshal.SizeOf<LASTINPUTINFO>() };
        // If the query fails, the method reports 0, which reads as "not idle".
        if (!GetLastInputInfo(ref li)) return 0;
        // Both are milliseconds since boot; the uint subtraction survives the 49-day wrap.
        return unchecked((uint)Environment.TickCount - li.dwTime) / 1000.0;
    }
}
