/*
 * Holds the user's preferences as one object that is read lazily from the settings file and
 * written back whole on each Save. Shared builds the instance on first access under the Gate lock,
 * and Save takes the same lock, so a save cannot overlap the first load. The property initializers
 * supply the defaults, and they also fill any property that is absent from the JSON. PushHistory
 * updates the history list and saves at once.
 */
using System.Text.Encodings.Web;
using System.Text.Json;

namespace Shepot.Core;

/// <summary>Настройки пользователя: один файл settings.json в папке данных. Читается при
/// первом обращении к Shared; нет файла или он не читается — значения по умолчанию.</summary>
public sealed class Settings
{
    static Settings? _shared;
    static readonly object Gate = new();

    public static Settings Shared
    {
        get
        {
            // ??= runs Load only while _shared is null, so the file is read at most once per
            // process and later calls return the same object.
            lock (Gate) return _shared ??= Load();
        }
    }

    public string ModelId { get; set; } = ModelCatalog.DefaultId;
    public string Language { get; set; } = "ru";
    /// <summary>Начальная подсказка Whisper: текст с пунктуацией учит его ставить знаки.</summary>
    public string Prompt { get; set; } = "Привет, это диктовка на русском языке: с запятыми, точками и вопросами?";
    public string OutputFormat { get; set; } = "markdown";
    public bool FormattingEnabled { get; set; } = true;
    public bool AutoFormat { get; set; } = true;
    public string HudStyle { get; set; } = "full";
    public int HudOpacity { get; set; } = 100;
    public int EulaAcceptedVersion { get; set; }
    public bool Sounds { get; set; } = true;
    public bool AutostartWanted { get; set; }
    public bool AutoUpdateCheck { get; set; } = true;
    /// <summary>Свой фид обновлений; пусто — встроенный.</summary>
    public string UpdateFeedUrl { get; set; } = "";
    /// <summary>Версия, которую пользователь попросил пропустить.</summary>
    public string SkippedVersion { get; set; } = "";
    public string TogglePreset { get; set; } = Win.KeyboardHook.TogglePresets[0].Id;
    public bool PttEnabled { get; set; } = true;
    public bool AutoPaste { get; set; } = true;
    public bool AppendSpace { get; set; } = true;
    public bool RestoreClipboard { get; set; } = true;
    public bool EchoCancel { get; set; } = true;
    public bool MuteWhileDictating { get; set; }
    public bool MicStandby { get; set; }
    public bool DebugKeepAudio { get; set; }
    public string SpeechQualityMode { get; set; } = "off";
    public bool StyleAdvisor { get; set; }
    public string AdvisorStyle { get; set; } = "neutral";
    public int AdvisorIntensity { get; set; } = 5;
    public bool TourShown { get; set; }
    /// <summary>Надиктованное, новое первым.</summary>
    public List<string> History { get; set; } = new();

    static Settings Load()
    {
        // A missing file, a read or parse failure and a JSON null all yield defaults; failures are
        // only logged, so Load does not throw.
        try
        {
            if (File.Exists(Paths.SettingsFile))
                return JsonSerializer.Deserialize<Settings>(File.ReadAllText(Paths.SettingsFile)) ?? new Settings();
        }
        catch (Exception e) { Log.Info("settings.json не читается — настройки по умолчанию: " + e.Message); }
        return new Settings();
    }

    public void Save()
    {
        lock (Gate)
        {
            try
            {
                var opts = new JsonSerializerOptions { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
                File.WriteAllText(Paths.SettingsFile, JsonSerializer.Serialize(this, opts));
            }
            catch (Exception e) { Log.Info("Не удалось сохранить settings.json: " + e.Message); }
        }
    }

    /// <summary>Текст — в начало истории; прежняя такая же запись уходит, хранится 50 последних.</summary>
    public void PushHistory(string text)
    {
        // Remove drops the first equal entry, so a repeated dictation moves to the front instead
        // of appearing twice: pushing "b" onto [a, b, c] gives [b, a, c].
        History.Remove(text);
        History.Insert(0, text);
        // With 51 entries after the insert, RemoveRange(50, 1) drops the oldest one and keeps 50.
        if (History.Count > 50) History.RemoveRange(50, History.Count - 50);
        Save();
    }
}
