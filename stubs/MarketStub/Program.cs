// Stand-in for the outside servers the program reaches: Yahoo Finance (quotes, symbol search),
// Frankfurter (currency rates) and the Velopack update host. Every answer is computed from
// market.json and the request; /updates/{file} serves the files of updates/.
using System.Text.Json;

var dataDir = AppContext.BaseDirectory;
var market = JsonSerializer.Deserialize<Market>(File.ReadAllText(Path.Combine(dataDir, "market.json")), JsonSerializerOptions.Web)!;
var symbols = new Dictionary<string, Stock>(market.Symbols, StringComparer.OrdinalIgnoreCase);
var perUsd = new Dictionary<string, decimal>(market.RatesPerUsd, StringComparer.OrdinalIgnoreCase) { ["USD"] = 1m };
var app = WebApplication.Create(args);

// Frankfurter: rates for one unit of the base currency (EUR when none is asked for).
app.MapGet("/v1/latest", (string? @base) =>
{
    var from = (@base ?? "EUR").ToUpperInvariant();
    if (!perUsd.TryGetValue(from, out var baseRate)) return Results.NotFound(new { message = "not found" });
    var rates = perUsd.Where(r => r.Key != from).ToDictionary(r => r.Key, r => Math.Round(r.Value / baseRate, 5));
    return Results.Ok(new { amount = 1.0, @base = from, date = DateTime.UtcNow.ToString("yyyy-MM-dd"), rates });
});

// Yahoo chart: the symbol's meta, or 404 with a null result and an error.
app.MapGet("/v8/finance/chart/{symbol}", (string symbol) =>
    symbols.TryGetValue(symbol, out var s)
        ? Results.Ok(new { chart = new { result = new[] { new { meta = new { symbol = symbol.ToUpperInvariant(), currency = s.Currency, regularMarketPrice = s.Price, longName = s.Name, shortName = s.Name } } }, error = (object?)null } })
        : Results.NotFound(new { chart = new { result = (object?)null, error = new { code = "Not Found", description = "No data found, symbol may be delisted" } } }));

// Yahoo search: symbols or names containing q, case-insensitive.
app.MapGet("/v1/finance/search", (string? q, int? quotesCount) => new
{
    quotes = symbols.Where(s => !string.IsNullOrWhiteSpace(q)
            && (s.Key.Contains(q.Trim(), StringComparison.OrdinalIgnoreCase) || s.Value.Name.Contains(q.Trim(), StringComparison.OrdinalIgnoreCase)))
        .Take(quotesCount ?? 10)
        .Select(s => new { symbol = s.Key, shortname = s.Value.Name, longname = s.Value.Name }),
});

// The update host: the files of the release folder.
app.MapGet("/updates/{file}", (string file) =>
{
    var path = Path.Combine(dataDir, "updates", Path.GetFileName(file));
    return File.Exists(path) ? Results.File(path, file.EndsWith(".json") ? "application/json" : "application/octet-stream") : Results.NotFound();
});

app.Run();

record Stock(string Name, string Currency, decimal Price);
record Market(Dictionary<string, decimal> RatesPerUsd, Dictionary<string, Stock> Symbols);
