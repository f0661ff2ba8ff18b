/*
 * Fetches currency rates over HTTP from a URL that an environment variable can override, parses
 * them through RateParsing.RatesFromJson and wraps a non-empty result in a RateSnapshot.
 * TryFetchAsync turns failed status codes, request errors, timeouts and malformed JSON into null,
 * and FetchAsync turns that null or an empty map into an InvalidOperationException.
 */
using System.Net.Http;
using Fenrilia.Abstractions;

namespace Fenrilia.Currency;

/// <summary>
/// USD-anchored rate provider backed by the keyless Frankfurter API.
/// </summary>
public sealed class HttpRateProvider
{
    /// <summary>
    /// The property is read on every access, so a changed environment variable takes effect on the
    /// next fetch.
    /// </summary>
    private static Uri Provider => new(Environment.GetEnvironmentVariable("FENRILIA_RATES_URL") ?? "https://api.frankfurter.dev/v1/latest?base=USD");
    private HttpClient _http;

    public HttpRateProvider(HttpClient http)
    {
        _http = http;
    }

    /// <summary>Fetches the USD-anchored rates. Throws <see cref="InvalidOperationException"/>
    /// when no rates are available.</summary>
    public async Task<RateSnapshot> FetchAsync(CancellationToken ct = default)
    {
        var rates = await TryFetchAsync(Provider, ct);
        if (rates is null || rates.Count == 0)
        {
            throw new InvalidOperationException("No currency rates available from Frankfurter.");
        }

        return new(rates);
    }

    private async Task<IReadOnlyDictionary<string, decimal>?> TryFetchAsync(Uri uri, CancellationToken ct)
    {
        try
        {
            using var response = await _http.GetAsync(uri, ct);
            if (!response.IsSuccessStatusCode)
            {
                return null;
            }

            var parsed = RateParsing.RatesFromJson(await response.Content.ReadAsStringAsync(ct));
            // An empty map is reported as null, so callers see it like any other failure.
            return parsed.Count > 0 ? parsed : null;
        }
        catch (HttpRequestException)
        {
            return null;
        }
        catch (TaskCanceledException)
        {
            return null;
        }
        catch (System.Text.Json.JsonException)
        {
            return null;
        }
    }
}
