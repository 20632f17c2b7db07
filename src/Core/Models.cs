/*
 * Lists the speech models the app offers and manages their files on disk. ModelManager decides
 * where a model lives: a single ggml file for Whisper, or a folder of onnx files and tokens for
 * GigaAM, taken from the user's folder first and the app bundle second. It judges a copy complete
 * by comparing file sizes with nominal sizes and downloads missing files in a background task.
 * Download progress and the last error per model id sit in two dictionaries guarded by one lock,
 * and changes are announced through OnProgress and OnFinished.
 */
using System.IO;
using Avalonia.Threading;

namespace Shepot.Core;

/// <summary>Какой движок распознаёт модель. Whisper.cpp (ggml-файл) — для любой
/// модели Whisper; GigaAM — через sherpa-onnx, у него свой формат (onnx + токены)
/// и своя загрузка.</summary>
public enum EngineKind { Whisper, GigaAm }

/// <summary>
/// Files and FileSizesMB are parallel arrays used for GigaAM, while Whisper relies on File and
/// SizeMB; all sizes are nominal megabytes compared against by the completeness checks.
/// </summary>
public sealed class ModelInfo
{
    public string Id;
    public string File;       // для Whisper — ggml-файл; для GigaAM — путь к энкодеру
    public string Title;
    public int SizeMB;
    public string Note;
    public EngineKind Engine;
    public string[] Files = Array.Empty<string>();
    public double[] FileSizesMB = Array.Empty<double>();
    /// <summary>
    /// Each file is fetched from UrlBase followed by its name, and a retry swaps the huggingface.co
    /// host for hf-mirror.com.
    /// </summary>
    public string UrlBase = "https://huggingface.co/ggerganov/whisper.cpp/resolve/main";
}

public static class ModelCatalog
{
    public static readonly List<ModelInfo> All = new()
    {
        new ModelInfo { Id = "gigaam-v3", File = "gigaam-v3/encoder.int8.onnx", Title = "GigaAM-v3 (Сбер)",
            SizeMB = 222,
            Note = "русская SOTA, быстрая на процессоре — рекомендуется",
            Engine = EngineKind.GigaAm,
            Files = new[] { "encoder.int8.onnx", "decoder.onnx", "joiner.onnx", "tokens.txt" },
            FileSizesMB = new[] { 214.3, 4.4, 2.6, 0.01 },
            UrlBase = "https://huggingface.co/csukuangfj/sherpa-onnx-nemo-transducer-punct-giga-am-v3-russian-2025-12-16/resolve/main" },
        new ModelInfo { Id = "large-v3-turbo-q5_0", File = "ggml-large-v3-turbo-q5_0.bin", Title = "Whisper Turbo v3", SizeMB = 574,
            Note = "высокая точность, на процессоре медленно" },
        new ModelInfo { Id = "large-v3-turbo-q8_0", File = "ggml-large-v3-turbo-q8_0.bin", Title = "Whisper Turbo v3 (q8)", SizeMB = 874,
            Note = "чуть точнее, больше памяти" },
        new ModelInfo { Id = "large-v3-q5_0", File = "ggml-large-v3-q5_0.bin", Title = "Whisper Large v3", SizeMB = 1082,
            Note = "максимум качества, очень медленно на CPU" },
        new ModelInfo { Id = "medium-q5_0", File = "ggml-medium-q5_0.bin", Title = "Whisper Medium", SizeMB = 539,
            Note = "легче, качество ниже" },
        new ModelInfo { Id = "small", File = "ggml-small.bin", Title = "Whisper Small", SizeMB = 466,
            Note = "минимальные требования" },
    };

    /// <summary>
    /// An unknown id falls back to the default model instead of returning null.
    /// </summary>
    public static ModelInfo ById(string id) => All.FirstOrDefault(m => m.Id == id) ?? All.First(m => m.Id == DefaultId);
    public const string DefaultId = "gigaam-v3"; // GigaAM: лучшая точность на русском среди локальных моделей, быстрый на CPU
}

public sealed class ModelManager
{
    public static readonly ModelManager Shared = new();

    /// <summary>
    /// Both events are raised on the download's background thread, not the UI thread.
    /// </summary>
    public event Action<string, double>? OnProgress;   // modelId, fraction 0..1
    public event Action<string, string?>? OnFinished;  // modelId, error

    /// <summary>
    /// An entry exists only while a download of that model runs; IsDownloading checks for it, and
    /// Download relies on it to refuse a second start.
    /// </summary>
    readonly Dictionary<string, double> _progress = new();
    readonly object _gate = new();
    readonly HttpClient _http;
    readonly Dictionary<string, string> _lastError = new();

