namespace Kurator;

/// <summary>
/// Sequential and Random are listed before Off.
/// </summary>
public enum PlayState { Idle, Loading, Playing, Paused, Stopped }

/// <summary>
/// What pressing Play with nothing loaded (or after the track ended) loads next. 'Random' favors songs
/// never played, then those not heard lately.
/// </summary>
public enum AutoplayMode
{
	Sequential,
	Random,
	Off,
}

public sealed class Song
{
	/// <summary>
	/// Id is the short hash of Rel, and Rel uses '/' separators whatever the platform, so the same
	/// file keeps the same Id across scans.
	/// </summary>
	public string Id = "", Rel = "", Title = "", Artist = "", Genre = "", Folder = "", Ext = "";
	public double? Bpm;
	public bool BpmDetected;
	public double Length;
	public long Size;
	/// <summary>
	/// Seconds since the Unix epoch, compared against the file system to tell whether a file
	/// changed.
	/// </summary>
	public double Mtime;
	public bool Analyzed;
	public double? Loud, Noise, Beat;
	public string Key = "", KeyName = "";
	public double? Kc;

	/// <summary>
	/// The last character of KeyName, or '\0' when there is no key.
	/// </summary>
	public char CamelotLetter => KeyName.Length > 0 ? KeyName[KeyName.Length - 1] : '\0';
	public string CamelotNumber
	{
		get
		{
			// One-digit and two-digit forms both parse: "8A" gives "8", "12B" gives "12".
			if (KeyName.Length < 2) return "";
			int number = KeyName[0] - '0';
			if (KeyName.Length > 2 && char.IsAsciiDigit(KeyName[1])) number = number * 10 + (KeyName[1] - '0');
			return number.ToString();
		}
	}
	/// <summary>
	/// Drops a leading zero by parsing everything but the last character: "08A" shows as "8A". A
	/// name that does not start with a digit is shown unchanged.
	/// </summary>
	public string CamelotDisplay => KeyName.Length > 0 ? (KeyName.Length >= 1 && char.IsAsciiDigit(KeyName[0])) ? (int.TryParse(KeyName.AsSpan(0, KeyName.Length - 1), out var n) ? n + "" + KeyName[KeyName.Length - 1] : KeyName) : KeyName : "";

	/// <summary>Without a title tag, the file name stands in, minus any leading track number.</summary>
	public string SongText => TagReader.Clean(Title.Length > 0 ? Title : TagReader.StripTrackNumber(System.IO.Path.GetFileNameWithoutExtension(Rel.Length > 0 ? Rel : Title)));
	/// <summary>
	/// Falls back first to the text before " - " in the song text, then to the cleaned folder name.
	/// </summary>
	public string ArtistText => Artist.Length > 0 ? Artist : (SongText.Contains(" - ") ? SongText.AsSpan(0, SongText.IndexOf(" - ")).ToString() : TagReader.Clean(Folder));

	public long? Dev;
	public ulong? Ino;
	/// <summary>-1 = not yet measured.</summary>
	public int Sr = -1, Bd = -1, Ch = -1;
	public int? Hz;

	/// <summary>
	/// A shallow copy is enough because every field is a value type or an immutable string.
	/// </summary>
	public Song Clone() => (Song)MemberwiseClone();

