using System;
using System.Collections.Generic;
using JalteTo.Core.Market;

namespace JalteTo.App.Dashboard;

/// <summary>
/// Backup prices while the chosen quote feed is stalled. On a stall (and with the backup turned
/// on) the board polls the backup feed; every <see cref="ProbeEvery"/> it probes the primary, and
/// once the primary has sent new prices for <see cref="RecoverAfter"/> it switches back. A backup
/// that sends no new prices for <see cref="BackupStallAfter"/> counts as failed too.
/// </summary>
public sealed class FeedFailover
{
    public static readonly TimeSpan ProbeEvery = TimeSpan.FromSeconds(30);
    public static readonly TimeSpan RecoverAfter = TimeSpan.FromMinutes(1);
    public static readonly TimeSpan BackupStallAfter = TimeSpan.FromMinutes(2);

    /// <summary>Backup candidates in the board's own feed order; Yahoo needs no key and is the last resort.</summary>
    private static readonly string[] Feeds = ["Alpaca", "Tiingo", "Tradier", "FMP"];

    private readonly Dictionary<string, decimal> _backupPrices = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, decimal> _probePrices = new(StringComparer.OrdinalIgnoreCase);
    private DateTimeOffset? _backupNewest, _probeNewest;

    /// <summary>Backup on stall (Settings → Data feeds).</summary>
    public bool Enabled { get; private set; }
    public string? Primary { get; private set; }
    public string? Backup { get; private set; }
    public bool OnBackup { get; private set; }

    /// <summary>When the board went onto the backup.</summary>
    public DateTimeOffset? SwitchedAt { get; private set; }
    public DateTimeOffset? BackupLastFreshAt { get; private set; }
    public DateTimeOffset? LastProbeAt { get; private set; }

    /// <summary>Since when the primary's probes have kept bringing new prices; null while they don't.</summary>
    public DateTimeOffset? PrimaryHealthySince { get; private set; }

    /// <summary>The first other feed with its keys saved, else Yahoo (built in, no key).</summary>
    public static string ChooseBackup(string primary, Func<string, bool> hasKeys)
    {
        foreach (var f in Feeds)
            if (!string.Equals(f, primary, StringComparison.OrdinalIgnoreCase) && hasKeys(f)) return f;
        return "Yahoo";
    }

    /// <summary>Take the current settings. A new primary or backup starts the price memory over.</summary>
    public void Configure(bool enabled, string? primary, string? backup)
    {
        Enabled = enabled;
        if (!string.Equals(primary, Primary, StringComparison.OrdinalIgnoreCase)) { ClearProbe(); _probePrices.Clear(); _probeNewest = null; }
        if (!string.Equals(backup, Backup, StringComparison.OrdinalIgnoreCase)) { _backupPrices.Clear(); _backupNewest = null; BackupLastFreshAt = null; }
        Primary = primary;
        Backup = backup;
    }

    /// <summary>Once per health tick: go onto the backup on a stall; come back once the primary has
    /// been fresh for a minute, or when the backup is turned off or gone.</summary>
    public FailoverChange Update(DateTimeOffset now, bool primaryStalled)
    {
        bool usable = Enabled && Backup is { Length: > 0 } && Primary is { Length: > 0 }
                      && !string.Equals(Backup, Primary, StringComparison.OrdinalIgnoreCase);
        if (!OnBackup)
        {
            if (!usable || !primaryStalled) return FailoverChange.None;
            OnBackup = true;
            SwitchedAt = now;
            BackupLastFreshAt = null;
            ClearProbe();
            return FailoverChange.ToBackup;
        }
        if (!usable || PrimaryHealthySince is { } since && now - since >= RecoverAfter) return Stop();
        return FailoverChange.None;
    }

    /// <summary>Polling is off: leave the backup. ToPrimary when the board was on it.</summary>
    public FailoverChange Stop()
    {
        if (!OnBackup) return FailoverChange.None;
        OnBackup = false;
        SwitchedAt = null;
        ClearProbe();
        return FailoverChange.ToPrimary;
    }

    /// <summary>One backup poll. True when it brought new prices.</summary>
    public bool RecordBackup(DateTimeOffset now, IReadOnlyDictionary<string, LiveQuote> live, bool failed)
    {
        if (failed || !Fresh(live, _backupPrices, ref _backupNewest)) return false;
        BackupLastFreshAt = now;
        return true;
    }

    /// <summary>Time to test the primary again (only while on the backup).</summary>
    public bool ShouldProbePrimary(DateTimeOffset now) => OnBackup && (LastProbeAt is not { } at || now - at >= ProbeEvery);

    /// <summary>One probe of the primary. True when it brought new prices; a miss or the same prices
    /// restart the minute of freshness.</summary>
    public bool RecordProbe(DateTimeOffset now, IReadOnlyDictionary<string, LiveQuote> probe, bool missed)
    {
        LastProbeAt = now;
        var fresh = !missed && Fresh(probe, _probePrices, ref _probeNewest);
        PrimaryHealthySince = fresh ? PrimaryHealthySince ?? now : null;
        return fresh;
    }

    /// <summary>On the backup, and the backup itself has brought nothing new for too long.</summary>
    public bool BackupFailed(DateTimeOffset now) => OnBackup && now - (BackupLastFreshAt ?? SwitchedAt ?? now) > BackupStallAfter;

    /// <summary>On the backup and it is sending new prices right now.</summary>
    public bool BackupDelivering(DateTimeOffset now) => OnBackup && BackupLastFreshAt is not null && !BackupFailed(now);

    private void ClearProbe()
    {
        LastProbeAt = null;
        PrimaryHealthySince = null;
    }

    /// <summary>New prices: a quote time later than any seen before, or a price that moved since the
    /// last answer (the same test FeedHealth uses). The memory keeps the newest positive prices.</summary>
    private static bool Fresh(IReadOnlyDictionary<string, LiveQuote> got, Dictionary<string, decimal> prev, ref DateTimeOffset? newest)
    {
        bool moved = false;
        foreach (var (symbol, q) in got)
        {
            if (q.PriceAt is { } at && (newest is not { } n || at > n)) { newest = at; moved = true; }
            if (q.Price <= 0) continue;
            if (!prev.TryGetValue(symbol, out var old) || old != q.Price) moved = true;
            prev[symbol] = q.Price;
        }
        return moved;
    }
}
