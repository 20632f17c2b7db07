/*
 * Splits dictated text into sentences and matches each one, in normalized form, against user
 * macros and fixed sets of spoken commands. The matches build an ordered list of blocks:
 * paragraphs, headings, bullet and numbered lists, and raw macro text. Those blocks are then
 * rendered as Markdown or plain text. Process keeps the open paragraph, the list mode and the
 * pending list items as local state, and its two flush helpers share that state. A bare heading
 * word only records a level, which the next ordinary sentence then uses as its heading.
 */
using System.Text;
using Shepot.Core;

namespace Shepot.Core;

/// <summary>
/// Turns dictated text with spoken commands into paragraphs, headings and lists.
/// </summary>
public static class TextFormatter
{
    /// <summary>
    /// Entries are compared with Normalize output, so they must be lowercase, use е rather than ё,
    /// have single spaces and carry no punctuation, or they never match.
    /// </summary>
    private static readonly HashSet<string> ParagraphCommands
        = new() { "новый абзац", "абзац", "с красной строки", "new paragraph" };
    private static readonly HashSet<string> LineBreakCommands
        = new() { "новая строка", "с новой строки", "перенос строки", "new line" };
    private static readonly HashSet<string> BulletListCommands
        = new() { "список", "маркированный список", "bullet list", "list" };
    private static readonly HashSet<string> NumberedListCommands
        = new() { "нумерованный список", "numbered list" };
    private static readonly HashSet<string> EndListCommands
        = new() { "конец списка", "закончить список", "end of list", "end list" };
    /// <summary>
    /// Used both as bare commands that set a pending heading level and as inline prefixes in
    /// HeadingPrefix.
    /// </summary>
    private static readonly Dictionary<string, int> HeadingWords = new()
    {
        ["большой заголовок"] = 1, ["главный заголовок"] = 1,
        ["заголовок"] = 2, ["heading"] = 2,
        ["подзаголовок"] = 3, ["subheading"] = 3,
    };

    /// <summary>
    /// The order of the checks matters: a macro key that equals a command word wins over the
    /// command, and item words are only dropped while a list is open.
    /// </summary>
    public static string Process(string input, FormatterConfig config)
    {
        var blocks = new List<Block>();
        var para = "";
        var listMode = ListMode.None;
        var items = new List<string>();

        void FlushPara()
        {
            var r = para.Trim();
            if (r.Length > 0) blocks.Add(new Paragraph(r));
            para = "";
        }
        // Items are copied before Clear empties the shared list. The mode is reset even when no
        // item was added, so a list command followed by "end list" produces nothing.
        void FlushList()
        {
            if (listMode == ListMode.Bullet && items.Count > 0)
                blocks.Add(new BulletList(new List<string>(items)));
            else if (listMode == ListMode.Numbered && items.Count > 0)
                blocks.Add(new NumberedList(new List<string>(items)));
            items.Clear(); listMode = ListMode.None;
        }

        // Set by a bare heading word; the next plain sentence becomes a heading at this level. A
        // list start, a macro or an inline heading cancels it.
        int? pendingHeading = null;
        foreach (var sentence in SplitSentences(input))
        {
            var trimmed = sentence.Trim();
            if (trimmed.Length == 0) continue;
            var norm = Normalize(trimmed);
            // A sentence made only of punctuation, such as "...", normalizes to an empty string
            // and is dropped.
            if (norm.Length == 0) continue;

            // Macro keys must already be in normalized form to match.
            if (config.Macros.TryGetValue(norm, out var macro))
            {
                FlushPara();
                FlushList();
                pendingHeading = null;
                blocks.Add(new Raw(MacroStore.SubstitutePlaceholders(macro)));
            }
            else if (ParagraphCommands.Contains(norm))
            {
                // Inside a list the paragraph is already empty, because starting the list flushed
                // it and later text goes to items.
                if (listMode != ListMode.None) FlushList();
                else FlushPara();
            }
            else if (LineBreakCommands.Contains(norm))
            {
                if (listMode != ListMode.None)
                {
                    // With no items yet the break is ignored. In a paragraph, repeated break
                    // commands add only one newline, and none is added at the start.
                    if (items.Count > 0) items[^1] += "\n";
                }
                else if (para.Length > 0 && !para.EndsWith("\n"))
                    para += "\n";
            }
            else if (BulletListCommands.Contains(norm))
            {
                FlushPara();
                FlushList();
                listMode = ListMode.Bullet;
                pendingHeading = null;
            }
            else if (NumberedListCommands.Contains(norm))
            {
                FlushPara();
                FlushList();
                listMode = ListMode.Numbered;
                pendingHeading = null;
            }
            else if (EndListCommands.Contains(norm))
                FlushList();
            else if (listMode != ListMode.None
                     && (norm == "пункт" || norm == "следующий пункт" || norm == "item"))
                continue;
            else if (HeadingWords.TryGetValue(norm, out var level))
                pendingHeading = level;
            else if (HeadingPrefix(trimmed) is { } heading)
            {
                FlushPara();
                if (listMode != ListMode.None) FlushList();
                blocks.Add(new Heading(heading.level, HeadingText(heading.text)));
                pendingHeading = null;
            }
            else
            {
                // Uses the trimmed original, not the normalized text, so the item keeps its
                // punctuation and case apart from the first letter.
                if (listMode != ListMode.None && ItemPrefix(trimmed) is { } item)
                {
                    items.Add(CapitalizeFirst(item));
                    continue;
                }
                // Text after a line break is appended directly; otherwise sentences are joined
                // with a single space.
                var text = CapitalizeFirst(trimmed);
                if (pendingHeading is { } h)
                {
                    FlushPara();
                    FlushList();
                    blocks.Add(new Heading(h, HeadingText(text)));
                    pendingHeading = null;
                }
                else if (listMode != ListMode.None)
                    items.Add(text);
                else if (para.Length == 0 || para.EndsWith("\n"))
                    para += text;
                else
                    para += " " + text;
            }
        }

        // Only one of these can hold content here, since entering list mode flushes the paragraph.
        FlushPara();
        FlushList();
        return Render(blocks, config.Format);
    }

