/*
 * Fetches quotes one symbol at a time and runs symbol searches against a configurable base URL,
 * leaving JSON parsing to QuoteParsing.
 */
namespace Fenrilia.Stocks;

/// <summary>
/// Stock quotes and symbol search from Yahoo Finance (base overridable with FENRILIA_QUOTES_URL).
/// </summary>
public sealed class YahooQuoteProvider
{
    /// <summary>
    /// Read once when the provider is created, so a later change of FENRILIA_QUOTES_URL affects
    /// only new instances; trimming the slash keeps the joined paths from holding "//".
    /// </summary>
    private readonly string _base = (Environment.GetEnvironmentVariable("FENRILIA_QUOTES_URL") ?? "https://query1.finance.yahoo.com").TrimEnd('/');
    private readonly HttpClient _http;

    public YahooQuoteProvider(HttpClient http)
    {
        _http = http;
    }

    /// <summary>Quotes for the distinct symbols; a symbol with no quote is left out.</summary>
    public async Task<IReadOnlyList<StockQuote>> FetchManyAsync(IEnumerable<string> symbols, CancellationToken ct = default)
    {
        var quotes = new List<StockQuote>();
        // Duplicates differing only in case are fetched once, keeping the first spelling: "AAPL,
        // aapl" gives one request.
        foreach (var symbol in symbols.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            using var response = await _http.GetAsync($"{_base}/v8/finance/chart/{Uri.EscapeDataString(symbol)}?range=1d&interval=1d", ct);
            // Non-success statuses such as the 404 for an unknown symbol are skipped, while
            // exceptions from the request itself propagate to the caller.
            if (!response.IsSuccessStatusCode) continue;
            var quote = QuoteParsing.QuoteFromChartJson(await response.Content.ReadAsStringAsync(ct), symbol);
            if (quote != null) quotes.Add(quote);
        }

        return quotes;
    }

    public async Task<IReadOnlyList<SymbolMatch>> SearchAsync(string query, CancellationToken ct = default)
    {
        // A blank or whitespace query returns an empty list without any request.
        if (string.IsNullOrWhiteSpace(query)) return Array.Empty<SymbolMatch>();
        var json = await _http.GetStringAsync($"{_base}/v1/finance/search?q={Uri.EscapeDataString(query.Trim())}&quotesCount=10&newsCount=0", ct);
        return QuoteParsing.MatchesFromSearchJson(json);
    }
}
