/*
 * Test fixture that runs the MarketStub server as a child process and points the quote, rate and
 * update settings at it for the tests that share it.
 */
using System.Diagnostics;

namespace Fenrilia.Tests;

/// <summary>Starts stubs/MarketStub on a free loopback port and points the three settings at it.</summary>
public sealed class MarketStubFixture : IDisposable
{
    private readonly Process _stub;

    public MarketStubFixture()
    {
        var dll = Path.Combine(AppContext.BaseDirectory, "MarketStub.dll");
        // Asking for port 0 lets the operating system choose a free port; the chosen one is
        // learned from the server's startup output.
        _stub = Process.Start(new ProcessStartInfo("dotnet", [dll, "--urls", "http://127.0.0.1:0", "--Logging:LogLevel:Microsoft.AspNetCore", "Warning"])
        {
            RedirectStandardOutput = true,
            WorkingDirectory = AppContext.BaseDirectory,
        })!;
        string? line;
        // Output is read line by line until the listening line appears or the stream ends.
        while ((line = _stub.StandardOutput.ReadLine()) != null && !line.Contains("Now listening on: ")) { }
        // If output ended first, line is null and the fixture fails with this exception.
        Url = line?.Split("Now listening on: ")[1].Trim() ?? throw new InvalidOperationException("MarketStub did not start");
        // Keeps draining the redirected output so the child cannot block on a full pipe.
        _ = _stub.StandardOutput.BaseStream.CopyToAsync(Stream.Null);
        // These are process-wide settings, so they reach any provider created later in the same
        // test process.
        Environment.SetEnvironmentVariable("FENRILIA_RATES_URL", Url + "/v1/latest?base=USD");
        Environment.SetEnvironmentVariable("FENRILIA_QUOTES_URL", Url);
        Environment.SetEnvironmentVariable("FENRILIA_UPDATE_URL", Url + "/updates");
    }

    public string Url { get; }

    public void Dispose()
    {
        _stub.Kill();
        _stub.Dispose();
    }
}
