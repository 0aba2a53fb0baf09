using System;
using System.IO;
using System.Text.Json;
using JalteTo.Core.Reports;

namespace JalteTo.App.Dashboard;

/// <summary>
/// The daily report's own choices and marks, kept in <c>reports/options.json</c>: build at
/// 4:05 PM ET, how many days of reports to keep, and the yyyyMMdd stamps of the last auto build,
/// the last report read and the last day-changed notice dismissed.
/// </summary>
public sealed class ReportsOptions
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    public bool AutoBuild { get; set; } = true;

    /// <summary>Days of reports kept; 0 keeps them all.</summary>
    public int KeepDays { get; set; } = 90;

    public string? AutoBuilt { get; set; }
    public string? LastSeen { get; set; }
    public string? NoticeDone { get; set; }

    public static string FilePath(string dataRoot) => Path.Combine(DailyReport.ReportsFolder(dataRoot), "options.json");

    /// <summary>The saved options; defaults when the file is missing or unreadable.</summary>
    public static ReportsOptions Load(string dataRoot)
    {
        try
        {
            var path = FilePath(dataRoot ?? "");
            return File.Exists(path)
                ? JsonSerializer.Deserialize<ReportsOptions>(File.ReadAllText(path), Json) ?? new ReportsOptions()
                : new ReportsOptions();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return new ReportsOptions();
        }
    }

    /// <summary>Writes the options; without a data folder nothing is written.</summary>
    public void Save(string? dataRoot)
    {
        if (string.IsNullOrWhiteSpace(dataRoot)) return;
        var path = FilePath(dataRoot);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, JsonSerializer.Serialize(this, Json));
    }
}
