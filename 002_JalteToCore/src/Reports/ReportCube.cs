namespace JalteTo.Core.Reports;

public sealed record ReportCube(string Id, string Name, string Glyph)
{
	/// <summary>
	/// Optional tags default to empty strings, never null.
	/// </summary>
	public string	Market		{ get; init; } = "";
	public string	Direction	{ get; init; } = "";
	public string	Top			{ get; init; } = "";
	public string	Cycle		{ get; init; } = "";
}

/// <summary>
/// One setup's scoreboard row: how many times it fired, how many resolved,
/// and how those resolved calls ended.
/// </summary>
public sealed record SetupStat(
	string Name, string Glyph,
	int Fired, int Resolved, int Hits, int Misses, int Expired, int Open,
	int RightWay, int NearMiss, int Stops, decimal AvgMove, string Target, string Verdict,
	int ExpUp = 0, int ExpDown = 0)
{
	public int		Scored				=> Hits + Misses;
	/// <summary>
	/// Only hits and misses form the base, so expiries are left out; zero scored yields 0 rather
	/// than dividing by zero.
	/// </summary>
	public decimal	HitRate				=> Scored == 0 ? 0 : (decimal) Hits / Scored * 100m;
	public decimal	RightRate			=> Resolved == 0 ? 0 : (decimal) RightWay / Resolved * 100m;
	/// <summary>
	/// Uses all resolved calls as the base, so expiries, stops and other non-scored outcomes count
	/// against it. Example: 6 hits with 10 resolved gives 60, while HitRate with 6 hits and 2
	/// misses gives 75.
	/// </summary>
	public decimal	TargetRate			=> Resolved == 0 ? 0 : (decimal) Hits / Resolved * 100m;
	/// <summary>
	/// Right-way = Hits + ExpUp (calls that expired in direction).
	/// </summary>
	public decimal	DirectionRate		=> Resolved == 0 ? 0 : (decimal) (Hits + ExpUp) / Resolved * 100m;
}
