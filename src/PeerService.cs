/*
 * Links a frame coder to a transport for one peer. Outgoing payloads are encoded and tagged with
 * their metadata in the shared byte-array table. They are then written with a priority chosen by
 * message type. Incoming bytes are decoded and passed to the delegate. The transport is a
 * StreamService over a NetService, or another path that a subclass gives by overriding
 * SendRawData. Keep-alive frames are dropped on decode and not reported on send, and a lazily
 * built watchdog reports missing peer-info acknowledgements to the delegate.
 */
using System;
using NLog;

using Tinker.Lightning;
using Tinker.Kit;

namespace Tinker.PeerNetwork
{
	internal class PeerService : IStreamCoderDelegate, IStreamServiceDelegate
	{
		private static Logger logger = LogManager.GetLogger("PeerService");
		private const int MAX_NBR_OF_PEER_ACK_RETRY = 5;

		private IPeerServiceDelegate serviceDelegate;

		protected StreamService StreamService { get; private set; }

		protected FrameCoder Coder { get; private set; }

		private Watchdog peerAckWatchdog;
		/// <summary>
		/// On each timeout the callback reports to the delegate while the counter is below 5, so
		/// five timeouts are reported, counter 1 through 5. The sixth timeout resets the counter to
		/// 0 without reporting, and the next one starts a new round of five.
		/// </summary>
		public Watchdog PeerAckWatchdog
		{
			get {
				if(peerAckWatchdog == null)
				{
					peerAckWatchdog = new Watchdog(1000, () => {
						if(peerAckRetryCounter < MAX_NBR_OF_PEER_ACK_RETRY)
						{
							peerAckRetryCounter++;
							logger.Debug("PeerService ({0}) PeerInfo acknowledgement timeout", GetHashCode());
							if(serviceDelegate != null)
							{
								serviceDelegate.PeerServiceTimeoutInReceivingPeerInfoAck(this);
							}
						}
						else
						{
							peerAckRetryCounter = 0;
						}
					});
				}
				return peerAckWatchdog;
			}
		}
		private int peerAckRetryCounter = 0;

		/// <summary>
		/// The peer ID's name wins even when it is null; only without a peer ID is the NetService
		/// name used. A null result becomes an empty string.
		/// </summary>
		public virtual string Name {
			get { 
				string peerName = string.Empty;
				if (PeerId != null)
				{
					peerName = PeerId.Name;
				}
				else if (NetService != null)
				{
					peerName = NetService.Name;
				}
				return (peerName == null) ? string.Empty : peerName;
			}
		}
		public PeerID PeerId { get; set; }
		public NetService NetService { get; private set; }
		public object Context { get; set; }
		public bool ShouldRetryConnection { get; set; }
		public bool PeerAckReceived { get; set;}

		public bool Client { get; set; }

		public bool ConnectionRejected { get; set; }


		/// <summary>
		/// Leaves StreamService null until StreamServiceDidStart sets it; subclasses built this way
		/// send through their own SendRawData.
		/// </summary>
		internal PeerService(IPeerServiceDelegate serviceDelegate)
		{
			this.serviceDelegate = serviceDelegate;
			Coder = new FrameCoder(this);
		}

		internal PeerService(NetService netService, IPeerServiceDelegate serviceDelegate)
		{
			this.serviceDelegate = serviceDelegate;
			NetService = netService;
			Coder = new FrameCoder(this);
			StreamService = new StreamService(netService, this);
		}

		/// <summary>
		/// The metadata is cloned so the caller's copy is not changed, and DataSize is set to the
		/// payload length before encoding. Encoded frames come back through StreamCoderEncodedData.
		/// </summary>
		internal void SendData(byte[] data, Metadata metadata)
		{
			var m = metadata.Clone();
			m.DataSize = (uint)data.Length;
			Coder.EncodeData(data, m);
		}

		internal virtual void RequestToStop(bool restart)
		{
			ShouldRetryConnection = restart;
			if (StreamService != null)
			{
				StreamService.RequestToStop ();
			}
		}

