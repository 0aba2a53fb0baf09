using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using JalteTo.Core.Display;

namespace JalteTo.App.Dashboard;

/// <summary>What the header's reminder pills are fed each refresh: the update state, which feed
/// keys are saved, community membership, the clock, and the kind Settings pinned for a test.</summary>
public sealed record HeaderNoticeState(
    bool UpdateAvailable,
    bool UpdateDismissed,
    bool HasAlpaca,
    bool HasTiingo,
    bool HasTradier,
    bool CommunityMember,
    DateTimeOffset NowUtc,
    HeaderNoticeKind? TestPin);

/// <summary>
/// The header reminders the user hid, kept in <c>notices.json</c> under the data root. A hidden
/// reminder stays away for <see cref="HideFor"/>, then comes back while its reason still holds.
/// </summary>
public sealed class HeaderNotices
{
    public const string FileName = "notices.json";
    public static readonly TimeSpan HideFor = TimeSpan.FromDays(7);
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    /// <summary>When each reminder was hidden (UTC), by kind name.</summary>
    public Dictionary<string, DateTimeOffset> Hidden { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    private string _root = "";

    /// <summary>The saved marks; none when the file is missing or unreadable.</summary>
    public static HeaderNotices Load(string dataRoot)
    {
        HeaderNotices notices;
        try
        {
            var path = Path.Combine(dataRoot ?? "", FileName);
            notices = !string.IsNullOrWhiteSpace(dataRoot) && File.Exists(path)
                ? JsonSerializer.Deserialize<HeaderNotices>(File.ReadAllText(path), Json) ?? new HeaderNotices()
                : new HeaderNotices();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            notices = new HeaderNotices();
        }
        notices.Hidden = new Dictionary<string, DateTimeOffset>(notices.Hidden, StringComparer.OrdinalIgnoreCase);
        notices._root = dataRoot ?? "";
        return notices;
    }

    public bool IsHidden(HeaderNoticeKind kind, DateTimeOffset nowUtc)
        => Hidden.TryGetValue(kind.ToString(), out var at) && nowUtc - at < HideFor;

    /// <summary>Hide a reminder from now, and save (quietly skipped without a data folder).</summary>
    public void Hide(HeaderNoticeKind kind, DateTimeOffset nowUtc)
    {
        Hidden[kind.ToString()] = nowUtc;
        if (string.IsNullOrWhiteSpace(_root)) return;
        try { File.WriteAllText(Path.Combine(_root, FileName), JsonSerializer.Serialize(this, Json)); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}

/// <summary>Which header reminders are due, most important first.</summary>
public static class HeaderNoticePlan
{
    /// <summary>
    /// A test pin from Settings always shows, first. Then: the update (until dismissed); with no
    /// realtime feed key at all, the Alpaca and Tiingo setups (both free IEX feeds); once an IEX
    /// feed is set, the Tradier suggestion (consolidated quotes); and for members, Promote &amp; earn.
    /// Reminders the user hid stay away for <see cref="HeaderNotices.HideFor"/>.
    /// </summary>
    public static IReadOnlyList<HeaderNoticeKind> Queue(HeaderNotices notices, HeaderNoticeState s)
    {
        var due = new List<HeaderNoticeKind>();
        if (s.TestPin is { } pin) due.Add(pin);
        bool anyFeed = s.HasAlpaca || s.HasTiingo || s.HasTradier;
        void Add(HeaderNoticeKind kind, bool when)
        {
            if (when && !due.Contains(kind) && !notices.IsHidden(kind, s.NowUtc)) due.Add(kind);
        }
        if (s.UpdateAvailable && !s.UpdateDismissed && !due.Contains(HeaderNoticeKind.Update)) due.Add(HeaderNoticeKind.Update);
        Add(HeaderNoticeKind.SetupAlpaca, !anyFeed);
        Add(HeaderNoticeKind.SetupTiingo, !anyFeed);
        Add(HeaderNoticeKind.SuggestTradier, (s.HasAlpaca || s.HasTiingo) && !s.HasTradier);
        Add(HeaderNoticeKind.Promote, s.CommunityMember);
        return due;
    }
}
