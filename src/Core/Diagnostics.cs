/*
 * Builds a plain-text support report from settings, the current process, the OS, the model
 * manager, audio input devices, hotkey status and file sizes, one line per fact under section
 * headers. Controller and HookActive are static slots filled in from outside once the program is
 * up, and the report falls back to other wording while they are null. Most probes have their own
 * try/catch, so a failure drops only that line, and an outer catch appends a marker but keeps the
 * lines gathered so far. LogTail reads at most the last 64000 bytes of the log and returns its
 * last non-empty lines, capped in length.
 */
using System.Runtime.InteropServices;
using System.Text;
using Shepot.Win;

namespace Shepot.Core;

/// Снимок состояния программы одним текстом.
public static class Diagnostics
{
    /// Подключаются, когда программа уже поднята: отчёт строится и до них.
    public static DictationController? Controller;
    public static bool? HookActive;

    public static string Report()
    {
        static string YesNo(bool value) => value ? "да" : "нет";
        // Divides by a decimal million with integer division, so the value is truncated: 1,999,999
        // bytes prints as "1 МБ".
        static string Mb(long bytes) =>
            (bytes / 1000000L).ToString(System.Globalization.CultureInfo.InvariantCulture) + " МБ";

        var sb = new StringBuilder();
        // Each call adds one line with a trailing newline, and the final newline is trimmed at the
        // end of Report.
        void L(string line) => sb.AppendLine(line);

        try {
            var s = Settings.Shared;
            using var proc = System.Diagnostics.Process.GetCurrentProcess();
            // Trailing separators are removed before the prefix test. The build counts as
            // installed only when its folder lies under LocalApplicationData\Programs, compared
            // case-insensitively; any other location is reported as portable.
            string app = Paths.AppDir.TrimEnd('\\', '/');
            string programs = Path.Combine(Environment.GetFolderPath(
                Environment.SpecialFolder.LocalApplicationData), "Programs");
            bool installed = app.StartsWith(programs, StringComparison.OrdinalIgnoreCase);

            L("── Программа");
            L($"Шёпот {App.Version} (сборка {App.Build}), " +
              $"{(installed ? "установлена" : "портативная")}: {app}");
            TimeSpan up = TimeSpan.Zero;
            // If reading the process start time throws, uptime stays zero and the line reports 0
            // minutes.
            try { up = DateTime.Now - proc.StartTime; } catch { }
            L($"Запущена {DateTime.Now:dd.MM.yyyy HH:mm}, работает {(int)up.TotalMinutes} мин, " +
              $"память процесса {Mb(proc.WorkingSet64)}");
            L("Данные: " + Paths.Support);

            L("── Система");
            L($"{RuntimeInformation.OSDescription} ({RuntimeInformation.OSArchitecture}), " +
              $"процесс {RuntimeInformation.ProcessArchitecture}, .NET {Environment.Version}");
            L($"Процессор: {Environment.ProcessorCount} потоков; " +
              $"язык системы: {System.Globalization.CultureInfo.CurrentUICulture.Name}");
            if (OperatingSystem.IsWindows()) {
                try {
                    // GlobalMemoryStatusEx needs dwLength set to the structure size before the
                    // call; when it returns false, the memory line is left out.
                    var mem = new Native.MEMORYSTATUSEX {
                        dwLength = (uint)Marshal.SizeOf<Native.MEMORYSTATUSEX>() };
                    if (Native.GlobalMemoryStatusEx(ref mem))
                        L($"Память: {Mb((long)mem.ullTotalPhys)} всего, {Mb((long)mem.ullAvailPhys)} свободно " +
                          $"({mem.dwMemoryLoad}% занято)");
                } catch { }
            }
            try {
                // Reports free space on the drive that holds the data folder, and uses C:\ when no
                // root can be taken from that path.
                var root = Path.GetPathRoot(Paths.Support) ?? "C:\\";
                var drive = new DriveInfo(root);
                L($"Диск {drive.Name}: свободно {Mb(drive.AvailableFreeSpace)}");
            } catch { }

            L("── Распознавание");
            var model = ModelCatalog.ById(s.ModelId);
            var mm = ModelManager.Shared;
            string modelState;
            // Checks run in order: a running download wins, then a bundled GigaAm model (with or
            // without a user copy), then plain presence on disk. Progress is a fraction, so 0.427
            // shows as 42%.
            if (mm.Progress(model.Id) is { } p)
                modelState = $"загружается, {(int)(p * 100)}%";
            else if (model.Engine == EngineKind.GigaAm && mm.IsBundled(model))
                modelState = mm.IsUserCopy(model) ? "в комплекте + своя копия" : "в комплекте";
            else
                modelState = mm.IsDownloaded(model) ? "на диске" : "НЕ ЗАГРУЖЕНА";
            L($"Модель: {model.Title} [{model.Id}] — {modelState}; язык: {s.Language}");
            if (mm.LastError(model.Id) is { } mErr)
                L("Последняя ошибка загрузки: " + mErr);
            if (model.Engine == EngineKind.GigaAm)
                L("Папка модели: " + mm.GigaAmDir(model) +
                  "; sherpa-onnx-offline.exe: " + Presence(GigaAmEngine.BinaryPath));
            else {
                L("Файл модели: " + mm.PathFor(model) +
                  "; whisper-server.exe: " + Presence(WhisperServer.BinaryPath));
                // The whisper-server state is printed only once a controller is attached, and the
                // failure reason is added only in the Failed state.
                if (Controller is not null)
                    L($"whisper-server: {Controller.Server.Current}" +
                      (Controller.Server.Current == WhisperServer.State.Failed
                        ? " — " + Controller.Server.FailureReason : ""));
            }
            // Lists other downloaded model ids and excludes the current one; the line is skipped
            // when the list is empty.
            var others = ModelCatalog.All
                .Where(m => m.Id != model.Id && mm.IsDownloaded(m))
                .Select(m => m.Id).ToList();
            if (others.Count > 0)
                L("Другие модели на диске: " + string.Join(", ", others));
            L($"Советник стиля: {(s.StyleAdvisor ? "включён, стиль " + s.AdvisorStyle : "выключен")}; " +
              $"модель Qwen: {Presence(AdvisorEngine.ModelPath)}; llama-server.exe: {Presence(AdvisorEngine.BinaryPath)}");

            L("── Микрофон");
            if (OperatingSystem.IsWindows()) {
                try {
                    int n = NAudio.Wave.WaveInEvent.DeviceCount;
                    if (n == 0) L("Входных устройств НЕТ");
                    for (int i = 0; i < n; i++) {
                        var caps = NAudio.Wave.WaveInEvent.GetCapabilities(i);
                        L($"{i}: {caps.ProductName} ({caps.Channels} кан.)");
                    }
                } catch (Exception e) { L("Не удалось опросить устройства: " + e.Message); }
            } else L("(не Windows)");

            L("── Управление");
            var preset = KeyboardHook.TogglePresets.FirstOrDefault(t => t.Id == s.TogglePreset);
            L($"Горячие клавиши: {(HookActive is null ? "не поднимались" : HookActive.Value ? "работают" : "НЕ УСТАНОВИЛИСЬ")}; " +
              $"переключатель: {preset?.Title ?? s.TogglePreset}; рация (правый Alt): {YesNo(s.PttEnabled)}");
            if (Controller is not null)
                L($"Фаза сейчас: {Controller.Current}");

            L($"Вставка: автовставка {YesNo(s.AutoPaste)}, вернуть буфер {YesNo(s.RestoreClipboard)}, " +
              $"пробел в конце {YesNo(s.AppendSpace)}, звуки {YesNo(s.Sounds)}");
            L($"Звук компьютера: вычитать {YesNo(s.EchoCancel)}, приглушать на время записи " +
              $"{YesNo(s.MuteWhileDictating)}; микрофон наготове: {YesNo(s.MicStandby)}");
            L($"Форматирование: {YesNo(s.FormattingEnabled)}, авторазметка {YesNo(s.AutoFormat)}, " +
              $"формат {s.OutputFormat}; грамотная речь: {s.SpeechQualityMode}");
            L($"Автозапуск: {YesNo(s.AutostartWanted)}; автообновления: {YesNo(s.AutoUpdateCheck)}" +
              (string.IsNullOrEmpty(s.UpdateFeedUrl) ? "" : $" (свой фид: {s.UpdateFeedUrl})") +
              $"; лицензия принята: ред. {s.EulaAcceptedVersion}");
            L($"История: {s.History.Count} записей; словарь: {FileSize(Paths.CorrectionsFile)}; " +
              $"макросы: {FileSize(Paths.MacrosFile)}");
            L($"Журнал: {Log.File} ({FileSize(Log.File)})");
        } catch (Exception e) {
            L("[диагностика прервана: " + e.Message + "]");
        }
        return sb.ToString().TrimEnd();
    }

