/*
 * Hosts the app on macOS through raw Objective-C messages: Run builds the window, web view and one
 * runtime handler class, starts the bridge, then blocks in the AppKit run loop. The native
 * callbacks are static unmanaged methods, so they reach the single instance through s_host. Page
 * messages arrive in OnScriptMessage and go to Route, which hands each to the bridge by its
 * prefix. Any thread can queue work with InvokeOnUiThread; the queue is drained on the main thread
 * by the handler's drainUiQueue: method, which is how PostToWeb runs its script there.
 */
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Text.Json;
using Fenrilia.Client.Shell.Core;

namespace Fenrilia.Client.WebKit;

/// <summary>
/// The macOS shell: one NSWindow holding a WKWebView that loads wwwroot/index.html. The page's
/// messages reach <see cref="ShellBridge"/> through the "fenrilia" script message handler and the
/// bridge's posts go back through window.fenriliaReceive.
/// </summary>
internal sealed class MacAppHost : IShellHost
{
    /// <summary>
    /// KeyN and the two modifier flags are combined only in the GlobalHotkey.Register call in Run;
    /// the four window flags are OR-ed into the NSWindow style mask.
    /// </summary>
    private const uint KeyN = 45, ControlKey = 0x1000, OptionKey = 0x0800;
    private const nuint Titled = 1, Closable = 2, Miniaturizable = 4, Resizable = 8, BackingBuffered = 2;

    /// <summary>
    /// Unmanaged callbacks cannot capture an instance, so they find the host here; each one checks
    /// it for null before use.
    /// </summary>
    private static MacAppHost? s_host;
    /// <summary>
    /// Filled from any thread by InvokeOnUiThread and emptied only in OnDrainUiQueue on the main
    /// thread.
    /// </summary>
    private readonly ConcurrentQueue<Action> _uiQueue = new();
    private ShellBridge? _bridge;
    private nint _app, _window, _webView, _handler;

    private static string Home => Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

    public string DataRoot { get; } = Directory.CreateDirectory(Path.Combine(Home, "Library", "Application Support", "Fenrilia")).FullName;
    public string DocumentsRoot { get; } = Path.Combine(Home, "Documents");
    public string WwwRoot { get; } = Path.Combine(AppContext.BaseDirectory, "wwwroot");

    public void Log(string message) => Console.Error.WriteLine(message);

    public unsafe void Run()
    {
        s_host = this;
        _app = ObjC.Msg(ObjC.Cls("NSApplication"), "sharedApplication");
        ObjC.Send(_app, ObjC.Sel("setActivationPolicy:"), 0); // NSApplicationActivationPolicyRegular

        // One runtime class serves as the page's script message handler, the application delegate,
        // the surface notification target and the target of queue drains; its type encodings must
        // match the unmanaged signatures given beside them.
        var handlerClass = ObjC.DefineClass("FenriliaHandler", "WKScriptMessageHandler",
            ("userContentController:didReceiveScriptMessage:", (nint)(delegate* unmanaged<nint, nint, nint, nint, void>)&OnScriptMessage, "v@:@@"),
            ("surface:", (nint)(delegate* unmanaged<nint, nint, nint, void>)&OnSurface, "v@:@"),
            ("drainUiQueue:", (nint)(delegate* unmanaged<nint, nint, nint, void>)&OnDrainUiQueue, "v@:@"),
            ("applicationShouldTerminateAfterLastWindowClosed:", (nint)(delegate* unmanaged<nint, nint, nint, byte>)&OnLastWindowClosed, "c@:@"),
            ("applicationWillTerminate:", (nint)(delegate* unmanaged<nint, nint, nint, void>)&OnWillTerminate, "v@:@"));
        _handler = ObjC.New(handlerClass);
        ObjC.Send(_app, ObjC.Sel("setDelegate:"), _handler);

        var config = ObjC.New(ObjC.Cls("WKWebViewConfiguration"));
        // The name "fenrilia" is the handler name the page posts its messages to.
        ObjC.Send(ObjC.Msg(config, "userContentController"), ObjC.Sel("addScriptMessageHandler:name:"), _handler, ObjC.Str("fenrilia"));

        var frame = new CGRect(0, 0, 1100, 760);
        _window = ObjC.Send(ObjC.Msg(ObjC.Cls("NSWindow"), "alloc"), ObjC.Sel("initWithContentRect:styleMask:backing:defer:"),
            frame, Titled | Closable | Miniaturizable | Resizable, BackingBuffered, 0);
        _webView = ObjC.Send(ObjC.Msg(ObjC.Cls("WKWebView"), "alloc"), ObjC.Sel("initWithFrame:configuration:"), frame, config);
        ObjC.Send(_window, ObjC.Sel("setTitle:"), ObjC.Str("Fenrilia"));
        ObjC.Send(_window, ObjC.Sel("setContentView:"), _webView);
        ObjC.Msg(_window, "center");
        ObjC.Send(_webView, ObjC.Sel("loadFileURL:allowingReadAccessToURL:"),
            FileUrl(Path.Combine(WwwRoot, "index.html")), FileUrl(WwwRoot));

        // The bridge starts only after the web view is loading and the handler exists, so posts
        // and page messages have somewhere to go.
        _bridge = new ShellBridge(this);
        _bridge.Start();
        MacSingleInstance.ObserveSurface(_handler, "surface:");
        GlobalHotkey.Register(KeyN, ControlKey | OptionKey, Surface);
        Surface();
        // This call blocks in the AppKit event loop; the following Dispose runs only if it
        // returns.
        ObjC.Msg(_app, "run");
        _bridge.Dispose();
    }

