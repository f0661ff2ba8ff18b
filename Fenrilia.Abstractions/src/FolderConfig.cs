using System.Text.Json;
using System.Text.Json.Serialization;

namespace Fenrilia.Abstractions;

/// <summary>Monitored folders: their logical dirs ("folder/&lt;id&gt;[/…]") and kv/folders.json.</summary>
public static class FolderConfig
{
    /// <summary>
    /// These JSON keys are the on-disk names in kv/folders.json. Renaming them would stop existing
    /// files from loading.
    /// </summary>
    private sealed record Entry(
        [property: JsonPropertyName("id")] string Id,
        [property: JsonPropertyName("path")] string Path,
        [property: JsonPropertyName("name")] string Name,
        [property: JsonPropertyName("sub")] bool Sub);

    /// <summary>The monitored folder id of a dir, or null when the dir is not a monitored folder's.</summary>
    public static string? FolderIdFor(string dir)
    {
        var parts = dir.Split('/');
        // "folder/ab12/x" gives "ab12". "folder", "folder/" and "notes/folder" give null.
        return parts.Length >= 2 && parts[0] == "folder" && parts[1].Length > 0 ? parts[1] : null;
    }

    /// <summary>
    /// A JSON literal null gives an empty list. Malformed JSON throws, and LoadFolders catches
    /// that.
    /// </summary>
    public static IReadOnlyList<MonitoredFolder> Parse(string json) =>
        (JsonSerializer.Deserialize<List<Entry>>(json) ?? new())
            .Select(e => new MonitoredFolder(e.Id, e.Path, e.Name, e.Sub)).ToList();

    public static string Serialize(IReadOnlyList<MonitoredFolder> folders) =>
        JsonSerializer.Serialize(folders.Select(f => new Entry(f.Id, f.Path, f.Name, f.Subfolders)));
}
