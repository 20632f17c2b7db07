using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Shepot.Core;

// ═══ СЛОВАРЬ ВЫУЧЕННЫХ ИСПРАВЛЕНИЙ ═══
// {"неправильно": "правильно"}. Словарь детерминирован: замена только при
// совпадении слова или фразы целиком.
public static class Corrections
{
    public static List<(string Wrong, string Right)> Load()
    {
        try
        {
            if (!File.Exists(Paths.CorrectionsFile)) return new();
            var json = File.ReadAllText(Paths.CorrectionsFile);
            var dict = JsonSerializer.Deserialize<Dictionary<string, string>>(json);
            if (dict == null) return new();
            // Longest keys come first, so a phrase is replaced before any shorter entry inside it
            // can break it up.
            return dict.Select(kv => (kv.Key, kv.Value))
                       .OrderByDescending(p => p.Item1.Length)
                       .ToList();
        }
        catch { return new(); }
    }

    // The file as Add and Remove edit it; null when it exists but can't be read or parsed, where
    // Load gives an empty list and saving that would wipe every learned correction.
    private static Dictionary<string, string>? ReadForEdit()
    {
        try
        {
            if (!File.Exists(Paths.CorrectionsFile)) return new();
            return JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(Paths.CorrectionsFile)) ?? new();
        }
        catch (Exception e) { Log.Info("Словарь: файл не прочитан, изменения не сохранены (" + e.Message + ")"); return null; }
    }

    private static void Save(Dictionary<string, string> dict)
    {
        var opts = new JsonSerializerOptions { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
        // Ordinal key order keeps the saved file stable between writes.
        var sorted = new SortedDictionary<string, string>(dict, StringComparer.Ordinal);
        File.WriteAllText(Paths.CorrectionsFile, JsonSerializer.Serialize(sorted, opts));
    }

    public static void Add(string wrong, string right)
    {
        // Keys are stored lower-cased; matching in Apply ignores case, so one entry covers every
        // capitalisation.
        var w = wrong.Trim().ToLowerInvariant();
        var r = right.Trim();
        if (w.Length == 0 || r.Length == 0) return;
        // This is a read-modify-write of the whole file; concurrent callers can overwrite each
        // other's changes.
        var dict = ReadForEdit();
        if (dict == null) return;
        dict[w] = r;
        Save(dict);
        Log.Info($"Словарь: выучено «{w}» → «{r}»");
    }

    public static void Remove(string wrong)
    {
        var dict = ReadForEdit();
        if (dict == null) return;
        // Remove uses the key exactly as given, without trimming or lower-casing, unlike Add.
        dict.Remove(wrong);
        Save(dict);
        Log.Info($"Словарь: забыто «{wrong}»");
    }

    /// Подсказка для распознавания: уникальные правильные написания из словаря
    /// (не более limit штук); пустая строка, если словарь пуст.
    public static string PromptHint(int limit = 30)
    {
        var right = Load().Select(p => p.Right).ToList();
        if (right.Count == 0) return "";
        var seen = new List<string>();
        // Duplicates are dropped while the longest-key-first order from Load is kept, so limit
        // keeps the first distinct spellings.
        foreach (var r in right) if (!seen.Contains(r)) seen.Add(r);
        return "Правильные написания: " + string.Join(", ", seen.Take(limit)) + ".";
    }

    /// Последовательные замены (порядок: длинные фразы первыми, ведёт Load).
    /// Границы слова — по буквам: запись не цепляется к середине другого слова;
    /// для одиночного слова допускается хвост флексии до трёх букв:
    /// «картинку» = «картинка»+«у». Если найденное начинается с заглавной,
    /// замена тоже получает заглавную первую букву.
    public static string Apply(string text) => Apply(text, Load());

    public static string Apply(string text, List<(string Wrong, string Right)> pairs)
    {
        if (pairs.Count == 0 || text.Length == 0) return text;
        var result = text;
        foreach (var (wrong, right) in pairs)
        {
            var q = Regex.Escape(wrong);
            // Phrases must match exactly between letter boundaries. A single word may also take up
            // to three trailing Cyrillic letters, which are carried over into the replacement.
            var pattern = wrong.Contains(' ')
                ? @"(?<!\p{L})" + q + @"(?!\p{L})"
                : @"(?<!\p{L})" + q + @"([а-яё]{0,3})(?!\p{L})";
            Regex rx;
            // A pattern that fails to build skips that entry instead of aborting the other
            // replacements.
            try { rx = new Regex(pattern, RegexOptions.IgnoreCase); }
            catch { continue; }
            var sb = new StringBuilder();
            var pos = 0;
            foreach (Match m in rx.Matches(result))
            {
                sb.Append(result, pos, m.Index - pos);
                var found = m.Value;
                var repl = right;
                // Group 1 exists only in the single-word pattern; its letters are the inflection
                // tail, so "картинку" becomes right + "у".
                if (!wrong.Contains(' ') && m.Groups.Count > 1 && m.Groups[1].Success)
                    repl += m.Groups[1].Value;
                // Регистр исходника: начало предложения остаётся прежним.
                if (found.Length > 0 && char.IsUpper(found[0]) && repl.Length > 0 && char.IsLower(repl[0]))
                    repl = char.ToUpperInvariant(repl[0]) + repl[1..];
                sb.Append(repl);
                pos = m.Index + m.Length;
            }
            sb.Append(result, pos, result.Length - pos);
            result = sb.ToString();
        }
        return result;
    }
}
