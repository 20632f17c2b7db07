// SKELETON: to be replaced by the real implementation (issue 11).
namespace Shepot.Win;

public sealed class AudioCapture
{
    public bool CaptureReference;
    public Action<float>? OnLevel;
    public Action? OnAutoStop;
    public short[] Reference { get; private set; } = Array.Empty<short>();
    public int ReferencePreRoll { get; private set; }
    public void Start() => throw new PlatformNotSupportedException();
    public short[] Stop() => Array.Empty<short>();
    public double VoicedDurationMs() => 0;
    public void SetStandby(bool active, bool withReference) { }
}
