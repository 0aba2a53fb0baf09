/*
 * Defines the messaging request and response shapes. Account requests carry ApplicationId, Token
 * and Epoch plus the fields each call needs. Admin requests name an account by Username instead.
 * AdminDmResponse reports one account's messaging state, and Fail builds its error form.
 */
using System.Text.Json.Serialization;

namespace JalteTo.Core.Community;

public sealed record DmListRequest(string ApplicationId, string Token, long Epoch);

public sealed record DmThreadRequest(string ApplicationId, string Token, long Epoch, string With);

public sealed record DmSendRequest(string ApplicationId, string Token, long Epoch, string To, string Text);

/// <summary>
/// The JSON names are pinned to "allow" and "hidden" whatever naming policy the serializer uses.
/// </summary>
public sealed record DmSettingsRequest(
    string ApplicationId, string Token, long Epoch,
    [property: JsonPropertyName("allow")] string Allow,
    [property: JsonPropertyName("hidden")] List<string> Hidden);

public sealed record AdminDmStatusRequest(string Username, string With);

public sealed record AdminDmTestRequest(string Username, string Text);

public sealed class AdminDmThreadInfo
{
    public string With { get; set; } = "";
    public int Sent { get; set; }
    public DateTimeOffset LastUtc { get; set; }
    public bool LastFromMe { get; set; }
    public int Unread { get; set; }
}

// Read-only admin view of an account's messaging status.
public sealed class AdminDmResponse
{
    public bool Ok { get; set; } = true;
    public string? Message { get; set; }
    public string Username { get; set; } = "";
    public string Tier { get; set; } = "";
    public int Points { get; set; }
    public DateTimeOffset? JoinedUtc { get; set; }
    public int DaysInCommunity { get; set; }
    public bool CanStart { get; set; }
    public string CanStartWhy { get; set; } = "";
    public int StartsToday { get; set; }
    /// <summary>
    /// Starts at "everyone", the same value NormalizeAllow gives for unknown or null input.
    /// </summary>
    public string Allow { get; set; } = DmRules.AllowEveryone;
    public List<AdminDmThreadInfo> Conversations { get; set; } = new();
    public List<string> Hidden { get; set; } = new();
    public int Unread { get; set; }
    // Handshake: whether the configured account can reach the configured peer.
    public string? PairCheck { get; set; }
    public bool? PairAllowed { get; set; }
    // Test sends left this hour (0..AdminTestsPerHour).
    public int TestsLeft { get; set; }

    /// <summary>
    /// Only Ok and Message are set; every other field keeps its default, such as empty lists and
    /// zero counts.
    /// </summary>
    public static AdminDmResponse Fail(string message) => new() { Ok = false, Message = message };
}
