namespace Kurator;

/// <summary>
/// The files of the web interface, served from one folder. Nothing outside that folder is ever
/// served, whatever the path says.
/// </summary>
public sealed class WebFiles
{
    private readonly string? root;

    private static readonly Dictionary<string, string> Types = new(StringComparer.OrdinalIgnoreCase)
    {
        [".html"] = "text/html; charset=utf-8",
        [".js"] = "text/javascript; charset=utf-8",
        [".css"] = "text/css; charset=utf-8",
        [".svg"] = "image/svg+xml",
        [".png"] = "image/png",
        [".json"] = "application/json; charset=utf-8",
    };

    /// <summary>A null root, as when there is no web/ folder, serves nothing.</summary>
    public WebFiles(string? root) => this.root = root is null ? null : Path.GetFullPath(root);

    public sealed class Served
    {
        public int Status;
        public string Reason = "";
        public List<KeyValuePair<string, string>> Headers = [];
        public byte[] Body = [];
    }

    /// <summary>The file an unescaped URL path such as "/index.html" names, or null.</summary>
    private string? FileFor(string path)
    {
        if (root is null || string.IsNullOrEmpty(path) || path.IndexOf('\0') >= 0) return null;
        string rel = path.Replace('\\', '/').TrimStart('/');
        // A rooted path, or one that climbs out, stays outside.
        if (rel.Length == 0 || Path.IsPathRooted(rel) || rel.Contains(':')) return null;
        string full;
        try { full = Path.GetFullPath(Path.Combine(root, rel.Replace('/', Path.DirectorySeparatorChar))); }
        catch { return null; }
        string prefix = root.EndsWith(Path.DirectorySeparatorChar) ? root : root + Path.DirectorySeparatorChar;
        return full.StartsWith(prefix, StringComparison.Ordinal) && File.Exists(full) ? full : null;
    }

    public bool CanServe(string path) => FileFor(path) is not null;

    public Served Serve(string path)
    {
        if (FileFor(path) is { } file)
            try
            {
                var type = Types.TryGetValue(Path.GetExtension(file), out var t) ? t : "application/octet-stream";
                return new Served
                {
                    Status = 200, Reason = "OK", Body = File.ReadAllBytes(file),
                    Headers = [new("Content-Type", type), new("Cache-Control", "no-cache")],
                };
            }
            catch { }
        return new Served
        {
            Status = 404, Reason = "Not Found", Body = System.Text.Encoding.UTF8.GetBytes("Not Found"),
            Headers = [new("Content-Type", "text/plain; charset=utf-8")],
        };
    }
}