    private static nint FileUrl(string path) => ObjC.Send(ObjC.Cls("NSURL"), ObjC.Sel("fileURLWithPath:"), ObjC.Str(path));

    private void Surface()
    {
        ObjC.Send(_app, ObjC.Sel("activateIgnoringOtherApps:"), 1);
        ObjC.Send(_window, ObjC.Sel("makeKeyAndOrderFront:"), 0);
    }

    /// <summary>
    /// Serializing the message as JSON turns it into a quoted JavaScript string literal, so quotes
    /// or newlines in it cannot break the script.
    /// </summary>
    public void PostToWeb(string message) => InvokeOnUiThread(() =>
    {
        var script = ObjC.Str("window.fenriliaReceive(" + JsonSerializer.Serialize(message) + ")");
        ObjC.Send(_webView, ObjC.Sel("evaluateJavaScript:completionHandler:"), script, 0);
        // Str returns a retained NSString, so it is released once the script has been handed over.
        ObjC.Msg(script, "release");
    });

    public void InvokeOnUiThread(Action action)
    {
        _uiQueue.Enqueue(action);
        // waitUntilDone is 0, so this returns at once; every enqueue schedules a drain, and a
        // drain that runs after an earlier one emptied the queue simply finds nothing.
        ObjC.Send(_handler, ObjC.Sel("performSelectorOnMainThread:withObject:waitUntilDone:"), ObjC.Sel("drainUiQueue:"), 0, 0);
    }

    // Called from the page's messages, so on the main thread as the panel needs.
    public string? PickFolder()
    {
        var panel = ObjC.Msg(ObjC.Cls("NSOpenPanel"), "openPanel");
        ObjC.Send(panel, ObjC.Sel("setCanChooseDirectories:"), 1);
        ObjC.Send(panel, ObjC.Sel("setCanChooseFiles:"), 0);
        ObjC.Send(panel, ObjC.Sel("setAllowsMultipleSelection:"), 0);
        // Any response other than OK, such as a cancel, gives null.
        if (ObjC.Msg(panel, "runModal") != 1) return null; // NSModalResponseOK
        return ObjC.ToManaged(ObjC.Msg(ObjC.Msg(panel, "URL"), "path"));
    }

    // Page to host, as DESIGN.md's protocol: updc:<channel>, upda, else bridge JSON.
    private async void Route(string text)
    {
        // Route is async void, so an exception escaping it would have no caller to reach; each
        // failure is logged instead.
        try
        {
            if (text.StartsWith("updc:", StringComparison.Ordinal)) await _bridge!.HandleUpdateCheckAsync(text[5..]);
            else if (text == "upda") await _bridge!.HandleUpdateApplyAsync();
            else await _bridge!.HandleBridgeJsonAsync(text);
        }
        catch (Exception e) { Log("message failed: " + e.Message); }
    }

    [UnmanagedCallersOnly]
    private static void OnScriptMessage(nint self, nint sel, nint controller, nint message)
    {
        // ToManaged gives null for a body that is not a string, and such messages are dropped.
        var text = ObjC.ToManaged(ObjC.Msg(message, "body"));
        if (text != null) s_host?.Route(text);
    }

    [UnmanagedCallersOnly]
    private static void OnSurface(nint self, nint sel, nint notification) => s_host?.Surface();

    [UnmanagedCallersOnly]
    private static void OnDrainUiQueue(nint self, nint sel, nint arg)
    {
        // Each action is caught on its own so one failure does not stop the remaining queued
        // actions.
        while (s_host != null && s_host._uiQueue.TryDequeue(out var action))
        {
            try { action(); } catch (Exception e) { s_host.Log("ui action failed: " + e.Message); }
        }
    }

    [UnmanagedCallersOnly]
    private static byte OnLastWindowClosed(nint self, nint sel, nint app) => 1;

    [UnmanagedCallersOnly]
    private static void OnWillTerminate(nint self, nint sel, nint notification) => s_host?._bridge?.Dispose();
}
