/*
 * Hosts a WebView2 that shows a local web app and connects it to the native side, which is a
 * Store, a Library, a Player and a Bridge built in the constructor. Startup waits for the form to
 * be shown. StartAsync then creates the browser environment, locks down its settings, installs the
 * adapter script, loads the page and opens a folder. The page's requests arrive as {id, body}
 * messages, which OnWebMessage passes to Bridge.Handle, and Reply answers them as {id, reply}.
 * Scripts the Bridge runs through RunInPage report back as {evalId, ...} messages that PendingEval
 * matches up. Closing waits for any move to the Recycle Bin to finish, then saves the window
 * bounds and flushes state.
 */
using System.Text;
using System.Text.Json;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Keys = System.Windows.Forms.Keys;

namespace Kurator;

/// <summary>Hosts a full-window WebView2 running the existing web interface, and wires the menu and shortcuts.</summary>
public sealed class MainForm : Form
{
    /// <summary>
    /// Opened in the external browser by the Help menu's credit item and by the link in the About
    /// dialog.
    /// </summary>
    public const string CreditUrl = "https://maker.example";

    /// <summary>
    /// Injected into every document before it loads. It tags the root element with the class 'win'
    /// and blocks the page context menu except over inputs, textareas and contenteditable elements.
    /// It also defines window.webkit.messageHandlers.kurator.postMessage, which sends {id, body}
    /// with ids counting up from 1 and returns a Promise. That Promise resolves when a host message
    /// with the same id and a reply property arrives. Host messages that carry a string event
    /// instead are passed to window.kuratorEvent, if the page defines it.
    /// </summary>
    private const string AdapterScript = "(() => {\n  // The script runs before the document is parsed, so the root element may not exist yet.\n  const mark = () => { if (!document.documentElement) return false; document.documentElement.classList.add('win'); return true; };\n  if (!mark()) document.addEventListener('readystatechange', mark, { once: true });\n  document.addEventListener('contextmenu', (event) => {\n    const target = event.target;\n    if (target && target.closest && target.closest('input, textarea, [contenteditable]')) return;\n    event.preventDefault();\n  }, true);\n  let counter = 0;\n  const waiting = new Map();\n  window.chrome.webview.addEventListener('message', (event) => {\n    const data = event.data;\n    if (!data || typeof data !== 'object') return;\n    if (Object.prototype.hasOwnProperty.call(data, 'id') && Object.prototype.hasOwnProperty.call(data, 'reply')) {\n      const resolve = waiting.get(data.id);\n      if (resolve) { waiting.delete(data.id); resolve(data.reply); }\n      return;\n    }\n    if (typeof data.event === 'string' && typeof window.kuratorEvent === 'function') {\n      window.kuratorEvent(data.event, data.payload);\n    }\n  });\n  window.webkit = window.webkit || {};\n  window.webkit.messageHandlers = window.webkit.messageHandlers || {};\n  window.webkit.messageHandlers.kurator = {\n    postMessage(body) {\n      return new Promise((resolve) => {\n        const id = ++counter;\n        waiting.set(id, resolve);\n        window.chrome.webview.postMessage({ id, body });\n      });\n    }\n  };\n})();";

    private readonly LaunchOptions options;
    private readonly string supportDir;
    private readonly Store store;
    private readonly Library library;
    private readonly Player player;
    private readonly Bridge bridge;
    private readonly WebView2 webView = new();
    private readonly MenuStrip menu = new();
    /// <summary>
    /// Set only when a self-test file was given at launch.
    /// </summary>
    private SelfTest? selfTest;
    /// <summary>
    /// Launch problems are recorded here even when no dialog is shown, so a self-test run can still
    /// receive them.
    /// </summary>
    private readonly List<string> launchErrors = new();
    /// <summary>
    /// Set when a close is refused because songs are still being moved to the Recycle Bin;
    /// OnTrashFinished then calls Close again.
    /// </summary>
    private bool quitAfterTrash;
    /// <summary>
    /// Set on startup failure and at the end of a self-test so that OnFormClosing closes at once
    /// instead of waiting for a trash operation.
    /// </summary>
    private bool closingForReal;

    private ToolStripMenuItem chooseFolderItem = null!;
    private ToolStripMenuItem rescanItem = null!;
    private ToolStripMenuItem showFolderItem = null!;
    private ToolStripMenuItem exportCsvItem = null!;
    private ToolStripMenuItem exportPlaylistItem = null!;
    private ToolStripMenuItem trashCutItem = null!;
    private ToolStripMenuItem undoItem = null!;
    private ToolStripMenuItem helpItem = null!;
    private ToolStripMenuItem feedItem = null!;
    private ToolStripMenuItem pilesItem = null!;
    private ToolStripMenuItem finishItem = null!;
    private ToolStripMenuItem cutItem = null!;
    private ToolStripMenuItem copyItem = null!;
    private ToolStripMenuItem pasteItem = null!;
    private ToolStripMenuItem selectAllItem = null!;

