/*
 * Tests Store saving and Bridge's commands through App, a fixture that writes 3 s WAVs into a new
 * music folder, wires a Store, Library, Player and WebFiles into a Bridge, opens the folder and
 * waits for the scan. Call passes a command with JSON arguments to Bridge.Handle, blocks until the
 * reply callback fires, and parses the reply. The tests cover answers, listens and settings read
 * back by a new Store, refused requests, moving cut songs to the Trash, CSV and playlist export,
 * and damaged saved files.
 */
using System.Text.Json;

namespace Kurator.Tests;

public class StoreTests
{
    private sealed class App
    {
        public readonly string Music = Audio.TempFolder(), Support = Audio.TempFolder();
        public readonly Store Store;
        public readonly Library Library;
        public readonly Bridge Bridge;

        public App(params string[] songs)
        {
            foreach (var name in songs) Audio.Wav(Path.Combine(Music, name), 3);
            Store = new Store(Support);
            Library = new Library(Support);
            Bridge = new Bridge(Store, Library, new Player(), new WebFiles(null));
            Bridge.OpenFolder(Music, true);
            Audio.WaitFor(() => Library.Progress.Phase == "done");
        }

        public string Id(string rel) => Library.ShortHash(rel);

        public JsonElement Call(string cmd, string args = "{}")
        {
            // A null reply parses as JSON null.
            string? reply = "unset";
            using var done = new ManualResetEventSlim();
            Bridge.Handle(cmd, JsonDocument.Parse(args).RootElement, r => { reply = r; done.Set(); });
            // A command that never calls back fails here after 20 s instead of hanging the run.
            Assert.True(done.Wait(20000), cmd + " got no reply");
            return JsonDocument.Parse(reply ?? "null").RootElement;
        }

        public static bool Ok(JsonElement reply) => reply.GetProperty("ok").GetBoolean();
    }

    [Fact]
    public void AnswersListensSettingsAndFolderAreReadBackByANewStore()
    {
        var app = new App("a.wav", "b.wav");
        string a = app.Id("a.wav"), b = app.Id("b.wav");
        Assert.Equal(2, app.Call("answer", $"{{\"changes\":{{\"{a}\":\"Y\",\"{b}\":\"N\"}}}}").GetProperty("applied").GetInt32());
        Assert.True(App.Ok(app.Call("listen", $"{{\"id\":\"{a}\",\"v\":\"Y\",\"s\":12.5}}")));
        Assert.True(App.Ok(app.Call("setting", "{\"key\":\"startAt\",\"value\":0.5}")));
        Assert.True(App.Ok(app.Call("setting", "{\"key\":\"autoplay\",\"value\":false}")));
        // Flush writes anything still pending, so the new Store below reads what was just set.
        app.Store.Flush();

        var store = new Store(app.Support);
        Assert.Equal(app.Bridge.CurrentFolder, store.SavedFolder);
        Assert.Equal((0.5, false), (store.StartAt, store.Autoplay));
        // Answers are kept per music folder and loaded only by LoadDecisions with that folder.
        store.LoadDecisions(store.SavedFolder);
        Assert.Equal(new Dictionary<string, string> { [a] = "Y", [b] = "N" }, store.Answers);
        Assert.Equal((a, "Y", 12.5), (store.Listen.Single().Id, store.Listen.Single().Verdict, store.Listen.Single().Seconds));

        // Clearing an answer sends the song back to the Feed.
        Assert.True(App.Ok(app.Call("answer", $"{{\"changes\":{{\"{b}\":null}}}}")));
        // A null value removes the answer instead of storing one.
        Assert.False(app.Store.Answers.ContainsKey(b));
        var state = app.Call("state");
        Assert.Equal(2, state.GetProperty("songs").GetArrayLength());
        Assert.Equal("Y", state.GetProperty("answers").GetProperty(a).GetString());
        Assert.Equal(0.5, state.GetProperty("settings").GetProperty("startAt").GetDouble());
    }

