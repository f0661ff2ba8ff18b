namespace Fenrilia.Abstractions;

/// <summary>The notes folder's default layout: its hidden trash.</summary>
public static class NotesFolderScaffold
{
    /// <summary>
    /// CreateDirectory does nothing when ".trash" already exists, so repeated calls are harmless.
    /// </summary>
    public static void Ensure(string notesRoot) => Directory.CreateDirectory(Path.Combine(notesRoot, ".trash"));
}
