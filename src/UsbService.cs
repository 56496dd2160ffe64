/*
 * Acts as a peer service that carries frames over a USB device connection instead of a
 * StreamService. Encoded frames are written straight to the connection, and received bytes go to
 * the inherited coder. Connection state changes become the delegate's start and stop calls. Start
 * and Stop connect and disconnect, and RequestToStop also disconnects after the base records the
 * retry flag.
 */
using System;
using System.Threading.Tasks;
using NLog;

using Tinker.Lightning;
using Tinker.Kit;

namespace Tinker.PeerNetwork
{
	internal class UsbService : PeerService, IUsbDeviceConnectionDelegate
	{
		private static Logger logger = LogManager.GetLogger(typeof(UsbService).Name);

		/// <summary>
		/// A separate reference is kept because the base class's delegate field is private.
		/// </summary>
		private IPeerServiceDelegate serviceDelegate;

		private UsbDeviceConnection connection;

		public UsbDevice Device
		{
			get { return connection.Device; }
		}

		/// <summary>
		/// Falls back to the device serial number when neither a peer ID nor a NetService gives a
		/// name.
		/// </summary>
		public override string Name
		{
			get {
				string peerName = base.Name;
				if (string.IsNullOrEmpty(peerName))
				{
					peerName = Device.SerialNumber;
				}
				return (peerName == null) ? string.Empty : peerName;
			}
		}

		internal UsbService(UsbDevice device, uint port, IPeerServiceDelegate serviceDelegate)
			: base(serviceDelegate)
		{
			this.serviceDelegate = serviceDelegate;
			connection = new UsbDeviceConnection(device, port, this);
		}

		internal void Start()
		{
			connection.Connect();
		}

		internal void Stop()
		{
			connection.Disconnect();
		}

		#region PeerService overrides

		/// <summary>
		/// The base call records ShouldRetryConnection; StreamService stays null in this class, so
		/// the disconnect below does the stopping.
		/// </summary>
		internal override void RequestToStop(bool restart)
		{
			base.RequestToStop(restart);
			Stop();
		}

		/// <summary>
		/// The priority is ignored; every frame goes straight to the connection.
		/// </summary>
		protected override void SendRawData(byte[] data, StreamService.Priority priority)
		{
			connection.WriteData(data);
		}

		#endregion

		#region UsbDeviceConnectionDelegate

		void IUsbDeviceConnectionDelegate.UsbDeviceConnectionDidChangeState(UsbDeviceConnection connection, UsbDeviceConnection.StateType state)
		{
			switch (state)
			{
				case UsbDeviceConnection.StateType.Disconnected:
					{
						// Delegate calls are posted to the thread pool instead of running on the
						// connection's callback thread; other states raise nothing.
						Task.Run(() => {
							logger.Debug("UsbService ({0}) did stop", GetHashCode());
							if (serviceDelegate != null)
							{
								serviceDelegate.PeerServiceDidStop(this);
							}
						});
					}
					break;
				case UsbDeviceConnection.StateType.Connected:
					{
						Task.Run(() => {
							logger.Debug("UsbService ({0}) did start", GetHashCode());
							if (serviceDelegate != null)
							{
								serviceDelegate.PeerServiceDidStart(this);
							}
						});
					}
					break;
			}
		}

		void IUsbDeviceConnectionDelegate.UsbDeviceConnectionDidReceiveData(UsbDeviceConnection connection, byte[] data)
		{
			if (Coder != null)
			{
				Coder.DecodeData(data);
			}
		}

		void IUsbDeviceConnectionDelegate.UsbDeviceConnectionDidFailToConnect(UsbDeviceConnection connection, string error)
		{
			logger.Warn("UsbService ({0}) FAILED to connect due to {1}", GetHashCode(), error);
			if (serviceDelegate != null)
			{
				serviceDelegate.PeerServiceError(this, error);
			}
		}

		void IUsbDeviceConnectionDelegate.UsbDeviceConnectionDidSendData(UsbDeviceConnection connection, byte[] data)
		{
			Metadata metadata = data.GetMetadata();

			// Unlike the stream path, missing metadata is allowed here and still reported to the
			// delegate; only keep-alive sends are skipped.
			if (metadata != null && metadata.MessageType == Metadata.Type.KeepAliveType)
			{
				return;
			}

			if (serviceDelegate != null)
			{
				serviceDelegate.PeerServiceDidSendData(this, data, metadata);
			}
		}

		#endregion
	}
}
