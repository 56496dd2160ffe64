/*
 * Provides one process-wide USB manager around a UsbDeviceManager. Start and Stop forward to the
 * device manager, each raising Will and Did status events around the call. Device-manager
 * callbacks for daemon state, attach and detach become UsbManagerStatusUpdated events, with the
 * device set only for attach and detach. Events are raised on whatever thread makes the call.
 */
using System;
using System.Diagnostics;
using NLog;

using Tinker.Lightning;

namespace Tinker.PeerNetwork
{
	public class UsbManager : IUsbDeviceManagerDelegate
	{
		public enum StatusType
		{
			WillStart = 0,
			DidStart = 1,
			WillStop = 2,
			DidStop = 3,
			DidAttachDevice = 4,
			DidDetachDevice = 5,
			UsbmuxDaemonConnected = 6,
			UsbmuxDaemonDisconnected = 7,
		}

		/// <summary>
		/// Created on first access under syncLock, so concurrent first callers get the same object.
		/// </summary>
		public static UsbManager Instance
		{
			get {
				lock(syncLock)
				{
					if(instance == null)
					{
						instance = new UsbManager();
					}
					return instance;
				}
			}
		}

		public event EventHandler<UsbManagerStatusEventArgs> UsbManagerStatusUpdated;

		private static UsbManager instance = null;
		private static readonly object syncLock = new Object();
		private static Logger logger = LogManager.GetLogger(typeof(UsbManager).Name);

		private UsbDeviceManager deviceManager;

		private UsbManager()
		{
			deviceManager = new UsbDeviceManager(this);
		}

		/// <summary>
		/// If deviceManager.Start throws, WillStart has been raised but DidStart is not.
		/// </summary>
		public void Start()
		{
			var e = new UsbManagerStatusEventArgs(StatusType.WillStart, null);
			OnUsbManagerStatusUpdated(e);

			deviceManager.Start();
			logger.Info("USB manager started");

			e = new UsbManagerStatusEventArgs(StatusType.DidStart, null);
			OnUsbManagerStatusUpdated(e);
		}

		public void Stop()
		{
			var e = new UsbManagerStatusEventArgs(StatusType.WillStop, null);
			OnUsbManagerStatusUpdated(e);

			deviceManager.Stop();
			logger.Info("USB manager stopped");

			e = new UsbManagerStatusEventArgs(StatusType.DidStop, null);
			OnUsbManagerStatusUpdated(e);
		}

		/// <summary>
		/// Handlers run synchronously on the calling thread, which for device events is the thread
		/// the device manager calls back on.
		/// </summary>
		protected virtual void OnUsbManagerStatusUpdated(UsbManagerStatusEventArgs e)
		{
			if (UsbManagerStatusUpdated != null)
			{
				UsbManagerStatusUpdated(this, e);
			}
		}

		#region IUsbDeviceManagerDelegate

		void IUsbDeviceManagerDelegate.UsbDeviceManagerDidChangeState(UsbDeviceManager deviceManager, UsbDeviceManager.StateType state)
		{
			logger.Debug("USB manager did change state: {0}", state);

			// Only the Connected and Disconnected states raise events; any other state is only
			// logged.
			switch (state)
			{
			case UsbDeviceManager.StateType.Connected:
				{
					var e = new UsbManagerStatusEventArgs(StatusType.UsbmuxDaemonConnected, null);
					OnUsbManagerStatusUpdated(e);
				}
				break;
			case UsbDeviceManager.StateType.Disconnected:
				{
					var e = new UsbManagerStatusEventArgs(StatusType.UsbmuxDaemonDisconnected, null);
					OnUsbManagerStatusUpdated(e);
				}
				break;
			default:
				break;
			}
		}

		void IUsbDeviceManagerDelegate.UsbDeviceManagerDidAttachDevice(UsbDeviceManager deviceManager, UsbDevice device)
		{
			logger.Debug("USB manager did attach device {0}", device.ToString());

			var e = new UsbManagerStatusEventArgs(StatusType.DidAttachDevice, device);
			OnUsbManagerStatusUpdated(e);
		}

		void IUsbDeviceManagerDelegate.UsbDeviceManagerDidDetachDevice(UsbDeviceManager deviceManager, UsbDevice device)
		{
			logger.Debug("USB manager did detach device {0}", device.ToString());

			var e = new UsbManagerStatusEventArgs(StatusType.DidDetachDevice, device);
			OnUsbManagerStatusUpdated(e);
		}

		#endregion
	}

	/// <summary>
	/// Device is null for start, stop and daemon events and set for attach and detach.
	/// </summary>
	public class UsbManagerStatusEventArgs : EventArgs
	{
		public readonly UsbManager.StatusType Status;
		public readonly UsbDevice Device;

		public UsbManagerStatusEventArgs(UsbManager.StatusType status, UsbDevice device)
		{
			Status = status;
			Device = device;
		}
	}
}
