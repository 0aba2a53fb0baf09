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
}
