namespace Kurator;

using System.Runtime.InteropServices;

/// <summary>How one analysis run ended.</summary>
public enum AnalysisStatus { Done, Failed, Cancelled }

/// <summary>
/// What one analysis run produced. `Result` is only meaningful with `Done`.
/// </summary>
public sealed class AnalysisOutcome
    {
    public AnalysisStatus Status;
    public AnalysisResult? Result;

    /// <summary>
    /// Each access builds a new instance.
    /// </summary>
    public static AnalysisOutcome Failed => new() { Status = AnalysisStatus.Failed };
    public static AnalysisOutcome Cancelled => new() { Status = AnalysisStatus.Cancelled };
    public static AnalysisOutcome Done(AnalysisResult r) => new() { Status = AnalysisStatus.Done, Result = r };
    }

/// <summary>
/// The rates the analysis works at and the per-speaker loudness weights of a source.
/// </summary>
public static class Analyzer
    {
    /// <summary>The analysis rate.</summary>
    public const double SampleRate = 11025;

    /// <summary>
    /// The rate the source is decoded at; decimating by four brings it to the analysis rate.
    /// </summary>
    public const double DecodeRate = 44100;

    /// <summary>
    /// Per-speaker loudness weighting (ITU-R BS.1770), one factor per channel. For 5.1 and 7.1
    /// layouts the front speakers receive unity gain, the low-frequency effect channel is left
    /// out and the rear and side speakers are weighted by 1.41; every other layout is unweighted.
    /// </summary>
    public static double[] DefaultWeights(int channels)
        {
        var weights = new double[channels];
        for (var channel = 0; channel < channels; channel++)
            weights[channel] = channels is 6 or 8 ? (channel == 3 ? 0 : channel >= 4 ? 1.41 : 1) : 1;
        return weights;
        }

    /// <summary>
    /// Weights aligned to speaker bits, for formats where <paramref name="mask"/> is present.
    /// The LFE bit 3 gets zero, the rear and side bits 1.41 and all others unity, independent
    /// of the order in which the decoder exposes the channels. Null when the mask does not
    /// name as many speakers as there are channels.
    /// </summary>
    public static double[]? WeightsFromMask(uint mask, int channels)
        {
        var list = new List<double>();
        // Weights come out in ascending bit order, so they line up with channels only when the
        // channels follow that same order.
        for (var bit = 0; bit < 18; bit++)
            if ((mask & (1u << bit)) != 0)
                {
                double weight;
                switch (bit)
                    {
                    case 3: weight = 0; break;
                    case 4 or 5 or 8 or 9 or 10: weight = 1.41; break;
                    default: weight = 1; break;
                    }
                list.Add(weight);
                }

        // For example, a mask naming four speakers for a six-channel source yields null.
        return list.Count == channels ? list.ToArray() : null;
        }
    }

