/*
 * Runs a tray-resident dictation app. Framework startup either enters one of three screenshot
 * modes or starts the app normally. The screenshot modes (--tour, --settings, --hud) open a single
 * window, optionally save a snapshot after 1200 ms, and exit. Normal startup claims a named mutex
 * so only one instance runs, waits for licence acceptance if needed, then InitCore wires the
 * DictationController, model-download and updater events, settings callbacks, tray menu and global
 * keyboard hook. The tray menu is rebuilt as a whole whenever the controller phase or download
 * percent changes. Cleanup can be reached both from the lifetime's ShutdownRequested event and
 * from the menu's Exit item.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Styling;
using Avalonia.Threading;
using Shepot.Core;
using Shepot.Win;

namespace Shepot;

public sealed class App : Application
{
    /// <summary>
    /// Both values appear in the startup log entry and in the tray status line built by StatusLine.
    /// </summary>
    public const string Version = "1.4.0";
    public const int Build = 7;

    private TrayIcon? _tray;
    private DictationController? _controller;
    private DispatcherTimer? _standbyTimer;
    private KeyboardHook? _hook;
    private Mutex? _single;
    /// <summary>
    /// A value of -1 means no percent has been shown yet; OnFinished resets it so that the next
    /// download's first 0% still counts as a change.
    /// </summary>
    private int _lastProgressPercent = -1;
    /// <summary>
    /// Set while LearnFromSelection waits 220 ms for the copy to land, so a second hotkey press
    /// during that wait is ignored.
    /// </summary>
    private bool _readingSelection;

    public override void Initialize()
    {
        Styles.Add(new Avalonia.Themes.Fluent.FluentTheme());
        RequestedThemeVariant = ThemeVariant.Light;
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // Режим снимка интерфейса — только показать окно и завершиться; в этом режиме
            // не запускаем ни сервер, ни обновления, чтобы ничего не мешало экрану.
            if (desktop.Args != null && desktop.Args.Contains("--tour"))
            {
                desktop.ShutdownMode = ShutdownMode.OnLastWindowClose;
                // args[1] is read as the step no matter where --tour sits. "--tour 3" gives step
                // 3, while "--tour --shot a.png" gives -1 because "--shot" is not a number.
                int tourStep = desktop.Args.Length > 1 && int.TryParse(desktop.Args[1], out var s) ? s : -1;
                UI.TourWindow.Open(initial: true, startStep: tourStep);
                // The argument after --shot is the output path. Without it no timer is set, and
                // with OnLastWindowClose the process ends when the tour window is closed.
                var shotAt = Array.IndexOf(desktop.Args, "--shot");
                if (shotAt >= 0 && shotAt + 1 < desktop.Args.Length)
                {
                    var outPath = desktop.Args[shotAt + 1];
                    // After 1200 ms the snapshot is attempted and the app exits with code 0, even
                    // if the snapshot throws.
                    DispatcherTimer.RunOnce(() =>
                    {
                        try { UI.TourWindow.Snapshot(outPath); }
                        catch (Exception ex) { Console.Error.WriteLine("snapshot: " + ex.Message); }
                        desktop.Shutdown(0);
                    }, TimeSpan.FromMilliseconds(1200));
                }
                base.OnFrameworkInitializationCompleted();
                return;
            }
            // Служебный режим снимка окна настроек.
            if (desktop.Args != null && desktop.Args.Contains("--settings"))
            {
                var args = desktop.Args;
                // Explicit shutdown means this mode always ends through the timer below, with or
                // without --shot; the tab index defaults to 0.
                desktop.ShutdownMode = ShutdownMode.OnExplicitShutdown;
                int tab = args.Length > 1 && int.TryParse(args[1], out var s) ? s : 0;
                UI.SettingsWindow.OpenForShot(tab);
                var shotAt = Array.IndexOf(args, "--shot");
                DispatcherTimer.RunOnce(() =>
                {
                    try { if (shotAt >= 0 && shotAt + 1 < args.Length) UI.SettingsWindow.Snapshot(args[shotAt + 1]); }
                    catch (Exception ex) { Console.Error.WriteLine("snapshot: " + ex.Message); }
                    desktop.Shutdown(0);
                }, TimeSpan.FromMilliseconds(1200));
                base.OnFrameworkInitializationCompleted();
                return;
            }
            // Служебный режим снимка плашки: хост не создаём вовсе — только само окно.
            if (desktop.Args != null && desktop.Args.Contains("--hud"))
            {
                var args = desktop.Args;
                // args[1] sets the plate style (default "full") and args[2] the demo state.
                // "busy", "msg" and "badge" are handled; anything else, or nothing, shows
                // recording with a sample timer.
                Core.Settings.Shared.HudStyle = args.Length > 1 ? args[1] : "full";
                var hud = new UI.HudWindow();
                var mode = args.Length > 2 ? args[2] : "rec";
                switch (mode)
                {
                    case "busy": hud.ShowProcessing("Распознаю…"); break;
                    case "msg": hud.Flash("Грамотная речь: 3 из 5 ★★★☆☆"); break;
                    case "badge": hud.ShowTappableBadge("★★★★☆ 4 из 5 — мелкие огрехи", "Нажмите, чтобы посмотреть разбор", () => { }); break;
                    default:
                        hud.ShowRecording();
                        hud.UpdateTimer("0:07 · Enter — готово · Esc — отмена");
                        break;
                }
                var shotAt = Array.IndexOf(args, "--shot");
                DispatcherTimer.RunOnce(() =>
                {
                    try
                    {
                        // Prints the plate's size to stdout before the optional snapshot.
                        Console.WriteLine($"hud {hud.Width}x{hud.Height}");
                        if (shotAt >= 0 && shotAt + 1 < args.Length) hud.Snapshot(args[shotAt + 1]);
                    }
                    catch (Exception ex) { Console.Error.WriteLine("snapshot: " + ex.Message); }
                    desktop.Shutdown(0);
                }, TimeSpan.FromMilliseconds(1200));
                base.OnFrameworkInitializationCompleted();
                return;
            }

            // Закрытие окон настроек/обновлений не должно гасить приложение (оно живёт в трее).
            desktop.ShutdownMode = ShutdownMode.OnExplicitShutdown;
            desktop.ShutdownRequested += (_, _) => Cleanup();
        }

        // The mutex stays referenced in _single for the process lifetime. A second instance exits
        // here before any window or tray icon appears. The screenshot modes return earlier and
        // never take it.
        _single = new Mutex(true, "Shepot-Windows-Single", out var first);
        if (!first)
        {
            Environment.Exit(0);
            return;
        }

        // If the licence is declined, Shutdown runs Cleanup while all fields are still null, which
        // the null-conditional calls there allow.
        if (UI.EulaWindow.NeedsAcceptance)
        {
            var tos = new UI.EulaWindow(readOnly: false, onDecision: accepted =>
            {
                if (accepted) InitCore();
                else Shutdown();
            });
            tos.Show();
            tos.Activate();
        }
        else
        {
            InitCore();
        }
        base.OnFrameworkInitializationCompleted();
    }

    private void InitCore()
    {
        Log.Info($"── Шёпот для Windows {Version} (сборка {Build}) запускается");
        // Leftover engine processes are killed before any new server start, and any lingering
        // output mute is recovered, before the controller exists.
        WhisperServer.KillStrays();
        AdvisorEngine.KillStrays();
        MacroStore.EnsureFile();
        if (OperatingSystem.IsWindows()) OutputMute.RecoverAfterCrash();

        var hud = new UI.HudWindow();
        _controller = new DictationController(hud);
        // A phase change rewrites the menu's status line and its start/stop item label.
        _controller.OnPhaseChange += RebuildMenu;
        // Microphone standby is evaluated at once, every 5 seconds afterwards, and on demand from
        // the settings window.
        UI.SettingsWindow.ApplyMicStandby = UpdateMicStandby;
        UpdateMicStandby();
        _standbyTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
        _standbyTimer.Tick += (_, _) => UpdateMicStandby();
        _standbyTimer.Start();
        Diagnostics.Controller = _controller;

        // Progress events are marshalled to the UI thread. p is truncated to an integer percent
        // (0.537 gives 53), and work is done only when that integer changes. The HUD shows
        // download progress only while idle, so a dictation in progress is not overwritten.
        ModelManager.Shared.OnProgress += (_, p) => Dispatcher.UIThread.Post(() =>
        {
            var percent = (int)(p * 100);
            if (percent != _lastProgressPercent)
            {
                _lastProgressPercent = percent;
                RebuildMenu();
                UI.SettingsWindow.RefreshIfVisible();
                if (_controller!.Current == DictationController.Phase.Idle)
                    hud.ShowProcessing($"Загружаю модель: {percent}%");
            }
        });
        // On success the server is started here. On first run this is the only place it starts,
        // because InitCore skips StartServer when the model is missing.
        ModelManager.Shared.OnFinished += (_, err) => Dispatcher.UIThread.Post(() =>
        {
            _lastProgressPercent = -1;
            if (err != null) { hud.Flash("Модель не загрузилась: " + err); Beeps.ErrorCue(); }
            else { hud.Flash("Модель загружена ✓"); _controller!.StartServer(); }
            RebuildMenu();
            UI.SettingsWindow.RefreshIfVisible();
        });

        // These lambdas read _controller when invoked; it is already assigned above.
        UI.SettingsWindow.RestartEngine = () => _controller.StartServer();
        UI.SettingsWindow.CheckUpdates = () => Updater.Shared.Check(manual: true);
        UI.SettingsWindow.PreviewHud = () => _controller.Hud.Preview();
        AdvisorEngine.Shared.OnState += UI.SettingsWindow.RefreshIfVisible;
        Updater.Shared.OfferHandler = UI.UpdateDialog.Offer;
        Updater.Shared.InfoHandler = text => UI.Msg.Show("Обновления", text);
        // Only the Downloading and Installing stages update the HUD; every other stage is ignored
        // here.
        Updater.Shared.OnState += () => Dispatcher.UIThread.Post(() =>
        {
            switch (Updater.Shared.Current)
            {
                case Updater.Stage.Downloading:
                    hud.ShowProcessing($"Загружаю обновление: {(int)(Updater.Shared.Progress * 100)}%");
                    break;
                case Updater.Stage.Installing:
                    hud.ShowProcessing("Устанавливаю обновление…");
                    break;
            }
        });
        Updater.Shared.StartAutoChecks();

        SetupTray();
        SetupHook();

        // A missing model triggers a download, and the server then starts from OnFinished. An
        // existing model starts the server immediately.
        var model = ModelCatalog.ById(Core.Settings.Shared.ModelId);
        if (!ModelManager.Shared.IsDownloaded(model))
        {
            hud.Flash($"Первый запуск: загружаю модель {model.Title} ({model.SizeMB} МБ)");
            ModelManager.Shared.Download(model);
        }
        else _controller.StartServer();

        // Первый запуск — экскурсия по окну, чтобы новый человек сразу понял, как всё устроено.
        if (UI.TourWindow.ShouldOffer)
        {
            // The first-run tour opens 600 ms after startup rather than synchronously.
            DispatcherTimer.RunOnce(() => UI.TourWindow.Open(initial: true), TimeSpan.FromMilliseconds(600));
        }
    }

    private void SetupHook()
    {
        // Every hotkey action is forwarded to the controller. Typing by the user dismisses a
        // transient HUD message.
        _hook = new KeyboardHook
        {
            IsRecording = () => _controller!.IsRecording,
            OnToggle = () => _controller!.Toggle(),
            OnPttBegin = () => _controller!.PttBegin(),
            OnPttEnd = () => _controller!.PttEnd(),
            OnCancel = () => _controller!.Cancel(),
            OnDone = () => _controller!.FinishDictation(),
            OnLearn = LearnFromSelection,
            OnUserTyping = () => _controller!.Hud.DismissIfTransient(),
        };
        // If the hook cannot be installed, the failure is recorded for diagnostics and the user is
        // told to use the tray menu instead.
        var started = _hook.Start();
        Diagnostics.HookActive = started;
        if (!started)
            _controller!.Hud.Flash("Горячие клавиши не заработали — управляйте из меню в трее");
    }

    private void SetupTray()
    {
        // The icon file is optional; any failure loading it is swallowed and the tray is shown
        // without it.
        _tray = new TrayIcon { ToolTipText = "Шёпот — диктовка" };
        try
        {
            var ico = Path.Combine(Paths.AppDir, "Assets", "shepot.ico");
            if (File.Exists(ico))
                _tray.Icon = new WindowIcon(ico);
        }
        catch { }
        // A plain click on the tray icon toggles dictation, like the first menu item.
        _tray.Clicked += (_, _) => _controller!.Toggle();
        RebuildMenu();
        _tray.IsVisible = true;
    }

    /// <summary>
    /// The engine state is chosen in priority order: active download percent, then model not
    /// downloaded, then GigaAm (reported ready without consulting the Whisper server), then the
    /// server state. Example result: "Шёпот 1.4.0 — &lt;title&gt; · готов · ЗАПИСЬ".
    /// </summary>
    private string StatusLine()
    {
        var model = ModelCatalog.ById(Core.Settings.Shared.ModelId);
        string engine;
        if (ModelManager.Shared.Progress(model.Id) is { } p)
            engine = $"загрузка {(int)(p * 100)}%";
        else if (!ModelManager.Shared.IsDownloaded(model))
            engine = "модель не загружена";
        else if (model.Engine == EngineKind.GigaAm)
            engine = "готов";
        else
            engine = _controller!.Server.Current switch
            {
                WhisperServer.State.Ready => "готов",
                WhisperServer.State.Starting => "готовлю модель…",
                WhisperServer.State.Failed => "ошибка сервера",
                _ => "остановлен",
            };
        var phase = _controller!.Current switch
        {
            DictationController.Phase.Recording => " · ЗАПИСЬ",
            DictationController.Phase.Transcribing => " · распознаю…",
            _ => "",
        };
        return $"Шёпот {Version} — {model.Title} · {engine}{phase}";
    }

    /// <summary>
    /// Returns early until SetupTray has created the icon, because phase or progress events can
    /// fire before that. Otherwise a fresh menu replaces the old one, and the tooltip mirrors the
    /// status line.
    /// </summary>
    private void RebuildMenu()
    {
        if (_tray == null) return;
        var menu = new NativeMenu();
        menu.Add(new NativeMenuItem(StatusLine()) { IsEnabled = false });
        menu.Add(Item(_controller!.IsRecording ? "Остановить и распознать" : "Начать диктовку",
                      () => _controller.Toggle()));
        menu.Add(new NativeMenuItemSeparator());
        menu.Add(Item("Настройки…", UI.SettingsWindow.ShowSettings));
        menu.Add(Item("Макросы…", UI.MacroEditorWindow.ShowEditor));
        menu.Add(Item("Выучить слово из выделенного   Ctrl+Shift+Пробел", LearnFromSelection));
        var hist = new NativeMenu();
        // Only the first 10 history entries are listed. Labels longer than 46 characters are cut
        // to 46 plus an ellipsis and have newlines turned into spaces, but a click copies the full
        // text.
        var items = Core.Settings.Shared.History.Take(10).ToList();
        if (items.Count == 0)
            hist.Add(new NativeMenuItem("Пока пусто") { IsEnabled = false });
        foreach (var t in items)
        {
            var title = t.Length > 46 ? t.Substring(0, 46) + "…" : t;
            hist.Add(Item(title.Replace('\n', ' '), () =>
            {
                Clipboard.SetText(t, false);
                _controller.Hud.Flash("Скопировано в буфер — Ctrl+V");
            }));
        }
        menu.Add(SubMenu("История", hist));
        menu.Add(new NativeMenuItemSeparator());
        menu.Add(Item("Экскурсия по программе…", () => UI.TourWindow.Open()));
        menu.Add(Item("Сообщить об ошибке или идее…", () => new UI.FeedbackDialog().Show()));
        menu.Add(Item("Проверить обновления…", () => Updater.Shared.Check(manual: true)));
        menu.Add(Item("О программе…", () => new UI.AboutWindow().Show()));
        menu.Add(Item("Лицензионное соглашение…", () => new UI.EulaWindow(readOnly: true).Show()));
        menu.Add(Item("Выйти", Shutdown));
        _tray.Menu = menu;
        _tray.ToolTipText = StatusLine();
    }

    private static NativeMenuItem Item(string title, Action click)
    {
        var m = new NativeMenuItem(title);
        m.Click += (_, _) => click();
        return m;
    }

    private static NativeMenuItem SubMenu(string title, NativeMenu sub) => new(title) { Menu = sub };

    /// <summary>«Выучить слово» из выделенного: копирует выделение и предлагает
    /// записать исправление.</summary>
    private void LearnFromSelection()
    {
        // A console in the foreground gets the prompt immediately instead of a copy attempt.
        if (_readingSelection || UI.LearnDialog.IsOpen) return;
        if (TextInsert.ForegroundIsConsole())
        {
            _controller!.Hud.Flash("Выделите слово");
            return;
        }
        _readingSelection = true;
        // The foreground window and clipboard contents are saved, and the clipboard sequence
        // number recorded, before copy is sent. A changed sequence later proves that something was
        // copied.
        var prevWindow = ForegroundApp.Capture();
        var saved = Clipboard.Snapshot();
        var seq = Clipboard.Sequence();
        TextInsert.SendCopy();
        DispatcherTimer.RunOnce(() =>
        {
            _readingSelection = false;
            string selected = "";
            // The saved clipboard is restored only when the sequence changed. Text ending in a
            // newline is rejected, as is anything empty or longer than 60 characters after
            // trimming.
            if (Clipboard.Sequence() != seq)
            {
                var grab = Clipboard.GetText() ?? "";
                Clipboard.Restore(saved);
                if (!grab.EndsWith('\n')) selected = grab.Trim();
            }
            if (selected.Length == 0 || selected.Length > 60)
            {
                _controller!.Hud.Flash("Выделите слово");
                return;
            }
            // On confirmation the correction is stored and StartServer is called. Focus then
            // returns to the captured window, and the corrected word is pasted over the selection.
            UI.LearnDialog.ShowSingle(selected, (wrong, right) =>
            {
                Corrections.Add(wrong, right);
                _controller!.StartServer();
                ForegroundApp.Restore(prevWindow);
                TextInsert.PasteRaw(right);
                _controller!.Hud.Flash($"Выучено: «{wrong}» → «{right}»");
            });
        }, TimeSpan.FromMilliseconds(220));
    }

    /// <summary>
    /// Shutdown runs Cleanup and then ends through the desktop lifetime, whose ShutdownRequested
    /// runs Cleanup again; without that lifetime the process exits directly.
    /// </summary>
    private void Shutdown()
    {
        Cleanup();
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime d) d.Shutdown();
        else Environment.Exit(0);
    }

    /// <summary>
    /// Standby is active only when enabled in settings and the user has been idle under 180
    /// seconds. Echo cancelling is passed on only when muting during dictation is off. Errors are
    /// logged, not thrown.
    /// </summary>
    private void UpdateMicStandby()
    {
        if (!OperatingSystem.IsWindows() || _controller == null) return;
        try
        {
            var s = Core.Settings.Shared;
            var active = s.MicStandby && Native.IdleSeconds() < 180;
            _controller.Recorder.SetStandby(active, s.EchoCancel && !s.MuteWhileDictating);
        }
        catch (Exception ex) { Log.Info("Микрофон наготове: " + ex.Message); }
    }

    /// <summary>
    /// Each step is wrapped separately so one failure does not skip the rest. Standby, mute,
    /// server, advisor and hook are released, and the tray icon is hidden last.
    /// </summary>
    private void Cleanup()
    {
        try { _standbyTimer?.Stop(); } catch { }
        try { if (OperatingSystem.IsWindows()) _controller?.Recorder.SetStandby(false, false); } catch { }
        try { OutputMute.End(); } catch { }
        try { _controller?.Server.Stop(); } catch { }
        try { AdvisorEngine.Shared.Shutdown(); } catch { }
        try { _hook?.Dispose(); } catch { }
        if (_tray != null) _tray.IsVisible = false;
    }
}
