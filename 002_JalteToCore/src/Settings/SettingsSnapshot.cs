using System.IO.Compression;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace JalteTo.Core.Settings;

/// <summary>
/// Snapshot the SETTINGS — whether from a pre-restart copy or into a backup
/// archive.
///
/// Reflection-driven by design: every current property of IAppSettings is saved
/// AND restored by NAME, so adding a property can never silently drop out of the
/// restore. Three deliberate exclusions:
///
///   - DataFolderPath + UsePortableMode are LOCATION POINTERS. Replaying one from
///     another machine or another session would point the live install at the
///     wrong library.
///   - SubscriptionStatus / SubscriptionLastChecked / the Paddle* / Demo* fields
///     are SERVER-AUTHORITATIVE and must not be replayed from a file.
///   - DisclaimerAccepted / SkipDisclaimer / WizardCompleted are first-run acks.
///     Replayed, they would skip the disclaimer gate and the install wizard.
///
/// Everything else is an operator choice and round-trips.
/// </summary>
public static class SettingsSnapshot
{
    public static readonly HashSet<string> Never = new(StringComparer.Ordinal)
    {
        nameof(IAppSettings.DataFolderPath),
        nameof(IAppSettings.UsePortableMode),
        nameof(IAppSettings.SubscriptionStatus),
        nameof(IAppSettings.SubscriptionLastChecked),
        nameof(IAppSettings.PaddleCustomerId),
        nameof(IAppSettings.PaddleSubscriptionId),
        nameof(IAppSettings.PaddleTransactionId),
        nameof(IAppSettings.PaddlePriceId),
        nameof(IAppSettings.DemoTransactionId),
        nameof(IAppSettings.DemoMode),
        nameof(IAppSettings.DisclaimerAccepted),
        nameof(IAppSettings.SkipDisclaimer),
        nameof(IAppSettings.WizardCompleted),
    };

    // Secrets are captured only when the caller asks for them.
    public static readonly HashSet<string> Secrets = new(StringComparer.Ordinal)
    {
        nameof(IAppSettings.FmpApiKey), nameof(IAppSettings.TradierToken),
        nameof(IAppSettings.AlpacaApiKey), nameof(IAppSettings.AlpacaSecretKey),
        nameof(IAppSettings.TiingoToken),
    };

    public static readonly string[] DataFiles =
    {
        "appearance_templates.json", "card_colors.json", "header_style.json",
        "setups_widget.json", "setups.json", "convergence.json", "thresholds.json",
        "flux_watchlists.json", "flux_positions.json", "notices.json",
        "profile_icons.json", "editor_settings.json", "community_feed.json",
    };

    public const string CopyFile = "app_settings_copy.json";
    public const string BackupSettingsEntry = "app_settings.json";

    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    /// <summary>
    /// Only read-write, non-indexed properties take part, so computed or read-only members are
    /// never captured or set.
    /// </summary>
    private static IEnumerable<PropertyInfo> Properties() =>
        typeof(IAppSettings).GetProperties()
            .Where(p => p.CanRead && p.CanWrite && p.GetIndexParameters().Length == 0);

    /// <summary>Every serialisable setting, by name, as a JSON object.</summary>
    public static JsonObject Capture(IAppSettings settings, bool includeSecrets)
    {
        // Keys start with "$" so they can never collide with a property name, which means Apply
        // never reads them.
        var obj = new JsonObject { ["$savedUtc"] = DateTimeOffset.UtcNow.ToString("o"), ["$format"] = 1 };
        foreach (var p in Properties())
        {
            if (Never.Contains(p.Name)) continue;
            // Without includeSecrets the API keys and tokens are simply omitted. On restore, Apply
            // then leaves the current keys in place instead of clearing them.
            if (!includeSecrets && Secrets.Contains(p.Name)) continue;
            obj[p.Name] = JsonSerializer.SerializeToNode(p.GetValue(settings), p.PropertyType);
        }
        return obj;
    }

    /// <summary>Push a snapshot back onto a settings instance, by name. Returns
    /// how many values were applied.</summary>
    public static int Apply(IAppSettings settings, JsonObject values)
    {
        var applied = 0;
        foreach (var p in Properties())
        {
            // A JSON null node is treated the same as an absent key: the live value stays.
            if (Never.Contains(p.Name) || !values.TryGetPropertyValue(p.Name, out var node) || node is null) continue;
            try
            {
                var v = JsonSerializer.Deserialize(node, p.PropertyType);
                // A JSON null can't be assigned to a non-nullable value-type property, so the
                // current value is kept. Nullable and reference properties still accept null.
                if (v is null && p.PropertyType.IsValueType) continue;
                p.SetValue(settings, v);
                applied++;
            }
            catch (Exception ex) when (ex is JsonException or InvalidOperationException or ArgumentException or NotSupportedException) { }
        }
        return applied;
    }

    public static DateTimeOffset? SavedAt(JsonObject values) =>
        values.TryGetPropertyValue("$savedUtc", out var n) && n is not null
        && DateTimeOffset.TryParse(n.ToString(), out var ts) ? ts : null;

    // ── the pre-restart copy ──────────────────────────────────────────

