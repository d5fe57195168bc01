/*
 * Keeps an in-memory map of songs keyed by a hash of each file's relative path, filled from a JSON
 * cache in a per-folder support directory and then reconciled with one walk of the music folder.
 * Open or Rescan bumps a generation counter and queues RunScan; the walk hands files in batches of
 * 48 to IngestBatch, which reads tags in parallel. Background threads then take jobs from NextJob,
 * decode them and record results in Commit. Shared state sits behind one lock, and each stage
 * checks the generation so work from an older scan is dropped.
 */
using System.Text.Json;
namespace Kurator;

/// <summary>
/// The music folder's songs, held in memory for the whole session. Scanning walks the folder and reads
/// tags; analysis decodes the audio itself on background threads, with results handed to the main
/// thread in small batches.
/// </summary>
public sealed class Library
{
	/// <summary>
	/// Delivered on the main thread via FlushSongs, in first-queued order, spaced at least half a
	/// second apart.
	/// </summary>
	public Action<List<Song>>? OnSongs;
	public Action<List<string>>? OnRemoved;
	public Action<ScanProgress>? OnProgress;

	/// <summary>
	/// Guards every mutable field below; each method whose name ends in Locked expects the caller
	/// to hold it.
	/// </summary>
	private readonly object gate = new();
	private readonly SerialQueue scanQueue = new("scan");
	private readonly SerialQueue ioQueue = new("io");
	/// <summary>
	/// Processor count minus two, but at least 2: 8 cores give 6 workers and a LongCap of 4; 2
	/// cores give 2 workers and a LongCap of 1.
	/// </summary>
	private readonly int maxWorkers = Math.Max(2, Environment.ProcessorCount - 2);
	private readonly Dictionary<string, Song> songs = [];
	private readonly string supportDir;
	/// <summary>
	/// gen identifies the current scan and is captured by every background step; version rises on
	/// each change to songs, and sortedVersion records which version sortedCache was built from.
	/// </summary>
	private int gen, version, sortedVersion = -1;
	/// <summary>
	/// One of "idle", "scanning", "analyzing" or "done"; Prioritize and NextJob act only while it
	/// is "analyzing".
	/// </summary>
	private string phase = "idle";
	private string? root, cacheDir;
	private List<Song>? sortedCache;
	/// <summary>
	/// Unanalyzed ids in walk order; cursor is the next index NextJob reads, and it advances even
	/// past ids that yield no job.
	/// </summary>
	private List<string> order = [];
	private int cursor;
	/// <summary>
	/// priority ids are served first, inFlight holds ids being decoded, and deferredLong holds long
	/// songs passed over while LongCap was reached.
	/// </summary>
	private readonly List<string> priority = [];
	private readonly HashSet<string> inFlight = [];
	private readonly List<string> deferredLong = [];
	private int longInFlight, workers;
	private bool dirty, saveScheduled;
	private double lastSave = -100;
	/// <summary>
	/// pending keeps the latest Song per id; pendingOrder keeps first-queue order, so a song queued
	/// twice keeps its first position but its newest value.
	/// </summary>
	private readonly Dictionary<string, Song> pending = [];
	private readonly List<string> pendingOrder = [];
	private bool songsScheduled;
	/// <summary>
	/// A flush scheduled under an older token does nothing once another flush has run.
	/// </summary>
	private int songsToken;
	private double lastSongs = -10;
	private bool progressScheduled;
	private int progressToken;
	private double lastProgress = -10;
	private int skipped;
	private List<string> skippedPaths = [];
	private bool rootMissing;
	/// <summary>
	/// Leaves at least one worker free for songs that are not long: 6 workers allow 4 long ones, 2
	/// workers allow 1.
	/// </summary>
	private int LongCap => Math.Max(1, maxWorkers - 2);

	/// <summary>
	/// Stored without the dot and matched ignoring case; Consider trims the dot before the lookup.
	/// </summary>
	public static readonly HashSet<string> Extensions = new(StringComparer.OrdinalIgnoreCase)
	{ "mp3", "m4a", "aac", "mp4", "wav", "aif", "aiff", "aifc", "flac", "caf", "alac" };

	public Library(string supportDir) => this.supportDir = supportDir;

	public string? Folder { get { lock (gate) return root; } }
	public bool FolderMissing { get { lock (gate) return rootMissing; } }
	public int SongsVersion { get { lock (gate) return version; } }
	public ScanProgress Progress { get { lock (gate) return ProgressLocked(); } }

	private static double Now => MainThread.Now;

	// ---------- Folders ----------

	public void Open(string folder)
	{
		// Normalized the same way as FolderKey, so the cache folder matches the key migrated or
		// computed elsewhere.
		string path = Native.TrimRoot(Path.GetFullPath(folder));
		int g;
		lock (gate)
		{
			// Reopening the same folder keeps the songs and only restarts the scan; a different
			// folder first saves unsaved changes under the old cacheDir, which is still set at
			// that point.
			if (root != path)
			{
				if (dirty) SaveSnapshotLocked();
				songs.Clear();
				version++; sortedCache = null;
				root = path;
				cacheDir = Path.Combine(supportDir, FolderKey(path));
				dirty = false; skipped = 0; skippedPaths = []; rootMissing = false;
			}
			g = StartLocked();
		}
		// emitAll makes every song known after the cache load go out through OnSongs, not only
		// those that change.
		scanQueue.Async(() => RunScan(g, true));
	}

