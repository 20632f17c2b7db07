using System.Text.RegularExpressions;

namespace Shepot.Core;

/// <summary>Сырой текст распознавателя → аккуратная строка: без пометок вместо слов
/// («[музыка]», «(смех)», «*вздох*», ♪), без лишних пробелов.</summary>
public static class Cleaner
{
    static readonly Regex Marks = new(@"\[[^\]]*\]|\([^)]*\)|\*[^*]*\*|♪", RegexOptions.Compiled);
    static readonly Regex Spaces = new(@"\s+", RegexOptions.Compiled);
    static readonly Regex SpaceBeforePunct = new(@" +([,.!?:;…])", RegexOptions.Compiled);

    public static string Clean(string raw)
    {
        var s = Marks.Replace(raw, " ");
        s = Spaces.Replace(s, " ");
        s = SpaceBeforePunct.Replace(s, "$1");
        return s.Trim();
    }
}