    [Fact]
    public void BadRequestsAreRefusedWithAReason()
    {
        var app = new App("a.wav");
        string a = app.Id("a.wav");
        // "maybe" isn't a valid verdict and "../x" isn't an id, so both are dropped and nothing is
        // left to apply.
        Assert.Equal("Nothing to Change.", app.Call("answer", $"{{\"changes\":{{\"{a}\":\"maybe\",\"../x\":\"Y\"}}}}").GetProperty("error").GetString());
        // Negative seconds are refused.
        Assert.Equal("Bad listen.", app.Call("listen", $"{{\"id\":\"{a}\",\"v\":\"Y\",\"s\":-1}}").GetProperty("error").GetString());
        // Only known setting keys are accepted.
        Assert.False(App.Ok(app.Call("setting", "{\"key\":\"volume\",\"value\":1}")));
        // openURL refuses a file: URL.
        Assert.False(App.Ok(app.Call("openURL", "{\"url\":\"file:///etc/passwd\"}")));
        Assert.False(App.Ok(app.Call("nonsense")));
        // A well-formed id that no song has.
        Assert.Equal("This Song Isn't in Your Music Folder Anymore.", app.Call("reveal", "{\"id\":\"0000000000000000\"}").GetProperty("error").GetString());
        Assert.True(App.Ok(app.Call("setting", "{\"key\":\"startAt\",\"value\":3}")));
        // startAt 3 is out of range and is stored as 0.95, not refused.
        Assert.Equal(0.95, app.Store.StartAt);
        // A listen without seconds doesn't replace a timed one.
        app.Call("listen", $"{{\"id\":\"{a}\",\"v\":\"Y\",\"s\":4}}");
        app.Call("listen", $"{{\"id\":\"{a}\",\"v\":\"N\"}}");
        Assert.Equal(4, app.Store.Listen.Single().Seconds);
    }

    [Fact]
    public void TrashCutMovesCutSongsToTheTrashAndReportsFailures()
    {
        var app = new App("a.wav", "b.wav", "c.wav");
        string trash = Audio.TempFolder();
        // The Trash follows the freedesktop layout under XDG_DATA_HOME, so pointing it at a temp
        // folder keeps the test away from the real Trash.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", trash);
        string a = app.Id("a.wav"), b = app.Id("b.wav");
        app.Call("answer", $"{{\"changes\":{{\"{a}\":\"N\",\"{b}\":\"N\"}}}}");
        // b changes after it was judged, so it stays.
        File.AppendAllText(Path.Combine(app.Music, "b.wav"), "more");

        // The folder sent must match the open folder; when it doesn't, nothing is moved.
        Assert.Equal("Your Music Folder Changed. Nothing Was Moved.",
            app.Call("trashCut", "{\"folder\":\"/elsewhere\"}").GetProperty("error").GetString());
        // Json.Quote turns the folder into a JSON string literal, escaping included.
        var reply = app.Call("trashCut", "{\"folder\":" + Json.Quote(app.Bridge.CurrentFolder!) + "}");
        Assert.Equal(1, reply.GetProperty("moved").GetInt32());
        var failed = reply.GetProperty("failed").EnumerateArray().Single();
        // b was judged and then grew, so it is reported by relative path with a reason and left in
        // place.
        Assert.Equal(("b.wav", "This Song Changed Since You Heard It."), (failed.GetProperty("rel").GetString(), failed.GetProperty("error").GetString()));
        Assert.Equal(a, reply.GetProperty("trashed")[0].GetProperty("id").GetString());

        Assert.False(File.Exists(Path.Combine(app.Music, "a.wav")));
        Assert.True(File.Exists(Path.Combine(trash, "Trash", "files", "a.wav")));
        string info = File.ReadAllText(Path.Combine(trash, "Trash", "info", "a.wav.trashinfo"));
        // The .trashinfo file records the original full path and the deletion date.
        Assert.Contains("Path=" + Path.Combine(app.Music, "a.wav"), info);
        Assert.Contains("DeletionDate=", info);
        Assert.Null(app.Library.GetSong(a));
        Assert.False(app.Store.Answers.ContainsKey(a));
        // A trashed song leaves the library and Answers and is recorded under Trashed.
        Assert.True(app.Store.Trashed.ContainsKey(a));

        // A second file of the same name gets a free name in the Trash.
        string again = Path.Combine(app.Music, "a.wav");
        File.WriteAllText(again, "x");
        RecycleBin.Send(again);
        // The name clash is resolved with a number before the extension: a.wav becomes a.2.wav.
        Assert.True(File.Exists(Path.Combine(trash, "Trash", "files", "a.2.wav")));
        // The file is already gone after the first Send, so a second Send throws.
        Assert.Throws<FileNotFoundException>(() => RecycleBin.Send(again));
    }

