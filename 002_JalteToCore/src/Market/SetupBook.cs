using System.Text.Json;
using System.Text.Json.Serialization;

namespace JalteTo.Core.Market;

/// The editable list of SETUPS and the study window's settings, saved to
/// setups.json in the data folder (survives restarts). A setup is a named, pickable
/// rule the user can use, change and switch off in the study window.
public sealed class SetupBook
{
    public const int MaxSetups = 50;
    /// The virtual filter id that shows every setup.
    public const string AllId = "all";

    /// Report table size options; 0 = ALL (every matching row).
    public static readonly int[] DisplayRowOptions = [25, 50, 100, 250, 0];
    /// Per-setup minute cooldown options (0 = off).
    public static readonly int[] CooldownOptions = [0, 15, 30, 45, 60, 90, 120];

    /// <summary>
    /// String enums are written in camelCase and the final true also lets integer enum values read
    /// from the file.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase, true) }
    };

    public List<SetupDefinition> Setups { get; set; } = [];
    /// Which setup the list shows ("all" = every setup).
    public string FilterId { get; set; } = AllId;
    /// How many rows the report table shows (25/50/100/250/all).
    public int DisplayRows { get; set; } = 50;
    /// Report view: "all" | "active" (still in play) | "resolved" (hit/miss/expired).
    public string DisplayStatus { get; set; } = "all";
    /// Study window start time (HH:mm).
    public string StartTime { get; set; } = "10:15";
    /// Study window stop time (HH:mm).
    public string StopTime { get; set; } = "15:30";
    /// Log events during the pre-start window.
    public bool LogPreStart { get; set; } = true;
    /// <summary>
    /// Never read in this file.
    /// </summary>
    public bool OverrideStartTimes { get; set; }
    /// When true, the loaded study rules and thresholds are locked against editing.
    public bool Locked { get; set; }
    /// Default minute cooldown, used by setups that don't set their own.
    public int CooldownMinutes { get; set; } = 30;

    /// How many setups are switched on.
    public int ActiveCount => Setups.Count(s => s.Active);

    /// The setup's own cooldown, else the default one (never below 0).
    public int CooldownFor(SetupDefinition setup) => Math.Max(0, setup.CooldownMinutes ?? CooldownMinutes);

    public static string FilePath(string dataRoot) => Path.Combine(dataRoot, "setups.json");

    public static SetupBook Load(string dataRoot)
    {
        var path = FilePath(dataRoot);
        // No file yet means a default book; nothing is written until Save is called.
        if (!File.Exists(path)) return new SetupBook();
        // A file holding the JSON literal null yields a fresh default book rather than a null.
        var book = JsonSerializer.Deserialize<SetupBook>(File.ReadAllText(path), Json) ?? new SetupBook();
        foreach (var s in book.Setups)
        {
            // Loaded values are normalized and CycleMin clamped to 0..100, so a hand-edited file
            // cannot carry out-of-range values into matching.
            s.Market = MarketMood.Normalize(s.Market);
            s.Cycle = CycleBoard.Normalize(s.Cycle);
            s.CycleMin = Math.Clamp(s.CycleMin, 0, 100);
        }
        return book;
    }

    public void Save(string dataRoot)
    {
        // Creates the data folder on first save; the whole file is rewritten each time.
        Directory.CreateDirectory(dataRoot);
        File.WriteAllText(FilePath(dataRoot), JsonSerializer.Serialize(this, Json));
    }

    public SetupDefinition Add(string name, bool active = true)
    {
        // The cap is enforced only here; a loaded file with more than MaxSetups entries is kept as
        // is.
        if (Setups.Count >= MaxSetups) throw new InvalidOperationException($"At most {MaxSetups} setups.");
        var s = new SetupDefinition
        {
            Name = string.IsNullOrWhiteSpace(name) ? $"Setup {Setups.Count + 1}" : name.Trim(),
            Glyph = "\U0001F3AF", Color = "#FFD700", Active = active
        };
        Setups.Add(s);
        return s;
    }

    public void Remove(string id)
    {
        // Ids compare case-insensitively here and for the filter, so every setup whose id matches
        // is removed.
        Setups.RemoveAll(s => string.Equals(s.Id, id, StringComparison.OrdinalIgnoreCase));
        // A filter pointing at the removed setup falls back to showing every setup.
        if (string.Equals(FilterId, id, StringComparison.OrdinalIgnoreCase)) FilterId = AllId;
    }

    /// A ticker qualifies when its active set holds ALL of the setup's
    /// conditions — no conditions ⇒ never.
    public static bool Matches(SetupDefinition setup, IReadOnlySet<string> active)
        => setup.Conditions.Count > 0 && setup.Conditions.All(active.Contains);
}

