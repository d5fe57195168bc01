using NAudio.Wave;
using System;
using System.Buffers.Binary;
using System.IO;
using System.Text;

namespace Kurator;

/// <summary>
/// Analyzes one file, streaming the whole file through to end of file into a feature sink.
/// </summary>
public static class Decoder
{
    /// <summary>
    /// A file deleted while it was being read comes back as Cancelled, even when decoding itself
    /// succeeded.
    /// </summary>
    public static AnalysisOutcome Analyze(string path, Func<bool> isCancelled)
    {
        var outcome = Decode(path, isCancelled);
        // A path that vanished while it was being read counts as a cancellation, not a failure.
        return File.Exists(path) ? outcome : AnalysisOutcome.Cancelled;
    }

    private static AnalysisOutcome Decode(string path, Func<bool> isCancelled)
    {
        var sink = new FeatureSink();
        switch (Read(path, sink, isCancelled))
        {
            case Status.Ok:
                var result = sink.Finish();
                // A read that completed can still fail here if the sink yields no result.
                return result == null ? AnalysisOutcome.Failed : AnalysisOutcome.Done(result);
            case Status.Cancelled:
                return AnalysisOutcome.Cancelled;
            default:
                return AnalysisOutcome.Failed;
        }
    }

    private enum Status { Ok, Failed, Cancelled }

    private static Status Read(string path, FeatureSink sink, Func<bool> isCancelled)
    {
        ISampleProvider? reader = null;
        IDisposable? disposable = null;
        int channels;
        double[]? weights = null;
        try
        {
            // Our own reader first, for WAV/AIFF/CAF. Anything it does not claim - FLAC, MP3,
            // AAC - goes to MediaFoundation.
            PcmReader? pcm = null;
            // Open returns null for containers it does not claim, and any exception it throws also
            // falls through to MediaFoundation.
            try { pcm = PcmReader.Open(path); } catch { pcm = null; }
            if (pcm != null)
            {
                disposable = pcm;
                channels = pcm.Channels;
                // Only 1 to 8 channels are analyzed. Mono and stereo get no weights.
                if (channels > 8 || channels < 1) { pcm.Dispose(); return Status.Failed; }
                // Without a channel mask the default weights for the channel count apply.
                if (channels > 2)
                    weights = (pcm.ChannelMask is uint mask ? Analyzer.WeightsFromMask(mask, channels) : null)
                              ?? Analyzer.DefaultWeights(channels);
                reader = pcm;
            }
            else
            {
                // MediaFoundation is Windows-only.
                if (!OperatingSystem.IsWindows()) return Status.Failed;
                // Float output is requested so that ToSampleProvider hands back samples without
                // another conversion.
                var media = new MediaFoundationReader(path, new MediaFoundationReader.MediaFoundationReaderSettings { RequestFloatOutput = true });
                disposable = media;
                channels = media.WaveFormat.Channels;
                if (channels > 8 || channels < 1) { media.Dispose(); return Status.Failed; }
                if (channels > 2)
                    weights = Analyzer.WeightsFromMask(WaveFormats.ChannelMask(media.WaveFormat), channels) ?? Analyzer.DefaultWeights(channels);
                reader = media.ToSampleProvider();
            }

            // The analysis runs at 44.1 kHz.
            if (reader.WaveFormat.SampleRate != 44100)
                reader = new SincResampler(reader, 44100);
        }
        catch
        {
            // The opened file is released even when resampler setup throws after it was opened.
            disposable?.Dispose();
            return Status.Failed;
        }

        // Only the underlying reader holds a file; the resampler wrapped around it has nothing to
        // dispose.
        using (disposable)
        {
            sink.SetChannels(channels, weights);
            // The buffer holds 8192 whole frames, so reads stay frame-aligned. For 6 channels that
            // is 49152 floats.
            var buffer = new float[8192 * channels];
            while (true)
            {
                // Cancellation is checked once per buffer, roughly every 0.19 s of 44.1 kHz audio.
                if (isCancelled()) return Status.Cancelled;
                int read;
                try { read = reader.Read(buffer, 0, buffer.Length); }
                // A codec that dies partway still hands over the part it decoded; treat that
                // as the end of the file, and only a file that gave less than a second as a failure.
                catch { return sink.Samples >= 44100 ? Status.Ok : Status.Failed; }
                if (read <= 0) break;
                // A trailing partial frame is dropped.
                int frames = read / channels;
                if (frames == 0) break;
                sink.Consume(buffer.AsSpan(0, frames * channels), frames);
            }
            return sink.Samples > 0 ? Status.Ok : Status.Failed;
        }
    }

    /// <summary>
    /// The file's format and length, read from the header of a natively supported PCM file.
    /// </summary>
    public readonly record struct PcmInfo(int SampleRate, int Channels, int Bits, double Seconds);

    public static PcmInfo? ReadPcmInfo(string path)
    {
        try
        {
            using var pcm = PcmReader.Open(path);
            if (pcm == null) return null;
            // For example, 441000 frames at 44100 Hz gives 10 s.
            double seconds = pcm.SampleRate > 0 ? (double)pcm.Frames / pcm.SampleRate : 0;
            return new PcmInfo(pcm.SampleRate, pcm.Channels, pcm.Bits, seconds);
        }
        catch { return null; }
    }

    public readonly record struct MediaInfo(int SampleRate, int Channels, double Seconds);

    /// <summary>
    /// What MediaFoundation reports - rate, channels and length as its source reads them,
    /// with no resampling.
    /// </summary>
    public static MediaInfo? ReadMediaInfo(string path)
    {
        if (!OperatingSystem.IsWindows()) return null;
        try
        {
            // Only the format and total time are read here; nothing is decoded.
            using var reader = new MediaFoundationReader(path);
            return new MediaInfo(reader.WaveFormat.SampleRate, reader.WaveFormat.Channels,
                                 reader.TotalTime.TotalSeconds);
        }
        catch { return null; }
    }
}
