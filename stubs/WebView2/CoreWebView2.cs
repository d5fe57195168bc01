// Stand-in for WebView2's core (Microsoft.Web.WebView2.Core) over Debian's Chromium, driven through
// PuppeteerSharp. Requests that match a filter are answered by the host and never reach the network;
// window.chrome.webview carries messages as WebView2's does. Only what MainForm calls is here.
using System.Diagnostics;
using System.Net;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using WebViewControl = Microsoft.Web.WebView2.WinForms.WebView2;
using PuppeteerSharp;

namespace Microsoft.Web.WebView2.Core;

public enum CoreWebView2WebResourceContext { All }

public enum CoreWebView2ScriptDialogKind { Alert, Confirm, Prompt, Beforeunload }

public enum CoreWebView2WebErrorStatus { Unknown, OperationCanceled }

public enum CoreWebView2ProcessFailedKind { BrowserProcessExited, RenderProcessExited, RenderProcessUnresponsive }

public sealed class CoreWebView2Environment
{
    public string? UserDataFolder { get; private set; }

    /// <summary>Chromium's version; throws when it isn't installed.</summary>
    public static string GetAvailableBrowserVersionString()
    {
        // This reports the version Chromium prints and throws FileNotFoundException when neither
        // chromium nor chromium-browser is on PATH, whereas WebView2 reports its runtime's version
        // and throws WebView2RuntimeNotFoundException when no runtime is installed.
        using var process = Process.Start(new ProcessStartInfo(ChromiumPath(), "--version")
        { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true })!;
        string text = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        var version = Regex.Match(text, @"\d+(\.\d+)+");
        if (!version.Success) throw new InvalidOperationException("Chromium didn't report its version.");
        return version.Value;
    }

    internal static string ChromiumPath()
    {
        foreach (var dir in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator))
            foreach (var name in new[] { "chromium", "chromium-browser" })
                if (dir.Length > 0 && File.Exists(Path.Combine(dir, name))) return Path.Combine(dir, name);
        throw new FileNotFoundException("Chromium isn't installed.");
    }

    /// <summary>
    /// browserExecutableFolder is ignored and Chromium is always taken from PATH, unlike WebView2,
    /// which runs the runtime found in the folder it is given.
    /// </summary>
    public static Task<CoreWebView2Environment> CreateAsync(string? browserExecutableFolder = null, string? userDataFolder = null)
        => Task.FromResult(new CoreWebView2Environment { UserDataFolder = userDataFolder });

    public CoreWebView2WebResourceResponse CreateWebResourceResponse(Stream content, int statusCode, string reasonPhrase, string headers)
    {
        using var memory = new MemoryStream();
        content?.CopyTo(memory);
        return new CoreWebView2WebResourceResponse { Content = memory.ToArray(), StatusCode = statusCode, ReasonPhrase = reasonPhrase, Headers = headers ?? "" };
    }
}

public sealed class CoreWebView2Settings
{
    /// <summary>
    /// Only AreDefaultScriptDialogsEnabled and AreBrowserAcceleratorKeysEnabled are read here, and
    /// only once, when the shim script is first added. Setting any of the others changes nothing,
    /// whereas WebView2 applies each setting to its browser.
    /// </summary>
    public bool AreDevToolsEnabled { get; set; } = true;
    public bool IsZoomControlEnabled { get; set; } = true;
    public bool IsStatusBarEnabled { get; set; } = true;
    public bool AreBrowserAcceleratorKeysEnabled { get; set; } = true;
    public bool IsSwipeNavigationEnabled { get; set; } = true;
    public bool IsPinchZoomEnabled { get; set; } = true;
    public bool AreHostObjectsAllowed { get; set; } = true;
    public bool AreDefaultScriptDialogsEnabled { get; set; } = true;
    public bool AreDefaultContextMenusEnabled { get; set; } = true;
    public bool IsGeneralAutofillEnabled { get; set; } = true;
    /// <summary>
    /// This defaults to true here, while WebView2's default is false.
    /// </summary>
    public bool IsPasswordAutosaveEnabled { get; set; } = true;
}

public sealed class CoreWebView2WebResourceRequest
{
    public string Uri { get; internal set; } = "";
}

public sealed class CoreWebView2WebResourceResponse
{
    internal byte[] Content = [];
    public int StatusCode { get; set; }
    public string ReasonPhrase { get; set; } = "";
    internal string Headers = "";
}

