using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using JalteTo.App.Commentary;
using JalteTo.Core.Market;

namespace JalteTo.App.Dashboard;

/// <summary>
/// The whole market's movers from Financial Modeling Prep (biggest gainers, biggest losers, most
/// active), in the provider's order. Needs the FMP key; without it, or on a failure, the list is
/// empty and the status says why.
/// </summary>
public sealed class MarketMoversClient
{
    public const string BaseUrl = "https://financialmodelingprep.com/stable/";

    private readonly HttpClient _http;

    public MarketMoversClient(HttpClient http) => _http = http;

    /// <summary>The list and a status line (null when all went well).</summary>
    public async Task<(IReadOnlyList<MarketMover> Movers, string? Status)> FetchAsync(MoverList list, string? fmpKey, CancellationToken token)
    {
        if (string.IsNullOrWhiteSpace(fmpKey)) return ([], "no FMP key (Settings → Data feeds)");
        var path = list switch
        {
            MoverList.Gainers => "biggest-gainers",
            MoverList.Losers => "biggest-losers",
            _ => "most-actives",
        };
        try
        {
            using var response = await _http.GetAsync(BaseUrl + path + "?apikey=" + Uri.EscapeDataString(fmpKey.Trim()), token).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode) return ([], "FMP " + path + ": HTTP " + (int)response.StatusCode);
            var movers = Read(await response.Content.ReadAsStringAsync(token).ConfigureAwait(false));
            return (movers, movers.Count == 0 ? "FMP " + path + ": empty list" : null);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { throw; }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException)
        {
            return ([], "FMP " + path + ": " + (ex is OperationCanceledException ? "timeout" : ex.Message));
        }
    }

    /// <summary>FMP's mover rows (symbol, name, price, changesPercentage); rows without a symbol or
    /// a change are skipped. Pure.</summary>
    public static IReadOnlyList<MarketMover> Read(string json)
    {
        var movers = new List<MarketMover>();
        try
        {
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.ValueKind != JsonValueKind.Array) return movers;
            foreach (var e in doc.RootElement.EnumerateArray())
            {
                if (e.ValueKind != JsonValueKind.Object || Text(e, "symbol") is not { Length: > 0 } symbol
                    || Num(e, "changesPercentage") is not { } pct) continue;
                movers.Add(new MarketMover(symbol, Text(e, "name") ?? "", Num(e, "price"), pct,
                    Num(e, "volume") is { } v ? (long)v : null, Num(e, "avgVolume") is { } a ? (long)a : null, "FMP"));
            }
        }
        catch (JsonException) { }
        return movers;
    }

    private static string? Text(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    private static decimal? Num(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && (v.ValueKind == JsonValueKind.Number ? v.TryGetDecimal(out var d)
            : v.ValueKind == JsonValueKind.String && decimal.TryParse(v.GetString()?.Trim('%', '(', ')', '+'), NumberStyles.Number, CultureInfo.InvariantCulture, out d)) ? d : null;
}
