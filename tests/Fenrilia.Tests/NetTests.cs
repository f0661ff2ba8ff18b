/*
 * Network-facing bridge tests run against the shared MarketStub fixture; tests that point a
 * setting at a bad URL restore the fixture's URL in finally so later tests still reach the stub.
 */
using System.Text.Json;
using Fenrilia.Currency;
using Velopack;
using Velopack.Locators;

namespace Fenrilia.Tests;

public class NetTests(MarketStubFixture stub) : IClassFixture<MarketStubFixture>
{
    [Fact]
    public async Task QuotesAnswerKnownSymbolsAndLeaveOutUnknownOnes()
    {
        using var h = new RecordingHost();
        // The query mixes spaces, case, an unknown symbol and a duplicate; the answer holds two
        // quotes in request order, and its netr echoes the id.
        var reply = await h.Ask("""{"net":"quotes","id":3,"q":"AAPL, msft,NOPE,aapl"}""");
        Assert.Equal(3, reply.GetProperty("netr").GetInt32());
        var quotes = reply.GetProperty("quotes").EnumerateArray().ToList();
        Assert.Equal(["AAPL", "MSFT"], quotes.Select(q => q.GetProperty("symbol").GetString()));
        // The price comes back as a JSON string, keeping the stub's decimal digits exactly.
        Assert.Equal(("227.52", "USD", "Apple Inc."), (quotes[0].GetProperty("price").GetString(), quotes[0].GetProperty("currency").GetString(), quotes[0].GetProperty("name").GetString()));

        // Nothing listens on port 1, so the request fails and the reply carries ok false; the
        // answer is taken from a host made after the setting changes.
        Environment.SetEnvironmentVariable("FENRILIA_QUOTES_URL", "http://127.0.0.1:1");
        try
        {
            using var offline = new RecordingHost();
            Assert.False((await offline.Ask("""{"net":"quotes","id":4,"q":"AAPL"}""")).GetProperty("ok").GetBoolean());
        }
        finally { Environment.SetEnvironmentVariable("FENRILIA_QUOTES_URL", stub.Url); }
    }

    [Fact]
    public async Task SearchFindsSymbolsByAFragmentOfTheName()
    {
        using var h = new RecordingHost();
        // "volvo" matches only through the company name, not the symbol, and exactly one match is
        // expected.
        var found = Assert.Single((await h.Ask("""{"net":"search","id":3,"q":"volvo"}""")).GetProperty("symbols").EnumerateArray());
        Assert.Equal(("VOLV-B.ST", "AB Volvo (publ)"), (found.GetProperty("symbol").GetString(), found.GetProperty("name").GetString()));
        // A whitespace-only query gives an empty symbols list.
        Assert.Empty((await h.Ask("""{"net":"search","id":4,"q":"  "}""")).GetProperty("symbols").EnumerateArray());
    }

    [Fact]
    public async Task RatesAreUsdAnchoredAndAnErrorAnswersNotOk()
    {
        using var h = new RecordingHost();
        var rates = (await h.Ask("""{"net":"rates","id":3}""")).GetProperty("rates").EnumerateArray()
            .ToDictionary(r => r.GetProperty("code").GetString()!, r => r.GetProperty("rate").GetString());
        // Rates are quoted per US dollar with USD itself left out of the list.
        Assert.Equal("0.92", rates["EUR"]);
        Assert.DoesNotContain("USD", rates.Keys);

        // The stub has no XYZ base and answers 404, so the provider throws and the bridge turns
        // that into a not-ok reply with a message.
        Environment.SetEnvironmentVariable("FENRILIA_RATES_URL", stub.Url + "/v1/latest?base=XYZ");
        try
        {
            await Assert.ThrowsAsync<InvalidOperationException>(() => new HttpRateProvider(new HttpClient()).FetchAsync());
            var failed = await h.Ask("""{"net":"rates","id":4}""");
            Assert.Equal((4, false), (failed.GetProperty("netr").GetInt32(), failed.GetProperty("ok").GetBoolean()));
            Assert.Equal("No currency rates available from Frankfurter.", failed.GetProperty("error").GetString());
        }
        finally { Environment.SetEnvironmentVariable("FENRILIA_RATES_URL", stub.Url + "/v1/latest?base=USD"); }
    }

    [Fact]
    public async Task UpdateCheckAnswersTheNewerRelease()
    {
        using var h = new RecordingHost();
        // The locator reports the installed version as 1.0.0 so that the release served from the
        // stub's updates folder counts as newer.
        VelopackApp.Build().SetLocator(new TestVelopackLocator("Fenrilia", "1.0.0", Path.Combine(h.DataRoot, "packages"), null)).Run();
        await h.Bridge.HandleUpdateCheckAsync("");
        Assert.Contains("updr:1.1.0", h.Posted);
    }
}