public sealed class CoreWebView2WebResourceRequestedEventArgs : EventArgs
{
    public CoreWebView2WebResourceRequest Request { get; internal set; } = new();
    public CoreWebView2WebResourceResponse? Response { get; set; }
}

public sealed class CoreWebView2NavigationStartingEventArgs : EventArgs
{
    public string Uri { get; internal set; } = "";
    public bool IsUserInitiated { get; internal set; }
    public bool Cancel { get; set; }
}

public sealed class CoreWebView2NavigationCompletedEventArgs : EventArgs
{
    public bool IsSuccess { get; internal set; }
    public CoreWebView2WebErrorStatus WebErrorStatus { get; internal set; }
}

public sealed class CoreWebView2NewWindowRequestedEventArgs : EventArgs
{
    public string Uri { get; internal set; } = "";
    public bool Handled { get; set; }
}

public sealed class CoreWebView2ProcessFailedEventArgs : EventArgs
{
    public string Reason { get; internal set; } = "";
    public CoreWebView2ProcessFailedKind ProcessFailedKind { get; internal set; }
}

public sealed class CoreWebView2WebMessageReceivedEventArgs : EventArgs
{
    public string Source { get; internal set; } = "";
    public string WebMessageAsJson { get; internal set; } = "null";
}

/// <summary>Keeps a dialog waiting until it is disposed.</summary>
public sealed class CoreWebView2Deferral : IDisposable
{
    private Action? complete;
    internal CoreWebView2Deferral(Action complete) => this.complete = complete;
    public void Complete() { var c = complete; complete = null; c?.Invoke(); }
    public void Dispose() => Complete();
}

public sealed class CoreWebView2ScriptDialogOpeningEventArgs : EventArgs
{
    private readonly Action<bool, string> answer;
    private bool accepted, deferred;

    internal CoreWebView2ScriptDialogOpeningEventArgs(CoreWebView2ScriptDialogKind kind, string message, string defaultText, Action<bool, string> answer)
    {
        Kind = kind;
        Message = message;
        DefaultText = defaultText;
        this.answer = answer;
    }

    public CoreWebView2ScriptDialogKind Kind { get; }
    public string Message { get; }
    public string DefaultText { get; }
    public string ResultText { get; set; } = "";
    public void Accept() => accepted = true;

    public CoreWebView2Deferral GetDeferral()
    {
        deferred = true;
        return new CoreWebView2Deferral(Answer);
    }

    /// <summary>Without a deferral the dialog is answered as soon as the handlers return.</summary>
    internal void HandlersReturned() { if (!deferred) Answer(); }

    private void Answer() => answer(accepted, ResultText);
}

public sealed class CoreWebView2
{
    private readonly WebViewControl control;
    private readonly IBrowser browser;
    private readonly IPage page;
    private readonly List<Regex> filters = [];
    private string? hostNavigation;
    private bool shimAdded, closing;
    // Calls into the page go one after another, so messages arrive in the order they were posted.
    private Task queue = Task.CompletedTask;
    private readonly object queueLock = new();

    public CoreWebView2Settings Settings { get; } = new();
    public CoreWebView2Environment Environment { get; }

    public event EventHandler<CoreWebView2WebResourceRequestedEventArgs>? WebResourceRequested;
    public event EventHandler<CoreWebView2NavigationStartingEventArgs>? NavigationStarting;
    public event EventHandler<CoreWebView2NavigationCompletedEventArgs>? NavigationCompleted;
    public event EventHandler<CoreWebView2NewWindowRequestedEventArgs>? NewWindowRequested;
    public event EventHandler<CoreWebView2ProcessFailedEventArgs>? ProcessFailed;
    public event EventHandler<CoreWebView2ScriptDialogOpeningEventArgs>? ScriptDialogOpening;
    public event EventHandler<CoreWebView2WebMessageReceivedEventArgs>? WebMessageReceived;

    private CoreWebView2(WebViewControl control, CoreWebView2Environment environment, IBrowser browser, IPage page)
    {
        this.control = control;
        Environment = environment;
        this.browser = browser;
        this.page = page;
    }

