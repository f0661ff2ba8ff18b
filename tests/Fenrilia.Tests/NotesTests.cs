/*
 * Drives the notes side of the bridge through RecordingHost with JSON requests, checking both the
 * replies and the files on disk. File contents travel base64 encoded, hence the two helpers. Tests
 * that need state to survive a restart call Relaunch and ask again.
 */
using System.Text;
using System.Text.Json;

namespace Fenrilia.Tests;

public class NotesTests
{
    /// <summary>
    /// Encodes text the way write requests carry file data.
    /// </summary>
    private static string B64(string s) => Convert.ToBase64String(Encoding.UTF8.GetBytes(s));

    /// <summary>
    /// Decodes the base64 data field of a read reply back to text.
    /// </summary>
    private static string Text(JsonElement e) => Encoding.UTF8.GetString(Convert.FromBase64String(e.GetString()!));

    [Fact]
    public async Task NotesFilesAreWrittenListedReadAndDeleted()
    {
        using var h = new RecordingHost();
        // Even the first listing of an empty notes folder leaves its .trash directory in place.
        Assert.Empty((await h.Ask("""{"fs":"list","id":1,"dir":"notes"}""")).GetProperty("entries").EnumerateArray());
        Assert.True(Directory.Exists(Path.Combine(h.Notes, ".trash")));

        Assert.True((await h.Ask($$"""{"fs":"write","id":2,"dir":"notes","name":"a.md","data":"{{B64("hello")}}"}""")).GetProperty("ok").GetBoolean());
        var entry = Assert.Single((await h.Ask("""{"fs":"list","id":3,"dir":"notes"}""")).GetProperty("entries").EnumerateArray());
        Assert.Equal("a.md", entry.GetProperty("name").GetString());
        Assert.Equal("hello", Text((await h.Ask("""{"fs":"read","id":4,"dir":"notes","name":"a.md"}""")).GetProperty("data")));

        await h.Ask("""{"fs":"delete","id":5,"dir":"notes","name":"a.md"}""");
        Assert.False(File.Exists(Path.Combine(h.Notes, "a.md")));

        // A name of "..", a name holding a separator and a dir escaping with "../" are each
        // refused with ok false, and the reply still echoes id 6 in fsr.
        foreach (var bad in new[] { """ "dir":"notes","name":".." """, """ "dir":"notes","name":"a/b" """, """ "dir":"../x","name":"a.md" """ })
        {
            var reply = await h.Ask($$"""{"fs":"write","id":6,{{bad}},"data":""}""");
            Assert.Equal(6, reply.GetProperty("fsr").GetInt32());
            Assert.False(reply.GetProperty("ok").GetBoolean());
        }

        // A folder id that is not monitored answers ok with no entries rather than an error.
        var unknown = await h.Ask("""{"fs":"list","id":7,"dir":"folder/nope"}""");
        Assert.True(unknown.GetProperty("ok").GetBoolean());
        Assert.Empty(unknown.GetProperty("entries").EnumerateArray());
    }

