using JalteTo.Core.Market;

namespace JalteTo.App.Dashboard;

/// <summary>The Dashboard's names for a Convergence run's status. A run is <see cref="Running"/>
/// while it is still building toward its target set (L1 met, no result yet).</summary>
public static class ConvergenceRunStatus
{
    public const ConvergenceStatus Running = ConvergenceStatus.Wait;
}
