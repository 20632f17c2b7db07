// SKELETON: to be replaced by the real implementation (issue 5).
using System.Text.Json;

namespace Shepot.Core;

public sealed class WhisperServer
{
    public enum State { Stopped, Starting, Ready, Failed }
    public State Current { get; private set; } = State.Stopped;
    public event Action<State>? OnState;
    public string FailureReason { get; private set; } = "";
    public static string BinaryPath => "";
    public void Start(string modelPath, string language, string prompt) { OnState?.Invoke(Current); }
    public void Stop() { }
    public void Transcribe(byte[] wav, Action<TranscriptionResult, string?> completion) { }
    public static List<SpeechSegment> ParseSegments(JsonElement root) => new();
    public static int FreePort() => 0;
    public static void KillStrays() { }
}