    public ModelManager()
    {
        // The long timeout lets multi-hundred-megabyte files finish over slow links.
        _http = new HttpClient(new HttpClientHandler { UseProxy = true }) { Timeout = TimeSpan.FromHours(24) };
    }

    public string PathFor(ModelInfo m) => Path.Combine(Paths.Models, m.File);

    /// <summary>Папка модели пользователя (загрузка кладёт файлы в models/&lt;id&gt;/)</summary>
    public string UserDir(ModelInfo m) => Path.Combine(Paths.Models, m.Id);
    /// <summary>Папка модели в комплекте приложения (models/&lt;id&gt;/ рядом с exe)</summary>
    public string BundledDir(ModelInfo m) => Path.Combine(Paths.AppDir, "models", m.Id);

    /// <summary>
    /// Each listed file must exist and exceed 80% of its nominal size (MB × 800,000 bytes). For
    /// example, the 214.3 MB encoder needs more than 171,440,000 bytes. A model with no listed
    /// files never counts as complete.
    /// </summary>
    static bool Complete(string dir, ModelInfo m)
    {
        for (var i = 0; i < m.Files.Length; i++)
        {
            var f = new FileInfo(Path.Combine(dir, m.Files[i]));
            if (!f.Exists || f.Length <= m.FileSizesMB[i] * 800_000) return false;
        }
        return m.Files.Length > 0;
    }

    public bool IsBundled(ModelInfo m) => m.Engine == EngineKind.GigaAm && Complete(BundledDir(m), m);
    /// <summary>Полная копия в пользовательской папке моделей; имеет приоритет над комплектом.</summary>
    public bool IsUserCopy(ModelInfo m) => m.Engine == EngineKind.GigaAm && Complete(UserDir(m), m);

    /// <summary>
    /// The user's complete copy wins over the bundle. If neither is complete, the user folder is
    /// returned, because that is where a download puts the files.
    /// </summary>
    public string GigaAmDir(ModelInfo m)
    {
        var u = UserDir(m);
        if (Complete(u, m)) return u;
        if (IsBundled(m)) return BundledDir(m);
        return u;
    }

    public bool IsDownloaded(ModelInfo m)
    {
        if (m.Engine == EngineKind.Whisper)
        {
            var f = new FileInfo(PathFor(m));
            // A Whisper file counts as present above 80% of SizeMB: 574 MB needs more than
            // 459,200,000 bytes.
            return f.Exists && f.Length > m.SizeMB * 800_000L;
        }
        return IsUserCopy(m) || IsBundled(m);
    }


    /// <summary>Последняя ошибка загрузки модели (с датой и временем); null — ошибок
    /// не было или загрузка прошла успешно.</summary>
    public string? LastError(string modelId)
    {
        lock (_gate) { return _lastError.TryGetValue(modelId, out var e) ? e : null; }
    }

    public double? Progress(string modelId)
    {
        lock (_gate) { return _progress.TryGetValue(modelId, out var p) ? p : null; }
    }

    public bool IsDownloading(ModelInfo m)
    {
        return Progress(m.Id) != null;
    }

    public void Delete(ModelInfo m)
    {
        try
        {
            // For GigaAM only the user folder is removed, so a bundled copy stays and the model
            // still counts as downloaded.
            if (m.Engine == EngineKind.Whisper) File.Delete(PathFor(m));
            else if (Directory.Exists(UserDir(m))) Directory.Delete(UserDir(m), recursive: true);
            Log.Info($"Модель {m.Id} удалена с диска");
        }
        catch (Exception ex) { Log.Info($"Не удалось удалить модель {m.Id}: {ex.Message}"); }
    }

    /// <summary>Суммарный размер папки models (Whisper-ggml + GigaAM-каталоги)</summary>
    public long DiskUsageBytes()
    {
        try
        {
            // The sum covers every file under models, including leftover .part files; bundled
            // models live beside the exe and are not counted. Any error reports 0.
            return new DirectoryInfo(Paths.Models).EnumerateFiles("*", SearchOption.AllDirectories)
                .Sum(f => f.Length);
        }
        catch { return 0; }
    }

    public void Download(ModelInfo model)
    {
        lock (_gate)
        {
            // Checking and marking under one lock makes a second call for the same model a no-op
            // while the first download runs.
            if (_progress.ContainsKey(model.Id)) return;
            _progress[model.Id] = 0;
        }
        _ = Task.Run(() => DownloadAll(model));
    }