    /// <summary>Written to the data root so a restart can read back exactly what
    /// the operator last had.</summary>
    public static void WriteCopy(string dataRoot, IAppSettings settings)
    {
        if (string.IsNullOrWhiteSpace(dataRoot)) return;
        try
        {
            Directory.CreateDirectory(dataRoot);
            var final = Path.Combine(dataRoot, CopyFile);
            var tmp = final + ".tmp";
            // The pre-restart copy never carries secrets, whatever the caller wants.
            File.WriteAllText(tmp, Capture(settings, includeSecrets: false).ToJsonString(Json));
            // Writing to .tmp and then moving keeps a crash from leaving a half-written copy under
            // the final name.
            File.Move(tmp, final, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>The pre-restart copy, or null if there is none / it is unreadable.</summary>
    public static JsonObject? ReadCopy(string dataRoot)
    {
        try
        {
            var path = Path.Combine(dataRoot, CopyFile);
            // A file whose root is valid JSON but not an object comes back as null, the same as a
            // missing file.
            return File.Exists(path) ? JsonNode.Parse(File.ReadAllText(path)) as JsonObject : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { return null; }
    }

    // ── zip backups ───────────────────────────────────────────────────

    /// <summary>Write a restorable backup: the settings plus every data file that
    /// exists.</summary>
    public static IReadOnlyList<string> CreateBackup(string zipPath, string dataRoot, IAppSettings settings, bool includeSecrets)
    {
        var entries = new List<string>();
        var tmp = zipPath + ".tmp";
        // A stale .tmp left by an earlier failed run is removed, because Create mode would fail on
        // an existing file.
        if (File.Exists(tmp)) File.Delete(tmp);
        using (var zip = ZipFile.Open(tmp, ZipArchiveMode.Create))
        {
            using (var w = new StreamWriter(zip.CreateEntry(BackupSettingsEntry).Open()))
                w.Write(Capture(settings, includeSecrets).ToJsonString(Json));
            entries.Add(BackupSettingsEntry);
            foreach (var f in DataFiles)
            {
                var path = Path.Combine(dataRoot, f);
                if (!File.Exists(path)) continue;
                zip.CreateEntryFromFile(path, "data/" + f);
                entries.Add(f);
            }
        }
        // The archive appears under its real name only once it is complete. An exception before
        // this point leaves only the .tmp file.
        File.Move(tmp, zipPath, overwrite: true);
        return entries;
    }

    /// <summary>Read the settings snapshot and data file names out of a backup,
    /// without touching the live install.</summary>
    public static (JsonObject? settings, IReadOnlyList<string> dataFiles) ReadBackup(string zipPath)
    {
        // ReadBackup mirrors the entry filter RestoreBackup uses, so the list it returns is
        // exactly the set of files a restore would write. The settings value is null when the
        // archive has no settings entry or its root is not a JSON object.
        using var zip = ZipFile.OpenRead(zipPath);
        JsonObject? settings = null;
        var se = zip.GetEntry(BackupSettingsEntry);
        if (se is not null) using (var r = new StreamReader(se.Open())) settings = JsonNode.Parse(r.ReadToEnd()) as JsonObject;
        var dataFiles = zip.Entries
            .Where(x => x.FullName.StartsWith("data/", StringComparison.Ordinal) && DataFiles.Contains(x.Name, StringComparer.OrdinalIgnoreCase))
            .Select(x => x.Name).ToList();
        return (settings, dataFiles);
    }

    /// <summary>Restore a backup. The live data files and settings are themselves
    /// written to a <c>backups\restore_…</c> folder FIRST, so the restore cannot
    /// destroy data that was already in use. Returns that pre-restore folder.
    /// Nothing is overwritten until the previous copy is safe.</summary>
    public static string RestoreBackup(string zipPath, string dataRoot, IAppSettings settings)
    {
        // The timestamp is to the second. Two restores within the same second share one folder,
        // and the later one overwrites the earlier copies.
        var safetyDir = Path.Combine(dataRoot, "backups",
            "restore_" + DateTime.Now.ToString("yyyyMMdd_HHmmss"));
        Directory.CreateDirectory(safetyDir);
        foreach (var f in DataFiles)
        {
            var path = Path.Combine(dataRoot, f);
            if (File.Exists(path)) File.Copy(path, Path.Combine(safetyDir, f), overwrite: true);
        }
        // Save runs before the safety copy is captured, so the persisted store and the snapshot in
        // the safety folder agree about the pre-restore state.
        settings.Save();
        File.WriteAllText(Path.Combine(safetyDir, BackupSettingsEntry),
            Capture(settings, includeSecrets: false).ToJsonString(Json));

        // Data files are extracted before settings are applied. If extraction throws, the live
        // settings are still untouched and the safety folder already holds the previous files.
        using var zip = ZipFile.OpenRead(zipPath);
        foreach (var e in zip.Entries)
        {
            if (!e.FullName.StartsWith("data/", StringComparison.Ordinal)) continue;
            if (!DataFiles.Contains(e.Name, StringComparer.OrdinalIgnoreCase)) continue;
            // Only the bare entry name is used, so a nested path inside the archive can never
            // place a file outside dataRoot. The name also has to match a known data file,
            // ignoring case.
            e.ExtractToFile(Path.Combine(dataRoot, e.Name), overwrite: true);
        }
        var se = zip.GetEntry(BackupSettingsEntry);
        if (se is not null)
        {
            using var r = new StreamReader(se.Open());
            // Apply skips the Never set here too, so location pointers, subscription state and
            // first-run acks in the archive are ignored. The same goes for any backup written
            // before one of those fields was excluded.
            if (JsonNode.Parse(r.ReadToEnd()) is JsonObject j) Apply(settings, j);
        }
        return safetyDir;
    }
}