/// <summary>
/// Accumulates analysis features from frames at the decode rate, reaching the analysis
/// <see cref="Analyzer.SampleRate"/> through a 128-tap low-pass and decimation by four.
/// </summary>
public sealed class FeatureSink
    {
    /// <summary>The length of every analysis window.</summary>
    private const int N = 1024;
    /// <summary>
    /// A hop of 256 over 1024 samples gives 75 per cent overlap and 11025 / 256, about 43.07 frames
    /// a second.
    /// </summary>
    private const int Hop = 256;
    /// <summary>
    /// Bins are 11025 / 1024, about 10.77 Hz, wide. The ends are exclusive and each start equals
    /// the previous end, so no bin is counted twice. Low is about 11 to 194 Hz, mid about 205 Hz to
    /// 2.5 kHz, and high about 2.5 to 5.5 kHz.
    /// </summary>
    private const int LowStart = 1, LowEnd = 19;
    private const int MidStart = LowEnd, MidEnd = 233;
    private const int HighStart = MidEnd, HighEnd = 512;
    /// <summary>
    /// Flatness, flux and jumps ignore bins below 6, about 65 Hz. That leaves 506 bands.
    /// </summary>
    private const int BandStart = 6, BandCount = HighEnd - BandStart;
    private const int Factor = 4;

    /// <summary>
    /// The tables hold N / 2 entries because Fft only indexes angles below half a turn.
    /// </summary>
    private static readonly double[] cosTable = BuildTable(true), sinTable = BuildTable(false);
    private static readonly int[] bitReverse = BuildReverse();
    private readonly float[] lowPass;

    public FeatureSink()
        {
        // A 128-tap Blackman-windowed sinc with its cut-off at 5 kHz, below the Nyquist of the
        // analysis rate, ahead of the decimation by four.
        const double cutoff = 5000 / Analyzer.DecodeRate;
        const double centre = (128 - 1) / 2.0;
        var taps = new double[128];
        var sum = 0d;
        for (var sample = 0; sample < 128; sample++)
            {
            var step = sample - centre;
            var ideal = step == 0 ? 2 * cutoff : Math.Sin(2 * Math.PI * cutoff * step) / (Math.PI * step);
            var phase = 2 * Math.PI * sample / (128 - 1);
            taps[sample] = ideal * (0.42 - 0.5 * Math.Cos(phase) + 0.08 * Math.Cos(2 * phase));
            sum += taps[sample];
            }

        lowPass = new float[128];
        for (var sample = 0; sample < 128; sample++)
            lowPass[sample] = (float)(taps[sample] / sum);

        // A Hann window has a mean square of 3/8, so this factor brings it to 1. The window array
        // already exists here, since field initialisers run before the constructor body.
        var scale = Math.Sqrt(8.0 / 3);
        for (var sample = 0; sample < N; sample++)
            window[sample] = (float)(scale * (0.5 - 0.5 * Math.Cos(2 * Math.PI * sample / N)));
        }

    private int channels = 1;
    private float[] loudnessWeights = [1];
    private readonly List<float> wide = [], pending = [];
    private int wideStart;
    private float[] narrow = [];
    private readonly float[] window = new float[N], frame = new float[N];
    private readonly double[] fftRe = new double[N], fftIm = new double[N];
    private readonly float[] power = new float[HighEnd];
    private readonly float[] mag = new float[BandCount], work = new float[BandCount];
    private float[] compressed = new float[BandCount], previous = new float[BandCount], logs = new float[BandCount], previousLogs = new float[BandCount];
    private bool hasPrevious;
    private int pendingStart;
    private float[][] planes = [];
    private Biquad[][] filters = [];
    private float[] filtered = [], energy = [], mono = [];
    private readonly List<float> low = [], mid = [], high = [], flatness = [], flux = [], level = [], jumps = [], pieces = [];
    private const int PieceLength = 4410;
    private double pieceSum;
    private int pieceCount;
    private static double Fps => Analyzer.SampleRate / Hop;

    /// <summary>Samples decoded so far, at the decode rate.</summary>
    public int Samples { get; private set; }
    private int Taps => lowPass.Length;

    /// <summary>Declares a source's layout before any frames arrive.</summary>
    public void SetChannels(int count, double[]? weights = null)
        {
        channels = count;
        // Channels beyond the given weights get 1, and extra weights are ignored.
        var given = weights ?? [];
        loudnessWeights = new float[count];
        for (var channel = 0; channel < count; channel++)
            loudnessWeights[channel] = channel < given.Length ? (float)given[channel] : 1;
        var coefficients = KWeighting(Analyzer.DecodeRate);
        // Two cascaded biquad sections per channel form the ITU-R BS.1770 K-weighting
        // pre-filter. The coefficients depend only on the rate, so they are computed once here,
        // before any samples arrive; each channel keeps its own filter state.
        filters = new Biquad[count][];
        for (var channel = 0; channel < count; channel++)
            filters[channel] = [new Biquad(coefficients, 0), new Biquad(coefficients, 5)];
        planes = new float[count][];
        for (var channel = 0; channel < count; channel++)
            planes[channel] = [];
        }

    /// <summary>
    /// The ITU-R BS.1770 K-weighting pre-filter at the given rate, as two second-order sections sharing one array:
    /// a 4 dB high shelf at 1500 Hz followed by a high-pass at 38 Hz.
    /// </summary>
    private static double[] KWeighting(double fs)
        {
        const double f0 = 1500, gain = 4;
        const double fh = 38, qh = 0.5;
        var theta = 2 * Math.PI * f0 / fs;
        // A is 10^(4/40), about 1.259, so A² is about +4 dB at high frequencies. The alpha below
        // uses Q = 1/√2.
        var a = Math.Pow(10, gain / 40.0);
        var alpha = Math.Sin(theta) / (2 * (1 / Math.Sqrt(2)));
        var cosine = Math.Cos(theta);
        var root = 2 * Math.Sqrt(a) * alpha;
        var pole = a + 1 - (a - 1) * cosine + root;
        // The order is b0, b1, b2, a1, a2, each divided by a0. This is the order the Biquad
        // constructor reads.
        double[] coefficients =
            [
            a * (a + 1 + (a - 1) * cosine + root) / pole, -2 * a * (a - 1 + (a + 1) * cosine) / pole,
            a * (a + 1 + (a - 1) * cosine - root) / pole, 2 * (a - 1 - (a + 1) * cosine) / pole, (a + 1 - (a - 1) * cosine - root) / pole,
            ];
        theta = 2 * Math.PI * fh / fs;
        alpha = Math.Sin(theta) / (2 * qh);
        cosine = Math.Cos(theta);
        pole = 1 + alpha;
        double[] high =
            [
            (1 + cosine) / 2 / pole, -(1 + cosine) / pole, (1 + cosine) / 2 / pole,
            -2 * cosine / pole, (1 - alpha) / pole,
            ];
        var both = new double[10];
        coefficients.CopyTo(both, 0);
        high.CopyTo(both, 5);
        return both;
        }

    /// <summary>
    /// Takes <paramref name="frames"/> frames interleaved from <paramref name="input"/>.
    /// </summary>
    public void Consume(ReadOnlySpan<float> input, int frames)
        {
        if (frames <= 0) return;
        Samples += frames;
        // The scratch buffers only grow and are reused on later calls.
        if (energy.Length < frames)
            {
            energy = new float[frames];
            filtered = new float[frames];
            mono = new float[frames];
            }

        for (var channel = 0; channel < channels; channel++)
            {
            // SetChannels must run before Consume, because planes is empty until then. The input
            // must hold at least frames * channels values, with channel c of a frame at frame *
            // channels + c.
            if (planes[channel].Length < frames) planes[channel] = new float[frames];
            var plane = planes[channel];
            for (int frame = 0, at = channel; frame < frames; frame++, at += channels)
                plane[frame] = input[at];
            }

        // Loudness is measured on the full-rate planes before the downmix.
        MeasureLoudness(frames);

        // Unweighted mean of the channels that carry a loudness weight; a channel weighted 0,
        // such as the LFE, is left out rather than mixed in.
        Array.Clear(mono, 0, frames);
        var playing = 0;
        for (var channel = 0; channel < channels; channel++)
            if (loudnessWeights[channel] > 0)
                {
                var plane = planes[channel];
                for (var frame = 0; frame < frames; frame++)
                    mono[frame] += plane[frame];
                playing++;
                }

        // With no weighted channel, mono stays silent. One channel needs no scaling.
        if (playing > 1)
            {
            var scale = 1f / playing;
            for (var frame = 0; frame < frames; frame++)
                mono[frame] *= scale;
            }

        for (var frame = 0; frame < frames; frame++)
            wide.Add(mono[frame]);
        Decimate();

        // Any leftover samples shorter than a full window wait for the next call.
        while (pending.Count - pendingStart >= N)
            {
            ProcessFrame(pendingStart);
            pendingStart += Hop;
            }

        // Drop the samples already consumed once enough of them have built up, so the buffer
        // stays bounded on long tracks while keeping the order of the frames intact.
        if (pendingStart > 65536)
            {
            pending.RemoveRange(0, pendingStart);
            pendingStart = 0;
            }
        }

    private void Decimate()
        {
        var available = wide.Count - wideStart;
        if (available < Taps) return;
        // For example, 200 available samples with 128 taps gives (200 - 128) / 4 + 1 = 19 outputs.
        // Advancing wideStart by count * Factor keeps the last samples as history for the next
        // output.
        var count = (available - Taps) / Factor + 1;
        if (narrow.Length < count) narrow = new float[count];
        // The span stays valid only while wide is not changed, so the list is trimmed after the
        // loop.
        var source = CollectionsMarshal.AsSpan(wide);
        for (var output = 0; output < count; output++)
            {
            var start = wideStart + output * Factor;
            var sum = 0f;
            for (var tap = 0; tap < Taps; tap++)
                sum += source[start + tap] * lowPass[tap];
            narrow[output] = sum;
            }

        for (var output = 0; output < count; output++)
            pending.Add(narrow[output]);
        wideStart += count * Factor;

        // As with the pending buffer, the accumulation does not end on its own.
        // The above buffer is likewise trimmed.
        if (wideStart > 65536)
            {
            wide.RemoveRange(0, wideStart);
            wideStart = 0;
            }
        }

    /// <summary>
    /// K-weights each channel and sums the weighted energy into 100 ms pieces, from which
    /// <see cref="Loudness"/> builds its 400 ms blocks.
    /// </summary>
    private void MeasureLoudness(int frames)
        {
        Array.Clear(energy, 0, frames);
        var measured = Math.Min(channels, filters.Length);
        for (var channel = 0; channel < measured; channel++)
            {
            // A channel weighted 0 is skipped whole, so its filter state never advances.
            if (loudnessWeights[channel] <= 0) continue;
            filters[channel][0].Run(planes[channel], filtered, frames);
            // The second section runs in place. Biquad.Run reads input[frame] before it writes
            // output[frame], so sharing one array is sound.
            filters[channel][1].Run(filtered, filtered, frames);
            var weight = loudnessWeights[channel];
            for (var frame = 0; frame < frames; frame++)
                {
                var value = filtered[frame];
                energy[frame] += value * value * weight;
                }
            }

        // A single channel counts twice. This raises its loudness by 10 * log10(2), about 3.01 LU.
        var factor = channels == 1 ? 2.0 : 1.0;
        var done = 0;
        while (done < frames)
            {
            // A piece can span several calls, so pieceSum and pieceCount carry the partial piece
            // between calls. 4410 samples is 100 ms at the decode rate.
            var take = Math.Min(PieceLength - pieceCount, frames - done);
            var sum = 0f;
            for (var frame = 0; frame < take; frame++)
                sum += energy[done + frame];
            pieceSum += sum * factor;
            pieceCount += take;
            done += take;
            if (pieceCount != PieceLength) continue;
            pieces.Add((float)(pieceSum / PieceLength));
            pieceSum = 0;
            pieceCount = 0;
            }
        }

    /// <summary>
    /// One analysis frame: the energy of three bands, the spectral flatness and level, the share
    /// of bands that jumped since the previous frame, and the spectral flux.
    /// </summary>
    private void ProcessFrame(int start)
        {
        var frame = CollectionsMarshal.AsSpan(pending).Slice(start, N);
        for (var sample = 0; sample < N; sample++)
            this.frame[sample] = frame[sample] * window[sample];
        for (var sample = 0; sample < N; sample++)
            {
            var at = bitReverse[sample];
            fftRe[at] = this.frame[sample];
            fftIm[at] = 0;
            }

        Fft(fftRe, fftIm);

        for (var bin = 0; bin < HighEnd; bin++)
            {
            // Power is 4|X|² for bins below N/2. For real input the imaginary part at bin 0 is
            // zero anyway.
            var real = 2 * fftRe[bin];
            var imaginary = bin == 0 ? 0 : 2 * fftIm[bin];
            power[bin] = (float)(real * real + imaginary * imaginary);
            }

        float Sum(int from, int to)
            {
            var total = 0f;
            for (var bin = from; bin < to; bin++)
                total += power[bin];
            return total;
        }

        low.Add(Sum(LowStart, LowEnd));
        mid.Add(Sum(MidStart, MidEnd));
        high.Add(Sum(HighStart, HighEnd));

        var arithmetic = 0f;
        for (var band = 0; band < BandCount; band++)
            {
            mag[band] = MathF.Sqrt(power[BandStart + band]);
            arithmetic += mag[band];
            }

        arithmetic /= BandCount;
        var logarithmic = 0f;
        for (var band = 0; band < BandCount; band++)
            {
            work[band] = MathF.Log(mag[band] + 1e-9f);
            logarithmic += work[band];
            }

        logarithmic /= BandCount;
        // Flatness is the geometric mean over the arithmetic mean, and near-silent frames score 0.
        flatness.Add(arithmetic > 1e-7f ? Math.Min(1, MathF.Exp(logarithmic) / arithmetic) : 0);
        level.Add(arithmetic);
        Array.Copy(work, logs, BandCount);
        for (var band = 0; band < BandCount; band++)
            compressed[band] = Log1p(mag[band]);

        if (hasPrevious)
            {
            var strongest = float.NegativeInfinity;
            for (var band = 0; band < BandCount; band++)
                if (logs[band] > strongest) strongest = logs[band];
            // A gap of 3.454 in natural log is a factor of about 31.6 below the strongest band.
            // The second term keeps the floor at or above ln(1e-6), about -13.8.
            var floor = Math.Max(strongest - 3.454f, MathF.Log(1e-6f));
            var kept = 0;
            var jumped = 0;
            for (var band = 0; band < BandCount; band++)
                if (logs[band] > floor)
                    {
                    kept++;
                    // previousLogs holds the prior frame's logs because of the swap after this
                    // block. The values are natural logs, so 0.693 means a magnitude that at least
                    // doubled.
                    if (logs[band] - previousLogs[band] > 0.693f) jumped++;
                    }

            jumps.Add(kept > 0 ? (float)jumped / kept : 0);
            }
        else jumps.Add(0);

        (logs, previousLogs) = (previousLogs, logs);
        if (hasPrevious)
            {
            var rise = 0f;
            for (var band = 0; band < BandCount; band++)
                {
                var difference = compressed[band] - previous[band];
                if (difference > 0) rise += difference;
                }

            flux.Add(rise);
            }
        else
            {
            // The first frame adds 0 to both jumps and flux, so low, mid, high, flatness, level,
            // jumps and flux always grow by exactly one entry per frame. Finish relies on this to
            // index all of them with the same frame number.
            flux.Add(0);
            hasPrevious = true;
            }

        (compressed, previous) = (previous, compressed);
        }

    private static float Log1p(float x)
        => (float)Math.Log(1 + x);

    /// <summary>
    /// The finished measurements, or null when the input held nothing decodable.
    /// </summary>
    public AnalysisResult? Finish()
        {
        var frameCount = low.Count;
        // One frame needs 4220 decoded samples (128 + 1023 * 4), about 96 ms at the decode rate.
        if (Samples <= 0 || frameCount < 1) return null;
        // Samples counts frames across all channels, so this is the duration in seconds.
        var length = Samples / Analyzer.DecodeRate;
        var result = new AnalysisResult
            {
            Wave = MakeWave(frameCount),
            Loud = Loudness(),
            Length = length,
            };

        // The noise and beat measures look at a 30-second window starting 30 per cent into the
        // piece, and need at least five seconds of it.
        var frames = (int)(30.0 * Fps);
        var start = (int)(0.3 * frameCount);
        // On a short track the window slides back so it ends on the last frame.
        if (start + frames > frameCount)
            start = Math.Max(0, frameCount - frames);
        var end = Math.Min(frameCount, start + frames);
        if (end - start >= (int)(5.0 * Fps))
            {
            result.Noise = NoiseValue(start, end);
            (var beat, var bpm) = Pulse(start, end);
            result.Beat = beat;
            result.Bpm = bpm;
            }

        return result;
    }

    /// <summary>
    /// 400 bars over the whole span, three blocks each. The mid and high bands are boosted so
    /// they show beside the bass, and when the peak is 0.25 or less every block stays at 0,
    /// because magnifying noise helps nobody.
    /// </summary>
    private byte[] MakeWave(int frameCount)
        {
        const int bars = 400;
        float[] boosts = [1.0f, 1.6f, 3.2f];
        var blocks = new float[bars * 3];
        var peak = 0f;
        var bands = new[] { low, mid, high };
        for (var bar = 0; bar < bars; bar++)
            {
            // With fewer than 400 frames, bars repeat frames, and to is always at least from + 1.
            var from = Math.Min(bar * frameCount / bars, frameCount - 1);
            var to = Math.Max(from + 1, Math.Min((bar + 1) * frameCount / bars, frameCount));
            for (var band = 0; band < 3; band++)
                {
                var sum = 0f;
                var column = bands[band];
                for (var frame = from; frame < to; frame++)
                    sum += column[frame];
                var value = MathF.Sqrt(sum / (to - from)) * boosts[band];
                blocks[bar * 3 + band] = value;
                peak = Math.Max(peak, value);
                }
            }

        // When the peak is 0.25 or less, the scale of 0 leaves every byte at 0.
        var scale = peak > 0.25f ? 255f / peak : 0;
        var wave = new byte[blocks.Length];
        for (var block = 0; block < blocks.Length; block++)
            wave[block] = (byte)Math.Max(0, Math.Min(255, blocks[block] * scale));
        return wave;
        }

    /// <summary>
    /// ITU-R BS.1770 programme loudness over overlapping 400 ms blocks: anything at or below -70
    /// LUFS is silence, the relative gate keeps blocks more than 10 LU above the ungated mean,
    /// and short pieces fall back on one undivided mean.
    /// </summary>
    private double? Loudness()
        {
        var blocks = new List<double>(pieces.Count);
        // Under 400 ms no full block exists. All energy, including the unfinished piece, forms a
        // single block.
        if (pieces.Count < 4)
            {
            var sum = 0f;
            foreach (var piece in pieces) sum += piece;
            // Pieces store means, so they are multiplied back to sums. pieceSum is already a raw
            // sum.
            var total = sum * (double)PieceLength + pieceSum;
            var all = pieces.Count * PieceLength + pieceCount;
            if (all <= 0) return null;
            blocks.Add(total / all);
            }
        else
            for (var end = 3; end < pieces.Count; end++)
                blocks.Add((pieces[end - 3] + pieces[end - 2] + pieces[end - 1] + pieces[end]) / 4.0);

        // The test z > 0 keeps Log10 away from zero.
        var kept = blocks.Where(z => z > 0 && ToLufs(z) > -70).ToList();
        if (kept.Count == 0) return -70;
        // The relative gate is taken from the mean energy, not from the mean of the LUFS values.
        var relative = ToLufs(kept.Sum() / kept.Count) - 10;
        var gated = kept.Where(z => ToLufs(z) > relative).ToList();
        if (gated.Count == 0) return -70;
        var value = ToLufs(gated.Sum() / gated.Count);

        // A non-finite result becomes null. Otherwise it is rounded to 0.01 LU.
        return !double.IsFinite(value) ? null : Math.Round(value * 100, MidpointRounding.AwayFromZero) / 100;
        }

    /// <summary>A mean square energy in LUFS.</summary>
    internal static double ToLufs(double z)
        => -0.691 + 10 * Math.Log10(z);

    /// <summary>
    /// Mean spectral flatness of the frames of a window that are louder than its quietest fifth.
    /// Pure tones score near 0, hiss and grainy rises near 1, so the value separates "tune" from
    /// "noise" without needing a trained classifier.
    /// </summary>
    private double? NoiseValue(int start, int end)
        {
        var loudness = level.GetRange(start, end - start);
        var sorted = loudness.OrderBy(v => v).ToList();
        // This is the 20th percentile with linear interpolation between neighbours. For 1292
        // values the position is 258.2.
        var position = 0.2 * (sorted.Count - 1);
        var lower = (int)position;
        var upper = Math.Min(lower + 1, sorted.Count - 1);
        var floor = sorted[lower] + (sorted[upper] - sorted[lower]) * (float)(position - lower);
        var total = 0.0;
        var kept = 0;
        for (var offset = 0; offset < loudness.Count; offset++)
            if (loudness[offset] > floor && loudness[offset] > 1e-6f)
                {
                total += flatness[start + offset];
                kept++;
                }
        return kept == 0 ? null : Math.Round(total / kept * 10000, MidpointRounding.AwayFromZero) / 10000;
        }

    /// <summary>
    /// The pulse clarity of the window and the tempo. Clarity is 0 when the window holds too few
    /// onsets. The tempo comes from the autocorrelated spectral flux of the whole piece, scored
    /// over its harmonics for every 0.1 BPM step from 80 to 160, then refined around the winner
    /// and its 3:2 and 2:3 relatives; it is absent when the piece holds too few onsets or its
    /// pulse is too weak.
    /// </summary>
    private (double? clarity, double? bpm) Pulse(int windowStart, int windowEnd)
        {
        // This is 6 seconds of lags: (int)(6 * 43.07) + 2 = 260.
        var lag = (int)(6.0 * Fps) + 2;
        var ac = Autocorrelation(windowStart, windowEnd, lag);
        if (ac.Length <= 1 || ac[0] <= 1e-9)
            return (0, null);

        var clarity = HasOnsets(windowStart, windowEnd)
            ? Math.Round(Clarity(ac) * 10000, MidpointRounding.AwayFromZero) / 10000
            : 0;
        if (!HasOnsets(0, jumps.Count))
            return (clarity, null);

        // The spectral flux of the whole piece, autocorrelated over the same lags; the window
        // alone is too short to carry the periodicity of a slow track.
        var full = Autocorrelation(0, flux.Count, lag);
        // Tempo is reported only when the better of the window's clarity and the whole piece's
        // clarity reaches 0.15.
        if (full.Length <= 1 || full[0] <= 1e-9 || Math.Max(clarity, Clarity(full)) < 0.15)
            return (clarity, null);

        // Each lag is divided by the number of frame pairs it covers and normalised to the
        // zero lag; fractional lags are interpolated linearly.
        var count = flux.Count;
        var top = full.Length - 1;
        var unbiased = new double[top + 1];
        for (var k = 0; k <= top; k++)
            unbiased[k] = full[k] / (count - k) / (full[0] / count);
        double ValueAt(double l)
            {
            var k = (int)l;
            if (k + 1 > top) return 0;
            var f = l - k;
            return unbiased[k] * (1 - f) + unbiased[k + 1] * f;
        }

        // Coarse pass over 0.1 BPM steps.
        var estimate = 0d;
        var bestScore = double.NegativeInfinity;
        for (var step = 800; step <= 1600; step++)
            {
            var bpm = step / 10.0;
            // The beat period as a lag in frames. For example, 120 BPM gives 60 * 43.07 / 120,
            // about 21.5 frames.
            var period = 60 * Fps / bpm;
            // Only multiples of the lag that fit below top are scored. At 120 BPM with top 259
            // that is 11 harmonics.
            var harmonics = Math.Max(1, (int)((top - 1) / period));
            var score = 0d;
            for (var k = 1; k <= harmonics; k++)
                score += ValueAt(period * k);
            // Averaging over the harmonics keeps slow tempos, which have fewer multiples,
            // comparable with fast ones. Because the test is strict, ties keep the lower tempo.
            score /= harmonics;
            if (score > bestScore)
                {
                bestScore = score;
                estimate = bpm;
                }
            }

        // Refine the winner and its 3:2 and 2:3 relatives that lie in range, keeping the one
        // that scores best.
        var best = estimate;
        var bestRefinedScore = double.NegativeInfinity;
        var found = false;
        foreach (var bpm in new[] { estimate, estimate * 1.5, estimate / 1.5 })
            {
            // The coarse estimate always lies in 80 to 160. Only its 3:2 and 2:3 relatives can be
            // skipped here.
            if (bpm is < 80 or > 160) continue;
            (var refined, var score) = RefineTempo(bpm);
            if (!found || score > bestRefinedScore)
                {
                bestRefinedScore = score;
                best = refined;
                found = true;
                }
            }

        // Refinement can move up to 1.5 BPM past the range, for example from 159.5 to 161, so the
        // result is clamped again.
        return (clarity, Math.Min(160, Math.Max(80, Math.Round(best * 10, MidpointRounding.AwayFromZero) / 10)));
    }

    /// <summary>
    /// Whether at least 3 per cent of the frames in a span have more than a tenth of their
    /// bands jumping, enough onsets to trust the span's autocorrelation.
    /// </summary>
    private bool HasOnsets(int start, int end)
        {
        if (end <= start) return false;
        var peaks = 0;
        for (var frame = start; frame < end; frame++)
            if (jumps[frame] > 0.1f) peaks++;

        // For example, a 1292-frame window needs at least 39 onset frames.
        return peaks >= 0.03 * (end - start);
    }

    /// <summary>
    /// The raw autocorrelation of the spectral flux over the frames [start, end), with
    /// their mean removed so only periodicity shows; element k is the correlation at lag k.
    /// </summary>
    private double[] Autocorrelation(int start, int end, int maxLag)
        {
        var count = end - start;
        // Two frames or fewer give an empty array, which callers treat as having no pulse.
        if (count <= 2) return [];
        var series = new float[count];
        var mean = 0f;
        for (var frame = 0; frame < count; frame++)
            {
            series[frame] = flux[start + frame];
            mean += series[frame];
            }

        mean /= count;
        for (var frame = 0; frame < count; frame++)
            series[frame] -= mean;
        var top = Math.Min(count - 1, maxLag);
        var result = new double[top + 1];
        for (var lag = 0; lag <= top; lag++)
            {
            var sum = 0f;
            for (var offset = 0; offset < count - lag; offset++)
                sum += series[offset] * series[offset + lag];
            result[lag] = sum;
            }

        return result;
        }
    /// <summary>
    /// The peak autocorrelation within the beat-period range of 0.3 to 1.5 seconds as a fraction
    /// of the zero-lag value, clamped to [0, 1].
    /// </summary>
    private static double Clarity(double[] ac)
        {
        // 0.3 seconds is lag 12 and 1.5 seconds is lag 64 (exclusive), that is 200 down to about
        // 40 BPM.
        var first = (int)(0.3 * Fps);
        var last = Math.Min((int)(1.5 * Fps), ac.Length);
        if (last <= first || ac[0] <= 1e-9) return 0;
        var peak = 0d;
        for (var lag = first; lag < last; lag++)
            peak = Math.Max(peak, ac[lag] / ac[0]);

        return Math.Min(1, Math.Max(0, peak));
    }

    /// <summary>
    /// Scores every tempo within 1.5 BPM of the estimate, in 0.02 BPM steps, by the Goertzel
    /// power of the mean-removed spectral flux at the first four harmonics of that tempo, and
    /// returns the best tempo with its score.
    /// </summary>
    private (double tempo, double score) RefineTempo(double estimate)
        {
        var mean = 0f;
        foreach (var value in flux) mean += value;
        // flux.Count is at least 3 here, because Pulse only gets this far after the whole-piece
        // autocorrelation has more than one lag.
        mean /= flux.Count;
        var signal = new double[flux.Count];
        for (var frame = 0; frame < signal.Length; frame++)
            signal[frame] = flux[frame] - mean;

        var bestTempo = estimate;
        var bestScore = double.NegativeInfinity;
        // The loop runs 151 steps of 0.02 BPM, covering ±1.5 BPM.
        for (var step = -75; step <= 75; step++)
            {
            var tempo = estimate + step * 0.02;
            var score = 0d;
            for (var n = 1; n <= 4; n++)
                {
                // The frequency of harmonic n, in radians per frame, is 2π * n * tempo / 60 / Fps.
                var w = 2 * Math.Cos(2 * Math.PI * n * tempo / 60 / Fps);
                double y = 0, prev = 0;
                foreach (var x in signal)
                    {
                    var next = x + w * y - prev;
                    prev = y;
                    y = next;
                    }

                // This is the Goertzel power, the squared magnitude of the DFT at that frequency,
                // summed over four harmonics.
                score += y * y + prev * prev - w * y * prev;
                }

            if (score > bestScore)
                {
                bestScore = score;
                bestTempo = tempo;
                }
            }

        return (bestTempo, bestScore);
    }

    /// <summary>
    /// An in-place radix-2 decimation-in-time fast Fourier transform over <see cref="N"/> points;
    /// the input must already be in bit-reversed order.
    /// </summary>
    private static void Fft(double[] re, double[] im)
        {
        for (var length = 2; length <= N; length <<= 1)
            {
            var half = length >> 1;
            // The twiddle index is offset * step, which stays below N / 2.
            var step = N / length;
            for (var at = 0; at < N; at += length)
                for (var offset = 0; offset < half; offset++)
                    {
                    var angle = offset * step;
                    var c = cosTable[angle];
                    // The negated sine gives the forward transform, e^(-iθ).
                    var s = -sinTable[angle];
                    var a = at + offset;
                    var b = a + half;
                    var tre = re[b] * c - im[b] * s;
                    var tim = re[b] * s + im[b] * c;
                    re[b] = re[a] - tre;
                    im[b] = im[a] - tim;
                    re[a] += tre;
                    im[a] += tim;
                    }
            }
        }
    private static double[] BuildTable(bool cosine)
        {
        var table = new double[HighEnd];
        for (var angle = 0; angle < HighEnd; angle++)
            {
            var radians = 2 * Math.PI * angle / N;
            table[angle] = cosine ? Math.Cos(radians) : Math.Sin(radians);
            }

        return table;
        }
    private static int[] BuildReverse()
        {
        var table = new int[N];
        // 2^10 = N.
        const int bits = 10;
        for (var given = 0; given < N; given++)
            {
            var reversed = 0;
            for (var bit = 0; bit < bits; bit++)
                if ((given & (1 << bit)) != 0) reversed |= 1 << (bits - 1 - bit);
            table[given] = reversed;
            }

        return table;
        }

    /// <summary>
    /// One second-order section in direct form I, keeping its state from one block to the next.
    /// </summary>
    private sealed class Biquad
        {
        private readonly float b0, b1, b2, a1, a2;
        private float x1, x2, y1, y2;

        public Biquad(double[] coefficients, int offset)
            {
            b0 = (float)coefficients[offset];
            b1 = (float)coefficients[offset + 1];
            b2 = (float)coefficients[offset + 2];
            a1 = (float)coefficients[offset + 3];
            a2 = (float)coefficients[offset + 4];
            }

        public void Run(float[] input, float[] output, int count)
            {
            for (var frame = 0; frame < count; frame++)
                {
                var x0 = input[frame];
                var y0 = b0 * x0 + b1 * x1 + b2 * x2 - a1 * y1 - a2 * y2;
                // The state persists between calls, so block sizes do not change the output.
                x2 = x1; x1 = x0; y2 = y1; y1 = y0;
                output[frame] = y0;
                }
            }
        }
    }

/// <summary>
/// The six measures plus the fixed waveform. Beat and BPM may each be absent independently; a
/// failed analysis carries no result at all.
/// </summary>
public sealed class AnalysisResult
    {
    public double? Loud, Noise, Beat, Bpm;
    public double Length;
    public byte[] Wave = [];
    }
