// 수렴 이벤트 로그 — 상태머신 전이의 비판단적 레코드.

namespace JalteTo.Core.Market;

/// <summary>수렴 이벤트 로그 한 항목: 상태 전이의 비판단적 레코드.</summary>
public sealed record ConvergenceEvent(System.DateTimeOffset At, string Ticker, string Cube, string Kind, string Text);
