/*
 * Runs the built Kurator.exe under mono as a separate process with --selftest, which makes the
 * program write a JSON report and quit. Launch.Kurator walks up from the test output folder to the
 * first folder holding web/index.html, builds the exe path for the same build configuration, and
 * puts stubs/bin first on PATH. The test then checks the report's counts and flags, and the
 * playlist the program saved.
 */
using System.Diagnostics;
using System.Text.Json;

namespace Kurator.Tests;

/// <summary>The built program, beside the web interface and the stand-ins, started as a person starts it.</summary>
internal static class Launch
{
    public static ProcessStartInfo Kurator(string arguments)
    {
        string here = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
        string root = here;
        while (!File.Exists(Path.Combine(root, "web", "index.html"))) root = Path.GetDirectoryName(root)!;
        // The configuration is the name of the folder above the output folder:
        // .../bin/Release/<framework> gives "Release".
        string configuration = new DirectoryInfo(here).Parent!.Name;
        string exe = Path.Combine(root, "src", "bin", configuration, "net48", "Kurator.exe");
        var start = new ProcessStartInfo("mono", $"\"{exe}\" {arguments}") { UseShellExecute = false };
        // Programs in stubs/bin are found before any of the same name on the inherited PATH.
        start.EnvironmentVariables["PATH"] = Path.Combine(root, "stubs", "bin") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH");
        return start;
    }
}

public class SelfTestTests
{
    [Fact]
    public void TheSelfTestChecksTheWholeProgram()
    {
        string music = Audio.TempFolder(), support = Audio.TempFolder();
        // Three 8 s songs at 220, 440 and 660 Hz, each with a track-number prefix in its name.
        for (int i = 1; i <= 3; i++) Audio.Wav(Path.Combine(music, $"0{i} - Band - Song {i}.wav"), 8, 220 * i);
        string report = Path.Combine(support, "report.json"), playlist = Path.Combine(support, "kept.m3u8");

        var start = Launch.Kurator($"--folder \"{music}\" --selftest \"{report}\" --save-to \"{playlist}\" --support \"{support}\"");
        using (var process = Process.Start(start)!)
            if (!process.WaitForExit(180_000)) { process.Kill(); Assert.Fail("The self test didn't quit."); }

        var r = JsonDocument.Parse(File.ReadAllText(report)).RootElement;
        Assert.Empty(r.GetProperty("errors").EnumerateArray());
        Assert.Equal(3, r.GetProperty("songs").GetInt32());
        Assert.Equal(3, r.GetProperty("analyzed").GetInt32());
        Assert.Equal(3, r.GetProperty("withWave").GetInt32());
        Assert.Equal(3, r.GetProperty("wavesFetched").GetInt32());
        Assert.True(r.GetProperty("playOk").GetBoolean());
        Assert.True(r.GetProperty("timeAdvanced").GetBoolean());
        Assert.True(r.GetProperty("bridgeOk").GetBoolean());
        var ui = r.GetProperty("ui");
        Assert.Equal(3, ui.GetProperty("songs").GetInt32());
        Assert.Equal("feed", ui.GetProperty("view").GetString());
        Assert.True(ui.GetProperty("waveDrawn").GetBoolean());
        // The card on show is the first song's, named by the ShortHash of its relative path.
        Assert.Equal(Library.ShortHash("01 - Band - Song 1.wav"), ui.GetProperty("card").GetString());
        Assert.Equal("#EXTM3U", r.GetProperty("playlist").GetProperty("header").GetString());
        // Nothing was marked Keep, so the saved playlist is only its header line.
        Assert.Equal("#EXTM3U\n", File.ReadAllText(playlist));
    }
}