    /// <summary>
    /// Maps a key combination to its action; each stored action checks its menu item's Enabled
    /// state when the key is pressed, so a disabled item ignores its shortcut too.
    /// </summary>
    private readonly Dictionary<Keys, Action> shortcuts = new();
    /// <summary>
    /// Completions waiting for RunInPage scripts, keyed by the evalId string; PendingEval removes
    /// each entry when its answer arrives.
    /// </summary>
    private readonly Dictionary<string, Action<string?, string?>> evals = new();
    /// <summary>
    /// Incremented before use, so the first evalId is "1".
    /// </summary>
    private int evalCounter;

    // Shortcut dispatch must run once per keypress.
    private long lastShortcutTick;
    /// <summary>
    /// Together with lastShortcutTick, this lets TryShortcut swallow a second delivery of the same
    /// key within 40 ms.
    /// </summary>
    private Keys lastShortcut;

    public MainForm(LaunchOptions options)
    {
        this.options = options;
        // An explicit support folder from the launch options wins over the Store default.
        supportDir = options.Support ?? Store.DefaultSupportDirectory;

        // The static override is set before any Store is constructed below.
        Store.SaveOverride = options.SaveTo;

        Text = "Kurator";
        BackColor = Color.Black;
        ForeColor = Color.FromArgb(236, 236, 234);
        MinimumSize = new Size(900, 600);
        StartPosition = FormStartPosition.Manual;
        // If the executable's icon can't be read, the form keeps the default icon.
        try { Icon = System.Drawing.Icon.ExtractAssociatedIcon(Environment.ProcessPath ?? System.Windows.Forms.Application.ExecutablePath); } catch { }
        AutoScaleMode = AutoScaleMode.Dpi;
        // PlaceWindow runs after MinimumSize is set, because it rejects saved bounds smaller than
        // that minimum.
        PlaceWindow();

        store = new Store(supportDir);
        library = new Library(supportDir);
        player = new Player();
        // The Bridge gets this form's PostToPage and RunInPage as delegates, which are its only
        // ways to reach the page.
        bridge = new Bridge(store, library, player, new WebFiles(FindWebRoot())) { Window = this, PostToPage = PostToPage, RunInPage = RunInPage };
        // After a trash operation the menu states are refreshed, and a close that was refused
        // during it is tried again.
        bridge.OnTrashFinished = () => { RefreshMenu(); if (quitAfterTrash) Close(); };
        bridge.OnFolderChanged = RefreshMenu;
        BuildMenu();
        Controls.Add(menu);
        MainMenuStrip = menu;

        webView.Dock = DockStyle.Fill;
        webView.DefaultBackgroundColor = Color.Black;
        // Keys that reach the web view control go through the same shortcut table as the form's own
        webView.KeyDown += (_, e) =>
        {
            // Marking the key handled and suppressing it keeps a shortcut key from also reaching
            // the page.
            if (TryShortcut(e.KeyData)) { e.Handled = true; e.SuppressKeyPress = true; }
        };
        Controls.Add(webView);
        // WinForms lays out docked controls from the back of the z-order forward, so bringing the
        // Fill control to the front makes it take only the space the menu leaves.
        webView.BringToFront();

        // Web view setup starts only once the window is first shown; StartAsync reports and
        // handles its own failures.
        Shown += async (_, _) => await StartAsync();
        FormClosing += OnFormClosing;
        // After the core exists, activating the window returns keyboard focus to the page.
        Activated += (_, _) => { if (webView.CoreWebView2 is { }) webView.Focus(); };
    }

    private string WindowFile => Path.Combine(supportDir, "window.json");

    /// <summary>Opens at 1280x820 centred on the work area, or at the saved bounds if they still fit a screen, maximised if it was last closed that way.</summary>
    private void PlaceWindow()
    {
        // With no primary screen, a 1280x820 area at the origin is used.
        var work = Screen.PrimaryScreen?.WorkingArea ?? new Rectangle(0, 0, 1280, 820);
        // For example, a 1366x728 work area gives a 1280x728 window at left (1366-1280)/2 = 43 and
        // top 0.
        var size = new Size(Math.Min(1280, work.Width), Math.Min(820, work.Height));
        var centred = new Rectangle(work.Left + (work.Width - size.Width) / 2, work.Top + (work.Height - size.Height) / 2,
            size.Width, size.Height);
        var maximized = false;
        try
        {
            if (File.Exists(WindowFile))
            {
                var root = JsonDocument.Parse(File.ReadAllBytes(WindowFile)).RootElement;
                // Each missing key falls back to the matching value of the centred rectangle.
                var saved = new Rectangle(Json.OptInt(root, "x") ?? centred.X, Json.OptInt(root, "y") ?? centred.Y,
                    Json.OptInt(root, "w") ?? centred.Width, Json.OptInt(root, "h") ?? centred.Height);
                maximized = Json.OptBool(root, "maximized") == true;
                // Ignore a rectangle that no longer fits, e.g. a display has been detached since Kurator was last closed
                if (saved.Width >= MinimumSize.Width && saved.Height >= MinimumSize.Height
                    && Screen.AllScreens.Any(s => s.WorkingArea.IntersectsWith(saved)))
                    centred = saved;
            }
        }
        catch { }
        Bounds = centred;
        // The maximised flag is applied even when the saved rectangle was rejected.
        if (maximized) WindowState = FormWindowState.Maximized;
    }

