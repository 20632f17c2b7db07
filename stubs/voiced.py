"""Shared by the whisper-server and sherpa-onnx-offline stand-ins (they can't hear words):
finds the voiced stretches of a 16 kHz PCM WAV and lays the lines of the text file named by
SHEPOT_STUB_SPEECH over them in order, one line a stretch."""
import array, math, os, wave

FRAME = 0.05       # 50 ms frames
LEVEL = 0.012      # RMS above this share of full scale is voice
PAUSE = 0.6        # a pause this long ends a stretch


def stretches(f):
    """[(start, end)] in seconds of the voiced stretches of a 16-bit PCM WAV (path or file)."""
    with wave.open(f, "rb") as w:
        rate, ch = w.getframerate(), w.getnchannels()
        if w.getsampwidth() != 2:
            raise ValueError("expected 16-bit PCM")
        samples = array.array("h", w.readframes(w.getnframes()))[::ch]
    n = int(rate * FRAME)
    out = []
    for i in range(0, len(samples), n):
        frame = samples[i:i + n]
        if math.sqrt(sum(s * s for s in frame) / len(frame)) / 32768 <= LEVEL:
            continue
        start, end = i / rate, (i + len(frame)) / rate
        if out and start - out[-1][1] < PAUSE:
            out[-1][1] = end
        else:
            out.append([start, end])
    return [(s, e) for s, e in out]


def speech(f):
    """[(start, end, line)]: the speech file's lines over the stretches; none without the file."""
    path = os.environ.get("SHEPOT_STUB_SPEECH")
    lines = []
    if path:
        with open(path, encoding="utf-8") as t:
            lines = [l.strip() for l in t if l.strip()]
    return [(s, e, line) for (s, e), line in zip(stretches(f), lines)]
