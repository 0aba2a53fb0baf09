/*
 * Turns a quote JSON payload into live quotes keyed by symbol and picks one of them as a market
 * quote. The payload can be a single object or an array of objects. ReadPrices parses the text and
 * passes each element to TryAdd, which keeps only entries with a positive price and a non-blank
 * symbol. TryDecimal accepts values sent as JSON numbers or as invariant-culture strings. TryRead
 * builds on ReadPrices and stamps its result with the local time and the "fmp" source tag.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using JalteTo.Core.Files;

namespace JalteTo.Core.Market;

public static class FmpQuoteParser
{
    public static MarketQuote? TryRead(string json, string folder, string fallbackSymbol)
    {
        IReadOnlyDictionary<string, LiveQuote> quotes = ReadPrices(json);
        if (quotes.Count == 0)
        {
            return null;
        }
        // The dictionary ignores case, so a fallback of "abc" matches a payload symbol "ABC", but
        // the quote carries the fallback spelling.
        if (quotes.TryGetValue(fallbackSymbol, out LiveQuote? preferred))
        {
            return new MarketQuote(folder, fallbackSymbol, preferred.Price, preferred.DailyChange(), DateTime.Now, "fmp");
        }
        // Without a match, whichever entry the dictionary enumerates first is used.
        KeyValuePair<string, LiveQuote> first = quotes.First();
        return new MarketQuote(folder, first.Key, first.Value.Price, first.Value.DailyChange(), DateTime.Now, "fmp");
    }

    public static IReadOnlyDictionary<string, LiveQuote> ReadPrices(string json)
    {
        Dictionary<string, LiveQuote> found = new(StringComparer.OrdinalIgnoreCase);
        // Blank input, or a root that is neither an object nor an array, yields an empty result
        // rather than an error.
        if (string.IsNullOrWhiteSpace(json))
        {
            return found;
        }
        // Malformed JSON is swallowed, and because Parse throws before anything is added, the
        // result is empty.
        try
        {
            using JsonDocument document = JsonDocument.Parse(json);
            JsonElement root = document.RootElement;
            if (root.ValueKind == JsonValueKind.Object)
            {
                TryAdd(found, root);
            }
            else if (root.ValueKind == JsonValueKind.Array)
            {
                foreach (JsonElement item in root.EnumerateArray())
                {
                    TryAdd(found, item);
                }
            }
        }
        catch (JsonException)
        {
        }
        return found;
    }

    private static void TryAdd(Dictionary<string, LiveQuote> found, JsonElement item)
    {
        // Price is read from "price" and falls back to "last"; a zero or negative price drops the
        // item.
        if (item.ValueKind != JsonValueKind.Object || !TryDecimal(item, out decimal price, "price", "last") || price <= 0m)
        {
            return;
        }
        string symbol = item.TryGetProperty("symbol", out JsonElement name) && name.ValueKind == JsonValueKind.String ? name.GetString() ?? "" : "";
        // An item whose symbol is missing or not a string is skipped, and a repeated symbol
        // overwrites the earlier entry.
        if (string.IsNullOrWhiteSpace(symbol))
        {
            return;
        }
        decimal? change = TryDecimal(item, out decimal actual, "change") ? actual : null;
        // For example, price 101 with change 1 and no previous close gives 100; with neither
        // field, previous stays null.
        decimal? previous = TryDecimal(item, out decimal close, "previousClose", "previousclose", "prevclose") ? close : null;
        // A change without a previous close still yields the day's move: the close is price less change.
        found[symbol] = new LiveQuote(price, null, previous ?? (price - change), QuoteTime.Read(item, false, "timestamp"), null);
    }

    private static bool TryDecimal(JsonElement item, out decimal value, params string[] names)
    {
        value = 0m;
        // Names are tried in order, and one that is present but not a parsable number falls
        // through to the next; on failure, value ends as zero.
        foreach (string name in names)
        {
            if (!item.TryGetProperty(name, out JsonElement property))
            {
                continue;
            }
            if (property.ValueKind == JsonValueKind.Number && property.TryGetDecimal(out value))
            {
                return true;
            }
            if (property.ValueKind == JsonValueKind.String && decimal.TryParse(property.GetString(), NumberStyles.Number, CultureInfo.InvariantCulture, out value))
            {
                return true;
            }
        }
        return false;
    }
}