    /// <summary>Called as the window closes, while it is still showing, so the saved size is the one the user left.</summary>
    private void SaveWindow()
    {
        // Another instance owns the support folder, so nothing is written
        if (!store.OwnsSupportFolder) return;
        try
        {
            // When the window is maximised or minimised, RestoreBounds gives the normal-state
            // rectangle, so restoring later returns to a sensible size.
            var rect = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
            var bytes = Json.ToBytes(writer =>
            {
                writer.WriteStartObject();
                writer.WriteNumber("x", rect.X);
                writer.WriteNumber("y", rect.Y);
                writer.WriteNumber("w", rect.Width);
                writer.WriteNumber("h", rect.Height);
                writer.WriteBoolean("maximized", WindowState == FormWindowState.Maximized);
                writer.WriteEndObject();
            }, false);
            // The support folder may not exist yet, so it is created before the atomic write.
            Directory.CreateDirectory(supportDir);
            Library.AtomicWrite(WindowFile, bytes);
        }
        catch { }
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        // Asks DWM for a dark title bar and a black caption; where a Windows version rejects
        // either attribute, the exception is swallowed and the default frame stays.
        base.OnHandleCreated(e);
        if (!OperatingSystem.IsWindows()) return;
        try
        {
            var dark = 1;
            Native.DwmSetWindowAttribute(Handle, Native.DWMWA_USE_IMMERSIVE_DARK_MODE, ref dark, sizeof(int));
            var black = 0;
            Native.DwmSetWindowAttribute(Handle, Native.DWMWA_CAPTION_COLOR, ref black, sizeof(int));
        }
        catch { }
    }

    /// <summary>
    /// When launched in the background, the window appears without taking focus.
    /// </summary>
    protected override bool ShowWithoutActivation => options.Background;

    // MARK: Menu

    private static ToolStripMenuItem Item(string title, Action action, Keys keys = Keys.None, string? display = null)
    {
        var item = new ToolStripMenuItem(title);
        item.Click += (_, _) => action();
        if (display is not null) item.ShortcutKeyDisplayString = display;
        item.Tag = keys;
        return item;
    }

    /// <summary>
    /// Stores the key combination on the item and adds it to the shortcut table, replacing any
    /// earlier action for the same keys.
    /// </summary>
    private void Register(ToolStripMenuItem item, Keys keys, Action action)
    {
        item.Tag = keys;
        shortcuts[keys] = () => { if (item.Enabled) action(); };
    }

    private void BuildMenu()
    {
        menu.Renderer = new ToolStripProfessionalRenderer(new DarkColors());
        menu.BackColor = Color.FromArgb(12, 12, 12);
        menu.ForeColor = Color.FromArgb(236, 236, 234);
        menu.Font = new Font("Segoe UI", 9f);

        var file = new ToolStripMenuItem("File");
        chooseFolderItem = Item("Choose Music Folder…", () => bridge.ChooseFolder(true, _ => RefreshMenu()), display: "Ctrl+O");
        // The same action is passed to both the item and its shortcut, so a click and Ctrl+O
        // behave the same.
        Register(chooseFolderItem, Keys.Control | Keys.O, () => bridge.ChooseFolder(true, _ => RefreshMenu()));
        rescanItem = Item("Rescan Folder", bridge.Rescan, display: "Ctrl+R");
        Register(rescanItem, Keys.Control | Keys.R, bridge.Rescan);
        showFolderItem = Item("Show Current Folder in File Explorer", bridge.ShowFolderInExplorer);
        exportCsvItem = Item("Export Decisions…", () => bridge.SendMenu("exportCSV"), display: "Ctrl+E");
        Register(exportCsvItem, Keys.Control | Keys.E, () => bridge.SendMenu("exportCSV"));
        exportPlaylistItem = Item("Export Kept Songs as Playlist…", () => bridge.SendMenu("exportPlaylist"));
        trashCutItem = Item("Move Cut Songs to Recycle Bin…", () => bridge.SendMenu("trashCut"), display: "Ctrl+Backspace");
        Register(trashCutItem, Keys.Control | Keys.Back, () => bridge.SendMenu("trashCut"));
        // Exit has no table entry; the system handles Alt+F4 itself.
        var exit = Item("Exit", Close, display: "Alt+F4");
        file.DropDownItems.AddRange(new ToolStripItem[] {
            chooseFolderItem, rescanItem, showFolderItem, new ToolStripSeparator(),
            exportCsvItem, exportPlaylistItem, trashCutItem, new ToolStripSeparator(), exit });

        var edit = new ToolStripMenuItem("Edit");
        undoItem = Item("Undo", () => bridge.SendMenu("undo"), display: "Ctrl+Z");
        Register(undoItem, Keys.Control | Keys.Z, () => bridge.SendMenu("undo"));
        // Cut, Copy, Paste and Select All have no shortcut entries, so those keys are left to the
        // page.
        cutItem = Item("Cut", () => EditCommand("cut"), display: "Ctrl+X");
        copyItem = Item("Copy", () => EditCommand("copy"), display: "Ctrl+C");
        pasteItem = Item("Paste", () => EditCommand("paste"), display: "Ctrl+V");
        selectAllItem = Item("Select All", () => EditCommand("selectAll"), display: "Ctrl+A");
        edit.DropDownItems.AddRange(new ToolStripItem[] { undoItem, new ToolStripSeparator(),
            cutItem, copyItem, pasteItem, selectAllItem });

        var view = new ToolStripMenuItem("View");
        feedItem = Item("Feed", () => bridge.SendMenu("focusFeed"), display: "Ctrl+1");
        Register(feedItem, Keys.Control | Keys.D1, () => bridge.SendMenu("focusFeed"));
        pilesItem = Item("Piles", () => bridge.SendMenu("focusPiles"), display: "Ctrl+2");
        Register(pilesItem, Keys.Control | Keys.D2, () => bridge.SendMenu("focusPiles"));
        finishItem = Item("Finish", () => bridge.SendMenu("focusFinish"), display: "Ctrl+3");
        Register(finishItem, Keys.Control | Keys.D3, () => bridge.SendMenu("focusFinish"));
        view.DropDownItems.AddRange(new ToolStripItem[] { feedItem, pilesItem, finishItem });

        var help = new ToolStripMenuItem("Help");
        helpItem = Item("Keyboard Shortcuts", () => bridge.SendMenu("help"), display: "Ctrl+?");
        // Oem2 is the "/?" key on US layouts, which is why Ctrl+Shift+Oem2 is shown as Ctrl+?.
        Register(helpItem, Keys.Control | Keys.Shift | Keys.Oem2, () => bridge.SendMenu("help"));
        var credit = Item("Made for Windows by Sam Rivers", () => Bridge.OpenExternal(CreditUrl));
        var aboutApp = Item("About Kurator", ShowAbout);
        help.DropDownItems.AddRange(new ToolStripItem[] { helpItem, new ToolStripSeparator(), credit, aboutApp });

        foreach (ToolStripMenuItem top in new[] { file, edit, view, help })
        {
            // The menu's ForeColor doesn't reach the top-level headings or their drop-downs, so each is set here
            top.ForeColor = menu.ForeColor;
            top.DropDown.BackColor = menu.BackColor;
            foreach (ToolStripItem child in top.DropDownItems) child.ForeColor = menu.ForeColor;
            // Enabled states are recalculated each time a menu opens, so they match the current
            // folder, page and trash state.
            top.DropDownOpening += (_, _) => RefreshMenu();
            menu.Items.Add(top);
        }
        // Sets the starting states before the page or any folder exists, which leaves most items
        // disabled.
        RefreshMenu();
    }

