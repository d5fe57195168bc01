/*
 * Gives Player a dedicated STA thread with a WinForms message loop, because its timer and
 * MainThread's posts need one. Tests reach the player only through Ui.Run, which blocks until the
 * body has run on that thread. The OnTime and OnEnded callbacks fire on the UI thread while the
 * test thread reads what they recorded, so both lists are locked on each access. The two tests
 * cover timing, pause, resume, seek and end, then superseded plays, a play started from a
 * completion, and a damaged file.
 */
using System.Windows.Forms;

namespace Kurator.Tests;

/// <summary>The program's own UI thread: Player's timer and MainThread's posts run on it.</summary>
internal static class Ui
{
    private static readonly SynchronizationContext context;

    /// <summary>
    /// Starts the loop thread once and blocks until it has installed its context, so `context` is
    /// never read unset. IsBackground stops the endless Application.Run from keeping the test
    /// process alive.
    /// </summary>
    static Ui()
    {
        SynchronizationContext? ready = null;
        using var started = new ManualResetEventSlim();
        var thread = new Thread(() =>
        {
            var ctx = new WindowsFormsSynchronizationContext();
            SynchronizationContext.SetSynchronizationContext(ctx);
            // MainThread has to post to this same context, or its posts would never reach the
            // thread Player runs on.
            MainThread.Install(ctx);
            ready = ctx;
            started.Set();
            Application.Run();
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        started.Wait();
        context = ready!;
    }

    public static T Run<T>(Func<T> body)
    {
        T result = default!;
        // Send waits for the delegate, so `result` has been assigned when it is returned.
        context.Send(_ => result = body(), null);
        return result;
    }

    public static void Run(Action body) => context.Send(_ => body(), null);
}

public class PlayerTests
{
    private sealed class Recorder
    {
        /// <summary>
        /// Built on the UI thread, so the player's timer belongs to that thread.
        /// </summary>
        public readonly Player Player = Ui.Run(() => new Player());
        public readonly List<TimeEvent> Times = [];
        public readonly List<string> Ended = [];

        public Recorder()
        {
            Player.OnTime = (id, t, d, playing) => { lock (Times) Times.Add(new TimeEvent { Id = id, Seconds = t, Length = d, Playing = playing }); };
            Player.OnEnded = id => { lock (Ended) Ended.Add(id); };
        }

        public TimeEvent Last { get { lock (Times) return Times[^1]; } }

        public PlayResult Play(string id, string path, double at, double length)
        {
            var done = new TaskCompletionSource<PlayResult>();
            // Play answers through its callback, not a return value; the test allows 15 seconds
            // for it.
            Ui.Run(() => Player.Play(id, path, at, length, r => done.TrySetResult(r)));
            Assert.True(done.Task.Wait(15000));
            return done.Task.Result;
        }
    }

    [Fact]
    public void PlaysFromTheStartPointAtRealSpeedPausesResumesSeeksAndEnds()
    {
        string dir = Audio.TempFolder(), path = Path.Combine(dir, "a.wav");
        Audio.Wav(path, 6);
        var r = new Recorder();
        // A start point of 0.5 on a 6 s song means 0.5 × 6 = 3 s, hence the first time reported
        // falls between 2.9 and 3.4.
        Assert.Equal(PlayStatus.Ok, r.Play("a", path, 0.5, 6).Status);
        double start = r.Last.Seconds;
        Assert.InRange(start, 2.9, 3.4);
        Thread.Sleep(1500);
        Assert.True(r.Last.Playing);
        // After 1.5 s of real time the position has moved 1 to 2 s, so playback runs at normal
        // speed.
        Assert.InRange(r.Last.Seconds - start, 1.0, 2.0);

        Ui.Run(r.Player.Pause);
        Thread.Sleep(300);
        double paused = r.Last.Seconds;
        Thread.Sleep(700);
        // Once paused, later time events repeat the same position.
        Assert.Equal(paused, r.Last.Seconds);
        Assert.False(Ui.Run(() => r.Player.IsPlaying));

        Assert.True(Ui.Run(r.Player.Resume));
        Ui.Run(() => r.Player.Seek(5.2));
        // Seeking to 5.2 s in a 6 s file leaves under a second, so the end must arrive within the
        // 5 s wait.
        Assert.InRange(r.Last.Seconds, 5.2, 5.6);
        Audio.WaitFor(() => { lock (r.Ended) return r.Ended.Count > 0; }, 5);
        Assert.Equal(["a"], r.Ended);
        Assert.False(r.Last.Playing);
        r.Player.Dispose();
    }

    [Fact]
    public void ANewerPlaySupersedesAnOlderOneAndBadFilesFail()
    {
        string dir = Audio.TempFolder(), path = Path.Combine(dir, "a.wav"), junk = Path.Combine(dir, "junk.wav");
        Audio.Wav(path, 3);
        File.WriteAllBytes(junk, new byte[200_000]);
        var r = new Recorder();
        var first = new TaskCompletionSource<PlayResult>();
        var second = new TaskCompletionSource<PlayResult>();
        Ui.Run(() =>
        {
            r.Player.Play("a", path, 0, 3, x => first.TrySetResult(x));
            r.Player.Play("b", path, 0, 3, x => second.TrySetResult(x));
        });
        Assert.True(second.Task.Wait(15000));
        // Both plays are started in one UI-thread turn; the first is answered Superseded and only
        // the second loads.
        Assert.Equal((PlayStatus.Superseded, PlayStatus.Ok), (first.Task.Result.Status, second.Task.Result.Status));
        Thread.Sleep(300);
        Assert.Equal("b", r.Last.Id);

        // A Play that the completion starts when Stop supersedes its song loads as usual.
        var replayed = new TaskCompletionSource<PlayResult>();
        Ui.Run(() =>
        {
            // Stop supersedes "d", and its completion then starts "e" from inside the callback;
            // "e" must still load normally.
            r.Player.Play("d", path, 0, 3, x => r.Player.Play("e", path, 0, 3, y => replayed.TrySetResult(y)));
            r.Player.Stop();
        });
        Assert.True(replayed.Task.Wait(15000));
        Assert.Equal(PlayStatus.Ok, replayed.Task.Result.Status);

        var failed = r.Play("c", junk, 0, 3);
        // All-zero bytes named .wav fail with a message for the user, and Resume then has nothing
        // to resume.
        Assert.Equal((PlayStatus.Failed, "This File May Be Damaged or in a Format Windows Can't Play."), (failed.Status, failed.Message));
        Assert.False(Ui.Run(r.Player.Resume));
        r.Player.Dispose();
    }
}
