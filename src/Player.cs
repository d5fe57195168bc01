using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace Kurator;

// Exactly one file is audible at a time. Every callback carries the generation
// it belongs to, so an older request cannot act on a file that a newer one
// already replaced.
public sealed class Player : IDisposable
{
    /// <summary>
    /// Raised from Tick about ten times a second while a track is Ready; seconds is never negative,
    /// and a non-finite position is reported as 0.
    /// </summary>
    public Action<string, double, double, bool> OnTime;   // id, seconds, length, playing
    public Action<string> OnEnded;

    private enum State { Idle, Loading, Ready }
    private State state = State.Idle;

    private string currentId;
    /// <summary>
    /// Bumped by every Play and Stop. Closures capture it and do nothing once it no longer matches.
    /// </summary>
    private int generation;
    private bool wantsPlay;
    private double knownLength;
    private Action<PlayResult> pending;
    private System.Threading.Timer loadTimeout;

    private WaveOutEvent output;
    private IDisposable reader;
    private Func<double> position;
    private Action<double> seekTo;
    private double duration;
    private VolumeSampleProvider volume;

    // Set once the output has reported a finish, so that a later stop event
    // is not taken for an early one.
    private bool ended;

    // Muted = the volume provider sits at zero: playback goes on and reports
    // as usual, but nothing reaches the device.
    private bool muted;
    public bool IsMuted
    {
        get => muted;
        set { muted = value; if (volume is not null) volume.Volume = muted ? 0f : 1f; }
    }

    // Ticks 10 times a second. One timer, no second-guessing event ordering.
    private readonly System.Windows.Forms.Timer tick = new() { Interval = 100 };

    public Player()
    {
        tick.Tick += (_, _) => Tick();
        tick.Start();
    }

    /// <summary>
    /// All three must hold, so a track that is loading, paused, or stopped by the device reports
    /// false.
    /// </summary>
    public bool IsPlaying => state == State.Ready && wantsPlay &&
                             output?.PlaybackState == PlaybackState.Playing;
    // Seek bar length: the decoder's length when it has one, otherwise the
    // length passed in with the request.
    private double Duration => duration > 0 && double.IsFinite(duration) ? duration : knownLength;
    private double CurrentTime => position?.Invoke() ?? 0;

    // Start playing `path` at `at` (0..1) of its length. Calling this
    // while another file is still loading or playing supersedes the older one:
    // its decoder is disposed and its completion reports `Superseded`.
    public void Play(string id, string path, double at, double length,
                     Action<PlayResult> completion)
    {
        // Reset runs before the bump, so the previous completion receives Superseded and the old
        // decoder releases its file before this one is opened.
        Reset(PlayResult.Superseded);
        int gen = ++generation;
        currentId = id;
        state = State.Loading;
        wantsPlay = true;
        // A non-finite or non-positive length is stored as 0, meaning unknown.
        knownLength = double.IsFinite(length) && length > 0 ? length : 0;
        pending = completion;

        // Test read access directly, so that a denial fails here instead of
        // leaving the track on Loading.
        try
        {
            // The broad share flags keep a file that is open elsewhere for writing or deletion
            // from counting as unreadable. The stream is closed at once.
            using (new FileStream(path, FileMode.Open, FileAccess.Read,
                                  FileShare.ReadWrite | FileShare.Delete, 1)) { }
        }
        catch
        {
            // pending already holds this request's completion, so Failed goes to it and the state
            // returns to Idle.
            Reset(PlayResult.Failed("Kurator Doesn't Have Permission to Read This File."));
            return;
        }

        // Opening a file can take long on a slow drive or a network share.
        // Give up cleanly after 15 seconds and let the next request supersede it.
        loadTimeout = new System.Threading.Timer(_ => MainThread.Post(() =>
        {
            // The timer fires on a pool thread, so the check runs on the main thread. A newer
            // request or a finished load turns it into a no-op.
            if (gen == generation && state == State.Loading)
                Reset(PlayResult.Failed("This Song Took Too Long to Load."));
        }), null, TimeSpan.FromSeconds(15), System.Threading.Timeout.InfiniteTimeSpan);

        System.Threading.Tasks.Task.Run(() =>
        {
            Loaded loaded = null;
            string failure = null;
            try { loaded = Load(path); }
            catch (Exception ex) { failure = ex.Message; }

            MainThread.Post(() =>
            {
                // A stale load still holds an open decoder, and disposing it releases the file.
                if (gen != generation || state != State.Loading)
                {
                    loaded?.Dispose();
                    return;
                }
                if (loaded is null)
                {
                    // Only messages that start with "This File" come from Load's own exceptions.
                    // Any other exception text is replaced by the generic message.
                    Reset(PlayResult.Failed(failure is not null && failure.StartsWith("This File", StringComparison.Ordinal)
                        ? failure : "This File May Be Damaged or in a Format Windows Can't Play."));
                    return;
                }
                Ready(loaded, at);
            });
        });
    }

