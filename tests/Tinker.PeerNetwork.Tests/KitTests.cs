/*
 * Checks QueuedTaskScheduler's priority order and concurrency limit, and Watchdog's repeating
 * callback. Gates, counters and semaphores let each test observe order or timing directly.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Tinker.Kit;
using Xunit;

namespace Tinker.PeerNetwork.Tests
{
	public class KitTests
	{
		[Fact]
		public void WaitingTasksOfTheLowerPriorityNumberRunFirstEachInOrder()
		{
			// Concurrency level 1 lets a single task run at a time, so queued work must wait and
			// its order can be observed.
			QueuedTaskScheduler scheduler = new QueuedTaskScheduler(TaskScheduler.Default, 1);
			TaskScheduler urgent = scheduler.ActivateNewQueue(0);
			TaskScheduler normal = scheduler.ActivateNewQueue(2);
			ManualResetEventSlim gate = new ManualResetEventSlim();
			List<string> order = new List<string>();
			List<Task> tasks = new List<Task>();

			// This task holds the only slot until the gate is set, so all four named tasks are
			// queued before any of them runs. Without it, "data 1" could start before the
			// keep-alives were queued.
			tasks.Add(Task.Factory.StartNew(() => gate.Wait(), CancellationToken.None, TaskCreationOptions.None, normal));
			foreach (string name in new[] { "data 1", "data 2", "keep-alive 1", "keep-alive 2" })
			{
				TaskScheduler queue = name.StartsWith("data") ? normal : urgent;
				tasks.Add(Task.Factory.StartNew(() => { lock (order) order.Add(name); }, CancellationToken.None, TaskCreationOptions.None, queue));
			}
			gate.Set();

			Assert.True(Task.WaitAll(tasks.ToArray(), 10000));
			// Queue 0 drains before queue 2 even though the data tasks were queued first. Within
			// each queue, the order of queuing holds.
			Assert.Equal(new[] { "keep-alive 1", "keep-alive 2", "data 1", "data 2" }, order);
		}

		[Fact]
		public void NoMoreThanTheConcurrencyLevelRunAtOnce()
		{
			QueuedTaskScheduler scheduler = new QueuedTaskScheduler(TaskScheduler.Default, 2);
			int running = 0, mostRunning = 0;
			List<Task> tasks = new List<Task>();
			for (int i = 0; i < 8; i++)
			{
				tasks.Add(Task.Factory.StartNew(() =>
				{
					int now = Interlocked.Increment(ref running);
					lock (tasks) mostRunning = System.Math.Max(mostRunning, now);
					// Each task stays until a second one runs beside it, so a third would be seen.
					SpinWait.SpinUntil(() => Volatile.Read(ref running) >= 2, 2000);
					Thread.Sleep(20);
					Interlocked.Decrement(ref running);
				}, CancellationToken.None, TaskCreationOptions.None, scheduler));
			}

			Assert.True(Task.WaitAll(tasks.ToArray(), 10000));
			// Exactly 2 is required. A lower value means two tasks never ran together; a higher
			// one means the limit was exceeded.
			Assert.Equal(2, mostRunning);
		}

		[Fact]
		public void WatchdogFiresAgainEachPeriodUntilStopped()
		{
			SemaphoreSlim fired = new SemaphoreSlim(0);
			Watchdog watchdog = new Watchdog(50, () => fired.Release());

			watchdog.Kick();
			Assert.True(fired.Wait(5000));
			Assert.True(fired.Wait(5000));
			watchdog.Stop();
			// Drains any release that raced with Stop. The test then expects 300 ms of silence,
			// which is six 50 ms periods.
			while (fired.Wait(300)) { }
			Assert.False(fired.Wait(300));
		}
	}
}
