using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Tinker.Kit;
using NLog;

namespace Tinker.PeerNetwork
{
    /// <summary>
    /// Sits between the host delegate and Core. It tracks incoming and outgoing transfer sessions
    /// by session id, applies encryption through the delegate, and passes connection and USB events
    /// on to the host.
    /// </summary>
    public class PeerNetwork : ICoreDelegate, IDataTransferSessionDelegate, IFileTransferSessionDelegate
    {
        private string networkName;
        private PeerID localPeerId;
        private IPeerNetworkDelegate peerNetworkDelegate;

        /// <summary>
        /// Holds local peer id
        /// </summary>
        public PeerID LocalPeerId
        {
            // A clone is returned so callers cannot change the name or other fields that Core and
            // the send paths read.
            get { return localPeerId.Clone(); }
        }

        static NLog.Logger logger = NLog.LogManager.GetLogger("PeerNetwork");

        /// <summary>
        /// the core implementation that underlies peer discovery, connection and data transmission
        /// </summary>
        private Core core;

        /// <summary>
        /// the max number of tasks that can run at the same time for session processing, including splitting, assembling, 
        /// sending and receiving
        /// </summary>
        private const int CONCURRENT_SESSION_COUNT = 125;

        /// <summary>
        /// the scheduler for running tasks on processing sessions
        /// </summary>
        private QueuedTaskScheduler sessionsQueue;

        /// <summary>
        /// the token for cancelling tasks on processing sessions
        /// </summary>
        private CancellationTokenSource cancelSessionsToken;

        /// <summary>
        /// lock for accessing thread-unsafe synchronous code blocks that are not re-enterant
        /// </summary>
        private readonly object syncLock = new object();
        /// <summary>
        /// lock for accessing outgoingSessions
        /// </summary>
        private readonly object outgoingSessionLock = new object();
        /// <summary>
        /// holds the outgoing sessions currently in transferring
        /// session ID is the key
        /// </summary>
        private Dictionary<string, TransferSession> outgoingSessions = new Dictionary<string, TransferSession>();
        /// <summary>
        /// lock for accessing incomingSessions
        /// </summary>
        private readonly object incomingSessionLock = new object();
        /// <summary>
        /// holds the incoming sessions currently in transferring
        /// session ID is the key
        /// </summary>
        private Dictionary<string, TransferSession> incomingSessions = new Dictionary<string, TransferSession>();

        #region Initialization

		public PeerNetwork(string networkName, string localPeerName, string uuid, string platform, Dictionary<string, object> userInfo, IPeerNetworkDelegate peerNetworkDelegate)
        {
            this.networkName = networkName;
            this.peerNetworkDelegate = peerNetworkDelegate;

            localPeerId = new PeerID();
            localPeerId.Name = localPeerName;
            localPeerId.Uuid = uuid;
            localPeerId.Platform = platform;
            localPeerId.UserInfo = userInfo;
            localPeerId.Encryption = 0;

            // Core receives localPeerId itself, so later name changes through StartWithPeerName
            // are seen by Core as well.
            core = new Core(localPeerId, this); // cannot create before localPeerId is initialized because local PeerID is passed into core on construction

            // All file-session work shares this one scheduler, which runs on the default pool but
            // is capped at CONCURRENT_SESSION_COUNT.
            sessionsQueue = new QueuedTaskScheduler(TaskScheduler.Default, CONCURRENT_SESSION_COUNT);
            cancelSessionsToken = new CancellationTokenSource();
            connectedUsbDeviceSerialNumbers = new List<string>();
        }

        #endregion

        #region Connection

        /// <summary>
        /// Starts MPC
        /// </summary>
        /// <param name="name">peer name passed from delegate </param>
        public void StartWithPeerName(string name)
        {
            lock (syncLock)
            {
                // A null or empty name keeps the current name, so browsing and advertising still
                // start.
                TakePeerName(name);

                core.StartBrowser(localPeerId.Name, networkName);
                core.StartAdvertiser(localPeerId.Name, networkName);
            }

            logger.Debug("PeerNetwork ({0}) starts with Peer ID {1}", GetHashCode(), localPeerId.ToString());
        }

        /// <summary>
        /// Start advertising using both the peer name and the service name
        /// </summary>
        /// <param name="name">the name of the peer</param>
        public void StartAdvertiserWithName(string name)
        {
            lock (syncLock)
            {
                // An empty name keeps the current one.
                TakePeerName(name);
                core.StartAdvertiser(localPeerId.Name, networkName);
            }
        }

