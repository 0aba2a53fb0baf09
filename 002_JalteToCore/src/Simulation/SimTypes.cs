namespace JalteTo.Core.Simulation;

/// <summary>
///     Простые типы результатов консольного симулятора. Они живут в Core без зависимостей.
/// </summary>
public sealed record SimRow(
    string VersionId,
    string Ticker,
    DateOnly Day,
    bool Check,
    string Status,
    decimal? RealizedPct,
    bool Up,
    DateTimeOffset TriggeredAt,
    DateTimeOffset? ResolvedAt,
    int? Cycle,
    string Market,
    bool SameMinute)
{
    // Отметки события; по ним SimLift сравнивает события с отметкой и без неё.
    public IReadOnlyList<string> On { get; init; }
}

/// <summary>п. 4.2 протокола: события с отметкой vs без неё на одной выборке дат.</summary>
public sealed record SimLift(string Id, int OnCount, int OffCount, decimal AvgOn, decimal AvgOff)
{
    /// <summary>
    /// Lift is in the same units as the two averages, and is negative when marked events did worse.
    /// </summary>
    public decimal Lift => AvgOn - AvgOff;

    /// <summary>
    /// OnCount as a percentage of all compared events, for example 3 marked and 1 unmarked gives
    /// 75.0; it is 0 when both counts are zero.
    /// </summary>
    public decimal Share => OnCount + OffCount == 0
        ? 0m
        : Math.Round(OnCount * 100m / (OnCount + OffCount), 1);
}

public sealed record SimStats(int Fires, int Hits, int Misses, int Exp, decimal AvgMove,
    // Знаковый исход экспириков: сколько из них цена за окно всё же ушла в наше направление.
    int ExpUp = 0, int ExpDown = 0)
{
    /// <summary>
    ///     Доля законченных событий, ушедших в нашу сторону. Числитель = HIT+EXP_UP,
    ///     знаменатель = все законченные (HIT+MISS+EXP). null — решённых нет.
    /// </summary>
    public decimal? DirectionRate => Done == 0
        ? null
        : Math.Round((Hits + ExpUp) * 100m / Done, 1);

    /// <summary>Решённая база без EXPIRED: HIT+MISS.</summary>
    public int Scored => Hits + Misses;

    /// <summary>Все законченные: HIT+MISS+EXP.</summary>
    public int Done => Hits + Misses + Exp;

    /// <summary>HIT/(HIT+MISS), %; null — решённых нет.</summary>
    public decimal? HitRate => Scored == 0 ? null : Math.Round(Hits * 100m / Scored, 1);

    /// <summary>HIT/(HIT+MISS+EXP), % — HIT на ВСЕХ законченных: EXPIRED = «не подтверждён», не win.</summary>
    public decimal? WinAll => Done == 0 ? null : Math.Round(Hits * 100m / Done, 1);

    public decimal? ExpShare => Done == 0 ? null : Math.Round(Exp * 100m / Done, 1);

    /// <summary>
    ///     Агрегат по строкам. AvgMove — среднее знаковое движение по законченным (hit/miss/exp).
    /// </summary>
    public static SimStats Of(IEnumerable<SimRow> rows)
    {
        var list = rows.ToList();
        // Rows with any other status still count in Fires but stay out of AvgMove and every rate.
        var done = list.Where(r => r.Status is "hit" or "miss" or "exp").ToList();
        // A null RealizedPct counts as a zero move and still adds to the divisor. The sign flips
        // for down events, so a move with our direction is positive: a down event with -0.4 gives
        // +0.4.
        var avgMove = done.Count == 0
            ? 0m
            : Math.Round(done.Average(r => (r.RealizedPct ?? 0m) * (r.Up ? 1m : -1m)), 3);
        var exps = list.Where(r => r.Status == "exp").ToList();
        // ExpDown is the remainder of the expired rows, so an expired row with zero or null move
        // counts as down, never up.
        var expUp = exps.Count(r => (r.RealizedPct ?? 0m) * (r.Up ? 1m : -1m) > 0);
        return new SimStats(
            list.Count,
            list.Count(r => r.Status == "hit"),
            list.Count(r => r.Status == "miss"),
            exps.Count,
            avgMove,
            expUp,
            exps.Count(r => r.Status == "exp") - expUp);
    }
}

public sealed class SimResult
{
    public string Label { get; set; } = "";

    public SimVersion Version { get; init; } = new();

    /// <summary>
    /// With the all-zero default every rate is null, since Done and Scored are zero.
    /// </summary>
    public SimStats Train { get; set; } = new(0, 0, 0, 0, 0);

    /// <summary>
    /// Check stays null until it is assigned, unlike Train.
    /// </summary>
    public SimStats Check { get; set; } = null!;
}

/// <summary>
///     Блок сводки отчёта: заголовок и строки в порядке вывода.
/// </summary>
public sealed record SimSummaryBlock(string Title, IReadOnlyList<string> Lines);
