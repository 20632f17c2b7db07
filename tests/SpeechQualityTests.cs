/*
 * Tests SpeechQuality. Analyze returns issues, each with a kind, a character range, a hint and a
 * removable flag. AutoClean returns the cleaned text and the number of cuts. Score, Stars and
 * Verdict rate a list of issues, and Clean cuts only the removable ranges and then mends the
 * punctuation around the cuts. Most checks call the library directly; one goes through the
 * --speech-test mode.
 */
using Shepot.Core;
using Xunit;

namespace Shepot.Tests;

public class SpeechQualityTests
{
    /// <summary>
    /// Keeps only findings of one kind, so a test is not upset by findings of other kinds in the
    /// same text.
    /// </summary>
    static List<SpeechIssue> Of(IssueKind kind, string text) => SpeechQuality.Analyze(text).Where(i => i.Kind == kind).ToList();

    [Fact]
    public void SpeechTestListsFindingsScoresAndCleans()
    {
        var (code, output) = TestSetup.Run("--speech-test", "Ну, я, короче, думаю, что это более лучше, чем оплатить за проезд.");
        Assert.Equal(0, code);
        // Only the two fillers are removable, so the cleaned line reports −2 and keeps both
        // phrasing mistakes; the «я» left at the start is raised to a capital.
        Assert.Equal(string.Join("\n",
            "[ПАРАЗИТ] «Ну» — слово-паразит — уберите",
            "[ПАРАЗИТ] «короче» — слово-паразит — уберите",
            "[ФОРМУЛ.] «более лучше» — правильно: «лучше» или «гораздо лучше»",
            "[ФОРМУЛ.] «оплатить за» — без «за»: «оплатить проезд», но «заплатить за проезд»",
            "ОЦЕНКА: ★☆☆☆☆ 1 из 5 — стоит переписать",
            "ОЧИЩЕНО (−2): Я думаю, что это более лучше, чем оплатить за проезд."), output.TrimEnd().Replace("\r", ""));
    }

    [Fact]
    public void FillerCountsOnlyWhenSetOffHesitationAnywhere()
    {
        // Fillers count only when commas set them off, so «Ну и» and «вот и» pass, and «мм» after
        // a number is not taken for a hesitation.
        Assert.Empty(SpeechQuality.Analyze("Ну и что, вот и всё."));
        Assert.Empty(SpeechQuality.Analyze("Длина 5 мм."));
        // A trailing set-off filler goes with its comma, and the period stays.
        Assert.Equal(("Я пришёл.", 1), SpeechQuality.AutoClean("Я пришёл, вот."));
        // A hesitation sound counts even without commas around it.
        Assert.Equal(("Я думаю, это так.", 1), SpeechQuality.AutoClean("Я ээ думаю, это так."));
        // Cuts happen in every sentence: «Ну,» and «как бы,» both go, and «я» is capitalised after
        // the cut.
        Assert.Equal(("Он пришёл. Я ушёл.", 2), SpeechQuality.AutoClean("Он пришёл. Ну, я, как бы, ушёл."));
    }

    [Fact]
    public void LineBreakEndsASentenceAndMarkersStay()
    {
        // The line break ends the heading, so «Ну,» starts the next sentence and is cut, while the
        // «## » marker and the blank line stay.
        Assert.Equal(("## Итоги недели\n\nЯ думаю, что это лучше.", 1), SpeechQuality.AutoClean("## Итоги недели\n\nНу, я думаю, что это лучше."));
        // The list marker stays, and the word left after the cut keeps its lower case.
        Assert.Equal(("- купить хлеб\n- молоко", 1), SpeechQuality.AutoClean("- купить хлеб\n- ну, молоко"));
        Assert.Empty(SpeechQuality.Analyze("## Бюджет\n\nБюджет утверждён."));
        Assert.Empty(Of(IssueKind.Style, "## Итоги, планы, сроки\n\nА, б, в, г."));
    }

    [Fact]
    public void RepeatInARowCutsSecondCopy()
    {
        // The run of three «я» gives two findings and «это, это» the third, so commas between the
        // copies do not hide a repetition.
        var rep = Of(IssueKind.Repetition, "Я я я думаю, это, это так.");
        Assert.Equal(3, rep.Count);
        Assert.All(rep, i => Assert.True(i.Removable));
        Assert.Equal("«это, это»", "«" + rep[2].Text + "»");
        // All three findings are removable, so AutoClean reports 3 cuts.
        Assert.Equal(("Я думаю, это так.", 3), SpeechQuality.AutoClean("Я я я думаю, это, это так."));
    }

