using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Windows.Forms;

namespace Kurator;

/// <summary>Where the decisions and settings are kept, writes are serialized, and decisions become a playlist or a CSV file.</summary>
public sealed class Store
{
    public static string DefaultSupportDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Kurator");

    public readonly string SupportDir;

    /// <summary>What the window shows when another Kurator owns the support folder.</summary>
    public const string OtherCopyMessage = "Kurator Is Already Open With This Support Folder. Changes Here Won't Be Saved.";

    private string savedFolderKey;
    private string decisionsFile;
    private bool decisionsBlocked;

    /// <summary>What each Cut Song's file is expected to still be.</summary>
    private Dictionary<string, FileStamp> cutStamps = new();

    /// <summary>The newest decisions waiting to be written.</summary>
    private (string File, byte[] Data)? pendingDecisions;
    private readonly object pendingLock = new();
    private double lastDecisionsWrite = -10;
    private const double SaveSpacing = 1.0;

    public bool OwnsSupportFolder { get; private set; } = true;
    public string SavedFolder { get; private set; }

    /// <summary>True while Cut Songs are being sent to the Recycle Bin.</summary>
    public bool IsTrashing { get; private set; }

    /// <summary>Where a new selection starts, as a fraction of each Song (storage "startAt").</summary>
    public double StartAt { get; private set; } = 0.3;

    /// <summary>Whether Kurator plays the Song that is now on the Track Card.</summary>
    public bool Autoplay { get; private set; } = true;

    /// <summary>The Keep and Cut answers, as stored ("answers").</summary>
    public Dictionary<string, string> Answers { get; private set; } = new();

    /// <summary>Every moment a Song was heard, in the order it happened ("listen").</summary>
    public List<ListenEntry> Listen { get; private set; } = new();

    /// <summary>The last trashed Songs, newest first ("trashed").</summary>
    public Dictionary<string, TrashedSong> Trashed { get; private set; } = new();

    /// <summary>The last save that couldn't finish, or null when everything is on disk.</summary>
    public string SaveError => decisionsSaveError ?? settingsSaveError;

    /// <summary>True when the saved decisions were set aside because they couldn't be read.</summary>
    public bool SetAsideDamaged { get; private set; }

    public const int TrashedLimit = 20000;

    /// <summary>Raised on the main thread whenever <see cref="SaveError"/> changes.</summary>
    public Action<string> OnSaveError;

    private string SettingsFile => Path.Combine(SupportDir, "settings.json");

    private string decisionsSaveError;
    private string settingsSaveError;

    private readonly SerialQueue writer = new("store");

    private FileStream lockFile;

    public Store(string supportDir)
    {
        SupportDir = supportDir;
        try { Directory.CreateDirectory(supportDir); } catch { }
        // The lock is taken before settings load, so a copy that doesn't own the folder reads but
        // never moves a file aside.
        OwnsSupportFolder = TakeLock();
        if (!OwnsSupportFolder) decisionsSaveError = OtherCopyMessage;
        LoadSettings();
    }

