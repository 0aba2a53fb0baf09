/*
 * Turns a swing cube into a JSON paste and back. Payload wraps a sanitized cube in an envelope
 * with a "swing" kind, using camelCase names and string enums. Read takes such a paste apart
 * again: it checks the length and the kind, finds the cube property, deserializes it, and passes
 * it through the same Sanitize step. The result is returned only if the cleaned cube reports
 * itself ready. Sanitize always builds a new, inactive cube with a fresh id and trimmed names,
 * sets and conditions. Only catalog-known conditions survive.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace JalteTo.Core.Community;

/// <summary>
/// A swing cube as a paste: a small self-describing JSON envelope (kind and
/// cube) that can be read back into a cleaned, inactive copy of the cube.
/// </summary>
public static class SwingRecipe
{
    /// <summary>
    /// Texts longer than this are rejected before any parsing, in both Read and IsSwing.
    /// </summary>
    public const int PayloadMax = 6000;
    public const string Kind = "swing";
    public static string Payload(JalteTo.Core.Swing.SwingCube cube) =>
        JsonSerializer.Serialize(new Envelope { Kind = Kind, Cube = Sanitize(cube) }, Json);
    /// <summary>Null unless this is a readable swing cube that is ready, so it never copies into nothing.</summary>
    public static JalteTo.Core.Swing.SwingCube? Read(string? payload)
    {
        var text = (payload ?? "").Trim();
        // After trimming, the text must start with an opening brace to count as a JSON object.
        if (text.Length == 0 || text.Length > PayloadMax || text[0] != '{') return null;
        try
        {
            using var doc = JsonDocument.Parse(text);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object || !HasSwingKind(root)) return null;
            JsonElement cubeElem = default;
            var found = false;
            // JsonDocument lookups are case-sensitive, so the cube property is found by scanning;
            // the first case-insensitive match wins.
            foreach (var p in root.EnumerateObject())
            {
                if (string.Equals(p.Name, "cube", StringComparison.OrdinalIgnoreCase))
                { cubeElem = p.Value; found = true; break; }
            }
            if (!found || cubeElem.ValueKind != JsonValueKind.Object) return null;
            var raw = JsonSerializer.Deserialize<JalteTo.Core.Swing.SwingCube>(cubeElem, Json);
            if (raw == null) return null;
            // The pasted cube is sanitized again here, so nothing from the paste is used without
            // going through the same caps and id filter.
            var c = Sanitize(raw);
            // A cube that isn't ready after cleaning, e.g. one whose conditions were all dropped,
            // comes back as null.
            return c.IsReady ? c : null;
        }
        catch (Exception ex)
            when (ex is JsonException or NotSupportedException or InvalidOperationException
                   or FormatException or OverflowException or ArgumentException)
        {
            // Only the listed exception types become null; any other exception propagates to the
            // caller.
            return null;
        }
    }
    /// <summary>
    /// Whether this looks like a swing paste at all. Parsed, not
    /// substring-matched, so a prose note that happens to contain the word
    /// is not taken for one.
    /// </summary>
    public static bool IsSwing(string? payload)
    {
        var text = (payload ?? "").Trim();
        // A cheap substring check for the kind word runs before the full parse, and only a JSON
        // syntax error is caught there.
        if (text.Length == 0 || text.Length > PayloadMax || text[0] != '{'
            || text.IndexOf(Kind, StringComparison.OrdinalIgnoreCase) < 0) return false;
        try
        {
            using var doc = JsonDocument.Parse(text);
            var root = doc.RootElement;
            return root.ValueKind == JsonValueKind.Object && HasSwingKind(doc.RootElement);
        }
        catch (JsonException) { return false; }
    }
    static bool HasSwingKind(JsonElement root)
    {
        // Any property named "kind" in any letter case, with the string value "swing", is enough;
        // non-string values are skipped.
        foreach (var p in root.EnumerateObject())
        {
            if (!string.Equals(p.Name, "kind", StringComparison.OrdinalIgnoreCase)) continue;
            if (p.Value.ValueKind == JsonValueKind.String
                && string.Equals(p.Value.GetString(), Kind, StringComparison.OrdinalIgnoreCase)) return true;
        }
        return false;
    }
    /// <summary>A fresh, inactive copy with only known conditions and capped names, sets and conditions.</summary>
    private static JalteTo.Core.Swing.SwingCube Sanitize(JalteTo.Core.Swing.SwingCube c)
    {
        var name = TickerChatRules.Clean(c.Name);
        // The name is cut to 40 characters, then trimmed, so it may end up shorter.
        if (name.Length > 40) name = name[..40].Trim();
        // If the chat filter would mask the name, it is replaced with the default rather than
        // posted.
        if (ChatFilter.WouldMask(name)) name = "Shared swing";
        var glyph = TickerChatRules.Clean(c.Glyph);
        var sets = new List<JalteTo.Core.Swing.SwingSet>();
        foreach (var s in c.Sets ?? new List<JalteTo.Core.Swing.SwingSet>())
        {
            if (s == null) continue;
            var cond = new List<JalteTo.Core.Swing.SwingCondition>();
            foreach (var x in s.Conditions ?? new List<JalteTo.Core.Swing.SwingCondition>())
            {
                var clean = CleanCondition(x);
                // Unknown or null conditions are dropped, and at most 4 clean ones are kept per
                // set.
                if (clean != null && cond.Count < 4) cond.Add(clean);
            }
            // A set is kept even if all its conditions were dropped; at most 3 sets are kept, and
            // null sets are skipped.
            sets.Add(new JalteTo.Core.Swing.SwingSet { Required = s.Required, Conditions = cond });
            if (sets.Count >= 3) break;
        }
        var links = new List<string>();
        foreach (var l in c.Links ?? new List<string>())
            links.Add(string.Equals(l, "next", StringComparison.OrdinalIgnoreCase) ? "next" : "or");
        var clean2 = new JalteTo.Core.Swing.SwingCube
        {
            Id = Guid.NewGuid().ToString("N")[..10],
            Name = name.Length == 0 ? "Shared swing" : name,
            Glyph = glyph.Length == 0 || glyph.Length > 4 ? "🗓" : glyph,
            Color = JalteTo.Core.Display.CardPalette.NormalizeHex(c.Color) ?? "#7B6CF6",
            Active = false,
            Direction = c.Direction,
            Top = CleanCondition(c.Top),
            Sets = sets,
            Links = links,
            Counting = c.Counting,
            Bottom = CleanCondition(c.Bottom),
            WindowDays = c.WindowDays,
            WindowHours = c.WindowHours,
            TargetMode = c.TargetMode,
            TargetAtr = c.TargetAtr,
            FailAtr = c.FailAtr,
            TargetPct = c.TargetPct,
            FailPct = c.FailPct,
            AtrTf = c.AtrTf,
            EvalDays = c.EvalDays,
            Stop = c.Stop,
            TrailAtr = c.TrailAtr,
            TrailAfterAtr = c.TrailAfterAtr,
            AppliesTo = c.AppliesTo,
            Rearm = c.Rearm,
            CooldownDays = c.CooldownDays
        };
        clean2.Normalize();
        return clean2;
    }
    /// <summary>One pasted condition, kept only if the catalog knows its id; an unknown timeframe falls back to the catalog default.</summary>
    private static JalteTo.Core.Swing.SwingCondition? CleanCondition(JalteTo.Core.Swing.SwingCondition? c)
    {
        // Conditions whose id the catalog doesn't know are dropped entirely, not repaired.
        if (c == null || !JalteTo.Core.Swing.SwingCatalog.Known(c.Id)) return null;
        var clean = c.Clone();
        clean.Id = JalteTo.Core.Swing.SwingCatalog.Find(c.Id).Id;
        // An undefined timeframe value falls back to the catalog entry's default timeframe.
        if (!Enum.IsDefined(typeof(JalteTo.Core.Swing.SwingTf), clean.Tf)) clean.Tf = JalteTo.Core.Swing.SwingCatalog.Find(c.Id).DefaultTf;
        return clean;
    }
    /// <summary>
    /// Shared by Payload and Read, so a pasted envelope reads back with matching camelCase names
    /// and string enum values.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = false,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) }
    };
    sealed class Envelope
    {
        public JalteTo.Core.Swing.SwingCube? Cube { get; set; }
        public string Kind { get; set; } = "swing";
    }
}
