/*
 * Drives a NetService's network stream in both directions. Writes are queued as tasks on four
 * queues of one scheduler, one queue per Priority value, and that scheduler is created with a
 * concurrency of 1. Reads run in a long-running loop that hands each chunk to the delegate. Start
 * and stop flags guarded by syncLock let each half start and stop once. DidStart is reported only
 * when both halves run, and DidStop only when both have stopped. Stop and error callbacks are
 * serialized on a separate delegate queue, while data callbacks run on the read loop or write
 * task.
 */
using System;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

using NLog;
using Tinker.Kit;

namespace Tinker.PeerNetwork
{
	internal class StreamService
	{
		public enum Priority
		{
			VeryHighPriority = 0,
			HighPriority = 1,
			NormalPriority = 2,
			LowPriority = 3
		};

		private static Logger logger = LogManager.GetLogger("StreamService");
		/// <summary>
		/// 512 KiB, which is 524288 bytes. Each read allocates a fresh buffer of this size and
		/// copies out only the bytes read.
		/// </summary>
		private const uint READ_SIZE = 1024 * 512;

		private IStreamServiceDelegate serviceDelegate;

		private NetService netService;
		private NetworkStream networkStream;

		private QueuedTaskScheduler scheduler;
		private TaskScheduler veryHighPriorityScheduler;
		private TaskScheduler highPriorityScheduler;
		private TaskScheduler normalPriorityScheduler;
		private TaskScheduler lowPriorityScheduler;
		private CancellationTokenSource cancelToken;

		private readonly object syncLock = new Object();
		private QueuedTaskScheduler delegateQueue;
		private CancellationTokenSource delegateCancelSource;
		private bool inputStarted = false;
		private bool stopInputRequested = false;
		private bool outputStarted = false;
		private bool stopOutputRequested = false;

		internal StreamService(NetService netService, IStreamServiceDelegate serviceDelegate)
		{
			this.netService = netService;
			this.serviceDelegate = serviceDelegate;

			networkStream = netService.Stream;
			delegateQueue = new QueuedTaskScheduler(TaskScheduler.Default, 1);
			delegateCancelSource = new CancellationTokenSource();

			// With no stream, the error is reported and no scheduler is built; outputStarted stays
			// false, so SendData ignores every call.
			if (networkStream == null)
			{
				InvokeErrorDelegate(string.Format("StreamService ({0}) FAILED to get network stream", GetHashCode()));
				return;
			}

			scheduler = new QueuedTaskScheduler(TaskScheduler.Default, 1);
			// Each queue is keyed by the numeric value of its Priority member, from 0 for very
			// high to 3 for low.
			veryHighPriorityScheduler = scheduler.ActivateNewQueue((int)Priority.VeryHighPriority);
			highPriorityScheduler = scheduler.ActivateNewQueue((int)Priority.HighPriority);
			normalPriorityScheduler = scheduler.ActivateNewQueue((int)Priority.NormalPriority);
			lowPriorityScheduler = scheduler.ActivateNewQueue((int)Priority.LowPriority);

			inputStarted = stopInputRequested = false;
			outputStarted = stopOutputRequested = false;

			// Output starts first, so its DidStart check sees input still off and stays silent.
			// When input starts, both flags are true and StreamServiceDidStart fires once.
			Task.Run(() => {
				StartOutputStream();
				StartInputStream();
			});

		}

		~StreamService()
		{
			RequestToStop();
		}

		internal void RequestToStop()
		{
			StopInputStream();
			StopOutputStream();
		}