    /// <summary>
    /// Rules for enabling items: commands the page handles need the page loaded, and those that act
    /// on songs also need an open folder. Choosing a folder and rescanning are blocked while a
    /// trash operation runs. Showing the folder only needs a folder.
    /// </summary>
    public void RefreshMenu()
    {
        var trashing = store.IsTrashing;
        var folderOpen = bridge.CurrentFolder is not null;
        var loaded = bridge.PageLoaded;
        chooseFolderItem.Enabled = !trashing;
        rescanItem.Enabled = folderOpen && !trashing;
        showFolderItem.Enabled = folderOpen;
        exportCsvItem.Enabled = loaded && folderOpen;
        exportPlaylistItem.Enabled = loaded && folderOpen;
        trashCutItem.Enabled = loaded && folderOpen;
        feedItem.Enabled = loaded && folderOpen;
        pilesItem.Enabled = loaded && folderOpen;
        finishItem.Enabled = loaded && folderOpen;
        undoItem.Enabled = loaded;
        pasteItem.Enabled = cutItem.Enabled = copyItem.Enabled = selectAllItem.Enabled = loaded;
        helpItem.Enabled = loaded;
    }

    // MARK: Shortcuts

    private bool TryShortcut(Keys keys)
    {
        // MenuStrip doesn't always dispatch ShortcutKeys, so these behaviours own the keyboard
        if (!shortcuts.TryGetValue(keys, out var action)) return false;
        // The same key can arrive through both the web view and the form; one press must drive the app once
        var now = Environment.TickCount64;
        // For example, Ctrl+R handled at tick 1000 and arriving again at 1030 is swallowed, but it
        // still returns true so it counts as handled; at 1045 it would run again.
        if (keys == lastShortcut && now - lastShortcutTick < 40) return true;
        lastShortcut = keys;
        lastShortcutTick = now;
        action();
        return true;
    }