    /// <summary>
    /// Blocks are separated by a blank line. Numbered lists look the same in both formats, and a
    /// plain heading is just its text, while Markdown level 2 gives "## Text".
    /// </summary>
    private static string Render(List<Block> blocks, OutputFormat format)
    {
        var parts = new List<string>();
        foreach (var block in blocks)
        {
            switch (block)
            {
                case Paragraph p: parts.Add(p.T); break;
                case Raw r: parts.Add(r.T); break;
                case Heading h:
                    parts.Add(format == OutputFormat.Markdown
                        ? new string('#', h.Lvl) + " " + h.T : h.T);
                    break;
                case BulletList b:
                    var marker = format == OutputFormat.Markdown ? "- " : "— ";
                    parts.Add(string.Join("\n", b.Items.Select(i => marker + i)));
                    break;
                case NumberedList n:
                    parts.Add(string.Join("\n",
                        n.Items.Select((it, idx) => $"{idx + 1}. {it}")));
                    break;
            }
        }
        return string.Join("\n\n", parts);
    }

    // Heading with inline text: "заголовок: <text>".
    private static (int level, string text)? HeadingPrefix(string sentence)
    {
        // Replacing ё with е and lowercasing keep each character in place, so name.Length also
        // indexes the original sentence.
        var lower = sentence.ToLowerInvariant().Replace('ё', 'е');
        foreach (var (name, level) in HeadingWords)
        {
            if (!lower.StartsWith(name)) continue;
            var rest = sentence.Substring(name.Length).TrimStart();
            // A separator is required. "Заголовок: итоги." gives (2, "итоги."), which HeadingText
            // turns into "Итоги". If the splitter had already cut at the colon, the bare word sets
            // a pending heading instead, with the same result.
            if (rest.Length == 0 || !":,—–-".Contains(rest[0])) continue;
            rest = rest.Substring(1).Trim();
            if (rest.Length > 0) return (level, rest);
        }
        return null;
    }

    // List item with inline text: "пункт: <text>"; the separator is optional.
    private static string? ItemPrefix(string sentence)
    {
        var lower = sentence.ToLowerInvariant().Replace('ё', 'е');
        foreach (var name in new[] { "следующий пункт", "пункт", "item" })
        {
            // Unlike headings, the separator is optional here, so "пункт молоко" yields "молоко";
            // a longer word such as "пунктуация" is not an item command.
            if (!lower.StartsWith(name)
                || lower.Length > name.Length && char.IsLetterOrDigit(lower[name.Length])) continue;
            var rest = sentence.Substring(name.Length).TrimStart();
            if (rest.Length > 0 && ":,—–-".Contains(rest[0]))
                rest = rest.Substring(1).Trim();
            // "пункт." leaves only the separator, which is stripped, so null is returned.
            return rest.Length == 0 ? null : rest;
        }
        return null;
    }

