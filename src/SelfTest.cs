/*
 * Runs an unattended end-to-end check as a chain of timers and bridge callbacks on the main
 * thread, then writes one JSON report and calls quit. The chain goes like this: poll until the
 * page has loaded and the scan is done, read the song state, fetch waveforms for the first five
 * songs, and play one song muted for three seconds. It then pauses the song, runs a script in the
 * page, and, if a save override is set, exports a playlist. Each step writes into the shared
 * report and appends to the caller's errors list. A 200-second watchdog can call Fail at any time,
 * and the finished flag makes the report get written only once.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Kurator;

/// <summary>
/// An automated check of the running app: wait for the library scan, fetch the waves,
/// play for three seconds, check the page, write one report. Nothing plays out loud.
/// </summary>
public sealed class SelfTest
{
    /// <summary>
    /// A waveform counts as present only if it is exactly this many bytes, whether it comes from
    /// library.Wave or from the base64 text in the waves reply.
    /// </summary>
    private const int WaveBytes = 1200;

    private readonly string output;
    private readonly Bridge bridge;
    private readonly Library library;
    private readonly Player player;
    private readonly Action quit;
    private readonly List<string> errors;
    /// <summary>
    /// Set when the test is built; the 120-second limit and the reported elapsed time both count
    /// from here.
    /// </summary>
    private readonly double started = MainThread.Now;
    /// <summary>
    /// Set by Finish. Later timer callbacks see it and return, so a late step can't add to a report
    /// that has already been written.
    /// </summary>
    private bool finished;

    /// <summary>
    /// Defaults are set up front so these keys appear in the report even when a step ends early.
    /// </summary>
    private readonly JsonObject report = new()
    {
        ["songs"] = 0,
        ["analyzed"] = 0,
        ["withWave"] = 0,
        ["withLoud"] = 0,
        ["withBpm"] = 0,
        ["playOk"] = false,
        ["timeAdvanced"] = false,
        ["ui"] = null,
    };

    public SelfTest(Bridge bridge, Library library, Player player, string output, List<string> errors, Action quit)
    {
        this.bridge = bridge;
        this.library = library;
        this.player = player;
        this.output = output;
        this.errors = errors;
        this.quit = quit;
    }

    public void Start()
    {
        // Muting first keeps the playback check silent.
        player.IsMuted = true;
        if (bridge.CurrentFolder == null)
            errors.Add("No music folder is open. Pass --folder <path>.");
        // Watchdog: if the chain hasn't finished after 200 seconds, Fail records this and writes
        // the report; if it has finished, Fail does nothing.
        MainThread.After(200, () => Fail("The self test didn't finish within 200 seconds."));
        WaitForAnalysis();
    }

    private void WaitForAnalysis()
    {
        if (finished) return;
        ScanProgress progress = library.Progress;
        // Goes on either when the page has loaded and the scan is done, or when the page has
        // loaded and no folder is open, since nothing will be scanned then.
        if (bridge.PageLoaded && (progress.Phase == "done" || bridge.CurrentFolder == null))
        {
            CheckState();
            return;
        }
        // After 120 seconds it records the phase and checks whatever state exists. Otherwise it
        // polls again every half second, which is about 240 polls at most.
        if (MainThread.Now - started >= 120)
        {
            errors.Add($"Analysis didn't finish within 120 seconds (phase {progress.Phase}).");
            CheckState();
            return;
        }
        MainThread.After(0.5, WaitForAnalysis);
    }

    /// <summary>
    /// Parses a fresh "{}" on each use and serves as an empty request body.
    /// </summary>
    private static JsonElement Empty => JsonDocument.Parse("{}").RootElement;

    private void CheckState()
    {
        bridge.Handle("state", Empty, json =>
        {
            // If the reply can't be read, the wave and playback checks are skipped and the chain
            // jumps straight to the page check.
            if (Parse(json) is not JsonObject state || state["songs"] is not JsonArray songsArray)
            {
                errors.Add("The state reply wasn't readable.");
                AskPage();
                return;
            }
            List<JsonObject> songs = songsArray.OfType<JsonObject>().ToList();
            List<string> ids = songs.Select(s => (string?)s["id"]).Where(id => id != null)
                .Select(id => id!).ToList();
            report["songs"] = songs.Count;
            report["analyzed"] = songs.Count(IsAnalyzed);
            report["withLoud"] = songs.Count(s => Number(s["loud"]));
            report["withBpm"] = songs.Count(s => Number(s["bpm"]));
            // Asks the library directly rather than going through the bridge, so this counts
            // stored waves, not delivered ones.
            report["withWave"] = ids.Count(id => library.Wave(id)?.Length == WaveBytes);
            // Songs that are analyzed and have a numeric loud value are the ones expected to have
            // a waveform. They are used both to choose the song to play and to judge missing
            // waves.
            HashSet<string> decoded = songs
                .Where(static s => IsAnalyzed(s) && Number(s["loud"]))
                .Select(static s => (string?)s["id"]).Where(static id => id != null)
                .Select(static id => id!)
                .ToHashSet();
            // Prefers the first such song for playback, falls back to the first id of any kind,
            // and is null only when no song has an id.
            string? first = ids.FirstOrDefault(decoded.Contains) ?? ids.FirstOrDefault();
            CheckWaves(ids.Take(5).ToList(), decoded, first);
        });
    }

    private void CheckWaves(List<string> ids, HashSet<string> decoded, string? first)
    {
        // The request is written as text and then parsed, because Handle takes a JsonElement.
        JsonElement request = JsonDocument.Parse(Json.ToText(w =>
        {
            w.WriteStartObject();
            w.WriteStartArray("ids");
            foreach (string id in ids) w.WriteStringValue(id);
            w.WriteEndArray();
            w.WriteEndObject();
        }, indented: false)).RootElement;
        bridge.Handle("waves", request, json =>
        {
            // A reply that isn't an object is treated as empty, so every requested id counts as
            // lacking a wave.
            JsonObject waves = (Parse(json) as JsonObject) ?? [];
            List<string> good = ids.Where(id =>
                waves[id] is JsonValue value && value.TryGetValue(out string? text) &&
                TryBytes(text, WaveBytes)).ToList();
            report["wavesFetched"] = good.Count;
            // A missing wave is an error only for songs in the expected set; the others only lower
            // wavesFetched.
            List<string> bad = ids.Where(id => decoded.Contains(id) && !good.Contains(id)).ToList();
            if (bad.Count > 0)
                errors.Add($"{bad.Count} of the first {ids.Count} analyzed songs had no waveform.");
            CheckPlayback(first);
        });
    }

    private void CheckPlayback(string? id)
    {
        if (id == null)
        {
            errors.Add("There were no songs to play.");
            AskPage();
            return;
        }
        // Starts playback at 0.3. The later check treats this as a fraction of the song's length.
        JsonElement request = JsonDocument.Parse("{\"id\":" + Json.Quote(id) + ",\"at\":0.3}").RootElement;
        bridge.Handle("play", request, json =>
        {
            JsonObject reply = (Parse(json) as JsonObject) ?? [];
            // Playback counts as successful only if ok is true and the reply has no superseded
            // key.
            bool ok = reply["ok"] is JsonValue value && value.TryGetValue(out bool good) && good &&
                reply["superseded"] == null;
            report["playOk"] = ok;
            if (!ok) errors.Add("Play failed: " + (reply["error"]?.GetValue<string>() ?? "No reply."));
            MainThread.After(3, () =>
            {
                if (finished) return;
                TimeEvent? time = bridge.LastTime;
                if (time != null)
                    report["lastTime"] = new JsonObject
                    {
                        ["id"] = time.Id,
                        ["t"] = time.Seconds,
                        ["d"] = time.Length,
                        ["playing"] = time.Playing,
                    };
                // For example, with a 200-second song the start is 60. So moved needs the same id
                // and a reported time above 60.5 seconds.
                double start = 0.3 * (time?.Length ?? 0);
                bool moved = ok && time?.Id == id && (time?.Seconds ?? 0) - start > 0.5;
                report["timeAdvanced"] = moved;
                if (ok && !moved) errors.Add("Playback time didn't move in 3 seconds.");
                // Pauses and then goes on to the page check whatever the result.
                bridge.Handle("pause", Empty, _ => AskPage());
            });
        });
    }

    private void AskPage()
    {
        if (finished) return;
        // Shared between the 15-second timeout and the script callback. Whichever runs first sets
        // it, and the other then does nothing.
        bool answered = false;
        MainThread.After(15, () =>
        {
            if (answered) return;
            answered = true;
            errors.Add("The page didn't answer within 15 seconds.");
            Finish();
        });
        // The script asks for the state through the page's message handler and checks that the
        // reply has a songs array. If the page defines window.kuratorSelfTest, it also runs that
        // and keeps its result as a string.
        bridge.Evaluate(@"
        const raw = await window.webkit.messageHandlers.kurator.postMessage({cmd: 'state'});
        let bridgeOk = false;
        try { bridgeOk = Array.isArray(JSON.parse(raw).songs); } catch (error) {}
        let ui = null;
        if (typeof window.kuratorSelfTest === 'function') {
          const result = await window.kuratorSelfTest();
          ui = typeof result === 'string' ? result : JSON.stringify(result);
        }
        return JSON.stringify({bridgeOk, ui});
        ", (value, error) =>
        {
            // Hops back to the main thread before touching answered, the report or errors.
            MainThread.Post(() =>
            {
                if (answered) return;
                answered = true;
                if (error == null)
                {
                    JsonObject reply = (Parse(value!) as JsonObject) ?? [];
                    report["bridgeOk"] = reply["bridgeOk"] is JsonValue v && v.TryGetValue(out bool ok) && ok;
                    // If ui is valid JSON it is stored as a JSON value; otherwise the raw string
                    // is kept.
                    if (reply["ui"] is JsonValue text && text.TryGetValue(out string? raw))
                        report["ui"] = Parse(raw) ?? JsonValue.Create(raw);
                    else errors.Add("window.kuratorSelfTest isn't defined.");
                }
                else errors.Add("The page check failed: " + error);
                // The playlist check runs even when the page check failed.
                CheckPlaylist();
            });
        });
    }

    private void CheckPlaylist()
    {
        if (finished) return;
        // The export is checked only when a save path override is set; without one the test
        // finishes here.
        string? target = Store.SaveOverride;
        if (target == null)
        {
            Finish();
            return;
        }
        bridge.Handle("exportPlaylist", Empty, json =>
        {
            JsonObject? reply = Parse(json) as JsonObject;
            string text = "";
            // If the file can't be read, the text stays empty. The header is then "" and every
            // count is 0.
            try { text = File.ReadAllText(target); } catch { }
            string[] lines = text.Split('\n');
            List<string> songs = lines.Where(l => l.Length > 0 && !l.StartsWith('#')).ToList();
            JsonArray first = [];
            foreach (string l in lines.Take(5)) first.Add(l);
            report["playlist"] = new JsonObject
            {
                ["count"] = reply?["count"] is JsonValue count && count.TryGetValue(out int good) ? good : -1,
                ["header"] = lines.FirstOrDefault() ?? "",
                ["entries"] = lines.Count(l => l.StartsWith("#EXTINF:")),
                ["pathsExist"] = songs.Count(File.Exists),
                ["firstLines"] = first,
            };
            if (reply?["path"]?.GetValue<string>() != target)
                errors.Add("The playlist export didn't reply with the saved path.");
            Finish();
        });
    }

    private void Fail(string message)
    {
        if (finished) return;
        errors.Add(message);
        Finish();
    }

    private void Finish()
    {
        if (finished) return;
        finished = true;
        JsonArray errorsArray = [];
        foreach (string e in errors) errorsArray.Add(e);
        report["errors"] = errorsArray;
        // Rounded to tenths: 12.34 seconds becomes 123.4, then 123, then 12.3.
        report["elapsed"] = Math.Round((MainThread.Now - started) * 10) / 10;
        // Goes through text so the scan status is stored in the report as a parsed JSON node.
        report["progress"] = Parse(Json.ToText(w => library.Progress.Write(w), indented: false));
        Write(output, report);
        quit();
    }

    private static void Write(string output, JsonObject report)
    {
        try
        {
            string? directory = Path.GetDirectoryName(output);
            if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
            using var doc = JsonDocument.Parse(report.ToJsonString());
            // Keys are sorted and indented, and the file is replaced in one atomic write.
            Library.AtomicWrite(output, Json.ToBytes(w => Json.WriteSorted(w, doc.RootElement), indented: true));
        }
        catch (Exception error)
        {
            // Without a report, the exit code and the error output tell the caller.
            Console.Error.WriteLine("Kurator couldn't write the self-test report: " + error.Message);
            // An exit code of 1 signals a failure even though quit still runs afterwards.
            Environment.ExitCode = 1;
        }
    }

    /// <summary>
    /// Returns null both for null input and for text that isn't valid JSON, so callers treat the
    /// two cases alike.
    /// </summary>
    private static JsonNode? Parse(string? json)
    {
        if (json == null) return null;
        try { return JsonNode.Parse(json); }
        catch { return null; }
    }

    private static bool IsAnalyzed(JsonObject s) =>
        s["analyzed"] is JsonValue value && value.TryGetValue(out bool analyzed) && analyzed;

    private static bool Number(JsonNode? node) =>
        node is JsonValue value && value.TryGetValue(out double _);

    /// <summary>
    /// Text that isn't valid base64 counts as a wrong length.
    /// </summary>
    private static bool TryBytes(string text, int length)
    {
        try { return Convert.FromBase64String(text).Length == length; }
        catch { return false; }
    }
}