        /// <summary>
        /// Start browser using both the peer name and the service name
        /// </summary>
        /// <param name="name">the name of the peer</param>
        public void StartBrowserWithName(string name)
        {
            lock (syncLock)
            {
                // An empty name keeps the current one.
                TakePeerName(name);
                core.StartBrowser(localPeerId.Name, networkName);
            }
        }

        /// <summary>
        /// Takes a non-empty name as the local peer name; callers hold syncLock.
        /// </summary>
        private void TakePeerName(string name)
        {
            if (!string.IsNullOrEmpty(name))
            {
                if (!name.Equals(localPeerId.Name))
                {
                    localPeerId.Name = name;
                }
            }
        }

        /// <summary>
        /// Restart the browser and advertiser without changing local peer id
        /// </summary>
        public void Restart()
        {
            core.RestartBrowser();
            core.RestartAdvertiser();
        }

        /// <summary>
        /// Restart just the browser without changing local peer id.
        /// </summary>
        public void RestartBrowserOnly()
        {
            core.RestartBrowser();
        }

        /// <summary>
        /// Restart just the advertiser without changing local peer id.
        /// </summary>
        public void RestartAdvertiserOnly()
        {
            core.RestartAdvertiser();
        }

        /// <summary>
        /// Start the USB connection manager for discovering peers over USB.
        /// This will automatically attempt to connect to any TinkerKIT peer
        /// network advertising via the TinkerKIT USB adapter.
        /// </summary>
        public void StartUsbManager()
        {
            core.StartUsbManager(true);
        }

        /// <summary>
        /// Stop the USB Connection Manager, and thus disconnect from any peers
        /// it was connected to over USB.
        /// </summary>
        public void StopUsbManager()
        {
            core.StopUsbManager();
        }

        /// <summary>
        /// Restart the USB Connection Manager with the updated peer network
        /// settings.
        /// </summary>
        public void RestartUsbManager()
        {
            core.StopUsbManager();
            // Passing false here differs from StartUsbManager, which passes true.
            core.StartUsbManager(false);
        }

        /// <summary>
        /// Used for stopping MPC
        /// </summary>
        public void Stop()
        {
            core.StopBrowser();
            core.StopAdvertiser();
            // Cancelling first stops queued file tasks from starting and registering new sessions
            // before they are cleared. A new token lets file sends start again after a restart.
            cancelSessionsToken.Cancel();
            cancelSessionsToken = new CancellationTokenSource();
            ClearAllTransferSessions();
            // Sessions are cleared before peers are disconnected. The per-peer clears triggered by
            // the disconnects then find nothing to remove.
            core.DisconnectAllPeer();
        }

        /// <summary>
        /// Used by SDK layers for connecting to a peer
        /// </summary>
        /// <param name="peerName"></param>
        /// <param name="context"></param>
        public void ConnectToPeer(string peerName, Object context)
        {
            core.ConnectToPeer(peerName, context);
        }

        /// <summary>
        /// Used by SDK layers for disconnecting from a peer
        /// </summary>
        /// <param name="peerName"></param>
        /// <param name="context"></param>
        public void DisconnectFromPeer(string peerName, Object context)
        {
            core.DisconnectFromPeer(peerName, context);
        }

        /// <summary>
        /// Switching peer connection is confirmed by the SDK.
        /// </summary>
        public void ConfirmConnectionSwitch()
        {
            core.ConfirmConnectionSwitch();
        }

        /// <summary>
        /// Switching peer connection is cancelled by the SDK.
        /// </summary>
        public void CancelConnectionSwitch()
        {
            core.CancelConnectionSwitch();
        }

        /// <summary>
        /// Check if a peer connection switch is required to connect a peer,
        /// which means a peer connection ceiling has been reached.
        /// </summary>
        /// <returns>true if connect a peer requires connection switch, otherwise false</returns>
        public bool IsConnectionSwitchRequired()
        {
            return core.IsConnectionSwitchRequired();
        }

        #endregion

        #region Send

