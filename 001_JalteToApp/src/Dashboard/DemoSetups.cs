using System;
using System.Collections.Generic;
using System.Linq;
using JalteTo.Core.Market;

namespace JalteTo.App.Dashboard;

/// <summary>
/// Sample rows for the Setups list in the feature tour: one setup still in play, a HIT, a MISS
/// (fail level crossed) and an EXP, on the board's own tickers and near their live prices. The
/// rows are flagged <see cref="SetupHit.Demo"/>, so they are never evaluated, watched or saved.
/// </summary>
public static class DemoSetups
{
    private static readonly string[] FallbackTickers = { "NVDA", "AAPL", "TSLA", "AMD" };

    /// <summary>Four stories, newest first.</summary>
    public static IReadOnlyList<SetupHit> Build(IReadOnlyList<string> tickers, IReadOnlyDictionary<string, decimal> last, DateTimeOffset now)
    {
        var names = (tickers ?? []).Where(t => !string.IsNullOrWhiteSpace(t))
            .Concat(FallbackTickers).Distinct(StringComparer.OrdinalIgnoreCase).Take(4).ToList();
        decimal Px(int i, decimal fallback) => last != null && last.TryGetValue(names[i], out var p) && p > 0 ? p : fallback;

        return
        [
            // In play: fired six minutes ago, up a little, target 1% away.
            Row(names[0], "Opening Drive", "🚀", "#2EE6C5", SetupDirection.Up, 1.0m, 0.5m,
                Px(0, 178.40m) / 1.002m, now.AddMinutes(-6), "active", Px(0, 178.40m), null),
            // HIT: the 0.8% target reached nine minutes ago.
            Row(names[1], "VWAP Reclaim", "↗", "#5BC0EB", SetupDirection.Up, 0.8m, 0.4m,
                Px(1, 231.10m) / 1.008m, now.AddMinutes(-25), "hit", Px(1, 231.10m), now.AddMinutes(-9)),
            // MISS: the fail level crossed against a short.
            Row(names[2], "Failed Breakout", "⤵", "#FF9E9E", SetupDirection.Down, 1.0m, 0.5m,
                Px(2, 252.30m) / 1.005m, now.AddMinutes(-48), "miss", Px(2, 252.30m), now.AddMinutes(-31)),
            // EXP: the hour ran out short of the target.
            Row(names[3], "Afternoon Fade", "🌙", "#C9A6FF", SetupDirection.Down, 1.0m, 0.5m,
                Px(3, 141.75m) * 1.002m, now.AddMinutes(-95), "expired", Px(3, 141.75m), now.AddMinutes(-35)),
        ];
    }

    private static SetupHit Row(string ticker, string name, string glyph, string color, SetupDirection dir,
        decimal movePct, decimal failPct, decimal trigger, DateTimeOffset at, string status, decimal price, DateTimeOffset? resolved)
    {
        trigger = Math.Round(trigger, 2);
        var (above, below) = SetupTarget.Compute(trigger, dir, movePct);
        return SetupHit.Restore(new SetupHitRecord
        {
            SetupId = "demo:" + name.ToLowerInvariant().Replace(' ', '-'), SetupName = name, Glyph = glyph, Color = color,
            Ticker = ticker, TriggerPrice = trigger, TriggeredAt = at, Direction = dir, ExpectedMovePct = movePct,
            EvaluationPeriod = SetupEvalPeriod.Hour1, TargetAbove = above, TargetBelow = below,
            FailPrice = SetupEvaluation.FailurePrice(trigger, dir, failPct), Deadline = at.AddHours(1),
            Status = status, StoppedOut = status == "miss", CurrentPrice = price,
            RealizedPct = SetupEvaluation.MovePct(trigger, price), ResolvedAt = resolved, Demo = true,
        });
    }
}
