/*
 * Plain result records for a fetched quote and for a symbol search match.
 */
namespace Fenrilia.Stocks;

public sealed record StockQuote(string Symbol, decimal Price, string Currency, string Name);

public sealed record SymbolMatch(string Symbol, string Name);
