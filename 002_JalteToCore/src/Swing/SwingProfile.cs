namespace JalteTo.Core.Swing;

/// <summary>When the trigger applies.</summary>
public enum SwingApplies { Both, Crypto, Stocks }

/// <summary>How stages count toward TOTAL.</summary>
public enum SwingCounting { Together, Accumulate }

public enum SwingDirection { Up, Down }

/// <summary>
/// Done follows L3, so phases move forward in declared order.
/// </summary>
public enum SwingPhase { L1, L2, L3, Done }

/// <summary>
/// Wait is the default value, so a status that is never set reads as Wait.
/// </summary>
public enum SwingStatus { Wait, Pin, Hit, Miss, TimedOut, Expired, Unknown, Dismissed }

public enum SwingStopStyle { Fixed, Trail }
public enum SwingTargetMode { Atr, Pct }

/// <summary>Chart timeframe for swing mode.</summary>
public enum SwingTf { H1, H4, D1 }
