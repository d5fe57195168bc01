// Stand-in for NAudio.WinMM's WaveOutEvent, which needs winmm.dll. A silent output device: while
// playing, a background thread pulls from the provider at the speed its WaveFormat gives, in
// DesiredLatency-sized blocks, and drops the bytes. Only what Player calls is here.
using System.Diagnostics;

namespace NAudio.Wave;

public sealed class WaveOutEvent : IWavePlayer
{
    private readonly SynchronizationContext? context = SynchronizationContext.Current;
    private readonly object gate = new();
    private IWaveProvider? source;
    private Thread? thread;
    private volatile PlaybackState state = PlaybackState.Stopped;

    public int DesiredLatency { get; set; } = 300;
    /// <summary>
    /// Volume is only stored and never applied to the sound, unlike NAudio's WaveOutEvent, which
    /// sets the wave-out device's volume.
    /// </summary>
    public float Volume { get; set; } = 1;
    public PlaybackState PlaybackState => state;
    public WaveFormat? OutputWaveFormat => source?.WaveFormat;

    public event EventHandler<StoppedEventArgs>? PlaybackStopped;

    public void Init(IWaveProvider waveProvider) => source = waveProvider;

    public void Play()
    {
        if (source is null) throw new InvalidOperationException("Init must be called first.");
        lock (gate)
        {
            if (state == PlaybackState.Playing) return;
            state = PlaybackState.Playing;
            Monitor.PulseAll(gate);
            if (thread is null)
            {
                thread = new Thread(Run) { IsBackground = true, Name = "silent output" };
                thread.Start();
            }
        }
    }

    public void Pause()
    {
        lock (gate) if (state == PlaybackState.Playing) state = PlaybackState.Paused;
    }

    public void Stop()
    {
        lock (gate)
        {
            if (state == PlaybackState.Stopped) return;
            state = PlaybackState.Stopped;
            Monitor.PulseAll(gate);
        }
    }

    private void Run()
    {
        var format = source!.WaveFormat;
        int block = Math.Max(format.BlockAlign, format.AverageBytesPerSecond * DesiredLatency / 1000 / format.BlockAlign * format.BlockAlign);
        var buffer = new byte[block];
        var clock = Stopwatch.StartNew();
        double played = 0;   // seconds of sound handed to the "device" while playing
        Exception? error = null;
        try
        {
            while (true)
            {
                lock (gate)
                {
                    while (state == PlaybackState.Paused) { Monitor.Wait(gate); clock.Restart(); played = 0; }
                    if (state == PlaybackState.Stopped) break;
                }
                // Keeps at most one block ahead of real time.
                double ahead = played - clock.Elapsed.TotalSeconds;
                if (ahead > 0) { Thread.Sleep(TimeSpan.FromSeconds(Math.Min(ahead, 0.05))); continue; }
                // The bytes read are discarded rather than written to a winmm wave-out device as
                // NAudio does, so nothing is ever heard.
                int read = source.Read(buffer, 0, block);
                if (read <= 0) break;
                played += (double)read / format.AverageBytesPerSecond;
            }
        }
        catch (Exception e) { error = e; }
        lock (gate) { state = PlaybackState.Stopped; thread = null; }
        var args = new StoppedEventArgs(error);
        if (context is null) PlaybackStopped?.Invoke(this, args);
        else context.Post(_ => PlaybackStopped?.Invoke(this, args), null);
    }

    public void Dispose() => Stop();
}
