using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace JalteTo.Core.Market;

/// <summary>
/// One group of tickers that can feed the dial board — the catalyst pipeline file, or
/// one of your saved watchlists. The key is the identity: the pipeline's is a fixed
/// word; a watchlist's is built from its guid, so renaming the list never orphans it.
/// </summary>
public sealed record BoardSource(
    string Key,
    string Name,
    bool IsPipeline,
    string Glyph,
    string Tone,
    string Detail,
    IReadOnlyList<string> Tickers);

/// <summary>
/// The "who put this ticker here" card shown where the tag sits. <c>Glyph</c> is the
/// source's own icon (so the tag shows the watchlist's glyph, not a bookkeeping mark);
/// <c>AddedByYou</c> is the manual-add case.
/// </summary>
public sealed record BoardTag(string Glyph, string Tone, string Tooltip, bool AddedByYou);

/// <summary>
/// The dial board tickers as a tree of sources rather than one flat list. The scanner's
/// pipeline file is a source, and every watchlist is a source of its own. The board shows
/// the union of the enabled sources — every source is on unless switched off — then
/// carries what you add or remove by hand.
/// </summary>
public sealed partial class BoardTickers
{
    public const string PipelineKey = "pipeline";
    public const string ListKeyPrefix = "list:";

    /// <summary>Glyphs handed to watchlist sources round-robin, so tickers from the same
    /// source read alike.</summary>
    public static readonly string[] ListGlyphs = ["⚡", "★", "◆", "●", "▲", "■", "♦", "✱", "☗", "✦"];
    public const string ToneMuted = "muted";
    public const string ToneViolet = "violet";
    public const string ToneAmber = "amber";
    public const string ToneTeal = "teal";
    public const string AddedGlyph = "✚";

    /// <summary>A list's source key — derived from its id, so renames never orphan it.</summary>
    public static string ListKey(WatchList list) => ListKeyPrefix + list.Id;

    public List<string> Added { get; set; } = [];
    public List<string> Removed { get; set; } = [];

    /// <summary>
    /// Source keys the operator switched OFF. Default is every source on — a new
    /// watchlist's tickers join the board the moment you add it; unchecking a source
    /// keeps its tickers out. Persisted with the rest of the overlay.
    /// </summary>
    public List<string> DisabledSources { get; set; } = [];