        /// <summary>
        /// SDK level: user can call this function to send data
        /// </summary>
        /// <param name="data">the data to be sent</param>
        /// <param name="hash">the hash of the whole file, used for receiver to check if the file is corrupted</param>
        /// <param name="peerName">the peer name of the receiver</param>
        /// <param name="context">context for the data sending</param>
        public void SendDataToPeer(byte[] data, byte[] hash, string peerName, object context)
        {
            if (hash == null)
            {
                // When the caller passes no hash, an SHA-1 of the plain data is used so the
                // receiver can still check integrity. A null data array fails here, before any
                // session exists.
                hash = data.SHA1Data();
            }

            // The encryption used is the lower of the peer's type and the local type. Because the
            // constructor sets the local type to 0, outgoing data stays unencrypted unless
            // localPeerId.Encryption is raised elsewhere.
            uint encryptionType = Math.Min(core.PeerEncryptionType(peerName), localPeerId.Encryption);
            byte[] dataToTransfer = data;
            if (encryptionType > 0 && peerNetworkDelegate != null)
            {
                // Encryption happens here, before the session is built, so the session carries the
                // already-encrypted bytes. The hash was taken from the plain data before this
                // step, so the receiver can check it after decrypting.
                dataToTransfer = peerNetworkDelegate.PeerNetworkEncryptedData(this, data, encryptionType);
            }

            DataTransferSession session = DataTransferSession.OutgoingSession(dataToTransfer, hash, peerName, this);
            session.Context = context;
            session.Metadata.Encryption = encryptionType;

            lock (outgoingSessionLock)
            {
                // A session without an id is never tracked. Its send-complete, incomplete and
                // should-end callbacks will then find no session and only log a warning.
                if (!string.IsNullOrEmpty(session.SessionId))
					outgoingSessions.Set(session.SessionId, session);
            }

            // The session is registered before Send so that Core callbacks, which may arrive at
            // once, can find it in outgoingSessions.
            session.Send();
        }

        /// <summary>
        /// SDK level: user can call this function to send file
        /// returns: immediately; an event returns via req when it's done
        /// </summary>
        /// <param name="fileUri"></param>
        /// <param name="resourceName"></param>
        /// <param name="hash"></param>
        /// <param name="peerName"></param>
        /// <param name="context"></param>
        public void SendFileToPeer(Uri fileUri, string resourceName, byte[] hash, string peerName, object context)
        {
			// The encryption type is read on the calling thread. Only session creation and
			// splitting run on the queued scheduler.
			uint encryptionType = core.PeerEncryptionType(peerName);
			uint encryptionToUse = Math.Min(encryptionType, localPeerId.Encryption);

			// This task runs on sessionsQueue, which allows at most CONCURRENT_SESSION_COUNT tasks
			// at once. If Stop cancels the token before the task starts, the session is never
			// created and no callback is raised for it.
			Task.Factory.StartNew (() => {
				var session = FileTransferSession.OutgoingSession(fileUri, resourceName, hash, peerName, this);
				session.Context = context;
				session.Metadata.Encryption = encryptionToUse;
				session.FileProgressChanged += SessionFileProgressChanged;

				lock (outgoingSessionLock) {
					if (!string.IsNullOrEmpty (session.SessionId))
						outgoingSessions.Set (session.SessionId, session);
				}

				if (peerNetworkDelegate != null) {
					peerNetworkDelegate.PeerNetworkWillStartFileTransferSession (this, session, context);
				}

				// Registration and the will-start notification come before Start, so progress and
				// completion callbacks always refer to a tracked session that the host already
				// knows about.
				session.Start ();
			}, cancelSessionsToken.Token, TaskCreationOptions.None, sessionsQueue);
        }

        /// <summary>
        /// SDK level: user can call this function to send file
        /// returns: immediately; an event returns via req when it's done
        /// </summary>
        /// <param name="fileData"></param>
        /// <param name="fileName"></param>
        /// <param name="resourceName"></param>
        /// <param name="hash"></param>
        /// <param name="peerName"></param>
        /// <param name="context"></param>
        public void SendFileToPeer(byte[] fileData, string fileName, string resourceName, byte[] hash, string peerName, object context)
		{
			uint encryptionType = core.PeerEncryptionType(peerName);
			uint encryptionToUse = Math.Min(encryptionType, localPeerId.Encryption);

			// This works like the Uri overload but takes an in-memory buffer. Encryption is
			// applied per chunk in FileTransferSendData, not up front.
			Task.Factory.StartNew(() =>
			{
				var session = FileTransferSession.OutgoingSession(fileData, fileName, resourceName, hash, peerName, this);
				session.Context = context;
				session.Metadata.Encryption = encryptionToUse;
				session.FileProgressChanged += SessionFileProgressChanged;

				lock(outgoingSessionLock)
				{
					if (!string.IsNullOrEmpty(session.SessionId)) 
						outgoingSessions.Set(session.SessionId, session);
				}

				if (peerNetworkDelegate != null)
				{
					peerNetworkDelegate.PeerNetworkWillStartFileTransferSession(this, session, context);
				}

				session.Start();
			}, cancelSessionsToken.Token, TaskCreationOptions.None, sessionsQueue);
		}

