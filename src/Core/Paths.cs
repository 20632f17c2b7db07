/*
 * Resolves the per-user data folder and the files inside it, plus the app's own folder holding
 * bundled engines and models. Folder getters create their folder on every access, while file
 * getters only build paths.
 */
using System.IO;

namespace Shepot.Core;

public static class Paths
{
    /// <summary>macOS — ~/Library/Application Support/Shepot; Windows — %APPDATA%\Shepot</summary>
    public static string Support
    {
        // Any operating system other than Windows gets the macOS-style Library path.
        get
        {
            // Рабочие данные пользователя (модели, словарь, журнал, настройки).
            var home = OperatingSystem.IsWindows()
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Shepot")
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Library", "Application Support", "Shepot");
            Directory.CreateDirectory(home);
            return home;
        }
    }

    /// <summary>
    /// Reading Models or Logs creates the folder, so callers can write into it right away.
    /// </summary>
    public static string Models => EnsureDir(Path.Combine(Support, "models"));
    public static string Logs => EnsureDir(Path.Combine(Support, "logs"));
    public static string SettingsFile => Path.Combine(Support, "settings.json");
    public static string CorrectionsFile => Path.Combine(Support, "corrections.json");

    public static string MacrosFile => Path.Combine(Support, "macros.json");

    /// <summary>Папка приложения; рядом с ней лежат engines/ и models/</summary>
    public static string AppDir => AppContext.BaseDirectory;
    public static string EnginesDir => Path.Combine(AppDir, "engines");

    static string EnsureDir(string p)
    {
        Directory.CreateDirectory(p);
        return p;
    }
}
