using System.Diagnostics;
using System.Text;
using System.Text.Json;

namespace Kurator;

// One report of the player's position: song id, seconds, length, playing.
public sealed class TimeEvent
{
    public string Id = "";
    public double Seconds, Length;
    public bool Playing;
}

// Commands from the page arrive through Handle as a command name plus its args, and
// every failure is answered with a {"ok":false,"error":...} reply, never a silently
// missing field.
public sealed class Bridge
{
    public readonly Store Store;
    public readonly Library Library;
    public readonly Player Player;
    public readonly WebFiles WebFiles;

    // The folder the page is showing. Null until a music folder is chosen.
    public string? CurrentFolder { get; private set; }

    // The player's last report.
    public TimeEvent? LastTime { get; private set; }

    public bool PageLoaded;
    public int FailedLoads;

    // Called when a cut trash has finished and when the open folder changes.
    public Action? OnTrashFinished;
    public Action? OnFolderChanged;

    // Hooks supplied by MainForm, which owns the WebView2 controller.
    public Action<string>? PostToPage;                                   // a {event,payload} line for the page
    public Func<string, Action<string?, string?>, bool>? RunInPage;     // page-script evaluation (Bridge.Evaluate)
    public IWin32Window? Window;                                          // for the folder picker and the save dialog

    public const string AppPage = "https://app.kurator/index.html";
    public const string Origin = "https://app.kurator/";
    private const int LongestListen = 86_400;
    private const string SaveFailed = "Kurator Couldn't Save Your Changes.";
    private const string FolderGoneMessage =
        "Your Music Folder Moved or Was Removed. Choose It Again.";

    // Removals are sent once per folder.
    private readonly HashSet<string> removedIds = new();

    // The single ordered queue for every push to the page: the JSON lines and `songs`
    // state payloads are built/serialized off the UI thread here, and the UI thread
    // only posts them.
    private readonly SerialQueue pushQueue = new("push");

    // The `songs` state array, one entry per version, guarded by its own lock.
    private readonly object songsCacheLock = new();
    private (int Version, string Json)? songsCache;

    public Bridge(Store store, Library library, Player player, WebFiles webFiles)
    {
        Store = store;
        Library = library;
        Player = player;
        WebFiles = webFiles;

        library.OnSongs = SongsChanged;
        library.OnRemoved = PushRemoved;
        library.OnProgress = progress => Push("progress", w => progress.Write(w));
        player.OnTime = (id, t, d, playing) => TimeChanged(new TimeEvent { Id = id, Seconds = t, Length = d, Playing = playing });
        player.OnEnded = id => Push("ended", w => { w.WriteStartObject(); w.WriteString("id", id); w.WriteEndObject(); });
        store.OnSaveError = message => Push("saveError", w =>
        {
            w.WriteStartObject();
            // A null message is written as an explicit null, so the "error" field is always
            // present.
            if (message == null) w.WriteNull("error"); else w.WriteString("error", message);
            w.WriteEndObject();
        });
    }

    public void OpenFolder(string folder, bool remember)
    {
        // Trailing separators are trimmed so the same folder always compares equal. A drive root
        // "D:\" trims to "D:", which is drive-relative, hence the next line.
        folder = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        if (folder.Length == 2 && folder[1] == ':') folder += Path.DirectorySeparatorChar;   // "D:" → "D:\"

        // Playback stops before anything else changes, so no time or ended event for the old
        // folder's song is pushed after the switch.
        Player.Stop();
        LastTime = null;
        // Ids sent as removed for the previous folder may belong to songs in the new one, so they
        // must be able to be sent again.
        removedIds.Clear();
        CurrentFolder = folder;
        Store.Flush();   // the decisions being left are already on disk (idempotent)
        // Both migrations run before LoadDecisions and Library.Open, so those two read the
        // folder's data after any key move.
        Library.MigrateFolderKey(folder, Store.SupportDir);
        if (Store.ResolveMovedFolder() == folder) Store.MigrateKey(folder);
        if (remember) Store.RememberFolder(folder);
        Store.LoadDecisions(folder);
        Library.Open(folder);
        // Raised last, once the library is already open on the new folder.
        OnFolderChanged?.Invoke();
    }

