/*
 * Bridges a web frontend to the local machine for non-Android hosts. Each JSON message from the
 * host goes through HandleBridgeJsonAsync, which routes it to the network, background, folder or
 * file handler; each handler parses its own fields and posts a JSON reply carrying the request id
 * back through IShellHost.PostToWeb. File-system watchers on the notes root and on each monitored
 * folder feed a shared 300 ms debounce timer, which posts "noteschanged". Writes and deletes the
 * bridge makes itself are stamped in a shared map so the watchers skip their echo. Start must run
 * before messages arrive, because it loads the notes root and folder list the handlers resolve
 * paths against.
 */
using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;
using Fenrilia.Abstractions;
using Fenrilia.Currency;
using Fenrilia.Stocks;

namespace Fenrilia.Client.Shell.Core;

/// <summary>
/// Pure bridge engine shared by every non-Android host (desktop / browser / tablet). Owns the
/// FileSystemWatcher, read/write of the notes folder, and the stock/currency HTTP providers.
/// Lifted out of the desktop shell so all platforms behave identically.
/// </summary>
public sealed class ShellBridge : IDisposable
{
    /// <summary>
    /// Host seam used for every outbound message, UI-thread marshalling, logging, the folder picker
    /// and the data, documents and web roots.
    /// </summary>
    private readonly IShellHost _host;
    /// <summary>
    /// Created once with an infinite due time, so it stays idle until ScheduleNotesPush re-arms it;
    /// later watcher rebuilds reuse the same timer.
    /// </summary>
    private System.Threading.Timer? _watchDebounce;
    // The frontend calls listNotes on every (re)entry to the notes view and on watcher pushes, so the tree
    // can never under- or over-show; used to create the default folder layout once, on first list.
    private volatile bool _scaffoldPending;

    // Paths Fenrilia itself just wrote, so the watcher can ignore its own echo (avoids a feedback
    // push on top of the frontend's optimistic reload). Keyed by full path → write tick.
    private readonly ConcurrentDictionary<string, long> _recentWrites = new(StringComparer.OrdinalIgnoreCase);

    // Lazily-built network providers (HttpClient for prices needs a cookie/User-Agent handler).
    private YahooQuoteProvider? _quotes;
    /// <summary>
    /// Built on first use by the Rates property; it keeps its own HttpClient, separate from the
    /// quote provider's cookie-enabled client.
    /// </summary>
    private HttpRateProvider? _rates;

    // Velopack updates.
    private Velopack.UpdateManager? _updateMgr;
    /// <summary>
    /// Set by HandleUpdateCheckAsync and used by HandleUpdateApplyAsync; apply does nothing while
    /// either this or _updateMgr is null.
    /// </summary>
    private Velopack.UpdateInfo? _pendingUpdate;

    // The notes folder: the literal saved in <data>/notesfolder.cfg (tilde/% as typed) and the resolved
    // directory. Defaults to "<Documents>/notes" when unset.
    private string _notesFolderLiteral = "";
    /// <summary>
    /// Stays empty until LoadNotesRoot runs, so every reader falls back to DefaultNotesRoot when it
    /// is empty.
    /// </summary>
    private string _notesRoot = "";

    // Monitored folders: the configured top-level roots, each with its own watcher.
    private IReadOnlyList<MonitoredFolder> _folders = Array.Empty<MonitoredFolder>();
    /// <summary>
    /// Holds the base notes watcher plus one per monitored folder whose path exists;
    /// StartNotesWatcher disposes and refills it on every configuration change.
    /// </summary>
    private readonly List<FileSystemWatcher> _watchers = new();

    /// <summary>
    /// Only stores the host; no file or watcher work happens until Start.
    /// </summary>
    public ShellBridge(IShellHost host) => _host = host;

    /// <summary>
    /// The order matters: the watchers built by StartNotesWatcher read both _notesRoot and
    /// _folders, so both are loaded first.
    /// </summary>
    public void Start()
    {
        LoadNotesRoot();
        LoadFolders();
        StartNotesWatcher();
    }

