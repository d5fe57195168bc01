/*
 * Checks that WebFiles serves only files under its root and with the right content type, that
 * LaunchOptions parses and resolves its arguments, and, end to end, that a page trying to leave
 * the app keeps its document. That last test starts the program under mono, then connects
 * PuppeteerSharp to the Chromium the web view drives, using the DevTools port file Chromium writes
 * in its profile.
 */
using System.Diagnostics;
using PuppeteerSharp;

namespace Kurator.Tests;

public class WebAndLaunchTests
{
    [Fact]
    public void WebFilesServeOnlyWhatIsUnderTheRoot()
    {
        string root = Audio.TempFolder();
        File.WriteAllText(Path.Combine(root, "index.html"), "<p>hi</p>");
        Directory.CreateDirectory(Path.Combine(root, "css"));
        File.WriteAllText(Path.Combine(root, "css", "app.css"), "p{}");
        // A file beside the root, so it can be reached only by escaping the root.
        File.WriteAllText(Path.Combine(Path.GetDirectoryName(root)!, "secret.txt"), "no");
        var web = new WebFiles(root);

        var page = web.Serve("/index.html");
        Assert.Equal((200, "<p>hi</p>"), (page.Status, System.Text.Encoding.UTF8.GetString(page.Body)));
        Assert.Contains(page.Headers, h => h.Key == "Content-Type" && h.Value.StartsWith("text/html"));
        Assert.Contains(web.Serve("/css/app.css").Headers, h => h.Value.StartsWith("text/css"));
        // Missing files, ".." escapes, an absolute path, the root itself and a directory all give
        // 404, and CanServe agrees with Serve each time.
        foreach (var path in new[] { "/missing.js", "/../secret.txt", "/css/../../secret.txt", "/" + Path.Combine(Path.GetDirectoryName(root)!, "secret.txt"), "/", "/css" })
        {
            Assert.Equal(404, web.Serve(path).Status);
            Assert.False(web.CanServe(path));
        }
        Assert.True(web.CanServe("/css/app.css"));
        // With no root at all, nothing is served.
        Assert.Equal(404, new WebFiles(null).Serve("/index.html").Status);
    }

    [Fact]
    public void LaunchOptionsAreReadAndResolved()
    {
        // "~" expands to the home folder, "--support=" splits only at the first "=", an empty
        // --save-to gives null, "--background=x" doesn't turn background on, and "--bogus 1" is
        // ignored.
        var o = LaunchOptions.Parse(["--folder", "~/Music", "--support=/tmp/a=b", "--save-to", "", "--background=x", "--bogus", "1"]);
        Assert.Equal(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Music"), o.Folder);
        Assert.Equal("/tmp/a=b", o.Support);
        Assert.Null(o.SaveTo);
        Assert.False(o.Background);
        // --selftest turns on Background, and relative paths are resolved against the current
        // directory.
        var test = LaunchOptions.Parse(["--selftest", "report.json", "--save-to=out.m3u8"]);
        Assert.Equal(Path.GetFullPath("report.json"), test.SelfTest);
        Assert.Equal(Path.GetFullPath("out.m3u8"), test.SaveTo);
        Assert.True(test.Background);
    }

    /// <summary>A link away from the app goes to the browser; the page that is showing stays as it was.</summary>
    [Fact]
    public async Task ALinkOutOfTheAppLeavesThePageAsItWas()
    {
        string music = Audio.TempFolder(), support = Audio.TempFolder(), temp = Audio.TempFolder();
        var start = Launch.Kurator($"--folder \"{music}\" --support \"{support}\"");
        // The web view's Chromium keeps its profile, and the port it can be driven on, under TMPDIR.
        start.EnvironmentVariables["TMPDIR"] = temp;
        using var process = Process.Start(start)!;
        IBrowser? browser = null;
        try
        {
            string? port = null;
            // Chromium writes DevToolsActivePort into its profile: the port on the first line and
            // the browser's WebSocket path on the second.
            Audio.WaitFor(() => (port = Directory.GetFiles(temp, "DevToolsActivePort", SearchOption.AllDirectories).FirstOrDefault()) != null);
            var lines = File.ReadAllLines(port!);
            browser = await Puppeteer.ConnectAsync(new ConnectOptions { BrowserWSEndpoint = $"ws://localhost:{lines[0]}{lines[1]}" });
            var page = (await browser.PagesAsync()).Single();
            // Waits until the app page has fully loaded from its app.kurator address before
            // testing it.
            await page.WaitForFunctionAsync("() => location.href === 'https://app.kurator/index.html' && document.readyState === 'complete'");

            // The marker is set in the current document; the setTimeout fires after the evaluation
            // returns, so the navigation attempt doesn't break the call.
            await page.EvaluateExpressionAsync("window.before = 1; setTimeout(() => { location.href = 'https://maker.example/'; }, 0)");
            await Task.Delay(2000);
            Assert.Equal("https://app.kurator/index.html", page.Url);
            // The marker is still there, so the document was neither replaced nor reloaded.
            Assert.Equal(1, await page.EvaluateExpressionAsync<int>("window.before || 0"));
        }
        finally
        {
            if (browser != null) await browser.CloseAsync();
            // The program is killed even when an assertion fails, so no window is left running
            // after the test.
            process.Kill();
        }
    }
}