    private bool choosingFolder;

    // No second browser while one is open or a trash is running. Null through
    // completion means no folder was chosen.
    public void ChooseFolder(bool fromMenu, Action<string?> completion)
    {
        // The completion is called exactly once on every path. Here it gets null without showing a
        // dialog.
        if (choosingFolder || Store.IsTrashing) { completion(null); return; }
        choosingFolder = true;
        string? picked = null;
        // The finally clears the flag even if the dialog throws, so the picker can't stay locked.
        try
        {
            using var dialog = new FolderBrowserDialog
            {
                Description = "Choose the folder where your music lives",
                UseDescriptionForTitle = true,
                ShowNewFolderButton = false,
            };
            var start = CurrentFolder ?? Environment.GetFolderPath(Environment.SpecialFolder.MyMusic);
            if (Directory.Exists(start)) dialog.InitialDirectory = start;
            var owner = Window;
            if ((owner != null ? dialog.ShowDialog(owner) : dialog.ShowDialog()) == DialogResult.OK
                    && !string.IsNullOrEmpty(dialog.SelectedPath))
                picked = dialog.SelectedPath;
        }
        finally { choosingFolder = false; }

        if (picked == null) { completion(null); return; }
        // Compared case-insensitively after trimming both sides. For example, "D:\" and an open
        // "D:\" both become "D:" and match, so the folder is rescanned rather than reopened.
        var normalized = Path.GetFullPath(picked).TrimEnd(Path.DirectorySeparatorChar);

        if (CurrentFolder != null && string.Equals(normalized, CurrentFolder.TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase))
            Rescan();   // re-choosing the open folder just rescans
        else
        {
            // The raw pick is passed on because OpenFolder normalizes it itself.
            OpenFolder(picked, remember: true);
            // A menu choice has no page request waiting for a reply, so the page learns of the new
            // folder through a push instead.
            if (fromMenu) Push("folder", WriteFolder);
        }
        // The page gets the normalized folder, not the raw pick.
        completion(CurrentFolder);
    }

    public void Rescan()
    {
        if (CurrentFolder != null && !Store.IsTrashing) Library.Rescan();
    }

    public void ShowFolderInExplorer()
    {
        if (CurrentFolder != null) Store.ShowFolder(CurrentFolder);
    }

    public void SendMenu(string action)
    {
        // Queued like every other push, so it keeps its place in post order.
        Push("menu", w => { w.WriteStartObject(); w.WriteString("action", action); w.WriteEndObject(); });
    }

    // The one way to send {event,payload} lines to the page: built on the push queue,
    // posted to the page from the UI thread.
    private void Push(string name, Action<Utf8JsonWriter> payload)
    {
        pushQueue.Async(() =>
        {
            string json;
            // A payload that throws while serializing is dropped. Nothing is posted for it, and
            // later pushes are unaffected.
            try { json = Json.ToText(payload, indented: false); }
            catch { return; }
            // The payload is already JSON text, so it is spliced in raw, and only the event name
            // is quoted.
            var message = $"{{\"event\":{Json.Quote(name)},\"payload\":{json}}}";
            // PostToPage is read when the post runs, so while it is null the line is lost.
            MainThread.Post(() => PostToPage?.Invoke(message));
        });
    }

    private void SongsChanged(List<Song> songs)
    {
        // An empty batch sends nothing and leaves removedIds untouched.
        if (songs.Count == 0) return;
        // A fresh song is already on the page; a later removal with the same id must
        // reach it again. Cross-thread, so it runs on the UI thread in queue order.
        MainThread.Post(() => { foreach (var song in songs) removedIds.Remove(song.Id); });
        Push("songs", w =>
        {
            w.WriteStartObject();
            w.WritePropertyName("songs");
            w.WriteStartArray();
            foreach (var song in songs) song.Write(w);
            w.WriteEndArray();
            w.WriteEndObject();
        });
    }

