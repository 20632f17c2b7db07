using System.Diagnostics;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;

namespace Shepot.Core;

/// <summary>Обновления: фид (JSON с version, notes, url, sha256), предложение пользователю,
/// загрузка установщика с проверкой sha256 и тихая установка без прав администратора.</summary>
public sealed class Updater
{
    public static readonly Updater Shared = new();
    const string BuiltInFeed = "https://updates.shepot.example/feed.json";

    public enum Stage { Idle, Checking, Downloading, Installing }
    public enum OfferChoice { Update, Later, Skip }
    public sealed class FeedInfo { public string Version = ""; public string Notes = ""; public string Url = ""; public string Sha256 = ""; }

    public static string CurrentVersion => App.Version;
    public Stage Current { get; private set; }
    public double Progress { get; private set; }
    /// <summary>Raised on the checking/download thread, not the UI thread.</summary>
    public event Action? OnState;
    public Func<FeedInfo, Task<OfferChoice>>? OfferHandler;
    public Action<string>? InfoHandler;

    static readonly HttpClient Http = new();
    int _busy;
    Timer? _timer;

    public void Check(bool manual)
    {
        // Одна проверка за раз; флаг снимается, когда проверка (и обновление) закончены.
        if (Interlocked.Exchange(ref _busy, 1) == 1) return;
        Set(Stage.Checking, 0);
        _ = Task.Run(() => Run(manual));
    }

    async Task Run(bool manual)
    {
        // Once the user has pressed «Обновить», a failure is shown even on an automatic check.
        bool tell = manual;
        try
        {
            var feed = await Fetch(Settings.Shared.UpdateFeedUrl is { Length: > 0 } u ? u : BuiltInFeed);
            if (!Newer(feed.Version))
            {
                Log.Info($"Обновления: новее {CurrentVersion} нет (в фиде {feed.Version})");
                if (manual) InfoHandler?.Invoke($"У вас последняя версия — {CurrentVersion}.");
                return;
            }
            // Пропущенную версию предлагаем снова только по ручной проверке.
            if (!manual && feed.Version == Settings.Shared.SkippedVersion) { Log.Info($"Обновления: версия {feed.Version} пропущена"); return; }
            var choice = OfferHandler == null ? OfferChoice.Later : await OfferHandler(feed);
            if (choice == OfferChoice.Skip) { Settings.Shared.SkippedVersion = feed.Version; Settings.Shared.Save(); }
            if (choice != OfferChoice.Update) return;
            tell = true;
            var path = await Download(feed);
            Set(Stage.Installing, 1);
            StartInstaller(path);
            Log.Info($"Обновления: установщик {feed.Version} запущен, программа закрывается");
            // Программа закрывается, чтобы установщик мог заменить её файлы; новую версию запустит он.
            Dispatcher.UIThread.Post(() => (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.Shutdown());
        }
        catch (Exception ex)
        {
            Log.Info("Обновления: " + ex.Message);
            if (tell) InfoHandler?.Invoke("Не удалось обновиться: " + ex.Message);
        }
        finally { _busy = 0; Set(Stage.Idle, 0); }
    }

    /// <summary>Проверка через минуту после запуска и дальше раз в сутки, пока включена настройка.</summary>
    public void StartAutoChecks()
    {
        // The setting is read at each tick, so the checkbox takes effect at once.
        _timer ??= new Timer(_ => { if (Settings.Shared.AutoUpdateCheck) Check(manual: false); },
            null, TimeSpan.FromMinutes(1), TimeSpan.FromDays(1));
    }

    /// <summary>--update-now: то же без окна; 0 — новее нет или установщик запущен, 1 — ошибка.</summary>
    public static int HeadlessUpdate(string feedUrl)
    {
        try
        {
            Console.WriteLine("Текущая версия: " + CurrentVersion);
            var feed = Fetch(feedUrl).GetAwaiter().GetResult();
            Console.WriteLine("В фиде: " + feed.Version);
            if (!Newer(feed.Version)) { Console.WriteLine("Новее нет — обновлять нечего."); return 0; }
            Console.WriteLine("Загружаю " + feed.Url);
            var path = Shared.Download(feed).GetAwaiter().GetResult();
            Console.WriteLine("Загружено, sha256 совпадает: " + path);
            StartInstaller(path);
            Console.WriteLine("Установщик запущен.");
            return 0;
        }
        catch (Exception ex) { Console.WriteLine("Ошибка: " + ex.Message); return 1; }
    }

    static async Task<FeedInfo> Fetch(string url)
    {
        try
        {
            using var resp = await Http.GetAsync(url);
            if (!resp.IsSuccessStatusCode) throw new Exception($"HTTP {(int)resp.StatusCode}");
            var feed = JsonSerializer.Deserialize<FeedInfo>(await resp.Content.ReadAsStringAsync(),
                new JsonSerializerOptions { IncludeFields = true, PropertyNameCaseInsensitive = true });
            if (feed == null || !Version.TryParse(feed.Version, out _) || string.IsNullOrEmpty(feed.Url))
                throw new Exception("нет версии или адреса установщика");
            return feed;
        }
        catch (Exception ex) { throw new Exception("фид обновлений не читается: " + ex.Message); }
    }

    // 1.4 and 1.4.0.0 count as 1.4.0: missing parts are zeros.
    static bool Newer(string v) => Norm(Version.Parse(v)) > Norm(Version.Parse(CurrentVersion));
    static Version Norm(Version v) => new(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0));

    /// <summary>Установщик — во временную папку через .part; имя без .part только у целого
    /// файла с верной sha256, иначе файл удаляется.</summary>
    async Task<string> Download(FeedInfo feed)
    {
        Set(Stage.Downloading, 0);
        var dest = Path.Combine(Path.GetTempPath(), $"ShepotSetup-{feed.Version}.exe");
        var part = dest + ".part";
        try
        {
            using var resp = await Http.GetAsync(feed.Url, HttpCompletionOption.ResponseHeadersRead);
            if (!resp.IsSuccessStatusCode) throw new Exception($"сервер обновлений вернул HTTP {(int)resp.StatusCode}");
            var total = resp.Content.Headers.ContentLength ?? 0;
            await using (var src = await resp.Content.ReadAsStreamAsync())
            await using (var dst = File.Create(part))
            {
                var buf = new byte[65536];
                long got = 0;
                int n;
                while ((n = await src.ReadAsync(buf)) > 0)
                {
                    await dst.WriteAsync(buf.AsMemory(0, n));
                    got += n;
                    // Progress is raised only when the whole percent changes.
                    var p = total > 0 ? Math.Min(1, (double)got / total) : 0;
                    if ((int)(p * 100) != (int)(Progress * 100)) Set(Stage.Downloading, p);
                }
            }
            string hash;
            using (var f = File.OpenRead(part)) hash = Convert.ToHexString(SHA256.HashData(f));
            if (!hash.Equals(feed.Sha256?.Trim(), StringComparison.OrdinalIgnoreCase))
                throw new Exception($"контрольная сумма не совпала: в фиде {feed.Sha256}, у файла {hash.ToLowerInvariant()}");
            File.Move(part, dest, overwrite: true);
            return dest;
        }
        catch { File.Delete(part); throw; }
    }

    static void StartInstaller(string path)
    {
        // Тихая установка для текущего пользователя: без окон, вопросов и перезагрузки.
        try { Process.Start(new ProcessStartInfo(path, "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART") { UseShellExecute = false }); }
        catch (Exception ex) { throw new Exception("установщик не запустился: " + ex.Message); }
    }

    void Set(Stage s, double p) { Current = s; Progress = p; OnState?.Invoke(); }
}