        #endregion

        #region Peer Query

        /// <summary>
        /// Returns whether the peer has been found by peer discovery but not necessarily connected yet. Used by the SDK layer.
        /// Note: if a peer is found, there is no guarantee to be able to connect to it because it might have out of the range when connecting
        /// </summary>
        /// <param name="peerName"></param>
        /// <returns>true if the peer has been found, otherwise false</returns>
        public bool PeerFound(string peerName)
        {
            return core.PeerFound(peerName);
        }

        /// <summary>
        /// This function is used by the SDK layer
        /// </summary>
        /// <returns>a list of peers currently connected</returns>
        public List<PeerID> ConnectedPeers()
        {
            return core.ConnectedPeerIDs();
        }

        #endregion

        /// <summary>
        /// Remove all sessions that has the same peer name, where it will also remove the corresponding event for fileprogresschanged
        /// </summary>
        /// <param name="peerName">the peerName that should match with the session</param>
        private void ClearTransferSessionsOnPeer(string peerName)
        {
            lock (incomingSessionLock)
            {
                #region Removal of event handler for fileprogresschanged, IF THE SESSION HAPPENED TO BE FileTransferSession
                // A snapshot is taken with ToDictionary so entries can be removed from
                // incomingSessions while iterating over it.
                var removeIncomingSessions = incomingSessions.Where(s => peerName.Equals(s.Value.PeerName)).ToDictionary(s => s.Key, s => s.Value);     // Extract all object "values" that match the condition
                foreach (TransferSession sess in removeIncomingSessions.Values)
                {
                    if (sess is FileTransferSession)
                    {
                        ((FileTransferSession)sess).FileProgressChanged -= SessionFileProgressChanged;
                    }

                    incomingSessions.Remove(sess.SessionId);
                }
                #endregion
            }

            lock (outgoingSessionLock)
            {
                var removeOutgoingSessions = outgoingSessions.Where(s => peerName.Equals(s.Value.PeerName)).ToDictionary(s => s.Key, s => s.Value);   // Extract all object "values" that match the condition
                foreach (TransferSession sess in removeOutgoingSessions.Values)
                {
                    if (sess is FileTransferSession)
                    {
                        ((FileTransferSession)sess).FileProgressChanged -= SessionFileProgressChanged;
                    }

                    outgoingSessions.Remove(sess.SessionId);
                }
            }
        }

        /// <summary>
        /// Remove all incoming and outgoing sessions
        /// </summary>
        private void ClearAllTransferSessions()
        {
            lock (incomingSessionLock)
            {
                // Handlers are detached before Clear so that cleared sessions no longer raise
                // progress to the host.
                foreach (TransferSession sess in incomingSessions.Values)
                {
                    if (sess is FileTransferSession)
                    {
                        ((FileTransferSession)sess).FileProgressChanged -= SessionFileProgressChanged;
                    }
                }

                incomingSessions.Clear();
            }

            lock (outgoingSessionLock)
            {
                foreach (TransferSession sess in outgoingSessions.Values)
                {
                    if (sess is FileTransferSession)
                    {
                        ((FileTransferSession)sess).FileProgressChanged -= SessionFileProgressChanged;
                    }
                }

                outgoingSessions.Clear();
            }
        }

        void SessionFileProgressChanged(object sender, FileProgressEventArgs e)
        {
            // This handler is only meaningful for file sessions; other senders are ignored.
            if (!(sender is FileTransferSession))
            {
                return;
            }
            FileTransferSession s = (FileTransferSession)sender;

            if (peerNetworkDelegate != null)
            {
                // Progress is a percentage in the range 0-100, not a fraction; for example, 512 of
                // 2048 bytes gives 25. The float cast comes before the multiply and divide, so
                // neither integer truncation nor overflow of ProgressSize * 100 can occur. A
                // TotalSize of zero yields NaN or infinity rather than an exception.
                float progress = ((float)e.ProgressSize * 100) / e.TotalSize;
                peerNetworkDelegate.PeerNetworkUpdatesTransferProgressForSession(this, progress, s);
            }
        }

