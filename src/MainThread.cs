using System.Collections.Concurrent;
using System.Diagnostics;

namespace Kurator;

/// Small event-loop core: main-thread posting + delayed main-thread calls.
/// `Post` marshals work onto the UI thread. `After` schedules work on the main
/// thread after a delay.
public static class MainThread
{
	private static System.Threading.SynchronizationContext? context;
	private static int threadId = -1;

	private static readonly ConcurrentDictionary<System.Threading.Timer, byte> pendingTimers = new();
	private static readonly Stopwatch clock = Stopwatch.StartNew();

	public static void Install(System.Threading.SynchronizationContext ctx)
	{
		context = ctx;
		threadId = Environment.CurrentManagedThreadId;
	}

	/// <summary>
	/// False before Install, since no managed thread id is -1.
	/// </summary>
	public static bool IsCurrent => Environment.CurrentManagedThreadId == threadId;

	public static void Post(Action body)
	{
		var ctx = context;
		if (ctx == null)
		{
			body(); // before Install: run inline
			return;
		}
		// Post never blocks the caller, and the continuation is always deferred,
		// even when called from the UI thread itself.
		ctx.Post(_ =>
		{
			try { body(); }
			catch (Exception ex) { System.Diagnostics.Debug.WriteLine($"MainThread.Post: {ex}"); }
		}, null);
	}

	/// Run `body` on the main thread after `seconds`.
	public static void After(double seconds, Action body)
	{
		// Zero or negative delays skip the timer and post directly.
		if (seconds <= 0)
		{
			Post(body);
			return;
		}
		System.Threading.Timer? timer = null;
		timer = new System.Threading.Timer(
			_ => Post(body),
			null,
			TimeSpan.FromSeconds(seconds),
			System.Threading.Timeout.InfiniteTimeSpan);
		// The dictionary keeps a reference to each timer so it cannot be collected before it
		// fires.
		pendingTimers[timer] = 0;
		// Dispose 100 ms after the due time, once the one-shot callback has had time to post, then
		// drop the reference.
		_ = System.Threading.Tasks.Task.Delay(
			TimeSpan.FromSeconds(seconds) + TimeSpan.FromMilliseconds(100)).ContinueWith(_ =>
			{
				pendingTimers.TryRemove(timer, out var _);
				timer.Dispose();
			});
	}

	/// Monotonic seconds since launch.
	public static double Now => clock.Elapsed.TotalSeconds;
}
