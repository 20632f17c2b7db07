/*
 * Keeps the user's voice macros as a JSON object of trigger phrase to text block in macros.json,
 * creating it with two sample entries on first use. LoadRaw and SaveRaw serve editing with keys as
 * typed, while LoadNormalized prepares keys for matching against dictation. SubstitutePlaceholders
 * fills in the date and time when a block is inserted. Unreadable JSON never escapes the loaders:
 * they log it and return an empty dictionary.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using Avalonia.Threading;


namespace Shepot.Core;

/// <summary>Макросы голосового ввода: произнёс волшебное слово — в текст вставился блок
/// (подпись, адрес, шаблон). Файл macros.json в папке данных приложения. Плейсхолдеры
/// {дата}, {дата_кратко}, {время} подставляются в момент вставки.
/// </summary>
public static class MacroStore
{
    /// <summary>
    /// This text is written only when no macros file exists, so an existing file is never
    /// overwritten by it.
    /// </summary>
    const string DefaultJson =
        "{\n" +
        "  \"подпись\": \"—\\nС уважением,\\n<ваше имя>\\n<телефон или почта>\",\n" +
        "  \"дата\": \"{дата}\"\n" +
        "}";

    public static void EnsureFile()
    {
        if (File.Exists(Paths.MacrosFile)) return;
        File.WriteAllText(Paths.MacrosFile, DefaultJson);
    }

    /// <summary>Сырой словарь (ключ — фраза-триггер, значение — блок).</summary>
    public static Dictionary<string, string> LoadRaw()
    {
        EnsureFile();
        try
        {
            // A file holding JSON null yields an empty dictionary, and any read or parse error,
            // such as a non-string value, is logged instead of thrown.
            var dict = JsonSerializer.Deserialize<Dictionary<string, string>>(
                File.ReadAllText(Paths.MacrosFile));
            return dict ?? new();
        }
        catch
        {
            Log.Info("macros.json не читается — редактор откроет пустой список");
            return new();
        }
    }

    public static bool SaveRaw(Dictionary<string, string> macros)
    {
        try
        {
            var opt = new JsonSerializerOptions { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
            File.WriteAllText(Paths.MacrosFile, JsonSerializer.Serialize(macros, opt));
            return true;
        }
        catch (Exception ex)
        {
            Log.Info("Не удалось сохранить macros.json: " + ex.Message);
            return false;
        }
    }

    /// <summary>Ключи нормализованы как диктовка (через TextFormatter.Normalize), пустые
    /// после нормализации пропускаются.</summary>
    public static Dictionary<string, string> LoadNormalized()
    {
        EnsureFile();
        try
        {
            var dict = JsonSerializer.Deserialize<Dictionary<string, string>>(
                File.ReadAllText(Paths.MacrosFile));
            var normalized = new Dictionary<string, string>();
            if (dict == null) return normalized;
            foreach (var (key, value) in dict)
            {
                var nk = TextFormatter.Normalize(key);
                // When two keys normalize to the same text, the later one in the loop overwrites
                // the earlier one.
                if (nk.Length > 0) normalized[nk] = value;
            }
            return normalized;
        }
        catch
        {
            Log.Info("macros.json не читается (ошибка JSON?) — макросы отключены");
            return new();
        }
    }

    /// <summary>Подстановка плейсхолдеров в момент вставки: {дата} — "16 мая 2026 г.",
    /// {дата_кратко} — "16.05.2026", {время} — "14:35"</summary>
    public static string SubstitutePlaceholders(string block)
    {
        string s = block;
        // One captured moment is used for every placeholder in the block.
        var now = DateTime.Now;
        var ru = System.Globalization.CultureInfo.GetCultureInfo("ru-RU");
        // Replacing {дата} first leaves {дата_кратко} intact, because in that text the word is
        // followed by an underscore, not the closing brace.
        if (s.Contains("{дата}"))
            s = s.Replace("{дата}", now.ToString("d MMMM yyyy 'г.'", ru));
        if (s.Contains("{дата_кратко}"))
            s = s.Replace("{дата_кратко}", now.ToString("dd.MM.yyyy", ru));
        if (s.Contains("{время}"))
            s = s.Replace("{время}", now.ToString("HH:mm", ru));
        return s;
    }

}
