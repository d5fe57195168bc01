using System.Text.RegularExpressions;

namespace Kurator;

/// <summary>How a file sounds on paper: sample rate, bit depth, bitrate and whether it is lossless.</summary>
public sealed class Quality
{
    public int? Hz, Bits, Kbps;
    public bool? Lossless;

    public void Apply(Song song)
    {
        song.Hz = Hz;
        song.Bits = Bits;
        song.Kbps = Kbps;
        song.Lossless = Lossless;
    }
}

/// <summary>What a file's tags say. Text is "" and Bpm null when a tag is absent; Length 0 when unknown.</summary>
public sealed class Tags
{
    public string Title = "", Artist = "", Genre = "";
    public double? Bpm;
    public double Length;
    public Quality Quality = new();
}

/// <summary>
/// Reads tags and audio quality. WAV, AIFF and CAF headers are read by PcmReader, MediaFoundation
/// reports other formats on Windows, and TagLibSharp reads the tags. A file that can't be read
/// gives empty tags, never a throw: a throw inside the scan's Parallel.For would end the scan.
/// </summary>
public static class TagReader
{
    private static readonly HashSet<string> LosslessCodecs = new(StringComparer.OrdinalIgnoreCase) { "flac", "alac", "wav", "aif", "aiff", "aifc", "caf" };

    public static Tags Read(string path, long size)
    {
        var tags = new Tags();
        TagLib.File? file = null;
        try
        {
            file = TagLib.File.Create(path);
            var tag = file.Tag;
            tags.Title = (tag.Title ?? "").Trim();
            tags.Artist = (tag.FirstPerformer ?? tag.FirstAlbumArtist ?? "").Trim();
            tags.Genre = (tag.FirstGenre ?? "").Trim();
            if (tag.BeatsPerMinute > 0) tags.Bpm = tag.BeatsPerMinute;
        }
        catch { }
        using (file)
            tags.Quality = ReadQuality(path, size, file?.Properties, out tags.Length);
        return tags;
    }

    public static Quality ReadQuality(string path, long size) => ReadQuality(path, size, null, out _);

    /// <summary>Properties are those TagLibSharp already read, or null to read them here when needed.</summary>
    private static Quality ReadQuality(string path, long size, TagLib.Properties? properties, out double length)
    {
        var quality = new Quality();
        length = 0;
        try
        {
            if (Decoder.ReadPcmInfo(path) is { } pcm)
            {
                length = pcm.Seconds;
                quality.Hz = pcm.SampleRate;
                quality.Bits = pcm.Bits;
                quality.Kbps = (int)Math.Round(pcm.SampleRate * (double)pcm.Channels * pcm.Bits / 1000);
                quality.Lossless = true;
                return quality;
            }
            if (Decoder.ReadMediaInfo(path) is { } media)
            {
                length = media.Seconds;
                quality.Hz = media.SampleRate;
            }
            TagLib.File? file = null;
            try
            {
                if (properties is null) { file = TagLib.File.Create(path); properties = file.Properties; }
                if (length <= 0) length = properties.Duration.TotalSeconds;
                if (properties.AudioBitrate > 0) quality.Kbps = properties.AudioBitrate;
                quality.Hz ??= properties.AudioSampleRate > 0 ? properties.AudioSampleRate : null;
                if (properties.BitsPerSample > 0) quality.Bits = properties.BitsPerSample;
            }
            catch { }
            finally { file?.Dispose(); }
            // Without a stated bitrate, the file's size over its length gives one.
            quality.Kbps ??= length > 0 && size > 0 ? (int)Math.Round(size * 8 / length / 1000) : null;
            quality.Lossless = LosslessCodecs.Contains(Path.GetExtension(path).TrimStart('.'));
        }
        catch { }
        return quality;
    }

    private static readonly Regex Spaces = new(@"\s+");
    private static readonly Regex TrackNumber = new(@"^\s*\d{1,3}(?:-\d{1,3})?(?:\s*[-.]\s*|\s+)");

    /// <summary>A piece of a file name as display text: "My_Song  Title " becomes "My Song Title".</summary>
    public static string Clean(string text) => Spaces.Replace(text.Replace('_', ' '), " ").Trim();

    /// <summary>Drops a leading track number such as "01 - ", "07. " or "1-02 ".</summary>
    public static string StripTrackNumber(string text)
    {
        var match = TrackNumber.Match(text);
        return match.Success && match.Length < text.Length ? text[match.Length..] : text;
    }
}
