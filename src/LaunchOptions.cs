/*
 * Parses the argument array in one pass into four path options and a background flag. Each value
 * goes through Expand before it is stored. Unknown keys, and a key without a value, are skipped.
 */
namespace Kurator;

// Command-line options. An argument that makes no sense is ignored rather
// than fatal, and every path is resolved once, here.
public sealed class LaunchOptions
{
    public string Folder;     // --folder <path> | --folder=<path>
    public string Support;    // --support <dir>
    public string SelfTest;   // --selftest <path>: implies --background
    public string SaveTo;     // --save-to <path>
    public bool Background;   // --background (--selftest also sets this)

    public static LaunchOptions Parse(string[] args)
    {
        var o = new LaunchOptions();
        for (int i = 0; i < args.Length; i++)
        {
            // key stays the whole argument and inline stays null until a value is found.
            string arg = args[i], key = arg, inline = null;
            if (arg == "--background") o.Background = true;
            else
            {
                // Splits at the first '=', so "--save-to=a=b" gives key "--save-to" and value
                // "a=b".
                if (arg.StartsWith("--", StringComparison.Ordinal) && arg.Contains('='))
                {
                    int e = arg.IndexOf('=');
                    key = arg[..e];
                    inline = arg[(e + 1)..];
                }
                else if ((key == "--folder" || key == "--support" || key == "--selftest" || key == "--save-to")
                         && i + 1 < args.Length) inline = args[++i];

                // An empty value such as "--folder=" leaves the field as it was. A repeated key
                // overwrites the earlier value.
                if (!string.IsNullOrEmpty(inline))
                {
                    string value = Expand(inline);
                    switch (key)
                    {
                        case "--folder": o.Folder = value; break;
                        case "--support": o.Support = value; break;
                        case "--selftest": o.SelfTest = value; o.Background = true; break;
                        case "--save-to": o.SaveTo = value; break;
                    }
                }
            }
        }
        return o;
    }

    private static string Expand(string value)
    {
        // Only a bare "~" or "~/…" and "~\…" are expanded, to the user profile plus the rest;
        // "~name" is left alone.
        if (value == "~" || value.StartsWith("~/") || value.StartsWith("~\\"))
            value = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) + value[1..];
        // Relative paths resolve against the current directory. If GetFullPath throws, the
        // unresolved string is kept.
        try { return Path.GetFullPath(value); } catch { return value; }
    }
}