    internal static async Task<CoreWebView2> StartAsync(WebViewControl control, CoreWebView2Environment environment, System.Drawing.Rectangle bounds)
    {
        var args = new List<string>
        {
            "--app=data:text/html,", $"--window-position={bounds.X},{bounds.Y}", $"--window-size={bounds.Width},{bounds.Height}", "--no-first-run", "--disable-background-networking",
            "--disable-component-update", "--disable-sync", "--disable-quic", "--disable-gpu", "--no-default-browser-check",
            "--disable-background-timer-throttling", "--disable-backgrounding-occluded-windows", "--disable-renderer-backgrounding",
            "--password-store=basic", "--hide-crash-restore-bubble", "--test-type",
        };
        if (System.Environment.UserName == "root") args.Add("--no-sandbox");
        var browser = await Puppeteer.LaunchAsync(new LaunchOptions
        {
            ExecutablePath = CoreWebView2Environment.ChromiumPath(), Headless = false, DefaultViewport = null,
            UserDataDir = environment.UserDataFolder, Args = [.. args], IgnoreDefaultArgs = true,
        }).ConfigureAwait(false);
        var page = (await browser.PagesAsync().ConfigureAwait(false)).FirstOrDefault()
                   ?? await browser.NewPageAsync().ConfigureAwait(false);
        var core = new CoreWebView2(control, environment, browser, page);
        await page.ExposeFunctionAsync<string, object?>("__webviewPost", core.OnPosted).ConfigureAwait(false);
        await page.ExposeFunctionAsync<int, bool, bool, bool, object?>("__webviewKey", core.OnKey).ConfigureAwait(false);
        await page.SetRequestInterceptionAsync(true).ConfigureAwait(false);
        page.Request += core.OnRequest;
        // Every load is reported as a success with no error status, whereas WebView2 reports a
        // failed load with IsSuccess false.
        page.Load += (_, _) => control.OnUi(() => core.NavigationCompleted?.Invoke(core, new CoreWebView2NavigationCompletedEventArgs { IsSuccess = true }));
        // ScriptDialogOpening is raised for every dialog Chromium opens, whatever
        // AreDefaultScriptDialogsEnabled says, while WebView2 raises it only when that setting is
        // false.
        page.Dialog += (_, e) =>
        {
            var kind = e.Dialog.DialogType switch
            {
                DialogType.Confirm => CoreWebView2ScriptDialogKind.Confirm,
                DialogType.Prompt => CoreWebView2ScriptDialogKind.Prompt,
                DialogType.BeforeUnload => CoreWebView2ScriptDialogKind.Beforeunload,
                _ => CoreWebView2ScriptDialogKind.Alert,
            };
            core.OpenDialog(kind, e.Dialog.Message ?? "", e.Dialog.DefaultValue ?? "", (accepted, text) => _ = accepted ? e.Dialog.Accept(text) : e.Dialog.Dismiss());
        };
        page.Error += (_, e) => core.Failed(e.Error, CoreWebView2ProcessFailedKind.RenderProcessExited);
        browser.Disconnected += (_, _) => { if (!core.closing) core.Failed("The browser closed.", CoreWebView2ProcessFailedKind.BrowserProcessExited); };
        browser.TargetCreated += core.OnTargetCreated;
        return core;
    }

    private void OpenDialog(CoreWebView2ScriptDialogKind kind, string message, string defaultText, Action<bool, string> answer) =>
        control.OnUi(() =>
        {
            var args = new CoreWebView2ScriptDialogOpeningEventArgs(kind, message, defaultText, answer);
            ScriptDialogOpening?.Invoke(this, args);
            args.HandlersReturned();
        });

    private void Failed(string reason, CoreWebView2ProcessFailedKind kind) =>
        control.OnUi(() => ProcessFailed?.Invoke(this, new CoreWebView2ProcessFailedEventArgs { Reason = reason, ProcessFailedKind = kind }));

