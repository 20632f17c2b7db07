/*
 * Turns timed speech segments into dictation text with spoken structure commands (heading,
 * numbered list, list, new paragraph), driven by pauses and phrasing. Segments become trimmed,
 * normalized units, and a lower-case fragment is glued onto an unclosed predecessor. Gaps between
 * units are computed next. Three scans then mark numbered runs, colon-introduced runs and
 * infinitive-led runs, each later scan skipping units an earlier one claimed. After a heading
 * check on the first unit, a final pass emits lines in order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Shepot.Core;

/// Автоформат: разметка рождается из ПАУЗ и СТРУКТУРЫ произнесённого, а не по команде.
/// Правила (детерминированные):
/// Абзац — пауза ≥1.1 с; заголовок — первая фраза, пауза ≥1.3 с, короткая, без
/// запятых/двоеточия; «Первое/Второе/...» ≥2 подряд → нумерованный список;
/// интро с «:» + ≥2 коротких элемента → список;
/// ≥2 пункта-инфинитива подряд → «Список.» + пункты.
/// Структурные команды диктовки и настроенные макросы не трогаются (Reserved).
public static class AutoFormatter
{
    /// <summary>
    /// Gap thresholds in milliseconds: StrongPauseMs both ends list runs and triggers a new
    /// paragraph, while HeadingPauseMs applies only after the first unit.
    /// </summary>
    public const int StrongPauseMs = 1100;
    public const int HeadingPauseMs = 1300;
    public const int HeadingMaxWords = 5;
    public const int BulletMaxWords = 14;
    /// <summary>
    /// Measured from the first unit's start to the last unit's end after merging, so short
    /// dictations are left untouched.
    /// </summary>
    public const int MinTotalMs = 5000;

    /// Сегменты с таймингами → структурированный текст в стиле диктовки; null — менять нечего.
    public static string? Annotate(List<SpeechSegment> segments, HashSet<string> macroTriggers)
    {
        var units = new List<Unit>();
        foreach (var seg in segments)
        {
            var t = seg.Text.Trim();
            if (t.Length == 0) continue;
            var norm = TextFormatter.Normalize(t);
            // A segment that normalizes to nothing is dropped here, so it never splits a run or
            // adds a gap.
            if (norm.Length == 0) continue;
            units.Add(new Unit
            {
                Text = t, Norm = norm, StartMs = seg.StartMs, EndMs = seg.EndMs,
                Words = norm.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length,
                Reserved = TextFormatter.IsStructuralCommand(norm) || macroTriggers.Contains(norm)
            });
        }
        var merged = new List<Unit>();
        foreach (var u in units)
        {
            if (merged.Count > 0)
            {
                var p = merged[^1];
                // The previous fragment counts as closed when it ends with sentence punctuation or
                // a colon; a closed fragment is never extended.
                var closed = p.Text.Length > 0 && ".!?…:".Contains(p.Text[^1]);
                // This is true when the next fragment starts with a capital; a
                // fragment starting lower-case continues the previous sentence.
                var uUpper = u.Text.Length == 0 || char.IsUpper(u.Text[0]);
                // Reserved units are never merged, so commands and macros stay separate; e.g.
                // "купить хлеб" + "и молоко" becomes one unit ending at the second segment's
                // EndMs.
                if (!p.Reserved && !u.Reserved && !closed && !uUpper)
                {
                    p.Text += " " + u.Text;
                    p.EndMs = u.EndMs;
                    // Norm and Words are recomputed so the word limits below apply to the merged
                    // text, not the first fragment.
                    p.Norm = TextFormatter.Normalize(p.Text);
                    p.Words = p.Norm.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length;
                    continue;
                }
            }
            merged.Add(u);
        }

        // Structure needs at least two units.
        if (merged.Count < 2) return null;
        for (var i = 0; i < merged.Count - 1; i++)
            merged[i].GapAfterMs = Math.Max(0, merged[i + 1].StartMs - merged[i].EndMs);
        // For example, units spanning 0–4800 ms return null.
        if (merged[^1].EndMs - merged[0].StartMs < MinTotalMs) return null;

        var numberRuns = new List<NumberRun>();
        var idx = 0;
        while (idx < merged.Count)
        {
            // A numbered run is a maximal stretch of consecutive non-reserved units that each
            // start with an ordinal marker; pauses do not matter here, and the stored items are
            // the stripped tails.
            if (!merged[idx].Reserved && StripOrdinal(merged[idx].Text) is { } first)
            {
                var items = new List<string> { first };
                var j = idx + 1;
                while (j < merged.Count && !merged[j].Reserved)
                {
                    var s = StripOrdinal(merged[j].Text);
                    if (s == null) break;
                    items.Add(s);
                    j++;
                }
                // A lone ordinal stays plain text and the scan moves on by one unit.
                if (items.Count >= 2)
                {
                    numberRuns.Add(new NumberRun(idx, j - 1, items));
                    idx = j;
                    continue;
                }
            }
            idx++;
        }

        var bullets = new List<BulletRun>();
        idx = 0;
        while (idx < merged.Count)
        {
            // An intro ending with a colon needs at least two units after it to be worth checking.
            if (merged[idx].Text.EndsWith(":") && !InNumberRun(idx, numberRuns) && idx + 2 < merged.Count)
            {
                var j = idx + 1;
                // Items have at most BulletMaxWords words and no colon. Only the first item may
                // follow a long pause after the intro; each later item must follow a gap below
                // StrongPauseMs.
                while (j < merged.Count && !merged[j].Reserved && merged[j].Words <= BulletMaxWords
                    && !merged[j].Text.EndsWith(":") && !InNumberRun(j, numberRuns)
                    && (merged[j - 1].GapAfterMs < StrongPauseMs || j == idx + 1)) j++;
                // For example, an intro at 3 with items 4 and 5 stopping at 6 gives j = 6 and two
                // items, which is enough.
                if (j - (idx + 1) >= 2)
                {
                    bullets.Add(new BulletRun(idx, idx + 1, j - 1));
                    idx = j;
                    continue;
                }
            }
            idx++;
        }
        idx = 0;
        while (idx < merged.Count)
        {
            // The third scan finds infinitive-led runs with no intro; they are stored with Intro
            // -1 and must avoid units already claimed by either earlier scan.
            if (!merged[idx].Reserved && IsTodoish(merged[idx]) && !InNumberRun(idx, numberRuns)
                && !InBulletRun(idx, bullets))
            {
                var j = idx + 1;
                while (j < merged.Count && !merged[j].Reserved && IsTodoish(merged[j])
                    && !InNumberRun(j, numberRuns) && !InBulletRun(j, bullets) && merged[j - 1].GapAfterMs < StrongPauseMs) j++;
                if (j - idx >= 2)
                {
                    bullets.Add(new BulletRun(-1, idx, j - 1));
                    idx = j;
                    continue;
                }
            }
            idx++;
        }

        // ЗАГОЛОВОК: длинная пауза + короткая фраза без запятых и двоеточия,
        // не начинающаяся с союза («Ребята. Нам нужно…»).
        int? headingIdx = null;
        var f0 = merged[0];
        // The first normalized word is compared against the conjunctions below; it is empty when
        // Norm has no words.
        var f0first = f0.Norm.Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? "";
        // Only the first unit can become a heading, and only if it is short, comma-free and
        // followed by a long pause.
        if (!f0.Reserved && f0.Words >= 1 && f0.Words <= HeadingMaxWords && f0.GapAfterMs >= HeadingPauseMs
            && !f0.Text.Contains(",") && !f0.Text.EndsWith(":") && !InNumberRun(0, numberRuns) && !InBulletRun(0, bullets)
            && f0first != "и" && f0first != "а" && f0first != "но" && f0first != "да")
            headingIdx = 0;

        // The last unit is excluded because its gap is always 0.
        var longPause = merged.Take(merged.Count - 1).Any(u => u.GapAfterMs >= StrongPauseMs);
        if (numberRuns.Count == 0 && bullets.Count == 0 && headingIdx == null && !longPause) return null;

        // Adds a period unless the text already ends with sentence punctuation or a colon.
        static string EnsureDot(string s) => s.Length > 0 && !".!?…:".Contains(s[^1]) ? s + "." : s;
        var lines = new List<string>();
        idx = 0;
        while (idx < merged.Count)
        {
            // Runs are looked up by their first index; after emitting one, idx jumps past Hi so
            // covered units are not written twice.
            var nr = numberRuns.FirstOrDefault(r => r.Lo == idx);
            if (nr != null)
            {
                lines.Add("Нумерованный список.");
                foreach (var item in nr.Items) lines.Add(EnsureDot(item));
                lines.Add("Конец списка.");
                idx = nr.Hi + 1;
                continue;
            }
            // A colon run writes its intro line first, then the list marker and items.
            var br = bullets.FirstOrDefault(r => r.Intro == idx);
            if (br != null)
            {
                lines.Add(EnsureDot(merged[idx].Text));
                lines.Add("Список.");
                for (var k = br.Lo; k <= br.Hi; k++) lines.Add(EnsureDot(merged[k].Text));
                lines.Add("Конец списка.");
                idx = br.Hi + 1;
                continue;
            }
            var orphan = bullets.FirstOrDefault(r => r.Intro < 0 && r.Lo == idx);
            if (orphan != null)
            {
                lines.Add("Список.");
                for (var k = orphan.Lo; k <= orphan.Hi; k++) lines.Add(EnsureDot(merged[k].Text));
                lines.Add("Конец списка.");
                idx = orphan.Hi + 1;
                continue;
            }
            // Trailing periods are stripped before the closing one is added, e.g. "План работ." →
            // "Заголовок: План работ.".
            if (headingIdx == idx)
            {
                var t = merged[idx].Text;
                while (t.EndsWith(".")) t = t[..^1].Trim();
                lines.Add("Заголовок: " + t + ".");
                idx++;
                continue;
            }
            lines.Add(EnsureDot(merged[idx].Text));
            // A paragraph break needs a strong pause plus either sentence punctuation (colon
            // excluded) at the end of this unit or a capital at the start of the next. List and
            // heading branches never add one.
            if (merged[idx].GapAfterMs >= StrongPauseMs && idx + 1 < merged.Count
                && ((merged[idx].Text.Length > 0 && ".!?…".Contains(merged[idx].Text[^1]))
                    || (merged[idx + 1].Text.Length > 0 && char.IsUpper(merged[idx + 1].Text[0]))))
                lines.Add("Новый абзац.");
            idx++;
        }
        return string.Join(" ", lines);
    }

    /// <summary>
    /// Linear scans over the run lists; InBulletRun also counts a run's intro index as covered.
    /// </summary>
    private static bool InNumberRun(int i, List<NumberRun> runs) => runs.Any(r => i >= r.Lo && i <= r.Hi);
    private static bool InBulletRun(int i, List<BulletRun> runs) =>
        runs.Any(r => r.Intro == i || (i >= r.Lo && i <= r.Hi));

    /// Реплика-поручение/пункт: 2–14 слов, первое слово похоже на инфинитив
    /// (окончание -ть|-ти|-чь: делать/идти/лечь).
    private static bool IsTodoish(Unit u)
    {
        if (u.Words < 2 || u.Words > BulletMaxWords) return false;
        var first = u.Norm.Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
        if (string.IsNullOrEmpty(first)) return false;
        // For example, "купить хлеб" qualifies because its first normalized word ends in "ть".
        return first.EndsWith("ть") || first.EndsWith("ти") || first.EndsWith("чь");
    }

    /// «Первое, ...» → хвост с заглавной; null, если маркера нет.
    public static string? StripOrdinal(string text)
    {
        // The lowered copy is used only for matching; match positions are then applied to the
        // original text, so its casing is kept.
        var lower = text.ToLowerInvariant().Replace('ё', 'е');
        foreach (var pat in OrdinalPatterns)
        {
            var m = Regex.Match(lower, pat);
            if (!m.Success) continue;
            // A marker with nothing after it is not a list item.
            if (m.Index + m.Length >= text.Length) return null;
            var rest = text[(m.Index + m.Length)..].Trim();
            // For example, "Второе, купить хлеб" yields "Купить хлеб"; a tail shorter than two
            // characters yields null.
            if (rest.Length < 2) return null;
            return char.ToUpperInvariant(rest[0]) + rest[1..];
        }
        return null;
    }

    /// <summary>
    /// All patterns are anchored at the start. The noun forms also accept a period as separator,
    /// while the "во-первых" style forms do not.
    /// </summary>
    private static readonly string[] OrdinalPatterns =
    {
        @"^во-первых[\s,:—–-]+", @"^во-вторых[\s,:—–-]+", @"^в-третьих[\s,:—–-]+",
        @"^в-четвертых[\s,:—–-]+", @"^в-пятых[\s,:—–-]+", @"^в-шестых[\s,:—–-]+",
        @"^первое[\s,:.—–-]+", @"^второе[\s,:.—–-]+", @"^третье[\s,:.—–-]+",
        @"^четвертое[\s,:.—–-]+", @"^пятое[\s,:.—–-]+", @"^шестое[\s,:.—–-]+",
        @"^седьмое[\s,:.—–-]+", @"^восьмое[\s,:.—–-]+", @"^девятое[\s,:.—–-]+"
    };

    /// <summary>
    /// Mutable because merging extends the previous unit in place.
    /// </summary>
    private sealed class Unit
    {
        public string Text = "";
        public string Norm = "";
        public int StartMs, EndMs, GapAfterMs, Words;
        public bool Reserved;
    }

    /// <summary>
    /// Lo and Hi are inclusive indices into the merged units.
    /// </summary>
    private sealed record NumberRun(int Lo, int Hi, List<string> Items);
    private sealed record BulletRun(int Intro, int Lo, int Hi);
}
