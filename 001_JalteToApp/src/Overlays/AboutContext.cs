using System.Collections.Concurrent;
using System.Windows;
using System.Windows.Controls;
using JalteTo.App.Connectivity;
using JalteTo.App.Services;
using Microsoft.Web.WebView2.Wpf;
using MC = JalteTo.Core.Configuration.ModeConfiguration;

namespace JalteTo.App.Overlays;

/// <summary>
/// Data bundle for the About overlay. Kept as a single immutable
/// record so the About view receives one config object instead of
/// many separate fields.
/// </summary>
public sealed record AboutContext(
    CommunityClient? Client,
    string? PlanText,
    string? LicenseText,
    string? CommunityText,
    string DataFolder,
    string PlanName,
    int Tickers,
    string? Username);
