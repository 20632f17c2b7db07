using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Headless;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]
[assembly: AvaloniaTestApplication(typeof(Shepot.Tests.TestApp))]

namespace Shepot.Tests;

/// <summary>Тесты работают в своей временной папке данных: HOME указывает туда до первого
/// обращения к Paths (вне Windows Paths.Support лежит под HOME).</summary>
static class TestSetup
{
    public static readonly string Home = Path.Combine(Path.GetTempPath(), "shepot-tests-" + Guid.NewGuid().ToString("N"));

    [ModuleInitializer]
    internal static void Init()
    {
        Directory.CreateDirectory(Home);
        Environment.SetEnvironmentVariable("HOME", Home);
    }

    /// <summary>Запуск служебного режима так, как его запускает пользователь: через
    /// Program.Main, с перехватом stdout.</summary>
    public static (int Code, string Out) Run(params string[] args)
    {
        var was = Console.Out;
        var sw = new StringWriter();
        Console.SetOut(sw);
        try { return (Program.Main(args), sw.ToString()); }
        finally { Console.SetOut(was); }
    }
}

/// <summary>Хост окон в тестах: только тема Fluent, без трея и движков App.</summary>
public sealed class TestApp : Application
{
    public override void Initialize() => Styles.Add(new Avalonia.Themes.Fluent.FluentTheme());

    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<TestApp>()
        .UseSkia()
        .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });
}