    private static Loaded Load(string path)
    {
        // Files PcmReader understands are read by it; everything else goes
        // through MediaFoundation.
        PcmReader pcm = PcmReader.Open(path);
        if (pcm is not null)
        {
            // A file with no channels or no frames is rejected before any provider wraps it.
            if (pcm.Channels < 1 || pcm.Frames <= 0) { pcm.Dispose(); throw new InvalidOperationException("This File Has No Sound."); }
            ISampleProvider source = pcm;
            if (pcm.Channels > 2)
            {
                // Mix all speaker channels down, not merely the first two.
                double[] w = Analyzer.WeightsFromMask(pcm.ChannelMask ?? 0, pcm.Channels)
                             ?? Analyzer.DefaultWeights(pcm.Channels);
                source = new DownmixProvider(pcm, w);
            }
            else if (pcm.Channels == 1)
            {
                source = new MonoToStereoSampleProvider(pcm);
            }
            // Frames divided by the rate gives seconds, e.g. 441000 frames at 44100 Hz is 10.0 s.
            double rate = pcm.SampleRate;
            return new Loaded
            {
                Reader = pcm,
                Source = source,
                Position = () => pcm.FramePosition / rate,
                Seek = s => pcm.SeekFrame((long)Math.Round(s * rate)),
                Duration = pcm.Frames / rate,
            };
        }
        if (!OperatingSystem.IsWindows())
            throw new InvalidOperationException("This File May Be Damaged or in a Format Windows Can't Play.");

        // Float output feeds the sample chain without another conversion.
        var media = new MediaFoundationReader(path,
            new MediaFoundationReader.MediaFoundationReaderSettings { RequestFloatOutput = true });

        if (media.WaveFormat.Channels < 1)
        {
            media.Dispose();
            throw new InvalidOperationException("This File Has No Sound.");
        }

        ISampleProvider source2 = media.ToSampleProvider();
        if (media.WaveFormat.Channels > 2)
            source2 = new DownmixProvider(source2, Analyzer.WeightsFromMask(WaveFormats.ChannelMask(media.WaveFormat),
                                                                      media.WaveFormat.Channels)
                                                     ?? Analyzer.DefaultWeights(media.WaveFormat.Channels));
        else if (media.WaveFormat.Channels == 1)
            source2 = new MonoToStereoSampleProvider(source2);

        // MediaFoundation can report no total time for some containers. Keep
        // that as "unknown" so the cached length can supply it.
        double realTime = media.TotalTime.TotalSeconds;
        // Sound is assumed absent only when both the time and the byte length are non-positive. A
        // missing total time alone still loads.
        if (realTime <= 0 && media.Length <= 0)
        {
            media.Dispose();
            throw new InvalidOperationException("This File Has No Sound.");
        }
        return new Loaded
        {
            Reader = media,
            Source = source2,
            Position = () => media.CurrentTime.TotalSeconds,
            Seek = s => media.CurrentTime = TimeSpan.FromSeconds(s),
            Duration = realTime,   // 0 when unknown; the cached length fills in
        };
    }

