using System;

namespace JalteTo.App.Dashboard;

/// <summary>Chart-markup images as they travel through the community: the post caption and
/// the base64 JPEG payload.</summary>
public static class MarkupImages
{
    /// <summary>"$TICKER · note", or just "$TICKER" when the note is blank.</summary>
    public static string Caption(string ticker, string? note)
    {
        string head = "$" + (ticker ?? "").Trim().ToUpperInvariant();
        return string.IsNullOrWhiteSpace(note) ? head : head + " · " + note.Trim();
    }

    /// <summary>The image bytes of a base64 payload (a <c>data:</c> URL prefix is allowed), or
    /// null when the payload is empty or not base64.</summary>
    public static byte[]? Decode(string? base64)
    {
        if (string.IsNullOrWhiteSpace(base64)) return null;
        int comma = base64.StartsWith("data:", StringComparison.OrdinalIgnoreCase) ? base64.IndexOf(',') : -1;
        try
        {
            var bytes = Convert.FromBase64String(base64[(comma + 1)..].Trim());
            return bytes.Length == 0 ? null : bytes;
        }
        catch (FormatException)
        {
            return null;
        }
    }
}
