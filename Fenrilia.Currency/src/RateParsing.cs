/*
 * Turns a JSON body into a map of currency code to decimal rate, taken from its "rates" object.
 */
using System.Text.Json;

namespace Fenrilia.Currency;

/// <summary>Parses a Frankfurter API response (<c>{"rates":{"EUR":0.91,...}}</c>) into a decimal map.</summary>
public static class RateParsing
{
    public static IReadOnlyDictionary<string, decimal> RatesFromJson(string json)
    {
        // Keys compare case-insensitively, so "eur" and "EUR" land in one entry and the later one
        // wins.
        var map = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);
        using var doc = JsonDocument.Parse(json);
        if (doc.RootElement.TryGetProperty("rates", out var rates) && rates.ValueKind == JsonValueKind.Object)
        {
            foreach (var prop in rates.EnumerateObject())
            {
                // Non-numeric values, and numbers that don't fit a decimal, are skipped instead of
                // failing the whole parse.
                if (prop.Value.ValueKind == JsonValueKind.Number && prop.Value.TryGetDecimal(out var v))
                {
                    map[prop.Name] = v;
                }
            }
        }

        return map;
    }
}
