using System.Buffers.Binary;

namespace JalteTo.Core.Commentary;

/// <summary>Reads the RIFF/WAVE clips the speech engines return: 8, 16, 24 or 32-bit PCM and 32-bit float.</summary>
public static class WavPcm
{
    private sealed record Format(int Tag, int Channels, int Rate, int Bits, int DataStart, int DataLength);

    /// <summary>Finds the "fmt " and "data" chunks; null when the bytes are no WAV this can read.
    /// A data chunk longer than the file (a streamed header) is cut to the bytes present.</summary>
    private static Format? Parse(byte[] wav)
    {
        if (wav.Length < 12 || wav[0] != 'R' || wav[1] != 'I' || wav[2] != 'F' || wav[3] != 'F'
            || wav[8] != 'W' || wav[9] != 'A' || wav[10] != 'V' || wav[11] != 'E') return null;
        int tag = 0, channels = 0, rate = 0, bits = 0;
        for (int at = 12; at + 8 <= wav.Length;)
        {
            var id = System.Text.Encoding.ASCII.GetString(wav, at, 4);
            var size = (int)Math.Min(BinaryPrimitives.ReadUInt32LittleEndian(wav.AsSpan(at + 4)), int.MaxValue - at - 8);
            var body = at + 8;
            if (id == "fmt " && body + 16 <= wav.Length)
            {
                tag = BinaryPrimitives.ReadUInt16LittleEndian(wav.AsSpan(body));
                channels = BinaryPrimitives.ReadUInt16LittleEndian(wav.AsSpan(body + 2));
                rate = BinaryPrimitives.ReadInt32LittleEndian(wav.AsSpan(body + 4));
                bits = BinaryPrimitives.ReadUInt16LittleEndian(wav.AsSpan(body + 14));
                // WAVE_FORMAT_EXTENSIBLE carries the real format in its sub-format GUID.
                if (tag == 0xFFFE && body + 26 <= wav.Length) tag = BinaryPrimitives.ReadUInt16LittleEndian(wav.AsSpan(body + 24));
            }
            else if (id == "data")
            {
                bool ok = (tag == 1 && bits is 8 or 16 or 24 or 32) || (tag == 3 && bits == 32);
                return ok && channels > 0 && rate > 0 ? new(tag, channels, rate, bits, body, Math.Min(size, wav.Length - body)) : null;
            }
            long next = (long)body + size + (size & 1);
            if (next > wav.Length) break;
            at = (int)next;
        }
        return null;
    }

    /// <summary>The clip as 16-bit mono samples (channels averaged) and its sample rate; null when unreadable.</summary>
    public static (short[] Samples, int Rate)? Read(byte[] wav)
    {
        if (Parse(wav) is not { } f) return null;
        int width = f.Bits / 8, frame = width * f.Channels, frames = f.DataLength / frame;
        var samples = new short[frames];
        for (int i = 0; i < frames; i++)
        {
            double sum = 0;
            for (int c = 0; c < f.Channels; c++) sum += Sample(wav, f, f.DataStart + i * frame + c * width);
            samples[i] = (short)Math.Clamp(Math.Round(sum / f.Channels * 32767), short.MinValue, short.MaxValue);
        }
        return (samples, f.Rate);
    }

    /// <summary>One sample scaled to -1..1.</summary>
    private static double Sample(byte[] b, Format f, int at) => (f.Tag, f.Bits) switch
    {
        (3, _) => BinaryPrimitives.ReadSingleLittleEndian(b.AsSpan(at)),
        (_, 8) => (b[at] - 128) / 128.0,
        (_, 16) => BinaryPrimitives.ReadInt16LittleEndian(b.AsSpan(at)) / 32768.0,
        (_, 24) => ((b[at] | b[at + 1] << 8 | (sbyte)b[at + 2] << 16)) / 8388608.0,
        _ => BinaryPrimitives.ReadInt32LittleEndian(b.AsSpan(at)) / 2147483648.0,
    };

    /// <summary>How long the clip plays; zero when it can't be read.</summary>
    public static TimeSpan Duration(byte[]? wav)
        => wav != null && Parse(wav) is { } f ? TimeSpan.FromSeconds((double)(f.DataLength / (f.Bits / 8 * f.Channels)) / f.Rate) : TimeSpan.Zero;

    /// <summary>The format in words, e.g. "24000 Hz · 16-bit PCM · mono", or why it can't be read.</summary>
    public static string Describe(byte[] wav) => Parse(wav) is { } f
        ? $"{f.Rate} Hz · {f.Bits}-bit {(f.Tag == 3 ? "float" : "PCM")} · {(f.Channels == 1 ? "mono" : f.Channels + " channels")}"
        : "not a readable WAV";

    /// <summary>The clip as a 16-bit mono WAV with its peak raised (or lowered) to about -1 dBFS;
    /// null when it can't be read. Silence is left as it is.</summary>
    public static byte[]? Normalize(byte[] wav)
    {
        if (Read(wav) is not (var samples, var rate)) return null;
        int peak = samples.Length == 0 ? 0 : samples.Max(s => Math.Abs((int)s));
        double gain = peak == 0 ? 1 : 0.89 * 32767 / peak;
        var outv = new byte[44 + samples.Length * 2];
        void Text(int at, string s) => System.Text.Encoding.ASCII.GetBytes(s, 0, 4, outv, at);
        Text(0, "RIFF"); BinaryPrimitives.WriteInt32LittleEndian(outv.AsSpan(4), outv.Length - 8); Text(8, "WAVE");
        Text(12, "fmt "); BinaryPrimitives.WriteInt32LittleEndian(outv.AsSpan(16), 16);
        BinaryPrimitives.WriteInt16LittleEndian(outv.AsSpan(20), 1); BinaryPrimitives.WriteInt16LittleEndian(outv.AsSpan(22), 1);
        BinaryPrimitives.WriteInt32LittleEndian(outv.AsSpan(24), rate); BinaryPrimitives.WriteInt32LittleEndian(outv.AsSpan(28), rate * 2);
        BinaryPrimitives.WriteInt16LittleEndian(outv.AsSpan(32), 2); BinaryPrimitives.WriteInt16LittleEndian(outv.AsSpan(34), 16);
        Text(36, "data"); BinaryPrimitives.WriteInt32LittleEndian(outv.AsSpan(40), samples.Length * 2);
        for (int i = 0; i < samples.Length; i++)
            BinaryPrimitives.WriteInt16LittleEndian(outv.AsSpan(44 + i * 2), (short)Math.Clamp(Math.Round(samples[i] * gain), short.MinValue, short.MaxValue));
        return outv;
    }
}
