// SKELETON: to be replaced by the real implementation (issue 4).
namespace Shepot.Core;

public enum IssueKind { Filler, Repetition, Phrasing, Style }

public readonly record struct TextRange(int Location, int Length)
{
    public int End => Location + Length;
}

public sealed class SpeechIssue
{
    public IssueKind Kind;
    public string Text = "";
    public string Hint = "";
    public bool Removable;
    public TextRange Range;
    public List<TextRange> ExtraRanges = new();
}

public static class SpeechQuality
{
    public static List<SpeechIssue> Analyze(string text) => new();
    public static int Score(List<SpeechIssue> issues) => 5;
    public static string Stars(int score) => new string('★', score) + new string('☆', 5 - score);
    public static string Verdict(int score) => "";
    public static string Clean(string text, List<SpeechIssue> issues) => text;
    public static (string Text, int Removed) AutoClean(string text) => (text, 0);
}
