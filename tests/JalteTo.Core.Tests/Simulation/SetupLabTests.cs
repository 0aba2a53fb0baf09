/*
 * Exercises the setup simulation. A tape of minute ticks is saved and reloaded, played against two
 * versions of one setup, and the results are scored and labeled. The train day uses one ticker and
 * the check day three. SimStats splits the rows on the Check flag before SimScoring labels them.
 */
using JalteTo.Core.Market;
using JalteTo.Core.Simulation;

namespace JalteTo.Core.Tests.Simulation;

public class SetupLabTests
{
    private static readonly TimeSpan Et = TimeSpan.FromHours(-5);

    /// <summary>The signal is on from 10:30 ET; the price climbs to +0.55% by 10:41, then sits at +0.2%.</summary>
    private static SimTape Tape(string ticker, DateOnly day)
    {
        // Ticks climb 0.05 a minute through minute 11, reaching 100.55. They then hold at 100.2
        // for the rest of the 80 minutes.
        var open = new DateTimeOffset(day.ToDateTime(new TimeOnly(10, 30)), Et);
        var ticks = Enumerable.Range(0, 80).Select(m => new SimTick(open.AddMinutes(m),
            m <= 11 ? 100m + m * 0.05m : 100.2m, new[] { 0 }, null, null, null, false, false)).ToList();
        return new SimTape
        {
            Ticker = ticker, Day = day, Key = "k1", Ids = new() { "x_sig" }, Ticks = ticks,
            SessionClose = new DateTimeOffset(day.ToDateTime(new TimeOnly(16, 0)), Et), LastClose = 100.2m,
        };
    }

    [Fact]
    public void A_lower_target_is_scored_on_train_and_check_days_and_suggested()
    {
        // The setup is up with a 1% target and 1% fail within an hour. From 100, a 1% target needs
        // 101, which the tape never reaches. The 0.5% variant needs 100.5, reached at minute 10.
        var def = new SetupDefinition { Name = "Signal", Conditions = new() { "x_sig" }, Direction = SetupDirection.Up,
            ExpectedMovePct = 1m, FailurePct = 1m, EvaluationPeriod = SetupEvalPeriod.Hour1 };
        var versions = new[]
        {
            SimVariations.Version(def, Array.Empty<SimChange>(), 0),
            SimVariations.Version(def, new[] { new SimChange(SimKind.Target, "0.5") }, 0),
        };
        var path = SimTape.PathFor(Directory.CreateTempSubdirectory().FullName, "AAPL", new DateOnly(2026, 12, 8));
        Tape("AAPL", new DateOnly(2026, 12, 8)).Save(path);
        // A tape saved under one key does not load under another.
        Assert.Null(SimTape.Load(path, "other key"));
        var train = SimTape.Load(path, "k1")!;

        var rows = train.Play(versions, new SetupBook(), false, false, out _);
        foreach (var t in new[] { "AAPL", "MSFT", "NVDA" })
            rows.AddRange(Tape(t, new DateOnly(2026, 12, 9)).Play(versions, new SetupBook(), true, false, out _));
        var results = versions.Select(v => new SimResult
        {
            Version = v,
            Train = SimStats.Of(rows.Where(r => r.VersionId == v.Id && !r.Check)),
            Check = SimStats.Of(rows.Where(r => r.VersionId == v.Id && r.Check)),
        }).ToList();
        SimScoring.Label(results, 2);

        // The original version fires once on the train day, never hits and is counted under Exp.
        Assert.Equal((1, 0, 1), (results[0].Train.Fires, results[0].Train.Hits, results[0].Train.Exp));
        // The 0.5% version hits on all three check tapes, and that version is the one labeled
        // suggested.
        Assert.Equal((3, 3), (results[1].Check.Fires, results[1].Check.Hits));
        Assert.Equal(SimScoring.Suggested, results[1].Label);
        // Ranked puts the original first, then the suggested version.
        Assert.Equal(new[] { "orig", results[1].Version.Id }, SimScoring.Ranked(results).Select(r => r.Version.Id));
    }
}
