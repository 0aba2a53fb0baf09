/*
 * A swing point: its index, its price, and whether it's a high.
 */
namespace JalteTo.Core.Market;

public readonly record struct CycleSwing(int Index, decimal Price, bool High);
