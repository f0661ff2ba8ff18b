/*
 * Turns Yahoo Finance chart and search JSON into the stock records, tolerating missing or mistyped
 * fields instead of throwing on them; only malformed JSON itself makes JsonDocument.Parse throw.
 */
using System.Text.Json;

namespace Fenrilia.Stocks;

/// <summary>Parses Yahoo Finance chart and search responses.</summary>
public static class QuoteParsing
{
    /// <summary>The quote in {"chart":{"result":[{"meta":{...}}]}}, or null when there is no result.</summary>
    public static StockQuote? QuoteFromChartJson(string json, string symbol)
    {
        using var doc = JsonDocument.Parse(json);
        // A missing chart, a result that is absent, not an array or empty, or a first result
        // without meta all give null.
        if (!doc.RootElement.TryGetProperty("chart", out var chart)
            || !chart.TryGetProperty("result", out var result) || result.ValueKind != JsonValueKind.Array
            || result.GetArrayLength() == 0 || !result[0].TryGetProperty("meta", out var meta))
        {
            return null;
        }

        var sym = Text(meta, "symbol") ?? symbol;
        // A price that is missing or not a JSON number becomes 0 rather than failing the quote.
        var price = meta.TryGetProperty("regularMarketPrice", out var p) && p.ValueKind == JsonValueKind.Number ? p.GetDecimal() : 0m;
        // The name falls back from longName to shortName to the symbol; the currency becomes an
        // empty string when absent.
        return new(sym, price, Text(meta, "currency") ?? "", Text(meta, "longName") ?? Text(meta, "shortName") ?? sym);
    }

    /// <summary>The matches in {"quotes":[{"symbol":..,"shortname":..,"longname":..}]}.</summary>
    public static IReadOnlyList<SymbolMatch> MatchesFromSearchJson(string json)
    {
        var list = new List<SymbolMatch>();
        using var doc = JsonDocument.Parse(json);
        if (doc.RootElement.TryGetProperty("quotes", out var quotes) && quotes.ValueKind == JsonValueKind.Array)
        {
            foreach (var q in quotes.EnumerateArray())
            {
                var sym = Text(q, "symbol");
                // Entries without a usable symbol are skipped; the name falls back from longname
                // to shortname to the symbol.
                if (sym != null) list.Add(new(sym, Text(q, "longname") ?? Text(q, "shortname") ?? sym));
            }
        }

        return list;
    }

    /// <summary>
    /// Empty strings count as absent here, so the ?? fallback chains above also pass over them.
    /// </summary>
    private static string? Text(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String && v.GetString() is { Length: > 0 } s ? s : null;
}