		/// <summary>
		/// Data is dropped silently when output is not running or the array is null.
		/// </summary>
		internal void SendData(byte[] data, Priority priority = Priority.NormalPriority)
		{
			if (!outputStarted || data == null)
			{
				return;
			}

			TaskScheduler s;
			switch (priority)
			{
				case Priority.VeryHighPriority:
					s = veryHighPriorityScheduler;
					break;
				case Priority.HighPriority:
					s = highPriorityScheduler;
					break;
				case Priority.LowPriority:
					s = lowPriorityScheduler;
					break;
				default:
					s = normalPriorityScheduler;
					break;
			}

			// The metadata is captured now and attached again inside the task, because the same
			// array could be given other metadata before the queued write runs.
			var metadata = data.GetMetadata().Clone();
			Task.Factory.StartNew(() => {

				data.SetMetadata(metadata);
				// The delegate can cancel a queued write before it begins; that is reported as
				// incomplete with 0 bytes sent.
				if (ShouldEndSendingData(data))
				{
					InvokeDidSendIncompleteDataDelegate(data, 0);
					return;
				}

				try
				{
					networkStream.Write(data, 0, data.Length);
					data.SetMetadata(metadata);
					// Once a stop has been requested, neither a finished write nor a write error
					// is reported.
					if (!stopOutputRequested)
					{
						InvokeDidSendDataDelegate(data);
					}

				}
				catch (Exception e)
				{
					if (!stopOutputRequested)
					{
						var error = string.Format("StreamService ({0}) FAILED to write to output stream due to {1}", GetHashCode(), e.Message);
						logger.Warn(error);
						InvokeErrorDelegate(error);
					}
				}
			}, cancelToken.Token, TaskCreationOptions.None, s);
		}

		private void StartInputStream()
		{
			lock (syncLock)
			{
				// A second start while running, or while a stop is pending, is ignored.
				if (inputStarted || stopInputRequested)
				{
					return;
				}
				inputStarted = true;
				stopInputRequested = false;
			}

			logger.Debug("StreamService ({0}) will start input stream", GetHashCode());

			if (!networkStream.CanRead)
			{
				logger.Error("StreamService ({0}) FAILED to start as input stream is not readable", GetHashCode());
				inputStarted = false;
				return;
			}

			logger.Debug("StreamService ({0}) did start input stream", GetHashCode());
			InvokeDidStartDelegate();

			Task.Factory.StartNew(() => {

				int bytes = 0;
				string error = null;
				// StopInputStream closes the stream rather than waiting. If that makes a blocked
				// Read throw, the catch sees stopInputRequested set and raises no error.
				while(!stopInputRequested)
				{
					try
					{
						byte[] buffer = new byte[READ_SIZE];
						bytes = networkStream.Read(buffer, 0, buffer.Length);
						logger.Debug("StreamService ({0}) read {1} bytes of data", GetHashCode(), bytes);

						if (bytes > 0)
						{
							var data = new byte[bytes];
							Array.Copy(buffer, 0, data, 0, bytes);

							InvokeDidReceiveDataDelegate(data);
						}
						else if (bytes == 0)
						{
							logger.Warn("StreamService ({0}) read 0 byte from input stream", GetHashCode());

							Task.Run(() => {
								RequestToStop();
							});
							break;
						}
						else
						{
							// A negative count is treated as a read failure.
							if(!stopInputRequested)
							{
								error = string.Format("StreamService ({0}) FAILED to read from input stream", GetHashCode());
								logger.Error(error);
							}
							break;
						}
					}
					catch (Exception e)
					{
						if(!stopInputRequested)
						{
							error = string.Format("StreamService ({0}) FAILED to read from input stream due to {1}", GetHashCode(), e.Message);
							logger.Warn(error);
						}
						break;
					}
				}

				if(!string.IsNullOrEmpty(error))
				{
					InvokeErrorDelegate(error);
				}

				logger.Debug("StreamService ({0}) did stop input stream", GetHashCode());

				// The flags are cleared before the DidStop check, so DidStop is reported here only
				// if output has already stopped as well.
				inputStarted = false;
				stopInputRequested = false;
				InvokeDidStopDelegate();

			}, TaskCreationOptions.LongRunning);
		}

		private void StopInputStream()
		{
			lock (syncLock)
			{
				// Stopping is ignored when input is not running or a stop is already pending.
				if (!inputStarted || stopInputRequested)
				{
					return;
				}
				stopInputRequested = true;
			}

			logger.Debug("StreamService ({0}) will stop input stream", GetHashCode());
			networkStream.Close();

			// we don't wait for input to actually stop as it might be blocking waiting for incoming data
		}

