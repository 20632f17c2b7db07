/*
 * Runs service modes end to end through TestSetup.Run, which calls Program.Main with console
 * output captured. The tests check the exit code and printed text for the hallucination filter, an
 * unknown mode and both --format outputs.
 */
using Xunit;

namespace Shepot.Tests;

public class ProgramTests
{
    [Fact]
    public void HallucTestDropsHardPatternAlwaysAndSoftOnlyWhenQuiet()
    {
        var (code, output) = TestSetup.Run("--halluc-test", "Субтитры сделал DimaTorzok", "Продолжение следует");
        Assert.Equal(0, code);
        // The first verdict is for normal input and the second for a quiet recording, so only the
        // second phrase is kept when the recording is not quiet.
        Assert.Contains("DROP DROP(тихо) — Субтитры сделал DimaTorzok", output);
        Assert.Contains("keep DROP(тихо) — Продолжение следует", output);
    }

    [Fact]
    public void UnknownModeListsModesAndFails()
    {
        var (code, output) = TestSetup.Run("--nope");
        Assert.Equal(1, code);
        Assert.Contains("Неизвестный режим: --nope", output);
        Assert.Contains("--format", output);
    }

    [Fact]
    public void FormatRendersHeadingAndListInBothFormats()
    {
        const string text = "Заголовок: итоги. Список. Купить хлеб. Купить молоко. Конец списка.";
        var (code, md) = TestSetup.Run("--format", "markdown", text);
        Assert.Equal(0, code);
        // «Заголовок:» turns the rest of its sentence into a capitalised heading without its
        // period, and «Список.» and «Конец списка.» bound the list without being printed.
        Assert.Equal("## Итоги\n\n- Купить хлеб.\n- Купить молоко.", md.TrimEnd());
        var (_, plain) = TestSetup.Run("--format", "plain", text);
        Assert.Equal("Итоги\n\n— Купить хлеб.\n— Купить молоко.", plain.TrimEnd());
        (_, md) = TestSetup.Run("--format", "markdown", "Список. Купить хлеб. Заголовок. Итоги недели. Мы закончили.");
        Assert.Equal("- Купить хлеб.\n\n## Итоги недели\n\nМы закончили.", md.TrimEnd());
    }
}