        #region ICoreDelegate

        void ICoreDelegate.CoreDidReceiveData(Core core, byte[] data, Metadata metadata, PeerID fromPeerId)
        {
            TransferSession session = null;
            lock (incomingSessionLock)
            {
                // An empty or missing session id always leads to a new session being created, so
                // frames without ids are never merged.
                if (!string.IsNullOrEmpty(metadata.SessionId))
                {
                    incomingSessions.TryGetValue(metadata.SessionId, out session);
                }
            }

            if (session == null)
            {
                if (metadata.MessageType == Metadata.Type.DataType)
                {
                    // Only data and file messages can start a session. Any other message type
                    // that arrives without a known session is dropped.
                    session = DataTransferSession.IncomingSession(metadata, fromPeerId.Name, this);
                }
                else if (metadata.MessageType == Metadata.Type.FileType)
                {
                    session = FileTransferSession.IncomingSession(metadata, fromPeerId.Name, this);
                }

                if (session != null)
                {
                    // The progress handler is attached before the session is stored, so it can be
                    // detached by every path that removes incoming sessions.
                    if (session is FileTransferSession)
                        ((FileTransferSession)session).FileProgressChanged += SessionFileProgressChanged;

                    lock (incomingSessionLock)
					{
						// Set is used rather than Add, so a duplicate id replaces the entry
						// instead of throwing. A concurrent first frame for the same id can
						// therefore create two sessions, and the last one stored wins.
						incomingSessions.Set(session.SessionId, session); 
					}
                }
                else
                {
                    logger.Warn("PeerNetwork ({0}) discards data from peer ({1}) as no session is associated with it", GetHashCode(), fromPeerId.Name);
                    return;
                }
            }

            uint encryptionType = metadata.Encryption;
            byte[] decryptedData = data;
            // With no delegate, encrypted data is passed on as it is.
            if (encryptionType > 0 && peerNetworkDelegate != null)
            {
                decryptedData = peerNetworkDelegate.PeerNetworkDecryptedData(this, data, encryptionType);
            }

            if (session is DataTransferSession)
            {
                ((DataTransferSession)session).AppendData(decryptedData, metadata);
            }
            else if (session is FileTransferSession)
            {
                FileTransferSession fileSession = (FileTransferSession)session;
                // With no delegate, incoming file data is silently ignored, because the delegate
                // must approve each chunk before it is appended.
                if (peerNetworkDelegate != null)
                {
                    if (peerNetworkDelegate.PeerNetworkShouldProcessIncomingFileDataForSession(this, decryptedData, fileSession))
                    {
                        fileSession.AppendData(decryptedData, metadata);
                        peerNetworkDelegate.PeerNetworkDidReceiveFileDataForSession(this, decryptedData, fileSession);
                    }
                    else
                    {
                        logger.Warn("PeerNetwork ({0}) discards data for file ({1}) from peer ({2})",
                                                 GetHashCode(), fileSession.Metadata.FileName, fromPeerId.Name);
                    }
                }
            }
        }

        void ICoreDelegate.CoreDidSendData(Core core, byte[] data, Metadata metadata, PeerID toPeerId)
        {
            TransferSession session = null;
            lock (outgoingSessionLock)
            {
                if (!string.IsNullOrEmpty(metadata.SessionId))
                {
                    outgoingSessions.TryGetValue(metadata.SessionId, out session);
                }
            }
            // Send confirmations can arrive after a session was cleared by disconnect or Stop;
            // these are logged and ignored.
            if (session == null)
            {
                logger.Warn("PeerNetwork ({0}) found no outgoing session ({1}) on complete of sending data", GetHashCode(), metadata.SessionId);
                return;
            }

            if (session is DataTransferSession)
            {
                if (peerNetworkDelegate != null)
                {
                    peerNetworkDelegate.PeerNetworkDidSendDataForSession(this, (DataTransferSession)session);
                }

                // A data session is sent as a unit, so one completion ends it.
                lock (outgoingSessionLock)
                {
                    outgoingSessions.Remove(metadata.SessionId);
                }
            }
            else if (session is FileTransferSession)
            {
                FileTransferSession fileSession = (FileTransferSession)session;

                // Progress for outgoing files advances only as Core confirms each frame, not as
                // the frames are split.
                fileSession.ProgressSize += metadata.DataSize;

                // Frame indexes are zero-based, so the last frame satisfies FrameIndex + 1 ==
                // TotalFrameNumber; for example, with 4 frames the last is index 3. Only then is
                // the file reported as sent and the session dropped.
                if (metadata.TotalFrameNumber == metadata.FrameIndex + 1)
                {
                    if (peerNetworkDelegate != null)
                    {
                        peerNetworkDelegate.PeerNetworkDidSendFileForSession(this, fileSession);
                    }

                    lock (outgoingSessionLock)
                    {
                        outgoingSessions.Remove(metadata.SessionId);
                    }
                }
            }
        }

