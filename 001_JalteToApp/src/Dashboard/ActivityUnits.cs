using System;
using System.Collections.Generic;
using System.Linq;
using JalteTo.Core.License;
using JalteTo.Core.Market;

namespace JalteTo.App.Dashboard;

/// <summary>The setups and Convergence cubes the budget lets run this instant, by id.</summary>
public sealed record UnitPlan(IReadOnlySet<string> RunningSetups, IReadOnlySet<string> RunningCubes);

/// <summary>
/// The plan's activity budget: a setup uses 4 units, a Convergence cube 7, and both share the
/// plan's units (Focus 60 · Desk 90 · Floor 120). Over budget, setups run top to bottom, then
/// cubes, until the units run out.
/// </summary>
public static class ActivityUnits
{
    public const int SetupCost = 4;
    public const int CubeCost = 7;

    /// <summary>The plan's units; a plan without its own budget (Demo) gets Focus's 60.</summary>
    public static int Budget(TickerPlan plan) => plan.Id.ToLowerInvariant() switch
    {
        TickerPlan.DeskId => 90,
        TickerPlan.FloorId => 120,
        _ => 60,
    };

    public static int ActiveCubes(ConvergenceBook book) => book.Cubes.Count(c => c.Active);

    public static int SetupUnits(SetupBook book) => book.ActiveCount * SetupCost;

    public static int CubeUnits(ConvergenceBook book) => ActiveCubes(book) * CubeCost;

    public static int Used(SetupBook setups, ConvergenceBook cubes) => SetupUnits(setups) + CubeUnits(cubes);

    /// <summary>Does one more item of <paramref name="cost"/> units fit?</summary>
    public static bool Fits(int budget, int used, int cost) => used + cost <= budget;

    /// <summary>Who runs: active setups in list order while their units fit, then active cubes.</summary>
    public static UnitPlan Plan(SetupBook setups, ConvergenceBook cubes, int budget)
    {
        int left = budget;
        var runSetups = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var s in setups.Setups.Where(s => s.Active))
            if (left >= SetupCost) { runSetups.Add(s.Id); left -= SetupCost; }
        var runCubes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var c in cubes.Cubes.Where(c => c.Active))
            if (left >= CubeCost) { runCubes.Add(c.Id); left -= CubeCost; }
        return new UnitPlan(runSetups, runCubes);
    }

    /// <summary>The budget in one line: "12 of 60 units used · 3 setups (12) · 0 cubes (0)".</summary>
    public static string Summary(int budget, int setups, int cubes)
    {
        int used = setups * SetupCost + cubes * CubeCost;
        return $"{used} of {budget} units used · {setups} setup{(setups == 1 ? "" : "s")} ({setups * SetupCost})"
            + $" · {cubes} cube{(cubes == 1 ? "" : "s")} ({cubes * CubeCost})";
    }

    /// <summary>Why an item can't be switched on.</summary>
    public static string NotEnough(string what, int cost, int budget, int used)
        => $"Not enough units to run this {what}: it needs {cost}, and {Math.Max(0, budget - used)} of your {budget} are free. "
           + "Turn off a setup or a Convergence cube first.";
}
