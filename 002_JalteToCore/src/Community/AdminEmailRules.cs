using System;
using System.Linq;
using System.Net.Mail;

namespace JalteTo.Core.Community;

/// <summary>
/// Email-test rules: address validation, masking, subject/body limits and the hourly send limit.
/// </summary>
public static class AdminEmailRules
{
    /// <summary>Most test sends per hour.</summary>
    public const int MaxPerHour = 10;

    public const int MaxSubject = 150;
    public const int MaxBody = 2000;

    /// <summary>The canned subject used when none is given.</summary>
    public const string DefaultSubject = "JalteTo test email";

    /// <summary>Must parse (the throwaway <c>MailAddress</c> parse) and carry an inbox-looking host.</summary>
    public static bool IsValidAddress(string address)
    {
        var a = (address ?? "").Trim();
        // Cheap shape checks run before the MailAddress parse: 5 to 254 characters, no spaces and
        // exactly one '@'.
        if (a.Length < 5 || a.Length > 254 || a.Contains(' ') || a.Count(c => c == '@') != 1) return false;
        try
        {
            var parsed = new MailAddress(a);
            return parsed.Address == a && parsed.Host.Contains('.');
        }
        catch (FormatException) { return false; }
    }

    /// <summary>First letter + "•••" (+ last letter for longer names) + domain — enough to confirm the inbox.</summary>
    public static string Mask(string address)
    {
        var a = (address ?? "").Trim();
        var at = a.IndexOf('@');
        // With no '@', or one at position 0, only bullets come back so nothing of the input leaks;
        // empty input stays empty.
        if (at <= 0) return a.Length > 0 ? "•••" : "";
        var local = a[..at];
        var head = local.Length > 2 ? local[..1] + "•••" + local[^1] : local[..1] + "•••";
        return head + a[at..];
    }

    public static string Subject(string subject)
    {
        // Line breaks become spaces so the subject stays on one line.
        var s = (subject ?? "").Trim().Replace("\r", " ").Replace("\n", " ");
        if (s.Length == 0) s = DefaultSubject;
        // Blank input falls back to DefaultSubject before the 150-character cut.
        return s.Length > MaxSubject ? s[..MaxSubject] : s;
    }

    /// <summary>The test body, stamped so it is obviously a self-test and carries the technical detail.</summary>
    public static string Body(string body, string provider, DateTimeOffset nowUtc)
    {
        var b = (body ?? "").Trim();
        // The body is cut to 2000 characters before the stamp is appended, so the final message
        // can run longer than MaxBody.
        if (b.Length > MaxBody) b = b[..MaxBody];
        var stamp = $"Sent from JalteTo Community tools → Email test via {provider} at {nowUtc:yyyy-MM-dd HH:mm:ss} UTC.";
        // An empty body gets a canned line in its place; otherwise the stamp follows a "— "
        // separator.
        return b.Length == 0 ? $"This is a test email. If you can read it, the server's email setup works.\n\n{stamp}" : $"{b}\n\n— \n{stamp}";
    }
}
