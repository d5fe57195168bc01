using System.Collections.Concurrent;

namespace Kurator;

/// Named serial queue: FIFO onto one long-running background thread; failures
/// are swallowed so one bad block never kills the queue. `Sync` is for deliberate
/// cross-queue waits only — never call it from the queue's own thread (self-deadlock).
public sealed class SerialQueue
{
	private readonly Thread thread;
	private readonly BlockingCollection<Action> jobs = new();

	public SerialQueue(string name)
	{
		// Background, so an idle queue does not keep the process alive.
		thread = new Thread(Run) { IsBackground = true, Name = name };
		thread.Start();
	}

	private void Run()
	{
		foreach (var job in jobs.GetConsumingEnumerable())
		{
			try { job(); }
			catch (Exception ex) { System.Diagnostics.Debug.WriteLine($"SerialQueue({thread.Name}): {ex}"); }
		}
	}

	public void Async(Action job) => jobs.Add(job);

	/// Block the caller until the block has run on this queue.
	public void Sync(Action? job = null)
	{
		using var done = new ManualResetEventSlim(false);
		// With a null job this acts as a barrier that returns once everything queued earlier has
		// run.
		jobs.Add(() =>
		{
			try { job?.Invoke(); }
			finally { done.Set(); }
		});
		done.Wait();
	}

	/// Queue `job` on this queue after `seconds`.
	public void SyncAfter(double seconds, Action job)
	{
		_ = System.Threading.Tasks.Task.Delay(TimeSpan.FromSeconds(seconds))
			.ContinueWith(_ => Async(job));
	}
}
