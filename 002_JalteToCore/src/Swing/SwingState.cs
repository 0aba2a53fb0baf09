/*
 * Keeps the swing run lifecycle state as JSON in swing_runs.json under a data root. Load returns a
 * fresh state when the root is blank, the file is missing, or reading or parsing fails with one of
 * the listed exceptions. Load, Save and Prune all call Fix first, so code after them can rely on
 * non-null collections and strings.
 */
using System.Text.Json;

namespace JalteTo.Core.Swing;

/// <summary>Seri zincirindeki tek bir olay.</summary>
public sealed record SwingEvent(DateTimeOffset At, string Symbol, string CubeId, string CubeName,
                                string Kind, string Text, decimal? Price, decimal? MovePct = null);

/// <summary>Seri yaşam döngüsünün kalıcı durumu (swing_runs.json). Null/eksik alanlar
/// yüklemede güvenli şekilde tamamlanır.</summary>
public sealed class SwingState
{
    public int Version { get; set; } = 1;
    public List<SwingRun> Runs { get; set; } = new();
    public Dictionary<string, DateTimeOffset> LastEval { get; set; } = new();
    public Dictionary<string, bool> L1Was { get; set; } = new();
    public Dictionary<string, DateTimeOffset> CooldownUntil { get; set; } = new();
    public Dictionary<string, DateTimeOffset> Activated { get; set; } = new();
    public DateTimeOffset? LastCheckAt { get; set; }

    /// <summary>
    /// A null root becomes an empty string, so Path.Combine returns the bare file name instead of
    /// throwing.
    /// </summary>
    public static string FilePath(string dataRoot) => Path.Combine(dataRoot ?? "", "swing_runs.json");

    public static SwingState Load(string dataRoot)
    {
        try
        {
            var p = FilePath(dataRoot);
            if (string.IsNullOrWhiteSpace(dataRoot) || !File.Exists(p)) return new SwingState();
            // A JSON literal null deserializes to null and is replaced by an empty state.
            var s = JsonSerializer.Deserialize<SwingState>(File.ReadAllText(p), SwingJson.Options) ?? new SwingState();
            s.Fix();
            return s;
        }
        catch (Exception ex) when (ex is IOException or System.Text.Json.JsonException
            or UnauthorizedAccessException or NotSupportedException) { return new SwingState(); }
    }

    /// <summary>Atomik yaz (tmp+move) — yarım dosya kalmaz.</summary>
    public void Save(string dataRoot)
    {
        Fix();
        Directory.CreateDirectory(dataRoot);
        var p = FilePath(dataRoot);
        var tmp = p + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(this, SwingJson.Options));
        // Writing to a .tmp sibling and then moving it over the target means the target never
        // holds a partial write.
        File.Move(tmp, p, overwrite: true);
    }

    /// <summary>Kapanmış serileri gün eşiğine göre buda; süresi dolmuş cooldown kayıtlarını
    /// temizle — defter + durum sınırsız büyümesin.</summary>
    public void Prune(DateTimeOffset now, int keepDays = 90)
    {
        Fix();
        // keepDays is clamped to at least 1, so a keepDays of 0 still keeps closed runs from the
        // last day.
        var cutoff = now.AddDays(-Math.Max(1, keepDays));
        // Open runs always stay. A closed run's age comes from ResultAt, then EntryAt, then L1At.
        // With all three null it falls back to now, which is never before the cutoff, so the run
        // is kept.
        Runs.RemoveAll(r => !r.IsOpen && (r.ResultAt ?? r.EntryAt ?? r.L1At ?? now) < cutoff);
        // ToList copies the keys before removal, so the dictionary is not changed while it is
        // being enumerated.
        foreach (var k in CooldownUntil.Where(p => p.Value <= now).Select(p => p.Key).ToList())
            CooldownUntil.Remove(k);
    }

    /// <summary>Null/eksik alan tamiri — her seansta güvenli başlasın.</summary>
    internal void Fix()
    {
        Runs ??= new List<SwingRun>();
        // Null entries are dropped first, because the loop below dereferences each run.
        Runs.RemoveAll(r => r == null);
        LastEval ??= new Dictionary<string, DateTimeOffset>();
        L1Was ??= new Dictionary<string, bool>();
        CooldownUntil ??= new Dictionary<string, DateTimeOffset>();
        Activated ??= new Dictionary<string, DateTimeOffset>();
        foreach (var r in Runs)
        {
            r.Seen ??= new Dictionary<int, List<string>>();
            r.Marks ??= new List<SwingMark>();
            r.Symbol ??= ""; r.CubeId ??= ""; r.CubeName ??= ""; r.Key ??= "";
        }
    }
}
