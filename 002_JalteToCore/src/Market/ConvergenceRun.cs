using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

// 수렴 런 — L1→L2→L3 큐브의 한 사이클.

namespace JalteTo.Core.Market;

public sealed class ConvergenceRun
{
    /// <summary>L1→L3 직진입으로 보는 윈도(초).</summary>
    public const int CascadeSeconds = 60;

    /// <summary>L1 뒤 CascadeSeconds 안에 L3가 들어왔는지.</summary>
    public static bool Cascade(System.DateTimeOffset? l1, System.DateTimeOffset? l3) =>
        l1 is { } a && l3 is { } b && b >= a && (b - a).TotalSeconds < CascadeSeconds;
    /// <summary>현재 단계(L1/L2/L3).</summary>
    public ConvergencePhase Phase { get; set; } = ConvergencePhase.L1;
    /// <summary>진행 상태.</summary>
    public ConvergenceStatus Status { get; set; } = ConvergenceStatus.Wait;
    /// <summary>L1 시각.</summary>
    public System.DateTimeOffset? L1At { get; set; }
    public System.Collections.Generic.List<ConvergenceMark> Marks { get; } = new();
    /// <summary>set별 최초 완성 시각(set→At).</summary>
    public System.Collections.Generic.Dictionary<int, System.DateTimeOffset> SetMet { get; } = new();
    /// <summary>누적 집합(set→등장 신호-ID).</summary>
    public System.Collections.Generic.Dictionary<int, System.Collections.Generic.HashSet<string>> Seen { get; } = new();
    /// <summary>직전 봉 집합.</summary>
    public System.Collections.Generic.IReadOnlySet<string> LastSignals { get; set; } = new System.Collections.Generic.HashSet<string>();
    public int Step { get; set; }
    public System.DateTimeOffset? ExpiredAt { get; set; }
    public decimal? TriggerPrice { get; set; }
    public System.DateTimeOffset? TriggerAt { get; set; }
    public decimal? Target { get; set; }
    public decimal? Target2 { get; set; }
    public decimal? FailPrice { get; set; }
    public System.DateTimeOffset? Deadline { get; set; }
    public System.DateTimeOffset? ResultAt { get; set; }
    public decimal? MovePct { get; set; }
    public decimal? LastPrice { get; set; }
    public string Market { get; set; }
    public int? Cycle { get; set; }
    public bool? CycleAgainst { get; set; }
    public string Ticker { get; init; } = "";
    public string CubeId { get; init; } = "";

    /// <summary>L1→L3 왕복 시간. L1 또는 L3 시각이 없으면 null.</summary>
    [JsonIgnore]
    public System.TimeSpan? L1ToL3 { get {
        // Prefers the stored L1 time and falls back to the first L1 mark, so runs saved without
        // L1At still yield an interval.
        var a = L1At ?? this.Marks.FirstOrDefault(m => m.Level == "L1")?.At;
        // Uses the last L3 mark, not the first, when no trigger time is stored.
        var b = TriggerAt ?? this.Marks.LastOrDefault(m => m.Level == "L3")?.At;
        // A negative interval (L3 before L1) is reported as null, not as a negative span.
        return a is { } x && b is { } y && y >= x ? y - x : null;
    } }

    /// <summary>L1→L3가 CascadeSeconds 안이면 직진입.</summary>
    [JsonIgnore]
    public bool IsCascade => this.L1ToL3 is { } d && d.TotalSeconds < CascadeSeconds;
    /// <summary>판독 완료/실패/만료 여부.</summary>
    public bool IsResult => Status is ConvergenceStatus.Hit or ConvergenceStatus.Miss or ConvergenceStatus.TimedOut;