    /// <summary>
    /// Trailing periods are removed one by one, so "Итоги..." becomes "Итоги".
    /// </summary>
    private static string HeadingText(string s)
    {
        var t = CapitalizeFirst(s).Trim();
        while (t.EndsWith(".")) t = t.Substring(0, t.Length - 1).Trim();
        return t;
    }

    /// <summary>
    /// Unlike CapitalizeFirstLetter, this always applies ToUpperInvariant to the first character.
    /// </summary>
    private static string CapitalizeFirst(string s)
        => s.Length == 0 ? s : char.ToUpperInvariant(s[0]) + s.Substring(1);

    // Uppercases the first character; no-op for empty strings or when the
    // first character is not a lowercase letter.
    public static string CapitalizeFirstLetter(string s)
        => s.Length == 0 || !char.IsLower(s[0]) ? s
           : char.ToUpperInvariant(s[0]) + s.Substring(1);

    // True when this normalized command is a paragraph/line-break/list/heading
    // structural marker.
    public static bool IsStructuralCommand(string norm) =>
        ParagraphCommands.Contains(norm) || LineBreakCommands.Contains(norm)
        || BulletListCommands.Contains(norm) || NumberedListCommands.Contains(norm)
        || EndListCommands.Contains(norm) || HeadingWords.ContainsKey(norm);

    // Spoken-command matching normalization:
    // lowercase, ё→е, and map every non-alphanumeric gap to a space.
    public static string Normalize(string s)
    {
        // Example: "Новый абзац!" becomes "новый абзац", and "Ёлка,  ель" becomes "елка ель".
        var lowered = s.ToLowerInvariant().Replace('ё', 'е');
        var sb = new StringBuilder(lowered.Length);
        foreach (var ch in lowered)
            sb.Append(char.IsLetterOrDigit(ch) ? ch : ' ');
        return string.Join(" ", sb.ToString().Split(' ', StringSplitOptions.RemoveEmptyEntries));
    }

    /// <summary>
    /// A sentence ends at . ! ? … or : only when whitespace follows and the next character is
    /// uppercase. "3.5" and "т.е. дом" therefore stay in one sentence.
    /// </summary>
    public static List<string> SplitSentences(string text)
    {
        var result = new List<string>();
        var cur = new StringBuilder();
        var chars = text.ToCharArray();
        int i = 0;
        while (i < chars.Length)
        {
            char ch = chars[i];
            cur.Append(ch);
            if (ch == '.' || ch == '!' || ch == '?' || ch == '…' || ch == ':')
            {
                // Runs such as "?!" or "..." stay attached to the sentence they end.
                while (i + 1 < chars.Length && ".!?…".IndexOf(chars[i + 1]) >= 0)
                {
                    i++;
                    cur.Append(chars[i]);
                }
                int next = i + 1;
                int whitespaceCount = 0;
                while (next < chars.Length && (chars[next] == ' ' || chars[next] == '\n' || chars[next] == '\t'))
                {
                    next++;
                    whitespaceCount++;
                }
                // Trailing whitespace after the final terminator is discarded.
                if (next >= chars.Length)
                {
                    result.Add(cur.ToString());
                    cur.Clear();
                    break;
                }
                if (whitespaceCount > 0 && char.IsUpper(chars[next]))
                {
                    result.Add(cur.ToString());
                    cur.Clear();
                    // Skips the whitespace so the next sentence starts at its uppercase letter.
                    i = next;
                    continue;
                }
            }
            i++;
        }
        // Text with no closing terminator becomes the last sentence.
        var rest = cur.ToString().Trim();
        if (rest.Length > 0) result.Add(rest);
        return result;
    }

    private enum ListMode { None, Bullet, Numbered }
    private abstract record Block;
    private sealed record Paragraph(string T) : Block;
    private sealed record Heading(int Lvl, string T) : Block;
    private sealed record BulletList(List<string> Items) : Block;
    private sealed record NumberedList(List<string> Items) : Block;
    private sealed record Raw(string T) : Block;
}

public enum OutputFormat { Markdown, Plain }

public sealed class FormatterConfig
{
    /// <summary>
    /// Both fields are public and mutable; Process reads them on each call.
    /// </summary>
    public OutputFormat Format = OutputFormat.Markdown;
    public Dictionary<string, string> Macros = new();

    /// <summary>"plain" — простой текст; всё остальное — Markdown.</summary>
    public static OutputFormat ParseFormat(string name) => name == "plain" ? OutputFormat.Plain : OutputFormat.Markdown;
}