	// ---- JSON cache ----
	public void Write(System.Text.Json.Utf8JsonWriter j)
	{
		j.WriteStartObject();
		// Measurements are written only for analyzed songs, so a half-finished analysis never
		// reads back as a result.
		if (Analyzed) WriteDouble(j, "Beat", Beat);
		if (Analyzed && Bd >= 8) j.WriteNumber("Bd", Bd);
		j.WriteString("Rel", Rel); j.WriteNumber("Size", Size);
		j.WriteString("Title", Title); j.WriteString("Artist", Artist); j.WriteString("Genre", Genre);
		j.WriteString("Folder", Folder); j.WriteString("Ext", Ext);
		// BPM is stored as a whole number: 127.6 is written as 127.
		if (Bpm.HasValue) j.WriteNumber("Bpm", (long)Bpm.Value);
		j.WriteBoolean("BpmDetected", BpmDetected);
		j.WriteNumber("Length", Length); j.WriteNumber("Mtime", Mtime);
		j.WriteBoolean("Analyzed", Analyzed);
		if (Ch >= 1) j.WriteNumber("Ch", Ch);
		if (Analyzed) WriteDouble(j, "Loud", Loud);
		if (Analyzed) WriteDouble(j, "Noise", Noise);
		j.WriteString("Key", Key); j.WriteString("KeyName", KeyName);
		if (Dev.HasValue) j.WriteNumber("Dev", Dev.Value);
		if (Ino.HasValue) j.WriteNumber("Ino", Ino.Value);
		if (Hz.HasValue) j.WriteNumber("Hz", Hz.Value);
		if (Kc.HasValue) j.WriteNumber("Kc", Kc.Value);
		// -1 ("not measured") is left out, and a missing "Sr" reads back as -1.
		if (Sr >= 0) j.WriteNumber("Sr", Sr);
		j.WriteString("Id", Id);
		j.WriteEndObject();
	}

	/// <summary>A missing number is left out of the cache, which reads back as "not measured".</summary>
	private static void WriteDouble(System.Text.Json.Utf8JsonWriter j, string key, double? v)
	{
		if (v.HasValue) j.WriteNumber(key, v.Value);
	}

	public static Song? Read(System.Text.Json.JsonElement o)
	{
		// An entry without an "Id" is dropped rather than loaded with an empty key.
		if (o.ValueKind != System.Text.Json.JsonValueKind.Object || !o.TryGetProperty("Id", out var id)) return null;
		Song s = new()
		{
			Id = id.GetString() ?? "",
			Rel = Json.Str(o, "Rel"),
			Title = Json.Str(o, "Title"), Artist = Json.Str(o, "Artist"), Genre = Json.Str(o, "Genre"),
			Folder = Json.Str(o, "Folder"), Ext = Json.Str(o, "Ext"),
			Bpm = Json.Has(o, "Bpm") ? o.GetProperty("Bpm").GetDouble() : null,
			BpmDetected = Json.Flag(o, "BpmDetected"),
			Length = Json.Dbl(o, "Length"), Size = (long)Json.Dbl(o, "Size"), Mtime = Json.Dbl(o, "Mtime"),
			Analyzed = Json.Flag(o, "Analyzed"),
			Ch = (int)Json.Dbl(o, "Ch"),
			Loud = Json.Has(o, "Loud") ? o.GetProperty("Loud").GetDouble() : null,
			Noise = Json.Has(o, "Noise") ? o.GetProperty("Noise").GetDouble() : null,
			Beat = Json.Has(o, "Beat") ? o.GetProperty("Beat").GetDouble() : null,
			Key = Json.Str(o, "Key"), KeyName = Json.Str(o, "KeyName"),
			Dev = Json.Has(o, "Dev") ? (long)o.GetProperty("Dev").GetDouble() : null,
			Ino = Json.Has(o, "Ino") ? (ulong)o.GetProperty("Ino").GetDouble() : null,
			Sr = Json.Has(o, "Sr") ? (int)o.GetProperty("Sr").GetDouble() : -1,
			Bd = (int)Json.Dbl(o, "Bd"),
			Hz = Json.Has(o, "Hz") ? (int)o.GetProperty("Hz").GetDouble() : null,
			Kc = Json.Has(o, "Kc") ? o.GetProperty("Kc").GetDouble() : null,
		};
		return s;
	}
}

public sealed class ScanProgress(string phase = "", int found = 0, int analyzed = 0, int total = 0,
	int skipped = 0, System.Collections.Generic.List<string>? skippedPaths = null, bool folderMissing = false)
{
	public string Phase = phase;
	public int Found = found, Analyzed = analyzed, Total = total;
	public int Skipped = skipped;
	/// <summary>
	/// A null list becomes an empty one, so readers never need a null check.
	/// </summary>
	public System.Collections.Generic.List<string> SkippedPaths = skippedPaths ?? [];
	public bool FolderMissing = folderMissing;
}
