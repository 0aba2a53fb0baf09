namespace JalteTo.Core.Crypto;

/// <summary>
/// Backup means a secondary source is feeding; Stalled means no fresh data.
/// </summary>
public enum CryptoFeedMode
{
    Off,
    Live,
    Backup,
    Stalled,
    Paused,

    // Other names the app uses for the same modes: Coinbase is the live primary feed, the backup
    // prices come from the backup client, and a feed with no prices is stalled.
    Primary = Live,
    Coinbase = Live,
    BackupPrices = Backup,
    Binance = Backup,
    NoPrices = Stalled,
    Waiting = Paused,
    Btc = Paused,
}
