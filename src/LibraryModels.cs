/*
 * Holds the metadata and analysis results for one audio file and converts them to and from a JSON
 * object, plus a small status record for a library scan. Song.Write and Song.Read use the same
 * camelCase property names, so a written song can be read back. Read rejects the entry if any of
 * twelve listed fields fails to read, and the remaining fields are optional. Before writing,
 * non-finite doubles are dropped or replaced, because Utf8JsonWriter refuses NaN and infinities.
 */
using System.IO;
using System.Text;
using System.Text.Json;

namespace Kurator;

/// <summary>
/// One audio file.
/// </summary>
public sealed partial class Song
{
    public string Id = "";
    public string Rel = "";
    public string Title = "";
    public string Artist = "";
    public string Genre = "";
    public double? Bpm;
    public bool BpmDetected;
    public double Length;
    public string Folder = "";
    public long Size;
    public double Mtime;
    public string Ext = "";
    public bool Analyzed;
    public double? Loud;
    public double? Noise;
    public double? Beat;
    public long? Dev;
    public ulong? Ino;
    public int? Kbps;
    public bool? Lossless;
    public int? Bits;
    public int? Hz;

    /// <summary>
    /// A shallow copy is enough because every field is a string, which cannot be changed, or a
    /// value type, so the clone shares nothing mutable with the original.
    /// </summary>
    public Song Clone() => (Song)MemberwiseClone();

    // Optional doubles that aren't finite are treated as missing.
    private static double? Finite(double? v) => v.HasValue && double.IsFinite(v.Value) ? v : null;

    /// <summary>
    /// Writes one JSON object whose keys match the names Read looks up. A missing dev or ino is
    /// left out entirely, while a missing lossless is written as an explicit null.
    /// </summary>
    public void Write(Utf8JsonWriter w)
    {
        w.WriteStartObject();
        w.WriteString("id", Id);
        w.WriteString("rel", Rel);
        w.WriteString("title", Title);
        w.WriteString("artist", Artist);
        w.WriteString("genre", Genre);
        Json.WriteNumber(w, "bpm", Finite(Bpm));
        w.WriteBoolean("bpmDetected", BpmDetected);
        // Length and Mtime cannot be null, so a NaN or an infinity here becomes 0 instead of being
        // left out.
        w.WriteNumber("length", double.IsFinite(Length) ? Length : 0);
        w.WriteString("folder", Folder);
        w.WriteNumber("size", Size);
        w.WriteNumber("mtime", double.IsFinite(Mtime) ? Mtime : 0);
        w.WriteString("ext", Ext);
        w.WriteBoolean("analyzed", Analyzed);
        Json.WriteNumber(w, "loud", Finite(Loud));
        Json.WriteNumber(w, "noise", Finite(Noise));
        Json.WriteNumber(w, "beat", Finite(Beat));
        if (Dev.HasValue) w.WriteNumber("dev", Dev.Value);
        if (Ino.HasValue) w.WriteNumber("ino", Ino.Value);
        Json.WriteNumber(w, "kbps", Kbps);
        if (Lossless.HasValue) w.WriteBoolean("lossless", Lossless.Value);
        else w.WriteNull("lossless");
        Json.WriteNumber(w, "bits", Bits);
        Json.WriteNumber(w, "hz", Hz);
        w.WriteEndObject();
    }

    public string ToJson()
    {
        // The inner using block disposes the writer, which flushes it, before ToArray runs;
        // reading the stream earlier could return an incomplete object.
        using var stream = new MemoryStream();
        using (var writer = new Utf8JsonWriter(stream))
            Write(writer);
        return Encoding.UTF8.GetString(stream.ToArray());
    }

    // Reads one song entry; returns null when it isn't an object or a required field is missing.
    public static Song? Read(JsonElement e)
    {
        if (e.ValueKind != JsonValueKind.Object) return null;
        Song s = new();
        // The || chain stops at the first field that fails. The partly filled song is then thrown
        // away, so a reader never sees a half-read entry.
        if (!Json.TryString(e, "id", out s.Id) ||
            !Json.TryString(e, "rel", out s.Rel) ||
            !Json.TryString(e, "title", out s.Title) ||
            !Json.TryString(e, "artist", out s.Artist) ||
            !Json.TryString(e, "genre", out s.Genre) ||
            !Json.TryBool(e, "bpmDetected", out s.BpmDetected) ||
            !Json.TryDouble(e, "length", out s.Length) ||
            !Json.TryString(e, "folder", out s.Folder) ||
            !Json.TryLong(e, "size", out s.Size) ||
            !Json.TryDouble(e, "mtime", out s.Mtime) ||
            !Json.TryString(e, "ext", out s.Ext) ||
            !Json.TryBool(e, "analyzed", out s.Analyzed))
            return null;
        // These fields are read only after every required field has passed, and each may come back
        // null.
        s.Bpm = Json.OptDouble(e, "bpm");
        s.Loud = Json.OptDouble(e, "loud");
        s.Noise = Json.OptDouble(e, "noise");
        s.Beat = Json.OptDouble(e, "beat");
        s.Dev = Json.OptLong(e, "dev");
        s.Ino = Json.OptULong(e, "ino");
        s.Kbps = Json.OptInt(e, "kbps");
        s.Lossless = Json.OptBool(e, "lossless");
        s.Bits = Json.OptInt(e, "bits");
        s.Hz = Json.OptInt(e, "hz");
        return s;
    }
}

/// <summary>What the library is doing right now.</summary>
public sealed class ScanProgress
{
    /// <summary>
    /// Starts as "idle"; SelfTest waits until this reads "done".
    /// </summary>
    public string Phase = "idle";
    public int Found;
    public int Analyzed;
    public int Total;
    public int Skipped;
    public List<string> SkippedPaths = [];
    public bool FolderMissing;

    /// <summary>
    /// Writes the counters and the skipped paths as a JSON array, each exactly as held.
    /// </summary>
    public void Write(Utf8JsonWriter w)
    {
        w.WriteStartObject();
        w.WriteString("phase", Phase);
        w.WriteNumber("found", Found);
        w.WriteNumber("analyzed", Analyzed);
        w.WriteNumber("total", Total);
        w.WriteNumber("skipped", Skipped);
        w.WriteStartArray("skippedPaths");
        foreach (string p in SkippedPaths) w.WriteStringValue(p);
        w.WriteEndArray();
        w.WriteBoolean("folderMissing", FolderMissing);
        w.WriteEndObject();
    }
}
