using System.Text;
using System.Text.RegularExpressions;

namespace Shepot.Core;

/// <summary>Вид замечания: паразит, повтор, формулировка, стиль.</summary>
public enum IssueKind { Filler, Repetition, Phrasing, Style }

/// <summary>Диапазон символов в разобранном тексте.</summary>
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

/// <summary>
/// Фильтр «грамотной речи», локальный и по правилам: обособленные слова-паразиты и заминки,
/// повторы, спорные формулировки, тяжёлые предложения. Оценка 1–5, очистка убирает только
/// то, что помечено как Removable (паразиты и повторы подряд).
/// </summary>
public static class SpeechQuality
{
    const RegexOptions Opt = RegexOptions.IgnoreCase | RegexOptions.Compiled;

    // Hesitations (group h) count anywhere; the other fillers only when set off by commas.
    // «мм» after a number is millimetres, not a hesitation.
    static readonly Regex Fillers = new(
        @"\b(?:ну|как\s+бы|короче|типа|значит|в\s+общем|вот|это\s+самое|так\s+сказать|собственно|блин|(?<h>э+м*|(?<!\d\s*)м{2,}))\b", Opt);
    // The same word twice in a row; the lookahead lets «я я я» yield two repeats.
    static readonly Regex Repeat = new(@"\b(\p{L}+)(?=((?:[^\S\n]*,[^\S\n]*|[^\S\n]+)\1)\b)", Opt);
    static readonly Regex Word = new(@"\p{L}+", RegexOptions.Compiled);
    // A sentence ends at «.!?…» or at a line's end: a heading or a list item is a sentence of its own.
    static readonly Regex Sentence = new(@"\S.*?(?:[.!?…]+(?=\s|$)|$)", RegexOptions.Multiline | RegexOptions.Compiled);
    // What may stand between a line's start and its first word: a Markdown or plain marker («## », «- », «— », «1. »).
    static readonly Regex LineHead = new(@"^[ \t]*(?:(?:#+|[-—]|\d+\.)[ \t]+)?$", RegexOptions.Compiled);

    // Pronouns, conjunctions and prepositions of four letters or more: no overused-word finding
    // for them (forms of «который» are checked by prefix).
    static readonly HashSet<string> Function = new((
        "меня мной мною тебя тобой тебе себя собой себе него нему ними нами вами неё нею " +
        "моего моей моему моим моих моими твой твоя твоё твои твоего твоей твоих свой своя своё свои своего своей своему своим своих своими " +
        "наша наше наши нашего нашей нашему нашим наших ваша ваше ваши вашего вашей вашему вашим ваших " +
        "этот этого этому этим этом этой этих этими того тому теми такой такая такое такие такого таких таким такую " +
        "кого кому чего чему какой какая какое какие какого каких каким какую сама само сами самого самой самим самих " +
        "весь всего всему всем всеми всех всей никто ничто ничего никого никому нечто каждый каждая каждое каждые каждого " +
        "если чтобы потому также тоже хотя либо однако зато пока когда будто словно причём притом тогда " +
        "через перед передо после около между среди возле вокруг кроме вместо ради сквозь мимо вдоль против внутри напротив " +
        "благодаря согласно вследствие насчёт ввиду").Split(' '));

    // Contested phrasings; the hint gives the correct form ($1 is the matched stem).
    static readonly (Regex Re, string Hint)[] Phrasings = {
        (new(@"\bболее\s+(лучше|хуже)\b", Opt), "правильно: «$1» или «гораздо $1»"),
        (new(@"\bсогласно\s+(договора|приказа|закона|плана|графика|распоряжения|решения|указания|правил)\b", Opt), "«согласно» + дательный: «согласно договору», «согласно приказу»"),
        (new(@"\bоплат\w*\s+за\b", Opt), "без «за»: «оплатить проезд», но «заплатить за проезд»"),
        (new(@"\bв\s+течении\b", Opt), "о времени: «в течение»"),
        (new(@"\bпо\s+(приезд|прилёт|прилет)у\b", Opt), "правильно: «по $1е»"),
        (new(@"\bпо\s+(прибыти|окончани|завершени|истечени|возвращени)ю\b", Opt), "правильно: «по $1и»"),
        (new(@"\bлож(?:у|ишь|ит|им|ите|ат|ил|ила|ило|или|ить)\b", Opt), "правильно: «класть», «кладу»; «ложить» — только с приставкой"),
        (new(@"\bизвиняюсь\b", Opt), "правильно: «извините» или «прошу прощения»"),
        (new(@"\bскуча\w*\s+за\b", Opt), "правильно: «скучать по …»: «скучаю по тебе»"),
        (new(@"\bихн\w+", Opt), "правильно: «их»"),
        (new(@"\bкрайний\s+раз\b", Opt), "правильно: «последний раз»"),
        (new(@"\bвовнутрь\b", Opt), "правильно: «внутрь»"),
    };

