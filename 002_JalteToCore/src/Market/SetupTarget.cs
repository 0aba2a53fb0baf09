using System.Globalization;

namespace JalteTo.Core.Market;

/// <summary>
/// The optional expected-move target a setup synthesizes at confirmation.
/// The output only, never the control: contracting or expanding the move
/// percentage doesn't move the trigger.
///
/// <para>A pure function, so the arithmetic can be checked without the
/// trigger.</para>
/// </summary>
public static class SetupTarget
{
    /// <summary>Real moves are single digits and single-to-triple digits. Four
    /// digits is twenty-to-a-thousand times any real move and no normal
    /// keyboard mistake stops there — it's the finger resting on one key.</summary>
    public const decimal MaxMovePct = 1000m;

    /// <summary>
    /// The target the move promises. A bullish move promises one above the
    /// trigger, a bearish one promises one below it, and any other direction
    /// promises both.
    ///
    /// <para>Both prices are NULL — not the trigger — when there is no move to
    /// work from: <paramref name="movePct"/> &lt;= 0 is the user turning the
    /// target off, and a trigger &lt;= 0 has nothing to move from.</para>
    /// </summary>
    public static (decimal? Up, decimal? Down) Compute(
        decimal trigger, SetupDirection direction, decimal movePct)
    {
        // A non-positive move or trigger yields no target at all, never the trigger itself.
        if (movePct <= 0m || trigger <= 0m)
            return (null, null);

        // Rounded to cents, with midpoint-to-even by default. For example, a trigger of 50 and a
        // move of 2.25 gives 51.13 up and 48.88 down (51.125 and 48.875 before rounding).
        var up = Math.Round(trigger * (1m + movePct / 100m), 2);
        // A move of 100% or more drives down to zero or below; the direction switch still returns
        // it when the direction isn't Up.
        var down = Math.Round(trigger * (1m - movePct / 100m), 2);
        return direction switch
        {
            SetupDirection.Up => (up, null),
            SetupDirection.Down => (null, down),
            _ => (up, down),
        };
    }

    /// <summary>Parses the input the home screen writes, so the data path and
    /// a typed value can't disagree about what “2.25%” is. Rejects zero and
    /// anything past <see cref="MaxMovePct"/>. The sign is stripped: the
    /// number is always the MAGNITUDE — the sign belongs to the direction
    /// the user has called.</summary>
    public static bool TryParseMove(string? text, out decimal pct)
    {
        // TryParse overwrites pct on failure, so a false result always leaves 0.
        pct = 0m;
        // Invariant culture with NumberStyles.Number accepts "2.25", " 2.25 %" and "1,000", but
        // "2,25" is rejected and does not read as 2.25.
        var s = (text ?? "").Trim().TrimEnd('%').Trim();
        if (s.Split('.')[0].Split(',').Skip(1).Any(g => g.Count(char.IsDigit) != 3))
            return false;
        if (!decimal.TryParse(s,
                System.Globalization.NumberStyles.Number,
                System.Globalization.CultureInfo.InvariantCulture, out pct))
            return false;

        // "-3%" becomes 3. A "-0" input still fails the positive check below.
        pct = Math.Abs(pct);
        return pct > 0m && pct <= MaxMovePct;
    }
}
