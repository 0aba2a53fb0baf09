/*
 * Immutable value grouping three decimals, Vah, Val and Poc, with value equality.
 */
namespace JalteTo.Core.Files;

public readonly record struct SessionVolumeProfile(decimal Vah, decimal Val, decimal Poc);