    private void Ready(Loaded loaded, double fraction)
    {
        // Cancelled first so the 15-second timer cannot fail a track that has already loaded.
        CancelTimeout();
        reader = loaded.Reader;
        position = loaded.Position;
        seekTo = loaded.Seek;
        duration = loaded.Duration;
        ended = false;
        // Applies a mute set while loading, when there was no provider to change.
        volume = new VolumeSampleProvider(loaded.Source) { Volume = muted ? 0f : 1f };

        try
        {
            output = new WaveOutEvent { DesiredLatency = 150 };
            output.Init(volume);
            // Captured here so a stop from this output is dropped once a newer request or Stop has
            // bumped the generation.
            int gen = generation;
            output.PlaybackStopped += (_, e) => MainThread.Post(() => { if (gen == generation) Stopped(e.Exception); });
        }
        catch (Exception)
        {
            Reset(PlayResult.Failed("This File May Be Damaged or in a Format Windows Can't Play."));
            return;
        }

        double target = double.IsFinite(fraction) ? Math.Min(Math.Max(fraction, 0), 1) : 0;
        double length = Duration;
        // Starts at least one second before the end, e.g. a fraction of 1 on a 200 s track starts
        // at 199 s. A track under 1 s, or of unknown length, starts at 0.
        double seconds = length > 0 ? Math.Min(target * length, Math.Max(length - 1, 0)) : 0;
        // A failed seek is ignored, and playback begins wherever the decoder stands.
        try { seekTo?.Invoke(seconds); } catch { }

        state = State.Ready;
        // wantsPlay is false if Pause came during loading; the track then loads paused.
        if (wantsPlay)
            try { output.Play(); } catch { }

        Tick();
        // The completion sees Ok only once output exists and the state is Ready.
        Finish(PlayResult.Ok);
    }

    // A stop event means the track ended, the device failed, or somebody
    // paused or stopped playback. The first two are reported; the others are
    // already handled by Pause and Reset.
    private void Stopped(Exception error)
    {
        if (state != State.Ready || output is null) return;
        if (!wantsPlay) return;   // explicit Pause, or Reset

        // A stop without an error well before the known end is not a finish.
        if (Duration > 0 && CurrentTime < Duration - 0.25 && error is null && !ended)
            return;

        // Set before OnEnded, so a stop event arriving afterwards is not judged early.
        ended = true;
        wantsPlay = false;
        Tick();
        if (currentId is { } id) OnEnded?.Invoke(id);
    }

    public void Pause()
    {
        wantsPlay = false;
        try { output?.Pause(); } catch { }
        Tick();
    }

    // Resume the loaded track, or restart the loaded file after it ended.
    public bool Resume()
    {
        if (state == State.Idle || (state == State.Ready && reader is null)) return false;
        wantsPlay = true;
        // Only the flag changes here; Ready() calls Play once loading completes.
        if (state == State.Loading) return true;   // Ready() starts it
        // After a finish, replay from the start; a paused track resumes where it stopped.
        double length = Duration;
        // Within 0.05 s of the end counts as finished, so Resume restarts from 0.
        if (length > 0 && CurrentTime >= length - 0.05)
        {
            try { seekTo?.Invoke(0); } catch { }
            ended = false;
        }
        try { output?.Play(); } catch { }
        Tick();
        return true;
    }

    // Moves the playhead; it may be called for every mouse move of a drag, so
    // this stays cheap and ignores absurd values. Pauses around the move.
    public void Seek(double seconds)
    {
        if (state != State.Ready || !double.IsFinite(seconds)) return;
        double length = Duration;
        // With an unknown length, only the lower bound is applied.
        double target = length > 0 ? Math.Min(Math.Max(seconds, 0), length) : Math.Max(seconds, 0);
        bool playing = output?.PlaybackState == PlaybackState.Playing;
        try
        {
            if (playing) output.Pause();
            seekTo?.Invoke(target);
            // Resumes only if nothing cleared wantsPlay in between.
            if (playing && wantsPlay) output.Play();
        }
        catch { }
        // Cleared so a stop after seeking back is judged afresh against the new position.
        ended = false;
        Tick();
    }