		private void StartOutputStream()
		{
			lock (syncLock)
			{
				if (outputStarted || stopOutputRequested)
				{
					return;
				}
				// The token is created before outputStarted is set, because SendData uses it as
				// soon as outputStarted is true.
				cancelToken = new CancellationTokenSource();
				outputStarted = true;
				stopOutputRequested = false;
			}
			logger.Debug("StreamService ({0}) will start output stream", GetHashCode());

			if (!networkStream.CanWrite)
			{
				logger.Error("StreamService ({0}) FAILED to start as output stream is not writable", GetHashCode());
				outputStarted = false;
				return;
			}

			logger.Debug("StreamService ({0}) did start output stream", GetHashCode());
			InvokeDidStartDelegate();
		}

		private void StopOutputStream()
		{
			lock (syncLock)
			{
				if (!outputStarted || stopOutputRequested)
				{
					return;
				}
				stopOutputRequested = true;
			}

			logger.Debug ("StreamService ({0}) will stop output stream", GetHashCode());

			// Queued writes are cancelled first. Closing the stream then ends a write in progress,
			// whose error is suppressed because stopOutputRequested is set.
			cancelToken.Cancel();

			networkStream.Close();

			logger.Debug("StreamService ({0}) did stop output stream", GetHashCode());
			// Both flags are cleared so output could be started again; DidStop then fires only if
			// input has also ended.
			outputStarted = false;
			stopOutputRequested = false;
			InvokeDidStopDelegate();
		}

		#region Delegate

		/// <summary>
		/// DidStart runs on the calling thread. DidStop and errors go through delegateQueue, which
		/// is created with a concurrency of 1, so they are delivered one at a time.
		/// </summary>
		private void InvokeDidStartDelegate()
		{
			bool invokeDidStart = false;
			lock (syncLock)
			{
				invokeDidStart = inputStarted && outputStarted;
			}

			if (invokeDidStart)
			{
				if (serviceDelegate != null)
				{
					serviceDelegate.StreamServiceDidStart(this);
				}
			}
		}

		private void InvokeDidStopDelegate()
		{
			bool invokeDidStop = false;
			lock (syncLock)
			{
				invokeDidStop = !inputStarted && !outputStarted;
			}

			if (invokeDidStop)
			{
				Task.Factory.StartNew(() => {
					if (serviceDelegate != null)
					{
						serviceDelegate.StreamServiceDidStop(this);
					}
				}, delegateCancelSource.Token, TaskCreationOptions.None, delegateQueue);
			}
		}

		private void InvokeErrorDelegate(string error)
		{
			Task.Factory.StartNew(() => {
				if (serviceDelegate != null)
				{
					serviceDelegate.StreamServiceError(this, error);
				}
			}, delegateCancelSource.Token, TaskCreationOptions.None, delegateQueue);
		}

		/// <summary>
		/// Runs on the read loop, so the delegate's work delays the next read.
		/// </summary>
		private void InvokeDidReceiveDataDelegate(byte[] data)
		{
			if (serviceDelegate != null)
			{
				serviceDelegate.StreamServiceDidReceiveData(this, data);
			}
		}

		private void InvokeDidSendDataDelegate(byte[] data)
		{
			if (serviceDelegate != null)
			{
				serviceDelegate.StreamServiceDidSendData(this, data);
			}
		}

		private void InvokeDidSendIncompleteDataDelegate(byte[] data, uint bytesSent)
		{
			if (serviceDelegate != null)
			{
				serviceDelegate.StreamServiceDidSendIncompleteData(this, data, bytesSent);
			}
		}

		private bool ShouldEndSendingData(byte[] data)
		{
			if (serviceDelegate != null)
			{
				return serviceDelegate.StreamServiceShouldEndSendingData(this, data);
			}
			return false;
		}

		#endregion
	}
}
