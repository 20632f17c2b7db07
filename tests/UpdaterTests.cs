/*
 * Checks the updater against a local HttpListener that serves the installer bytes at /setup.exe
 * and the current feed JSON at every other path, counting installer downloads. Each test sets the
 * feed text through Feed. It then drives either the --update-now mode through Program.Main or
 * Updater.Shared.Check with offer and info handlers, and checks the output, exit code, download
 * count and saved settings. The listener lives for one test instance and closes in Dispose.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using Shepot.Core;
using Xunit;
using static Shepot.Core.Updater;

namespace Shepot.Tests;

/// <summary>Фид и установщик отдаёт HttpListener на 127.0.0.1 на свободном порту.</summary>
public sealed class UpdaterTests : IDisposable
{
    /// <summary>
    /// Fixed installer bytes; RightSum is their SHA-256 as upper-case hex, which the feed
    /// advertises when a check should pass.
    /// </summary>
    static readonly byte[] Setup = Encoding.UTF8.GetBytes("не настоящий установщик");
    static readonly string RightSum = Convert.ToHexString(SHA256.HashData(Setup));
    readonly HttpListener _http = new();
    readonly string _base;
    /// <summary>
    /// Body returned for every path other than /setup.exe; Feed writes it and the listener task
    /// reads it.
    /// </summary>
    string _feed = "";
    /// <summary>
    /// Incremented atomically on the listener task and read by the tests to tell whether the
    /// installer was fetched.
    /// </summary>
    int _downloads;

    public UpdaterTests()
    {
        // Port 0 makes the system pick a free loopback port; the probe is stopped so HttpListener
        // can bind that port under its prefix.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        _base = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        _http.Prefixes.Add(_base);
        _http.Start();
        // Answers one request at a time in the background until the listener stops listening.
        _ = Task.Run(async () =>
        {
            while (_http.IsListening)
            {
                var c = await _http.GetContextAsync();
                var setup = c.Request.Url!.AbsolutePath == "/setup.exe";
                if (setup) Interlocked.Increment(ref _downloads);
                var body = setup ? Setup : Encoding.UTF8.GetBytes(_feed);
                // The body length is set before writing, so the client gets a fixed-length
                // response.
                c.Response.ContentLength64 = body.Length;
                await c.Response.OutputStream.WriteAsync(body);
                c.Response.Close();
            }
        });
    }

    public void Dispose() => _http.Close();

    /// <summary>
    /// The $$ raw string leaves single braces as JSON and interpolates {{…}}; the url always points
    /// back at this server's /setup.exe.
    /// </summary>
    void Feed(string version, string sha) =>
        _feed = $$"""{"version":"{{version}}","notes":"Новое","url":"{{_base}}setup.exe","sha256":"{{sha}}"}""";

    [Fact]
    public void UpdateNowSkipsOlderRejectsWrongSumAndStartsVerifiedInstaller()
    {
        var installer = Path.Combine(Path.GetTempPath(), "ShepotSetup-9.0.exe");
        File.Delete(installer);
        try
        {
            // The feed version equals CurrentVersion, so nothing is newer: the exit code is 0 and
            // nothing is downloaded.
            Feed(CurrentVersion, RightSum);
            var (code, output) = TestSetup.Run("--update-now", _base + "feed.json");
            Assert.Equal(0, code);
            Assert.Contains("Новее нет", output);
            Assert.Equal(0, _downloads);

            // A digest that differs from RightSum makes the run fail after one download, and
            // neither the installer nor its .part file is left behind.
            Feed("9.0", new string('0', 64));
            (code, output) = TestSetup.Run("--update-now", _base + "feed.json");
            Assert.Equal(1, code);
            Assert.Contains("контрольная сумма не совпала", output);
            Assert.Equal(1, _downloads);
            Assert.False(File.Exists(installer) || File.Exists(installer + ".part"));

            // Вне Windows файл не запускается (и на Windows это не программа): запуск проваливается.
            Feed("9.0", RightSum.ToLowerInvariant());
            (code, output) = TestSetup.Run("--update-now", _base + "feed.json");
            // The lower-case digest still matches, so the hex comparison ignores case; the
            // verified file stays at the versioned temp path until it is removed in finally.
            Assert.Equal(1, code);
            Assert.Contains("sha256 совпадает", output);
            Assert.Contains("установщик не запустился", output);
            Assert.True(File.Exists(installer));
        }
        finally { File.Delete(installer); }
    }

    [Fact]
    public void SkippedVersionIsOfferedOnlyOnManualCheck()
    {
        // The feed URL and skipped version are shared settings, so they are restored and saved in
        // finally.
        var s = Settings.Shared;
        var (url, skipped) = (s.UpdateFeedUrl, s.SkippedVersion);
        var u = Updater.Shared;
        var offered = new List<bool>();
        var info = new List<string>();
        bool manual = false;
        // Records whether this check is manual, so the offer handler can tag its call, then waits
        // up to ten seconds for the updater to return to Idle before asserts run.
        void Checked(bool m)
        {
            manual = m;
            u.Check(m);
            Assert.True(SpinWait.SpinUntil(() => u.Current == Stage.Idle, 10000));
        }
        try
        {
            s.UpdateFeedUrl = _base + "feed.json";
            s.SkippedVersion = "";
            u.InfoHandler = info.Add;
            // The first offer is answered Skip and later ones Later, and each offer records
            // whether its check was manual.
            u.OfferHandler = f => { offered.Add(manual); return Task.FromResult(offered.Count == 1 ? OfferChoice.Skip : OfferChoice.Later); };
            Feed("9.0", RightSum);
            Checked(false);                 // предложено автоматически, ответ «Пропустить»
            Assert.Equal("9.0", s.SkippedVersion);
            Checked(false);                 // пропущенную автоматически не предлагаем
            Checked(true);                  // а по ручной проверке — снова
            // Of three checks against 9.0, only the first automatic one and the manual one
            // produced an offer.
            Assert.Equal(new[] { false, true }, offered);

            // With the current version on the feed, an automatic check says nothing and a manual
            // one reports the latest version; no check downloads the installer.
            Feed(CurrentVersion, RightSum);
            Checked(false);
            Assert.Empty(info);
            Checked(true);
            Assert.Contains("последняя версия", Assert.Single(info));
            Assert.Equal(0, _downloads);
        }
        finally
        {
            (s.UpdateFeedUrl, s.SkippedVersion) = (url, skipped);
            s.Save();
            u.OfferHandler = null;
            u.InfoHandler = null;
        }
    }
}
