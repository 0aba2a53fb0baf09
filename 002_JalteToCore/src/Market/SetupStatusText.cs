namespace JalteTo.Core.Market;

/// <summary>
/// How a pinned setup's LAST cell is worded. PIN is the live state; HIT and
/// MISS are terminal; past the deadline it is “EXP”, or “EXP+”/“EXP−” when
/// the realized move is known. Single definition so every surface agrees.
/// </summary>
public static class SetupStatusText
{
    /// <summary>
    /// Any status other than Hit, Miss or Expired, including future enum values, reads as PIN.
    /// </summary>
    public static string Label(SetupStatus status) => status switch
    {
        SetupStatus.Hit => "HIT",
        SetupStatus.Miss => "MISS",
        SetupStatus.Expired => "EXP",
        _ => "PIN",
    };

    /// <summary>Label with the expired-divergence rule applied: when the pin's
    /// deadline passed and price moved with its side, reads "EXP+",
    /// against it "EXP−".</summary>
    public static string Label(SetupStatus status, decimal? dirMovePct) =>
        status == SetupStatus.Expired ? ExpLabel(dirMovePct) : Label(status);

    /// <summary>
    /// A null move compares false both ways, so it falls through to plain "EXP", as does exactly
    /// zero.
    /// </summary>
    public static string ExpLabel(decimal? dirMovePct) =>
        dirMovePct > 0m ? "EXP+" : dirMovePct < 0m ? "EXP−" : "EXP";

    /// <summary>The hit's realized move in the wager's direction (positive =
    /// the wager won) — the one place the sign flip lives for last-screen
    /// renders; a null realized move reads as no expired divergence.</summary>
    public static decimal? DirMove(SetupHit h) =>
        h.RealizedPct is not { } p ? null : h.Direction == SetupDirection.Down ? -p : p;
}
