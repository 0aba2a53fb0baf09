/*
 * Defines the request and response shapes for per-ticker chat and the static checks around it:
 * ticker normalization, message cleaning and validation, profanity masking, and username
 * validation. The rule classes hold no state and rely on source-generated regexes. Problem checks
 * whatever string it is given, so its length limit counts collapsed whitespace only when Clean has
 * run first.
 */
using System.Linq;
using System.Text.RegularExpressions;
namespace JalteTo.Core.Community;
public sealed record TickerChatPostRequest(string ApplicationId, string Token, long Epoch, string Ticker, string Text);
public sealed class ChatMessage
{
    public string Id { get; set; } = "";
    public string Ticker { get; set; } = "";
    public string Username { get; set; } = "";
    public string Text { get; set; } = "";
    public DateTimeOffset AtUtc { get; set; }
    public bool Mine { get; set; }
}
public sealed class TickerChatResponse
{
    public string Code { get; set; } = "ok";
    public string? Message { get; set; }
    public List<ChatMessage> Messages { get; set; } = new();
    public int? RetryAfterSeconds { get; set; }
    public string? Cursor { get; set; }
    /// <summary>
    /// A new response counts as ok because Code starts as "ok", and Fail replaces that code with
    /// the one given.
    /// </summary>
    public bool IsOk => Code == "ok";
    public static TickerChatResponse Fail(string code, string message, int? retryAfter = null) =>
        new() { Code = code, Message = message, RetryAfterSeconds = retryAfter };
}
public static partial class TickerChatRules
{
    public const int MaxLength = 500;
    public const int PageSize = 50;
    public const int MaxPerMinute = 20;
    public static readonly TimeSpan MinGap = TimeSpan.FromSeconds(5);
    public static readonly TimeSpan RepeatWindow = TimeSpan.FromSeconds(60);
    /// <summary>
    /// The first character must be an uppercase letter or digit, followed by up to nine more
    /// letters, digits, dots, hyphens or carets, for 1 to 10 characters in total.
    /// </summary>
    [GeneratedRegex("^[A-Z0-9][A-Z0-9.\\-^]{0,9}$", RegexOptions.CultureInvariant)]
    private static partial Regex TickerShape();
    [GeneratedRegex(@"(https?://|www\.|\b[a-z0-9-]+\.(com|net|org|io|co|ly|gg|xyz|me|info|biz)\b)",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex LinkLike();
    [GeneratedRegex(@"\s+", RegexOptions.CultureInvariant)]
    private static partial Regex Spaces();
    public static string? NormalizeTicker(string? ticker)
    {
        // Upper-casing before the match turns " brk.b " into "BRK.B", while "^GSPC" gives null
        // because a caret cannot lead.
        var t = (ticker ?? string.Empty).Trim().ToUpperInvariant();
        return TickerShape().IsMatch(t) ? t : null;
    }
    public static string Clean(string? text)
    {
        var t = new string((text ?? string.Empty).Where(c => !char.IsControl(c) || c is '\t' or '\n' or '\r').ToArray());
        return Spaces().Replace(t, " ").Trim();
    }
    public static string? Problem(string cleaned) => Problem(cleaned, MaxLength);
    /// <summary>
    /// The checks run in order: empty, then length in UTF-16 chars, then link-like text. A null
    /// result means the message is acceptable.
    /// </summary>
    public static string? Problem(string cleaned, int maxLength)
    {
        if (cleaned.Length == 0) return "Type a message first.";
        if (cleaned.Length > maxLength) return $"Keep it to {maxLength} characters.";
        if (LinkLike().IsMatch(cleaned)) return "Links aren't allowed in ticker chat.";
        return null;
    }
}
public static partial class ChatFilter
{
    /// <summary>
    /// The \w* on both sides stretches each hit to the whole word that contains a stem, so the full
    /// word is masked.
    /// </summary>
    [GeneratedRegex(@"\b\w*(fuck|shit|cunt|bitch|nigg|whore|slut|pussy|asshole|motherf|wank)\w*\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex Stems();
    /// <summary>
    /// These match only whole words, with an optional trailing s.
    /// </summary>
    [GeneratedRegex(@"\b(dick|cock|fag|faggot|retard|bastard|twat|prick|damn|piss|crap)s?\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex Words();
    public static string Mask(string text)
    {
        if (string.IsNullOrEmpty(text)) return text;
        // Each hit becomes as many '#' as it had characters, so the text keeps its length, and
        // stems are masked before whole words.
        var t = Stems().Replace(text, m => new string('#', m.Length));
        return Words().Replace(t, m => new string('#', m.Length));
    }
    /// <summary>
    /// Runs the full masking and compares the result ordinally, so it returns true when any hit was
    /// found.
    /// </summary>
    public static bool WouldMask(string text) => Mask(text) != text;
}
public static partial class UsernameRules
{
    public const int MinLength = 3;
    public const int MaxLength = 20;
    private static readonly string[] Reserved =
    {
        "admin", "administrator", "mod", "moderator", "staff", "support", "help",
        "helpdesk", "system", "official", "jalteto", "jalteto", "flux",
        "team", "root", "owner", "billing", "paddle", "security", "everyone",
        "here", "null", "undefined", "anonymous", "deleted", "unknown"
    };
    private static readonly string[] Blocked =
    {
        "fuck", "shit", "cunt", "bitch", "nigg", "nazi", "whore", "slut", "pussy", "asshole"
    };
    [GeneratedRegex("^[A-Za-z][A-Za-z0-9_]*$", RegexOptions.CultureInvariant)]
    private static partial Regex Shape();
    /// <summary>
    /// The key is trimmed and lowercased invariantly, so the reserved and blocked checks ignore
    /// case.
    /// </summary>
    public static string Key(string username) => username.Trim().ToLowerInvariant();
    public static string? Problem(string username)
    {
        // Null is treated as empty and fails the length check.
        var u = (username ?? string.Empty).Trim();
        if (u.Length < MinLength) return $"Use at least {MinLength} characters.";
        if (u.Length > MaxLength) return $"Use at most {MaxLength} characters.";
        if (!Shape().IsMatch(u)) return "Start with a letter; then letters, numbers or _ only.";
        if (u.Contains("__", StringComparison.Ordinal) || u.EndsWith('_')) return "No double underscores, and don't end with _.";
        var key = Key(u);
        // A reserved entry blocks both the exact name and any name that starts with it plus an
        // underscore, so "Mod_2" is refused but "modern" is not.
        if (Reserved.Any(r => key == r || key.StartsWith(r + "_", StringComparison.Ordinal))) return "That name is reserved.";
        // Blocked entries match anywhere inside the key, not only as whole words.
        if (Blocked.Any(b => key.Contains(b, StringComparison.Ordinal))) return "Please choose a different name.";
        return null;
    }
    public static bool IsValid(string username) => Problem(username) is null;
}
