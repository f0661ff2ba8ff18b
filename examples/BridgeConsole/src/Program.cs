// Example host of ShellBridge: does a desktop shell's part on a console. One message per stdin line,
// routed as the WebKit host routes the page's messages; each posted string on its own stdout line.
using Fenrilia.Client.Shell.Core;
using Velopack;

VelopackApp.Build().Run();
if (args.Length < 2)
{
    Console.Error.WriteLine("usage: BridgeConsole DATA_DIR DOCUMENTS_DIR");
    return 2;
}

using var bridge = new ShellBridge(new ConsoleHost(Directory.CreateDirectory(args[0]).FullName, Path.GetFullPath(args[1])));
bridge.Start();
while (Console.ReadLine() is { } line)
{
    if (line.StartsWith("updc:", StringComparison.Ordinal)) await bridge.HandleUpdateCheckAsync(line[5..]);
    else if (line == "upda") await bridge.HandleUpdateApplyAsync();
    else await bridge.HandleBridgeJsonAsync(line);
}
return 0;

internal sealed class ConsoleHost(string dataRoot, string documentsRoot) : IShellHost
{
    public string DataRoot => dataRoot;
    public string DocumentsRoot => documentsRoot;
    public string WwwRoot => Path.Combine(AppContext.BaseDirectory, "wwwroot");
    public void PostToWeb(string message) => Console.WriteLine(message);
    public void InvokeOnUiThread(Action action) => action();
    public void Log(string message) => Console.Error.WriteLine(message);

    // The next stdin line; an empty one cancels.
    public string? PickFolder() => Console.ReadLine() is { Length: > 0 } path ? path : null;
}
