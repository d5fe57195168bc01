namespace Kurator;

internal static class Program
{
    [STAThread]
    private static void Main(string[] args)
    {
        var options = LaunchOptions.Parse(args);
        // Only a plain launch is single-instance; --support and --selftest runs
        // may start beside a running copy.
        System.Threading.Mutex mutex = null;
        if (options.Support is null && options.SelfTest is null)
        {
            // The Local\ prefix scopes the name to the current session, so copies in other
            // sessions run independently.
            mutex = new System.Threading.Mutex(true, "Local\\Kurator.SingleInstance", out bool first);
            if (!first)
            {
                BringOtherCopyForward();
                return;
            }
        }

        // Started before anything can create a MediaFoundationReader. A failure here surfaces
        // later as a load failure.
        if (OperatingSystem.IsWindows())
            try { NAudio.MediaFoundation.MediaFoundationApi.Startup(); } catch { }

        ApplicationConfiguration.Initialize();
        var form = new MainForm(options);
        // Use the WinForms context the form installed, or a new one if there is none.
        MainThread.Install(System.Threading.SynchronizationContext.Current
                           ?? new System.Windows.Forms.WindowsFormsSynchronizationContext());
        System.Windows.Forms.Application.Run(form);
        // Keeps the mutex reachable until the form closes; if it were collected, the name would be
        // released and a second copy could start.
        GC.KeepAlive(mutex);
    }

    // Bring the running copy's window forward instead of opening a second one.
    private static void BringOtherCopyForward()
    {
        try
        {
            int self = Environment.ProcessId;
            // The first other copy that has a main window wins.
            foreach (var process in System.Diagnostics.Process.GetProcessesByName("Kurator"))
            {
                if (process.Id != self)
                {
                    IntPtr window = process.MainWindowHandle;
                    if (window != IntPtr.Zero)
                    {
                        if (Native.IsIconic(window)) Native.ShowWindow(window, Native.SW_RESTORE);
                        Native.SetForegroundWindow(window);
                        break;
                    }
                }
            }
        }
        catch
        {
        }
    }
}
