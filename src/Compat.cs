namespace Kurator;

// Members that newer .NET has and net48 lacks, with the call forms the other files use.
internal static class Compat
{
    extension(double)
    {
        public static bool IsFinite(double d) => !double.IsNaN(d) && !double.IsInfinity(d);
    }

    extension(DateTime)
    {
        public static DateTime UnixEpoch => new(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
    }

    extension(Environment)
    {
        // Milliseconds from a monotonic clock.
        public static long TickCount64 => System.Diagnostics.Stopwatch.GetTimestamp() * 1000 / System.Diagnostics.Stopwatch.Frequency;
    }

    extension(FolderBrowserDialog dialog)
    {
        // The dialog has no separate title on net48; the description is always shown.
        public bool UseDescriptionForTitle { get => true; set { } }

        public string InitialDirectory { get => dialog.SelectedPath; set => dialog.SelectedPath = value; }
    }
}

internal static class MathF
{
    public static float Sqrt(float x) => (float)Math.Sqrt(x);
    public static float Log(float x) => (float)Math.Log(x);
    public static float Exp(float x) => (float)Math.Exp(x);
}

// What the .NET 6+ Windows Forms SDK generates: visual styles on, compatible text rendering off.
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
