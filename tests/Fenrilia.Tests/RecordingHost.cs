using System.Collections.Concurrent;
using System.Text.Json;
using Fenrilia.Client.Shell.Core;

namespace Fenrilia.Tests;

/// <summary>An <see cref="IShellHost"/> over temp folders that records what the bridge posts.</summary>
internal sealed class RecordingHost : IShellHost, IDisposable
{
    /// <summary>
    /// Each host gets its own temp tree, which is deleted on Dispose.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("fenrilia-").FullName;

    public RecordingHost()
    {
        // Only the data folder is made here. The notes tree is left for the bridge to create.
        Directory.CreateDirectory(DataRoot);
        Bridge = Open();
    }

    public ShellBridge Bridge { get; private set; }
    public ConcurrentQueue<string> Posted { get; } = new();
    public string? PickAnswer { get; set; }
    public string DataRoot => Path.Combine(_root, "data");
    public string DocumentsRoot => Path.Combine(_root, "docs");
    public string WwwRoot => Path.Combine(_root, "www");
    public string Notes => Path.Combine(DocumentsRoot, "notes");

    public void PostToWeb(string message) => Posted.Enqueue(message);
    /// <summary>
    /// Actions run inline, so UI-thread work finishes within the bridge call.
    /// </summary>
    public void InvokeOnUiThread(Action action) => action();
    public void Log(string message) { }
    public string? PickFolder() => PickAnswer;

    /// <summary>A new bridge on the same folders, as at the next launch.</summary>
    public ShellBridge Open()
    {
        var bridge = new ShellBridge(this);
        bridge.Start();
        return bridge;
    }

    public void Relaunch()
    {
        // The old bridge is disposed first, so only one bridge serves the folders at a time.
        Bridge.Dispose();
        Bridge = Open();
    }

    /// <summary>Sends one bridge message and returns the reply it posted.</summary>
    public async Task<JsonElement> Ask(string json)
    {
        // Clearing first ties the reply to this message. Bare pushes such as "noteschanged" don't
        // start with '{' and are skipped. If no JSON is posted, this throws.
        Posted.Clear();
        await Bridge.HandleBridgeJsonAsync(json);
        return JsonDocument.Parse(Posted.Last(m => m.StartsWith('{'))).RootElement;
    }

    public void Dispose()
    {
        Bridge.Dispose();
        Directory.Delete(_root, true);
    }
}
