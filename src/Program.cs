/*
 * Chooses between a command-line mode and the Avalonia desktop window, based on whether the first
 * argument starts with "--". In command-line mode on Windows it attaches to the parent console and
 * switches output to UTF-8. RunCli then dispatches on that first argument to one engine piece:
 * formatting, auto-markup, the hallucination filter, segment parsing, speech analysis, the AI
 * advisor, the updater, resampling, echo cancellation, diagnostics or a clipboard check. Each
 * mode's return value becomes the process exit code, with 0 for success and 1 for failure or an
 * unknown mode. ClipTest checks that clipboard snapshots survive a round trip, using Same to
 * compare them.
 */
using Avalonia;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Shepot
{
    public static class Program
    {
        [STAThread]
        public static int Main(string[] args)
        {
            // Any first argument starting with "--" leads to RunCli, including --tour, --settings
            // and --hud, which RunCli hands back to the window; no arguments at all starts the
            // window directly.
            if (args.Length >= 1 && args[0].StartsWith("--"))
            {
                if (OperatingSystem.IsWindows())
                {
                    // В GUI-сборке консоли нет, и без этого вывод уходит в никуда.
                    Win.Native.AttachConsole(-1); // ATTACH_PARENT_PROCESS
                }
                // A failure to switch the encoding is ignored so the mode still runs; UTF-8
                // matters because most output is Cyrillic.
                try { Console.OutputEncoding = System.Text.Encoding.UTF8; } catch { }
                return RunCli(args);
            }
            return BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
        }

        /// <summary>
        /// Shared by Main and by the window-opening modes in RunCli, so both paths configure the
        /// app the same way.
        /// </summary>
        public static AppBuilder BuildAvaloniaApp() =>
            AppBuilder.Configure<App>().UsePlatformDetect();

        /// <summary>Диагностика буфера: подмена, возврат, случай «буфер был пустым», свой формат.</summary>
        private static int ClipTest(string report)
        {
            // Each message goes to the console and, when a report path is given, is appended with
            // CRLF to that file, so repeated runs accumulate in one report.
            Action<string> line = s => { Console.WriteLine(s); if (report != null) File.AppendAllText(report, s + "\r\n"); };
            int failed = 0;
            // Both prefixes are five characters wide so results line up; every failure increments
            // the counter that decides the exit code.
            Action<string, bool> say = (what, ok) => { line((ok ? "ok   " : "FAIL ") + what); if (!ok) failed++; };

            // On non-Windows the method returns 1 before anything reaches the report file.
            if (!OperatingSystem.IsWindows()) { Console.WriteLine("только Windows"); return 1; }
            line($"Проверка буфера обмена, «Шёпот» {App.Version}");
            // The user's clipboard, put back at the end so the check leaves it as it found it.
            var before = Win.Clipboard.Snapshot();

            // Крошечная картинка, но байт в байт: если снимок хоть где-то
            // позволит себе тронуть байты, проверка это покажет.
            var img = new byte[56];
            BitConverter.GetBytes(40).CopyTo(img, 0); // BITMAPINFOHEADER.biSize
            BitConverter.GetBytes(2).CopyTo(img, 4);  // width
            BitConverter.GetBytes(2).CopyTo(img, 8);  // height
            // Offsets 12 and 14 hold planes (1) and bits per pixel (32); 2×2 pixels at 4 bytes
            // each fill the 16 bytes after the 40-byte header.
            BitConverter.GetBytes((short)1).CopyTo(img, 12);
            BitConverter.GetBytes((short)32).CopyTo(img, 14);
            // Pixel bytes follow i*7 truncated to a byte, e.g. byte 40 holds 280 mod 256 = 24, so
            // any altered or zeroed byte fails the later comparison.
            for (int i = 40; i < img.Length; i++) img[i] = (byte)(i * 7);
            // Registering the same name gives the same id within a session, so the id can be
            // looked up in snapshots.
            uint custom = Win.Native.RegisterClipboardFormatW("Shepot Clip Test");

            // Restore is also how the check loads its own contents: the DIB under format 8 and
            // UTF-8 bytes under the custom format.
            Win.Clipboard.Restore(new List<(uint fmt, byte[] data)>
            {
                (8u, img), // CF_DIB
                (custom, System.Text.Encoding.UTF8.GetBytes("проверка")),
            });
            // The check expects GetText to give null when the clipboard holds only the image and
            // the custom format.
            say("в буфере картинка, текста нет", Win.Clipboard.GetText() == null);

            var snap = Win.Clipboard.Snapshot();
            say("снимок содержит картинку и свой формат",
                snap != null && snap.Exists(x => x.fmt == 8) && snap.Exists(x => x.fmt == custom));

            // Надиктованный текст вставляется, буфер меняется — и возврат всё
            // возвращает.
            Win.Clipboard.SetText("надиктовано ", true);
            // Taken after the write, so the next check only proves that reading alone leaves the
            // counter unchanged.
            uint seqDuring = Win.Clipboard.Sequence();
            say("во время вставки в буфере надиктованный текст", Win.Clipboard.GetText() == "надиктовано ");
            say("счётчик не менялся, пока буфер никто не трогал", Win.Clipboard.Sequence() == seqDuring);
            Win.Clipboard.Restore(snap);
            var after = Win.Clipboard.Snapshot();
            // Same matches entries by format, so the two snapshots may list formats in different
            // orders.
            say("картинка вернулась байт в байт", Same(snap, after));
            say("надиктованный текст из буфера ушёл", Win.Clipboard.GetText() == null);

            // Writing "a" sets a baseline counter; any later write, from any program, must move
            // it.
            Win.Clipboard.SetText("a", false);
            uint seq = Win.Clipboard.Sequence();
            Win.Clipboard.SetText("чужое", false);
            say("чужая запись меняет счётчик", Win.Clipboard.Sequence() != seq);

            Win.Clipboard.SetText("прежний текст", false);
            var textSnap = Win.Clipboard.Snapshot();
            Win.Clipboard.SetText("надиктовано ", true);
            Win.Clipboard.Restore(textSnap);
            say("обычный текст возвращается", Win.Clipboard.GetText() == "прежний текст");

            // Случай «буфер был пустым» обязан работать.
            Win.Clipboard.Restore(new List<(uint fmt, byte[] data)>());
            var empty = Win.Clipboard.Snapshot();
            say("пустой буфер читается пустым", empty != null && empty.Count == 0);
            Win.Clipboard.SetText("x", false);
            Win.Clipboard.Restore(empty);
            // The ?. makes a null snapshot compare as not equal to 0, so null fails this check.
            say("пустой буфер остаётся пустым", Win.Clipboard.Snapshot()?.Count == 0);

            // Puts back the user's clipboard, then returns 1 if any check failed.
            Win.Clipboard.Restore(before);
            line(failed == 0 ? "Всё в порядке" : "Ошибок: " + failed);
            return failed > 0 ? 1 : 0;
        }

        /// <summary>
        /// True only when both lists are non-null, equally long, and each format in a has
        /// byte-identical data in the first entry of b with that format. E.g. [(8,x),(C,y)] against
        /// [(C,y),(8,x)] is true.
        /// </summary>
        internal static bool Same(List<(uint fmt, byte[] data)> a,
                                  List<(uint fmt, byte[] data)> b)
        {
            if (a == null || b == null || a.Count != b.Count) return false;
            foreach (var (fmt, data) in a)
            {
                int i = b.FindIndex(x => x.fmt == fmt);
                if (i < 0 || !data.AsSpan().SequenceEqual(b[i].data)) return false;
            }
            return true;
        }

        // Служебный режим: обработать ввод и отдать результат на stdout.
        // Нужен, чтобы проверять движок без окна и без микрофона:
        //   Shepot --format markdown < текст.txt
        private static int RunCli(string[] args)
        {
            switch (args[0])
            {
                case "--format":
                {
                    // Формат — первым словом; явный аргумент старше настроек.
                    var rest = args.Skip(1).ToList();
                    // The saved OutputFormat setting is the default; a leading "markdown" or
                    // "plain" overrides it and is removed before the text is taken.
                    var fmt = Core.FormatterConfig.ParseFormat(Core.Settings.Shared.OutputFormat);
                    if (rest.Count > 0 && (rest[0] == "markdown" || rest[0] == "plain"))
                    {
                        fmt = Core.FormatterConfig.ParseFormat(rest[0]);
                        rest.RemoveAt(0);
                    }
                    // Only the next remaining argument is used as text, so `--format plain "a b"
                    // c` formats "a b" and ignores "c"; with none left, all of stdin is read.
                    var raw = rest.Count > 0 ? rest[0] : Console.In.ReadToEnd();
                    // Order is cleaning, then corrections, then formatting with normalized macros.
                    var cleaned = Core.Corrections.Apply(Core.Cleaner.Clean(raw));
                    var fcfg = new Core.FormatterConfig { Format = fmt, Macros = Core.MacroStore.LoadNormalized() };
                    Console.WriteLine(Core.TextFormatter.Process(cleaned, fcfg));
                    return 0;
                }
                case "--auto-format":
                {
                    // Сегменты с паузами (JSON, как отдаёт сервер) → авторазметка → конвейер.
                    if (args.Length < 2) return Unknown(args[0]);
                    System.Text.Json.JsonElement root;
                    // Read and parse errors are reported the same way and exit with 1.
                    try { root = System.Text.Json.JsonDocument.Parse(File.ReadAllText(args[1])).RootElement; }
                    catch { Console.WriteLine("не удалось прочитать " + args[1]); return 1; }
                    // Corrections are loaded once and passed to Apply for every segment.
                    var corr = Core.Corrections.Load();
                    var segs = new List<Core.SpeechSegment>();
                    foreach (var item in root.EnumerateArray())
                    {
                        if (!item.TryGetProperty("text", out var t)) continue;
                        // Missing start or end become 0; fractional values are truncated, e.g.
                        // 1234.9 gives 1234.
                        int s = item.TryGetProperty("start", out var ss) ? (int)ss.GetDouble() : 0;
                        int e = item.TryGetProperty("end", out var ee) ? (int)ee.GetDouble() : 0;
                        var text = Core.Corrections.Apply(Core.Cleaner.Clean(t.GetString() ?? ""), corr);
                        // Segments left empty after cleaning and corrections are dropped.
                        if (text.Length > 0) segs.Add(new Core.SpeechSegment(text, s, e));
                    }
                    var macros = Core.MacroStore.LoadNormalized();
                    var fAuto = new Core.FormatterConfig { Format = Core.OutputFormat.Markdown, Macros = macros };
                    var annotated = Core.AutoFormatter.Annotate(segs, new HashSet<string>(macros.Keys));
                    // A null result means no markup was applied; the segments are then joined with
                    // spaces and still formatted as Markdown. The annotated text goes to stderr so
                    // stdout carries only the formatted result.
                    if (annotated != null)
                    {
                        Console.Error.Write("[авторазметка] " + annotated + "\n\n");
                        Console.WriteLine(Core.TextFormatter.Process(annotated, fAuto));
                    }
                    else
                    {
                        Console.Error.Write("[авторазметка не применена]\n\n");
                        Console.WriteLine(Core.TextFormatter.Process(string.Join(" ", segs.Select(x => x.Text)), fAuto));
                    }
                    return 0;
                }
                case "--halluc-test":
                {
                    // Для отладки порога: вердикт отдельно по обеим «подписям» негативов.
                    if (args.Length < 2) return Unknown(args[0]);
                    foreach (var p in args.Skip(1))
                    {
                        // Each phrase is judged twice with fixed value pairs; the second verdict
                        // is the one labelled "тихо" in the output.
                        bool loud = Core.Hallucinations.ShouldDrop(p, 0, 0);
                        bool quiet = Core.Hallucinations.ShouldDrop(p, 0.9, -1.2);
                        Console.WriteLine((loud ? "DROP " : "keep ") + (quiet ? "DROP(тихо) " : "keep(тихо) ") + "— " + p);
                    }
                    return 0;
                }
                case "--parse-test":
                {
                    // Сегменты с полей, а не просто строкой.
                    if (args.Length < 2) return Unknown(args[0]);
                    System.Text.Json.JsonElement root;
                    try { root = System.Text.Json.JsonDocument.Parse(File.ReadAllText(args[1])).RootElement; }
                    catch { Console.WriteLine("не удалось прочитать json"); return 1; }
                    foreach (var s in Core.WhisperServer.ParseSegments(root))
                        Console.WriteLine($"[{s.StartMs}–{s.EndMs} мс] «{s.Text}»");
                    return 0;
                }
                case "--speech-test":
                {
                    // Анализ речи: найденное + оценка + очистка.
                    if (args.Length < 2) return Unknown(args[0]);
                    string text = args[1];
                    var issues = Core.SpeechQuality.Analyze(text);
                    foreach (var x in issues)
                    {
                        // Every kind other than the three listed maps to the style tag; tags are
                        // padded to seven characters to align.
                        string tag = x.Kind switch
                        {
                            Core.IssueKind.Filler => "ПАРАЗИТ",
                            Core.IssueKind.Repetition => "ПОВТОР ",
                            Core.IssueKind.Phrasing => "ФОРМУЛ.",
                            _ => "СТИЛЬ  ",
                        };
                        Console.WriteLine($"[{tag}] «{x.Text}» — {x.Hint}");
                    }
                    int score = Core.SpeechQuality.Score(issues);
                    Console.WriteLine($"ОЦЕНКА: {Core.SpeechQuality.Stars(score)} {score} из 5 — {Core.SpeechQuality.Verdict(score)}");
                    // AutoClean works on the original text, separately from the issues listed
                    // above.
                    var (cleaned, removed) = Core.SpeechQuality.AutoClean(text);
                    Console.WriteLine($"ОЧИЩЕНО (−{removed}): {cleaned}");
                    return 0;
                }
                case "--advisor-test":
                {
                    // Редакция речи ИИ-моделью:
                    //   Shepot --advisor-test "текст" [1-5] [жанр]   → ИИ-ОЦЕНКА и ТЕКСТ: <правка>
                    if (args.Length < 2) return Unknown(args[0]);
                    string text = args[1];
                    // A missing or non-numeric intensity falls back to 5; the style falls back to
                    // "neutral".
                    int intensity = (args.Length >= 3 && int.TryParse(args[2], out int parsed)) ? parsed : 5;
                    string style = args.Length >= 4 ? args[3] : "neutral";
                    var task = Core.AdvisorEngine.Shared.Suggest(text, style, intensity, true);
                    try
                    {
                        // GetAwaiter().GetResult() rethrows the task's own exception rather than
                        // an AggregateException; the handler still prefers InnerException when
                        // there is one.
                        var result = task.GetAwaiter().GetResult();
                        Console.WriteLine("ИИ-ОЦЕНКА: " + (result.Score?.ToString() ?? "?") + " из 5");
                        Console.WriteLine("ТЕКСТ: " + result.Text);
                        return 0;
                    }
                    catch (Exception ex) { Console.WriteLine("ОШИБКА: " + (ex.InnerException ?? ex).Message); return 1; }
                    finally { Core.AdvisorEngine.Shared.Shutdown(); }
                }
                case "--update-now":
                {
                    // Проверка и установка обновления без окна.
                    if (args.Length < 2) return Unknown(args[0]);
                    return Core.Updater.HeadlessUpdate(args[1]);
                }
                case "--tour":
                case "--settings":
                case "--hud":
                    // These modes open the window with all arguments, including the mode flag
                    // itself.
                    return BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
                case "--resample-test":
                {
                    // Проверка ресэмплинга: файл подаётся блоками по 480 сэмплов и приводится к 16 кГц.
                    if (args.Length < 3) return Unknown(args[0]);
                    var bytes = File.ReadAllBytes(args[1]);
                    // Sample rate and channel count are read at their offsets in the canonical
                    // 44-byte WAV header.
                    int srate = BitConverter.ToInt32(bytes, 24);
                    int ch = BitConverter.ToInt16(bytes, 22);
                    var samples = Core.WavWriter.Samples(bytes);
                    if (samples == null || ch < 1) { Console.WriteLine("не удалось прочитать wav"); return 1; }
                    var rs = new Core.Resampler16k(srate);
                    var resampled = new List<short>();
                    var block = new float[480];
                    // Each pass fills up to 480 frames, averaging interleaved channels and scaling
                    // by 1/32768 to about −1..1. Block i starts at sample i*ch*480, e.g. block 1
                    // of stereo starts at 960. The last block may be shorter, and a trailing
                    // incomplete frame is skipped.
                    for (int i = 0; ; i++)
                    {
                        int off = i * ch * 480;
                        if (off + ch > samples.Length) break;
                        int n = 0;
                        for (; n < block.Length && off + ch <= samples.Length; n++, off += ch)
                        {
                            float s = 0;
                            for (int c = 0; c < ch; c++) s += samples[off + c] / 32768f;
                            block[n] = s / ch;
                        }
                        // Passing n lets a short last block hand over only its filled part while
                        // the array is reused.
                        rs.Push(block, n, resampled);
                    }
                    // Drains output still held by the resampler after the last block.
                    rs.Flush(resampled);
                    File.WriteAllBytes(args[2], Core.WavWriter.Data(resampled.ToArray(), 16000));
                    // samples.Length / ch is the count of source frames; at 48000 Hz stereo, one
                    // second is 96000 samples / 2 = 48000 frames, and the output is about 16000.
                    Console.WriteLine($"{srate} Гц × {ch} → 16000 Гц: {samples.Length / ch} → {resampled.Count} сэмплов");
                    return 0;
                }
                case "--aec-test":
                {
                    // Проверка чистки эха: микрофон и дорожка со звуком из колонок.
                    if (args.Length < 4) return Unknown(args[0]);
                    // Microphone and reference tracks are read without a sample-rate check; the
                    // cleaned result is written as 16 kHz.
                    var micB = Core.WavWriter.Samples(File.ReadAllBytes(args[1]));
                    var refB = Core.WavWriter.Samples(File.ReadAllBytes(args[2]));
                    if (micB == null || refB == null) { Console.WriteLine("не удалось прочитать wav"); return 1; }
                    // Optional lag bounds default to −800 and 0; non-numeric values fall back to
                    // those defaults.
                    int minLag = args.Length > 4 && int.TryParse(args[4], out int parsedMin) ? parsedMin : -800;
                    int initLag = args.Length > 5 && int.TryParse(args[5], out int parsedInit) ? parsedInit : 0;
                    var (cleaned, report) = Core.EchoCanceller.Process(micB, refB, initLag, minLag);
                    File.WriteAllBytes(args[3], Core.WavWriter.Data(cleaned, 16000));
                    // Invariant culture keeps a dot as the decimal separator whatever the system
                    // locale.
                    var inv = System.Globalization.CultureInfo.InvariantCulture;
                    Console.WriteLine($"блоков {report.Blocks}, задержка мс [{string.Join(" ", report.LagMs.Select(v => v.ToString("F1", inv)))}], " +
                                      $"расхождение ppm [{string.Join(" ", report.DriftPpm.Select(v => v.ToString("F1", inv)))}], " +
                                      $"петля {(report.Loop ? "true" : "false")}, {report.ElapsedMs} мс, " +
                                      $"звука {(int)Core.EchoCanceller.VoicedMs(cleaned, 0.012f)} мс");
                    return 0;
                }
                case "--diag":
                    // Prints the diagnostics report, then the tail of the log.
                    Console.WriteLine(Core.Diagnostics.Report());
                    Console.WriteLine();
                    Console.WriteLine("── журнал (хвост)");
                    Console.WriteLine(Core.Diagnostics.LogTail(60, 8000));
                    return 0;
                case "--clip-test":
                    // The second argument, if present, is the report file path.
                    return ClipTest(args.Length >= 2 ? args[1] : null);
                default:
                    return Unknown(args[0]);
            }
        }

        /// <summary>
        /// Also used for missing arguments; prints the mode and the list of modes, then returns 1.
        /// </summary>
        private static int Unknown(string mode)
        {
            Console.WriteLine("Неизвестный режим: " + mode);
            Console.WriteLine("Доступно: --format, --auto-format, --halluc-test, --parse-test, --speech-test, --advisor-test, --update-now, --diag, --clip-test, --aec-test, --resample-test");
            return 1;
        }
    }
}