    // Tell the page which songs are gone.
    private void PushRemoved(List<string> ids)
    {
        // removedIds is only read or changed on the UI thread, so its Adds and Removes apply in
        // posting order.
        MainThread.Post(() =>
        {
            // HashSet.Add returns false for an id already sent, so repeats are filtered out. That
            // covers repeats from earlier calls and within this list. ToList runs the Adds exactly
            // once.
            var fresh = ids.Where(removedIds.Add).ToList();
            if (fresh.Count == 0) return;
            Push("removed", w =>
            {
                w.WriteStartObject();
                w.WritePropertyName("ids");
                w.WriteStartArray();
                foreach (var id in fresh) w.WriteStringValue(id);
                w.WriteEndArray();
                w.WriteEndObject();
            });
        });
    }

    private void TimeChanged(TimeEvent e)
    {
        LastTime = e;
        Push("time", w =>
        {
            w.WriteStartObject();
            w.WriteString("id", e.Id);
            w.WriteNumber("t", e.Seconds);
            w.WriteNumber("d", e.Length);
            w.WriteBoolean("playing", e.Playing);
            w.WriteEndObject();
        });
    }

    private void WriteFolder(Utf8JsonWriter w)
    {
        w.WriteStartObject();
        var folder = CurrentFolder;
        if (folder != null)
        {
            w.WriteString("folder", folder);
            w.WriteString("folderName", FolderName(folder));
        }
        else
        {
            w.WriteNull("folder");
            w.WriteNull("folderName");
        }
        w.WriteEndObject();
    }