    /// <summary>결과 시각이 마감 이후인 런을 재확인한다. 트리거·실패가·폭이 하나라도 없으면 의심으로 본다.
    /// 그 외에는 트리거×(1+폭%)를 실패가와 비교한다 — 목표가 없거나 트리거 이상이면 상승(`> 실패가`),
    /// 아니면 하락(`< 실패가`).</summary>
    public static bool LooksTimedOut(System.DateTimeOffset? resultAt, System.DateTimeOffset? deadline,
        decimal? trigger, decimal? target, decimal? fail, decimal? movePct)
    {
        // Returns false while there is no result time, no deadline, or the result came before the
        // deadline; a result exactly at the deadline is still checked.
        if (resultAt is not { } r || deadline is not { } d || r < d) return false;
        // A missing fail price, trigger or move percent, or a trigger of zero or below, counts as
        // suspect rather than being skipped.
        if (fail is not { } f || trigger is not { } t || t <= 0m || movePct is not { } w) return true;
        var implied = t * (1m + w / 100m);
        decimal? tgt = target;
        // Example: trigger 100, move 2% gives implied 102; with no target or a target of at least
        // 100 it is suspect when 102 exceeds the fail price, otherwise when it is below.
        return tgt is not { } g || g >= t ? implied > f : implied < f;
    }
    /// <summary>L1·Wait 초기 상태를 벗어났는지.</summary>
    public bool Started => Phase != ConvergencePhase.L1 || Status != ConvergenceStatus.Wait;

    /// <summary>L1 회귀점. 티커·큐브는 유지, 진행 상태·시각·가격·마크는 비운다.</summary>
    public void Reset()
    {
        this.Phase = ConvergencePhase.L1;
        this.Status = ConvergenceStatus.Wait;
        this.L1At = null;
        this.Step = 0;
        this.SetMet.Clear();
        this.Seen.Clear();
        this.TriggerPrice = null;
        this.TriggerAt = null;
        this.FailPrice = this.Target2 = this.Target = null;
        this.ResultAt = this.Deadline = null;
        this.MovePct = null;
        this.ExpiredAt = null;
        this.Market = null;
        this.Cycle = null;
        this.CycleAgainst = null;
        // Ticker and CubeId are init-only and stay unchanged; LastSignals and LastPrice are not
        // cleared here.
        this.Marks.Clear();
    }

    /// <summary>저장된 시각(L1At·SetMet·TriggerAt)에서 빠진 마크를 재구성한다.
    /// set 별 최초 완성(SetMet) 시각 → L2 마크. 과거 시각을 그대로 쓴다.</summary>
    public void BackfillMarks(ConvergenceCube cube)
    {
        if (this.L1At is { } l1 && this.Marks.All(m => m.Level != "L1"))
            this.Marks.Add(new ConvergenceMark { Level = "L1", At = l1, Met = cube.Top is not null ? new List<string> { cube.Top } : new(), Reconstructed = true });
        var n = 0;
        // Sets are numbered by first completion time, so the L2 label suffix follows time order,
        // not set number.
        foreach (var (set, at) in this.SetMet.OrderBy(p => p.Value))
        {
            n++;
            // The counter still advances for sets that already have a mark, keeping labels stable
            // for the sets that are added.
            if (!this.Marks.Any(m => m.Set == set))
                this.Marks.Add(new ConvergenceMark { Level = "L2·" + n, Set = set, At = at, Reconstructed = true });
        }
        if (this.TriggerAt is { } t3 && this.Marks.All(m => m.Level != "L3"))
            this.Marks.Add(new ConvergenceMark { Level = "L3", At = t3, Price = this.TriggerPrice, Met = cube.Bottom is not null ? new List<string> { cube.Bottom } : new(), Reconstructed = true });
        // On equal times, L1 sorts before L2 and L2 before L3.
        static int Rank(ConvergenceMark m) => m.Level == "L1" ? 0 : m.Level == "L3" ? 2 : 1;
        var sorted = this.Marks.OrderBy(m => m.At).ThenBy(Rank).ToList();
        // Rebuilt in place because Marks has no setter.
        this.Marks.Clear();
        this.Marks.AddRange(sorted);
    }
}