    [Fact]
    public void ExportsDecisionsAsCsvAndKeptSongsAsPlaylist()
    {
        // "=cmd.wav" checks that a field starting with "=" is written so a spreadsheet won't read
        // it as a formula.
        var app = new App("01 - Zed - Last.wav", "02 - Abba - First.wav", "=cmd.wav");
        string z = app.Id("01 - Zed - Last.wav"), ab = app.Id("02 - Abba - First.wav"), cmd = app.Id("=cmd.wav");
        app.Call("answer", $"{{\"changes\":{{\"{z}\":\"Y\",\"{ab}\":\"Y\",\"{cmd}\":\"N\"}}}}");

        var csv = app.Store.Csv(app.Library).Split(["\r\n"], StringSplitOptions.None);
        // The CSV begins with a UTF-8 byte-order mark and uses CRLF line ends.
        Assert.Equal("\uFEFFDecision,Title,Artist,Genre,BPM,Length,Path", csv[0]);
        // The "=" title is prefixed with an apostrophe and quoted. Here the Cut row comes first
        // and Abba's Keep row before Zed's.
        Assert.StartsWith("Cut,\"'=cmd\",,,", csv[1]);
        Assert.StartsWith("Keep,First,Abba,,", csv[2]);
        // A 3 s song shows as 0:03, and the last field is the full path.
        Assert.EndsWith(",0:03," + Path.Combine(app.Music, "02 - Abba - First.wav"), csv[2]);
        // Quotes inside a field are doubled and the whole field is wrapped in quotes.
        Assert.Equal("\"He said \"\"hi\"\"\"", Store.CsvField("He said \"hi\""));

        string playlist = Path.Combine(app.Support, "kept.m3u8");
        // SaveOverride is static, so it is cleared in finally or later exports would keep writing
        // here.
        Store.SaveOverride = playlist;
        try
        {
            var reply = app.Call("exportPlaylist");
            Assert.Equal((playlist, 2), (reply.GetProperty("path").GetString(), reply.GetProperty("count").GetInt32()));
        }
        finally { Store.SaveOverride = null; }
        // Only the two Keep songs are listed, Abba before Zed, each as an EXTINF line with the
        // length in seconds and "Artist - Title", then its full path, ending in LF.
        Assert.Equal("#EXTM3U\n#EXTINF:3,Abba - First\n" + Path.Combine(app.Music, "02 - Abba - First.wav")
            + "\n#EXTINF:3,Zed - Last\n" + Path.Combine(app.Music, "01 - Zed - Last.wav") + "\n", File.ReadAllText(playlist));
    }

    [Fact]
    public void DamagedSavedFilesAreSetAside()
    {
        string support = Audio.TempFolder(), music = Audio.TempFolder();
        // startAt holds a string where a number belongs, which makes the file count as damaged.
        File.WriteAllText(Path.Combine(support, "settings.json"), "{\"startAt\":\"soon\",\"autoplay\":false}");
        var store = new Store(support);
        Assert.False(store.Autoplay);
        // The damaged file is renamed aside with a suffix rather than overwritten.
        Assert.Single(Directory.GetFiles(support, "settings.json.damaged-*"));

        // Decisions live in a subfolder of the support folder named by FolderKey of the music
        // folder.
        string folder = Path.Combine(support, Library.FolderKey(music));
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, "decisions.json"), "{not json");
        store.LoadDecisions(music);
        // The flag reports the set-aside, and the load starts from empty answers.
        Assert.True(store.SetAsideDamaged);
        Assert.Empty(store.Answers);
        Assert.Single(Directory.GetFiles(folder, "decisions.json.damaged-*"));

        // A damaged file that can't be set aside blocks saving in its own folder, not in the next.
        string other = Audio.TempFolder(), otherFolder = Path.Combine(support, Library.FolderKey(other));
        Directory.CreateDirectory(otherFolder);
        File.WriteAllText(Path.Combine(otherFolder, "decisions.json"), "{\"answers\":[]}");
        long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // Directories take every damaged-<unix second> name for the next five seconds, so the
        // rename has no free name and SaveError is set.
        for (long second = now; second < now + 5; second++) Directory.CreateDirectory(Path.Combine(otherFolder, $"decisions.json.damaged-{second}"));
        store.LoadDecisions(other);
        Assert.NotNull(store.SaveError);
        // Loading a different folder lifts the block: the answer below is saved to the first
        // folder's decisions.json.
        store.LoadDecisions(music);
        store.ApplyAnswers(new() { ["a"] = "Y" });
        store.Flush();
        Assert.True(File.Exists(Path.Combine(folder, "decisions.json")));
    }
}