    [Fact]
    public async Task NotesFolderIsMovedSavedAndResolvedAtLaunch()
    {
        using var h = new RecordingHost();
        var info = await h.Ask("""{"folder":"info","id":1}""");
        // An empty literal means no folder was chosen, and resolved then gives the default notes
        // path.
        Assert.Equal("", info.GetProperty("literal").GetString());
        Assert.Equal(h.Notes, info.GetProperty("resolved").GetString());

        await h.Ask($$"""{"fs":"write","id":2,"dir":"notes","name":"a.md","data":"{{B64("mine")}}"}""");
        await h.Ask($$"""{"fs":"write","id":3,"dir":"notes/.trash","name":"old.md","data":"{{B64("gone")}}"}""");
        var target = Path.Combine(h.DocumentsRoot, "elsewhere");
        Directory.CreateDirectory(target);
        File.WriteAllText(Path.Combine(target, "a.md"), "theirs");

        // The target already has its own a.md, so the moved one lands as "a (2).md"; the trash
        // file also moves, yet moved reports 1.
        var set = await h.Ask(JsonSerializer.Serialize(new { folder = "set", id = 4, path = target, move = true }));
        Assert.Equal(1, set.GetProperty("moved").GetInt32());
        Assert.Equal("theirs", File.ReadAllText(Path.Combine(target, "a.md")));
        Assert.Equal("mine", File.ReadAllText(Path.Combine(target, "a (2).md")));
        Assert.True(File.Exists(Path.Combine(target, ".trash", "old.md")));
        // The chosen path is stored as plain text in notesfolder.cfg under the data root.
        Assert.Equal(target, File.ReadAllText(Path.Combine(h.DataRoot, "notesfolder.cfg")));

        h.Relaunch();
        Assert.Equal(target, (await h.Ask("""{"folder":"info","id":5}""")).GetProperty("resolved").GetString());

        var name = "fenrilia-test-" + Guid.NewGuid().ToString("N");
        var home = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), name);
        try
        {
            // The path is saved with its "~/" prefix; after relaunch it resolves under the user
            // profile and the folder exists there.
            await h.Ask($$"""{"folder":"set","id":6,"path":"~/{{name}}"}""");
            h.Relaunch();
            Assert.Equal(home, (await h.Ask("""{"folder":"info","id":7}""")).GetProperty("resolved").GetString());
            Assert.True(Directory.Exists(home));
        }
        finally { if (Directory.Exists(home)) Directory.Delete(home, true); }
    }

    [Fact]
    public async Task PickAnswersTheHostsFolderOrNull()
    {
        // PickAnswer stands in for the native folder picker's result; null plays the cancel.
        using var h = new RecordingHost { PickAnswer = "/picked" };
        Assert.Equal("/picked", (await h.Ask("""{"folder":"pick","id":1}""")).GetProperty("path").GetString());
        h.PickAnswer = null;
        Assert.Equal(JsonValueKind.Null, (await h.Ask("""{"folder":"pick","id":2}""")).GetProperty("path").ValueKind);
    }

    [Fact]
    public async Task MonitoredFoldersAreGuardedKeptAndServed()
    {
        using var h = new RecordingHost();
        var outside = Path.Combine(h.DocumentsRoot, "Projects");
        Directory.CreateDirectory(Path.Combine(outside, "inner"));
        Task<JsonElement> Add(string path) => h.Ask(JsonSerializer.Serialize(new { folder = "madd", id = 1, path }));

        // A path that does not exist is refused with this exact reason.
        Assert.Equal("That folder doesn't exist.", (await Add(Path.Combine(outside, "missing"))).GetProperty("reason").GetString());
        // The notes folder and, below, a folder inside the added one are each refused with some
        // reason.
        Assert.NotNull((await Add(h.Notes)).GetProperty("reason").GetString());
        var added = (await Add(outside)).GetProperty("folder");
        var fid = added.GetProperty("id").GetString();
        // A new monitored folder takes the last segment of its path as its name.
        Assert.Equal("Projects", added.GetProperty("name").GetString());
        Assert.NotNull((await Add(Path.Combine(outside, "inner"))).GetProperty("reason").GetString());

        await h.Ask($$"""{"folder":"mupdate","id":2,"fid":"{{fid}}","name":"Work","sub":true}""");
        // Inside a monitored folder a name may hold a subpath, and the write lands in that
        // subdirectory.
        await h.Ask($$"""{"fs":"write","id":3,"dir":"folder/{{fid}}","name":"inner/n.md","data":"{{B64("x")}}"}""");
        Assert.True(File.Exists(Path.Combine(outside, "inner", "n.md")));
        var listed = (await h.Ask($$"""{"fs":"list","id":4,"dir":"folder/{{fid}}"}""")).GetProperty("entries");
        // With sub on, the folder's own listing includes files in subdirectories, named relative
        // to the folder.
        Assert.Equal("inner/n.md", Assert.Single(listed.EnumerateArray()).GetProperty("name").GetString());
        var inner = (await h.Ask($$"""{"fs":"list","id":4,"dir":"folder/{{fid}}/inner"}""")).GetProperty("entries");
        // Listing folder/<id>/inner names the file relative to that subdirectory.
        Assert.Equal("n.md", Assert.Single(inner.EnumerateArray()).GetProperty("name").GetString());

        h.Relaunch();
        var kept = Assert.Single((await h.Ask("""{"folder":"mlist","id":5}""")).GetProperty("folders").EnumerateArray());
        // The id, new name and sub flag all survive a relaunch.
        Assert.Equal((fid, "Work", true), (kept.GetProperty("id").GetString(), kept.GetProperty("name").GetString(), kept.GetProperty("sub").GetBoolean()));

        await h.Ask($$"""{"folder":"mremove","id":6,"fid":"{{fid}}"}""");
        Assert.Empty((await h.Ask("""{"folder":"mlist","id":7}""")).GetProperty("folders").EnumerateArray());
        // Removing a monitored folder only forgets it; the directory stays on disk.
        Assert.True(Directory.Exists(outside));
    }

    [Fact]
    public async Task WatcherPushesOutsideChangesButNotTheBridgesOwn()
    {
        using var h = new RecordingHost();
        await h.Ask($$"""{"fs":"write","id":1,"dir":"notes","name":"own.md","data":"{{B64("x")}}"}""");
        // The one-second wait gives the watcher time to report the bridge's own write, which must
        // not produce noteschanged.
        await Task.Delay(1000);
        Assert.DoesNotContain("noteschanged", h.Posted);

        File.WriteAllText(Path.Combine(h.Notes, "outside.md"), "y");
        // Polls for up to 50 times 100 ms for the watcher to report the outside write.
        for (var i = 0; i < 50 && !h.Posted.Contains("noteschanged"); i++) await Task.Delay(100);
        Assert.Contains("noteschanged", h.Posted);
    }
}
