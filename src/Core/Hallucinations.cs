using System.Text.RegularExpressions;
using Avalonia.Threading;

namespace Shepot.Core;

/// <summary>
/// Фильтр фраз, которые Whisper достраивает на неразборчивой речи и в тишине
/// ("Субтитры сделал …", "Продолжение следует", призывы подписаться и т.п.).
///
/// • ЖЁСТКИЕ шаблоны — подписи авторов и редакторов субтитров: выбрасываются всегда,
///   независимо от no_speech и logprob.
/// • МЯГКИЕ шаблоны — "спасибо за просмотр", "продолжение следует", "подписывайтесь на …",
///   "ставьте лайки": выбрасываются только при сомнительном сегменте
///   (no_speech > 0.85 или no_speech > 0.5 и logprob < -0.7), потому что эти фразы
///   иногда произносят всерьёз.
/// • В том же сомнительном случае выбрасывается всё при no_speech > 0.9 и logprob < -1.0.
/// </summary>
public static class Hallucinations
{
    /// <summary>
    /// Patterns run against the normalized text, so they are written in lower case and without
    /// punctuation.
    /// </summary>
    static readonly string[] Hard = {
        @"^редактор субтитров .{1,60}$",
        @"^корректор [а-яa-z] [а-яa-z]{2,25}$",
        @"редактор субтитров .{1,40} корректор",
        @"^субтитры (сделал|делал|делала|создал|создавал|подготовил|подготовила|подготовлены)( .{1,50})?$",
        @"^субтитры (от|по заказу) .{1,50}$",
        @"^перевод и субтитры .{0,50}$",
        @"amara org",
        @"^subtitles by .{1,60}$",
        @"^subs by .{1,60}$",
        // конкретный ник из подписей к роликам
        @"^fakesubber$",
    };

    static readonly string[] Soft = {
        @"^спасибо за просмотр.{0,20}$",
        @"^продолжение следует.{0,10}$",
        @"^подписывайтесь на .{1,60}$",
        @"^ставьте лайки?.{0,60}$",
        @"^до новых встреч.{0,15}$",
        @"^thanks? for watching.{0,20}$",
    };

    public static bool ShouldDrop(string text, double noSpeech, double logprob)
    {
        var norm = TextFormatter.Normalize(text);
        // Text that normalizes to nothing is always dropped.
        if (norm.Length == 0) return true;
        foreach (var pat in Hard)
            if (Regex.IsMatch(norm, pat)) return true;
        // Soft patterns and the blanket drop apply only to doubtful segments: no_speech above
        // 0.85, or above 0.5 with logprob below -0.7.
        if (noSpeech > 0.85 || (noSpeech > 0.5 && logprob < -0.7))
        {
            foreach (var pat in Soft)
                if (Regex.IsMatch(norm, pat)) return true;
            // Reached only inside the doubtful branch; then everything is dropped when no_speech
            // exceeds 0.9 and logprob is below -1.0.
            if (noSpeech > 0.9 && logprob < -1.0) return true;
        }
        return false;
    }
}
