/*
 * Declares seven overlay kinds; None is zero, so it is the default.
 */
namespace JalteTo.Core.Wizard;

public enum OverlayKind { None, Checking, Disclaimer, Welcome,
                          DataFolder, Subscribe, ApiKeys }
