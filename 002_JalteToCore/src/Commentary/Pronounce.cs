using System.Text.RegularExpressions;

namespace JalteTo.Core.Commentary;

/// <summary>The viewer's pronunciations applied to a line before it is spoken.</summary>
public static class Pronounce
{
    /// <summary>
    /// Each key, as a whole word and ignoring case (a leading "$" goes with it), is replaced by
    /// its spoken form; longer keys go first, so "BRK.B" wins over "BRK".
    /// </summary>
    public static string Spoken(string text, IReadOnlyDictionary<string, string>? pronunciations)
    {
        if (string.IsNullOrEmpty(text) || pronunciations is not { Count: > 0 }) return text;
        foreach (var (key, say) in pronunciations.Where(p => p.Key.Trim().Length > 0).OrderByDescending(p => p.Key.Length))
            text = Regex.Replace(text, @"(?<![\w$])\$?" + Regex.Escape(key.Trim()) + @"(?!\w)", say.Replace("$", "$$"),
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        return text;
    }
}