        void ICoreDelegate.CoreDidSendIncompleteData(Core core, byte[] data, Metadata metadata, PeerID toPeerId)
        {
            TransferSession session = null;
            lock (outgoingSessionLock)
            {
                if (!string.IsNullOrEmpty(metadata.SessionId))
                {
                    outgoingSessions.TryGetValue(metadata.SessionId, out session);
                }
            }
            if (session == null)
            {
                logger.Warn("PeerNetwork ({0}) found no outgoing session ({1}) on sending incomplete data", GetHashCode(), metadata.SessionId);
                return;
            }

            if (session is DataTransferSession)
            {
                if (peerNetworkDelegate != null)
                {
                    peerNetworkDelegate.PeerNetworkDidSendIncompleteDataForSession(this, (DataTransferSession)session);
                }

                lock (outgoingSessionLock)
                {
                    outgoingSessions.Remove(metadata.SessionId);
                }
            }
            else if (session is FileTransferSession)
            {
                FileTransferSession fileSession = (FileTransferSession)session;
                // Partial progress is still counted before the incomplete report, so the host sees
                // how much got through.
                fileSession.ProgressSize += metadata.DataSize;

                if (peerNetworkDelegate != null)
                {
                    peerNetworkDelegate.PeerNetworkDidSendIncompleteFileForSession(this, fileSession);
                }

                // An incomplete send ends the session; no retry is attempted here.
                lock (outgoingSessionLock)
                {
                    outgoingSessions.Remove(metadata.SessionId);
                }
            }
        }

        bool ICoreDelegate.CoreShouldEndSendingData(Core core, byte[] data, Metadata metadata, PeerID toPeerId)
        {
            TransferSession session = null;
            lock (outgoingSessionLock)
            {
                if (!string.IsNullOrEmpty(metadata.SessionId))
                {
                    outgoingSessions.TryGetValue(metadata.SessionId, out session);
                }
            }
            if (session == null)
            {
                logger.Warn("PeerNetwork ({0}) found no outgoing session ({1}) on whether to end sending data", GetHashCode(), metadata.SessionId);
                // An unknown session makes Core stop sending it.
                return true;
            }

            if (session is DataTransferSession)
            {
                if (peerNetworkDelegate != null)
                {
                    return peerNetworkDelegate.PeerNetworkShouldEndSendingDataForSession(this, (DataTransferSession)session);
                }
            }
            else if (session is FileTransferSession)
            {
                if (peerNetworkDelegate != null)
                {
                    return peerNetworkDelegate.PeerNetworkShouldEndSendingFileForSession(this, (FileTransferSession)session);
                }
            }

            // Returning false keeps sending when no delegate exists to decide.
            return false;
        }

        bool ICoreDelegate.CoreShouldAcceptPeerConnection(Core core, PeerID fromPeerId)
        {
            // The host decides; without a delegate the connection is accepted.
            if (peerNetworkDelegate == null)
                return true;

            return peerNetworkDelegate.PeerNetworkShouldAcceptPeerConnection(this, fromPeerId);
        }

        void ICoreDelegate.CoreWillConnectToPeer(Core core, string peerName, object context)
        {
            if (peerNetworkDelegate != null)
            {
                peerNetworkDelegate.PeerNetworkWillConnectToPeer(this, peerName, context);
            }
        }

        void ICoreDelegate.CoreDidFailToConnectToPeer(Core core, string peerName, object context)
        {
            if (peerNetworkDelegate != null)
            {
                peerNetworkDelegate.PeerNetworkDidFailToConnectToPeer(this, peerName, context);
            }
        }

