namespace Kurator;

/// <summary>What a move to the Recycle Bin accomplished — and everything it could not.</summary>
public sealed class TrashResult
{
    public List<string> Moved = [];

    /// <summary>The songs that were moved.</summary>
    public List<Song> MovedSongs = [];
    public List<string> Gone = [];
    public List<(string Name, string Error)> Failed = [];
    public long Bytes;
    public bool Unavailable;
}

/// <summary>What a file looked like when it was measured — the identity it can be traced by.</summary>
public sealed class FileStamp
{
    public long Device;
    public ulong Inode;
    public long Size;
    public double Mtime;

    public static FileStamp? Of(string path)
    {
        try
        {
            var info = new FileInfo(path);
            if (!info.Exists)
                return null;
            var identity = Native.FileIdentity(path);
            return new FileStamp
            {
                Device = identity?.Item1 ?? 0,
                Inode = identity?.Item2 ?? 0,
                Size = info.Length,
                Mtime = (info.LastWriteTimeUtc - DateTime.UnixEpoch).TotalSeconds,
            };
        }
        catch
        {
            // Any failure, such as denied access, gives null, the same as a missing file.
            return null;
        }
    }

    /// <summary>
    /// Whether this is the same file as the one measured: compared with the cut stamp when
    /// there is one, otherwise with the song's recorded identity, size and modification time.
    /// </summary>
    public bool Matches(FileStamp? cut, Song song)
    {
        // Modification times within 1 ms of each other count as equal.
        if (cut is not null)
            return Device == cut.Device && Inode == cut.Inode &&
                   Size == cut.Size && Math.Abs(Mtime - cut.Mtime) < 0.001;

        // Identity is compared only when the song recorded both Ino and Dev. Otherwise size and
        // modification time alone decide.
        if (song.Ino is { } ino && song.Dev is { } dev && (ino != Inode || dev != Device))
            return false;
        return Size == song.Size && Math.Abs(Mtime - song.Mtime) < 0.001;
    }
}
