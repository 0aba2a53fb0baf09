using System.Linq;
using System.Text.Json;

namespace JalteTo.Core.Support;

// The support inbox's vocabulary, kept in one place so it can't drift:
//   - the category list (the phone's picker, the server's allow-list)
//   - the status list   (the phone reads "Completed", an older server said "Done")
//   - the length limits (a phone that allows more than the server is just an error with no word)


public static class SupportCategories
{

    public const string Suggestion = "suggestion";

    /// <summary>Keys, labels, in the order the picker shows them.</summary>
    public static readonly SupportCategory[] All =
    {
        new("bug",        "Something isn't working (bug)"),
        new("crash",      "App crashed or froze"),
        new("license",    "License, sign-in or seat reset"),
        new("data",       "Market data, chips or prices"),
        new("setups",     "Setups, positions or calculations"),
        new("community",  "Community or Discussion"),
        new("billing",    "Billing or plan"),
        new("suggestion", "Suggest an improvement"),
        new("other",      "Other"),
    };

    /// <summary>
    /// Key matching ignores case, so "BUG" is accepted as "bug".
    /// </summary>
    public static bool IsKnown(string key) => All.Any(c => string.Equals(c.Key, key, System.StringComparison.OrdinalIgnoreCase));

    public static string Label(string key) =>
        All.FirstOrDefault(c => string.Equals(c.Key, key, System.StringComparison.OrdinalIgnoreCase))?.Label ?? "Other";
}


public static class SupportStatus
{
    public const string New       = "new";
    public const string Read      = "read";
    /// <summary>What the phone displays. "Done" was the word an older server wrote; both read back
    /// as Completed, which is the whole point of having one normaliser.</summary>
    public const string Completed = "completed";

    /// <summary>
    /// Null, blank and any word not listed all read as New, so an unrecognised status is never
    /// shown as finished.
    /// </summary>
    public static string Normalize(string status)
    {
        switch ((status ?? "").Trim().ToLowerInvariant())
        {
            case "read":
            case "seen":
            case "open":
            case "in progress":
            case "inprogress":
                return Read;
            case "done":
            case "completed":
            case "complete":
            case "resolved":
            case "closed":
                return Completed;
            default:
                return New;
        }
    }

    public static string Label(string status) =>
        Normalize(status) switch { Read => "Read", Completed => "Completed", _ => "Sent" };
}



public static class SupportRules
{
    /// <summary>The phone's limits. A machine line is allowed a little more, or a long error never
    /// produces a ticket.</summary>
    public const int SummaryMax = 120;
    public const int DetailsMax = 2000;

    public const int LogMax = 8000;

    /// <summary>Reports a user may file in one calendar day (counted in the server's timezone).
    /// This is a guard, not a product limit -- a real person files a few at most, so hitting this
    /// means a script, which is the same as abuse.</summary>
    public const int PerDay = 5;

    /// <summary>Why a report won't be sent, or null when it's fine.</summary>
    public static string Problem(string category, string summary, string details)
    {
        // The category is checked first, so a missing category is reported before any length
        // problem.
        if (!SupportCategories.IsKnown(category)) return "Pick what it's about.";
        var s = (summary ?? "").Trim();
        var d = (details ?? "").Trim();
        // Lengths are measured after trimming, so a summary of only spaces counts as empty.
        if (s.Length == 0) return "Add a short summary.";
        if (s.Length > SummaryMax) return "Keep the summary under " + SummaryMax + " characters.";
        if (d.Length == 0) return "Add a few details so we can help.";
        if (d.Length > DetailsMax) return "Details can be up to " + DetailsMax + " characters.";
        return null;
    }

    /// <summary>The newest <paramref name="maxChars"/> characters, starting at a whole line. A wall
    /// of text a user can't read gets skimmed; the recent events are what matter.</summary>
    public static string Tail(string text, int maxChars = LogMax)
    {
        // Null comes back as an empty string; text already within the limit is returned unchanged.
        if (string.IsNullOrEmpty(text) || text.Length <= maxChars) return text ?? "";
        string tail = text.Substring(text.Length - maxChars);
        int nl = tail.IndexOf('\n');
        // Start on a whole line when there is one nearby; mid-sentence is harder to read than a
        // handful of characters cut off the first line.
        return nl >= 0 && nl < tail.Length - 1 ? tail.Substring(nl + 1) : tail;
    }
}
