namespace JalteTo.Core.Swing;

/// <summary>When the trigger applies.</summary>
public enum SwingApplies { Both, Crypto, Stocks, CryptoOnly = Crypto, StocksOnly = Stocks }

/// <summary>How stages count toward TOTAL.</summary>
public enum SwingCounting { Together, Accumulate, Cumulative = Accumulate }

public enum SwingDirection { Up, Down }

/// <summary>
/// Done follows L3, so phases move forward in declared order.
/// </summary>
public enum SwingPhase { L1, L2, L3, Done, Idle = L1, BuildingLevel2 = L2, BuildingLevel3 = L3, StrikeWindow = Done }

/// <summary>
/// Wait is the default value, so a status that is never set reads as Wait.
/// </summary>
public enum SwingStatus
{
    Wait, Pin, Hit, Miss, TimedOut, Expired, Unknown, Dismissed,
    // The names the App's views use for the same states.
    Building = Wait, Pinned = Pin, Open = Pin, TargetHit = Hit, SlotHit = Hit, Missed = Miss,
    Ended = TimedOut, Exp = TimedOut, NotApplicable = Unknown,
}

public enum SwingStopStyle { Fixed, Trail, Trailing = Trail }
public enum SwingTargetMode { Atr, Pct, Percent = Pct }

/// <summary>Chart timeframe for swing mode.</summary>
public enum SwingTf { H1, H4, D1 }