    // Supersedes whatever is loading, pending, or playing.
    public void Stop()
    {
        // Reset does not change the generation, so Stop bumps it to drop an in-flight load, its
        // timeout, and late stop events. It bumps first, so a Play that the superseded completion
        // starts keeps its own generation.
        generation++;
        Reset(PlayResult.Superseded);
    }

    private void Reset(PlayResult result)
    {
        CancelTimeout();
        var output = this.output; var reader = this.reader;
        this.output = null; this.reader = null;
        position = null; seekTo = null; volume = null; duration = 0;
        if (output is not null)
        {
            // PlaybackStopped arrives later through MainThread.Post. The
            // generation guard in the handler makes the late arrival harmless.
            try { output.Stop(); } catch { }
            try { output.Dispose(); } catch { }
        }
        try { reader?.Dispose(); } catch { }   // releases the file before any new Load()
        currentId = null;
        state = State.Idle;
        wantsPlay = false;
        // Finish runs last, with the player already Idle, so a completion that calls Play starts
        // from a clean state.
        Finish(result);
    }

    private void CancelTimeout()
    {
        loadTimeout?.Dispose();
        loadTimeout = null;
    }

    private void Finish(PlayResult result)
    {
        // Cleared before the call, so each completion runs at most once, even if it calls Play.
        var completion = pending;
        pending = null;
        completion?.Invoke(result);
    }

    private void Tick()
    {
        if (state != State.Ready || currentId is not { } id) return;
        double t = CurrentTime;
        OnTime?.Invoke(id, double.IsFinite(t) ? Math.Max(t, 0) : 0, Duration, IsPlaying);
    }

    public void Dispose()
    {
        tick.Stop();
        tick.Dispose();
        // A completion still waiting receives Superseded.
        Reset(PlayResult.Superseded);
    }

    private sealed class Loaded : IDisposable
    {
        public IDisposable Reader;
        public ISampleProvider Source;
        public Func<double> Position;
        public Action<double> Seek;
        public double Duration;
        /// <summary>
        /// Only the reader is disposed; Source and the delegates wrap it.
        /// </summary>
        public void Dispose() => Reader.Dispose();
    }
}

public enum PlayStatus { Ok, Superseded, Failed }

/// <summary>
/// Ok and Superseded are shared instances; only Failed carries a message.
/// </summary>
public sealed class PlayResult
{
    public PlayStatus Status;
    public string Message;
    public static readonly PlayResult Ok = new() { Status = PlayStatus.Ok };
    public static readonly PlayResult Superseded = new() { Status = PlayStatus.Superseded };
    public static PlayResult Failed(string message) => new() { Status = PlayStatus.Failed, Message = message };
}

// Folds a source with more than two channels into stereo, weighting each
// channel; both output channels receive the same mix.
internal sealed class DownmixProvider : ISampleProvider
{
    private readonly ISampleProvider source;
    private readonly double[] weights;
    private readonly int channels;
    private float[] scratch = Array.Empty<float>();

    public DownmixProvider(ISampleProvider source, double[] weights)
    {
        this.source = source;
        this.weights = weights;
        channels = source.WaveFormat.Channels;
        WaveFormat = WaveFormat.CreateIeeeFloatWaveFormat(source.WaveFormat.SampleRate, 2);
    }

    public WaveFormat WaveFormat { get; }

    public int Read(float[] buffer, int offset, int count)
    {
        // Whole frames only: a count that ends mid-frame would leave the next
        // Read to continue mid-frame and shatter the channel layout, and Read
        // may legally return fewer samples than asked for.
        int need = (count / 2) * channels;
        if (scratch.Length < need) scratch = new float[need];
        // This is a frame count, e.g. count 1024 on a 6-channel source asks for 512 frames, or
        // 3072 samples, and returns 1024 samples or fewer.
        int read = source.Read(scratch, 0, need) / channels;
        for (int i = 0; i < read; i++)
        {
            double sum = 0;
            // weights needs at least one entry per source channel.
            for (int c = 0; c < channels; c++) sum += scratch[i * channels + c] * weights[c];
            float s = (float)sum;
            buffer[offset + i * 2] = s;
            buffer[offset + i * 2 + 1] = s;
        }
        return read * 2;
    }
}
