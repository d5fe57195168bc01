/*
 * Converts a float sample provider to another rate with NAudio's WDL resampler in pull mode: each
 * Read asks the resampler how many input frames it needs, fills them from the source and draws the
 * output. Two flags record that the source has returned nothing and that the final short batch has
 * been passed on, after which every call returns 0.
 */
using NAudio.Dsp;
using NAudio.Wave;

namespace Kurator;

/// <summary>
/// Sinc resampling for the analysis path, pulling from a sample provider and stopping
/// once the source has run dry.
/// </summary>
public sealed class SincResampler : ISampleProvider
{
    private readonly ISampleProvider source;
    private readonly int channels;
    private readonly WdlResampler resampler = new();
    private bool sourceDone;
    private bool flushed;

    public SincResampler(ISampleProvider source, int outputRate)
    {
        this.source = source;
        channels = source.WaveFormat.Channels;
        resampler.SetMode(false, 0, true, 128, 64); // sinc interpolation
        resampler.SetFeedMode(false);               // pull
        resampler.SetRates(source.WaveFormat.SampleRate, outputRate);
        WaveFormat = WaveFormat.CreateIeeeFloatWaveFormat(outputRate, channels);
    }

    public WaveFormat WaveFormat { get; }

    public int Read(float[] buffer, int offset, int count)
    {
        if (flushed) return 0;
        // Output is asked for in whole frames; a count below the channel count yields 0.
        int framesOut = count / channels;
        if (framesOut <= 0) return 0;

        int want = resampler.ResamplePrepare(framesOut, channels, out float[] inbuf, out int inOffset);
        int got = 0;
        while (got < want && !sourceDone)
        {
            int n = source.Read(inbuf, inOffset + got * channels, (want - got) * channels);
            if (n <= 0) { sourceDone = true; break; }
            got += n / channels;
        }
        // A batch shorter than requested is the last the resampler gets; later calls stop at the
        // flushed check.
        if (got < want) flushed = true;
        // ResampleOut returns frames, multiplied here to the float count ISampleProvider reports.
        return resampler.ResampleOut(buffer, offset, got, framesOut, channels) * channels;
    }
}