	public void Rescan()
	{
		int g;
		lock (gate)
		{
			if (root is null) return;
			g = StartLocked();
		}
		// Only songs added, changed or reverted during this scan are emitted.
		scanQueue.Async(() => RunScan(g, false));
	}

	private int StartLocked()
	{
		// Bumping gen makes older scan threads, workers and OnMain posts see they are out of date
		// and stop.
		gen++;
		phase = "scanning"; order = []; cursor = 0;
		// Old workers are not joined; their NextJob returns null, Work returns before touching
		// workers, and ReleaseLocked ignores them, so resetting the counts here is consistent.
		priority.Clear(); inFlight.Clear(); longInFlight = 0; deferredLong.Clear(); workers = 0;
		pending.Clear(); pendingOrder.Clear();
		NoteProgressLocked();
		return gen;
	}

	private bool IsCurrent(int g) { lock (gate) return gen == g; }

	// ---------- Queries ----------

	public List<Song> AllSongs() { lock (gate) return [.. songs.Values]; }

	/// <summary>The sorted list, cached until something changes. The caller must not modify it.</summary>
	public (int version, List<Song> songs) Snapshot()
	{
		lock (gate)
		{
			// Rebuilt only when version has moved since the last build; ordered by Rel with
			// ordinal comparison.
			if (sortedCache is null || sortedVersion != version) { sortedCache = [.. songs.Values.OrderBy(s => s.Rel, StringComparer.Ordinal)]; sortedVersion = version; }
			return (version, sortedCache);
		}
	}

	public Song? GetSong(string id) { lock (gate) return songs.TryGetValue(id, out Song? s) ? s : null; }

	/// <summary>The file's real path on this machine — joined at the moment of demand, never stored.</summary>
	public string? UrlFor(string id)
	{
		// Rel always uses '/', converted to the platform separator only here.
		lock (gate) return root is not null && songs.TryGetValue(id, out Song? s) ? Path.Combine(root, s.Rel.Replace('/', Path.DirectorySeparatorChar)) : null;
	}

	/// <summary>The cached overview — exactly 400 × 3 bytes. Anything else is treated as no data.</summary>
	public byte[]? Wave(string id)
	{
		// WaveFile rejects any id that is not 16 hex characters.
		string? file = WaveFile(id);
		if (file is null) return null;
		// 1200 = 400 bars × 3 bytes. A truncated or stray file counts as missing.
		try { byte[] b = File.ReadAllBytes(file); return b.Length == 1200 ? b : null; }
		catch { return null; }
	}

	/// <summary>Whether the folder still exists and can be read.</summary>
	public bool FolderReachable()
	{
		string? current;
		lock (gate) current = root;
		if (current is null) return false;
		bool ok = false;
		// A path that does not resolve, is gone, or cannot be listed counts as unreachable.
		try { string? path = Native.RealPath(current); ok = path is not null && Directory.Exists(path) && Readable(path); }
		catch { ok = false; }
		lock (gate)
		{
			// Progress is noted only when the missing state actually flips.
			if (rootMissing == !ok) return ok;
			rootMissing = !ok; NoteProgressLocked();
		}
		return ok;
	}

	private static bool Readable(string dir)
	{
		// Reading one entry makes an access failure surface; an empty folder still counts as
		// readable.
		try { using IEnumerator<string> e = Directory.EnumerateFileSystemEntries(dir).GetEnumerator(); _ = e.MoveNext(); return true; }
		catch { return false; }
	}

	/// <summary>
	/// Songs are replaced, never edited in place: callers clone first, so lists already handed out
	/// keep their old objects.
	/// </summary>
	private void SetLocked(string id, Song song) { songs[id] = song; version++; sortedCache = null; }

	// ---------- Priority ----------

	public void Prioritize(List<string> ids)
	{
		lock (gate)
		{
			// Outside analysis there is no queue to jump, so the request is dropped rather than
			// kept.
			if (phase != "analyzing") return;
			foreach (string id in ids)
				if (songs.TryGetValue(id, out Song? s) && !s.Analyzed && !inFlight.Contains(id) && !priority.Contains(id)) priority.Add(id);
		}
	}

	// ---------- Changes made elsewhere ----------

	public void Remove(List<string> ids)
	{
		string? dir;
		List<string> removed = [];
		lock (gate)
		{
			dir = cacheDir;
			foreach (string id in ids)
				if (songs.ContainsKey(id)) { RemoveLocked(id); _ = pending.Remove(id); removed.Add(id); }
			if (removed.Count == 0) return;
			// Keeps pendingOrder in step with pending so removed songs are not flushed later.
			_ = pendingOrder.RemoveAll(removed.Contains);
			// Removal is saved at once instead of waiting for the throttled save.
			dirty = true; SaveSnapshotLocked();
		}
		// Wave files are deleted on the io queue, outside the lock.
		if (dir is not null) ioQueue.Async(() => DeleteWaves(removed, dir));
		// Progress is read when the post runs, so it reflects the state at delivery.
		MainThread.Post(() => { OnRemoved?.Invoke(removed); ScanProgress p; lock (gate) p = ProgressLocked(); OnProgress?.Invoke(p); });
	}