    /// <summary>
    /// Catches shortcut keys at the form level, such as when focus is on the menu rather than the
    /// web view.
    /// </summary>
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        if (TryShortcut(keyData)) return true;
        return base.ProcessCmdKey(ref msg, keyData);
    }

    private void EditCommand(string command)
    {
        // Does nothing before the web view core exists; the command name is JSON-quoted into the
        // script, and the script's result is not awaited.
        if (webView.CoreWebView2 is null) return;
        webView.CoreWebView2.ExecuteScriptAsync(
            "document.execCommand(" + Json.Quote(command) + ")");
    }

    private void ShowAbout()
    {
        using var about = new Form
        {
            Text = "About Kurator", FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false, MinimizeBox = false, ShowInTaskbar = false,
            StartPosition = FormStartPosition.CenterParent, ClientSize = new Size(320, 200),
            BackColor = Color.Black, ForeColor = Color.FromArgb(236, 236, 234)
        };
        var icon = new PictureBox { Size = new Size(64, 64), Location = new Point(128, 20), SizeMode = PictureBoxSizeMode.StretchImage };
        // If the icon can't be scaled, the picture box stays empty.
        try { if (Icon is not null) icon.Image = new Icon(Icon, 64, 64).ToBitmap(); } catch { }
        var title = new Label { Text = "Kurator by RIVERS", Font = new Font("Segoe UI", 13f, FontStyle.Bold),
            TextAlign = ContentAlignment.MiddleCenter, Size = new Size(320, 30), Location = new Point(0, 94) };
        var credit = new LinkLabel { Text = "Made for Windows by Sam Rivers", Font = new Font("Segoe UI", 9f),
            TextAlign = ContentAlignment.MiddleCenter, Size = new Size(320, 24), Location = new Point(0, 128),
            LinkColor = Color.FromArgb(236, 236, 234), ActiveLinkColor = Color.FromArgb(255, 59, 48),
            VisitedLinkColor = Color.FromArgb(236, 236, 234), ForeColor = Color.FromArgb(138, 138, 134),
            LinkBehavior = LinkBehavior.HoverUnderline };
        // Only the name part of the credit text is clickable.
        credit.LinkArea = new LinkArea(credit.Text.IndexOf("Sam Rivers", StringComparison.Ordinal), "Sam Rivers".Length);
        credit.LinkClicked += (_, _) => Bridge.OpenExternal(CreditUrl);
        var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Size = new Size(80, 28), Location = new Point(120, 160) };
        ok.FlatStyle = FlatStyle.Flat; ok.ForeColor = Color.FromArgb(236, 236, 234);
        ok.FlatAppearance.BorderColor = Color.FromArgb(51, 51, 51);
        about.Controls.AddRange(new Control[] { icon, title, credit, ok });
        about.AcceptButton = ok;
        // Shown modally over this window; the using declaration disposes the dialog when it
        // closes.
        about.ShowDialog(this);
    }

    /// <summary>The web app is looked for in the output folder first and beside a source checkout second.</summary>
    private static string? FindWebRoot()
    {
        // Candidates are checked in order: the web folder in the output folder, one level up, then
        // four levels up. The first one that contains index.html wins, and null is returned if
        // none does.
        string[] candidates =
        {
            Path.Combine(AppContext.BaseDirectory, "web"),
            Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "web")),
            Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "web")),
        };
        foreach (var candidate in candidates)
            if (File.Exists(Path.Combine(candidate, "index.html"))) return candidate;
        return null;
    }

    // MARK: Web view

    private async Task StartAsync()
    {
        // This call throws when no WebView2 Runtime is installed, and that is the trigger for the
        // download prompt.
        try { CoreWebView2Environment.GetAvailableBrowserVersionString(); }
        catch (Exception)
        {
            if (System.Windows.Forms.MessageBox.Show(this,
                "Kurator needs the Microsoft Edge WebView2 Runtime, which comes with Windows 11 and most Windows 10 PCs.\n\nOpen Microsoft's download page now?",
                "WebView2 Runtime Missing", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)
                Bridge.OpenExternal("https://developer.microsoft.com/microsoft-edge/webview2/");
            // closingForReal lets the close go through without waiting for a trash operation.
            closingForReal = true;
            Close();
            return;
        }

        try
        {
            // Browser data is kept under the support folder, so separate support folders get
            // separate browser profiles.
            var environment = await CoreWebView2Environment.CreateAsync(
                userDataFolder: Path.Combine(supportDir, "WebView2"));
            await webView.EnsureCoreWebView2Async(environment);
        }
        catch (Exception error)
        {
            System.Windows.Forms.MessageBox.Show(this, "Kurator couldn't start its interface.\n\n" + error.Message, "Kurator", MessageBoxButtons.OK, MessageBoxIcon.Error);
            closingForReal = true;
            Close();
            return;
        }

        var core = webView.CoreWebView2;
        var settings = core.Settings;
        // Browser features the app doesn't use are turned off. Disabling the default script
        // dialogs is what routes alert, confirm and prompt to OnScriptDialog.
        settings.AreDevToolsEnabled = false;
        settings.IsZoomControlEnabled = false;
        settings.IsStatusBarEnabled = false;
        settings.AreBrowserAcceleratorKeysEnabled = false;
        settings.IsSwipeNavigationEnabled = false;
        settings.IsPinchZoomEnabled = false;
        settings.AreHostObjectsAllowed = false;
        settings.AreDefaultScriptDialogsEnabled = false;
        settings.AreDefaultContextMenusEnabled = false;
        settings.IsGeneralAutofillEnabled = false;
        settings.IsPasswordAutosaveEnabled = false;
        // Every request on the virtual host is answered from the files under web/
        core.AddWebResourceRequestedFilter(Bridge.Origin + "*", CoreWebView2WebResourceContext.All);
        core.WebResourceRequested += OnWebResourceRequested;
        core.NavigationStarting += OnNavigationStarting;
        core.NavigationCompleted += OnNavigationCompleted;
        // Pages never open new windows inside the app; https targets go to the external browser
        // and any other scheme is dropped.
        core.NewWindowRequested += (_, e) => { e.Handled = true; if (Uri.TryCreate(e.Uri, UriKind.Absolute, out var u) && u.Scheme == "https") Bridge.OpenExternal(u.AbsoluteUri); };
        // After a failure of the page's renderer or of the browser the menu is disabled until the
        // page reloads; a helper process comes back by itself with the page intact. This runs on the
        // main thread because the event may not arrive there.
        core.ProcessFailed += (_, e) => MainThread.Post(() =>
        {
            // Other process failures are ignored; only a lost or hung renderer and a lost browser
            // process trigger the reload.
            if (e.ProcessFailedKind is not (CoreWebView2ProcessFailedKind.RenderProcessExited
                or CoreWebView2ProcessFailedKind.RenderProcessUnresponsive or CoreWebView2ProcessFailedKind.BrowserProcessExited)) return;
            bridge.PageLoaded = false;
            RefreshMenu();
            core.Navigate(Bridge.AppPage);
        });
        core.ScriptDialogOpening += OnScriptDialog;
        core.WebMessageReceived += OnWebMessage;
        // Awaited before the first navigation so that the adapter is already present in the first
        // document.
        await core.AddScriptToExecuteOnDocumentCreatedAsync(AdapterScript);

        // The page load starts first and the folder is opened after it, without waiting for the
        // page to finish loading.
        LoadUI();
        Launch();
    }

    private void LoadUI()
    {
        // The page is marked unloaded and the menu refreshed before navigating, so page commands
        // stay disabled until OnNavigationCompleted reports success.
        bridge.PageLoaded = false;
        RefreshMenu();
        webView.CoreWebView2?.Navigate(Bridge.AppPage);
    }

    private void Launch()
    {
        // Folder choice in order of precedence: the --folder option, then the saved folder if it
        // is still a folder, then whatever ResolveMovedFolder finds; with none of these, nothing
        // is opened.
        if (options.Folder is { } path)
        {
            // The second argument is true only when no folder has been saved yet.
            if (Store.IsFolder(path)) bridge.OpenFolder(path, store.SavedFolder is null);
            else LaunchError("The --folder path isn't a folder: " + path);
        }
        else if (store.SavedFolder is { } saved && Store.IsFolder(saved))
        {
            bridge.OpenFolder(saved, true);
        }
        else if (store.ResolveMovedFolder() is { } moved)
        {
            bridge.OpenFolder(moved, true);
        }

        RefreshMenu();

        if (!store.OwnsSupportFolder)
            System.Windows.Forms.MessageBox.Show(this,
                Store.OtherCopyMessage,
                "Kurator Is Already Open", MessageBoxButtons.OK, MessageBoxIcon.Warning);

        if (store.SetAsideDamaged)
            System.Windows.Forms.MessageBox.Show(this, "Kurator kept the damaged file in its support folder and started fresh", "Saved Answers Couldn't Be Read", MessageBoxButtons.OK, MessageBoxIcon.Warning);

        // The self-test starts last, after folder and warning handling; when it finishes, it
        // closes the window without the trash wait.
        if (options.SelfTest is { } file)
            (selfTest = new SelfTest(bridge, library, player, file, launchErrors, () =>
            {
                closingForReal = true;
                Close();
            })).Start();
    }

    private void LaunchError(string message)
    {
        launchErrors.Add(message);
        // During a self-test, errors are only recorded for the test, so no dialog interrupts it.
        if (options.SelfTest is not null) return;
        System.Windows.Forms.MessageBox.Show(this, message, "Kurator", MessageBoxButtons.OK, MessageBoxIcon.Warning);
    }

    private void OnWebResourceRequested(object? sender, CoreWebView2WebResourceRequestedEventArgs e)
    {
        var core = webView.CoreWebView2;
        if (core is null) return;
        // Requests for any other host get a plain-text 404.
        if (!Uri.TryCreate(e.Request.Uri, UriKind.Absolute, out var uri) || uri.Host != "app.kurator")
        {
            e.Response = core.Environment.CreateWebResourceResponse(
                new MemoryStream(Encoding.UTF8.GetBytes("Not Found")), 404, "Not Found", "Content-Type: text/plain; charset=utf-8");
            return;
        }
        // The path is unescaped before lookup, so "/a%20b.mp3" is served as "/a b.mp3".
        var served = bridge.WebFiles.Serve(Uri.UnescapeDataString(uri.AbsolutePath));
        // WebView2 takes response headers as one string, so the served headers are joined as
        // "Name: value" lines separated by CRLF.
        var headers = string.Join("\r\n", served.Headers.Select(h => h.Key + ": " + h.Value));
        e.Response = core.Environment.CreateWebResourceResponse(
            new MemoryStream(served.Body), served.Status, served.Reason, headers);
    }

    private void OnNavigationStarting(object? sender, CoreWebView2NavigationStartingEventArgs e)
    {
        if (Uri.TryCreate(e.Uri, UriKind.Absolute, out var uri))
        {
            // Only https navigations to app.kurator whose path WebFiles can serve are allowed to
            // continue.
            if (uri.Host == "app.kurator" && uri.Scheme == "https" && bridge.WebFiles.CanServe(Uri.UnescapeDataString(uri.AbsolutePath))) return;
            // A link the user clicks opens in the browser instead of navigating the single-purpose view
            if (uri.Scheme == "https" && e.IsUserInitiated) Bridge.OpenExternal(uri.AbsoluteUri);
        }
        // Every other navigation is cancelled, including a user-clicked https link after it has
        // been handed to the external browser.
        e.Cancel = true;
    }

    private void OnNavigationCompleted(object? sender, CoreWebView2NavigationCompletedEventArgs e)
    {
        if (e.IsSuccess)
        {
            bridge.PageLoaded = true;
            // A successful load resets the retry count so that later failures get fresh retries.
            bridge.FailedLoads = 0;
            RefreshMenu();
            // Give the page the keyboard once it has loaded
            webView.Focus();
            return;
        }
        // A navigation cancelled in OnNavigationStarting leaves the page that is showing in place.
        if (e.WebErrorStatus == CoreWebView2WebErrorStatus.OperationCanceled) return;
        bridge.PageLoaded = false;
        RefreshMenu();
        // A failed load is retried at most three times, with a delay of 0.5 times the attempt
        // number: 0.5, then 1.0, then 1.5. After that the page stays unloaded until some other
        // navigation succeeds.
        if (bridge.FailedLoads < 3)
        {
            bridge.FailedLoads++;
            MainThread.After(0.5 * bridge.FailedLoads, () => webView.CoreWebView2?.Navigate(Bridge.AppPage));
        }
    }

    /// <summary>Shows JavaScript alert/confirm/prompt as native dialogs, since the web view's default dialogs are turned off.</summary>
    private void OnScriptDialog(object? sender, CoreWebView2ScriptDialogOpeningEventArgs e)
    {
        // The deferral holds the page's dialog call open until the native dialog returns, and
        // disposing it at the end of the method completes it.
        using var deferral = e.GetDeferral();
        switch (e.Kind)
        {
            case CoreWebView2ScriptDialogKind.Alert:
                System.Windows.Forms.MessageBox.Show(this, e.Message, "Kurator", MessageBoxButtons.OK, MessageBoxIcon.None);
                e.Accept();
                break;
            case CoreWebView2ScriptDialogKind.Confirm:
            case CoreWebView2ScriptDialogKind.Beforeunload:
                // A beforeunload prompt is handled like a confirm; not calling Accept leaves the
                // page where it is.
                if (System.Windows.Forms.MessageBox.Show(this, e.Message, "Kurator", MessageBoxButtons.OKCancel, MessageBoxIcon.None) == DialogResult.OK) e.Accept();
                break;
            case CoreWebView2ScriptDialogKind.Prompt:
                var answer = AskText(e.Message, e.DefaultText);
                // A cancelled prompt is not accepted, which the page sees as a dismissed prompt.
                if (answer is not null) { e.ResultText = answer; e.Accept(); }
                break;
        }
    }

    private string? AskText(string message, string defaultText)
    {
        using var dialog = new Form
        {
            Text = "Kurator", FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false,
            MinimizeBox = false, ShowInTaskbar = false, StartPosition = FormStartPosition.CenterParent,
            ClientSize = new Size(300, 120), BackColor = Color.Black, ForeColor = Color.FromArgb(236, 236, 234)
        };
        var label = new Label { Text = message, Location = new Point(20, 14), Size = new Size(260, 24) };
        var input = new TextBox { Text = defaultText, Location = new Point(20, 42), Width = 260,
            BackColor = Color.FromArgb(20, 20, 20), ForeColor = dialog.ForeColor, BorderStyle = BorderStyle.FixedSingle };
        var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new Point(200, 80), Size = new Size(80, 28) };
        ok.FlatStyle = FlatStyle.Flat; ok.ForeColor = dialog.ForeColor;
        ok.FlatAppearance.BorderColor = Color.FromArgb(51, 51, 51);
        var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(110, 80), Size = new Size(80, 28) };
        cancel.FlatStyle = FlatStyle.Flat; cancel.ForeColor = dialog.ForeColor;
        cancel.FlatAppearance.BorderColor = Color.FromArgb(51, 51, 51);
        dialog.Controls.AddRange(new Control[] { label, input, ok, cancel });
        dialog.AcceptButton = ok;
        dialog.CancelButton = cancel;
        // Returns the typed text on OK, or null on Cancel or when the dialog is closed.
        return dialog.ShowDialog(this) == DialogResult.OK ? input.Text : null;
    }

    private void OnWebMessage(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        // Messages from documents that don't start with the app's origin are ignored.
        if (!e.Source.StartsWith(Bridge.Origin, StringComparison.Ordinal)) return;
        JsonDocument document;
        // A message that isn't valid JSON is dropped without a reply.
        try { document = JsonDocument.Parse(e.WebMessageAsJson); } catch { return; }
        var root = document.RootElement;
        if (root.ValueKind != JsonValueKind.Object) return;
        // Messages carrying evalId are answers to RunInPage scripts, not requests from the page.
        if (root.TryGetProperty("evalId", out var evalIdValue))
        {
            PendingEval(evalIdValue.ToString(), root);
            return;
        }
        if (!root.TryGetProperty("id", out var idValue) || idValue.ValueKind != JsonValueKind.Number) return;
        // The raw number text is kept so that the reply echoes exactly the id literal the page
        // sent.
        var id = idValue.GetRawText();
        // A request without an object body holding a string cmd still gets a failure reply, so the
        // page's Promise resolves.
        if (!root.TryGetProperty("body", out var body) || body.ValueKind != JsonValueKind.Object || !Json.TryString(body, "cmd", out var command))
        {
            Reply(id, Bridge.Failure("Bad message."));
            return;
        }
        // Cloning gives the Bridge an element that doesn't depend on this JsonDocument, because
        // its reply callback may run later.
        var clone = body.Clone();
        try
        {
            bridge.Handle(command, clone, json => Reply(id, json));
        }
        catch (Exception)
        {
            // An exception thrown while handling is turned into a failure reply; the Bridge may
            // also reply on its own through the callback.
            Reply(id, Bridge.Failure("Kurator hit an unexpected error."));
        }
    }

    private void Reply(string id, string? json)
    {
        // The reply JSON travels as a JSON string, not as an object, so the page receives text.
        // For example, {"ok":true} is posted as "{\"ok\":true}", and null is posted as JSON null.
        var replyJson = json is null ? "null" : Json.Quote(json);
        PostToPage("{\"id\":" + id + ",\"reply\":" + replyJson + "}");
    }

    private void PostToPage(string json)
    {
        // Calls from other threads are re-posted to the main thread before the web view is
        // touched.
        if (!MainThread.IsCurrent) { MainThread.Post(() => PostToPage(json)); return; }
        // Posting errors are swallowed, such as when the core doesn't exist yet.
        try { webView.CoreWebView2?.PostWebMessageAsJson(json); }
        catch (Exception) { }
    }

    private bool RunInPage(string functionBody, Action<string?, string?> completion)
    {
        var core = webView.CoreWebView2;
        // Returns false without calling the completion if the core is missing or the page isn't
        // loaded; in that case the caller gets nothing back.
        if (core is null || !bridge.PageLoaded) return false;
        var evalId = (++evalCounter).ToString();
        evals[evalId] = completion;
        // The body runs inside an async function, so it may await and return. A string result is
        // sent as it is and any other result is sent through JSON.stringify. A thrown error is
        // sent as its message under the same evalId.
        var script = "(async () => { try { const result = await (async () => {" + functionBody + "})(); " +
            "window.chrome.webview.postMessage({evalId: " + evalId + ", result: typeof result === 'string' ? result : JSON.stringify(result)}); " +
            "} catch (error) { window.chrome.webview.postMessage({evalId: " + evalId + ", error: String(error && error.message || error)}); } })();";
        core.ExecuteScriptAsync(script);
        return true;
    }

    private void PendingEval(string evalId, JsonElement root)
    {
        // An unknown or already-answered evalId is ignored, so each completion runs at most once.
        if (!evals.Remove(evalId, out var completion)) return;
        // An error takes priority over a result. A string result is passed as text and any other
        // value as its raw JSON, and a message with neither reports "No result.".
        if (Json.TryString(root, "error", out var error)) completion(null, error);
        else if (root.TryGetProperty("result", out var result))
            completion(result.ValueKind == JsonValueKind.String ? result.GetString() : result.GetRawText(), null);
        else completion(null, "No result.");
    }

    private void OnFormClosing(object? sender, FormClosingEventArgs e)
    {
        // Unless the close was forced, a close during a trash operation is refused and retried
        // when the operation finishes.
        if (!closingForReal && store.IsTrashing)
        {
            // Stay open until the move to the Recycle Bin finishes, then close
            quitAfterTrash = true;
            e.Cancel = true;
            return;
        }
        // Shutdown steps run in this order: save the window, stop playback, flush the store, save
        // the library, release the player. Each step is guarded so that one failure doesn't skip
        // the rest.
        SaveWindow();
        try { player.Stop(); } catch { }
        try { store.Flush(); } catch { }
        try { library.SaveBeforeQuit(); } catch { }
        try { player.Dispose(); } catch { }
    }

    /// <summary>The app bar uses the same tones as the window, not the renderer's default greys.</summary>
    private sealed class DarkColors : ProfessionalColorTable
    {
        private static readonly Color Back = Color.FromArgb(12, 12, 12);
        private static readonly Color Hover = Color.FromArgb(34, 34, 34);
        private static readonly Color Line = Color.FromArgb(42, 42, 42);

        /// <summary>
        /// The gradient begin and end are set to the same colour, so the bar draws flat.
        /// </summary>
        public override Color MenuStripGradientBegin => Back;
        public override Color MenuStripGradientEnd => Back;
        public override Color MenuItemSelected => Hover;
        public override Color MenuItemSelectedGradientBegin => Hover;
        public override Color MenuItemSelectedGradientEnd => Hover;
        public override Color MenuItemPressedGradientBegin => Hover;
        public override Color MenuItemPressedGradientEnd => Hover;
        public override Color MenuItemPressedGradientMiddle => Hover;
        public override Color MenuItemBorder => Line;
        public override Color MenuBorder => Line;
        public override Color ToolStripDropDownBackground => Back;
        public override Color ImageMarginGradientBegin => Back;
        public override Color ImageMarginGradientMiddle => Back;
        public override Color ImageMarginGradientEnd => Back;
        public override Color SeparatorDark => Line;
        public override Color SeparatorLight => Line;
    }
}