    /// <summary>
    /// Takes the support folder's lock, or returns false when another Kurator is running. A copy that cannot
    /// take the lock writes nowhere: two copies saving at once is worse than one waiting.
    /// </summary>
    private bool TakeLock()
    {
        string path = Path.Combine(SupportDir, "Kurator.lock");
        try
        {
            // FileShare.None on a stream held open for the Store's life is the lock; a second
            // copy's open fails with an IOException.
            lockFile = new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None, bufferSize: 1);
            return true;
        }
        catch (IOException error) when (error is not DirectoryNotFoundException and not PathTooLongException
                                         and not FileNotFoundException)
        {
            // A sharing failure means another copy holds the lock; missing-path errors and non-IO
            // errors fall to the catch below and count as owning.
            return false;
        }
        catch { return true; }  // Couldn't try - every save will fail the same way and say so.
    }

    /// <summary>
    /// Null when no folder is saved or the saved one still exists.
    /// </summary>
    public string MissingFolder =>
        SavedFolder != null && !IsFolder(SavedFolder) && ResolveMovedFolder() == null ? SavedFolder : null;

    /// <summary>The folder to open at launch, or null to ask.</summary>
    public string ResolveMovedFolder()
    {
        // A Windows app gets the whole path from its bookmark, so there is nothing to re-derive here.
        return null;
    }

    /// <summary>Moves this Music Folder's saved decisions onto its current key.</summary>
    public void MigrateKey(string folder)
    {
        if (!OwnsSupportFolder || savedFolderKey == null) return;
        string newKey = Library.FolderKey(folder);
        if (newKey == savedFolderKey) return;
        string oldFile = Path.Combine(SupportDir, savedFolderKey);
        string newFile = Path.Combine(SupportDir, newKey);
        // Never merges or overwrites: an existing target or a missing source leaves both
        // untouched.
        if (Directory.Exists(newFile) || !Directory.Exists(oldFile)) return;
        try { Directory.Move(oldFile, newFile); }
        catch { }
    }

    public static bool IsFolder(string path)
    {
        try { return Directory.Exists(path); }
        catch { return false; }
    }

    public void RememberFolder(string folder)
    {
        SavedFolder = folder;
        savedFolderKey = Library.FolderKey(folder);
        SaveSettings();
    }

    /// <summary>Updates a setting from JSON; returns false if the value is the wrong kind.</summary>
    public bool SetSetting(string key, JsonElement value)
    {
        switch (key)
        {
            case "startAt":
                var number = Number(value);
                if (number is not double fraction || !double.IsFinite(fraction)) return false;
                // Clamped to 0..0.95: 1.2 becomes 0.95, -0.1 becomes 0.
                StartAt = Math.Min(Math.Max(fraction, 0.0), 0.95);
                break;
            case "autoplay":
                // Only JSON true or false is accepted; 1 or "true" is rejected.
                if (value.ValueKind != JsonValueKind.True && value.ValueKind != JsonValueKind.False) return false;
                Autoplay = value.GetBoolean();
                break;
            default:
                return false;
        }
        SaveSettings();
        return true;
    }

    private void LoadSettings()
    {
        // Only the owner moves an unreadable settings file aside.
        var root = ReadObject(SettingsFile, moveAside: OwnsSupportFolder);
        if (root is null) return;
        bool wrongShape = false;
        string String(string key)
        {
            if (!root.Value.TryGetProperty(key, out var value) || value.ValueKind == JsonValueKind.Null) return null;
            if (value.ValueKind == JsonValueKind.String) return value.GetString();
            wrongShape = true;
            return null;
        }
        if (String("folder") is string { Length: > 0 } folder) SavedFolder = folder;
        // Read only so a non-string value flags the file's shape as wrong.
        String("folderBookmark");  // No bookmark on this platform; the key is all there is.
        if (String("folderKey") is string { Length: > 0 } key) savedFolderKey = key;

        if (root.Value.TryGetProperty("startAt", out var start))
        {
            double? number = Number(start);
            if (number is double fraction && double.IsFinite(fraction))
                StartAt = Math.Min(Math.Max(fraction, 0.0), 0.95);
            else wrongShape = true;
        }
        if (root.Value.TryGetProperty("autoplay", out var autoplay))
        {
            // A setting is explicit only with a yes or no; anything else takes the default.
            if (autoplay.ValueKind == JsonValueKind.True || autoplay.ValueKind == JsonValueKind.False)
                Autoplay = autoplay.GetBoolean();
            else wrongShape = true;
        }

        // Values already read stay in effect; the file is moved aside and the next SaveSettings
        // writes a well-formed one.
        if (wrongShape && OwnsSupportFolder) MoveAside(SettingsFile);
    }

    private static double? Number(JsonElement element) =>
        element.ValueKind == JsonValueKind.Number && element.TryGetDouble(out double n) ? n : null;

    private void SaveSettings()
    {
        byte[] data = Json.ToBytes(w =>
        {
            w.WriteStartObject();
            // A setting is JSON true or false.
            w.WriteBoolean("autoplay", Autoplay);
            if (SavedFolder != null) w.WriteString("folder", SavedFolder); else w.WriteNull("folder");
            w.WriteNull("folderBookmark");  // No bookmark on this platform.
            if (savedFolderKey != null) w.WriteString("folderKey", savedFolderKey); else w.WriteNull("folderKey");
            w.WriteNumber("startAt", StartAt);
            w.WriteEndObject();
        });
        Write(data, SettingsFile);
    }

    /// <summary>Loads one Music Folder's saved decisions and forgets the last one.</summary>
    public void LoadDecisions(string folder)
    {
        // Writes the last folder's waiting decisions before decisionsFile and the in-memory state
        // are replaced.
        Flush();
        string decisionsDir = Path.Combine(SupportDir, Library.FolderKey(folder));
        if (OwnsSupportFolder)
        {
            try { Directory.CreateDirectory(decisionsDir); } catch { }
        }
        string file = Path.Combine(decisionsDir, "decisions.json");
        decisionsFile = file;
        // State is cleared before reading, so a missing or unreadable file leaves this folder
        // empty rather than showing the last one's decisions.
        Answers = new();
        Listen = new();
        Trashed = new();
        cutStamps = new();
        decisionsBlocked = false;

        if (OwnsSupportFolder)
        {
            bool writable = Writable(decisionsDir);
            SetSaveError(writable ? null : SaveFailure("Permission denied"), decisions: true);
        }

        bool existed = File.Exists(file);
        var root = ReadObject(file, moveAside: OwnsSupportFolder);
        if (root is null)
        {
            // Open the folder with everything showing rather than refusing to at all.
            SetAsideDamaged = existed && OwnsSupportFolder;
            return;
        }

        // An older build could write a file that decodes and still isn't what was saved - a list where
        // an object belongs, a number where a word should be - and the values next to it still showed.
        bool damaged = false;
        var known = new HashSet<string> { "version", "answers", "listen", "trashed" };
        var found = root.Value.EnumerateObject().Select(p => p.Name).ToList();
        // An empty object is fine, but one whose keys are all unknown is treated as damaged.
        if (found.Count > 0 && !found.Any(known.Contains)) damaged = true;
        // A version that is absent is accepted; any other value, including a non-number, marks the
        // file damaged.
        if (root.Value.TryGetProperty("version", out var version) && Number(version) != 1) damaged = true;

        if (root.Value.TryGetProperty("answers", out var answers))
        {
            if (answers.ValueKind == JsonValueKind.Object)
                foreach (var pair in answers.EnumerateObject())
                {
                    if (pair.Value.ValueKind == JsonValueKind.String
                        && pair.Value.GetString() is "N" or "Y")
                        Answers[pair.Name] = pair.Value.GetString();
                    else damaged = true;  // Wrong kind, or not an answer.
                }
            else damaged = true;
        }
        if (root.Value.TryGetProperty("listen", out var listenEl))
        {
            if (listenEl.ValueKind == JsonValueKind.Array)
            {
                var entries = new List<ListenEntry>();
                foreach (var item in listenEl.EnumerateArray())
                {
                    if (item.ValueKind != JsonValueKind.Object
                        || !Json.TryString(item, "id", out var id) || !item.TryGetProperty("t", out var t)
                        || Number(t) is not double at) { damaged = true; continue; }

                    double? seconds = item.TryGetProperty("s", out var s) ? Number(s) : null;
                    string verdict = Json.TryString(item, "v", out var v) ? v : "";
                    entries.Add(new ListenEntry { Id = id, Verdict = verdict, Seconds = seconds, At = at });
                }
                Listen = CompactListen(entries);
            }
            else damaged = true;
        }
        if (root.Value.TryGetProperty("trashed", out var trashedEl))
        {
            if (trashedEl.ValueKind == JsonValueKind.Object)
            {
                int raw = 0;
                foreach (var entry in trashedEl.EnumerateObject())
                {
                    raw++;
                    var song = TrashedSong.Read(entry.Value);
                    // An entry whose Song id disagrees with its key is dropped, and the count
                    // check below then marks the file damaged.
                    if (song != null && song.Song.Id == entry.Name) Trashed[entry.Name] = song;
                }
                if (Trashed.Count != raw) damaged = true;
            }
            else damaged = true;
        }

        // When a damaged file can't be moved aside, saving stays blocked so the partly read state
        // never overwrites the entries that were dropped.
        decisionsBlocked = damaged && OwnsSupportFolder && !MoveAside(file);
        if (decisionsBlocked) SetSaveError(SaveFailure("Your saved decisions couldn't be read or set aside."), decisions: true);
        SetAsideDamaged = damaged && OwnsSupportFolder && !decisionsBlocked;
    }

    private static bool Writable(string dir)
    {
        try
        {
            // A random name keeps the probe from colliding with a real file or another probe.
            string probe = Path.Combine(dir, ".kurator-write-" + Guid.NewGuid().ToString("N")[..8]);
            File.WriteAllBytes(probe, []);
            File.Delete(probe);
            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// Sets and clears answers. Changing a Song's answer also sets it aside: a Song can't be in both.
    /// </summary>
    public bool ApplyAnswers(Dictionary<string, string> changes, Library library = null)
    {
        if (decisionsFile == null) return false;
        foreach (var (id, answer) in changes)
        {
            if (answer is "N" or "Y")
            {
                Answers[id] = answer;
                Trashed.Remove(id);
                if (answer == "N")
                {
                    string url = library?.UrlFor(id);  // A Song no longer in the library has no file to watch.
                    if (url != null)
                    {
                        // A Cut Song whose file can't be stamped loses any older stamp; a Song not
                        // in the library keeps whatever stamp it had.
                        if (FileStamp.Of(url) is { } stamp) cutStamps[id] = stamp;
                        else cutStamps.Remove(id);
                    }
                }
                else if (answer == "Y") cutStamps.Remove(id);
            }
            else if (answer == null)
            {
                // Any answer other than "N", "Y" or null is ignored.
                Answers.Remove(id);
                cutStamps.Remove(id);
            }
        }
        return SaveDecisions();
    }

    /// <summary>Remembers Songs sent to the Recycle Bin, keeping only the newest <see cref="TrashedLimit"/>.</summary>
    public List<TrashedSong> ArchiveTrashed(List<Song> songs)
    {
        if (decisionsFile == null || songs.Count == 0) return new();
        double now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000.0;
        var records = songs.Select(s => new TrashedSong { Song = s, Answer = "N", TrashedAt = now }).ToList();
        foreach (var r in records) Trashed[r.Song.Id] = r;
        // Example: 19,990 kept plus 15 new is 20,005, so the 5 oldest by TrashedAt go.
        if (Trashed.Count > TrashedLimit)
            Trashed = Trashed.Values.OrderByDescending(r => r.TrashedAt).Take(TrashedLimit)
                .ToDictionary(r => r.Song.Id, r => r);
        SaveDecisions();
        // Only records that survived the trim are returned.
        return records.Where(r => Trashed.ContainsKey(r.Song.Id)).ToList();
    }

    public bool AddListen(string id, string verdict, double? seconds)
    {
        if (decisionsFile == null) return false;
        // Example: 12.34 s becomes 12.3 s.
        double at = Math.Round(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000.0 * 10) / 10;  // Tenth-second: exact in JSON and on disk.
        var entry = new ListenEntry { Id = id, Verdict = verdict, Seconds = seconds is double s && double.IsFinite(s) ? s : null, At = at };
        // Removing the old entry and appending the new one keeps Listen in the order Songs were
        // last heard.
        int i = Listen.FindIndex(e => e.Id == id);
        if (i >= 0)
        {
            // An untimed report doesn't replace a timed one.
            if (IsTimed(Listen[i]) && !IsTimed(entry)) return SaveError == null;
            Listen.RemoveAt(i);
        }
        Listen.Add(entry);
        return SaveDecisions();
    }

    /// <summary>
    /// A negative or non-finite duration counts as untimed.
    /// </summary>
    private static bool IsTimed(ListenEntry e) => e.Seconds is double s && double.IsFinite(s) && s >= 0;

    /// <summary>Keeps one entry per Song: the last timed one, or the last one if none was timed.</summary>
    private static List<ListenEntry> CompactListen(List<ListenEntry> entries)
    {
        var topOf = new Dictionary<string, int>();
        // An index replaces the current one unless the current one is timed and the new one isn't.
        // Example for one Song: timed at 0, untimed at 1, timed at 2, untimed at 3 keeps index 2.
        // Kept entries stay in their original order.
        for (int i = 0; i < entries.Count; i++)
            if (!topOf.TryGetValue(entries[i].Id, out int top) || !IsTimed(entries[top]) || IsTimed(entries[i]))
                topOf[entries[i].Id] = i;
        var keep = new HashSet<int>(topOf.Values);
        return entries.Where((_, i) => keep.Contains(i)).ToList();
    }

    /// <summary>Everything kept in memory, as the same bytes the file holds.</summary>
    private byte[] EncodeDecisions()
    {
        // Ordinal order makes the same state always encode to the same bytes; listen keeps its
        // stored order.
        var answers = Answers.OrderBy(p => p.Key, StringComparer.Ordinal).ToList();
        var list = new List<ListenEntry>(Listen);
        var trashed = Trashed.OrderBy(p => p.Key, StringComparer.Ordinal).ToList();
        return Json.ToBytes(w =>
        {
            w.WriteStartObject();
            w.WritePropertyName("answers");
            w.WriteStartObject();
            foreach (var (id, answer) in answers) w.WriteString(id, answer);
            w.WriteEndObject();
            w.WritePropertyName("listen");
            w.WriteStartArray();
            foreach (var e in list) e.Write(w);
            w.WriteEndArray();
            w.WritePropertyName("trashed");
            w.WriteStartObject();
            foreach (var (id, song) in trashed) { w.WritePropertyName(id); song.Write(w); }
            w.WriteEndObject();
            w.WriteNumber("version", 1);
            w.WriteEndObject();
        });
    }

    private bool SaveDecisions()
    {
        if (decisionsFile == null) return false;
        if (!OwnsSupportFolder || decisionsBlocked) return false;
        // Only the newest copy is ever written - a write that started earlier would finish last and put
        // the older decisions back on disk, so queueing every change is not saving every change.
        byte[] data = EncodeDecisions();
        bool pending;
        double after;
        // Only the first change while nothing is pending schedules a write; later changes just
        // replace the waiting bytes. Example: last write at 100.0 and now 100.4 gives after = 0.6
        // s. The starting value of -10 makes the first save go at once.
        lock (pendingLock)
        {
            pending = pendingDecisions != null;
            pendingDecisions = (decisionsFile, data);
            after = Math.Max(0, lastDecisionsWrite + SaveSpacing - MainThread.Now);
        }
        if (!pending) writer.SyncAfter(after, WritePendingDecisions);
        // Reports the outcome of the previous write, not this one, which is still waiting.
        return decisionsSaveError == null;
    }

    /// <summary>Writes the newest waiting decisions, if any, and reports the outcome on the main thread.</summary>
    private void WritePendingDecisions()
    {
        (string File, byte[] Data)? pending;
        // Taking the bytes and clearing the slot under one lock means a change arriving during
        // Save schedules its own write instead of being lost.
        lock (pendingLock) { pending = pendingDecisions; pendingDecisions = null; }
        if (pending is not { } doc) return;
        // The file travels with the bytes, so a write still waiting when another folder loads
        // lands in the folder it was encoded for.
        string failure = Save(doc.Data, doc.File);
        lock (pendingLock) lastDecisionsWrite = MainThread.Now;
        MainThread.Post(() => SetSaveError(failure, decisions: true));
    }

    /// <summary>Waits until every pending save has finished.</summary>
    public void Flush() => writer.Sync(WritePendingDecisions);

    private void SetSaveError(string error, bool decisions)
    {
        string before = SaveError;
        if (decisions)
        {
            // Without the lock, the decisions error stays OtherCopyMessage for good.
            if (OwnsSupportFolder) decisionsSaveError = error;
        }
        else settingsSaveError = error;
        // Listeners hear only real changes of the combined error, decisions first.
        if (SaveError != before) OnSaveError?.Invoke(SaveError);
    }

    private static string SaveFailure(string reason) =>
        $"Kurator Couldn't Save Your Changes: {reason}";

    private void Write(byte[] data, string file)
    {
        if (!OwnsSupportFolder) return;
        // Settings writes are queued one per change, not coalesced, and each reports its own
        // outcome.
        writer.Async(() =>
        {
            string failure = Save(data, file);
            MainThread.Post(() => SetSaveError(failure, decisions: false));
        });
    }

    private static string Save(byte[] data, string file)
    {
        try
        {
            // The folder may have been removed since it was created at load.
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            Library.AtomicWrite(file, data);
            return null;
        }
        catch (Exception e) { return SaveFailure(e.Message); }
    }

    /// <summary>
    /// Reads one file as a JSON object. Null when it doesn't exist; when it exists but can't be read it is
    /// moved aside, because leaving a file that can't be read in place stops every future save anyway.
    /// </summary>
    private static JsonElement? ReadObject(string file, bool moveAside)
    {
        if (!File.Exists(file)) return null;
        try
        {
            var document = JsonDocument.Parse(File.ReadAllBytes(file));
            // A root that parses but isn't an object, such as an array, is handled like an
            // unreadable file. Clone lets the element outlive the document.
            if (document.RootElement.ValueKind == JsonValueKind.Object)
                return document.RootElement.Clone();
        }
        catch { }
        if (moveAside) MoveAside(file);
        return null;
    }

    /// <summary>Moves a file out of the way without overwriting an earlier damaged copy.</summary>
    private static bool MoveAside(string file)
    {
        string when = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString();
        string moved = Path.Combine(Path.GetDirectoryName(file), $"{Path.GetFileName(file)}.damaged-{when}");
        int version = 1;
        // Tries up to 99 numbered names; if the last also exists, the move fails and this returns
        // false.
        while (File.Exists(moved) && version < 100) { version++; moved = Path.Combine(Path.GetDirectoryName(file), $"{Path.GetFileName(file)}.damaged-{when}-{version}"); }
        try { File.Move(file, moved); return true; }
        catch { return false; }
    }

    public static readonly HashSet<string> AudioExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        "mp3", "m4a", "aac", "mp4", "wav", "aif", "aiff", "aifc", "flac", "caf", "alac",
    };

    /// <summary>
    /// Sends every Cut Song's file to the Recycle Bin on a background thread, checking each one where it
    /// actually is before it moves, and reports the outcome on the main thread.
    /// </summary>
    public void TrashCut(Library library, string folder, Action<TrashResult> completion)
    {
        // One pass at a time.
        if (IsTrashing || folder == null) { completion(new TrashResult()); return; }

        // What each Cut Song's file should still be, captured before the background pass starts.
        var stamps = cutStamps;
        // (id, song, where Kurator found it, what the file should still be).
        var targets = Answers.Where(p => p.Value == "N").Select(p => p.Key)
            .Select(id => (id, song: library.GetSong(id), url: library.UrlFor(id)))
            .Where(t => t.song != null && t.url != null)
            .Select(t => (t.id, t.song, t.url, stamps.TryGetValue(t.id, out FileStamp stamp) ? stamp : null))
            .ToList();
        // Sorted with an ordinal tie-break so the same Cut Songs are always tried in the same
        // order, even when two paths compare equal in natural order.
        targets.Sort((a, b) => FolderOrder(a.song.Rel, b.song.Rel));
        if (!OwnsSupportFolder)
        {
            // A second copy never moves a file.
            var refused = new TrashResult { Failed = targets.Select(t => (t.song.Rel, OtherCopyMessage)).ToList() };
            completion(refused);
            return;
        }
        IsTrashing = true;

        // Targets and stamps are gathered on the calling thread before this starts, so the
        // background pass never reads Answers or the Library.
        Task.Run(() =>
        {
            var result = new TrashResult();
            string realRoot = Native.RealPath(folder);
            // Both the resolved root and a listable folder are needed before any file is judged.
            result.Unavailable = realRoot == null || !IsReachable(folder);
            foreach (var (id, song, url, expected) in targets)
            {
                if (result.Unavailable || realRoot == null) break;  // The folder itself is gone - nothing else can be judged either.
                if (!File.Exists(url))
                {
                    // A missing file under a folder that no longer lists means the whole volume
                    // went away, so this marks the pass Unavailable and the next turn stops it.
                    if (!IsReachable(folder)) result.Unavailable = true;       // Every file checks out missing when the volume disconnects.
                    else if (IsReachable(Path.GetDirectoryName(url) ?? "")) result.Gone.Add(id);  // Already gone; removed next scan.
                    continue;
                }
                try
                {
                    // The file is checked where it really is, then its stamp is compared against
                    // the one taken when it was cut.
                    string checkedUrl = CheckSafeToTrash(url, realRoot);
                    FileStamp now = FileStamp.Of(checkedUrl);
                    if (now == null || !now.Matches(expected, song))
                        throw new InvalidOperationException("This Song Changed Since You Heard It.");
                    // Hand the path this file was just checked at to the Recycle Bin, so a path that has
                    // been swapped since the check cannot receive the delete.
                    RecycleBin.Send(checkedUrl);
                    result.Moved.Add(id);
                    result.MovedSongs.Add(song);
                    // Bytes adds the size read at the check, not at the move.
                    result.Bytes += now.Size;
                }
                catch (Exception e)
                {
                    result.Failed.Add((song.Rel, e.Message));
                }
            }
            MainThread.Post(() => { IsTrashing = false; completion(result); });
        });
    }

    /// <summary>Natural order first, ordinal after, so two names that compare equal still come in a fixed order.</summary>
    private static int FolderOrder(string a, string b)
    {
        // Names can compare equal in natural order yet differ, for example only in case; ordinal
        // then fixes their order.
        int naturalOrder = NaturalCompare(a, b);
        return naturalOrder != 0 ? naturalOrder : string.CompareOrdinal(a, b);
    }

    /// <summary>Compares two file and folder names the way a person reads them, numbers at their value.</summary>
    public static int NaturalCompare(string a, string b)
    {
        // Windows' own logical order, numbers at their value.
        if (OperatingSystem.IsWindows())
        {
            try { return Native.StrCmpLogicalW(a, b); }
            catch { }  // Fall back to the culture's order below.
        }
        // Elsewhere, or when that call fails, the current culture's order, ignoring case.
        return string.Compare(a, b, CultureInfo.CurrentCulture, CompareOptions.IgnoreCase);
    }

    /// <summary>A folder that exists and can be listed.</summary>
    private static bool IsReachable(string folder)
    {
        try
        {
            if (!Directory.Exists(folder)) return false;
            // Exists alone doesn't show the folder can be listed; taking the first entry does, and
            // an empty folder still counts.
            using var entries = Directory.EnumerateFileSystemEntries(folder).GetEnumerator();
            entries.MoveNext();
            return true;
        }
        catch { return false; }
    }

    /// <summary>Whether a real path stays inside the resolved music folder.</summary>
    private static bool IsInside(string path, string realRoot)
    {
        // The separator is added so a sibling that shares a prefix doesn't count: with root
        // C:\Music, C:\Music2\a.mp3 is outside.
        string prefix = realRoot.EndsWith(Path.DirectorySeparatorChar) ? realRoot
                        : realRoot + Path.DirectorySeparatorChar;
        return path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The path to remove when it is an audio file inside the music folder; throws otherwise - the hard
    /// requirements that keep a wrong path from deleting the wrong file.
    /// </summary>
    private static string CheckSafeToTrash(string path, string realRoot)
    {
        var refusal = new InvalidOperationException("Kurator only moves music files inside your music folder.");
        string extension = Path.GetExtension(path).TrimStart('.');
        if (!AudioExtensions.Contains(extension)) throw refusal;

        string realParent = Native.RealPath(Path.GetDirectoryName(path) ?? "");
        // The parent, not the file, is resolved, so a file reached through a linked folder is
        // judged by where that folder really is.
        if (realParent == null ||
            (!string.Equals(realParent, realRoot, StringComparison.OrdinalIgnoreCase) &&
             !IsInside(realParent, realRoot))) throw refusal;

        // The link itself is what would be removed; only its target is what is checked.
        string link = Path.Combine(realParent, Path.GetFileName(path));
        FileAttributes attributes;
        try { attributes = File.GetAttributes(link); }
        catch { throw refusal; }
        if (attributes.HasFlag(FileAttributes.Directory)) throw refusal;

        if (attributes.HasFlag(FileAttributes.ReparsePoint))
        {
            string target = Native.RealPath(link);
            // A link must point at an existing file inside the root; a target outside it or a
            // folder is refused.
            if (target == null || !IsInside(target, realRoot) || !File.Exists(target)) throw refusal;
            if (File.GetAttributes(target).HasFlag(FileAttributes.Directory)) throw refusal;
        }

        // Returns the path under the resolved parent, so a link is itself recycled and its target
        // stays untouched.
        return link;
    }

    // ---- Playlist and CSV ----

    /// <summary>Asks where to save a CSV file and writes the current decisions there.</summary>
    public void ExportCSV(IWin32Window window, Library library, Action<string> completion)
    {
        string path = AskSavePath(window, "Kurator Decisions.csv", "CSV File|*.csv|All Files|*.*");
        if (path == null) { completion(null); return; }
        try { Library.AtomicWrite(path, new UTF8Encoding(false).GetBytes(Csv(library))); completion(path); }
        catch (Exception e) { ShowError("Couldn't Export Decisions", e.Message, window); completion(null); }
    }

    /// <summary>The decisions as text, with where each Song lives.</summary>
    public string Csv(Library library)
    {
        var rows = new List<(string Decision, Song Song, string Where)>();
        foreach (var (id, answer) in Answers)
        {
            var song = library.GetSong(id);
            if (song != null)
                rows.Add((answer == "N" ? "Cut" : "Keep", song, library.UrlFor(id) ?? song.Rel));
        }
        rows.Sort((a, b) =>
        {
            // Cut rows come first, then Artist, then Title.
            if (a.Decision != b.Decision) return a.Decision == "Cut" ? -1 : 1;
            int c = NaturalCompare(a.Song.Artist, b.Song.Artist);
            return c != 0 ? c : NaturalCompare(a.Song.Title, b.Song.Title);
        });

        var lines = new List<string[]>
        {
            new[] { "Decision", "Title", "Artist", "Genre", "BPM", "Length", "Path" },
        };
        foreach (var row in rows)
            lines.Add(new[]
            {
                row.Decision, row.Song.Title, row.Song.Artist, row.Song.Genre,
                FormatBpm(row.Song.Bpm), FormatLength(row.Song.Length), row.Where,
            });

        // Title, Artist, Genre and Path are free text, guarded so spreadsheets don't read them as formulas.
        var freeText = new HashSet<int> { 1, 2, 3, 6 };
        var file = lines.Select((line, index) =>
            string.Join(",", line.Select((value, column) => CsvField(value, index > 0 && freeText.Contains(column)))));
        // The byte order mark lets spreadsheets read the text as UTF-8; lines end in CRLF.
        return "\uFEFF" + string.Join("\r\n", file) + "\r\n";
    }

    /// <summary>Asks where to save a playlist and writes the Kept Songs there.</summary>
    public void ExportPlaylist(IWin32Window window, Library library, Action<string, int> completion)
    {
        string path = SaveOverride ?? AskSavePath(window, "Kurator Kept Songs.m3u8", "M3U8 Playlist|*.m3u8|All Files|*.*");
        if (path == null) { completion(null, 0); return; }
        var (content, count) = M3u8(library);
        try { Library.AtomicWrite(path, new UTF8Encoding(false).GetBytes(content)); completion(path, count); }
        catch (Exception e) { ShowError("Couldn't Export the Playlist", e.Message, window); completion(null, 0); }
    }

    /// <summary>Extended M3U8 of the Songs currently marked Kept, in natural order.</summary>
    public (string Content, int Count) M3u8(Library library)
    {
        // Includes the Unicode next-line, line and paragraph separators, which some readers also
        // break lines on.
        char[] lineBreaks = { '\n', '\r', '\u0085', '\u2028', '\u2029' };
        var entries = new List<(Song Song, string Location)>();
        foreach (var (id, answer) in Answers)
        {
            if (answer != "Y") continue;
            var song = library.GetSong(id);
            string url = library.UrlFor(id);
            // Only Kept Songs whose file exists right now are listed.
            if (song == null || url == null || !File.Exists(url)) continue;
            // A path that would break its line is written as a file URL instead.
            bool breaksLine = url.IndexOfAny(lineBreaks) >= 0;
            // AbsoluteUri percent-escapes the break characters, keeping the entry on one line.
            entries.Add((song, breaksLine ? new Uri(url).AbsoluteUri : url));
        }
        entries.Sort((a, b) =>
        {
            int c = NaturalCompare(a.Song.Artist, b.Song.Artist);
            return c != 0 ? c : NaturalCompare(a.Song.Title, b.Song.Title);
        });

        string OneLine(string text) => string.Join(" ", text.Split(lineBreaks)).Trim(' ', '\t');

        var lines = new List<string> { "#EXTM3U" };
        foreach (var (song, location) in entries)
        {
            // -1 marks an unknown length in EXTINF. Example: 211.6 s is written as 212.
            long length = double.IsFinite(song.Length) && song.Length > 0 ? (long)Math.Round(song.Length) : -1;
            string title = OneLine(song.Title);
            string artist = OneLine(song.Artist);
            // With no artist, the title stands alone, with no leading " - ".
            lines.Add($"#EXTINF:{length},{(artist.Length == 0 ? title : artist + " - " + title)}");
            lines.Add(location);
        }
        return (string.Join("\n", lines) + "\n", entries.Count);
    }

    public static string SaveOverride;  // When set, a playlist is written here without a dialog.

    public static void Reveal(string path)
    {
        // /select opens the containing folder with the file highlighted.
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", "/select,\"" + path + "\"") { UseShellExecute = false }); }
        catch { }
    }

    public static void ShowFolder(string path)
    {
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", "\"" + path + "\"") { UseShellExecute = false }); }
        catch { }
    }

    public static void ShowError(string title, string detail, System.Windows.Forms.IWin32Window window)
    {
        if (window != null) System.Windows.Forms.MessageBox.Show(window, detail, title, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
        else System.Windows.Forms.MessageBox.Show(detail, title, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
    }

    private static string AskSavePath(System.Windows.Forms.IWin32Window window, string name, string filter)
    {
        using var dialog = new System.Windows.Forms.SaveFileDialog
        {
            FileName = name, Filter = filter, OverwritePrompt = true, AddExtension = false,
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
        };
        var answer = window != null ? dialog.ShowDialog(window) : dialog.ShowDialog();
        return answer == System.Windows.Forms.DialogResult.OK && !string.IsNullOrEmpty(dialog.FileName)
            ? dialog.FileName : null;
    }

    /// <summary>One CSV field, escaped where it would otherwise change what it says.</summary>
    public static string CsvField(string value, bool freeText = false)
    {
        string text = value;
        bool mustQuote = false;
        // A leading formula character gets an apostrophe and quotes: =SUM(A1) becomes "'=SUM(A1)".
        if (freeText && text.Length > 0 && "=+-@\t\r".IndexOf(text[0]) >= 0)
        {
            text = "'" + text;
            mustQuote = true;
        }
        // Leading or trailing spaces are quoted so they survive being read back.
        if (text.Length > 0 && (text[0] == ' ' || text[text.Length - 1] == ' ')) mustQuote = true;
        if (text.IndexOfAny(new[] { ',', '"', '\n', '\r' }) >= 0) mustQuote = true;
        // Inner quotes are doubled: He said "hi" becomes "He said ""hi""".
        return mustQuote ? "\"" + text.Replace("\"", "\"\"") + "\"" : text;
    }

    /// <summary>A BPM shown the way the list shows it, or empty.</summary>
    public static string FormatBpm(double? bpm)
    {
        if (bpm is not double b || !double.IsFinite(b) || b <= 0) return "";
        // Example: 127.96 rounds to 128.0 and prints "128"; 127.94 prints "127.9". Invariant
        // culture keeps the decimal point a dot.
        double tenths = Math.Round(b * 10) / 10;
        return tenths != Math.Round(tenths)
            ? tenths.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture)
            : ((long)tenths).ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>A length the way a file lists it: 3:32, with an hour where one is needed. Whole seconds, rounded.</summary>
    public static string FormatLength(double seconds)
    {
        if (!double.IsFinite(seconds) || seconds <= 0) return "";
        long total = (long)Math.Round(seconds);
        // Example: 212.4 s gives "3:32"; 3725 s gives "1:02:05".
        long hours = total / 3600, minutes = (total % 3600) / 60, secs = total % 60;
        return hours > 0 ? $"{hours}:{minutes:00}:{secs:00}" : $"{minutes}:{secs:00}";
    }
}