/// A setup actually fired on a ticker — one row in the saved setup report.
/// States: Active → Hit (target crossed) | Miss (fail crossed) | Expired.
public sealed class SetupHit
{
    // --- identity ---------------------------------------------------------
    public string RowId { get; init; } = Guid.NewGuid().ToString("N");
    public string SetupId { get; init; } = "";
    public string SetupName { get; init; } = "";
    public string Glyph { get; init; }
    public string Color { get; init; }
    public string Ticker { get; init; } = "";
    /// Snapshot tags at firing time.
    public string Tags { get; set; } = "";

    // --- the live plan read ----------------------------------------------
    public decimal? TriggerPrice { get; init; }
    public DateTimeOffset TriggeredAt { get; init; }
    public SetupDirection Direction { get; init; }
    public decimal ExpectedMovePct { get; init; }
    public SetupEvalPeriod EvaluationPeriod { get; init; } = SetupEvalPeriod.Hour1;
    public decimal? TargetAbove { get; init; }
    public decimal? TargetBelow { get; init; }
    public decimal? FailPrice { get; init; }
    public DateTimeOffset Deadline { get; init; }
    public string ThresholdsUsed { get; init; } = "defaults";

    public bool PreStart { get; init; }
    public bool Demo { get; init; }
    /// Market mood at firing (nullable for old rows).
    public string? Market { get; init; }
    /// The ticker's cycle at firing (nullable for old rows).
    public int? Cycle { get; init; }
    public bool? CycleAgainst { get; init; }

    // --- resolution (mutates in place, like a saved report column) --------
    public SetupStatus Status { get; private set; } = SetupStatus.Active;
    public decimal? CurrentPrice { get; private set; }
    public decimal? RealizedPct { get; private set; }
    public DateTimeOffset? ResolvedAt { get; private set; }
    public bool StoppedOut { get; private set; }
    public bool IsFrozen => Status != SetupStatus.Active;

    // --- post-resolution best/max-move + long watch -----------------------
    /// Best move on the SETUP'S side since firing (≥ 0), widening after a hit
    /// until the deadline — how big a wave the hit had.
    public decimal? BestPct { get; private set; }
    /// The best side move tracked until the longer deadline (≥ 0, monotonic).
    public decimal? LongBestPct { get; private set; }
    public DateTimeOffset? LongDeadline { get; init; }
    /// The watch has ended (recorded on the row, survives restarts).
    public bool WatchDone { get; private set; }

    /// Favorable move tracking for long-horizon capture analysis. This is
    /// display-only and deliberately does not participate in hit/miss grading.
    private decimal? DirMovePct(decimal p)
    {
        // With no usable trigger price there is no move to measure, so nothing is tracked.
        if (SetupEvaluation.MovePct(TriggerPrice, p) is not decimal m) return null;
        return Direction switch
        {
            SetupDirection.Neutral => Math.Abs(m),
            SetupDirection.Down => -m, // favorable = price falling
            _ => m                     // Up: favorable = price rising
        };
    }

    /// The fail level crossed against the setup's direction.
    private bool CrossedFail(decimal p) => FailPrice is decimal fl
        && ((Direction == SetupDirection.Up && p <= fl) || (Direction == SetupDirection.Down && p >= fl));

    /// Track running bests; true when either changed (worth persisting).
    private bool Track(decimal p, DateTimeOffset now, bool inWindow)
    {
        if (DirMovePct(p) is not decimal m) return false;
        var changed = false;
        // Only a strictly larger move counts, so an equal price does not mark the row as changed.
        if (inWindow && (BestPct is not decimal b || m > b)) { BestPct = m; changed = true; }
        if (LongDeadline is DateTimeOffset ld && now < ld
            && (LongBestPct is not decimal lb || m > lb)) { LongBestPct = m; changed = true; }
        return changed;
    }

    /// Drive a FROZEN hit's post-resolution tracking. True → watch just ended this call.
    public bool Watch(decimal? price, DateTimeOffset now)
    {
        // Demo rows and rows still active are never watched; WatchDone makes later calls no-ops so
        // the end is reported only once.
        if (!IsFrozen || WatchDone || Demo) return false;
        // A Miss ends the watch at once; a Hit or Expired row keeps watching until the long
        // deadline, or the normal deadline when there is no long one.
        if (Status == SetupStatus.Miss || now >= (LongDeadline ?? Deadline))
        {
            WatchDone = true;
            return true;
        }
        if (price is not decimal p || p <= 0) return false;
        // Once price crosses back through the fail level after resolution, the favourable-move
        // watch stops for good, even before the long deadline.
        if (CrossedFail(p)) { WatchDone = true; return true; }
        // BestPct only widens for a Hit still inside its own deadline; LongBestPct keeps widening
        // for any frozen row until LongDeadline.
        return Track(p, now, Status == SetupStatus.Hit && now < Deadline);
    }