    public static List<SpeechIssue> Analyze(string text)
    {
        var issues = new List<SpeechIssue>();

        foreach (Match m in Fillers.Matches(text))
        {
            // What stands left and right of the word: 's' sentence start/end, ',' a comma, 'w' anything else.
            int l = m.Index - 1;
            while (l >= 0 && char.IsWhiteSpace(text[l])) l--;
            int r = m.Index + m.Length;
            while (r < text.Length && char.IsWhiteSpace(text[r])) r++;
            char left = SentenceStart(text, m.Index) ? 's' : text[l] == ',' ? ',' : 'w';
            char right = r >= text.Length || ".!?…".Contains(text[r]) || text[(m.Index + m.Length)..r].Contains('\n') ? 's'
                : text[r] == ',' ? ',' : 'w';
            bool setOff = left != 'w' && right != 'w' && (left == ',' || right == ',');
            bool hesitation = m.Groups["h"].Success;
            if (!setOff && !hesitation) continue;
            int start = m.Index, end = m.Index + m.Length;
            if (setOff)
            {
                // «я, короче, думаю» → «я думаю»; «Ну, я» → «я»; «пришёл, вот.» → «пришёл.»
                if (left == ',') start = l;
                if (right == ',')
                {
                    end = r + 1;
                    if (left == 's') while (end < text.Length && char.IsWhiteSpace(text[end])) end++;
                }
            }
            issues.Add(new SpeechIssue
            {
                Kind = IssueKind.Filler, Text = m.Value, Removable = true,
                Hint = hesitation ? "заминка — уберите" : "слово-паразит — уберите",
                Range = new TextRange(start, end - start),
            });
        }

        foreach (Match m in Repeat.Matches(text))
            issues.Add(new SpeechIssue
            {
                Kind = IssueKind.Repetition, Text = m.Value + m.Groups[2].Value, Removable = true,
                Hint = "слово повторено подряд — второе лишнее",
                Range = new TextRange(m.Index + m.Length, m.Groups[2].Length),
            });

        foreach (var g in Word.Matches(text).GroupBy(m => m.Value.ToLowerInvariant()))
        {
            int n = g.Count();
            if (n < 3 || g.Key.Length < 4 || Function.Contains(g.Key) || g.Key.StartsWith("котор")) continue;
            string times = n % 10 is >= 2 and <= 4 && n % 100 is < 12 or > 14 ? "раза" : "раз";
            issues.Add(new SpeechIssue
            {
                Kind = IssueKind.Repetition, Text = g.First().Value,
                Hint = $"встречается {n} {times} — замените синонимом или перестройте фразу",
                Range = new TextRange(g.First().Index, g.First().Length),
                ExtraRanges = g.Skip(1).Select(m => new TextRange(m.Index, m.Length)).ToList(),
            });
        }

        foreach (var (re, hint) in Phrasings)
            foreach (Match m in re.Matches(text))
                issues.Add(new SpeechIssue
                {
                    Kind = IssueKind.Phrasing, Text = m.Value, Hint = m.Result(hint),
                    Range = new TextRange(m.Index, m.Length),
                });

        var sentences = Sentence.Matches(text).ToList();
        var firsts = new List<string>();
        foreach (var s in sentences)
        {
            var wm = Word.Matches(s.Value);
            var words = wm.Select(w => w.Value).ToList();
            firsts.Add(words.FirstOrDefault()?.ToLowerInvariant() ?? "");
            var range = new TextRange(s.Index, s.Length);
            string head = words.Count > 5 ? s.Value[..(wm[4].Index + wm[4].Length)] + "…" : s.Value;
            int commas = s.Value.Count(c => c == ',');
            var which = words.Where(w => w.StartsWith("котор", StringComparison.OrdinalIgnoreCase)).ToList();
            if (words.Count > 30)
                issues.Add(Style(head, "предложение длиннее 30 слов — разбейте на два-три", range));
            if (commas >= 6)
                issues.Add(Style(head, $"запятых в предложении: {commas} — разбейте его", range));
            if (which.Count >= 2)
                issues.Add(Style(string.Join(" … ", which), "«который» дважды в одном предложении — разбейте или перестройте", range));
        }
        // Three sentences in a row or more starting with the same word: one issue per run.
        for (int i = 0, j; i < sentences.Count; i = j)
        {
            for (j = i + 1; j < sentences.Count && firsts[j] == firsts[i]; j++) { }
            if (j - i < 3 || firsts[i] == "") continue;
            var issue = Style(Word.Match(sentences[i].Value).Value,
                $"предложения подряд начинаются с «{Word.Match(sentences[i].Value).Value}» — начните по-разному",
                new TextRange(sentences[i].Index, sentences[i].Length));
            for (int k = i + 1; k < j; k++) issue.ExtraRanges.Add(new TextRange(sentences[k].Index, sentences[k].Length));
            issues.Add(issue);
        }

        return issues.OrderBy(i => i.Range.Location).ToList();
    }

