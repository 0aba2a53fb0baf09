using System.Collections.Generic;

namespace JalteTo.Core.Swing;

// ═══════════════════════════════════════════════════════════════
//  Strategie-Baukasten "Swing" — DATENMODELLE
//  Reine, busfreie Typen (kein IO).
// ═══════════════════════════════════════════════════════════════

/// <summary>Eine konfigurierte Baustein-Bedingung:
/// N (Zeitraum), A (groesser-Wert), B (kleiner-Wert),
/// Touch (Wert beruehren statt ueberschreiten).
/// Per Default steht alles auf 0 / false, Zeitrahmen D1.</summary>
public sealed class SwingCondition
{
    /// <summary>
    /// The key matches SwingIndicator.Id of the catalog entry it configures.
    /// </summary>
    public string    Id { get; set; } = "";        // Bausteinschlüssel
    public SwingTf   Tf { get; set; } = SwingTf.D1;
    public int       N  { get; set; }              // Zeitraum (Perioden)
    /// <summary>
    /// A is the lower limit the indicator value must exceed; B is the upper limit it must stay
    /// under.
    /// </summary>
    public decimal   A  { get; set; }              // groesser-Wert
    public decimal   B  { get; set; }              // kleiner-Wert
    /// <summary>
    /// When true, reaching the limit counts, not only crossing it.
    /// </summary>
    public bool      Touch { get; set; }           // Wert beruehren

    /// <summary>
    /// Returns a field-by-field copy, so editing the clone leaves the configured condition
    /// unchanged.
    /// </summary>
    public SwingCondition Clone() =>
        new() { Id = Id, Tf = Tf, N = N, A = A, B = B, Touch = Touch };
}

/// <summary>Ein Request-Parameter eines Bausteins (Konstanten ohne A/B/N/Touch).</summary>
public sealed record SwingParam(string Key,
                                string Label,
                                decimal Min,
                                decimal Max,
                                decimal Step,
                                string Unit);

/// <summary>Indikator-Katalogeintrag mit Default-Zeitrahmen, Default-N/A/B
/// und weiteren Request-Parametern.</summary>
public sealed record SwingIndicator(string Id, string Label, string Group, string Glyph,
                                    SwingTf DefaultTf, int N, decimal A, decimal B,
                                    IReadOnlyList<SwingParam> Params,
                                    bool HasTouch, bool CryptoOnly, bool StocksOnly,
                                    string Help);