    /// The frozen read: the realized price (null while still active).
    public decimal? RealizedPrice => IsFrozen ? CurrentPrice : null;
    /// <summary>
    /// One key per setup and ticker pair, so repeated firings of the same setup on a ticker share
    /// it.
    /// </summary>
    public string Key => $"{SetupId}|{Ticker}";

    // --- live evaluation --------------------------------------------------

    /// Re-evaluate against the live mid. REFUSES (no-op) once frozen, so a
    /// completed read can never flip slightly later; at/after the deadline an
    /// uncrossed setup expires.
    public void Evaluate(decimal? price, DateTimeOffset now)
    {
        // Order matters: the frozen check comes first so a saved Hit, Miss or Expired can never be
        // re-graded by a later price.
        if (IsFrozen) return;
        // The deadline is checked before the price, so a missing or zero price at or after the
        // deadline still expires the row.
        if (now >= Deadline)
        {
            // Expiry records the deadline itself as the resolution time, not the moment of the
            // call, which IsOldTimeout relies on when reading rows back.
            Resolve(SetupStatus.Expired, Deadline);
            return;
        }
        // Null, zero or negative prices leave every field untouched rather than grading against a
        // bad quote.
        if (price is not decimal p || p <= 0) return;

        CurrentPrice = p;
        RealizedPct = SetupEvaluation.MovePct(TriggerPrice, p);
        Track(p, now, true);

        // The target test runs before the fail test, so a price that crosses both on the same tick
        // counts as a Hit.
        if (TargetAbove is decimal ta && p >= ta || TargetBelow is decimal tb && p <= tb)
        {
            Resolve(SetupStatus.Hit, now);
            return;
        }
        // Neutral setups never stop out here; only Up and Down compare against the fail level.
        if (FailPrice is decimal fl && ((Direction == SetupDirection.Up && p <= fl)
                                        || (Direction == SetupDirection.Down && p >= fl)))
        {
            StoppedOut = true;
            Resolve(SetupStatus.Miss, now);
        }
    }

    private void Resolve(SetupStatus status, DateTimeOffset at)
    {
        Status = status;
        ResolvedAt = at;
    }

    /// Rebuild a hit from its saved scoreboard row so it keeps resolving after a
    /// restart.
    public static SetupHit Restore(SetupHitRecord r)
    {
        var h = new SetupHit
        {
            RowId = string.IsNullOrWhiteSpace(r.RowId) ? Guid.NewGuid().ToString("N") : r.RowId,
            SetupId = r.SetupId, SetupName = r.SetupName, Glyph = r.Glyph, Color = r.Color,
            Ticker = r.Ticker, Tags = r.Tags ?? "",
            TriggerPrice = r.TriggerPrice, TriggeredAt = r.TriggeredAt, Direction = r.Direction,
            ExpectedMovePct = r.ExpectedMovePct, EvaluationPeriod = r.EvaluationPeriod,
            TargetAbove = r.TargetAbove, TargetBelow = r.TargetBelow, FailPrice = r.FailPrice,
            Deadline = r.Deadline, ThresholdsUsed = r.ThresholdsUsed ?? "defaults",
            PreStart = r.PreStart, Demo = r.Demo, LongDeadline = r.LongDeadline,
            Market = string.IsNullOrWhiteSpace(r.Market) ? null : r.Market,
            Cycle = r.Cycle, CycleAgainst = r.CycleAgainst
        };
        h.BestPct = r.BestPct;
        h.LongBestPct = r.LongBestPct;
        h.WatchDone = r.WatchDone;
        // ParseStatus may report an old stopped-out status; that flag is merged with the saved one
        // so neither source loses it.
        h.Status = ParseStatus(r.Status, r.ResolvedAt, out var oldStoppedOut);
        h.StoppedOut = r.StoppedOut || oldStoppedOut;
        // Older deadline expirations could be saved as miss; turn those back into expired.
        if (IsOldTimeout(h.Status, h.StoppedOut, r.ResolvedAt, r.Deadline))
            h.Status = SetupStatus.Expired;
        h.CurrentPrice = r.CurrentPrice;
        h.RealizedPct = r.RealizedPct;
        h.ResolvedAt = r.ResolvedAt;
        return h;
    }

