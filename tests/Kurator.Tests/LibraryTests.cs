/*
 * Covers Library and TagReader: scanning a folder of generated WAVs, reading tags or falling back
 * to the file name, the analysis results, reusing the cached analysis on a second open, dropping
 * deleted files on rescan, and how file names become display text.
 */
namespace Kurator.Tests;

public class LibraryTests
{
    /// <summary>
    /// Library scans in the background, so each test polls Progress.Phase until it reads "done",
    /// allowing up to 120 seconds.
    /// </summary>
    private static Library OpenAndWait(string support, string folder)
    {
        var library = new Library(support);
        library.Open(folder);
        Audio.WaitFor(() => library.Progress.Phase == "done", 120);
        return library;
    }

    [Fact]
    public void ScansTagsAnalysesAndReusesTheCache()
    {
        string music = Audio.TempFolder(), support = Audio.TempFolder();
        Audio.Wav(Path.Combine(music, "01 - Alpha Band - First Song.wav"), 12);
        string tagged = Path.Combine(music, "Second.wav");
        Audio.Wav(tagged, 12, hz: 330);
        using (var file = TagLib.File.Create(tagged))
        {
            var tag = file.GetTag(TagLib.TagTypes.Id3v2, true);
            tag.Title = "Tagged Title"; tag.Performers = ["Tagged Artist"]; tag.Genres = ["House"]; tag.BeatsPerMinute = 128;
            file.Save();
        }
        Audio.Wav(Path.Combine(music, "tiny.wav"), 0.5);   // under 100 KB: ignored
        // A text file over 100 KB, so its size alone can't keep it out of the two songs counted
        // below.
        File.WriteAllText(Path.Combine(music, "notes.txt"), new string('x', 200_000));

        var library = OpenAndWait(support, music);
        var songs = library.Snapshot().songs;
        Assert.Equal(2, songs.Count);
        // With no tags, artist and title come from the file name once the leading "01 - " is
        // removed.
        var first = songs.Single(s => s.Rel == "01 - Alpha Band - First Song.wav");
        Assert.Equal(("Alpha Band", "First Song"), (first.Artist, first.Title));
        Assert.Equal(12, first.Length, 1);
        Assert.Equal((44100, 16, true), (first.Hz, first.Bits, first.Lossless));
        // 44100 Hz × 16 bits × 2 channels = 1,411,200 bit/s, reported as 1411 kbps.
        Assert.Equal(1411, first.Kbps);
        Assert.True(first.Analyzed && first.Loud is < 0 and > -40 && first.BpmDetected);
        // The clicks fall every 22050 frames, which is 120 bpm, so detection must land within 2
        // bpm of it.
        Assert.InRange(first.Bpm!.Value, 118, 122);
        var second = songs.Single(s => s.Rel == "Second.wav");
        Assert.Equal(("Tagged Title", "Tagged Artist", "House", 128.0), (second.Title, second.Artist, second.Genre, second.Bpm));
        // The BPM came from the tag, so it isn't marked as detected.
        Assert.False(second.BpmDetected);
        // Both songs are 12 s long, and both waves have 1200 values.
        Assert.All(songs, s => Assert.Equal(1200, library.Wave(s.Id)!.Length));

        // A restart reads library.json and the waves instead of analysing again.
        string waveFile = Directory.GetFiles(support, first.Id + ".bin", SearchOption.AllDirectories).Single();
        var written = File.GetLastWriteTimeUtc(waveFile);
        // Waiting over a second means any rewrite during the second open would show a later write
        // time, even on a file system that keeps whole seconds.
        Thread.Sleep(1100);
        var again = OpenAndWait(support, music);
        Assert.All(again.Snapshot().songs, s => Assert.True(s.Analyzed));
        Assert.Equal(written, File.GetLastWriteTimeUtc(waveFile));
        Assert.Equal(first.Loud, again.GetSong(first.Id)!.Loud);
    }

    [Fact]
    public void RescanDropsRemovedSongs()
    {
        string music = Audio.TempFolder(), support = Audio.TempFolder();
        Audio.Wav(Path.Combine(music, "a.wav"), 6);
        Audio.Wav(Path.Combine(music, "b.wav"), 6);
        var library = OpenAndWait(support, music);
        var removed = new List<string>();
        library.OnRemoved = ids => removed.AddRange(ids);
        File.Delete(Path.Combine(music, "b.wav"));
        library.Rescan();
        Audio.WaitFor(() => library.Progress.Phase == "done" && removed.Count > 0);
        // The removed id is the ShortHash of the song's path relative to the music folder.
        Assert.Equal([Library.ShortHash("b.wav")], removed);
        Assert.Single(library.AllSongs());
        // The cached wave goes with the song.
        Assert.Null(library.Wave(Library.ShortHash("b.wav")));
        // An id that isn't the 16-hex form can't name a file.
        Assert.Null(library.Wave("../../etc"));
    }

    [Fact]
    public void FileNamesBecomeDisplayText()
    {
        // Underscores become spaces, runs of spaces collapse to one, and the ends are trimmed.
        Assert.Equal("My Song Title", TagReader.Clean("  My_Song   Title "));
        Assert.Equal("Alpha Band - First Song", TagReader.StripTrackNumber("01 - Alpha Band - First Song"));
        Assert.Equal("Title", TagReader.StripTrackNumber("07. Title"));
        Assert.Equal("Title", TagReader.StripTrackNumber("1-02 Title"));
        // A leading number with no separator after it, like a year, is left in place.
        Assert.Equal("1999 Anthem", TagReader.StripTrackNumber("1999 Anthem"));
        // A name that is only a number is kept whole rather than stripped to nothing.
        Assert.Equal("12", TagReader.StripTrackNumber("12"));
    }

    [Fact]
    public void UnreadableFilesGiveEmptyTags()
    {
        string dir = Audio.TempFolder(), junk = Path.Combine(dir, "junk.mp3");
        // 150,000 zero bytes: over the size used for real songs, yet with nothing TagLib can read,
        // so Read returns empty fields instead of throwing.
        File.WriteAllBytes(junk, new byte[150_000]);
        var tags = TagReader.Read(junk, 150_000);
        Assert.Equal(("", "", "", null), (tags.Title, tags.Artist, tags.Genre, tags.Bpm));
        // A path that doesn't exist gives a zero length and no sample rate.
        tags = TagReader.Read(Path.Combine(dir, "missing.wav"), 0);
        Assert.Equal(0, tags.Length);
        Assert.Null(tags.Quality.Hz);
    }
}
