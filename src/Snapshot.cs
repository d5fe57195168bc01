using System.Globalization;
using System.Text.Json;

namespace Kurator;

/// <summary>A single listen-log entry.</summary>
public sealed class ListenEntry
{
    public string Id = "";
    public double? Seconds;
    public double At;
    public string Verdict = "";

    public void Write(Utf8JsonWriter w)
    {
        // A null or non-finite Seconds is left out; a non-finite At is written as 0.
        w.WriteStartObject();
        w.WriteString("id", Id);
        if (Seconds is { } listened && double.IsFinite(listened))
            w.WriteNumber("s", listened);
        w.WriteNumber("t", double.IsFinite(At) ? At : 0);
        w.WriteString("v", Verdict);
        w.WriteEndObject();
    }
}

/// <summary>A song in the trash, with the answer given about it.</summary>
public sealed class TrashedSong
{
    public Song Song = new();
    public string Answer = "N";
    public double TrashedAt;

    /// <summary>
    /// The song's keys and the two extra ones are gathered first, then written together in
    /// sorted order.
    /// </summary>
    public void Write(Utf8JsonWriter w)
    {
        // The song is round-tripped through its own JSON so that all of its keys, including ones
        // this class doesn't know, are carried over.
        var song = JsonDocument.Parse(Song.ToJson()).RootElement;
        var entries = new SortedDictionary<string, JsonElement>(StringComparer.Ordinal);
        foreach (var p in song.EnumerateObject())
            entries[p.Name] = p.Value;
        // These two assignments come after the song's keys, so they replace any "answer" or
        // "trashedAt" the song itself wrote.
        entries["answer"] = JsonDocument.Parse(Json.Quote(Answer)).RootElement;
        // "R" keeps the double exact on re-reading, and the invariant culture keeps '.' as the
        // decimal separator.
        entries["trashedAt"] = JsonDocument.Parse(TrashedAt.ToString("R", CultureInfo.InvariantCulture)).RootElement;

        w.WriteStartObject();
        foreach (var (key, value) in entries)
        {
            w.WritePropertyName(key);
            value.WriteTo(w);
        }
        w.WriteEndObject();
    }

    public static TrashedSong? Read(JsonElement e)
    {
        if (e.ValueKind != JsonValueKind.Object)
            return null;
        // A readable song and a numeric trashedAt are both required. A missing answer falls back
        // to "N".
        if (Song.Read(e) is not { } song || !Json.TryDouble(e, "trashedAt", out var at))
            return null;
        return new TrashedSong
        {
            Song = song,
            Answer = Json.TryString(e, "answer", out var answer) ? answer : "N",
            TrashedAt = at,
        };
    }
}