    /// <summary>
    /// Case-insensitive reading accepts property names in either casing; writing always uses
    /// camelCase.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
    };

    /// <summary>Whether a source currently feeds the board.</summary>
    public bool IsEnabled(string sourceKey) =>
        !DisabledSources.Contains(sourceKey, StringComparer.OrdinalIgnoreCase);

    /// <summary>Flip one source's on/off state.</summary>
    public void SetEnabled(string sourceKey, bool enabled)
    {
        // All case variants of the key are removed first, so the list holds at most one entry per
        // source.
        DisabledSources.RemoveAll(k => string.Equals(k, sourceKey, StringComparison.OrdinalIgnoreCase));
        if (!enabled) DisabledSources.Add(sourceKey);
    }

    /// <summary>
    /// Build the source tree from the live catalyst pipeline plus the workstation's
    /// watchlists: the pipeline file first, then one source per list in the list
    /// manager's own order. Each list gets its own cycling glyph and alternating tone.
    /// </summary>
    public static List<BoardSource> Sources(
        IReadOnlyList<string>? pipeline, string? pipelineFile, WatchLists? lists)
    {
        var sources = new List<BoardSource>();

        var pipe = Clean(pipeline ?? []);
        // The pipeline source appears when it has tickers or a file path is set, so an empty but
        // configured file still shows as a switchable source.
        if (pipe.Count > 0 || !string.IsNullOrWhiteSpace(pipelineFile))
        {
            var detail = string.IsNullOrWhiteSpace(pipelineFile) ? "pipeline file" : Path.GetFileName(pipelineFile);
            // A failed timestamp lookup only loses the "updated" suffix; the source is still
            // added.
            try
            {
                if (!string.IsNullOrWhiteSpace(pipelineFile) && File.Exists(pipelineFile))
                    detail = $"{detail} · updated {File.GetLastWriteTime(pipelineFile):MMM d, h:mm tt}";
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException) { }
            sources.Add(new BoardSource(PipelineKey, "Pipeline file", true, "P", ToneMuted, detail, pipe));
        }

        var i = 0;
        foreach (var list in lists?.Lists ?? [])
        {
            // Glyphs cycle by list position: with 10 glyphs, the 11th list (i = 10) reuses "⚡".
            // Tone alternates amber, violet, amber.
            var glyph = ListGlyphs[i % ListGlyphs.Length];
            var tone = i % 2 == 0 ? ToneAmber : ToneViolet;
            // Blank names are shown by 1-based position, so the third unnamed list reads "List 3".
            var name = string.IsNullOrWhiteSpace(list.Name) ? $"List {i + 1}" : list.Name.Trim();
            sources.Add(new BoardSource(ListKey(list), name, false, glyph, tone, "watchlist", Clean(list.Items.Select(it => it.Ticker))));
            i++;
        }
        return sources;
    }

    /// <summary>Trim (also quotes), uppercase, dedupe (OrdinalIgnoreCase), drop empties and
    /// entries with spaces — keep original order.</summary>
    private static List<string> Clean(IEnumerable<string> raw)
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var kept = new List<string>();
        foreach (var item in raw)
        {
            // Clean only trims quotes and spaces and does not apply TickerPattern, so source
            // tickers are looser than manual adds. Dedupe keeps the first spelling seen.
            var t = (item ?? "").Trim().Trim('"').ToUpperInvariant();
            if (t.Length > 0 && !t.Contains(' ') && seen.Add(t)) kept.Add(t);
        }
        return kept;
    }

    /// <summary>
    /// The union of every ENABLED source's tickers, de-duped and alphabetical.
    /// </summary>
    public List<string> SourceUnion(IEnumerable<BoardSource> sources)
    {
        var have = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Disabled sources are skipped by key, so switching a source off removes its tickers from
        // the board even when they are still in the file or list. A ticker held by two sources
        // stays while either one is enabled.
        foreach (var s in sources.Where(s => IsEnabled(s.Key))) have.UnionWith(s.Tickers);
        return have.OrderBy(t => t, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// Apply this overlay (manual adds/removals) on top of the union of the ENABLED
    /// sources. Returns a sorted list.
    /// </summary>
    public List<string> Build(IEnumerable<BoardSource> sources) => Apply(SourceUnion(sources));

    /// <summary>Every ENABLED source that contains the ticker (an operator-added ticker has none).</summary>
    public List<BoardSource> SourcesOf(string ticker, IEnumerable<BoardSource> sources) =>
        sources.Where(s => IsEnabled(s.Key)
                           && s.Tickers.Contains(ticker, StringComparer.OrdinalIgnoreCase)).ToList();

    /// <summary>
    /// How this ticker's tag should read — the first enabled source's glyph and tone, with a
    /// tooltip naming every enabled source that holds it; the ✚ tag when no enabled source
    /// holds it but it was added by hand; null otherwise.
    /// </summary>
    public BoardTag? TagFor(string ticker, IEnumerable<BoardSource> sources)
    {
        var from = SourcesOf(ticker, sources);
        var added = Added.Contains(ticker, StringComparer.OrdinalIgnoreCase);
        // No enabled source holds the ticker. Only a hand add earns the ✚ tag; otherwise there is
        // no tag at all.
        if (from.Count == 0)
            return added ? new BoardTag(AddedGlyph, ToneTeal, $"{ticker} — added by you", true) : null;
        var names = from.Select(s => s.IsPipeline ? "the pipeline file" : $"watchlist \"{s.Name}\"").ToList();
        // The tag takes its glyph and tone from the first enabled source, which is the pipeline
        // when it holds the ticker, since Sources adds it first.
        return new BoardTag(from[0].Glyph, from[0].Tone, $"{ticker} — from {string.Join(", ", names)}", false);
    }

    /// <summary>
    /// How many more tickers the board will take under the given <paramref name="cap"/>.
    /// </summary>
    public static int FreeSlots(int boardCount, int cap) =>
        Math.Max(0, cap - boardCount);

    /// <summary>The tickers past the cap; the whole board when the cap is not positive.</summary>
    public static List<string> OverCap(IReadOnlyList<string> board, int cap) =>
        cap > 0 ? board.Skip(cap).ToList() : board.ToList();

    public static string FilePath(string dataRoot) => Path.Combine(dataRoot, "board_tickers.json");

    /// <summary>
    /// A valid, cleaned ticker (1-10 chars): letters, digits, dot or dash, starting
    /// with a letter. Returned upper-cased with surrounding quotes and "$" trimmed.
    /// Null when the input isn't a plausible symbol.
    /// </summary>
    [GeneratedRegex(@"^[A-Z][A-Z0-9.\-]{0,9}$")]
    private static partial Regex TickerPattern();

    public static string? Normalize(string? raw)
    {
        // Trim('"', '$') strips both characters from either end in any mix, so "\"$aapl\"" becomes
        // "AAPL" before matching.
        var t = (raw ?? "").Trim().Trim('"', '$').ToUpperInvariant();
        return TickerPattern().IsMatch(t) ? t : null;
    }

    /// <summary>
    /// A caller-supplied list split into valid tickers (first-seen order, de-duped)
    /// and the rejected tokens.
    /// Delimiters: commas, semicolons, newlines, spaces, tabs (the paste flow).
    /// </summary>
    public static (List<string> Valid, List<string> Rejected) ParseMany(string? text)
    {
        var valid = new List<string>();
        var rejected = new List<string>();
        // RemoveEmptyEntries drops the empty tokens left by runs of delimiters such as ", " or
        // "\r\n".
        foreach (var token in (text ?? "").Split([',', ';', ' ', '\t', '\r', '\n'], StringSplitOptions.RemoveEmptyEntries))
        {
            var ticker = Normalize(token);
            if (ticker is not null)
            {
                // Normalize always returns upper case, so plain ordinal Contains is enough to
                // dedupe here.
                if (!valid.Contains(ticker)) valid.Add(ticker);
            }
            else rejected.Add(token.Trim());
        }
        return (valid, rejected);
    }

    /// <summary>Apply adds/removes on top of a source list, sorted.</summary>
    public List<string> Apply(IEnumerable<string> source)
    {
        var set = new HashSet<string>(source, StringComparer.OrdinalIgnoreCase);
        set.UnionWith(Added);
        // Removals are applied after adds, so a ticker on both lists stays off the board. Add and
        // Remove each clear the opposite list to keep that from happening through them.
        set.ExceptWith(Removed);
        return set.OrderBy(t => t, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// Add a validated ticker (see <see cref="ParseMany"/> for paste flows) to the ✚ list.
    /// Clears any previous removal.
    /// </summary>
    public void Add(string ticker, IReadOnlyCollection<string> source)
    {
        var t = Normalize(ticker) ?? throw new ArgumentException($"\"{ticker}\" isn't a valid ticker.");
        Removed.RemoveAll(x => string.Equals(x, t, StringComparison.OrdinalIgnoreCase));
        // A ticker the sources already supply is not recorded as an add. Only the removal is
        // cleared, so it comes back from its source and does not stay pinned when that source
        // later drops it.
        if (!source.Contains(t, StringComparer.OrdinalIgnoreCase)
            && !Added.Contains(t, StringComparer.OrdinalIgnoreCase)) Added.Add(t);
    }

    public void Remove(string ticker, IReadOnlyCollection<string> source)
    {
        // Remove falls back to the trimmed, upper-cased raw text when Normalize rejects it, so an
        // entry saved before validation can still be cleared.
        var t = Normalize(ticker) ?? ticker.Trim().ToUpperInvariant();
        Added.RemoveAll(x => string.Equals(x, t, StringComparison.OrdinalIgnoreCase));
        // A removal is recorded only for a ticker the current sources hold; removing a hand-added
        // ticker just drops it from Added.
        if (source.Contains(t, StringComparer.OrdinalIgnoreCase)
            && !Removed.Contains(t, StringComparer.OrdinalIgnoreCase)) Removed.Add(t);
    }

    public void Reset()
    {
        Added.Clear();
        Removed.Clear();
    }

    /// <summary>
    /// The copy holds new lists, so editing the clone never changes this overlay.
    /// </summary>
    public BoardTickers Clone() => new() { Added = [.. Added], Removed = [.. Removed], DisabledSources = [.. DisabledSources] };

    public bool SameAs(BoardTickers other) =>
        Same(Added, other.Added) && Same(Removed, other.Removed) && Same(DisabledSources, other.DisabledSources);

    /// <summary>
    /// The comparison ignores order and case, because Save sorts the lists in place and keys may
    /// differ only in case.
    /// </summary>
    private static bool Same(List<string> a, List<string> b) =>
        a.Order(StringComparer.OrdinalIgnoreCase).SequenceEqual(b.Order(StringComparer.OrdinalIgnoreCase), StringComparer.OrdinalIgnoreCase);

    public static BoardTickers Load(string dataRoot)
    {
        try
        {
            var path = FilePath(dataRoot);
            if (!File.Exists(path)) return new BoardTickers();
            // A file holding JSON null deserializes to null and becomes an empty overlay.
            var loaded = JsonSerializer.Deserialize<BoardTickers>(File.ReadAllText(path), Json) ?? new BoardTickers();
            // Explicit nulls in the JSON replace the property initializers, so each list is
            // restored to empty.
            if (loaded.Added is null) loaded.Added = [];
            if (loaded.Removed is null) loaded.Removed = [];
            if (loaded.DisabledSources is null) loaded.DisabledSources = [];
            return loaded;
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { return new BoardTickers(); }
    }

    public void Save(string dataRoot)
    {
        Directory.CreateDirectory(dataRoot);
        // Sorting before writing keeps the file order stable, so an unchanged overlay writes
        // identical JSON.
        Added.Sort(StringComparer.OrdinalIgnoreCase);
        Removed.Sort(StringComparer.OrdinalIgnoreCase);
        DisabledSources.Sort(StringComparer.OrdinalIgnoreCase);
        File.WriteAllText(FilePath(dataRoot), JsonSerializer.Serialize(this, Json));
    }
}