        void ICoreDelegate.CoreDidConnectToPeer(Core core, PeerID peerId, object context)
        {
            if (peerNetworkDelegate != null)
            {
                peerNetworkDelegate.PeerNetworkDidConnectToPeer(this, peerId, context);
            }
        }

        void ICoreDelegate.CoreDidDisconnectFromPeer(Core core, PeerID peerId, object context)
        {
            // Sessions are cleared before the host is told, so no late callback will reference a
            // session for a peer that is gone.
            ClearTransferSessionsOnPeer(peerId.Name);
            if (peerNetworkDelegate != null)
            {
                peerNetworkDelegate.PeerNetworkDidDisconnectFromPeer(this, peerId, context);
            }
        }

        void ICoreDelegate.CoreDidEncounterErrorOnPeer(Core core, string peerName, string error, object context)
        {
            ClearTransferSessionsOnPeer(peerName);
            if (peerNetworkDelegate != null)
            {
                peerNetworkDelegate.PeerNetworkDidEncounterErrorOnPeer(this, peerName, error, context);
            }
        }

        void ICoreDelegate.CoreDidFindPeer(Core core, string peerName)
        {
            if (peerNetworkDelegate != null)
            {
                peerNetworkDelegate.PeerNetworkDidFindPeer(this, peerName);
            }
        }

        void ICoreDelegate.CoreDidLosePeer(Core core, string peerName)
        {
            if (peerNetworkDelegate != null)
            {
                peerNetworkDelegate.PeerNetworkDidLosePeer(this, peerName);
            }
        }

        bool ICoreDelegate.CoreShouldSwitchPeerConnection(Core core, PeerID fromPeerId, PeerID toPeerId)
        {
            if (peerNetworkDelegate == null)
                return true;

            // Without a delegate the switch is allowed; the context is always null here.
            return peerNetworkDelegate.PeerNetworkShouldSwitchPeerConnection(this, fromPeerId, toPeerId, null);
        }

        void ICoreDelegate.CoreWillSwitchPeerConnection(Core core, PeerID fromPeerId, PeerID toPeerId)
        {
            if (peerNetworkDelegate != null)
            {
                peerNetworkDelegate.PeerNetworkWillSwitchPeerConnection(this, fromPeerId, toPeerId, null);
            }
        }

        /// <summary>
        /// Raised when the USB connection state has been updated.
        /// eg. Attempted to Connect via USB, Connected via USB
        /// </summary>
        public event EventHandler<PeerNetworkUsbConnectionUpdatedEventArgs> PeerNetworkUsbConnectionUpdated;

        // Wrap event invocations inside a protected virtual method
        // to allow derived classes to override the event invocation behavior
        protected virtual void OnPeerNetworkUsbConnectionUpdated(PeerNetworkUsbConnectionUpdatedEventArgs e)
        {
            // Copy to temporary variable to be thread-safe
            EventHandler<PeerNetworkUsbConnectionUpdatedEventArgs> handler = PeerNetworkUsbConnectionUpdated;
            // The event is raised on the Core callback thread, inside the USB list lock.
            handler?.Invoke(this, e);
        }

        private List<string> connectedUsbDeviceSerialNumbers;

        public enum UsbConnectionStatusType
        {
            NotConnected,
            Connected,
            ConnectionRefused
        }

        void ICoreDelegate.CoreDidConnectUsbDevice(Core core, string serialNumber)
        {
            if (string.IsNullOrEmpty(serialNumber))
            {
                return;
            }

            // The list itself serves as the lock, so adds, removes and event raising are
            // serialized. Handlers run while the lock is held.
            lock (connectedUsbDeviceSerialNumbers)
            {
                // Duplicates are not checked, so a serial number reported twice must also be
                // disconnected twice before the count reaches zero.
                connectedUsbDeviceSerialNumbers.Add(serialNumber);

                var e = new PeerNetworkUsbConnectionUpdatedEventArgs(UsbConnectionStatusType.Connected);
                OnPeerNetworkUsbConnectionUpdated(e);
            }
        }