    [Fact]
    public void OverusedWordMarksEveryUseButSkipsFunctionWords()
    {
        const string text = "Проект хороший, проект большой, наш Проект.";
        var i = Assert.Single(SpeechQuality.Analyze(text));
        Assert.Equal((IssueKind.Repetition, false, "встречается 3 раза — замените синонимом или перестройте фразу"), (i.Kind, i.Removable, i.Hint));
        // Ranges are offset and length: «Проект» at 0, «проект» at 16 and «Проект» at 36 are
        // matched regardless of case, and each is 6 characters long.
        Assert.Equal(new TextRange(0, 6), i.Range);
        Assert.Equal(new[] { new TextRange(16, 6), new TextRange(36, 6) }, i.ExtraRanges);
        // «когда» is also used three times, but as a function word it is not reported.
        Assert.Empty(SpeechQuality.Analyze("Когда пришёл, когда ушёл, когда вернулся."));
    }

    [Fact]
    public void PhrasingGivesCorrectFormAndStays()
    {
        // «согласно договора» gives the fourth finding; it is left out of the hint comparison, and
        // the other three hints are in text order.
        var p = Of(IssueKind.Phrasing, "По приезду оплатим в течении часа, по окончанию согласно договора.");
        Assert.Equal(new[] { "правильно: «по приезде»", "о времени: «в течение»", "правильно: «по окончании»" },
            p.Where(i => !i.Text.StartsWith("согласно")).Select(i => i.Hint));
        Assert.Equal(4, p.Count);
        // Phrasing findings are not removable, so AutoClean cuts nothing.
        Assert.Equal(0, SpeechQuality.AutoClean("Я извиняюсь.").Removed);
        // The correct «в течение» gives no finding.
        Assert.Empty(SpeechQuality.Analyze("Положить в течение дня."));
    }

    [Fact]
    public void HeavySentencesAreFlaggedWithTheirRanges()
    {
        // Builds n words by suffixing a letter cycled over 30 values, so no word repeats more than
        // twice and only length can trigger the check: 31 words are flagged, 30 are not.
        string Words(int n) => string.Join(" ", Enumerable.Range(0, n).Select(k => "слово" + (char)('а' + k % 30))) + ".";
        Assert.Single(Of(IssueKind.Style, Words(31)));
        Assert.Empty(Of(IssueKind.Style, Words(30)));
        // Six commas in one sentence are flagged; five are not.
        Assert.Single(Of(IssueKind.Style, "А, б, в, г, д, е, ж."));
        Assert.Empty(Of(IssueKind.Style, "А, б, в, г, д, е."));
        // Two «котор-» words in one sentence give a finding whose range starts at offset 11, where
        // the second sentence begins.
        var which = Assert.Single(Of(IssueKind.Style, "Дом стоит. Человек, который пришёл, видел собаку, которую привёл."));
        Assert.Equal((new TextRange(11, 54), "который … которую"), (which.Range, which.Text));
        // Three sentences in a row open with «Мы»: the first, at 0 with length 9, is the main
        // range, and the other two are ExtraRanges, each with its period.
        var run = Assert.Single(Of(IssueKind.Style, "Мы пошли. Мы нашли. Мы ушли. Они остались."));
        Assert.Equal(new TextRange(0, 9), run.Range);
        Assert.Equal(new[] { new TextRange(10, 9), new TextRange(20, 8) }, run.ExtraRanges);
        // Two such sentences in a row are not enough.
        Assert.Empty(Of(IssueKind.Style, "Мы пошли. Мы нашли. Они ушли."));
    }

    [Fact]
    public void ScoreStaysInRangeAndCleanMendsSeams()
    {
        // With no issues the score is the top mark of 5.
        Assert.Equal(5, SpeechQuality.Score(new()));
        // One filler costs one mark.
        Assert.Equal("★★★★☆ мелкие огрехи", SpeechQuality.Stars(4) + " " + SpeechQuality.Verdict(SpeechQuality.Score(Of(IssueKind.Filler, "Я, короче, пришёл."))));
        // One phrasing finding plus one filler gives 2, so with a filler costing 1, this phrasing
        // finding costs 2.
        Assert.Equal(2, SpeechQuality.Score(Of(IssueKind.Phrasing, "Я извиняюсь.").Concat(Of(IssueKind.Filler, "Ну, да.")).ToList()));
        // Three phrasing findings would push the score below zero, but it stays at the bottom mark
        // of 1.
        Assert.Equal(1, SpeechQuality.Score(Of(IssueKind.Phrasing, "Более лучше, извиняюсь, в течении.")));
        // Only the removable issue, «Ну» at 0..2, is cut; the range at 5..8 is not removable and
        // stays.
        var cut = new List<SpeechIssue> { new() { Removable = true, Range = new TextRange(0, 2) }, new() { Range = new TextRange(5, 3) } };
        // After the cut, spaces and repeated commas collapse, the leading comma goes and the first
        // letter is capitalised; a comma after a period is dropped, but the next word keeps its
        // lower case.
        Assert.Equal("Я думаю, что да. вот так", SpeechQuality.Clean("Ну , , я  думаю ,, что да. , вот так", cut));
        // Empty text gives an empty result.
        Assert.Equal("", SpeechQuality.Clean("", SpeechQuality.Analyze("")));
    }
}
