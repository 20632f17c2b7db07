// SKELETON: to be replaced by the real implementation (issue 7).
namespace Shepot.Core;

public sealed class Updater
{
    public static readonly Updater Shared = new();
    public enum Stage { Idle, Checking, Downloading, Installing }
    public enum OfferChoice { Update, Later, Skip }
    public sealed class FeedInfo { public string Version = ""; public string Notes = ""; public string Url = ""; public string Sha256 = ""; }
    public static string CurrentVersion => App.Version;
    public Stage Current { get; private set; }
    public double Progress { get; private set; }
    public event Action? OnState;
    public Func<FeedInfo, Task<OfferChoice>>? OfferHandler;
    public Action<string>? InfoHandler;
    public void Check(bool manual) { OnState?.Invoke(); }
    public void StartAutoChecks() { }
    public static int HeadlessUpdate(string feedUrl) => 1;
}
