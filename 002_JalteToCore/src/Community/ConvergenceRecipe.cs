using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using JalteTo.Core.Market;
using JalteTo.Core.Swing;

namespace JalteTo.Core.Community;

/// <summary>
/// A convergence cube as JSON in a normal post payload. Only rules travel: the cube is cleaned
/// on the way out and on the way in, and a received cube is never already active.
/// </summary>
public static class ConvergenceRecipe
{
    /// <summary>
    /// Longer payloads are refused before any JSON parsing.
    /// </summary>
    public const int PayloadMax = 12000;
    public const int MaxChainSetups = 4;
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase, true) },
    };

    /// <summary>
    /// Every outgoing cube passes through Sanitize, so a send and a receive see the same cleaned
    /// shape.
    /// </summary>
    public static string? Payload(ConvergenceCube cube) => JsonSerializer.Serialize(Sanitize(cube), Json);

    /// <summary>
    /// A convergence bundled with the setups its setup faces point at. Only ids the cube actually
    /// uses travel (never the whole library), at most <see cref="MaxChainSetups"/> of them.
    /// </summary>
    public static string? Payload(ConvergenceCube cube, IEnumerable<SetupDefinition>? setups)
    {
        // Works on a clone so the caller's cube never gains ChainSetups.
        var pair = cube.Clone();
        var ids = ConvergenceSetupFaces.SetupIds(cube);
        if (ids.Count > 0 && setups != null)
        {
            // Ids match ignoring case, and the first MaxChainSetups matches in library order are
            // kept.
            pair.ChainSetups = setups.Where(s => ids.Contains(s.Id, StringComparer.OrdinalIgnoreCase))
                .Take(MaxChainSetups).ToList();
        }
        return Payload(pair);
    }

    /// <summary>Accept a received convergence. Swing payloads are refused here.</summary>
    public static ConvergenceCube? Read(string? payload)
    {
        var p = (payload ?? "").Trim();
        // Only a JSON object is attempted; empty, oversized or non-object text is null without a
        // parse.
        if (p.Length == 0 || p.Length > PayloadMax || p[0] != '{') return null;
        // A swing payload may still bind to a cube, so it is turned away before deserializing.
        if (SwingRecipe.IsSwing(p)) return null;
        try
        {
            var cube = JsonSerializer.Deserialize<ConvergenceCube>(p, Json);
            if (cube == null) return null;
            var clean = Sanitize(cube);
            // A cube that cleans but is not ready is refused rather than handed over half formed.
            return clean.IsReady ? clean : null;
        }
        catch (JsonException) { return null; }
    }

    /// <summary>The cleaned form of a swing or convergence payload for a chat event card, or null.</summary>
    public static string? Normalize(string? payload)
    {
        // Swing is tried first; only what it rejects is read as a convergence.
        var swing = SwingRecipe.Read(payload);
        if (swing != null) return SwingRecipe.Payload(swing);
        var c = Read(payload);
        return c == null ? null : JsonSerializer.Serialize(c, Json);
    }

    /// <summary>
    /// The paired setups, capped in count and reduced to what names a real setup: a setup
    /// that no face points at is dropped rather than carried over as a dead link.
    /// </summary>
    private static List<SetupDefinition>? SanitizeChain(ConvergenceCube c)
    {
        if (c.ChainSetups is not { Count: > 0 }) return null;
        var used = ConvergenceSetupFaces.SetupIds(c);
        var outs = new List<SetupDefinition>();
        // Unlinked or null setups are filtered before the cap, so four real links are never
        // crowded out by dead ones.
        foreach (var chain in c.ChainSetups!.Where(s => s != null && used.Contains(s.Id ?? "", StringComparer.OrdinalIgnoreCase)).Take(MaxChainSetups))
        {
            // Round-tripped through the general setup reader so a paired setup gets the same
            // cleaning as a lone share; one with no conditions is dropped.
            var s = ShareRules.ReadSetup(JsonSerializer.Serialize(chain, Json), chain.Name ?? "Setup");
            if (s == null || s.Conditions is not { Count: > 0 }) continue;

            // A paired setup keeps its own id and always arrives inactive.
            if (!ConvergenceSetupFaces.IsSetupFace(ConvergenceSetupFaces.Hit(chain.Id))) continue;
            s.Id = chain.Id;
            s.Active = false;
            outs.Add(s);
        }
        return outs.Count == 0 ? null : outs;
    }

    private static ConvergenceCube Sanitize(ConvergenceCube c)
    {
        var name = TickerChatRules.Clean(c.Name);
        // Cut to 40 characters, then trimmed, so the result can be shorter than 40.
        if (name.Length > 40) name = name[..40].Trim();
        // A name the chat filter would mask is replaced outright rather than shown masked.
        if (ChatFilter.WouldMask(name)) name = "Shared convergence";
        var glyph = TickerChatRules.Clean(c.Glyph);
        var clean = new ConvergenceCube
        {
            Name = name.Length == 0 ? "Shared convergence" : name,
            Glyph = glyph.Length is > 4 or 0 ? "◆" : glyph,
            Color = JalteTo.Core.Display.CardPalette.NormalizeHex(c.Color) ?? "#3DDC84",
            // The window's programmed state only — a received cube is never already running.
            Active = false, Top = c.Top, Bottom = c.Bottom,
            Sets = (c.Sets ?? new()).Select(s => new ConvergenceSet
            {
                Required = s?.Required ?? 1,
                Faces = s?.Faces ?? new(),
            }).ToList(),
            Links = c.Links ?? new(), WindowMinutes = c.WindowMinutes,
            Counting = Enum.IsDefined(typeof(ConvergenceCounting), c.Counting) ? c.Counting : ConvergenceCounting.Together,
            OneLevelPerTick = c.OneLevelPerTick,
            Direction = Enum.IsDefined(typeof(ConvergenceDirection), c.Direction) ? c.Direction : ConvergenceDirection.Up,
            ExpectedPct = c.ExpectedPct, FailPct = c.FailPct, EvalMinutes = c.EvalMinutes, Rearm = c.Rearm,
            Market = Enum.IsDefined(typeof(MarketFilter), c.Market) ? c.Market : MarketFilter.Ignore,
            Cycle = CycleBoard.Normalize(c.Cycle), CycleMin = c.CycleMin, StartTime = c.StartTime, StopTime = c.StopTime,
            ChainSetups = SanitizeChain(c),
        };
        // Normalize runs last, on the fully built cube, so it sees every field already cleaned.
        clean.Normalize();
        return clean;
    }
}