		/// <summary>
		/// True only when a peer ID is set and the acknowledgement flag has been raised.
		/// </summary>
		internal bool ShouldConfirmConnection()
		{
			if (PeerId == null || !PeerAckReceived)
			{
				return false;
			}

			return true;
		}

		virtual protected void SendRawData(byte[] data, StreamService.Priority priority)
		{
			StreamService.SendData(data, priority);
		}

		#region StreamCoderDelegate

		public void StreamCoderDecodedData(StreamCoder coder, byte[] data, Metadata metadata)
		{
			logger.Debug("PeerService ({0}) decoded data", GetHashCode());

			if (metadata.MessageType == Metadata.Type.KeepAliveType)
			{
				logger.Warn("PeerService ({0}) decoded unhandled KEEPALIVE data", GetHashCode());
				return;
			}

			if (serviceDelegate != null)
			{
				serviceDelegate.PeerServiceDidReceiveData(this, data, metadata);
			}
		}

		public void StreamCoderEncodedData(StreamCoder coder, byte[] data, Metadata metadata)
		{
			logger.Debug("PeerService ({0}) encoded data", GetHashCode());

			// Tagging the encoded array is what lets the stream's send-completion and cancel
			// callbacks read the metadata back with GetMetadata.
			data.SetMetadata(metadata);

			// Keep-alive goes at very high priority, netstat at high, and every other type at
			// normal.
			StreamService.Priority priority = StreamService.Priority.NormalPriority;
			if (metadata.MessageType == Metadata.Type.KeepAliveType)
			{
				priority = StreamService.Priority.VeryHighPriority;
			}
			else if (metadata.MessageType == Metadata.Type.NetstatType)
			{
				priority = StreamService.Priority.HighPriority;
			}
			SendRawData(data, priority);
		}

		#endregion

		#region StreamServiceDelegate

		public void StreamServiceDidReceiveData(StreamService service, byte[] data)
		{
			Coder.DecodeData(data);
		}

		public void StreamServiceDidSendData(StreamService service, byte[] data)
		{
			// Keep-alive sends end here without reaching the delegate.
			Metadata metadata = data.GetMetadata();

			if (metadata.MessageType == Metadata.Type.KeepAliveType)
			{
				return;
			}

			if (serviceDelegate != null)
			{
				serviceDelegate.PeerServiceDidSendData(this, data, data.GetMetadata());
			}
		}

		public void StreamServiceDidSendIncompleteData(StreamService service, byte[] data, uint bytesSent)
		{
			if (serviceDelegate != null)
			{
				serviceDelegate.PeerServiceDidSendIncompleteData(this, data, data.GetMetadata());
			}
		}

		public bool StreamServiceShouldEndSendingData(StreamService service, byte[] data)
		{
			var metadata = data.GetMetadata();
			// Keep-alive and netstat frames are never cancelled. Other frames ask the delegate,
			// and without a delegate sending continues.
			if(metadata.MessageType == Metadata.Type.KeepAliveType || metadata.MessageType == Metadata.Type.NetstatType)
			{
				return false;
			}
			
			if (serviceDelegate != null)
			{
				return serviceDelegate.PeerServiceShouldEndSendingData(this, data, data.GetMetadata());
			}
			return false;
		}

		public void StreamServiceDidStart(StreamService service)
		{
			// This can run before the constructor has stored the StreamService, and the delegate
			// sends through it at once.
			StreamService = service;
			logger.Debug("PeerService ({0}) did start", GetHashCode());
			if (serviceDelegate != null)
			{
				serviceDelegate.PeerServiceDidStart(this);
			}
		}

		public void StreamServiceDidStop(StreamService service)
		{
			logger.Debug("PeerService ({0}) did stop", GetHashCode());
			if (serviceDelegate != null)
			{
				serviceDelegate.PeerServiceDidStop(this);
			}
		}

		public void StreamServiceError(StreamService service, string error)
		{
			if (serviceDelegate != null)
			{
				serviceDelegate.PeerServiceError(this, error);
			}
		}

		#endregion
	}
}
