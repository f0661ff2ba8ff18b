namespace Fenrilia.Client.Shell.Core;

/// <summary>What a desktop shell hands to <see cref="ShellBridge"/>: its folders, the web view and the UI thread.</summary>
public interface IShellHost
{
    string DataRoot { get; }
    string DocumentsRoot { get; }
    string WwwRoot { get; }
    /// <summary>
    /// Receives both plain strings such as "noteschanged" and "updr:…" and JSON replies.
    /// </summary>
    void PostToWeb(string message);
    void InvokeOnUiThread(Action action);
    void Log(string message);
    /// <summary>A native folder picker; null when cancelled.</summary>
    string? PickFolder();
}