    static string FileSize(string path) {
        // Returns the size in bytes, "нет файла" when the file is absent, or "?" when reading its
        // information throws.
        try { var fi = new FileInfo(path); return fi.Exists ? fi.Length + " байт" : "нет файла"; }
        catch { return "?"; }
    }

    /// Последние строки журнала — хвостом и не целиком, чтобы не тянуть в
    /// поддержку простыню; большой журнал читается с конца без его загрузки.
    public static string LogTail(int lines = 60, int maxChars = 8000)
    {
        try {
            if (!File.Exists(Log.File)) return "(журнал пуст)";
            string text;
            // FileShare.ReadWrite lets the log be opened while its writer still holds the file for
            // writing.
            using (var fs = new FileStream(Log.File, FileMode.Open, FileAccess.Read,
                                           FileShare.ReadWrite)) {
                // For a 10 MB log, the stream seeks to 64000 bytes before the end and reads only
                // that window, so the first line of the window can be partial.
                long take = Math.Min(fs.Length, 64000);
                fs.Seek(-take, SeekOrigin.End);
                var buf = new byte[take];
                int off = 0;
                // Read may return fewer bytes than requested, so the loop repeats until the window
                // is full or Read returns 0. Only the off bytes actually read are decoded.
                while (off < take) {
                    int n = fs.Read(buf, off, (int)(take - off));
                    if (n <= 0) break;
                    off += n;
                }
                text = Encoding.UTF8.GetString(buf, 0, off);
            }
            // Splitting on \n and trimming \r handles both LF and CRLF line endings; empty lines
            // are dropped before counting.
            var all = text.Split('\n')
                          .Select(l => l.TrimEnd('\r'))
                          .Where(l => l.Length > 0)
                          .ToList();
            // Keeps the last `lines` entries: with 45 lines and lines = 60, Skip(0) keeps all of
            // them.
            string tail = string.Join("\n", all.Skip(Math.Max(0, all.Count - lines)));
            // Keeps the last maxChars characters and prefixes an ellipsis, so the result can be
            // one character longer than maxChars.
            if (tail.Length > maxChars) tail = "…" + tail[^maxChars..];
            return tail.Length > 0 ? tail : "(журнал пуст)";
        } catch (Exception e) {
            return "(журнал не прочитан: " + e.Message + ")";
        }
    }

    internal static string Presence(string path) => File.Exists(path) ? "есть" : "НЕТ";
}
