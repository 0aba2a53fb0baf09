namespace JalteTo.Core.Community;

using System.Security.Cryptography;
using System.Text.Json.Serialization;

/// <summary>
/// Private messages. One conversation per pair of accounts.
/// </summary>

public static class DmRules
{
    public const int MaxLength = 500;
    public const int RetentionDays = 45;

    public const int MinAccountDays = 7;
    public const int NewConversationsPerDay = 5;
    public const int MessagesPerHour = 30;

    public const int ThreadMax = 300;

    /// <summary>The lowest tier that may send the first message.</summary>
    public const string StartTier = "Contributor";

    /// <summary>
    /// The JalteTo account is a system voice, not a person. Its license is
    /// reserved for that account.
    /// </summary>
    public const string SystemLicense = "system:jalteto";

    public const string SystemName = "JalteTo";

    /// <summary>Admin test-sends allowed per hour.</summary>
    public const int AdminTestsPerHour = 20;

    /// <summary>True if a username is the reserved JalteTo identity.</summary>
    public static bool IsSystemName(string name) =>
        UsernameRules.Key((name ?? "").Trim().TrimStart('@')) == "jalteto";

    /// <summary>Who an account accepts messages from.</summary>
    public const string AllowEveryone  = "everyone";
    public const string AllowMessaged  = "messaged";
    public const string AllowNobody    = "nobody";

    /// <summary>
    /// Input is trimmed and lowercased, so " Nobody " maps to "nobody". Null, empty or unknown
    /// values fall back to everyone.
    /// </summary>
    public static string NormalizeAllow(string? value) => value?.Trim().ToLowerInvariant() switch
    {
        AllowMessaged => AllowMessaged,
        AllowNobody   => AllowNobody,
        _             => AllowEveryone,
    };

    /// <summary>The notice shown when an account isn't accepting messages.</summary>
    public static string NotAccepting(string name) =>
        "@" + name.Trim().TrimStart('@') + " isn't accepting messages.";

    /// <summary>
    /// Exact, case-sensitive match against a fixed list of tiers. Any other tier, including a
    /// differently cased name, cannot start a conversation.
    /// </summary>
    public static bool CanStart(string tier) =>
        tier == StartTier || tier == "Trader" || tier == "Pro" || tier == "Mentor";

    /// <summary>
    /// One conversation per pair, whichever way around it's asked.
    /// </summary>
    public static string PairKey(string licenseA, string licenseB)
        => string.CompareOrdinal(licenseA, licenseB) > 0 ? licenseB + "|" + licenseA : licenseA + "|" + licenseB;
}

// One conversation: the other party's plain username and the reader's own
// summary of it (last message, unread count) for the list.
public sealed class DmConversation
{
    public string With { get; set; } = "";
    public string LastText { get; set; } = "";
    public DateTimeOffset LastUtc { get; set; }
    public bool LastFromMe { get; set; }
    public int Unread { get; set; }
}

public sealed class DmMessage
{
    public string Id { get; set; } = "";
    public bool FromMe { get; set; }
    public string Text { get; set; } = "";
    public DateTimeOffset AtUtc { get; set; }
}
