namespace Shepot.Core;

/// <summary>Отрезок распознанной речи: текст и его время в записи (мс); у Whisper — ещё
/// вероятность тишины и средний logprob, по которым фильтр отбрасывает галлюцинации.</summary>
public sealed record SpeechSegment(string Text, int StartMs, int EndMs, double NoSpeechProb = 0, double AvgLogprob = 0);

/// <summary>Ответ распознавателя: весь текст и его сегменты с таймингами.</summary>
public sealed record TranscriptionResult(string Text, List<SpeechSegment> Segments);