    /// <summary>
    /// Status is stored lowercased; ParseStatus reads it back case-insensitively.
    /// </summary>
    public SetupHitRecord ToRecord() => new()
    {
        RowId = RowId, SetupId = SetupId, SetupName = SetupName, Glyph = Glyph, Color = Color,
        Ticker = Ticker, Tags = Tags, TriggerPrice = TriggerPrice, TriggeredAt = TriggeredAt,
        Direction = Direction, ExpectedMovePct = ExpectedMovePct, EvaluationPeriod = EvaluationPeriod,
        TargetAbove = TargetAbove, TargetBelow = TargetBelow, FailPrice = FailPrice,
        Deadline = Deadline, ThresholdsUsed = ThresholdsUsed,
        Status = EnumNames.Canon(Status), StoppedOut = StoppedOut,
        CurrentPrice = CurrentPrice, RealizedPct = RealizedPct, ResolvedAt = ResolvedAt,
        PreStart = PreStart, Demo = Demo, BestPct = BestPct, LongBestPct = LongBestPct,
        LongDeadline = LongDeadline, WatchDone = WatchDone,
        Market = Market, Cycle = Cycle, CycleAgainst = CycleAgainst
    };

    /// A miss without a stop-out that was resolved at or after the deadline was
    /// the old timeout and counts as expired; any earlier resolution is genuine.
    public static bool IsOldTimeout(SetupStatus status, bool stoppedOut,
        DateTimeOffset? resolvedAt, DateTimeOffset deadline)
        => status == SetupStatus.Miss && !stoppedOut && resolvedAt is DateTimeOffset at && at >= deadline;

    private static SetupStatus ParseStatus(string? s, DateTimeOffset? resolvedAt, out bool stoppedOut)
    {
        // "failed" was the older status — now a stopped-out miss.
        stoppedOut = string.Equals(s, "failed", StringComparison.OrdinalIgnoreCase);
        if (stoppedOut) return SetupStatus.Miss;
        if (Enum.TryParse<SetupStatus>(s, ignoreCase: true, out var v)) return v;
        // Unknown/corrupt status with a resolution instant is treated as miss.
        return resolvedAt is not null ? SetupStatus.Miss : SetupStatus.Active;
    }

    public static SetupHit Create(
        SetupDefinition setup,
        string ticker,
        decimal? triggerPrice,
        DateTimeOffset now,
        DateTimeOffset sessionClose,
        string tags,
        bool preStart = false)
    {
        decimal? above = null, below = null, fail = null;
        // Without a positive trigger price there are no targets and no fail level, so such a row
        // can only expire at its deadline.
        if (triggerPrice is decimal t and > 0)
        {
            (above, below) = SetupTarget.Compute(t, setup.Direction, setup.ExpectedMovePct);
            fail = SetupEvaluation.FailurePrice(t, setup.Direction, setup.FailurePct);
        }
        var h = new SetupHit
        {
            SetupId = setup.Id,
            SetupName = setup.Name,
            Glyph = setup.Glyph,
            Color = setup.Color,
            Ticker = ticker,
            Tags = tags,
            TriggerPrice = triggerPrice,
            TriggeredAt = now,
            Direction = setup.Direction,
            ExpectedMovePct = setup.ExpectedMovePct,
            EvaluationPeriod = setup.EvaluationPeriod,
            TargetAbove = above,
            TargetBelow = below,
            FailPrice = fail,
            Deadline = SetupEvaluation.Deadline(now, setup.EvaluationPeriod, sessionClose),
            LongDeadline = LongerDeadline(now, setup.EvaluationPeriod, sessionClose),
            ThresholdsUsed = Settings.Thresholds.Current.Describe(),
            PreStart = preStart,
            Market = MarketMood.Direction,
            Cycle = CycleBoard.ScoreFor(ticker, Dir(setup.Direction)),
            CycleAgainst = CycleBoard.AgainstFor(ticker, Dir(setup.Direction)),
            CurrentPrice = triggerPrice,
            RealizedPct = triggerPrice is decimal tp && tp > 0 ? 0m : null
        };
        // Starts BestPct at 0 when priced (null otherwise) so the first Track compares against the
        // firing price.
        h.BestPct = h.RealizedPct; // fired at 0 → the post-hit max starts here
        return h;
    }

    public static int Dir(SetupDirection d) => d switch
    {
        SetupDirection.Down => -1,
        SetupDirection.Up => 1,
        _ => 0
    };

    /// A longer watch for the same setup, used by analytics/capture measurement.
    public static DateTimeOffset? LongerDeadline(
        DateTimeOffset now, SetupEvalPeriod period, DateTimeOffset sessionClose)
    {
        if (SetupEvaluation.Longer(period) is not SetupEvalPeriod longer) return null;
        // The long deadline is dropped when it does not fall strictly after the normal one, e.g.
        // when both periods are cut off by the same session close.
        var d = SetupEvaluation.Deadline(now, period, sessionClose);
        var ld = SetupEvaluation.Deadline(now, longer, sessionClose);
        return ld > d ? ld : null;
    }

}