	/// <summary>
	/// version changes only when the id was actually present.
	/// </summary>
	private void RemoveLocked(string id) { if (!songs.Remove(id)) return; version++; sortedCache = null; }

	/// <summary>Blocks until the final snapshot is on disk — called once at quit, after the engine has stopped.</summary>
	public void SaveBeforeQuit()
	{
		lock (gate) if (dirty) SaveSnapshotLocked();
		// Waits for the io queue, so this snapshot and any earlier queued writes are finished
		// before returning.
		ioQueue.Sync();
	}

	// ---------- Cache folder names ----------

	/// <summary>SHA-256 of the text, first eight bytes of it in lowercase hex (16 characters).</summary>
	public static string ShortHash(string text) =>
		Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(text)), 0, 8).ToLowerInvariant();

	/// <summary>
	/// On a removable or non-system drive the key is built from the volume serial and the path within
	/// the volume, so it survives a change of drive letter. Elsewhere it is the hash of the path.
	/// </summary>
	public static string FolderKey(string folder)
	{
		string path = Native.TrimRoot(Path.GetFullPath(folder));
		// Off Windows the key is always the plain path hash.
		if (!OperatingSystem.IsWindows()) return ShortHash(path);
		try
		{
			string root = Path.GetPathRoot(path) ?? "";
			if (root.Length == 0) return ShortHash(path);
			var drive = new DriveInfo(root);
			string sys = Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.Windows)) ?? "";
			// A fixed drive that is not the OS's own is a disk that can be moved between machines without a re-analysis.
			bool whole = drive.DriveType == DriveType.Removable || (drive.DriveType == DriveType.Fixed && !string.Equals(drive.Name, sys, StringComparison.OrdinalIgnoreCase));
			// Any case that is not a whole movable disk, or a volume without a readable serial,
			// falls back to the path hash.
			if (!whole) return ShortHash(path);
			uint? serial = Native.VolumeSerial(Native.TrimRoot(drive.Name));
			if (serial is null) return ShortHash(path);
			string id = serial.Value.ToString("x8");
			string full = Native.RealPath(path) ?? path;
			string driveRoot = Native.RealPath(drive.Name) ?? Native.TrimRoot(drive.Name);
			driveRoot = Native.TrimRoot(driveRoot);
			// For a folder at the drive root the key hashes "vol:" plus serial plus ":"; for
			// E:\Music it hashes the same prefix plus "Music", so the disk mounted as F: gives the
			// same key.
			if (string.Equals(full, driveRoot, StringComparison.OrdinalIgnoreCase)) return ShortHash("vol:" + id + ":");
			if (full.StartsWith(driveRoot + "\\", StringComparison.OrdinalIgnoreCase)) return ShortHash("vol:" + id + ":" + full[(driveRoot.Length + 1)..]);
			// A folder that resolves outside its drive root after links keeps the path hash.
			return ShortHash(path);
		}
		catch { return ShortHash(path); }
	}

	/// <summary>
	/// Moves a cache folder kept under the plain path hash to the folder's current key, unless a folder
	/// under that key already exists.
	/// </summary>
	public static void MigrateFolderKey(string folder, string supportDir)
	{
		string path = Native.TrimRoot(Path.GetFullPath(folder));
		string from = ShortHash(path), to = FolderKey(path);
		// Equal keys, as off Windows, leave nothing to move.
		if (from == to) return;
		string a = Path.Combine(supportDir, from), b = Path.Combine(supportDir, to);
		// An existing folder under the new key is never overwritten; a failed move leaves the old
		// folder where it was.
		try { if (Directory.Exists(a) && !Directory.Exists(b)) Directory.Move(a, b); }
		catch { }
	}

	// ---------- Scan ----------

	private sealed class Candidate
	{
		public long Size;
		public double Mtime;
		/// <summary>
		/// Filled from Native.FileIdentity and null when it returns nothing.
		/// </summary>
		public long? Dev;
		public ulong? Ino;
		public string Id = "", Rel = "", Path = "";
	}

	/// <summary>
	/// One traversal doing both jobs: touching the whole tree up front is what starts the drive
	/// spinning and keeps it spinning for the rest of the session, so there is never a second walk.
	/// Unreadable entries are counted, not fatal — except when the folder root itself cannot be read.
	/// </summary>
	private void RunScan(int g, bool emitAll)
	{
		string folder, dir;
		bool fromCache;
		lock (gate)
		{
			if (gen != g || root is null || cacheDir is null) return;
			folder = root;
			dir = cacheDir;
			// The cache is read only when the map is empty, as after opening a new folder; a
			// rescan keeps the in-memory songs.
			fromCache = songs.Count == 0;
		}
		if (fromCache)
		{
			List<Song> cache = ReadCache(Path.Combine(dir, "library.json"));
			lock (gate)
			{
				if (gen != g) return;
				foreach (Song s in cache)
					if (!songs.ContainsKey(s.Id) && s.Id == ShortHash(s.Rel)) songs[s.Id] = s;
				version++; sortedCache = null;
			}
		}
		string wavesDir = Path.Combine(dir, "waves");
		try { _ = Directory.CreateDirectory(wavesDir); } catch { }
		var wavesSizes = new Dictionary<string, long>();
		// File sizes let the check below demand a complete 1200-byte wave for each analyzed song.
		try { foreach (FileInfo f in new DirectoryInfo(wavesDir).EnumerateFiles()) wavesSizes[f.Name] = f.Length; } catch { }
		lock (gate)
		{
			if (gen != g) return;
			foreach (string id in songs.Keys.ToList())
			{
				Song s = songs[id];
				if (!s.Analyzed) continue;
				bool hasWave = wavesSizes.TryGetValue(id + ".bin", out long waveSize) && waveSize == 1200;
				// A song with loudness but no valid wave is reanalyzed; one analyzed without
				// loudness, as after a failed decode, is retried only when loaded from the cache.
				if ((s.Loud.HasValue && !hasWave) || (!s.Loud.HasValue && fromCache)) { Song revert = s.Clone(); revert.Analyzed = false; SetLocked(id, revert); dirty = true; }
			}
			if (emitAll)
				foreach (Song s in songs.Values.OrderBy(x => x.Rel, StringComparer.Ordinal)) QueueSongLocked(s);
			NoteProgressLocked();
		}
		string? realFolder = null;
		try { realFolder = Native.RealPath(folder); } catch { }
		// An unreachable root ends the scan with the folder marked missing; no songs are removed.
		if (realFolder is null || !Directory.Exists(realFolder) || !Readable(realFolder))
		{
			lock (gate)
			{
				if (gen != g) return;
				rootMissing = true;
				FinishLocked(g);
			}
			return;
		}
		// seen holds every id found in this walk and decides which songs are removed afterwards.
		var seen = new HashSet<string>();
		var scanOrder = new List<string>();
		var cands = new List<Candidate>();
		// pruned holds relative prefixes that could not be read, so songs under them survive; bad
		// collects paths reported as skipped.
		var pruned = new List<string>();
		var bad = new List<string>();
		bool rootUnreadable = false;
		// Folders still to walk: their real path and the relative prefix of their contents.
		var queue = new List<(string path, string prefix)> { (realFolder, "") };
		// Real paths already queued, used to refuse links that would revisit or enclose them.
		var roots = new List<string> { realFolder };
		bool aborted = false;
		int counter = 0;

		// Swaps the batch out before ingesting so Consider starts a fresh list; false means a
		// newer scan took over.
		bool Flush()
		{
			List<Candidate> current = cands;
			cands = [];
			return IngestBatch(current, g, wavesDir);
		}

		void Consider(string path, string rel, long size, double mtime)
		{
			string ext = Path.GetExtension(path).TrimStart('.');
			// Only known extensions of at least 102400 bytes (100 KiB) count as songs.
			if (!Extensions.Contains(ext) || size < 102400) return;
			string id = ShortHash(rel);
			// Only repeats of the same relative path are dropped; one file reached through two
			// paths gets two ids.
			if (!seen.Add(id)) return;
			scanOrder.Add(id);
			var identity = Native.FileIdentity(path);
			cands.Add(new Candidate { Id = id, Rel = rel, Path = path, Size = size, Mtime = mtime, Dev = identity?.Item1, Ino = identity?.Item2 });
			// Every 48 candidates a batch is merged, so songs appear while the walk continues.
			if (cands.Count >= 48 && !Flush()) aborted = true;
		}

		// Depth-first within each queued folder; linked folders are queued, not recursed into.
		for (int qi = 0; qi < queue.Count && !aborted; qi++)
		{
			var (start, startPrefix) = queue[qi];
			var stack = new Stack<(string path, string prefix)>([(start, startPrefix)]);
			while (stack.Count > 0 && !aborted)
			{
				var (cur, pre) = stack.Pop();
				FileSystemInfo[] entries;
				// Ordinal sorting keeps walk order, and with it analysis order, the same between
				// runs.
				try { entries = [.. new DirectoryInfo(cur).EnumerateFileSystemInfos().OrderBy(e => e.Name, StringComparer.Ordinal)]; }
				catch
				{
					// Only the root failing marks the whole scan unreadable; a failing subfolder
					// is pruned and counted.
					if (pre.Length == 0) rootUnreadable = true;
					else { pruned.Add(pre); bad.Add(pre.TrimEnd('/')); }
					continue;
				}
				var subdirs = new List<(string, string)>();
				foreach (FileSystemInfo entry in entries)
				{
					// Every 256 entries the scan checks for a newer one and returns without
					// touching shared state.
					if ((++counter % 256) == 0 && !IsCurrent(g)) return;
					string name = entry.Name;
					if (name.StartsWith('.')) continue;
					FileAttributes attrs;
					try { attrs = entry.Attributes; } catch { bad.Add(pre + name); continue; }
					if ((attrs & FileAttributes.Hidden) != 0) continue;
					string relPath = pre + name, full = entry.FullName;
					if ((attrs & FileAttributes.ReparsePoint) != 0)
					{
						string? target = null;
						try { target = Native.RealPath(full); } catch { }
						// An unresolvable link is pruned, so songs found through it earlier are
						// kept.
						if (target is null) { pruned.Add(relPath + "/"); bad.Add(relPath); }
						else if (Directory.Exists(target))
						{
							// A target equal to, inside, or enclosing any queued root is not
							// followed.
							bool cyc = roots.Any(v => Contains(v, target));
							// A link to a whole drive's root is not followed.
							bool driveletter = string.Equals(Native.TrimRoot(Path.GetPathRoot(target) ?? ""), target, StringComparison.OrdinalIgnoreCase);
							// At most 64 roots are queued; the link's name becomes the prefix of
							// the Rel of everything under it.
							if (!cyc && !driveletter && queue.Count < 64) { queue.Add((target, relPath + "/")); roots.Add(target); }
						}
						else if (File.Exists(target))
						{
							try
							{
								FileInfo fi = new(target);
								// A linked file uses the target's size and time but the link's own
								// path and name.
								Consider(full, relPath, fi.Length, UnixSeconds(fi.LastWriteTimeUtc));
							}
							catch { bad.Add(relPath); }
						}
					}
					else if ((attrs & FileAttributes.Directory) != 0) subdirs.Add((full, relPath + "/"));
					else
					{
						try
						{
							FileInfo fi = (FileInfo)entry;
							Consider(full, relPath, fi.Length, UnixSeconds(fi.LastWriteTimeUtc));
						}
						catch { bad.Add(relPath); }
						// Stops this folder once a batch failed; the outer loops check aborted
						// too.
						if (aborted) break;
					}
				}
				// Pushed in reverse so subfolders pop in sorted order.
				for (int i = subdirs.Count - 1; i >= 0; i--) stack.Push(subdirs[i]);
			}
		}
		if (aborted) return;
		// Merges the last partial batch before any removal is decided.
		if (!Flush()) return;
		bool still = !rootUnreadable;
		// The root must still resolve to the same real path and be readable; otherwise no songs
		// are removed.
		try { still = still && string.Equals(Native.RealPath(folder), realFolder, StringComparison.OrdinalIgnoreCase) && Readable(realFolder); } catch { still = false; }
		List<string> removed = [];
		List<string> wavesToRemove = [];
		lock (gate)
		{
			if (gen != g) return;
			rootMissing = !still;
			if (!still) { FinishLocked(g); return; }
			skipped = bad.Count;
			// The count plus the first five paths in sorted order feed the progress report.
			skippedPaths = [.. bad.OrderBy(r => r, StringComparer.Ordinal).Take(5)];
			foreach (string id in songs.Keys.ToList())
				if (!seen.Contains(id))
				{
					string rel = songs[id].Rel;
					// Unseen songs are removed unless under a pruned prefix: with "Live/" pruned,
					// "Live/a.mp3" stays.
					if (!pruned.Any(p => rel.StartsWith(p, StringComparison.Ordinal))) { RemoveLocked(id); _ = pending.Remove(id); removed.Add(id); dirty = true; }
				}
			if (removed.Count > 0)
			{
				_ = pendingOrder.RemoveAll(removed.Contains);
				// OnMain drops the post if another scan has started by then.
				OnMain(g, 0, () => OnRemoved?.Invoke(removed));
			}
			foreach (string name in wavesSizes.Keys)
				if (name.EndsWith(".bin", StringComparison.Ordinal))
				{
					// Strips ".bin"; waves whose id is no longer a song are deleted after the lock
					// is released.
					string id = name[..^4];
					if (!songs.ContainsKey(id)) wavesToRemove.Add(id);
				}
			// Analysis follows walk order and takes only unanalyzed songs.
			order = [.. scanOrder.Where(id => songs.TryGetValue(id, out Song? song) && !song.Analyzed)];
			cursor = 0;
			if (dirty) SaveSnapshotLocked();
			if (order.Count == 0) FinishLocked(g);
			else
			{
				phase = "analyzing";
				NoteProgressLocked();
				// No more threads than songs: 3 unanalyzed songs with 6 allowed start 3 workers.
				int count = Math.Min(maxWorkers, order.Count);
				for (int i = 0; i < count; i++)
				{
					workers++;
					// Background threads do not keep the process alive, and below-normal priority
					// yields to the rest of the app.
					new Thread(() => Work(g)) { IsBackground = true, Name = "analyze", Priority = ThreadPriority.BelowNormal }.Start();
				}
			}
		}
		if (wavesToRemove.Count > 0) ioQueue.Async(() => DeleteWaves(wavesToRemove, dir));
	}

	private static double UnixSeconds(DateTime utc) => (utc - DateTime.UnixEpoch).TotalSeconds;

	private static List<Song> ReadCache(string file)
	{
		List<Song> result = [];
		try
		{
			// Any read or parse failure gives an empty list, so the scan proceeds as if nothing
			// were cached; entries Song.Read rejects are skipped.
			if (!File.Exists(file)) return result;
			using JsonDocument doc = JsonDocument.Parse(File.ReadAllBytes(file));
			if (doc.RootElement.ValueKind != JsonValueKind.Array) return result;
			foreach (JsonElement item in doc.RootElement.EnumerateArray())
			{
				Song? song = Song.Read(item);
				if (song is not null) result.Add(song);
			}
		}
		catch { return []; }
		return result;
	}

	/// <summary>Whether the two paths are the same or one lies inside the other.</summary>
	internal static bool Contains(string a, string b) =>
		string.Equals(a, b, StringComparison.OrdinalIgnoreCase) ||
		a.StartsWith(b + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) ||
		b.StartsWith(a + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);

	/// <summary>
	/// Merges one batch of found files into the library. False when a newer scan has started.
	/// </summary>
	private bool IngestBatch(List<Candidate> batch, int g, string wavesDir)
	{
		// An empty batch only reports whether this scan is still current.
		if (batch.Count == 0) return IsCurrent(g);
		var fresh = new bool[batch.Count];
		var unrated = new List<int>();
		lock (gate)
		{
			if (gen != g) return false;
			for (int i = 0; i < batch.Count; i++)
			{
				Candidate c = batch[i];
				if (!songs.TryGetValue(c.Id, out Song? s)) { fresh[i] = true; continue; }
				// Unchanged means the same Rel, the same size and an mtime within a millisecond.
				bool same = s.Rel == c.Rel && s.Size == c.Size && Math.Abs(s.Mtime - c.Mtime) < 0.001;
				// Songs cached without file identity get it filled in without being reread.
				if (same && s.Ino is null && c.Ino is not null) { Song d = s.Clone(); d.Dev = c.Dev; d.Ino = c.Ino; SetLocked(c.Id, d); dirty = true; }
				fresh[i] = !same;
				// Unchanged songs with no Hz get quality details read below instead of full tags.
				if (!fresh[i] && s.Hz is null) unrated.Add(i);
			}
		}
		// Unchanged songs without audio quality details get them read now.
		if (unrated.Count > 0)
		{
			var qualities = new Quality[unrated.Count];
			// Quality is read in parallel outside the lock, then applied under it.
			System.Threading.Tasks.Parallel.For(0, unrated.Count, k =>
			{
				Candidate c = batch[unrated[k]];
				qualities[k] = TagReader.ReadQuality(c.Path, c.Size);
			});
			lock (gate)
			{
				if (gen != g) return false;
				for (int k = 0; k < unrated.Count; k++)
				{
					Candidate c = batch[unrated[k]];
					// The song may have been removed while the lock was released.
					if (!songs.TryGetValue(c.Id, out Song? s)) continue;
					Song d = s.Clone();
					qualities[k].Apply(d);
					SetLocked(c.Id, d);
					dirty = true;
				}
			}
		}
		// Misses are where the work is.
		var todo = Enumerable.Range(0, batch.Count).Where(i => fresh[i]).ToList();
		if (todo.Count == 0) return IsCurrent(g);
		var tags = new Tags[todo.Count];
		// Tags are read in parallel outside the lock; the results are merged under it.
		System.Threading.Tasks.Parallel.For(0, todo.Count, k =>
		{
			Candidate c = batch[todo[k]];
			tags[k] = TagReader.Read(c.Path, c.Size);
		});
		var changed = new List<string>();
		string? dir;
		lock (gate)
		{
			if (gen != g) return false;
			dir = cacheDir;
			for (int k = 0; k < todo.Count; k++)
			{
				Candidate c = batch[todo[k]];
				// A replaced song's old wave is deleted, and the new Song starts unanalyzed.
				if (songs.ContainsKey(c.Id)) changed.Add(c.Id);
				Song s = MakeSong(c, tags[k]);
				SetLocked(c.Id, s);
				QueueSongLocked(s);
				dirty = true;
			}
			NoteProgressLocked();
		}
		if (changed.Count > 0 && dir is not null) ioQueue.Async(() => DeleteWaves(changed, dir));
		return true;
	}

	private static Song MakeSong(Candidate c, Tags tags)
	{
		// Rel always uses '/', so the last part is the file name and the one before it the folder.
		string[] parts = c.Rel.Split('/');
		string file = parts[^1];
		string ext = Path.GetExtension(file);
		string stem = ext.Length > 0 ? file[..^ext.Length] : file;
		string title = tags.Title, artist = tags.Artist;
		// Without a title tag the file name stands in, split at " - " into artist and title.
		if (title.Length == 0)
		{
			// With no tags, "Foo - Bar.mp3" gives artist "Foo" and title "Bar"; with artist tag
			// "foo" the title becomes "Bar"; with artist tag "Baz" the title stays "Foo - Bar".
			title = TagReader.StripTrackNumber(stem);
			int at = title.IndexOf(" - ", StringComparison.Ordinal);
			if (at >= 0)
			{
				string lead = TagReader.Clean(title[..at]), rest = TagReader.Clean(title[(at + 3)..]);
				if (artist.Length == 0 && lead.Length > 0 && rest.Length > 0) { artist = lead; title = rest; }
				else if (rest.Length > 0 && string.Equals(lead, artist, StringComparison.OrdinalIgnoreCase)) title = rest;
			}
			// If stripping left nothing, the full stem is the title.
			if (title.Length == 0) title = stem;
		}
		Song song = new Song
		{
			Id = c.Id, Rel = c.Rel, Title = title, Artist = artist,
			Genre = tags.Genre, Bpm = tags.Bpm, BpmDetected = false, Length = tags.Length,
			Folder = parts.Length > 1 ? parts[^2] : "", Size = c.Size, Mtime = c.Mtime,
			Ext = ext.TrimStart('.').ToLowerInvariant(), Analyzed = false, Dev = c.Dev, Ino = c.Ino,
		};
		tags.Quality.Apply(song);
		return song;
	}

	// ---------- Analysis ----------

	/// <summary>Longer than twenty minutes, or over 60 MB when the length is unknown.</summary>
	private static bool IsLong(Song s) => s.Length > 0 ? s.Length > 1200 : s.Size > 62914560;

	/// <summary>
	/// Size and Mtime as of dequeue, so Commit can tell whether the file changed during decoding.
	/// </summary>
	private sealed class Job
	{
		public string Id = "", Path = "";
		public long Size;
		public double Mtime;
		public bool Long;
	}

	private void Work(int g)
	{
		Job? job;
		while ((job = NextJob(g)) is not null)
		{
			// The decoder polls this to stop once a newer scan begins.
			AnalysisOutcome outcome = Decoder.Analyze(job.Path, () => !IsCurrent(g));
			Commit(job, outcome, g);
			if (outcome.Status == AnalysisStatus.Cancelled)
			{
				string? mount;
				lock (gate) mount = gen == g ? root : null;
				// A cancel with the root no longer resolving marks the folder missing and ends
				// this worker.
				if (mount is not null && Native.RealPath(mount) is null)
				{
					lock (gate) { if (gen == g) { rootMissing = true; NoteProgressLocked(); } }
					break;
				}
			}
		}
		lock (gate)
		{
			// Workers from an older scan leave the count alone; the last current worker to exit
			// finishes the scan.
			if (gen != g) return;
			workers--;
			if (workers == 0 && phase == "analyzing") FinishLocked(g);
		}
	}

	private Job? NextJob(int g)
	{
		lock (gate)
		{
			// Jobs are served from priority first, then deferred long songs while capacity allows,
			// then walk order.
			if (gen != g || phase != "analyzing" || root is null) return null;
			while (priority.Count > 0)
			{
				string id = priority[0]; priority.RemoveAt(0);
				Job? job = Dequeue(id, false);
				if (job is not null) return job;
			}
			while (deferredLong.Count > 0 && longInFlight < LongCap)
			{
				string id = deferredLong[0]; deferredLong.RemoveAt(0);
				Job? job = Dequeue(id, false);
				if (job is not null) return job;
			}
			while (cursor < order.Count)
			{
				string id = order[cursor++];
				Job? job = Dequeue(id, true);
				if (job is not null) return job;
			}
			return null;
		}
	}

	private void Commit(Job job, AnalysisOutcome outcome, int g)
	{
		// A cancelled job only frees its slot; the song stays unanalyzed.
		if (outcome.Status == AnalysisStatus.Cancelled) { lock (gate) ReleaseLocked(job, g); return; }
		AnalysisResult? r = outcome.Status == AnalysisStatus.Done ? outcome.Result : null;
		if (r is not null && IsCurrent(g))
		{
			// The wave is written before the song is marked analyzed; if the write fails, the next
			// scan's wave check reverts the song.
			string? file = WaveFile(job.Id);
			if (file is not null)
				try { _ = Directory.CreateDirectory(Path.GetDirectoryName(file)!); AtomicWrite(file, r.Wave); } catch { }
		}
		lock (gate)
		{
			ReleaseLocked(job, g);
			if (gen != g || !songs.TryGetValue(job.Id, out Song? old)) return;
			// Results are discarded if the song was removed or replaced with a different size or
			// mtime meanwhile.
			if (old.Size != job.Size || old.Mtime != job.Mtime) return;
			Song s = old.Clone();
			s.Analyzed = true;
			// A failed decode still marks the song analyzed, with empty values.
			s.Loud = r?.Loud; s.Noise = r?.Noise; s.Beat = r?.Beat;
			if (r is not null && r.Length > 0) s.Length = r.Length;
			// A tagged BPM is kept; only a missing or previously detected one is taken from the
			// analysis.
			if (!s.Bpm.HasValue || s.BpmDetected)
			{
				s.Bpm = r?.Bpm;
				s.BpmDetected = s.Bpm.HasValue;
			}
			SetLocked(job.Id, s);
			QueueSongLocked(s);
			dirty = true;
			NoteProgressLocked();
			ScheduleSaveLocked();
		}
	}

	private void ReleaseLocked(Job job, int g)
	{
		// Jobs from an older scan release nothing, since StartLocked already cleared the counts.
		if (gen != g) return;
		_ = inFlight.Remove(job.Id);
		if (job.Long) longInFlight--;
	}

	private Job? Dequeue(string id, bool deferLong)
	{
		if (!songs.TryGetValue(id, out Song? s) || s.Analyzed || inFlight.Contains(id)) return null;
		bool isLong = IsLong(s);
		// A long song over the cap is deferred only when it comes from walk order; otherwise it is
		// just skipped here.
		if (isLong && longInFlight >= LongCap) { if (deferLong) deferredLong.Add(id); return null; }
		_ = inFlight.Add(id);
		if (isLong) longInFlight++;
		// root is non-null here because NextJob checked it under the same lock.
		return new Job { Id = id, Path = Path.Combine(root!, s.Rel.Replace('/', Path.DirectorySeparatorChar)), Size = s.Size, Mtime = s.Mtime, Long = isLong };
	}

	// ---------- After a change ----------

	private void QueueSongLocked(Song song)
	{
		if (!pending.ContainsKey(song.Id)) pendingOrder.Add(song.Id);
		pending[song.Id] = song;
		if (songsScheduled) return;
		songsScheduled = true;
		int token = ++songsToken;
		// Keeps flushes half a second apart: last flush at 10.0 and a queue at 10.2 wait 0.3 s; a
		// queue at 11.0 runs at once.
		MainThread.After(Math.Max(0, lastSongs + 0.5 - Now), () => FlushSongs(token));
	}

	private void FlushSongs(int? token)
	{
		List<Song> batch;
		lock (gate)
		{
			// A null token, from FinishLocked, always flushes; bumping songsToken voids any flush
			// already scheduled.
			if (token is int t && t != songsToken) return;
			songsToken++;
			songsScheduled = false;
			lastSongs = Now;
			batch = [.. pendingOrder.Where(pending.ContainsKey).Select(id => pending[id])];
			pending.Clear(); pendingOrder.Clear();
		}
		if (batch.Count > 0) OnSongs?.Invoke(batch);
	}

	private void NoteProgressLocked()
	{
		if (progressScheduled) return;
		progressScheduled = true;
		int token = ++progressToken;
		// Progress posts are throttled to one per quarter second.
		MainThread.After(Math.Max(0, lastProgress + 0.25 - Now), () =>
		{
			ScanProgress? p;
			// After "done" this posts nothing; the final report comes from FinishLocked.
			lock (gate) { if (token != progressToken) return; progressScheduled = false; lastProgress = Now; p = phase == "done" ? null : ProgressLocked(); }
			if (p is not null) OnProgress?.Invoke(p);
		});
	}

	private ScanProgress ProgressLocked() => new()
	{ Phase = phase, Found = songs.Count, Analyzed = songs.Values.Count(s => s.Analyzed), Total = songs.Count, Skipped = skipped, SkippedPaths = [.. skippedPaths], FolderMissing = rootMissing };

	private void FinishLocked(int g)
	{
		phase = "done"; order = []; cursor = 0;
		if (dirty) SaveSnapshotLocked();
		// The final flush still keeps half a second after the last one, unless nothing is pending.
		double wait = pending.Count == 0 ? 0 : Math.Max(0, lastSongs + 0.5 - Now);
		OnMain(g, wait, () =>
		{
			FlushSongs(null);
			ScanProgress p;
			// Bumping progressToken voids a throttled post still waiting, so this report is the
			// last.
			lock (gate) { progressToken++; progressScheduled = false; lastProgress = Now; p = ProgressLocked(); }
			OnProgress?.Invoke(p);
		});
	}

	private void OnMain(int g, double wait, Action body) => MainThread.After(wait, () => { if (IsCurrent(g)) body(); });

	private string? WaveFile(string id)
	{
		// Only 16 hex characters, the form ShortHash produces, map to a wave path.
		if (id.Length != 16 || !id.All(Uri.IsHexDigit)) return null;
		string? dir;
		lock (gate) dir = cacheDir;
		return dir is null ? null : Path.Combine(dir, "waves", id + ".bin");
	}

	// ---------- Saving ----------

	private void SaveSnapshotLocked()
	{
		if (cacheDir is null) return;
		// The list is copied under the lock; the write runs later on the io queue from that copy.
		List<Song> copy = [.. songs.Values];
		string dir = cacheDir;
		dirty = false; lastSave = Now;
		ioQueue.Async(() => WriteSnapshot(copy, dir));
	}

	private void ScheduleSaveLocked()
	{
		if (saveScheduled) return;
		saveScheduled = true;
		int count = songs.Count;
		// Throttle is 5 s under 2000 songs, 15 s under 10000, else 30 s: 5000 songs, last save at
		// 100, commit at 104 save at 115.
		double throttle = count < 2000 ? 5 : count < 10000 ? 15 : 30;
		_ = Task.Delay(TimeSpan.FromSeconds(Math.Max(0, lastSave + throttle - Now))).ContinueWith(_ =>
		{
			lock (gate) { saveScheduled = false; if (dirty) SaveSnapshotLocked(); }
		});
	}

	private static void WriteSnapshot(List<Song> list, string dir)
	{
		try
		{
			// Sorting by Rel keeps the file's order the same between saves.
			List<Song> sorted = [.. list.OrderBy(s => s.Rel, StringComparer.Ordinal)];
			byte[] blob = Json.ToBytes(w => { w.WriteStartArray(); foreach (Song s in sorted) s.Write(w); w.WriteEndArray(); }, false);
			_ = Directory.CreateDirectory(dir);
			AtomicWrite(Path.Combine(dir, "library.json"), blob);
		}
		catch { }
	}

	/// <summary>Write then rename, so a crash mid-write leaves the previous file whole.</summary>
	public static void AtomicWrite(string file, byte[] data)
	{
		// The temporary file sits beside the target, so the move is a rename within one folder.
		string tmp = file + ".tmp-" + Guid.NewGuid().ToString("N")[..8];
		File.WriteAllBytes(tmp, data);
		File.Move(tmp, file, overwrite: true);
	}

	private static void DeleteWaves(List<string> ids, string dir)
	{
		foreach (string id in ids)
		{
			// Ids not in ShortHash form are skipped, so only names inside "waves" are deleted.
			if (id.Length != 16 || !id.All(Uri.IsHexDigit)) continue;
			try { File.Delete(Path.Combine(dir, "waves", id + ".bin")); } catch { }
		}
	}
}