    /// <summary>
    /// window.chrome.webview as WebView2 gives it, and, with the browser's accelerator keys off, keys
    /// with Ctrl or Alt handed to the control instead of the browser (Ctrl+X, C, V and A stay with the page).
    /// </summary>
    private Task AddShimAsync()
    {
        if (shimAdded) return Task.CompletedTask;
        shimAdded = true;
        string script = @"(() => {
  const listeners = [];
  window.chrome = window.chrome || {};
  window.chrome.webview = {
    postMessage(value) { window.__webviewPost(JSON.stringify(value)); },
    addEventListener(type, fn) { if (type === 'message') listeners.push(fn); },
    removeEventListener(type, fn) { const i = listeners.indexOf(fn); if (i >= 0) listeners.splice(i, 1); },
  };
  Object.defineProperty(window, '__webviewDispatch', { value: (json) => {
    const event = new MessageEvent('message', { data: JSON.parse(json) });
    for (const fn of listeners.slice()) fn(event);
  } });
  if (" + (Settings.AreDefaultScriptDialogsEnabled ? "false" : "true") + @") {
    // Chromium's own dialog would show beside the host's, so the page waits on the host alone.
    const ask = (kind, message, text) => {
      const request = new XMLHttpRequest();
      request.open('GET', '" + DialogPath + @"?' + new URLSearchParams({ kind, message: String(message), text: String(text) }), false);
      request.send();
      return JSON.parse(request.responseText);
    };
    window.alert = (message = '') => { ask('alert', message, ''); };
    window.confirm = (message = '') => ask('confirm', message, '').accepted;
    window.prompt = (message = '', text = '') => { const r = ask('prompt', message, text); return r.accepted ? r.text : null; };
  }
  if (" + (Settings.AreBrowserAcceleratorKeysEnabled ? "false" : "true") + @") window.addEventListener('keydown', (event) => {
    if (!event.ctrlKey && !event.altKey) return;
    if (event.ctrlKey && !event.altKey && !event.shiftKey && [65, 67, 86, 88].includes(event.keyCode)) return;
    if ([16, 17, 18].includes(event.keyCode)) return;
    event.preventDefault();
    window.__webviewKey(event.keyCode, event.ctrlKey, event.shiftKey, event.altKey);
  }, true);
})();";
        return page.EvaluateExpressionOnNewDocumentAsync(script);
    }

    private const string DialogPath = "/__webview2_dialog";

    /// <summary>A dialog the page asked for through the shim: answered once the host's dialog closes.</summary>
    private async Task AnswerDialog(IRequest request, Uri uri)
    {
        var query = uri.Query.TrimStart('?').Split('&').Select(p => p.Split(['='], 2))
            .ToDictionary(p => Uri.UnescapeDataString(p[0].Replace('+', ' ')), p => p.Length > 1 ? Uri.UnescapeDataString(p[1].Replace('+', ' ')) : "");
        var kind = query.TryGetValue("kind", out var k) && k == "confirm" ? CoreWebView2ScriptDialogKind.Confirm
            : k == "prompt" ? CoreWebView2ScriptDialogKind.Prompt : CoreWebView2ScriptDialogKind.Alert;
        var answered = new TaskCompletionSource<string>();
        OpenDialog(kind, query.TryGetValue("message", out var m) ? m : "", query.TryGetValue("text", out var t) ? t : "",
            (accepted, text) => answered.TrySetResult(JsonSerializer.Serialize(new Dictionary<string, object> { ["accepted"] = accepted, ["text"] = text })));
        await request.RespondAsync(new ResponseData { Status = HttpStatusCode.OK, ContentType = "application/json", Body = await answered.Task });
    }

    private object? OnPosted(string json)
    {
        string source = page.Url;
        control.OnUi(() => WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs { Source = source, WebMessageAsJson = json }));
        return null;
    }

    private object? OnKey(int keyCode, bool ctrl, bool shift, bool alt)
    {
        var keys = (Keys)keyCode | (ctrl ? Keys.Control : 0) | (shift ? Keys.Shift : 0) | (alt ? Keys.Alt : 0);
        control.OnUi(() => control.RaiseKeyDown(keys));
        return null;
    }

    /// <summary>Asks a handler on the UI thread and waits for its answer without blocking Chromium.</summary>
    private Task<T> Ask<T>(Func<T> handler)
    {
        var answer = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        control.OnUi(() =>
        {
            try { answer.TrySetResult(handler()); }
            catch (Exception error) { answer.TrySetException(error); }
        });
        return answer.Task;
    }

    private async void OnRequest(object? sender, RequestEventArgs e)
    {
        var request = e.Request;
        try
        {
            string url = request.Url;
            if (request.IsNavigationRequest && request.Frame == page.MainFrame && url != "about:blank")
            {
                bool fromHost = url == hostNavigation;
                if (fromHost) hostNavigation = null;
                bool cancel = await Ask(() =>
                {
                    // Any main-frame navigation not started by Navigate counts as user initiated,
                    // script navigations included, while WebView2 sets IsUserInitiated only for
                    // navigations begun by a user gesture.
                    var args = new CoreWebView2NavigationStartingEventArgs { Uri = url, IsUserInitiated = !fromHost };
                    NavigationStarting?.Invoke(this, args);
                    return args.Cancel;
                });
                if (cancel)
                {
                    // As in WebView2, a cancelled navigation completes, unsuccessfully.
                    await request.AbortAsync(RequestAbortErrorCode.Aborted);
                    control.OnUi(() => NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs { IsSuccess = false, WebErrorStatus = CoreWebView2WebErrorStatus.OperationCanceled }));
                    return;
                }
            }
            if (Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.AbsolutePath == DialogPath && !request.IsNavigationRequest)
            {
                await AnswerDialog(request, uri);
                return;
            }
            if (filters.Any(f => f.IsMatch(url)))
            {
                var response = await Ask(() =>
                {
                    var args = new CoreWebView2WebResourceRequestedEventArgs { Request = new CoreWebView2WebResourceRequest { Uri = url } };
                    WebResourceRequested?.Invoke(this, args);
                    return args.Response;
                });
                if (response is not null)
                {
                    var headers = new Dictionary<string, object>();
                    foreach (var line in response.Headers.Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries))
                        if (line.IndexOf(':') is var colon and > 0) headers[line[..colon].Trim()] = line[(colon + 1)..].Trim();
                    await request.RespondAsync(new ResponseData { Status = (HttpStatusCode)response.StatusCode, Headers = headers, BodyData = response.Content });
                    return;
                }
            }
            await request.ContinueAsync();
        }
        catch { }
    }

    private async void OnTargetCreated(object? sender, TargetChangedArgs e)
    {
        try
        {
            if (e.Target.Type != TargetType.Page || e.Target.Opener is null) return;
            var opened = await e.Target.PageAsync();
            string url = e.Target.Url;
            bool handled = await Ask(() =>
            {
                var args = new CoreWebView2NewWindowRequestedEventArgs { Uri = url };
                NewWindowRequested?.Invoke(this, args);
                return args.Handled;
            });
            // The popup already exists when NewWindowRequested is raised and is closed afterwards
            // if the event was handled. WebView2 raises the event before any window is opened, and
            // setting Handled keeps that window from opening.
            if (handled) await opened.CloseAsync();
        }
        catch { }
    }

    private Task<T> Enqueue<T>(Func<Task<T>> work)
    {
        lock (queueLock)
        {
            var next = queue.ContinueWith(_ => work()).Unwrap();
            queue = next;
            return next;
        }
    }

    private Task Enqueue(Func<Task> work) => Enqueue(async () => { await work(); return true; });

    public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext context) =>
        filters.Add(new Regex("^" + Regex.Escape(uri).Replace("\\*", ".*").Replace("\\?", ".") + "$", RegexOptions.IgnoreCase));

    public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript) =>
        Enqueue(async () =>
        {
            await AddShimAsync();
            await page.EvaluateExpressionOnNewDocumentAsync(javaScript);
            // Every call returns this same id, whereas WebView2 returns an id unique to the script
            // that can be used to remove it later.
            return "script";
        });

    public void Navigate(string uri)
    {
        hostNavigation = uri;
        _ = Enqueue(async () =>
        {
            await AddShimAsync();
            try { await page.GoToAsync(uri); }
            catch (Exception) when (!closing)
            {
                control.OnUi(() => NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs { IsSuccess = false }));
            }
        });
    }

    public void PostWebMessageAsJson(string webMessageAsJson) =>
        _ = Enqueue(() => page.EvaluateExpressionAsync("window.__webviewDispatch && window.__webviewDispatch(" + JsonSerializer.Serialize(webMessageAsJson) + ")"));

    /// <summary>Only the start waits its turn: a script that awaits the host must not hold up the messages it waits for.</summary>
    public Task<string> ExecuteScriptAsync(string javaScript) =>
        Enqueue(() => Task.FromResult(Evaluate(javaScript))).Unwrap();

    private async Task<string> Evaluate(string javaScript)
    {
        try { return (await page.EvaluateExpressionAsync<JsonElement?>(javaScript))?.GetRawText() ?? "null"; }
        catch { return "null"; }
    }

    internal void Close()
    {
        closing = true;
        try { browser.CloseAsync().Wait(5000); } catch { }
    }
}
