/*
 * Coordinates peer connections over two transports: network services found and advertised through
 * Discovery, and USB devices reported by UsbManager. A new PeerService waits in
 * connectingPeerServices while both sides swap PeerIDs. ConfirmPeerConnection then moves it to
 * connectedPeerServices, settles duplicate or cross-transport connections, and reports to the
 * ICoreDelegate. Requests to connect to a name that has not resolved yet are queued in contexts.
 * DiscoveryDidResolveService replays them, and a 10-second timer reports failure. syncLock guards
 * the dictionaries, both sets and serviceToSwitch. Timer continuations and callbacks from
 * discovery, USB and peer services all read and change them.
 */
namespace Tinker.PeerNetwork
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using System.Threading.Tasks;
	using Kit;
	using Lightning;

	/// <summary>
	/// Implements both delegate interfaces, so Discovery and every PeerService created here report
	/// back to this object. It passes events on to the ICoreDelegate, checking that delegate for
	/// null at each call.
	/// </summary>
	internal class Core : IDiscoveryDelegate, IPeerServiceDelegate
	{
		/// <summary>
		/// Domain passed to the single Discovery built in CreateDiscoveryIfRequired.
		/// </summary>
		private const string DOMAIN = "local.";
		/// <summary>
		/// Milliseconds that ConnectToPeer waits for an unresolved peer name before reporting
		/// failure.
		/// </summary>
		private const int CONNECTION_TIME_OUT = 10000; // 10 seconds
		/// <summary>
		/// Port handed to each UsbService created when a USB device attaches.
		/// </summary>
		private const uint USB_LISTEN_PORT = 5001;

		/// <summary>
		/// Built by the first StartBrowser or StartAdvertiser call and null before that, which is
		/// why the Stop and Restart methods check it.
		/// </summary>
		private Discovery discovery = null;

		private PeerID localPeerId;
		private ICoreDelegate coreDelegate;

		private string advertisedName;
		private string serviceType;

		/// <summary>
		/// Outcome that ConfirmPeerConnection uses to choose between its accept and reject
		/// branches.
		/// </summary>
		private enum PeerConnectionState
		{
			RejectPeerConnection = 0,
			ConfirmingPeerConnection = 1,
			ConfirmedPeerConnection = 2
		}

		/// <summary>
		/// Same-device connection on the other transport, waiting for ConfirmConnectionSwitch or
		/// CancelConnectionSwitch. Only one is held, so a later candidate replaces it.
		/// </summary>
		private PeerService serviceToSwitch = null;

		/// <summary>
		/// Resolved services keyed by advertised name. Filled on resolve, emptied on removal, and
		/// read by ConnectToPeer and PeerFound.
		/// </summary>
		private Dictionary<string, NetService> availableNetServices = new Dictionary<string, NetService>();

		/// <summary>
		/// Connect contexts keyed by peer name, waiting for the name to resolve or for a retry.
		/// DiscoveryDidResolveService replays any entry it finds here.
		/// </summary>
		private Dictionary<string, object> contexts = new Dictionary<string, object>();
		/// <summary>
		/// Services that have started but have not finished the PeerID exchange.
		/// </summary>
		private HashSet<PeerService> connectingPeerServices = new HashSet<PeerService>();
		/// <summary>
		/// Services whose exchange has been confirmed. Sending, encryption lookup and disconnects
		/// search this set by name.
		/// </summary>
		private HashSet<PeerService> connectedPeerServices = new HashSet<PeerService>();

		/// <summary>
		/// Held for every read or change of the shared collections, because timer continuations and
		/// delegate callbacks may run at the same time.
		/// </summary>
		private readonly object syncLock = new object();
		/// <summary>
		/// Replaced on each delayed start, so StopUsbManager cancels only the most recent pending
		/// start.
		/// </summary>
		private System.Threading.CancellationTokenSource usbStartDelay = new System.Threading.CancellationTokenSource();

		private static NLog.Logger logger = NLog.LogManager.GetLogger("Core");

		/// <summary>
		/// The delegate may be null; every callback site checks it before calling.
		/// </summary>
		internal Core(PeerID peerId, ICoreDelegate coreDelegate)
		{
			localPeerId = peerId;
			this.coreDelegate = coreDelegate;
		}

		#region Start and Stop

		/// <summary>
		/// Only the first call's name and prefix take effect, because the Discovery object is built
		/// once and then reused.
		/// </summary>
		internal void StartBrowser(string name, string serviceTypePrefix)
		{
			CreateDiscoveryIfRequired(name, serviceTypePrefix);
			discovery.Search();
		}

		internal void StopBrowser()
		{
			if (discovery != null)
			{
				discovery.StopSearch();
			}
		}

		internal void RestartBrowser()
		{
			if (discovery != null)
			{
				discovery.Research();
			}
		}

		internal void StartAdvertiser(string name, string serviceTypePrefix)
		{
			CreateDiscoveryIfRequired(name, serviceTypePrefix);
			discovery.Publish();
		}

		internal void StopAdvertiser()
		{
			if (discovery != null)
			{
				discovery.StopPublish();
			}
		}

		internal void RestartAdvertiser()
		{
			if (discovery != null)
			{
				discovery.Republish();
			}
		}

		/// <summary>
		/// With delay set, the subscription and Start run 3000 ms later, and only if that delay
		/// completed without being cancelled.
		/// </summary>
		internal void StartUsbManager(bool delay)
		{
			if (delay)
			{
				// A stop within the delay cancels this start.
				usbStartDelay = new System.Threading.CancellationTokenSource();
				Task.Delay(3000, usbStartDelay.Token).ContinueWith(t =>
				{
					UsbManager.Instance.UsbManagerStatusUpdated += UsbManager_UsbManagerStatusUpdated;
					UsbManager.Instance.Start();
				}, TaskContinuationOptions.OnlyOnRanToCompletion);
			}
			else
			{
				UsbManager.Instance.UsbManagerStatusUpdated += UsbManager_UsbManagerStatusUpdated;
				UsbManager.Instance.Start();
			}
		}

		/// <summary>
		/// Cancels any pending delayed start first, then stops the manager and unsubscribes so
		/// later status events are ignored.
		/// </summary>
		internal void StopUsbManager()
		{
			usbStartDelay.Cancel();
			UsbManager.Instance.Stop();
			UsbManager.Instance.UsbManagerStatusUpdated -= UsbManager_UsbManagerStatusUpdated;
		}

		#endregion

		#region Connect and Disconnect

		/// <summary>
		/// There are four outcomes. A peer that is already connected is reported connected at once
		/// with the new context. A connection already in progress makes this call do nothing. A
		/// resolved name is resolved again and gets a new PeerService. An unresolved name has its
		/// context queued and a timeout started.
		/// </summary>
		internal void ConnectToPeer(string peerName, object context)
		{
			NetService netService = NetServiceWithName(peerName);
			if (netService != null)
			{
				lock (syncLock)
				{
					// Both sets are checked under one lock, so connected and connecting state are
					// read consistently.
					if (connectedPeerServices.Where(service => { return peerName.Equals(service.Name); }).Any())
					{
						logger.Debug("Core ({0}) found existing connected peer ({1})", GetHashCode(), peerName);
						PeerService connectedService = connectedPeerServices.Where(service => { return peerName.Equals(service.Name); }).First();
						if (coreDelegate != null)
						{
							coreDelegate.CoreDidConnectToPeer(this, connectedService.PeerId, context);
						}
						return;
					}
					else if (connectingPeerServices.Where(service => { return peerName.Equals(service.Name); }).Any())
					{
						logger.Debug("Core ({0}) found existing connecting peer ({1})", GetHashCode(), peerName);
						return;
					}
				}

				if (coreDelegate != null)
				{
					coreDelegate.CoreWillConnectToPeer(this, peerName, context);
				}

				logger.Debug("Core ({0}) attempt to connect to peer ({1})", GetHashCode(), peerName);
				// On success the service is marked Client = false, meaning this side dialled out,
				// which makes it eligible for retries in PeerServiceDidStop. It then joins the
				// connecting set until the exchange completes.
				netService.Resolve((success, ns)=>{
					if (success) {
						PeerService peerService = new PeerService(ns, this);
						peerService.Context = context;
						peerService.Client = false;

						lock(syncLock) {
							logger.Debug("Core ({0}) registers PeerService ({1})", GetHashCode(), peerService.GetHashCode());

							// The queued context is no longer needed once a service exists for the
							// peer.
							contexts.Remove(peerName);
							connectingPeerServices.Add(peerService);
						}
					} else {
						logger.Warn("Core ({0}) FAILED to connect to peer ({1}) due to resolve error", GetHashCode(), peerName);
						if (coreDelegate != null)
						{
							coreDelegate.CoreDidFailToConnectToPeer(this, peerName, context);
						}
					}
				});
			}
			else
			{
				logger.Warn("Core ({0}) FAILED to connect to peer ({1}) as its service is missing. Will automatically attempt when the service becomes available", GetHashCode(), peerName);
				lock(syncLock) {
					// Queued so that DiscoveryDidResolveService can call ConnectToPeer again when
					// this name resolves.
					contexts.Set(peerName, context);
				}

				// The queued entry is always dropped when the timer fires, but failure is reported
				// only if the name is still unresolved. Example: if the name resolves at 4 s, the
				// replayed connect proceeds, and at 10 s the timer finds the service and reports
				// nothing.
				Task.Delay(CONNECTION_TIME_OUT).ContinueWith(ant => {
					lock(syncLock) {
						contexts.Remove(peerName);
					}
					NetService discoveredNetService = NetServiceWithName(peerName);
					if (discoveredNetService == null) {
						logger.Warn("Core ({0}) timeout on connecting to peer ({1})", GetHashCode(), peerName);
						if (coreDelegate != null)
						{
							coreDelegate.CoreDidFailToConnectToPeer(this, peerName, context);
						}
					}
				});
			}
		}

		// Disconnect service with peer name, a.k.a. nickname.
		// This means if multiple services are with the same peer name, funny things might go wrong.
		internal void DisconnectFromPeer(string peerName, object context)
		{
			// Stops, without restart, only the first confirmed service with this name that has a
			// PeerId. It then drops every connecting service and queued context for the name.
			// connectedPeerServices itself is not changed here.
			lock (syncLock)
			{
				foreach (PeerService service in connectedPeerServices) {
					if(service.PeerId != null && peerName.Equals(service.Name)) {
						service.RequestToStop(restart: false);
						logger.Debug("Core ({0}) disconnect peer ({1}) with name", GetHashCode(), peerName);
						break;
					}
				}

				connectingPeerServices.RemoveWhere(service => { return peerName.Equals(service.Name); });
				contexts.Remove(peerName);
			}
		}

		// Same principle as above, disconnect by PeerID.
		internal void DisconnectFromPeer(PeerID peerId, object context)
		{
			// Matches confirmed services by PeerID, but matches connecting services and contexts
			// by the PeerID's Name, since those may not have a PeerId yet.
			lock (syncLock)
			{
				foreach (PeerService service in connectedPeerServices) {
					if(peerId.Equals(service.PeerId)) {
						service.RequestToStop(restart: false);
						logger.Debug("Core ({0}) disconnect peer ({1}) with id", GetHashCode(), peerId.Name);
						break;
					}
				}

				// In this case, remove by name of the connecting PeerID.
				connectingPeerServices.RemoveWhere(service => { return service.Name.Equals(peerId.Name); });
				contexts.Remove(peerId.Name);
			}
		}

		/// <summary>
		/// Requests a stop for every confirmed service and forgets all connecting services and
		/// queued contexts. connectedPeerServices is left unchanged here.
		/// </summary>
		internal void DisconnectAllPeer()
		{
			lock (syncLock)
			{
				foreach (PeerService service in connectedPeerServices)
				{
					service.RequestToStop(restart:false);
					logger.Debug("Core ({0}) disconnect peer ({1})", GetHashCode(), service.Name);
				}
				connectingPeerServices.Clear();
				contexts.Clear();
			}
		}
		#endregion

		#region Connection Switch : if switch is required, wait for confirmation. This is specifically designed for USB connection overriding Internet connection with the highest speed

		// Confirm connection switch
		internal void ConfirmConnectionSwitch()
		{
			// Takes and clears the pending service under the lock, then runs it through
			// ConfirmPeerConnection. The lock is re-entrant, so the nested lock inside that method
			// does not block.
			lock (syncLock)
			{
				PeerService serviceToSwitch_Backup = serviceToSwitch;
				serviceToSwitch = null;

				if (serviceToSwitch_Backup != null)
				{
					ConfirmPeerConnection(serviceToSwitch_Backup);
				}
			}
		}

		// Cancel connection switch
		internal void CancelConnectionSwitch()
		{
			lock (syncLock)
			{
				// ConnectionRejected is set before stopping, so if PeerServiceDidStop reaches its
				// connected branch for this service it skips CoreDidDisconnectFromPeer.
				PeerService serviceToSwitch_Backup = serviceToSwitch;
				serviceToSwitch = null;

				if (serviceToSwitch_Backup != null)
				{
					// reject connection
					serviceToSwitch_Backup.ConnectionRejected = true;
					serviceToSwitch_Backup.RequestToStop(restart: false);
				}
			}
		}
		internal bool IsConnectionSwitchRequired()
		{
			lock (syncLock)
			{
				return serviceToSwitch != null;
			}
		}
		#endregion

		/// <summary>
		/// The service is looked up under the lock but sent to after the lock is released. If
		/// several confirmed services share the name, whichever one the set yields first is used.
		/// </summary>
		internal void SendData(byte[] data, Metadata metadata, string peerName)
		{
			PeerService peerService = null;

			lock (syncLock)
			{
				IEnumerable<PeerService> services = connectedPeerServices.Where(s => { return peerName.Equals(s.Name); });
				if (services.Any())
				{
					peerService = services.First();
				}
			}

			if (peerService != null)
			{
				peerService.SendData(data, metadata);
			}
			else
			{
				logger.Warn("Core ({0}) FAILED to send data to peer ({1}) as its service is missing", GetHashCode(), peerName);
			}
		}

		/// <summary>
		/// Returns 0 when no confirmed service has this name; otherwise returns the remote PeerID's
		/// Encryption value.
		/// </summary>
		internal uint PeerEncryptionType(string peerName)
		{
			uint encryption = 0;

			PeerService peerService = null;

			lock (syncLock)
			{
				IEnumerable<PeerService> services = connectedPeerServices.Where(s => { return peerName.Equals(s.Name); });
				if (services.Any())
				{
					peerService = services.First();
				}
			}

			if (peerService != null)
			{
				encryption = peerService.PeerId.Encryption;
			}

			return encryption;
		}

		/// <summary>
		/// Null or empty names return false; any resolved service under the name counts, whatever
		/// its transport.
		/// </summary>
		internal bool PeerFound(string peerName)
		{
			if (string.IsNullOrEmpty(peerName))
			{
				return false;
			}

			// Does not differentiate USB or Internet connections
			return NetServiceWithName(peerName) != null;
		}

		/// <summary>
		/// Builds a new list under the lock, so the caller can keep it after the lock is released.
		/// </summary>
		internal List<PeerID> ConnectedPeerIDs()
		{
			lock (syncLock)
			{
				List<PeerID> peerIds = new List<PeerID>();
				foreach (PeerService service in connectedPeerServices)
				{
					// Don't add PeerService without PeerID here. It'll be added to connectedPeerServices regardless in ConfirmPeerConnection,
					// which may confuse when client uses this method to get a list of peers
					if(service.PeerId != null) {
						peerIds.Add(service.PeerId);
					}
				}

				return peerIds;
			}
		}
		#region Private Helper Methods regarding available NetService
		/// <summary>
		/// Example: prefix "chat" gives service type "_chat._tcp" in the domain set by DOMAIN.
		/// Later calls keep the first name and type.
		/// </summary>
		private void CreateDiscoveryIfRequired(string name, string serviceTypePrefix)
		{
			if (discovery == null)
			{
				advertisedName = name;
				serviceType = string.Format("_{0}._tcp", serviceTypePrefix);

				discovery = new Discovery(advertisedName, serviceType, DOMAIN, 0, this);
			}
		}

		/// <summary>
		/// Ignores a null service or an empty name; otherwise stores the service under the name.
		/// </summary>
		private void AddNetService(NetService netService, string name)
		{
			if (netService == null || string.IsNullOrEmpty(name))
			{
				return;
			}

			lock (syncLock)
			{
				availableNetServices.Set(name, netService);
			}
		}

		private void RemoveNetService(string name)
		{
			if (string.IsNullOrEmpty(name))
			{
				return;
			}

			lock (syncLock)
			{
				availableNetServices.Remove(name);
			}
		}

		/// <summary>
		/// Returns null for empty names and for names not yet resolved; ConnectToPeer treats null
		/// as the cue to queue and wait.
		/// </summary>
		private NetService NetServiceWithName(string name)
		{
			if (string.IsNullOrEmpty(name))
			{
				return null;
			}

			lock (syncLock)
			{
				NetService netService = null;
				availableNetServices.TryGetValue(name, out netService);
				return netService;
			}
		}
		#endregion

		// See ConfirmPeerConnection for the definition of "confirm"
		private void SendLocalPeerIdToPeer(PeerService service)
		{
			// Sends this side's PeerID as JSON, with a SHA-1 of the payload in the metadata. It
			// then kicks the service's ack watchdog, which the PeerInfoAck handler stops once a
			// matching ack arrives.
			logger.Debug("Will send my PeerID {0} to {1}", localPeerId.ToString(), service.Name);

			byte[] data = localPeerId.EncodeToJsonData();
			Metadata metadata = new Metadata();
			metadata.MessageType = Metadata.Type.PeerInfoType;
			metadata.FileHash = data.SHA1Data();
			service.SendData(data, metadata);

			service.PeerAckWatchdog.Kick();
		}

		/// <summary>
		/// Compares the service against a copy of the connected set, so entries can be removed
		/// during the loop. Same Uuid on the same transport: the old entry is dropped and the new
		/// service takes its place. Same Uuid on the other transport: the delegate either stages a
		/// switch or the service is rejected, and the method returns without adding it.
		/// </summary>
		private void ConfirmPeerConnection(PeerService service)
		{
			PeerConnectionState connectionState = PeerConnectionState.ConfirmedPeerConnection;

			if (connectionState == PeerConnectionState.ConfirmedPeerConnection)
			{
				lock (syncLock)
				{
					bool duplicatedConnection = false;
					foreach (PeerService connectedService in new HashSet<PeerService>(connectedPeerServices))
					{
						if (connectedService.PeerId.Uuid.Equals(service.PeerId.Uuid))// Same device connecting
						{
							if (connectedService.PeerId.UsbConnection != service.PeerId.UsbConnection)// different transport protocol
							{
								duplicatedConnection = true;
								service.ConnectionRejected = false;

								// The existing PeerID is passed first and the new one second. A
								// true answer parks the service in serviceToSwitch until a confirm
								// or cancel call.
								if (coreDelegate != null && coreDelegate.CoreShouldSwitchPeerConnection(this, connectedService.PeerId, service.PeerId))
								{
									serviceToSwitch = service;
									if (coreDelegate != null)
									{
										coreDelegate.CoreWillSwitchPeerConnection(this, connectedService.PeerId, service.PeerId);
									}
								}
								else
								{
									serviceToSwitch = null;
									service.ConnectionRejected = true;
									service.RequestToStop(restart: false);
								}
							}
							else // Same transport protocol is not allowed
							{
								logger.Warn("Core ({0}) will remove duplicate connection to peer ({1})", GetHashCode(), service.Name);
								connectedPeerServices.Remove(connectedService);
							}
						}
					}

					if (duplicatedConnection)
					{
						return;
					}

					// Reached only when no other-transport duplicate was found. The service moves
					// to the connected set before the delegate is asked, so a rejected service is
					// still in that set when RequestToStop is called.
					connectedPeerServices.Add(service);
					connectingPeerServices.Remove(service);
				}

				logger.Debug("Core ({0}) confirms peer connection ({1})", GetHashCode(), service.Name);

				// Context was set by the ConnectToPeer caller for outgoing connections; it is not
				// assigned here for accepted or USB services.
				if (coreDelegate != null && coreDelegate.CoreShouldAcceptPeerConnection(this, service.PeerId))
				{
					logger.Debug("Core ({0}) connects to peer ({1})", GetHashCode(), service.Name);

					if (coreDelegate != null)
					{
						coreDelegate.CoreDidConnectToPeer(this, service.PeerId, service.Context);
					}

					// USB services also get CoreDidConnectUsbDevice after the normal connect
					// callback.
					if (service is UsbService)
					{
						if (coreDelegate != null)
						{
							coreDelegate.CoreDidConnectUsbDevice(this, service.Name);
						}
					}
				}
				else
				{
					logger.Warn("Core ({0}) rejects peer connection ({1})", GetHashCode(), service.Name);

					service.RequestToStop(restart: false);
				}
			}
			else if (connectionState == PeerConnectionState.RejectPeerConnection)
			{
				if (service.Client)// We're the server. Wait for the peer to disconnect
				{
					logger.Debug("Core ({0}) is a server, wait for disconnect from peer ({1})", GetHashCode(), service.Name);
					return;
				}

				// Stop service and close socket
				logger.Debug("Core ({0}) is a client, disconnect from peer ({1})", GetHashCode(), service.Name);

				service.RequestToStop(restart: false);
			}
		}

		#region UsbManager

		/// <summary>
		/// Only attach and detach statuses are handled; all others are ignored.
		/// </summary>
		void UsbManager_UsbManagerStatusUpdated(object sender, UsbManagerStatusEventArgs e)
		{
			switch (e.Status)
			{
				case UsbManager.StatusType.DidAttachDevice:
					UsbManagerDidAttachDevice(e.Device);
					break;
				case UsbManager.StatusType.DidDetachDevice:
					UsbManagerDidDetachDevice(e.Device);
					break;
				default:
					break;
			}
		}

		/// <summary>
		/// The USB service is started first and added to the connecting set afterwards. Client =
		/// false matches the marking of outgoing network connections.
		/// </summary>
		private void UsbManagerDidAttachDevice(Lightning.UsbDevice device)
		{
			logger.Info("USB did attach: {0}", device.ToString());

			UsbService service = new UsbService(device, USB_LISTEN_PORT, this);

			service.Client = false;
			service.Start();

			lock (syncLock)
			{
				connectingPeerServices.Add(service);
			}
		}

		/// <summary>
		/// Stops only a confirmed USB service for this device; a USB service still in the
		/// connecting set is not touched here.
		/// </summary>
		private void UsbManagerDidDetachDevice(Lightning.UsbDevice device)
		{
			logger.Info("USB did detach: {0}", device.ToString());

			lock (syncLock)
			{
				IEnumerable<PeerService> services = connectedPeerServices.Where(s => { return (s is UsbService) && device.Equals(((UsbService)s).Device); });
				if (services.Any())
				{
					PeerService service = services.First();
					if (service is UsbService)
					{
						UsbService usbService = service as UsbService;
						usbService.Stop();
					}
				}
			}
		}
		#endregion

		#region IDiscoveryDelegate

		/// <summary>
		/// Discovery callbacks with empty bodies are accepted and ignored.
		/// </summary>
		void IDiscoveryDelegate.DiscoveryWillSearch (Discovery discovery)
		{
		}

		void IDiscoveryDelegate.DiscoveryWillPublishService (Discovery discovery, string name)
		{
		}

		void IDiscoveryDelegate.DiscoveryDidStop (Discovery discovery)
		{
		}

		void IDiscoveryDelegate.DiscoveryOperationFailed (Discovery discovery, string error)
		{
		}

		void IDiscoveryDelegate.DiscoveryDidStopSearch (Discovery discovery)
		{
		}

		void IDiscoveryDelegate.DiscoveryDidNotSearch (Discovery discovery, string error)
		{	
		}

		/// <summary>
		/// Finding a name does nothing yet; a service becomes usable only when
		/// DiscoveryDidResolveService stores it.
		/// </summary>
		void IDiscoveryDelegate.DiscoveryDidFindService (Discovery discovery, string name)
		{
			logger.Debug("Core ({0}) did find service ({1}). Waiting for resolve to get the ip and port", GetHashCode(), name);
		}

		/// <summary>
		/// Removes the resolved entry so PeerFound and ConnectToPeer stop seeing the peer. Existing
		/// connections are not touched.
		/// </summary>
		void IDiscoveryDelegate.DiscoveryDidRemoveService (Discovery discovery, string name)
		{
			logger.Debug("Core ({0}) did remove service ({1})", GetHashCode(), name);

			RemoveNetService(name);

			if (coreDelegate != null)
			{
				coreDelegate.CoreDidLosePeer(this, name);
			}
		}

		/// <summary>
		/// Stores the service before checking the queue, so the replayed ConnectToPeer finds it and
		/// resolves instead of queueing again. The context is read under the lock, but the replay
		/// runs outside it.
		/// </summary>
		void IDiscoveryDelegate.DiscoveryDidResolveService (Discovery discovery, string name, NetService netService)
		{
			logger.Debug("Core ({0}) did find service ({1})", GetHashCode(), name);

			AddNetService(netService, name);

			object queuedContext = null;
			lock (syncLock)
			{
				contexts.TryGetValue(name, out queuedContext);
			}

			if (queuedContext != null) {
				ConnectToPeer(name, queuedContext);
			}

			if (coreDelegate != null)
			{
				coreDelegate.CoreDidFindPeer(this, name);
			}
		}

		void IDiscoveryDelegate.DiscoveryDidNotResolveService (Discovery discovery, string name, string error)
		{
		}

		void IDiscoveryDelegate.DiscoveryDidPublishService (Discovery discovery, string name)
		{
		}

		void IDiscoveryDelegate.DiscoveryDidStopService (Discovery discovery, string name)
		{
		}

		void IDiscoveryDelegate.DiscoveryDidNotPublishService (Discovery discovery, string name, string error)
		{
		}

		/// <summary>
		/// Incoming connections are marked Client = true, which keeps PeerServiceDidStop from
		/// retrying them. They wait in the connecting set for the PeerID exchange.
		/// </summary>
		void IDiscoveryDelegate.DiscoveryDidAcceptService (Discovery discovery, string name, NetService netService)
		{
			logger.Info("Core ({0}) did accept new connection from service ({1})", GetHashCode(), name);

			PeerService peerService = new PeerService(netService, this);
			peerService.Client = true;

			lock(syncLock) {
				logger.Debug("Core ({0}) registers PeerService ({1})", GetHashCode(), peerService.GetHashCode());
				connectingPeerServices.Add(peerService);
			}
		}
		#endregion

		#region IPeerServiceDelegate

		/// <summary>
		/// Netstat messages are dropped silently. In the exchange, each side sends a PeerInfo when
		/// its service starts, answers each PeerInfo with a PeerInfoAck, and confirms once
		/// ShouldConfirmConnection is true, which can happen after either message. All other
		/// message types reach the delegate only after the remote PeerID is known.
		/// </summary>
		void IPeerServiceDelegate.PeerServiceDidReceiveData (PeerService service, byte[] data, Tinker.PeerNetwork.Metadata metadata)
		{
			if(metadata.MessageType == Metadata.Type.NetstatType) {
				return;
			}

			logger.Debug ("Core ({0}) received data with metadata {1}", GetHashCode (), metadata.ToString ());

			if (metadata.MessageType == Metadata.Type.PeerInfoType) // Got peer id of remote device, compose an ACK and send back
			{
				// Peer ID from the other side
				// Expect JSON data, we decode it
				PeerID remotePeerID = new PeerID(data);

				// The remote PeerID is stored before the ack is sent, so later acks and data can
				// use it. USB services mark it as a USB connection, which ConfirmPeerConnection
				// compares to tell the transports apart.
				service.PeerId = remotePeerID;
				if(service is UsbService) {
					service.PeerId.UsbConnection = true;
				}

				// Compose ACK, so the other side knows we've received peer id
				PeerIDAck peerIDAck = new PeerIDAck() {
					ForPeerID = remotePeerID,
					FromPeerID = localPeerId
				};

				byte[] jsonData = peerIDAck.EncodeToJsonData();

				// If the ack cannot be encoded, no ack is sent and this message cannot confirm the
				// connection.
				if (jsonData == null) {
					//Abandon this peer connection;
					logger.Warn("Core ({0}) FAILED to encode Peer ACK", GetHashCode ());
					logger.Debug("His Peer ID: {0}", remotePeerID.ToString());
					return;
				}

				// Assemble an ACK metadata
				Metadata peerInfoAckMetadata = new Metadata();
				peerInfoAckMetadata.MessageType = Metadata.Type.PeerInfoAckType;
				// Like the PeerID message, the ack carries a SHA-1 of its JSON payload in the
				// metadata.
				peerInfoAckMetadata.FileHash = jsonData.SHA1Data();


				// Send ACK
				logger.Debug("Will send PeerID ack to {0}", service.Name);
				service.SendData(jsonData, peerInfoAckMetadata);

				// If I have received peer ack, or connection comes from client.
				if (service.ShouldConfirmConnection())
				{
					// Receive PeerID of remote peer, save for callback of development usage
					logger.Debug ("His Peer ID: {0}", remotePeerID.ToString ());

					ConfirmPeerConnection(service);
				}
			}
			else if (metadata.MessageType == Metadata.Type.PeerInfoAckType) // Remote device got peer id, meaning we can talk with it now
			{
				// Expect JSON data, we decode it
				PeerIDAck peerIDAck = new PeerIDAck(data);

				// An ack missing either PeerID is dropped without changing the service.
				if(peerIDAck.ForPeerID == null || peerIDAck.FromPeerID == null) {
					logger.Warn("Core ({0}) FAILED to decode Peer ACK", GetHashCode());
					logger.Debug("Peer ACK: {0}", peerIDAck.ToString());
					return;
				}

				// Should always be true. Keeping here for debug.
				if(localPeerId.Name.Equals(peerIDAck.ForPeerID.Name)) {

					// Only an ack that names this side sets the flag and stops the watchdog, which
					// ends the PeerID resends.
					service.PeerAckReceived = true;

					// Got our Peer ID acknowledged by remote device, stop the watchdog
					// We don't need to send the PeerID to remote device any more
					service.PeerAckWatchdog.Stop();

					logger.Debug("Received Peer ACK: {0}", peerIDAck.FromPeerID.ToString());
				}

				// If I have received peer ack, or connection comes from client.
				if (service.ShouldConfirmConnection())
				{
					// Receive PeerID of remote peer, save for callback of development usage
					logger.Debug ("His Peer ID: {0}", service.PeerId.ToString ());

					ConfirmPeerConnection(service);
				}
			} else {

				// Application data that arrives before the exchange has set PeerId is discarded.
				if (service.PeerId == null)
				{
					logger.Warn("Core ({0}) received data from unknown peer", GetHashCode());
					return;
				}

				// Delegate
				if (coreDelegate != null)
				{
					coreDelegate.CoreDidReceiveData(this, data, metadata, service.PeerId);
				}
			}
		}

		/// <summary>
		/// Send callbacks for PeerInfo, PeerInfoAck and netstat messages are kept from the
		/// delegate; only application messages are reported.
		/// </summary>
		void IPeerServiceDelegate.PeerServiceDidSendData (PeerService service, byte[] data, Tinker.PeerNetwork.Metadata metadata)
		{
			logger.Debug("Core ({0}) did send data with metadata {1}", GetHashCode(), metadata.ToString());

			// Do not send internal messages
			if(metadata.MessageType == Metadata.Type.PeerInfoType
				|| metadata.MessageType == Metadata.Type.PeerInfoAckType
				|| metadata.MessageType == Metadata.Type.NetstatType) {
				return;
			}

			// Delegate
			if (coreDelegate != null)
			{
				coreDelegate.CoreDidSendData(this, data, metadata, service.PeerId);
			}
		}

		void IPeerServiceDelegate.PeerServiceDidSendIncompleteData (PeerService service, byte[] data, Tinker.PeerNetwork.Metadata metadata)
		{
			logger.Warn("Core ({0}) did send incomplete data with metadata {1}", GetHashCode(), metadata.ToString());
			
			// Do not send internal messages
			if(metadata.MessageType == Metadata.Type.PeerInfoType
				|| metadata.MessageType == Metadata.Type.PeerInfoAckType
				|| metadata.MessageType == Metadata.Type.NetstatType) {
				return;
			}

			// Delegate
			if (coreDelegate != null)
			{
				coreDelegate.CoreDidSendIncompleteData(this, data, metadata, service.PeerId);
			}
		}

		/// <summary>
		/// Internal messages always return false. Otherwise the delegate decides, and with no
		/// delegate the answer is false.
		/// </summary>
		bool IPeerServiceDelegate.PeerServiceShouldEndSendingData (PeerService service, byte[] data, Tinker.PeerNetwork.Metadata metadata)
		{
			// Do not send internal messages
			if(metadata.MessageType == Metadata.Type.PeerInfoType
				|| metadata.MessageType == Metadata.Type.PeerInfoAckType
				|| metadata.MessageType == Metadata.Type.NetstatType) {
				return false;
			}

			bool ended = false;
			// Delegate
			if (coreDelegate != null)
			{
				ended = coreDelegate.CoreShouldEndSendingData(this, data, metadata, service.PeerId);
			}
			return ended;
		}

		/// <summary>
		/// Every started service, whether outgoing, accepted or USB, opens the exchange by sending
		/// the local PeerID.
		/// </summary>
		void IPeerServiceDelegate.PeerServiceDidStart (PeerService service)
		{
			if (service is UsbService)
			{
				logger.Debug("Core ({0}) did start USB service", GetHashCode());
			}
			else
			{
				logger.Debug("Core ({0}) did start service", GetHashCode());
			}

			SendLocalPeerIdToPeer(service);
		}

		/// <summary>
		/// A service without a PeerId just leaves the connecting set. For a confirmed service,
		/// connecting entries with the same name and transport are cleared and its context is
		/// dropped. If it dialled out and asked for a retry, its context is queued again and
		/// discovery restarted, so the next resolve of the name can replay the connection.
		/// </summary>
		void IPeerServiceDelegate.PeerServiceDidStop (PeerService service)
		{
			if (service.PeerId == null) // Service that hasn's confirmed peer id
			{
				logger.Debug("Core ({0}) did stop {1}service for peer ({2})", GetHashCode(), (service is UsbService) ? " USB" : "", service.Name);

				lock (syncLock)
				{
					connectingPeerServices.Remove(service);
				}
			}
			else // Service that has confirmed peer id, where restart should happen
			{
				logger.Debug("Core ({0}) did stop {1}service for peer ({2})", GetHashCode(), (service is UsbService) ? " USB" : "", service.Name);

				lock (syncLock)
				{
					if (connectedPeerServices.Contains(service))
					{
						foreach (PeerService s in connectedPeerServices.Where(s => { return service.Name.Equals(s.Name); }).ToList())
						{
							// Check if connection type is USB or Internet, if both are the same, remove this service.
							if (s.PeerId.UsbConnection == service.PeerId.UsbConnection)// same transport protocol
							{
								// remove this service from connected services
								connectedPeerServices.Remove(service);
							}
						}

						foreach (PeerService s in connectingPeerServices.Where(s => { return service.Name.Equals(s.Name); }).ToList())
						{
							if (s.PeerId != null && s.PeerId.UsbConnection == service.PeerId.UsbConnection)
							{
								connectingPeerServices.Remove(s);
							}
						}

						// The context is removed first and set again only on retry, so a retry
						// leaves exactly one queued entry for the name.
						contexts.Remove(service.Name);

						if (service.ShouldRetryConnection && !service.Client)
						{
							logger.Debug("Core ({0}) will retry peer connection ({1})", GetHashCode(), service.Name);
							// Cleared before requeueing, so each request produces at most one
							// retry.
							service.ShouldRetryConnection = false;
							contexts.Set(service.Name, service.Context);

							RestartBrowser();
							RestartAdvertiser();
						}

						// Rejected services, from a cancelled or declined switch, get no
						// disconnect callback; a USB service is still reported as detached below.
						if (!service.ConnectionRejected)
						{
							if (coreDelegate != null)
							{
								coreDelegate.CoreDidDisconnectFromPeer(this, service.PeerId, service.Context);
							}
						}

						if (service is UsbService)
						{
							if (coreDelegate != null)
							{
								coreDelegate.CoreDidDisconnectUsbDevice(this, service.Name);
							}
						}
					}
					else if (connectingPeerServices.Contains(service)) // If it's from connectingPeerServices, we might want to do something.
					{
						// Handles a stopped service that never reached the connected set. USB
						// services are left alone and accepted ones are simply dropped. Outgoing
						// ones are retried through ConnectToPeer after 1000 ms with their original
						// context.
						connectingPeerServices.Remove(service);

						// For USB reverse connection, when client requests disconnect, client may stop first and
						// call Core.PeerServiceDidStop which would result in the client trying to reconnect to
						// the listening server.
						if (service is UsbService)
						{
							// Already handled in other place, no need to do anything here
							return;
						}

						// For client side, if it's not rejected by business logic for CoreDidConnectToPeer, now
						// we'll either have a connection switch from internet to USB, which we don't need to retry
						// internet connection or CoreDidDisconnectFromPeer from server side. We'll wait for
						// IPeerServiceDelegate.PeerDidDisconnect.

						// For server side, connection type switch from USB to internet is not supported at this stage.
						// No more connections until a data service is established

						if (!service.Client)
						{
							Task.Delay(1000).ContinueWith(ant =>
							{
								logger.Debug("Core ({0}) reattempt peer connection ({1})", GetHashCode(), service.Name);

								ConnectToPeer(service.Name, service.Context);
							});
						}
					}
				}
			}
		}

		/// <summary>
		/// Removes every connecting service that shares this name, not just this one. USB failures
		/// and network failures go to different delegate callbacks.
		/// </summary>
		void IPeerServiceDelegate.PeerServiceError (PeerService service, string error)
		{
			logger.Debug("Core ({0}) detects error {1} on peer ({2})", GetHashCode(), error, service.Name);

			lock (syncLock)
			{
				int count = connectingPeerServices.RemoveWhere(s => { return service.Name.Equals(s.Name); });

				logger.Debug("Core ({0}) removed ({1}) connecting services ({2})", GetHashCode(), count, service.Name);
			}

			if (coreDelegate != null)
			{
				if (service is UsbService)
				{
					coreDelegate.CoreDidFailToConnectUsbDevice(this, service.Name, error);
				}
				else
				{
					coreDelegate.CoreDidEncounterErrorOnPeer(this, service.Name, error, service.Context);
				}
			}
		}

		// If we complete sending Peer ACK and waiting for the other side to finish the task
		// We need to repeatedly send this local Peer ID again to make sure the Core can be established
		void IPeerServiceDelegate.PeerServiceTimeoutInReceivingPeerInfoAck (PeerService service)
		{
			// Resends the PeerID. Because SendLocalPeerIdToPeer kicks the watchdog again, resends
			// continue until a matching ack stops it.
			logger.Debug("Core ({0}) timeout in receiving Peer ACK from peer ({1})", GetHashCode(), service.Name);
			SendLocalPeerIdToPeer(service);
		}
		#endregion
	}
}
