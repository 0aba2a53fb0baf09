namespace JalteTo.Core.Commentary;

/// <summary>
/// A line's WAV turned into a string — "0" shut through "9" wide open, one character per frame — for the avatar's mouth.
/// </summary>
public static class LipSync
{
    /// <summary>Characters a second.</summary>
    public const int Fps = 30;

    /// <summary>The envelope of a WAV, or "" when there's nothing to work with. Each frame's loudness is measured against the 95th-percentile frame and eased with a 0.7 power, so ordinary talking is wide open and only the quieter syllables step down.</summary>
    public static string Envelope(byte[]? wav)
    {
        // Unreadable or empty audio gives "", not a row of zeros.
        if (wav == null || WavPcm.Read(wav) is not (var samples, var rate) || rate <= 0 || samples.Length == 0) return "";
        // Example: 24000 Hz over 30 frames a second gives 800 samples a frame; rates under 30
        // still use a 1-sample window.
        var window = Math.Max(1, rate / Fps);
        // Rounds up, so a short last frame still gets a character and is averaged over its own
        // length.
        var frames = (samples.Length + window - 1) / window;
        var level = new double[frames];
        for (var i = 0; i < frames; i++)
        {
            double sumSq = 0;
            var from = i * window;
            var to = Math.Min(samples.Length, from + window);
            for (var s = from; s < to; s++) sumSq += (double)samples[s] * samples[s];
            level[i] = Math.Sqrt(sumSq / Math.Max(1, to - from));
        }
        var sorted = level.OrderBy(x => x).ToArray();
        // The 95th-percentile frame sets full scale: with 100 frames this is sorted[95]; the Min
        // keeps a single frame at index 0.
        var loud = sorted[(int)Math.Min(sorted.Length - 1, sorted.Length * 0.95)];
        if (loud <= 1e-6) return new string('0', frames); // a silent line keeps the mouth shut
        var fig = new System.Text.StringBuilder(frames);
        foreach (var raw in level)
        {
            // Frames louder than the reference clip to 9; e.g. half the reference gives 0.5^0.7 ≈
            // 0.62, which rounds to 6.
            var v = Math.Pow(Math.Min(1, raw / loud), 0.7);
            fig.Append((char)('0' + (int)Math.Round(v * 9)));
        }
        return fig.ToString();
    }
}