    async Task DownloadAll(ModelInfo model)
    {
        string? error = null;
        try
        {
            // Файлы модели: GigaAM — набор onnx+токены в отдельную папку; Whisper — один ggml в корень.
            var files = model.Engine == EngineKind.GigaAm ? model.Files : new[] { model.File };
            var sizes = model.Engine == EngineKind.GigaAm ? model.FileSizesMB : new[] { (double)model.SizeMB };
            var total = sizes.Sum();
            double doneWeight = 0;
            for (var i = 0; i < files.Length; i++)
            {
                var dest = model.Engine == EngineKind.GigaAm
                    ? Path.Combine(UserDir(model), files[i])
                    : PathFor(model);
                Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
                // Copying doneWeight into w freezes the value for this file's callback, which runs
                // while the loop variable is still changing.
                var w = doneWeight; var fileMB = sizes[i];
                await DownloadOne(model, files[i], dest, fileMB, frac =>
                {
                    // Overall progress weights each file by its nominal size. For GigaAM, the
                    // total is 221.31; with the encoder done (214.3) and half the decoder (2.2),
                    // this gives about 0.978. The max guards against dividing by a zero total.
                    var p = Math.Min(1.0, (w + frac * fileMB) / Math.Max(total, 0.001));
                    lock (_gate) _progress[model.Id] = p;
                    OnProgress?.Invoke(model.Id, p);
                });
                doneWeight += fileMB;
            }
            if (!IsDownloaded(model)) error = "загрузка не завершилась";
        }
        catch (Exception ex) { error = ex.Message; }
        // Clearing the progress entry ends the in-progress state whether or not the download
        // failed; the error is stored with a timestamp, and a success clears the old error.
        lock (_gate) { _progress.Remove(model.Id);
            if (error == null) _lastError.Remove(model.Id);
            else _lastError[model.Id] = $"{DateTime.Now:dd.MM HH:mm} {error}"; }
        Log.Info(error == null ? $"Модель {model.Id} загружена" : $"Модель {model.Id}: ошибка «{error}»");
        OnFinished?.Invoke(model.Id, error);
    }

    async Task DownloadOne(ModelInfo model, string fileName, string dest, double fileMB, Action<double> onFrac)
    {
        // Сначала huggingface.co; если он недоступен — зеркало hf-mirror.com
        Exception? firstError = null;
        foreach (var mirror in new[] { false, true })
        {
            // The first pass uses UrlBase as is; the second rewrites the host to the mirror.
            var host = mirror ? model.UrlBase.Replace("huggingface.co", "hf-mirror.com") : model.UrlBase;
            var fn = model.Engine == EngineKind.GigaAm ? fileName : model.File;
            var url = $"{host}/{fn}";
            Log.Info($"Загрузка {model.Id}: {fn} из {(mirror ? "зеркала" : "HF")}");
            try
            {
                using var resp = await _http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
                if (resp.StatusCode != System.Net.HttpStatusCode.OK)
                    throw new Exception($"сервер моделей вернул HTTP {(int)resp.StatusCode}");
                // Without a Content-Length header, the nominal size stands in as the expected
                // length for progress.
                var expected = resp.Content.Headers.ContentLength ?? (long)(fileMB * 1_000_000);
                var tmp = dest + ".part";
                await using (var src = await resp.Content.ReadAsStreamAsync())
                await using (var dst = File.Create(tmp))
                {
                    var buf = new byte[65536];
                    long got = 0, lastReport = 0;
                    int n;
                    while ((n = await src.ReadAsync(buf)) > 0)
                    {
                        await dst.WriteAsync(buf.AsMemory(0, n));
                        got += n;
                        // Progress is reported after each further 2 MB or when the expected length
                        // is reached exactly.
                        if (got - lastReport > 2_000_000 || got == expected)
                        {
                            lastReport = got;
                            onFrac(Math.Min(1, (double)got / Math.Max(expected, 1)));
                        }
                    }
                }
                var info = new FileInfo(tmp);
                // Data goes to a .part file first, and the destination is replaced only after the
                // size passes the same 80% check, so a short transfer never overwrites a good
                // file.
                if (info.Length <= fileMB * 800_000) { File.Delete(tmp); throw new Exception("файл модели неполный"); }
                File.Delete(dest); File.Move(tmp, dest);
                Log.Info($"Модель {model.Id}: файл {Path.GetFileName(dest)} загружен ({info.Length} байт)");
                return;
            }
            catch (Exception ex)
            {
                firstError ??= ex;
                if (!mirror) Log.Info($"HF недоступен ({ex.Message}) — пробую зеркало");
            }
        }
        // When both hosts fail, the error from the first host is the one thrown.
        throw firstError ?? new Exception("загрузка не удалась");
    }
}
