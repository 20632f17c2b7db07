using System.IO;
using System.Text.Json;
using Avalonia.Threading;

namespace Shepot.Core;

/// <summary>Лог в файл logs/shepot.log в папке данных приложения.</summary>
public static class Log
{
    /// <summary>
    /// One lock shared by both log files serializes all appends across threads.
    /// </summary>
    static readonly object Gate = new();
    public static string File => Path.Combine(Paths.Logs, "shepot.log");

    public static void Info(string message)
    {
        lock (Gate)
        {
            try
            {
                // Write failures are swallowed so logging can never break the caller.
                System.IO.File.AppendAllText(File, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {message}{Environment.NewLine}");
            }
            catch { /* разбирать исключения не стоит (лог) */ }
        }
    }

    /// <summary>Журнал действий советника: по строке на действие. Файл advisor.log
    /// лежит рядом с shepot.log.</summary>
    public static string AdvisorFile => Path.Combine(Paths.Logs, "advisor.log");

    public static void Advisor(string line)
    {
        lock (Gate)
        {
            try
            {
                // Lines are written as given, with no timestamp added.
                System.IO.File.AppendAllText(AdvisorFile, line + Environment.NewLine);
            }
            catch { }
        }
    }
}
