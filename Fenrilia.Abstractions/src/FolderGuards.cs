namespace Fenrilia.Abstractions;

/// <summary>Whether a folder may be added as a monitored folder.</summary>
public static class FolderGuards
{
    /// <summary>Null when the folder may be monitored; else the reason, for the user.</summary>
    public static string? Validate(string path, string notesRoot, IEnumerable<string> monitoredPaths)
    {
        // Both sides are made full and trimmed, so relative forms and trailing separators compare
        // alike.
        var p = Full(path);
        var notes = Full(notesRoot);
        // The notes-folder checks run before the monitored ones, so their reason is the one
        // reported when both apply.
        if (Same(p, notes)) return "That's the notes folder.";
        if (Inside(p, notes)) return "That folder is inside the notes folder.";
        if (Inside(notes, p)) return "That folder contains the notes folder.";
        foreach (var m in monitoredPaths.Select(Full))
        {
            if (Same(p, m)) return "That folder is already monitored.";
            if (Inside(p, m)) return "That folder is inside a monitored folder.";
            if (Inside(m, p)) return "That folder contains a monitored folder.";
        }
        return null;
    }

    // Full paths compared as ShellBridge.PathsEqual does: case and trailing separators ignored.
    private static string Full(string path) => Path.GetFullPath(path).TrimEnd('/', '\\');

    private static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The separator check keeps "C:\notes2" from counting as inside "C:\notes". Equal paths are
    /// never "inside" each other.
    /// </summary>
    private static bool Inside(string child, string parent) =>
        child.Length > parent.Length && child.StartsWith(parent, StringComparison.OrdinalIgnoreCase)
        && (child[parent.Length] == '/' || child[parent.Length] == '\\');
}