        void ICoreDelegate.CoreDidDisconnectUsbDevice(Core core, string serialNumber)
        {
            if (string.IsNullOrEmpty(serialNumber))
            {
                return;
            }

            lock (connectedUsbDeviceSerialNumbers)
            {
                connectedUsbDeviceSerialNumbers.Remove(serialNumber);

                // NotConnected is raised only after the last device is gone, while Connected is
                // raised for every device.
                if (connectedUsbDeviceSerialNumbers.Count == 0)
                {
                    var e = new PeerNetworkUsbConnectionUpdatedEventArgs(UsbConnectionStatusType.NotConnected);
                    OnPeerNetworkUsbConnectionUpdated(e);
                }
            }
        }

        void ICoreDelegate.CoreDidFailToConnectUsbDevice(Core core, string serialNumber, string error)
        {
            if (string.IsNullOrEmpty(error))
            {
                return;
            }

            // Only refusals are reported. Other USB errors are dropped, and the match is a plain
            // substring search.
            if (error.Contains("ConnectionRefused"))
            {
                var e = new PeerNetworkUsbConnectionUpdatedEventArgs(UsbConnectionStatusType.ConnectionRefused);
                OnPeerNetworkUsbConnectionUpdated(e);
            }
        }

        #endregion

        #region IDataTransferSessionDelegate

        void IDataTransferSessionDelegate.DataTransferSessionSendData(DataTransferSession session, byte[] data, Metadata metadata)
        {
            core.SendData(data, metadata, session.PeerName);
        }

        void IDataTransferSessionDelegate.DataTransferSessionDidReceiveData(DataTransferSession session, byte[] data, Metadata metadata)
        {
            if (peerNetworkDelegate != null)
            {
                peerNetworkDelegate.PeerNetworkDidReceiveDataForSession(this, data, session);
            }

            lock (incomingSessionLock)
            {
                if (!string.IsNullOrEmpty(session.SessionId))
                {
                    // A data session is complete once its full data has been delivered, so it is
                    // dropped from tracking here.
                    incomingSessions.Remove(session.SessionId);
                }
            }
        }

        #endregion

        #region IFileTransferSessionDelegate

        void IFileTransferSessionDelegate.FileTransferSessionSendData(FileTransferSession session, byte[] data, Metadata metadata)
        {
            uint encryptionType = metadata.Encryption;
            byte[] dataToTransfer = data;
            if (encryptionType > 0 && peerNetworkDelegate != null)
            {
                // Each file chunk is encrypted separately with the type chosen when the session
                // was created.
                dataToTransfer = peerNetworkDelegate.PeerNetworkEncryptedData(this, data, encryptionType);
            }

            core.SendData(dataToTransfer, metadata, session.PeerName);
        }

        void IFileTransferSessionDelegate.FileTransferSessionDidCompleteSplitting(FileTransferSession session, string error)
        {
            if (error != null)
            {
                logger.Warn("PeerNetwork ({0}) FAILED to split file for session ({1}) due to {2}",
                                         GetHashCode(), session.SessionId, error);

                if (peerNetworkDelegate != null)
                {
                    peerNetworkDelegate.PeerNetworkDidFailToSendFileForSession(this, session, error);
                }
            }
            else
            {
                logger.Debug("PeerNetwork ({0}) completes splitting file for session ({1})",
                                          GetHashCode(), session.SessionId);
            }
        }

        Uri IFileTransferSessionDelegate.IncomingFileUriForFileTransferSession(FileTransferSession session)
        {
            if (peerNetworkDelegate != null)
            {
                return peerNetworkDelegate.PeerNetworkIncomingFileUriForSession(this, session);
            }

            // A null Uri is returned when there is no delegate to supply a destination.
            return null;
        }

        void IFileTransferSessionDelegate.FileTransferSessionDidCompleteAssembling(FileTransferSession session, string error)
        {
            if (error != null)
            {
                logger.Warn("PeerNetwork ({0}) FAILED to assemble file for session ({1})",
                                         GetHashCode(), session.SessionId);

                if (peerNetworkDelegate != null)
                {
                    peerNetworkDelegate.PeerNetworkDidFailToReceiveFileForSession(this, session, error);
                }
            }
            else
            {
                if (peerNetworkDelegate != null)
                {
                    peerNetworkDelegate.PeerNetworkDidReceiveFileForSession(this, session);
                }
            }
            // The handler is removed on both success and failure, before the session leaves the
            // dictionary.
            session.FileProgressChanged -= SessionFileProgressChanged;

            lock (incomingSessionLock)
            {
                if (!string.IsNullOrEmpty(session.SessionId))
                {
                    incomingSessions.Remove(session.SessionId);
                }
            }
        }

        #endregion
    }
}
