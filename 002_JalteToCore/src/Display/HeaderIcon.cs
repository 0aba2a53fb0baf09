namespace JalteTo.Core.Display;

/// <summary>
/// One icon in a named card slot: the glyph, its colour and the hover tip. Key names the profile
/// icon rule that produced it, or is null for data-fed and fixed icons.
/// </summary>
public sealed class HeaderIcon
{
    public string? Key { get; init; }
    public string Glyph { get; init; } = "";
    public string Color { get; init; } = "";
    public string Tip { get; init; } = "";
}

/// <summary>
/// The settled named slots (every slot id present, null when empty) and the rule keys that fired,
/// including rules whose icon lost its slot.
/// </summary>
public sealed class NamedIconResult
{
    public Dictionary<string, HeaderIcon?> Slots { get; init; } = new(StringComparer.OrdinalIgnoreCase);
    public HashSet<string> Fired { get; init; } = new();
}

/// <summary>The named icon slots on a card, in gutter order.</summary>
public static class NamedSlotIds
{
    public static readonly IReadOnlyList<string> All =
    [
        "AS", "AE", "AM", "AQ",
        "SP1", "SP2", "SP3",
        "EP1", "EP2", "EP3",
        "MP1", "MP2", "MP3",
        "QP1", "QP2", "QP3",
    ];
}

/// <summary>
/// Rank of a rule when several want one slot; higher wins. The order follows the slot help cards:
/// SP1 trap, VAL rejection, secure bag, bagholder, accumulation; SP2 under VAL, near VAL, VAH
/// holding, squeeze; MP1 near VAH over failed retail; AM trap over absorption. Data-fed offers
/// (null key) and unknown keys rank 0.
/// </summary>
public static class NamedIconPriority
{
    private static readonly Dictionary<string, int> Ranks = new(StringComparer.Ordinal)
    {
        [NamedRuleKeys.Trap] = 90,
        [ProfileIconKeys.RejectVal] = 80,
        [ProfileIconKeys.SecureBag] = 70,
        [ProfileIconKeys.Bagholder] = 60,
        [ProfileIconKeys.AccumBag] = 50,
        [ProfileIconKeys.BearUnderVal] = 80,
        [ProfileIconKeys.NearVal] = 70,
        [ProfileIconKeys.VahHold] = 60,
        [ProfileIconKeys.Squeeze] = 50,
        [ProfileIconKeys.NearVah] = 70,
        [NamedRuleKeys.FailedRetail] = 60,
        [NamedRuleKeys.Absorption] = 50,
        [ProfileIconKeys.PocMagnet] = 60,
        [ProfileIconKeys.Chop] = 50,
    };

    public static int For(string? ruleKey) =>
        ruleKey is not null && Ranks.TryGetValue(ruleKey, out var rank) ? rank : 0;
}
