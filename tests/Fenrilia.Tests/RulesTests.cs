/*
 * Unit tests pin rules from the shared abstractions and the shell bridge: which background names
 * the bridge reports, how the single-instance key is derived, how monitored-folder ids and config
 * are read and written, and which folders may be added. The background test fills RecordingHost's
 * temporary www folder and reads the reply the bridge posts; the others call static helpers
 * directly.
 */
using Fenrilia.Abstractions;

namespace Fenrilia.Tests;

public class RulesTests
{
    [Fact]
    public async Task BackgroundsAnswerOnlyCompletePairs()
    {
        using var h = new RecordingHost();
        var dir = Directory.CreateDirectory(Path.Combine(h.WwwRoot, "_content", "Fenrilia.Client.UI", "backgrounds")).FullName;
        // Sea has only a dark file, dune only a light one, and logo has neither suffix, so only
        // "a" and "plain" form complete pairs, expected in that order.
        foreach (var f in new[] { "sea-dark.png", "plain-light.png", "plain-dark.png", "dune-light.png", "logo.png", "a-light.png", "a-dark.png" })
            File.WriteAllBytes(Path.Combine(dir, f), []);
        var reply = await h.Ask("""{"bg":1,"id":4}""");
        Assert.Equal(["a", "plain"], reply.GetProperty("prefixes").EnumerateArray().Select(p => p.GetString()));
    }

    [Fact]
    public void SingleInstanceKeyIsAShortStableTokenPerPath()
    {
        var key = SingleInstanceKey.Derive("/Applications/Fenrilia.app/Contents/MacOS/Fenrilia");
        Assert.Matches("^[0-9a-f]{16}$", key);
        // The same path in different letter case must give the same key.
        Assert.Equal(key, SingleInstanceKey.Derive("/applications/FENRILIA.app/Contents/MacOS/fenrilia"));
        Assert.NotEqual(key, SingleInstanceKey.Derive("/Users/me/Fenrilia.app/Contents/MacOS/Fenrilia"));
    }

    [Fact]
    public void FolderConfigReadsIdsAndRoundTrips()
    {
        Assert.Equal("ab12", FolderConfig.FolderIdFor("folder/ab12"));
        Assert.Equal("ab12", FolderConfig.FolderIdFor("folder/ab12/sub/deeper"));
        Assert.Null(FolderConfig.FolderIdFor("folder"));
        Assert.Null(FolderConfig.FolderIdFor("notes"));
        // Only a first segment of exactly "folder" followed by an id counts; "folders" does not.
        Assert.Null(FolderConfig.FolderIdFor("folders/ab12"));

        // The embedded quotes check that serialization escapes path text so the round trip is
        // lossless.
        MonitoredFolder[] folders = [new("ab12", "/w/Projects", "Work", true), new("cd34", "/w/Old \"notes\"", "Old", false)];
        Assert.Equal(folders, FolderConfig.Parse(FolderConfig.Serialize(folders)));
        Assert.Equal("Work", FolderConfig.Parse("""[{"id":"ab12","path":"/w","name":"Work","sub":true}]""")[0].Name);
    }

    [Fact]
    public void FolderGuardsRefuseOverlapsIgnoringCaseAndTrailingSeparators()
    {
        var notes = "/home/me/Documents/notes";
        string[] monitored = ["/home/me/Work"];
        Assert.Null(FolderGuards.Validate("/home/me/Photos", notes, monitored));
        // The folders notes-old and Workshop share only a text prefix with guarded folders, so
        // overlap is judged by whole path segments.
        Assert.Null(FolderGuards.Validate("/home/me/notes-old", notes, monitored));
        Assert.Null(FolderGuards.Validate("/home/me/Workshop", notes, monitored));
        // Refused: notes in other case or with a trailing slash, a folder inside notes, its
        // parent, the monitored folder, one inside it, and a common ancestor.
        foreach (var refused in new[] { "/home/me/documents/NOTES/", "/home/me/Documents/notes/sub", "/home/me/Documents", "/home/me/work/", "/home/me/Work/a", "/home/me" })
            Assert.NotNull(FolderGuards.Validate(refused, notes, monitored));
    }
}
