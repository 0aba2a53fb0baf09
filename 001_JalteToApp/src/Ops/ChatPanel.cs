using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using JalteTo.App.Connectivity;
using JalteTo.App.Dashboard;

namespace JalteTo.App.Ops;

/// <summary>Posts a chart capture (drawings included) to a community room as a markup post.</summary>
public static class ChatPanel
{
    /// <summary>The capture and where it goes: the PNG, the room ("pool"), the ticker and which
    /// chart layers were shown.</summary>
    public sealed record ChatShareArgs(byte[] Png, string Pool, string Ticker, bool ShowZone, bool ShowVolume, bool ShowAvg);

    /// <summary>Sends the capture as a JPEG with a thumbnail, captioned with the chart's title,
    /// read and summary line. Throws with the server's message when the post is refused.</summary>
    public static async Task Share(CommunityClient client, ChatShareArgs args, IReadOnlyList<ChartMarkupCanvas.MarkData> marks,
        string title, string? frameLabel, string line)
    {
        var source = BitmapFrame.Create(new MemoryStream(args.Png), BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
        var jpeg = Jpeg(source);
        var scale = Math.Min(1.0, 320.0 / source.PixelWidth);
        var thumb = Jpeg(new TransformedBitmap(source, new ScaleTransform(scale, scale)));

        var shown = string.Join(", ", new[] { args.ShowZone ? "zone" : null, args.ShowVolume ? "volume" : null, args.ShowAvg ? "average" : null }
            .Where(s => s != null));
        var caption = "$" + args.Ticker + " · " + title + (string.IsNullOrWhiteSpace(frameLabel) ? "" : " · " + frameLabel)
            + (string.IsNullOrWhiteSpace(line) ? "" : "\n" + line)
            + (marks.Count > 0 ? $"\n{marks.Count} drawing{(marks.Count == 1 ? "" : "s")}" : "")
            + (shown.Length > 0 ? " · shows " + shown : "");

        var res = await client.PostMarkupAsync(caption, args.Ticker, Convert.ToBase64String(jpeg), Convert.ToBase64String(thumb),
            default, args.Pool, null, null);
        if (!res.IsOk) throw new InvalidOperationException(string.IsNullOrWhiteSpace(res.Message) ? "The post was refused." : res.Message);
    }

    private static byte[] Jpeg(BitmapSource image)
    {
        var encoder = new JpegBitmapEncoder { QualityLevel = 85 };
        encoder.Frames.Add(BitmapFrame.Create(image));
        using var ms = new MemoryStream();
        encoder.Save(ms);
        return ms.ToArray();
    }
}
