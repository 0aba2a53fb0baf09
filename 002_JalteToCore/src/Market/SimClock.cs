namespace JalteTo.Core.Market;

/// <summary>
/// A scoped stand-in for the live clock, market mood and cycle board while a recorded day is
/// replayed: inside <see cref="At"/> readers see the replayed moment, move and verdicts.
/// Scopes nest; disposing one restores the one before it.
/// </summary>
public static class SimClock
{
    private sealed record State(DateTimeOffset At, decimal? MarketPct, IReadOnlyDictionary<string, CycleVerdict> Verdicts);

    private static State? _state;

    /// <summary>True while a replay scope is open.</summary>
    public static bool Active => _state is not null;

    /// <summary>The replayed moment; null outside a scope.</summary>
    public static DateTimeOffset? Now => _state?.At;

    internal static decimal? MarketPct => _state?.MarketPct;
    internal static IReadOnlyDictionary<string, CycleVerdict>? Verdicts => _state?.Verdicts;

    public static IDisposable At(DateTimeOffset at, decimal? marketPct, IReadOnlyDictionary<string, CycleVerdict> verdicts)
    {
        var scope = new Scope(_state);
        _state = new State(at, marketPct, verdicts);
        return scope;
    }

    private sealed class Scope(State? previous) : IDisposable
    {
        private bool _done;

        public void Dispose()
        {
            if (_done) return;
            _done = true;
            _state = previous;
        }
    }
}
