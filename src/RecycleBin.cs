using System.Globalization;

namespace Kurator;

/// <summary>
/// Moves one file to the Recycle Bin. On Windows that is the shell's; elsewhere, where the same call
/// deletes for good, it is the user's freedesktop Trash. Throws with a message a person can read.
/// </summary>
public static class RecycleBin
{
    public static void Send(string path)
    {
        if (!File.Exists(path)) throw new FileNotFoundException("This Song Isn't There Anymore.", path);
        if (OperatingSystem.IsWindows())
        {
            Microsoft.VisualBasic.FileIO.FileSystem.DeleteFile(path,
                Microsoft.VisualBasic.FileIO.UIOption.OnlyErrorDialogs,
                Microsoft.VisualBasic.FileIO.RecycleOption.SendToRecycleBin);
            return;
        }
        ToTrash(path);
    }

    /// <summary>The freedesktop Trash: $XDG_DATA_HOME/Trash, or ~/.local/share/Trash.</summary>
    public static string TrashFolder
    {
        get
        {
            var data = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            if (string.IsNullOrEmpty(data))
                data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share");
            return Path.Combine(data, "Trash");
        }
    }

    private static void ToTrash(string path)
    {
        string full = Path.GetFullPath(path);
        string files = Path.Combine(TrashFolder, "files"), info = Path.Combine(TrashFolder, "info");
        Directory.CreateDirectory(files);
        Directory.CreateDirectory(info);
        string name = Path.GetFileName(full), stem = Path.GetFileNameWithoutExtension(full), ext = Path.GetExtension(full);
        // The info file is created first and exclusively, so it claims the name: "a.wav", then "a.2.wav", ...
        for (int n = 1; ; n++)
        {
            string candidate = n == 1 ? name : $"{stem}.{n}{ext}";
            string infoFile = Path.Combine(info, candidate + ".trashinfo");
            if (File.Exists(Path.Combine(files, candidate))) continue;
            FileStream stream;
            try { stream = new FileStream(infoFile, FileMode.CreateNew, FileAccess.Write); }
            catch (IOException) when (File.Exists(infoFile)) { continue; }
            using (var writer = new StreamWriter(stream))
                writer.Write("[Trash Info]\nPath=" + Uri.EscapeUriString(full) + "\nDeletionDate="
                    + DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture) + "\n");
            try { File.Move(full, Path.Combine(files, candidate)); }
            catch
            {
                // A move that copied but couldn't remove the original leaves the copy: it goes too.
                if (File.Exists(full)) File.Delete(Path.Combine(files, candidate));
                File.Delete(infoFile);
                throw;
            }
            return;
        }
    }
}
