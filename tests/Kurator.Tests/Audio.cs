/*
 * Writes the inputs the tests need: a WAV file of a steady sine tone with a short decaying noise
 * burst on every beat, a new empty folder with a random name under the system temp path, and a
 * polling wait that throws once its deadline passes.
 */
using System.Text;

namespace Kurator.Tests;

/// <summary>Writes test songs and folders.</summary>
internal static class Audio
{
    /// <summary>A 16-bit stereo 44.1 kHz WAV: a tone with a loud click on every beat.</summary>
    public static void Wav(string path, double seconds, double hz = 440, double bpm = 120)
    {
        const int rate = 44100;
        // Frames per beat: at the default 120 bpm that is 44100 × 60 / 120 = 22050 frames, so a
        // click falls every half second.
        int frames = (int)(seconds * rate), beat = (int)(rate * 60 / bpm);
        // A fixed seed makes the noise, and so the file's bytes, the same on every run.
        var random = new Random(1);
        using var w = new BinaryWriter(File.Create(path));
        // Standard RIFF/WAVE header: the RIFF size is the 36 header bytes after it plus the data,
        // and each stereo 16-bit frame takes 4 bytes.
        w.Write(Encoding.ASCII.GetBytes("RIFF")); w.Write(36 + frames * 4); w.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
        w.Write(16); w.Write((short)1); w.Write((short)2); w.Write(rate); w.Write(rate * 4); w.Write((short)4); w.Write((short)16);
        w.Write(Encoding.ASCII.GetBytes("data")); w.Write(frames * 4);
        for (int i = 0; i < frames; i++)
        {
            double s = 0.2 * Math.Sin(2 * Math.PI * hz * i / rate);
            // The burst lasts rate / 30 = 1470 frames (about 33 ms) and fades linearly from full
            // noise at the beat to nothing.
            if (i % beat < rate / 30) s += 0.6 * (random.NextDouble() * 2 - 1) * (1 - (double)(i % beat) / (rate / 30));
            // The sum is clamped to [-1, 1] before scaling, so tone plus click can't wrap around
            // the short range.
            short v = (short)(Math.Max(-1, Math.Min(1, s)) * 32000);
            w.Write(v); w.Write(v);
        }
    }

    public static string TempFolder()
    {
        var dir = Path.Combine(Path.GetTempPath(), "kurator-test-" + Guid.NewGuid().ToString("N").Substring(0, 8));
        Directory.CreateDirectory(dir);
        return dir;
    }

    public static void WaitFor(Func<bool> done, double seconds = 60)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (!done())
        {
            if (DateTime.UtcNow > until) throw new TimeoutException();
            Thread.Sleep(50);
        }
    }
}
