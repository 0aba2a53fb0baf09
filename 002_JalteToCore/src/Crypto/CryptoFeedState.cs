using System.Globalization;

namespace JalteTo.Core.Crypto;

/// <summary>
/// The decision that must not flicker: which feed drives the dashboard right now.
/// <para>
/// <b>Sticky switch.</b> Coinbase missing <c>StallAfter</c> from the last good
/// sample drops the dashboard to the Alpaca backup — and once there, Coinbase's
/// return alone never flips it back. Only if Coinbase stays healthy for
/// <see cref="SwitchBackAfter"/> straight does the dashboard return to live. A
/// feed that flaps every few seconds would otherwise change every option price.
/// If no backup is reachable either, values hold over and the UI says so.
/// </para>
/// Pure state driven off a clock value: exhaustively testable, no timers inside.
/// </summary>
public sealed class CryptoFeedState
{
    /// <summary>How long the live feed must stay healthy before the dashboard leaves the backup again.</summary>
    public static readonly TimeSpan SwitchBackAfter = TimeSpan.FromSeconds(60);

    private DateTimeOffset? _started;
    /// <summary>
    /// Start of the current unbroken run of good primary samples; it is null after any failure.
    /// </summary>
    private DateTimeOffset? _primaryFreshSince;

    /// <summary>When each feed last answered with a good sample. Primary is Coinbase, backup Alpaca.</summary>
    public DateTimeOffset? LastPrimaryOk { get; private set; }
    public DateTimeOffset? LastBackupOk { get; private set; }

    /// <summary>When the current outage began (null while live).</summary>
    public DateTimeOffset? Since { get; private set; }

    /// <summary>The last failure text from the primary, for the status line.</summary>
    public string? LastError { get; private set; }

    public CryptoFeedMode Mode { get; private set; } = CryptoFeedMode.Live;

    /// <summary>How long without a good sample before the dashboard moves to the backup: 6 intervals, never under 2 minutes.</summary>
    public static TimeSpan StallAfter(int pollSeconds)
        => TimeSpan.FromSeconds(Math.Max(120, 6 * Math.Max(1, pollSeconds)));

    public void Reset()
    {
        Mode = CryptoFeedMode.Live;
        LastPrimaryOk = LastBackupOk = Since = null;
        LastError = null;
        _started = null;
        _primaryFreshSince = null;
    }

    /// <summary>A Coinbase sample came back; <paramref name="ok"/> false ends the current healthy streak.</summary>
    public void Primary(bool ok, DateTimeOffset now, string? error = null)
    {
        // The first call of any kind sets the reference time, so staleness is measured from
        // startup until a good sample arrives.
        _started ??= now;
        if (ok) { LastPrimaryOk = now; _primaryFreshSince ??= now; LastError = null; }
        else { _primaryFreshSince = null; LastError = error ?? LastError; }
    }

    /// <summary>An Alpaca sample came back.</summary>
    public void Backup(bool ok, DateTimeOffset now)
    {
        if (ok) LastBackupOk = now;
    }

    /// <summary>
    /// Which feed drives the dashboard at <paramref name="now"/>: live while
    /// Coinbase has answered within <see cref="StallAfter"/>, otherwise the
    /// backup while Alpaca answers within the same window (still flagged
    /// stalled), otherwise held over with nothing new. When the dashboard is on
    /// the backup it stays until live has been healthy for <see cref="SwitchBackAfter"/>.
    /// Only meaningful while crypto dashboard time is live; a paused dashboard
    /// calls <see cref="SetPaused"/> instead, and the next evaluation restarts
    /// the reference time.
    /// </summary>
    public CryptoFeedMode Evaluate(DateTimeOffset now, int pollSeconds, bool backupAllowed)
    {
        _started ??= now;
        TimeSpan stale = StallAfter(pollSeconds);
        // Before any good sample, the time since startup counts as the silence.
        bool primaryStale = now - (LastPrimaryOk is { } p && p > _started.Value ? p : _started.Value) > stale;
        switch (Mode)
        {
            case CryptoFeedMode.Off:
            case CryptoFeedMode.Paused:
                Mode = CryptoFeedMode.Live;
                // Leaving Paused or Off restarts the reference time, so the time spent paused is
                // not counted as an outage.
                _started = now;
                break;
            case CryptoFeedMode.Live:
                if (primaryStale)
                {
                    Since = now;
                    Mode = backupAllowed ? CryptoFeedMode.Backup : CryptoFeedMode.Stalled;
                    // The healthy streak restarts at the switch, so switching back needs a full
                    // SwitchBackAfter measured from after the outage began.
                    _primaryFreshSince = null;
                }
                break;
            case CryptoFeedMode.Backup or CryptoFeedMode.Stalled:
                if (_primaryFreshSince is { } since && now - since >= SwitchBackAfter)
                {
                    Mode = CryptoFeedMode.Live;
                    Since = null;
                    break;
                }
                // Sticky switch, deliberately: once on the backup, wait for Coinbase
                // to stay healthy for SwitchBackAfter before trusting it again.
                bool backupFresh = LastBackupOk is { } b && now - b <= stale;
                // Right after switching, Backup is kept for one stale window even before Alpaca
                // has answered. After that, a silent backup drops the mode to Stalled.
                Mode = backupAllowed && (backupFresh || (Mode == CryptoFeedMode.Backup && Since is { } s && now - s <= stale))
                    ? CryptoFeedMode.Backup : CryptoFeedMode.Stalled;
                break;
        }
        return Mode;
    }

    public bool OnBackup => Mode == CryptoFeedMode.Backup;
    public void SetPaused() => Mode = CryptoFeedMode.Paused;
    public void SetOff() => Mode = CryptoFeedMode.Off;

    internal static string Clock(DateTimeOffset t) => t.ToLocalTime().ToString("h:mm:ss tt", CultureInfo.InvariantCulture);

    /// <summary>The one-line Live/Backup/Stalled summary for the sessions list and the crypto panel.</summary>
    public string Describe(DateTimeOffset? lastUpdate) => Mode switch
    {
        CryptoFeedMode.Live => "Coinbase · live" + (lastUpdate is { } u ? " · " + Clock(u) : ""),
        CryptoFeedMode.Backup => "Backup prices · volume paused" + (Since is { } s ? " · Coinbase not responding since " + Clock(s) : ""),
        CryptoFeedMode.Stalled => "No crypto prices" + (Since is { } s ? " since " + Clock(s) : "") + (LastError is not null ? " · " + LastError : ""),
        CryptoFeedMode.Paused => "Paused (outside crypto hours)",
        _ => "Off"
    };
}
