/*
 * Wraps Win32 calls that identify files and volumes. RealPath and FileIdentity both open a handle
 * with OpenForInfo. From that handle, RealPath asks for the final normalized path and strips the
 * \\?\ prefix, and FileIdentity reads the volume serial and 64-bit file index. VolumeSerial
 * queries a volume root instead. Off Windows, FileIdentity and VolumeSerial return null, and
 * RealPath returns the full path of an existing file or directory. The file also exposes logical
 * string comparison and window functions.
 */
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace Kurator;

// File identity on Windows is (volume serial number, 64-bit file index); the
// real path is the final path of a handle opened for metadata only.
public static class Native
{
    /// <summary>
    /// Sequential layout keeps the fields in the order GetFileInformationByHandle writes them.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct BY_HANDLE_FILE_INFORMATION
    {
        public uint FileAttributes;
        public System.Runtime.InteropServices.ComTypes.FILETIME CreationTime;
        public System.Runtime.InteropServices.ComTypes.FILETIME LastAccessTime;
        public System.Runtime.InteropServices.ComTypes.FILETIME LastWriteTime;
        public uint VolumeSerialNumber;
        public uint FileSizeHigh;
        public uint FileSizeLow;
        public uint NumberOfLinks;
        public uint FileIndexHigh;
        public uint FileIndexLow;
    }

    /// <summary>
    /// Only attribute access is requested, and all three share modes are allowed, so the handle
    /// opens while other processes have the file open.
    /// </summary>
    private const uint GENERIC_READ_ATTRIBUTES = 0x80;
    private const uint FILE_SHARE_ALL = 0x7;
    private const uint OPEN_EXISTING = 3;
    /// <summary>
    /// This flag is required for CreateFileW to open a directory, so RealPath and FileIdentity work
    /// on folders too.
    /// </summary>
    private const uint FILE_FLAG_BACKUP_SEMANTICS = 0x02000000;
    /// <summary>
    /// 0 selects a normalized name with a DOS drive-letter volume path.
    /// </summary>
    private const uint FILE_NAME_NORMALIZED = 0;

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern SafeFileHandle CreateFileW(string path, uint access, uint share,
        nint security, uint disposition, uint flags, nint template);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern uint GetFinalPathNameByHandleW(SafeFileHandle handle, StringBuilder path,
        uint size, uint flags);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetFileInformationByHandle(SafeFileHandle handle,
        out BY_HANDLE_FILE_INFORMATION info);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool GetVolumeInformationW(string root, StringBuilder name,
        uint nameSize, out uint serial, out uint maxComponent, out uint flags,
        StringBuilder fsName, uint fsSize);

    /// <summary>
    /// Compares runs of digits as numbers, so "track2" sorts before "track10".
    /// </summary>
    [DllImport("shlwapi.dll", CharSet = CharSet.Unicode)]
    public static extern int StrCmpLogicalW(string a, string b);

    private static SafeFileHandle OpenForInfo(string path)
    {
        if (!OperatingSystem.IsWindows()) return null;
        var h = CreateFileW(path, GENERIC_READ_ATTRIBUTES, FILE_SHARE_ALL, 0,
                            OPEN_EXISTING, FILE_FLAG_BACKUP_SEMANTICS, 0);
        // An invalid handle is released at once; callers only ever see null for failure.
        if (h.IsInvalid) { h.Dispose(); return null; }
        return h;
    }

    public static string RealPath(string path)
    {
        if (string.IsNullOrEmpty(path)) return null;
        if (!OperatingSystem.IsWindows())
        {
            try { return File.Exists(path) || Directory.Exists(path) ? Path.GetFullPath(path) : null; }
            catch { return null; }
        }

        // using disposes the handle on every return path below.
        using var h = OpenForInfo(path);
        if (h is null) return null;
        var sb = new StringBuilder(1024);
        // On success n is the length without the terminator. If the buffer is too small, n is the
        // size needed including the terminator, so n > Capacity triggers a second call.
        uint n = GetFinalPathNameByHandleW(h, sb, (uint)sb.Capacity, FILE_NAME_NORMALIZED);
        if (n == 0) return null;
        if (n > sb.Capacity)
        {
            sb.EnsureCapacity((int)n + 1);
            n = GetFinalPathNameByHandleW(h, sb, (uint)sb.Capacity, FILE_NAME_NORMALIZED);
            if (n == 0) return null;
        }

        string result = sb.ToString();
        // "\\?\UNC\server\share" becomes "\\server\share", and "\\?\C:\dir" becomes "C:\dir".
        if (result.StartsWith(@"\\?\UNC\", StringComparison.Ordinal))
            result = @"\\" + result.Substring(8);
        else if (result.StartsWith(@"\\?\", StringComparison.Ordinal))
            result = result.Substring(4);
        return TrimRoot(result);
    }

    // Directories lose a trailing separator (a root keeps its one: "C:\").
    public static string TrimRoot(string path)
        => path.Length > 3 && path.EndsWith('\\') || path.Length > 3 && path.EndsWith('/')
            ? path.TrimEnd('\\', '/') : path;

    public static (long device, ulong inode)? FileIdentity(string path)
    {
        using var h = OpenForInfo(path);
        if (h is null) return null;
        if (!GetFileInformationByHandle(h, out var info)) return null;
        // The index is high << 32 | low; for example, high 1 and low 5 give 4294967301. The serial
        // is widened to long.
        return ((long)info.VolumeSerialNumber, ((ulong)info.FileIndexHigh << 32) | info.FileIndexLow);
    }

    public static uint? VolumeSerial(string root)
    {
        if (!OperatingSystem.IsWindows()) return null;
        // The root passed to GetVolumeInformationW needs a trailing backslash.
        string r = root.EndsWith('\\') ? root : root + "\\";
        // Only the serial is wanted, so the name buffers are null with size 0. A failed call
        // yields null.
        return GetVolumeInformationW(r, null, 0, out uint serial, out _, out _, null, 0)
            ? serial : null;
    }

    public const int SW_RESTORE = 9;
    public const int DWMWA_USE_IMMERSIVE_DARK_MODE = 20;
    public const int DWMWA_CAPTION_COLOR = 35;
    [DllImport("user32.dll")] public static extern bool SetForegroundWindow(IntPtr window);
    [DllImport("user32.dll")] public static extern bool ShowWindow(IntPtr window, int command);
    [DllImport("user32.dll")] public static extern bool IsIconic(IntPtr window);
    /// <summary>
    /// The value goes by ref with its byte size, 4 for an int attribute.
    /// </summary>
    [DllImport("dwmapi.dll")]
    public static extern int DwmSetWindowAttribute(IntPtr window, int attribute,
                                                   ref int value, int size);
}
