/*
 * Declares ten SimKind values, numbered from zero in declaration order.
 */
namespace JalteTo.Core.Simulation;

public enum SimKind { Target, Fail, Window, Start, Stop, Market, Cycle, Cooldown, Drop, Add }
