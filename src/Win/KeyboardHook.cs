using System.Runtime.InteropServices;
using Avalonia.Threading;
using Shepot.Core;

namespace Shepot.Win;

/// <summary>Горячие клавиши через низкоуровневый хук клавиатуры (WH_KEYBOARD_LL). Хук живёт в своём
/// потоке: занятый интерфейс не задерживает клавиатуру, и Windows не снимает хук по тайм-ауту.
/// Действия выполняются в потоке интерфейса.</summary>
public sealed class KeyboardHook : IDisposable
{
    public sealed record Preset(string Id, string Title);

    public static readonly IReadOnlyList<Preset> TogglePresets = new[]
    {
        new Preset("rctrl", "Правый Ctrl (нажать и отпустить)"),
        new Preset("ctrl2", "Ctrl два раза подряд"),
        new Preset("f9", "F9"),
    };

    public Func<bool> IsRecording { get; set; } = () => false;
    public Action? OnToggle { get; set; }
    public Action? OnPttBegin { get; set; }
    public Action? OnPttEnd { get; set; }
    public Action? OnCancel { get; set; }
    public Action? OnDone { get; set; }
    public Action? OnLearn { get; set; }
    public Action? OnUserTyping { get; set; }

    private const uint VK_RETURN = 0x0D, VK_ESCAPE = 0x1B, VK_SPACE = 0x20, VK_F9 = 0x78,
        VK_LCONTROL = 0xA2, VK_RCONTROL = 0xA3, VK_RMENU = 0xA5;

    private readonly Native.HookProc _proc;   // held here so the collector never frees the callback
    private IntPtr _hook;
    private uint _threadId;
    private readonly HashSet<uint> _swallowed = new();
    private uint _tapKey, _tapStart, _lastTap;
    private bool _ptt;

    public KeyboardHook() => _proc = Proc;

    public bool Start()
    {
        if (!OperatingSystem.IsWindows()) return false;
        using var ready = new ManualResetEventSlim();
        new Thread(() =>
        {
            _threadId = Native.GetCurrentThreadId();
            _hook = Native.SetWindowsHookExW(13, _proc, Native.GetModuleHandleW(null), 0); // WH_KEYBOARD_LL
            if (_hook == IntPtr.Zero) Log.Info("Хук клавиатуры не установился: " + Marshal.GetLastPInvokeError());
            ready.Set();
            if (_hook == IntPtr.Zero) return;
            // The hook is called from this thread's message loop; it ends on WM_QUIT from Dispose.
            while (Native.GetMessageW(out _, IntPtr.Zero, 0, 0) > 0) { }
            Native.UnhookWindowsHookEx(_hook);
        }) { IsBackground = true, Name = "KeyboardHook" }.Start();
        ready.Wait();
        return _hook != IntPtr.Zero;
    }

    public void Dispose()
    {
        if (_threadId != 0) Native.PostThreadMessageW(_threadId, 0x0012, IntPtr.Zero, IntPtr.Zero); // WM_QUIT
        _threadId = 0;
    }

    private IntPtr Proc(int code, IntPtr wParam, IntPtr lParam)
    {
        // An exception must not escape into user32: it would take the whole program down.
        try
        {
            if (code >= 0)
            {
                var k = Marshal.PtrToStructure<Native.KBDLLHOOKSTRUCT>(lParam);
                // Injected keys (our own Ctrl+V / Ctrl+C among them) pass untouched.
                if ((k.flags & 0x10) == 0 && Handle(k.vkCode, (k.flags & 0x80) != 0, k.time)) // LLKHF_INJECTED, LLKHF_UP
                    return 1;
            }
        }
        catch (Exception e) { Log.Info("Хук клавиатуры: " + e.Message); }
        return Native.CallNextHookEx(_hook, code, wParam, lParam);
    }

    /// <summary>true — клавиша не доходит до окна.</summary>
    private bool Handle(uint vk, bool up, uint time)
    {
        if (up)
        {
            if (vk == VK_RMENU && _ptt) { _ptt = false; Post(OnPttEnd); }
            if (vk == _tapKey)
            {
                _tapKey = 0;
                // A tap counts only when released quickly with no other key in between.
                if (time - _tapStart < 500) Tapped(vk, time);
            }
            // The window never saw the press, so it doesn't get the release either.
            return _swallowed.Remove(vk);
        }
        // Auto-repeat: a swallowed key stays swallowed; for any other, the hook runs before the
        // async state is updated, so "already down" means this is a repeat.
        if (_swallowed.Contains(vk)) return true;
        if (Down(vk)) return false;

        bool ctrl = vk is VK_LCONTROL or VK_RCONTROL;
        if (!ctrl) _lastTap = 0;
        _tapKey = ctrl ? vk : 0;
        _tapStart = time;

        Action? command = null;
        if (vk == VK_RETURN && IsRecording()) command = OnDone;
        else if (vk == VK_ESCAPE && IsRecording()) command = OnCancel;
        else if (vk == VK_SPACE && Down(0x11) && Down(0x10)) command = OnLearn; // Ctrl+Shift+Space
        else if (vk == VK_F9 && ChosenPreset() == "f9") command = OnToggle;
        if (command != null)
        {
            _swallowed.Add(vk);
            Post(command);
            return true;
        }
        if (vk == VK_RMENU && Settings.Shared.PttEnabled)
        {
            _ptt = true;
            // An unused key while Alt is down, or a lone Alt release would open the window's
            // menu and the paste would land there.
            Post(() => TextInsert.Keys((0xE8, false), (0xE8, true)));
            Post(OnPttBegin);
            return false;
        }
        Post(OnUserTyping);
        return false;
    }

    private void Tapped(uint vk, uint time)
    {
        var preset = ChosenPreset();
        if (preset == "rctrl" && vk == VK_RCONTROL) Post(OnToggle);
        else if (preset == "ctrl2")
        {
            if (_lastTap != 0 && time - _lastTap < 400) { _lastTap = 0; Post(OnToggle); }
            else _lastTap = time;
        }
    }

    /// <summary>Неизвестный id считается первым пресетом — так же его показывают настройки.</summary>
    private static string ChosenPreset()
    {
        var id = Settings.Shared.TogglePreset;
        return TogglePresets.Any(p => p.Id == id) ? id : TogglePresets[0].Id;
    }

    private static bool Down(uint vk) => (Native.GetAsyncKeyState((int)vk) & 0x8000) != 0;

    private static void Post(Action? action)
    {
        if (action != null) Dispatcher.UIThread.Post(action);
    }
}
