// Stand-in for the WebView2 control (Microsoft.Web.WebView2.WinForms), which can't run under Mono.
// It drives Debian's Chromium through PuppeteerSharp in a window of its own, so the page's own
// scripts really run. Only what MainForm calls is here.
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms;

public class WebView2 : Control
{
    public Color DefaultBackgroundColor { get; set; } = Color.White;

    /// <summary>Null until EnsureCoreWebView2Async has started Chromium.</summary>
    public CoreWebView2? CoreWebView2 { get; private set; }

    public async Task EnsureCoreWebView2Async(CoreWebView2Environment? environment = null)
    {
        if (CoreWebView2 is not null) return;
        environment ??= await CoreWebView2Environment.CreateAsync();
        // The handle is what BeginInvoke needs to bring every event onto the UI thread.
        if (!IsHandleCreated) CreateHandle();
        // Chromium's window is laid over the area the control covers.
        var bounds = RectangleToScreen(ClientRectangle);
        CoreWebView2 = await CoreWebView2.StartAsync(this, environment, bounds);
    }

    /// <summary>Runs an event on the UI thread, as WebView2 raises its events.</summary>
    internal void OnUi(Action action)
    {
        if (IsDisposed) return;
        try { BeginInvoke(action); } catch (InvalidOperationException) { }
    }

    /// <summary>A key the page passed on, raised as this control's KeyDown.</summary>
    internal void RaiseKeyDown(Keys keys) => OnKeyDown(new KeyEventArgs(keys));

    protected override void Dispose(bool disposing)
    {
        if (disposing) CoreWebView2?.Close();
        CoreWebView2 = null;
        base.Dispose(disposing);
    }
}
