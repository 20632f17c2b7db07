namespace Shepot.Core;

/// <summary>WAV PCM 16 бит: запись моно-файла с каноническим заголовком и чтение сэмплов.</summary>
public static class WavWriter
{
    /// <summary>Канонический WAV: 44 байта заголовка, PCM 16 бит, моно.</summary>
    public static byte[] Data(short[] samples, int rate)
    {
        int dataBytes = samples.Length * 2;
        var ms = new MemoryStream(44 + dataBytes);
        using (var w = new BinaryWriter(ms))
        {
            w.Write("RIFF"u8); w.Write(36 + dataBytes); w.Write("WAVE"u8);
            w.Write("fmt "u8); w.Write(16);
            w.Write((short)1);      // PCM
            w.Write((short)1);      // mono
            w.Write(rate);
            w.Write(rate * 2);      // byte rate
            w.Write((short)2);      // block align
            w.Write((short)16);     // bits per sample
            w.Write("data"u8); w.Write(dataBytes);
            foreach (var s in samples) w.Write(s);
        }
        return ms.ToArray();
    }

    /// <summary>Сэмплы блока data как есть (у стерео — вперемежку); null, если это не
    /// RIFF/WAVE PCM 16 бит.</summary>
    public static short[]? Samples(byte[] wav)
    {
        if (wav.Length < 12 || !wav.AsSpan(0, 4).SequenceEqual("RIFF"u8) || !wav.AsSpan(8, 4).SequenceEqual("WAVE"u8))
            return null;
        bool pcm16 = false;
        // Chunks follow the 12-byte RIFF header, each an id, a size and the body padded to an
        // even length.
        for (int pos = 12; pos + 8 <= wav.Length;)
        {
            int size = BitConverter.ToInt32(wav, pos + 4);
            if (size < 0) return null;
            int body = pos + 8;
            if (wav.AsSpan(pos, 4).SequenceEqual("fmt "u8) && size >= 16)
                pcm16 = BitConverter.ToInt16(wav, body) == 1 && BitConverter.ToInt16(wav, body + 14) == 16;
            else if (wav.AsSpan(pos, 4).SequenceEqual("data"u8))
            {
                if (!pcm16) return null;
                int n = Math.Min(size, wav.Length - body) / 2;
                var outp = new short[n];
                Buffer.BlockCopy(wav, body, outp, 0, n * 2);
                return outp;
            }
            pos = body + size + (size & 1);
        }
        return null;
    }
}