    /// <summary>Начинается ли предложение в позиции p: в начале текста, после «.!?…» или в начале строки (за маркером).</summary>
    static bool SentenceStart(string text, int p)
    {
        int l = p - 1;
        while (l >= 0 && char.IsWhiteSpace(text[l])) l--;
        return l < 0 || ".!?…".Contains(text[l]) || LineHead.IsMatch(text[(text.LastIndexOf('\n', p - 1) + 1)..p]);
    }

    static SpeechIssue Style(string text, string hint, TextRange range) =>
        new() { Kind = IssueKind.Style, Text = text, Hint = hint, Range = range };

    /// <summary>5 минус (паразиты + повторы + стиль + 2 × формулировки), не ниже 1.</summary>
    public static int Score(List<SpeechIssue> issues) =>
        Math.Max(1, 5 - issues.Sum(i => i.Kind == IssueKind.Phrasing ? 2 : 1));

    public static string Stars(int score) => new string('★', score) + new string('☆', 5 - score);

    public static string Verdict(int score) => score switch
    {
        5 => "отлично",
        4 => "мелкие огрехи",
        3 => "заметные огрехи",
        2 => "много огрехов",
        _ => "стоит переписать",
    };

    static readonly Regex Spaces = new(@"[ \t]{2,}", RegexOptions.Compiled);
    static readonly Regex SpaceBeforePunct = new(@"[ \t]+([,.!?:;…])", RegexOptions.Compiled);
    static readonly Regex Commas = new(@",(?:\s*,)+", RegexOptions.Compiled);
    static readonly Regex LeadingComma = new(@"(^|[.!?…])[^\S\n]*(?:,[^\S\n]*)+", RegexOptions.Multiline | RegexOptions.Compiled);

    /// <summary>Текст без удаляемых замечаний; швы зашиты: без двойных пробелов и запятых,
    /// без запятой в начале предложения или строки, с заглавной буквы в начале.</summary>
    public static string Clean(string text, List<SpeechIssue> issues)
    {
        var cut = new bool[text.Length];
        foreach (var i in issues.Where(i => i.Removable))
            for (int p = Math.Max(0, i.Range.Location); p < Math.Min(text.Length, i.Range.End); p++)
                cut[p] = true;
        // A cut capital at a sentence's start passes to the next kept letter: «Ну, я» → «Я».
        var sb = new StringBuilder();
        bool cap = false;
        for (int p = 0; p < text.Length; p++)
        {
            if (cut[p])
                cap |= char.IsUpper(text[p]) && SentenceStart(text, p);
            else if (cap && char.IsLetter(text[p])) { sb.Append(char.ToUpper(text[p])); cap = false; }
            else sb.Append(text[p]);
        }
        var s = Spaces.Replace(sb.ToString(), " ");
        s = SpaceBeforePunct.Replace(s, "$1");
        s = Commas.Replace(s, ",");
        s = LeadingComma.Replace(s, m => m.Groups[1].Value.Length > 0 ? m.Groups[1].Value + " " : "");
        return s.Trim();
    }

    public static (string Text, int Removed) AutoClean(string text)
    {
        var issues = Analyze(text);
        return (Clean(text, issues), issues.Count(i => i.Removable));
    }
}
