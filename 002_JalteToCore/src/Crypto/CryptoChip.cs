namespace JalteTo.Core.Crypto;

/// <summary>A pair header chip: the painted name and its hover text.</summary>
public sealed record CryptoChip(string Id, string Fill, string Tip);
