// SKELETON: to be replaced by the real implementation (issue 10).
namespace Shepot.Win;

public sealed class KeyboardHook : IDisposable
{
    public sealed record Preset(string Id, string Title);
    public static readonly IReadOnlyList<Preset> TogglePresets = new[] { new Preset("rctrl", "Правый Ctrl") };
    public Func<bool> IsRecording = () => false;
    public Action? OnToggle, OnPttBegin, OnPttEnd, OnCancel, OnDone, OnLearn, OnUserTyping;
    public bool Start() => false;
    public void Dispose() { }
}

public static class Beeps
{
    public static void StartCue() { }
    public static void StopCue() { }
    public static void ErrorCue() { }
}

public static class OutputMute
{
    public static void Begin() { }
    public static void End() { }
    public static void RecoverAfterCrash() { }
}