    /// <summary>
    /// Reads only the top-level keys to choose a handler, and each handler parses the JSON again
    /// for its own fields. Unparseable input is dropped with no reply, so the frontend never gets a
    /// response for that id.
    /// </summary>
    public async Task HandleBridgeJsonAsync(string json)
    {
        string kind;
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            // The checks run in a fixed order, so a message carrying both "net" and "fs" goes to
            // the network handler; anything without net, bg or folder is treated as a file-system
            // request.
            kind = root.TryGetProperty("net", out _) ? "net"
                 : root.TryGetProperty("bg", out _) ? "bg"
                 : root.TryGetProperty("folder", out _) ? "folder"
                 : "fs";
        }
        catch { return; }
        if (kind == "net") await HandleNetMessageAsync(json);
        else if (kind == "bg") HandleBackgroundMessage(json);
        else if (kind == "folder") await HandleFolderMessageAsync(json);
        else await HandleFsMessageAsync(json);
    }

    // The notes folder is the always-watched base; each monitored folder adds its own watcher.
    private void StartNotesWatcher()
    {
        // Watchers are torn down before new ones are built, so a changed notes root or folder list
        // never leaves a stale folder watched.
        foreach (var w in _watchers) { try { w.Dispose(); } catch { } }
        _watchers.Clear();

        try
        {
            // If the base folder cannot be created, the catch below skips only the base watcher;
            // monitored folders are still watched.
            var baseDir = string.IsNullOrEmpty(_notesRoot) ? DefaultNotesRoot : _notesRoot;
            Directory.CreateDirectory(baseDir);
            // Re-set on every rebuild, so the scaffold runs again on the first "notes" listing
            // after the notes folder changes.
            _scaffoldPending = true;
            _watchDebounce ??= new System.Threading.Timer(_ => PushNotesChanged(), null, Timeout.Infinite, Timeout.Infinite);
            // The notes root is watched without subdirectories, so edits inside .trash or other
            // child folders do not trigger a push.
            Watch(baseDir, subdirs: false);
        }
        catch { }

        // Folders whose path is missing are skipped silently; the "mlist" reply still reports
        // them, with available set to false.
        foreach (var f in _folders)
        {
            try { if (Directory.Exists(f.Path)) Watch(f.Path, f.Subfolders); } catch { }
        }
    }

    private void Watch(string dir, bool subdirs)
    {
        // Only *.md names are reported, and size and last-write changes count alongside create,
        // delete and rename.
        var watcher = new FileSystemWatcher(dir, "*.md")
        {
            NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite,
            IncludeSubdirectories = subdirs,
        };
        watcher.Changed += OnNoteFileEvent;
        watcher.Created += OnNoteFileEvent;
        watcher.Deleted += OnNoteFileEvent;
        watcher.Renamed += OnNoteFileRenamed;
        // The FileSystemWatcher internal buffer can overflow under heavy sync (OneDrive) activity, which
        // silently misses changes. Any Error → rescan so the view catches up.
        watcher.Error += (_, _) => ScheduleNotesPush();
        // Events start flowing only once this is set, after every handler is attached.
        watcher.EnableRaisingEvents = true;
        _watchers.Add(watcher);
    }

    private void OnNoteFileEvent(object sender, FileSystemEventArgs e)
    {
        // Events for paths the bridge just wrote or deleted are ignored; every other change
        // re-arms the debounce timer.
        if (IsSelfWrite(e.FullPath)) return;
        ScheduleNotesPush();
    }

    private void OnNoteFileRenamed(object sender, RenamedEventArgs e)
    {
        // A rename is skipped if either its old or its new path was a recent self-write.
        if (IsSelfWrite(e.FullPath) || IsSelfWrite(e.OldFullPath)) return;
        ScheduleNotesPush();
    }

    // Debounce: a save can fire several events in quick succession.
    private void ScheduleNotesPush()
    {
        // Each call restarts the 300 ms countdown. Events at 0, 100 and 250 ms therefore give one
        // push at about 550 ms; a null timer (before the first watcher rebuild) does nothing.
        _watchDebounce?.Change(300, Timeout.Infinite);
    }

    /// <summary>
    /// Runs on a timer thread, hence the marshal to the UI thread before posting.
    /// </summary>
    private void PushNotesChanged()
    {
        // PostToWeb must run on the UI thread, so marshal through the host's seam.
        _host.InvokeOnUiThread(() => _host.PostToWeb("noteschanged"));
    }

    /// <summary>
    /// The key is the full path built by the file handler, compared case-insensitively; a later
    /// write to the same path overwrites the tick.
    /// </summary>
    private void MarkSelfWrite(string fullPath) => _recentWrites[fullPath] = Environment.TickCount64;

    /// <summary>
    /// A path counts as self-written for 2000 ms after MarkSelfWrite. With a write at tick 10,000,
    /// an event at 10,150 is suppressed (150 &lt; 2000); an event at 12,500 removes the entry and
    /// returns false, so that change is pushed.
    /// </summary>
    private bool IsSelfWrite(string fullPath)
    {
        if (_recentWrites.TryGetValue(fullPath, out var tick))
        {
            const long SuppressMs = 2000;
            if (Environment.TickCount64 - tick < SuppressMs) return true;
            _recentWrites.TryRemove(fullPath, out _);
        }
        return false;
    }

    // ---- Notes folder (file I/O) ------------------------------------------

    private string DataRoot => _host.DataRoot;

    /// <summary>Where Notes lives by default / when no folder is configured: &lt;Documents&gt;\notes.</summary>
    private string DefaultNotesRoot => Path.Combine(_host.DocumentsRoot, "notes");

    /// <summary>The notes folder setting: the literal folder ("" = default) saved in data/notesfolder.cfg,
    /// read at launch with %env% vars expanded.</summary>
    private string NotesFolderConfig => Path.Combine(DataRoot, "notesfolder.cfg");

    /// <summary>
    /// A missing or unreadable config file falls back to the empty literal, which ResolveNotesRoot
    /// maps to the default folder.
    /// </summary>
    private void LoadNotesRoot()
    {
        try
        {
            // Trimmed so a trailing newline in the file does not become part of the path.
            var raw = File.Exists(NotesFolderConfig) ? File.ReadAllText(NotesFolderConfig).Trim() : "";
            _notesFolderLiteral = raw;
        }
        catch { _notesFolderLiteral = ""; }
        _notesRoot = ResolveNotesRoot(_notesFolderLiteral);
    }

    /// <summary>Resolve the configured folder literal (may carry env-var syntax) to a path;
    /// empty → the Documents\notes default.</summary>
    private string ResolveNotesRoot(string literal)
    {
        // Only a bare "~" or "~/" and "~\" prefixes are expanded: "~/notes" becomes the user
        // profile plus "/notes", while "~notes" is left as typed.
        if (literal == "~" || literal.StartsWith("~/") || literal.StartsWith(@"~\"))
            literal = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) + literal[1..];
        // %VAR% references are expanded next, so "%USERPROFILE%\notes" resolves as well; blank or
        // whitespace-only literals take the default.
        if (!string.IsNullOrWhiteSpace(literal)) return Environment.ExpandEnvironmentVariables(literal);
        return DefaultNotesRoot;
    }

    /// <summary>Map a logical dir to a real path: the default notes folder, or the app's hidden trash inside it.</summary>
    private string ResolveDir(string dir)
    {
        // Logical dirs come from the frontend. "notes", "notes/.trash" and "backups" have fixed
        // mappings, a monitored-folder dir maps into that folder's configured path, and anything
        // else lands under the data root.
        var root = string.IsNullOrEmpty(_notesRoot) ? DefaultNotesRoot : _notesRoot;
        if (dir == "notes") return root;
        if (dir == "notes/.trash") return Path.Combine(root, ".trash");
        if (dir == "backups") return Path.Combine(_host.DocumentsRoot, "backups");
        // A monitored folder: resolve its configured path (its id is the dir's second segment), plus any sub-path.
        var fid = FolderConfig.FolderIdFor(dir);
        // An id that matches no configured folder throws here; HandleFsMessageAsync turns that
        // into an error reply, except for "list", which is answered earlier with an empty array.
        if (fid != null)
        {
            var monitored = _folders.FirstOrDefault(f => f.Id == fid)?.Path
                ?? throw new InvalidOperationException($"unknown monitored folder '{fid}'");
            // A limit of three keeps the rest of the path together: "folder/ab12cd34/x/y" splits
            // into "folder", "ab12cd34" and "x/y", so the result is the folder's path combined
            // with "x/y".
            var segments = dir.Split('/', 3);
            return segments.Length == 3 ? Path.Combine(monitored, segments[2]) : monitored;
        }
        // App-internal dirs (e.g. "kv") live under the data folder.
        return Path.Combine(DataRoot, dir);
    }

    // ---- Monitored folders ------------------------------

    private string FoldersConfigPath => Path.Combine(DataRoot, "kv", "folders.json");

    /// <summary>
    /// A missing or unparseable folders.json leaves an empty list, so no monitored folders are
    /// watched.
    /// </summary>
    private void LoadFolders()
    {
        try
        {
            _folders = File.Exists(FoldersConfigPath) ? FolderConfig.Parse(File.ReadAllText(FoldersConfigPath)) : Array.Empty<MonitoredFolder>();
        }
        catch { _folders = Array.Empty<MonitoredFolder>(); }
    }

    /// <summary>
    /// Creates the kv directory first, since the config may be written before anything else exists
    /// there; save failures are swallowed, so the in-memory list can differ from disk until the
    /// next successful save.
    /// </summary>
    private void SaveFolders()
    {
        try { Directory.CreateDirectory(Path.Combine(DataRoot, "kv")); File.WriteAllText(FoldersConfigPath, FolderConfig.Serialize(_folders)); }
        catch { }
    }

    /// <summary>
    /// Variables whose raw values the "info" reply reports; unset or empty ones are written as JSON
    /// null.
    /// </summary>
    private static readonly string[] s_folderEnvVars = { "OneDriveConsumer", "OneDriveCommercial", "LOCALAPPDATA", "USERPROFILE", "HOME" };

    private async Task HandleFolderMessageAsync(string json)
    {
        await Task.CompletedTask;
        // Fields are read up front so the error reply in the outer catch can still echo the id;
        // absent booleans default to false.
        int id = 0; string? op = null; string? fid = null; string? fname = null; string? path = null; bool move = false; bool sub = false;
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            // Only a JSON true counts for "move" and "sub", so "true" as a string or 1 reads as
            // false.
            if (!root.TryGetProperty("folder", out var opEl)) return;
            op = opEl.GetString();
            id = root.TryGetProperty("id", out var idEl) ? idEl.GetInt32() : 0;
            fid = root.TryGetProperty("fid", out var fidEl) && fidEl.ValueKind == JsonValueKind.String ? fidEl.GetString() : null;
            fname = root.TryGetProperty("name", out var nameEl) && nameEl.ValueKind == JsonValueKind.String ? nameEl.GetString() : null;
            path = root.TryGetProperty("path", out var pathEl) && pathEl.ValueKind == JsonValueKind.String ? pathEl.GetString() : null;
            move = root.TryGetProperty("move", out var moveEl) && moveEl.ValueKind == JsonValueKind.True;
            sub = root.TryGetProperty("sub", out var subEl) && subEl.ValueKind == JsonValueKind.True;
        }
        catch { return; }

        try
        {
            // Unknown ops fall through with no reply; each known op posts one reply shaped by
            // JsonFolderReply, keyed "folderr".
            switch (op)
            {
                case "info":
                    // The notes-folder literal + the resolved path, plus raw env-var values so the UI can
                    // show live examples.
                    _host.PostToWeb(JsonFolderReply(id, w =>
                    {
                        w.WriteString("literal", _notesFolderLiteral);
                        w.WriteString("resolved", string.IsNullOrEmpty(_notesRoot) ? DefaultNotesRoot : _notesRoot);
                        w.WriteStartObject("env");
                        foreach (var v in s_folderEnvVars)
                        {
                            var val = Environment.GetEnvironmentVariable(v);
                            if (string.IsNullOrEmpty(val)) w.WriteNull(v); else w.WriteString(v, val);
                        }
                        w.WriteEndObject();
                    }));
                    break;

                case "pick":
                    // Native folder picker. null = cancelled.
                    {
                        var picked = _host.PickFolder();
                        _host.PostToWeb(JsonFolderReply(id, w => { if (picked == null) w.WriteNull("path"); else w.WriteString("path", picked); }));
                    }
                    break;

                case "set":
                    // Persist the notes-folder literal (tilde/% syntax, resolved at launch), optionally moving
                    // the existing root's notes across (live notes + hidden trash). path null/empty → Documents\notes default.
                    {
                        var lit = (path ?? "").Trim();
                        // The current root is captured before anything changes, because notes are
                        // moved out of it below.
                        var oldRoot = string.IsNullOrEmpty(_notesRoot) ? DefaultNotesRoot : _notesRoot;
                        var newRoot = ResolveNotesRoot(lit);
                        // The new folder is created even when nothing is moved, so the watcher
                        // below has a directory to attach to.
                        Directory.CreateDirectory(newRoot);
                        // No move happens when both paths resolve to the same folder, which keeps
                        // notes from being moved onto themselves; moved counts only live notes,
                        // not trash.
                        var moved = move && !PathsEqual(oldRoot, newRoot) ? MoveNotes(oldRoot, newRoot) : 0;
                        _notesFolderLiteral = lit;
                        _notesRoot = newRoot;
                        // The literal, not the resolved path, is saved, so tilde and %VAR% stay
                        // portable and are resolved again at each launch.
                        try { File.WriteAllText(NotesFolderConfig, lit); } catch { }
                        // The in-memory root is updated before the watchers are rebuilt, because
                        // StartNotesWatcher reads _notesRoot.
                        StartNotesWatcher(); // re-arm on the new folder
                        ScheduleNotesPush(); // rescan the new folder into the notes list
                        _host.PostToWeb(JsonFolderReply(id, w => { w.WriteString("resolved", newRoot); w.WriteNumber("moved", moved); }));
                    }
                    break;

                case "mlist":
                    // The configured folder roots + whether each resolves to a readable directory.
                    _host.PostToWeb(JsonFolderReply(id, w =>
                    {
                        w.WriteStartArray("folders");
                        foreach (var f in _folders) WriteFolder(w, f);
                        w.WriteEndArray();
                    }));
                    break;

                case "madd":
                    // Register an existing local folder as a monitored root (id = random short token),
                    // persist it, re-arm the watcher, and push the change.
                    {
                        var p = (path ?? "").Trim();
                        var notesRoot = string.IsNullOrEmpty(_notesRoot) ? DefaultNotesRoot : _notesRoot;
                        // Existence is checked first; otherwise FolderGuards.Validate decides
                        // against the notes root and the existing folder paths, and any non-null
                        // result is posted back as the reason with a null folder.
                        string? reason = !Directory.Exists(p) ? "That folder doesn't exist." : FolderGuards.Validate(p, notesRoot, _folders.Select(f => f.Path));
                        if (reason != null)
                        {
                            _host.PostToWeb(JsonFolderReply(id, w => { w.WriteNull("folder"); w.WriteString("reason", reason); }));
                            break;
                        }
                        // The id is the first 8 of the 32 hex digits of a new GUID; the path is
                        // stored fully qualified, and the display name is the folder's last path
                        // segment.
                        var added = new MonitoredFolder(Guid.NewGuid().ToString("N").Substring(0, 8), Path.GetFullPath(p), new DirectoryInfo(p).Name, sub);
                        // A copied list is swapped in whole, so code already iterating the old
                        // _folders is not affected.
                        var list = _folders.ToList();
                        list.Add(added);
                        _folders = list;
                        SaveFolders();
                        StartNotesWatcher();
                        ScheduleNotesPush();
                        _host.PostToWeb(JsonFolderReply(id, w => { w.WriteStartObject("folder"); WriteFolderBody(w, added); w.WriteEndObject(); }));
                    }
                    break;

                // Removes every entry whose id equals fid; an unknown fid leaves the list
                // unchanged, but it is still saved, the watchers are rebuilt and ok is replied.
                case "mremove":
                    // Unregister a monitored root. Never touches disk.
                    _folders = _folders.Where(f => f.Id != fid).ToList();
                    SaveFolders();
                    StartNotesWatcher();
                    ScheduleNotesPush();
                    _host.PostToWeb(JsonFolderReply(id, _ => { }));
                    break;

                // A blank name keeps the current one, but Subfolders is always replaced by "sub",
                // which is false when the message omits it.
                case "mupdate":
                    // Rename / subfolders for a monitored root, then persist + re-arm + push.
                    _folders = _folders.Select(f => f.Id != fid ? f : f with { Name = string.IsNullOrWhiteSpace(fname) ? f.Name : fname!, Subfolders = sub }).ToList();
                    SaveFolders();
                    StartNotesWatcher();
                    ScheduleNotesPush();
                    _host.PostToWeb(JsonFolderReply(id, _ => { }));
                    break;
            }
        }
        catch (Exception ex)
        {
            // Any failure in an op is reported with ok false and the exception message, under the
            // same "folderr" key and id.
            try { using var ms = new System.IO.MemoryStream(); using (var w = new Utf8JsonWriter(ms)) { w.WriteStartObject(); w.WriteNumber("folderr", id); w.WriteBoolean("ok", false); w.WriteString("error", ex.Message); w.WriteEndObject(); } _host.PostToWeb(System.Text.Encoding.UTF8.GetString(ms.ToArray())); } catch { }
        }
    }

    private static void WriteFolder(Utf8JsonWriter w, MonitoredFolder f)
    {
        w.WriteStartObject();
        WriteFolderBody(w, f);
        w.WriteEndObject();
    }

    /// <summary>
    /// Writes no object braces, so callers can nest the fields under a named object ("madd") or in
    /// an array element (WriteFolder).
    /// </summary>
    private static void WriteFolderBody(Utf8JsonWriter w, MonitoredFolder f)
    {
        w.WriteString("id", f.Id);
        w.WriteString("path", f.Path);
        w.WriteString("name", f.Name);
        w.WriteBoolean("sub", f.Subfolders);
        // Checked at reply time, so a folder that goes missing later shows as unavailable without
        // changing the saved config.
        w.WriteBoolean("available", Directory.Exists(f.Path));
    }

    /// <summary>
    /// Every success reply starts with the id and ok true, then whatever the body writes; the
    /// writer is disposed before the stream is read so all output is flushed.
    /// </summary>
    private static string JsonFolderReply(int id, Action<Utf8JsonWriter> body)
    {
        using var ms = new System.IO.MemoryStream();
        using (var w = new Utf8JsonWriter(ms))
        {
            w.WriteStartObject();
            w.WriteNumber("folderr", id);
            w.WriteBoolean("ok", true);
            body(w);
            w.WriteEndObject();
        }
        return System.Text.Encoding.UTF8.GetString(ms.ToArray());
    }

    private static bool PathsEqual(string a, string b)
    {
        // Full paths are compared case-insensitively after trailing slashes are removed, so "C:\n"
        // and "c:\N\" are equal; if either path cannot be resolved the result is false, which lets
        // the move go ahead.
        try { return string.Equals(Path.GetFullPath(a).TrimEnd('/', '\\'), Path.GetFullPath(b).TrimEnd('/', '\\'), StringComparison.OrdinalIgnoreCase); }
        catch { return false; }
    }

    /// <summary>Move live notes (the root's *.md) and the app-internal trash (.trash/*.md) from one folder to another; existing destination files are renamed (" (2)", ...) rather than overwritten. Returns notes moved.</summary>
    private static int MoveNotes(string fromRoot, string toRoot)
    {
        var moved = 0;
        // A missing source root moves nothing and leaves the destination unchanged.
        if (!Directory.Exists(fromRoot)) return 0;
        Directory.CreateDirectory(toRoot);
        foreach (var f in Directory.EnumerateFiles(fromRoot, "*.md"))
        {
            // A file that fails to move is skipped without being counted, so the return value can
            // be lower than the number of notes found.
            try { File.Move(f, UniqueDest(Path.Combine(toRoot, Path.GetFileName(f)))); moved++; } catch { }
        }
        var trash = Path.Combine(fromRoot, ".trash");
        if (Directory.Exists(trash))
        {
            var trashDest = Path.Combine(toRoot, ".trash");
            Directory.CreateDirectory(trashDest);
            foreach (var f in Directory.EnumerateFiles(trash, "*.md"))
            { try { File.Move(f, UniqueDest(Path.Combine(trashDest, Path.GetFileName(f)))); } catch { } }
        }
        return moved;
    }

    /// <summary>
    /// Probes " (2)", " (3)" and so on until a free name is found: if "a.md" and "a (2).md" both
    /// exist, the result is "a (3).md".
    /// </summary>
    private static string UniqueDest(string dest)
    {
        if (!File.Exists(dest)) return dest;
        var dir = Path.GetDirectoryName(dest)!;
        var name = Path.GetFileNameWithoutExtension(dest);
        var ext = Path.GetExtension(dest);
        int i = 2;
        while (true)
        {
            var candidate = Path.Combine(dir, $"{name} ({i}){ext}");
            if (!File.Exists(candidate)) return candidate;
            i++;
        }
    }

    // Background art: *.png strips under wwwroot/_content/Fenrilia.Client.UI/backgrounds/.
    private string BackgroundsDir => Path.Combine(_host.WwwRoot, "_content", "Fenrilia.Client.UI", "backgrounds");

    /// <summary>
    /// Replies with the prefixes BackgroundCatalog.PairPrefixes derives from the *.png file names;
    /// replies are keyed "bgr".
    /// </summary>
    private void HandleBackgroundMessage(string json)
    {
        int id = 0;
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            // Parse failures and messages without "bg" get no reply.
            if (!root.TryGetProperty("bg", out _)) return;
            id = root.TryGetProperty("id", out var idEl) ? idEl.GetInt32() : 0;
        }
        catch { return; }
        try
        {
            // A missing backgrounds directory yields an empty name list rather than an error.
            var names = Directory.Exists(BackgroundsDir)
                ? Directory.GetFiles(BackgroundsDir, "*.png").Select(Path.GetFileName).Where(n => n != null).Select(n => n!)
                : Enumerable.Empty<string>();
            var prefixes = BackgroundCatalog.PairPrefixes(names);

            using var ms = new System.IO.MemoryStream();
            using (var writer = new Utf8JsonWriter(ms))
            {
                writer.WriteStartObject();
                writer.WriteNumber("bgr", id);
                writer.WriteBoolean("ok", true);
                writer.WriteStartArray("prefixes");
                foreach (var p in prefixes) writer.WriteStringValue(p);
                writer.WriteEndArray();
                writer.WriteEndObject();
            }
            _host.PostToWeb(System.Text.Encoding.UTF8.GetString(ms.ToArray()));
        }
        catch (Exception ex)
        {
            try
            {
                // Any listing failure is reported with ok false and the exception message, echoing
                // the id.
                using var ms = new System.IO.MemoryStream();
                using (var writer = new Utf8JsonWriter(ms))
                {
                    writer.WriteStartObject();
                    writer.WriteNumber("bgr", id);
                    writer.WriteBoolean("ok", false);
                    writer.WriteString("error", ex.Message);
                    writer.WriteEndObject();
                }
                _host.PostToWeb(System.Text.Encoding.UTF8.GetString(ms.ToArray()));
            }
            catch { }
        }
    }

    // A file name that's just a name (no directories), so it can't escape the notes folder.
    private static bool SafeSegment(string s) =>
        !string.IsNullOrEmpty(s) && s.IndexOfAny(s_pathSep) < 0 && !s.Contains("..", StringComparison.Ordinal);

    // A relative dir made of safe segments (e.g. "notes" or "notes/.trash").
    //
    // It forbids '\\', ':' and '..', a leading '/', and empty segments.
    private static bool SafeDir(string s) =>
        !string.IsNullOrEmpty(s)
        && !s.Contains("..", StringComparison.Ordinal)
        && s.IndexOfAny(new[] { '\\', ':' }) < 0
        && !s.StartsWith('/')
        // Each ‘/’-separated group must be non-empty.
        && s.Split('/').All(seg => seg.Length > 0);
    /// <summary>
    /// Characters SafeSegment rejects, so a plain name cannot carry a directory or drive part.
    /// </summary>
    private static readonly char[] s_pathSep = { '/', '\\', ':' };

    /// <summary>
    /// Serves list, read, write and delete inside a logical dir; replies use the "fsr" key, and
    /// unknown ops return with no reply.
    /// </summary>
    private async Task HandleFsMessageAsync(string json)
    {
        int id = 0; string? dir = null; string? name = null; string? op = null; string? data = null;
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            if (!root.TryGetProperty("fs", out var opEl)) return;
            op = opEl.GetString();
            id = root.TryGetProperty("id", out var idEl) ? idEl.GetInt32() : 0;
            // A non-string "dir" or "name" makes GetString throw, which lands in the parse catch
            // and drops the message with no reply.
            dir = root.TryGetProperty("dir", out var dirEl) ? dirEl.GetString() : null;
            name = root.TryGetProperty("name", out var nameEl) ? nameEl.GetString() : null;
            // Base64: the *.md write payload.
            data = root.TryGetProperty("data", out var dataEl) && dataEl.ValueKind == JsonValueKind.String ? dataEl.GetString() : null;
        }
        catch { return; }

        try
        {
            // A null dir fails here too. "notes/.trash" passes, while "/notes", "notes//x",
            // "notes/../x" and "C:x" are rejected.
            if (!SafeDir(dir)) throw new InvalidOperationException("invalid dir");
            // Monitored-folder dirs ("folder/<id>[/sub…]") keep their real sub-directories, so names there
            // may be relative paths; an unknown monitored folder lists as empty.
            var folderId = FolderConfig.FolderIdFor(dir);
            // Null both for non-monitored dirs and for a monitored id that is no longer
            // configured.
            var folder = folderId == null ? null : _folders.FirstOrDefault(f => f.Id == folderId);
            if (folderId != null && folder is null && op == "list")
            {
                _host.PostToWeb(JsonReply(id, w => { w.WriteStartArray("entries"); w.WriteEndArray(); }));
                return;
            }
            // Resolved after validation; for an unknown monitored id this throws and becomes an
            // error reply.
            var dirPath = ResolveDir(dir);
            // Names in monitored folders may be relative paths such as "sub/a.md", checked with
            // the dir rules; elsewhere the name must be a single segment with no '/', '\' or ':'
            // and no "..".
            var nameOk = folderId != null ? SafeDir(name) : SafeSegment(name);

            string? reply;
            switch (op)
            {
                case "list":
                    {
                        var entries = new List<(string name, string data)>();
                        if (Directory.Exists(dirPath))
                        {
                            // Only monitored folders with Subfolders set recurse; the notes root
                            // and app dirs list only their top-level files, and every file type is
                            // returned, not only *.md.
                            foreach (var f in ListFiles(dirPath, folder?.Subfolders ?? false))
                            {
                                var bytes = await System.IO.File.ReadAllBytesAsync(f);
                                // Names are relative to the listed dir with '/' separators, so
                                // "sub/a.md" from a recursive listing can be passed back unchanged
                                // as a name in the same monitored folder.
                                entries.Add((Path.GetRelativePath(dirPath, f).Replace(Path.DirectorySeparatorChar, '/'), Convert.ToBase64String(bytes)));
                            }
                        }
                        reply = JsonReply(id, w =>
                        {
                            w.WriteStartArray("entries");
                            foreach (var (n, d) in entries) { w.WriteStartObject(); w.WriteString("name", n); w.WriteString("data", d); w.WriteEndObject(); }
                            w.WriteEndArray();
                        });
                        break;
                    }
                case "read":
                    {
                        if (!nameOk) throw new InvalidOperationException("invalid name");
                        var p = Path.Combine(dirPath, name!);
                        // A missing file is not an error: the reply is ok with data null.
                        var b64 = File.Exists(p) ? Convert.ToBase64String(await System.IO.File.ReadAllBytesAsync(p)) : null;
                        reply = JsonReply(id, w => { if (b64 == null) w.WriteNull("data"); else w.WriteString("data", b64); });
                        break;
                    }
                case "write":
                    {
                        if (!nameOk) throw new InvalidOperationException("invalid name");
                        var p = Path.Combine(dirPath, name!);
                        System.IO.Directory.CreateDirectory(Path.GetDirectoryName(p)!);
                        // Marked before the bytes are written, so the watcher events this write
                        // causes fall inside the 2000 ms window.
                        MarkSelfWrite(p);
                        // A missing "data" writes an empty file; invalid Base64 throws and becomes
                        // an error reply.
                        var wbytes = data == null ? Array.Empty<byte>() : Convert.FromBase64String(data);
                        // If writing in place fails (e.g. the file is held by a sync client), fall back to a
                        // temp file + atomic move.
                        try { await using var fsw = new FileStream(p, FileMode.Create, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete); await fsw.WriteAsync(wbytes); }
                        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                        {
                            // The temp file sits beside the target so the move stays in one
                            // directory; if the move fails, the temp is removed and the original
                            // exception is rethrown into the error reply.
                            var tmp = p + ".tmp";
                            await System.IO.File.WriteAllBytesAsync(tmp, wbytes);
                            try { System.IO.File.Move(tmp, p, overwrite: true); } catch { try { if (System.IO.File.Exists(tmp)) System.IO.File.Delete(tmp); } catch { } throw; }
                        }
                        reply = JsonReply(id, _ => { });
                        break;
                    }
                case "delete":
                    {
                        if (!nameOk) throw new InvalidOperationException("invalid name");
                        var p = Path.Combine(dirPath, name!);
                        // Marked like a write so the watcher's Deleted event is ignored; deleting
                        // a missing file still replies ok.
                        MarkSelfWrite(p);
                        if (File.Exists(p)) File.Delete(p);
                        reply = JsonReply(id, _ => { });
                        break;
                    }
                default:
                    return;
            }
            // The reply is posted before the scaffold runs. The flag is cleared before Ensure, so
            // a failing scaffold is not retried until the next watcher rebuild, and only an exact
            // "notes" dir triggers it.
            _host.PostToWeb(reply);
            // On the first listing of the notes root, create the default folder layout once.
            if (op == "list" && dir == "notes" && _scaffoldPending) { _scaffoldPending = false; try { NotesFolderScaffold.Ensure(dirPath); } catch { } }
        }
        catch (Exception ex)
        {
            // Error replies echo the id parsed earlier, which is 0 when the message had none.
            try { using var ms = new System.IO.MemoryStream(); using (var w = new Utf8JsonWriter(ms)) { w.WriteStartObject(); w.WriteNumber("fsr", id); w.WriteBoolean("ok", false); w.WriteString("error", ex.Message); w.WriteEndObject(); } _host.PostToWeb(System.Text.Encoding.UTF8.GetString(ms.ToArray())); } catch { }
        }
    }

    /// <summary>
    /// Same shape as JsonFolderReply, keyed "fsr"; the body writes after the id and ok fields.
    /// </summary>
    private static string JsonReply(int id, Action<Utf8JsonWriter> body)
    {
        using var ms = new System.IO.MemoryStream();
        using (var w = new Utf8JsonWriter(ms))
        {
            w.WriteStartObject();
            w.WriteNumber("fsr", id);
            w.WriteBoolean("ok", true);
            body(w);
            w.WriteEndObject();
        }
        return Encoding.UTF8.GetString(ms.ToArray());
    }

    // ---- Network (stock quotes & currency rates) ---------------------------

    private YahooQuoteProvider Quotes => _quotes ??= CreateQuoteProvider();
    /// <summary>
    /// Created on first use, so no HTTP client exists until the first rates request.
    /// </summary>
    private HttpRateProvider Rates => _rates ??= new HttpRateProvider(new System.Net.Http.HttpClient());

    /// <summary>
    /// Built once by the Quotes property and then reused, so the cookie session carries across
    /// requests.
    /// </summary>
    private static YahooQuoteProvider CreateQuoteProvider()
    {
        // Yahoo gates on a browser-like User-Agent and a cookie session; without these it returns
        // 429 on every request (the quote "only works on a third attempt"). Cookies live on an
        // HttpClientHandler, so the provider gets its own client rather than sharing Rates'.
        var handler = new System.Net.Http.HttpClientHandler
        {
            UseCookies = true,
            CookieContainer = new System.Net.CookieContainer(),
        };
        var http = new System.Net.Http.HttpClient(handler);
        http.DefaultRequestHeaders.UserAgent.ParseAdd("Mozilla/5.0 Fenrilia/1.0");
        return new YahooQuoteProvider(http);
    }

    /// <summary>
    /// Serves "quotes", "search" and "rates" with replies keyed "netr"; parse failures and unknown
    /// ops produce no reply.
    /// </summary>
    private async Task HandleNetMessageAsync(string json)
    {
        int id = 0; string? op = null; string? q = null;
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            if (!root.TryGetProperty("net", out var opEl)) return;
            op = opEl.GetString();
            id = root.TryGetProperty("id", out var idEl) ? idEl.GetInt32() : 0;
            q = root.TryGetProperty("q", out var qEl) ? qEl.GetString() : null;
        }
        catch { return; }

        string? reply;
        try
        {
            switch (op)
            {
                case "quotes":
                {
                    // "AAPL, MSFT,," becomes ["AAPL", "MSFT"]; trimmed and empty entries are
                    // dropped, and a null q gives an empty list.
                    var symbols = (q ?? "").Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
                    var quotes = await Quotes.FetchManyAsync(symbols);
                    reply = NetReply(id, w =>
                    {
                        w.WriteStartArray("quotes");
                        foreach (var qt in quotes)
                        {
                            w.WriteStartObject();
                            w.WriteString("symbol", qt.Symbol);
                            // Numbers are sent as invariant-culture strings, so 1234.5 is always
                            // "1234.5", never "1234,5", whatever the host locale.
                            w.WriteString("price", qt.Price.ToString(System.Globalization.CultureInfo.InvariantCulture));
                            w.WriteString("currency", qt.Currency);
                            w.WriteString("name", qt.Name);
                            w.WriteEndObject();
                        }
                        w.WriteEndArray();
                    });
                    break;
                }
                case "search":
                {
                    // A null query is searched as the empty string.
                    var found = await Quotes.SearchAsync(q ?? "");
                    reply = NetReply(id, w =>
                    {
                        w.WriteStartArray("symbols");
                        foreach (var s in found)
                        {
                            w.WriteStartObject();
                            w.WriteString("symbol", s.Symbol);
                            w.WriteString("name", s.Name);
                            w.WriteEndObject();
                        }
                        w.WriteEndArray();
                    });
                    break;
                }
                case "rates":
                {
                    var snap = await Rates.FetchAsync();
                    reply = NetReply(id, w =>
                    {
                        w.WriteStartArray("rates");
                        // Each entry pairs a currency code with its rate per US dollar, written as
                        // an invariant-culture string.
                        foreach (var kv in snap.RatesPerUsd)
                        {
                            w.WriteStartObject();
                            w.WriteString("code", kv.Key);
                            w.WriteString("rate", kv.Value.ToString(System.Globalization.CultureInfo.InvariantCulture));
                            w.WriteEndObject();
                        }
                        w.WriteEndArray();
                    });
                    break;
                }
                default:
                    return;
            }
            _host.PostToWeb(reply);
        }
        catch (Exception ex)
        {
            // Failures are both logged and returned to the frontend as ok false with the message.
            _host.Log($"net {op} failed: {ex.Message}");
            try
            {
                using var ms = new System.IO.MemoryStream();
                using (var w = new Utf8JsonWriter(ms))
                {
                    w.WriteStartObject();
                    w.WriteNumber("netr", id);
                    w.WriteBoolean("ok", false);
                    w.WriteString("error", ex.Message);
                    w.WriteEndObject();
                }
                _host.PostToWeb(System.Text.Encoding.UTF8.GetString(ms.ToArray()));
            }
            catch { }
        }
    }

    /// <summary>
    /// Same shape as the other reply builders, keyed "netr".
    /// </summary>
    private static string NetReply(int id, Action<Utf8JsonWriter> body)
    {
        using var ms = new System.IO.MemoryStream();
        using (var w = new Utf8JsonWriter(ms))
        {
            w.WriteStartObject();
            w.WriteNumber("netr", id);
            w.WriteBoolean("ok", true);
            body(w);
            w.WriteEndObject();
        }
        return Encoding.UTF8.GetString(ms.ToArray());
    }

    // ---- Updates (desktop Velopack) ----------------------------------------

    public async Task HandleUpdateCheckAsync(string channel)
    {
        try
        {
            // Each check builds a new source and UpdateManager from the update-URL environment
            // variable or the built-in fallback, replacing any earlier manager.
            var source = new Velopack.Sources.SimpleWebSource(Environment.GetEnvironmentVariable("FENRILIA_UPDATE_URL") ?? "https://dl.example");
            // An empty channel is passed as null, which leaves Velopack on its default channel.
            _updateMgr = new Velopack.UpdateManager(source, new Velopack.UpdateOptions { ExplicitChannel = string.IsNullOrEmpty(channel) ? null : channel });
            // When the app is not running from a Velopack install, the reply is an empty version
            // and no check is made.
            if (!_updateMgr.IsInstalled) { ReplyUpdate(""); return; }
            _pendingUpdate = await _updateMgr.CheckForUpdatesAsync();
            // The reply is the target release version, or empty when no update is found or the
            // check fails.
            ReplyUpdate(_pendingUpdate?.TargetFullRelease.Version.ToString() ?? "");
        }
        catch (Exception e) { _host.Log("update check failed: " + e.Message); ReplyUpdate(""); }
    }

    /// <summary>
    /// Uses the manager and update stored by the last check; with no prior successful check it
    /// returns without doing anything.
    /// </summary>
    public async Task HandleUpdateApplyAsync()
    {
        try
        {
            if (_updateMgr is null || _pendingUpdate is null) return;
            await _updateMgr.DownloadUpdatesAsync(_pendingUpdate);
            // Downloads first, then applies and restarts the app.
            _updateMgr.ApplyUpdatesAndRestart(_pendingUpdate);
        }
        catch (Exception e) { _host.Log("update apply failed: " + e.Message); }
    }

    /// <summary>
    /// "updr:" with an empty version tells the frontend there is nothing to install.
    /// </summary>
    private void ReplyUpdate(string version) { try { _host.PostToWeb("updr:" + version); } catch { } }

    /// <summary>
    /// Yields files lazily: first this directory's own files, then, when recursing, those of each
    /// subdirectory whose name does not start with '.', so .trash and similar folders are skipped.
    /// </summary>
    private static IEnumerable<string> ListFiles(string dir, bool recurse)
    {
        foreach (var f in Directory.EnumerateFiles(dir)) yield return f;
        if (!recurse) yield break;
        foreach (var d in Directory.EnumerateDirectories(dir))
            if (!Path.GetFileName(d).StartsWith('.')) foreach (var f in ListFiles(d, true)) yield return f;
    }

    /// <summary>
    /// Releases every watcher and the debounce timer; each dispose runs in its own try so one
    /// failure does not stop the rest.
    /// </summary>
    public void Dispose()
    {
        foreach (var w in _watchers) { try { w.Dispose(); } catch { } }
        try { _watchDebounce?.Dispose(); } catch { }
    }
}