    private static string FolderName(string folder)
    {
        var name = Path.GetFileName(folder.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
        // For a drive root the name is empty, so the full path is shown. For example, "D:\" trims
        // to "D:", the file name is "", and "D:\" is returned.
        return name.Length > 0 ? name : folder;
    }

    public static string Ok => "{\"ok\":true}";
    public static string Failure(string message) => $"{{\"ok\":false,\"error\":{Json.Quote(message)}}}";

    private static string? Str(JsonElement args, string key) => Json.TryString(args, key, out var s) ? s : null;
    private static double? Num(JsonElement args, string key)
    {
        // Null covers non-object args, a missing key and a non-number value. No range is checked
        // here.
        if (args.ValueKind != JsonValueKind.Object || !args.TryGetProperty(key, out var el)
                || el.ValueKind != JsonValueKind.Number || !el.TryGetDouble(out var d)) return null;
        return d;
    }

    private static List<string> Ids(JsonElement args, int limit)
    {
        var ids = new List<string>();
        if (args.ValueKind == JsonValueKind.Object && args.TryGetProperty("ids", out var arr) && arr.ValueKind == JsonValueKind.Array)
            foreach (var el in arr.EnumerateArray())
            {
                // The limit counts accepted ids only. Invalid entries are skipped without using up
                // a slot, and duplicates are kept.
                if (ids.Count >= limit) break;
                if (el.ValueKind == JsonValueKind.String)
                {
                    var id = el.GetString();
                    if (id != null && IsSongId(id)) ids.Add(id);   // never trust the page
                }
            }
        return ids;
    }

    // 1..64 bytes of [A-Za-z0-9_-].
    public static bool IsSongId(string id)
    {
        // Every allowed character is one UTF-8 byte, so this also caps the id at 64 characters.
        if (id.Length == 0 || Encoding.UTF8.GetByteCount(id) > 64) return false;
        foreach (var c in id)
            if (!((c is >= 'A' and <= 'Z') || (c is >= 'a' and <= 'z') || (c is >= '0' and <= '9') || c == '_' || c == '-'))
                return false;
        return true;
    }

    public void Handle(string cmd, JsonElement args, Action<string> reply)
    {
        switch (cmd)
        {
            case "state":
                SendState(reply);
                break;

            case "chooseFolder":
                // The folder JSON is built from CurrentFolder as it stands after the choice, and
                // the reply is null when nothing was chosen.
                ChooseFolder(false, folder => reply(folder == null ? null : Json.ToText(WriteFolder, indented: false)));
                break;

            case "wave":
            {
                var id = Str(args, "id");
                var bytes = id != null && IsSongId(id) ? Library.Wave(id) : null;
                reply(bytes == null ? null : Json.Quote(Convert.ToBase64String(bytes)));   // `null`, not a string
                break;
            }

            case "waves":
            {
                // A {id: base64|null} object keyed by every requested id, ≤ 60 ids.
                var ids = Ids(args, 60);
                reply(Json.ToText(w =>
                {
                    w.WriteStartObject();
                    foreach (var id in ids)
                    {
                        var bytes = Library.Wave(id);
                        if (bytes == null) w.WriteNull(id);
                        else w.WriteString(id, Convert.ToBase64String(bytes));
                    }
                    w.WriteEndObject();
                }, indented: false));
                break;
            }

            case "prioritize":
                // ≤ 500 ids: the analysis queue reorders.
                Library.Prioritize(Ids(args, 500));
                reply(Ok);
                break;

            case "play":
                Play(args, reply);
                break;

            case "pause":
                Player.Pause();
                reply("{\"playing\":false}");
                break;

            case "resume":
                reply(Player.Resume() ? "{\"playing\":true}" : "{\"playing\":false}");
                break;

            case "seek":
                if (Num(args, "to") is not { } to) { reply(Failure("Bad seek.")); break; }
                Player.Seek(to);
                reply(Ok);
                break;

            case "answer":   // {"changes":{"id":"Y"|"N"|null}}
                Answer(args, reply);
                break;

            case "listen":
            {
                var id = Str(args, "id");
                var v = Str(args, "v");
                double? play = null;
                var badPlay = false;
                // An absent or null "s" records the listen without a duration. Any other value
                // must be a finite number from 0 to LongestListen inclusive, or the whole listen
                // is refused.
                if (args.ValueKind == JsonValueKind.Object && args.TryGetProperty("s", out var p) && p.ValueKind != JsonValueKind.Null)
                {
                    if (p.ValueKind == JsonValueKind.Number && p.TryGetDouble(out var d) && double.IsFinite(d) && d >= 0 && d <= LongestListen)
                        play = d;
                    else
                        badPlay = true;   // NaN/∞/negative/absurd must not reach the math or the file
                }
                // "v" must be exactly "N" or "Y", case-sensitive.
                if (id == null || !IsSongId(id) || (v != "N" && v != "Y") || badPlay) { reply(Failure("Bad listen.")); break; }
                reply(Store.AddListen(id, v, play) ? Ok : Failure(Store.SaveError ?? SaveFailed));
                break;
            }

            case "setting":
            {
                var key = Str(args, "key");
                var ok = false;
                if (key != null && args.TryGetProperty("value", out var value))
                {
                    // Only these two keys ever reach Store.SetSetting. startAt may be any finite
                    // number, negatives included.
                    var valid = key switch
                    {
                        "startAt" => value.ValueKind == JsonValueKind.Number && value.TryGetDouble(out var d) && double.IsFinite(d),
                        "autoplay" => value.ValueKind is JsonValueKind.True or JsonValueKind.False,
                        _ => false,
                    };
                    ok = valid && Store.SetSetting(key, value);
                }
                reply(ok ? Ok : Failure("Unknown setting or value."));
                break;
            }

            case "trashCut":
                TrashCut(args, reply);
                break;

            case "exportCSV":
                Store.ExportCSV(Window, Library, path => reply(path == null ? null : "{\"path\":" + Json.Quote(path) + "}"));
                break;

            case "exportPlaylist":
                Store.ExportPlaylist(Window, Library, (path, count) => reply(path == null ? null
                    : "{\"path\":" + Json.Quote(path) + ",\"count\":" + count + "}"));
                break;

            case "reveal":
            {
                var id = Str(args, "id");
                // With no id the reply is Ok even when no folder is open, in which case nothing is
                // shown.
                if (id == null)
                    ShowFolderInExplorer();   // "Show Music Folder": no id → open the folder
                else
                {
                    var path = IsSongId(id) ? Library.UrlFor(id) : null;
                    if (path == null || !File.Exists(path)) { reply(Failure("This Song Isn't in Your Music Folder Anymore.")); break; }
                    Store.Reveal(path);
                }
                reply(Ok);
                break;
            }

            case "showFolder":
                ShowFolderInExplorer();
                reply(Ok);
                break;

            case "rescan":
                Rescan();
                reply(Ok);
                break;

            case "openURL":
            {
                var url = Str(args, "url");
                if (url == null || !Uri.TryCreate(url, UriKind.Absolute, out var uri) || uri.Scheme != "https" || string.IsNullOrEmpty(uri.Host))
                    { reply(Failure("Only https links can be opened.")); break; }
                // The parsed AbsoluteUri is opened, not the raw string from the page.
                OpenExternal(uri.AbsoluteUri);
                reply(Ok);
                break;
            }

            default:
                reply(Failure("Unknown command."));
                break;
        }
    }

    public static void OpenExternal(string url)
    {
        // Shell execution is what opens a URL with its default handler. ProcessStartInfo defaults
        // it to false in .NET Core and later.
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch { /* no default browser: nothing to do */ }
    }

    private void Answer(JsonElement args, Action<string> reply)
    {
        var changes = new Dictionary<string, string?>();
        if (args.ValueKind == JsonValueKind.Object && args.TryGetProperty("changes", out var ch) && ch.ValueKind == JsonValueKind.Object)
            foreach (var prop in ch.EnumerateObject())
            {
                // Bad ids and values other than null, "N" or "Y" are skipped rather than failing
                // the batch. A null value clears that song's answer.
                if (!IsSongId(prop.Name)) continue;
                if (prop.Value.ValueKind == JsonValueKind.Null) changes[prop.Name] = null;
                else if (prop.Value.ValueKind == JsonValueKind.String && prop.Value.GetString() is "N" or "Y")
                    changes[prop.Name] = prop.Value.GetString();
            }
        // This fails when every entry was filtered out, even if the page sent some.
        if (changes.Count == 0) { reply(Failure("Nothing to Change.")); return; }
        if (CurrentFolder == null) { reply(Failure("Choose a Music Folder First.")); return; }
        if (!Store.ApplyAnswers(changes, Library)) { reply(Failure(Store.SaveError ?? SaveFailed)); return; }
        // "applied" counts the entries that survived filtering.
        reply($"{{\"ok\":true,\"applied\":{changes.Count}}}");
    }

    private void Play(JsonElement args, Action<string> reply)
    {
        var id = Str(args, "id");
        var path = id != null && IsSongId(id) ? Library.UrlFor(id) : null;
        if (id == null || path == null || !File.Exists(path))
        {
            // An unreachable folder means the folder went away, not just the song.
            reply(Failure(CurrentFolder != null && !Library.FolderReachable()
                ? FolderGoneMessage
                : "This Song Isn't in Your Music Folder Anymore."));
            return;
        }

        var startAt = Store.StartAt;
        // An absent or null "at" uses the saved StartAt. A present non-number fails the whole
        // play.
        if (args.ValueKind == JsonValueKind.Object && args.TryGetProperty("at", out var at) && at.ValueKind != JsonValueKind.Null)
        {
            if (at.ValueKind == JsonValueKind.Number && at.TryGetDouble(out var a)) startAt = a;
            else { reply(Failure("Bad start point.")); return; }
        }

        // A song not found in the library plays with a duration of 0.
        var dur = Library.GetSong(id)?.Length ?? 0;
        Player.Play(id, path, startAt, dur, result =>
        {
            switch (result.Status)
            {
                case PlayStatus.Ok: reply(Ok); break;
                case PlayStatus.Superseded: reply("{\"ok\":true,\"superseded\":true}"); break;   // a newer play owns the state
                default: reply(Failure(result.Message ?? "Playback failed.")); break;            // failure carries the reason
            }
        });
    }

    // The whole cut as one Store batch: the reply is sent once everything has moved.
    private void TrashCut(JsonElement args, Action<string> reply)
    {
        var folder = CurrentFolder;
        if (folder == null) { reply(Failure("Choose a Music Folder First.")); return; }
        // The page must echo the exact folder it shows. A missing or different value moves
        // nothing, so a cut never applies to a folder the page has left.
        if (Str(args, "folder") != folder) { reply(Failure("Your Music Folder Changed. Nothing Was Moved.")); return; }

        Store.TrashCut(Library, folder, result =>
        {
            // The finally raises OnTrashFinished on every path, including the early failure. It
            // fires as this callback returns, before the queued reply is posted.
            try
            {
                // The cut fails only when nothing moved. A partly moved cut falls through and
                // reports what did move.
                if (result.Unavailable && result.Moved.Count == 0)
                {
                    reply(Failure(OnAnotherDrive(folder)
                        ? "Your Music Folder Isn't Available. Plug In the Drive and Try Again."
                        : FolderGoneMessage));
                    return;
                }

                // Files that vanished mid-cut are removed from the library along with
                // the moved ones.
                var gone = result.Unavailable ? new List<string>() : result.Gone;
                var trashed = new List<TrashedSong>();
                // After a switch away, nothing is archived, no answers are cleared and no removal
                // is pushed. The reply still goes out, with an empty trashed list.
                if (CurrentFolder == folder)   // no cut survives switching away
                {
                    trashed = Store.ArchiveTrashed(result.MovedSongs);
                    if (result.Moved.Count > 0)
                        Store.ApplyAnswers(result.Moved.ToDictionary(id => id, _ => (string?)null), null);

                    var removed = result.Moved.Concat(gone).ToList();
                    if (removed.Count > 0)
                    {
                        Library.Remove(removed);
                        // PushRemoved dedupes through removedIds, so ids reported elsewhere as
                        // well reach the page once.
                        PushRemoved(removed);
                    }
                }

                // `trashed` lets the page append the fresh entries onto its state
                // without re-reading it. The reply rides the push queue, so it keeps
                // its place behind the lines already queued.
                var moved = result.Moved.ToList();
                var failed = result.Failed.ToList();
                var bytes = result.Bytes;
                pushQueue.Async(() =>
                {
                    var json = Json.ToText(w =>
                    {
                        w.WriteStartObject();
                        w.WriteNumber("moved", moved.Count);
                        w.WriteNumber("gone", gone.Count);
                        w.WritePropertyName("failed");
                        w.WriteStartArray();
                        foreach (var (rel, error) in failed)
                        {
                            w.WriteStartObject();
                            w.WriteString("rel", rel);
                            w.WriteString("error", error);
                            w.WriteEndObject();
                        }
                        w.WriteEndArray();
                        w.WriteNumber("bytes", bytes);
                        w.WriteString("folder", folder);
                        w.WritePropertyName("movedIds");
                        w.WriteStartArray();
                        foreach (var id in moved) w.WriteStringValue(id);
                        w.WriteEndArray();
                        w.WritePropertyName("trashed");
                        w.WriteStartArray();
                        foreach (var song in trashed) song.Write(w);
                        w.WriteEndArray();
                        w.WriteEndObject();
                    }, indented: false);
                    // The reply is always invoked on the UI thread.
                    MainThread.Post(() => reply(json));
                });
            }
            finally { OnTrashFinished?.Invoke(); }
        });
    }

    /// <summary>
    /// For example, a folder on E:\ with Windows on C:\ counts as another drive, and so does a UNC
    /// share. Any error counts as the same drive, which leads to FolderGoneMessage.
    /// </summary>
    private static bool OnAnotherDrive(string folder)
    {
        try
        {
            var root = Path.GetPathRoot(Path.GetFullPath(folder));
            var systemRoot = Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.Windows));
            if (string.IsNullOrEmpty(root)) return false;
            if (root.StartsWith(@"\\")) return true;   // network share: assume re-mountable
            return !string.Equals(root, systemRoot, StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }

    // The startup payload. The songs array is cached per version so refreshes don't
    // re-encode the whole library.
    private void SendState(Action<string> reply)
    {
        var folder = CurrentFolder;
        // With a folder open, it is reported missing only when the library says so. With none
        // open, the saved folder's status is used.
        var missing = folder != null ? (Library.FolderMissing ? folder : null)
                                     : Store.MissingFolder;   // saved folder unreachable
        // Everything is captured on the calling thread before queuing. Ordinal sorting keeps the
        // payload the same for the same data.
        var answers = Store.Answers.OrderBy(p => p.Key, StringComparer.Ordinal).ToList();
        var listen = Store.Listen.ToList();
        var trashed = Store.Trashed.Values.OrderBy(t => t.TrashedAt).ThenBy(t => t.Song.Id, StringComparer.Ordinal).ToList();
        var progress = Library.Progress;
        var startAt = Store.StartAt;
        var autoplay = Store.Autoplay;
        var saveError = Store.SaveError;
        var snapshot = Library.Snapshot();

        // Serialization runs off the UI thread, against the snapshot, never the
        // Library's live lists. The result is posted back to the UI thread.
        pushQueue.Async(() =>
        {
            var songs = SongsJson(snapshot.version, snapshot.songs);
            // The songs array and the rest are built separately so the cached songs text can be
            // reused. The rest always has at least its folder members, so replacing its leading
            // "{" with the songs member keeps the JSON valid.
            var rest = Json.ToText(w =>
            {
                w.WriteStartObject();
                if (folder != null) { w.WriteString("folder", folder); w.WriteString("folderName", FolderName(folder)); }
                else { w.WriteNull("folder"); w.WriteNull("folderName"); }
                w.WritePropertyName("answers");
                w.WriteStartObject();
                foreach (var (id, v) in answers) w.WriteString(id, v);
                w.WriteEndObject();
                w.WritePropertyName("listen");
                w.WriteStartArray();
                foreach (var e in listen) e.Write(w);
                w.WriteEndArray();
                w.WritePropertyName("trashed");
                w.WriteStartArray();
                foreach (var t in trashed) t.Write(w);
                w.WriteEndArray();
                w.WritePropertyName("progress");
                progress.Write(w);
                w.WritePropertyName("settings");
                w.WriteStartObject();
                w.WriteNumber("startAt", startAt);
                w.WriteBoolean("autoplay", autoplay);
                w.WriteEndObject();
                if (missing != null)
                {
                    w.WritePropertyName("missingFolder");
                    w.WriteStartObject();
                    w.WriteString("path", missing);
                    w.WriteString("name", FolderName(missing));
                    w.WriteEndObject();
                }
                else w.WriteNull("missingFolder");
                if (saveError != null) w.WriteString("saveError", saveError);
                else w.WriteNull("saveError");
                w.WriteEndObject();
            }, indented: false);

            // Splice `"songs":[...]` in ahead of the other members (property order:
            // songs first).
            var json = "{\"songs\":" + songs + "," + rest[1..];
            // If the open folder changed meanwhile, the state is built again for the
            // folder that is open now.
            MainThread.Post(() =>
            {
                // The state is rebuilt from scratch for the new folder, and the reply is still
                // sent only once.
                if (CurrentFolder != folder) { SendState(reply); return; }
                reply(json);
            });
        });
    }

    // The `songs` array of the current version: serialized once per version off the
    // UI thread, and reused afterwards.
    private string SongsJson(int version, List<Song> songs)
    {
        // Only the latest version is kept. Asking for any other version rebuilds it and replaces
        // the cache. Serialization runs outside the lock, so two callers may build the same
        // version.
        lock (songsCacheLock)
            if (songsCache is { } c && c.Version == version) return c.Json;
        var json = Json.ToText(w =>
        {
            w.WriteStartArray();
            foreach (var s in songs) s.Write(w);
            w.WriteEndArray();
        }, indented: false);
        lock (songsCacheLock) songsCache = (version, json);
        return json;
    }

    // Runs a function body in the page; `completion` gets a JSON string or the error
    // text.
    public void Evaluate(string functionBody, Action<string?, string?> completion)
    {
        // The completion gets the error when the hook is unset or refuses the call. Otherwise the
        // hook owns calling it.
        if (RunInPage == null || !RunInPage(functionBody, completion))
            completion(null, "The page isn't ready.");
    }
}
