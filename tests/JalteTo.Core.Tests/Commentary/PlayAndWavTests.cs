/*
 * Checks how a licence id maps to a play-by-play plan, and how a saved test plan is capped by that
 * plan. It also checks WAV reading: stereo is mixed to mono, duration is read, and the lip-sync
 * envelope is built. Byte arrays that are not WAV data must give empty results.
 */
using System.Buffers.Binary;
using JalteTo.Core.Commentary;

namespace JalteTo.Core.Tests.Commentary;

public class PlayByPlaySettingsTests
{
    [Theory]
    [InlineData("desk", PlayPlan.Desk)]
    [InlineData("floor", PlayPlan.Floor)]
    [InlineData("focus", PlayPlan.Focus)]
    [InlineData("FLOOR", PlayPlan.Focus)]
    [InlineData("studio", PlayPlan.Focus)]
    [InlineData("", PlayPlan.Focus)]
    [InlineData(null, PlayPlan.Focus)]
    public void Only_a_known_licence_id_grants_more_than_the_base_plan(string? id, PlayPlan plan)
        => Assert.Equal(plan, PlayByPlaySettings.FromLicenseId(id));

    [Fact]
    public void A_saved_plan_preview_counts_only_while_testing_is_allowed_and_never_above_the_licence()
    {
        var play = new PlayByPlaySettings { TestPlan = PlayPlan.Focus };
        // Licensed and TestingAllowed are static. The finally block restores them, so other tests
        // see the base state.
        PlayByPlaySettings.Licensed = PlayByPlaySettings.FromLicenseId("desk");
        try
        {
            // While testing is not allowed, the saved Focus preview is ignored and the licensed
            // Desk plan applies.
            Assert.Equal(PlayPlan.Desk, play.Plan);
            PlayByPlaySettings.TestingAllowed = true;
            Assert.Equal(PlayPlan.Focus, play.Plan);
            play.TestPlan = PlayPlan.Floor;
            // A preview of Floor, above the licensed Desk, is capped at Desk.
            Assert.Equal(PlayPlan.Desk, play.Plan);
        }
        finally { PlayByPlaySettings.TestingAllowed = false; PlayByPlaySettings.Licensed = PlayPlan.Focus; }
    }
}

public class WavPcmTests
{
    /// <summary>A 16-bit PCM WAV: a LIST chunk before the data, then the given frames.</summary>
    private static byte[] Wav(int rate, short channels, short[] samples)
    {
        // The header is written with a zero RIFF size, which is patched at the end once the length
        // is known.
        var w = new MemoryStream();
        var b = new BinaryWriter(w);
        b.Write("RIFF"u8); b.Write(0); b.Write("WAVE"u8);
        b.Write("fmt "u8); b.Write(16); b.Write((short)1); b.Write(channels); b.Write(rate);
        b.Write(rate * channels * 2); b.Write((short)(channels * 2)); b.Write((short)16);
        // The chunk claims 3 bytes but 4 are written. A reader must round odd chunk sizes up to
        // even to land on "data".
        b.Write("LIST"u8); b.Write(3); b.Write(new byte[4]);   // odd size, padded
        b.Write("data"u8); b.Write(samples.Length * 2);
        foreach (var s in samples) b.Write(s);
        var bytes = w.ToArray();
        // The RIFF size is the total length minus 8, for the "RIFF" tag and the size field itself.
        BinaryPrimitives.WriteInt32LittleEndian(bytes.AsSpan(4), bytes.Length - 8);
        return bytes;
    }

    [Fact]
    public void A_stereo_clip_reads_as_mono_with_its_rate_and_length()
    {
        var wav = Wav(8000, 2, [1000, 3000, -2000, -4000, 0, 0, 8000, 8000]);

        var (samples, rate) = WavPcm.Read(wav)!.Value;

        Assert.Equal(8000, rate);
        // Each stereo frame is averaged: (1000+3000)/2 = 2000, (-2000-4000)/2 = -3000, then 0 and
        // 8000.
        Assert.Equal(new short[] { 2000, -3000, 0, 8000 }, samples);
        // Eight samples over two channels make 4 frames, and 4 frames at 8000 Hz last 0.5 ms.
        Assert.Equal(TimeSpan.FromSeconds(4 / 8000.0), WavPcm.Duration(wav));
    }

    [Fact]
    public void The_mouth_opens_on_the_loud_half_and_stays_shut_on_silence()
    {
        // One second at 300 Hz: a loud half second, then silence, gives 30 frames.
        var samples = Enumerable.Range(0, 300).Select(i => (short)(i < 150 ? (i % 2 == 0 ? 12000 : -12000) : 0)).ToArray();

        // 300 samples make 30 frames of 10 samples each. The 15 frames at ±12000 read as '9' and
        // the 15 silent ones as '0'.
        var mouth = LipSync.Envelope(Wav(300, 1, samples));

        Assert.Equal(new string('9', 15) + new string('0', 15), mouth);
    }

    [Theory]
    [InlineData(new byte[0])]
    [InlineData(new byte[] { (byte)'R', (byte)'I', (byte)'F', (byte)'F', 0, 0, 0, 0, (byte)'A', (byte)'V', (byte)'I', (byte)' ' })]
    public void Bytes_that_are_no_wav_give_nothing(byte[] bytes)
    {
        Assert.Null(WavPcm.Read(bytes));
        Assert.Equal("", LipSync.Envelope(bytes));
        Assert.Equal(TimeSpan.Zero, WavPcm.Duration(bytes));
    }
}
