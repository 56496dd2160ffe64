using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Tinker.Kit
{
	/// <summary>
	/// Runs the tasks queued to it, or to any queue made by ActivateNewQueue, on a target scheduler,
	/// never more than maxConcurrencyLevel of them at once. Among waiting tasks, the queue with the
	/// lower priority number goes first; each queue keeps its own order. Tasks queued to this
	/// scheduler itself wait with priority 0, ahead of the queues of the same priority.
	/// </summary>
	public class QueuedTaskScheduler : TaskScheduler
	{
		private readonly TaskScheduler target;
		private readonly int maxConcurrencyLevel;
		private readonly object syncLock = new object();
		// Kept sorted by priority; a queue is placed after those of the same priority.
		private readonly List<TaskQueue> queues = new List<TaskQueue>();
		private int runningWorkers = 0;

		private class TaskQueue
		{
			internal int Priority;
			internal Queue<Task> Tasks = new Queue<Task>();
			internal Func<Task, bool> Execute;
		}

		private class QueueScheduler : TaskScheduler
		{
			private readonly QueuedTaskScheduler owner;
			internal readonly TaskQueue Queue;

			internal QueueScheduler(QueuedTaskScheduler owner, int priority)
			{
				this.owner = owner;
				Queue = new TaskQueue() { Priority = priority, Execute = TryExecuteTask };
			}

			public override int MaximumConcurrencyLevel { get { return owner.maxConcurrencyLevel; } }

			protected override void QueueTask(Task task)
			{
				owner.Enqueue(Queue, task);
			}

			protected override bool TryExecuteTaskInline(Task task, bool taskWasPreviouslyQueued)
			{
				return false;
			}

			protected override IEnumerable<Task> GetScheduledTasks()
			{
				return owner.ScheduledTasks(Queue);
			}
		}

		public QueuedTaskScheduler(TaskScheduler target, int maxConcurrencyLevel)
		{
			if (target == null)
			{
				throw new ArgumentNullException("target");
			}
			if (maxConcurrencyLevel < 1)
			{
				throw new ArgumentOutOfRangeException("maxConcurrencyLevel");
			}

			this.target = target;
			this.maxConcurrencyLevel = maxConcurrencyLevel;
			queues.Add(new TaskQueue() { Priority = 0, Execute = TryExecuteTask });
		}

		public override int MaximumConcurrencyLevel { get { return maxConcurrencyLevel; } }

		public TaskScheduler ActivateNewQueue(int priority)
		{
			QueueScheduler scheduler = new QueueScheduler(this, priority);
			lock (syncLock)
			{
				int index = queues.FindIndex(q => q.Priority > priority);
				queues.Insert(index < 0 ? queues.Count : index, scheduler.Queue);
			}
			return scheduler;
		}

		protected override void QueueTask(Task task)
		{
			Enqueue(queues[0], task);
		}

		protected override bool TryExecuteTaskInline(Task task, bool taskWasPreviouslyQueued)
		{
			return false;
		}

		protected override IEnumerable<Task> GetScheduledTasks()
		{
			return ScheduledTasks(null);
		}

		private IEnumerable<Task> ScheduledTasks(TaskQueue queue)
		{
			lock (syncLock)
			{
				return queues.Where(q => queue == null || q == queue).SelectMany(q => q.Tasks).ToArray();
			}
		}

		private void Enqueue(TaskQueue queue, Task task)
		{
			bool startWorker = false;
			lock (syncLock)
			{
				queue.Tasks.Enqueue(task);
				if (runningWorkers < maxConcurrencyLevel)
				{
					runningWorkers++;
					startWorker = true;
				}
			}

			if (startWorker)
			{
				Task.Factory.StartNew(RunWaitingTasks, CancellationToken.None, TaskCreationOptions.None, target);
			}
		}

		// A worker takes the first waiting task of the most urgent queue until none is left.
		private void RunWaitingTasks()
		{
			while (true)
			{
				TaskQueue queue;
				Task task;
				lock (syncLock)
				{
					queue = queues.FirstOrDefault(q => q.Tasks.Count > 0);
					if (queue == null)
					{
						runningWorkers--;
						return;
					}
					task = queue.Tasks.Dequeue();
				}

				queue.Execute(task);
			}
		}
	}
}
