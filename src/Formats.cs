namespace Kurator;

public enum PlayState { Idle, Loading, Playing, Paused, Stopped }

/// <summary>
/// What pressing Play with nothing loaded (or after the track ended) loads next. 'Random' favors songs
/// never played, then those not heard lately. Sequential and Random are listed before Off.
/// </summary>
public enum AutoplayMode
{
	Sequential,
	Random,
	Off,
}

public sealed partial class Song
{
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
	public string CamelotDisplay => KeyName.Length > 0 ? char.IsAsciiDigit(KeyName[0]) ? (int.TryParse(KeyName.AsSpan(0, KeyName.Length - 1), out var n) ? $"{n}{KeyName[KeyName.Length - 1]}" : KeyName) : KeyName : "";

	/// <summary>Without a title tag, the file name stands in, minus any leading track number.</summary>
	public string SongText => TagReader.Clean(Title.Length > 0 ? Title : TagReader.StripTrackNumber(System.IO.Path.GetFileNameWithoutExtension(Rel.Length > 0 ? Rel : Title)));
	/// <summary>
	/// Falls back first to the text before " - " in the song text, then to the cleaned folder name.
	/// </summary>
	public string ArtistText => Artist.Length > 0 ? Artist : (SongText.Contains(" - ") ? SongText.AsSpan(0, SongText.IndexOf(" - ")).ToString() : TagReader.Clean(Folder));

	/// <summary>-1 = not yet measured.</summary>
	public int Sr = -1, Bd = -1, Ch = -1;
}
