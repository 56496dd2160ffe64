/*
 * Declares callbacks that each take a Core as their first argument, covering data sent or received
 * with its Metadata, the peer connection lifecycle, USB device events, and peers found or lost.
 * The void methods report events, while the bool ones ask the implementer to decide.
 */
namespace Tinker.PeerNetwork
{
    interface ICoreDelegate
    {
        void CoreDidReceiveData(Core core, byte[] data, Metadata metadata, PeerID fromPeerId);
        void CoreDidSendData(Core core, byte[] data, Metadata metadata, PeerID toPeerId);
        void CoreDidSendIncompleteData(Core core, byte[] data, Metadata metadata, PeerID toPeerId);
        /// <summary>
        /// Returns a decision rather than reporting an event, as do the two Should...Peer methods
        /// that follow.
        /// </summary>
        bool CoreShouldEndSendingData(Core core, byte[] data, Metadata metadata, PeerID toPeerId);
        bool CoreShouldSwitchPeerConnection(Core core, PeerID fromPeerId, PeerID toPeerId);
        void CoreWillSwitchPeerConnection(Core core, PeerID fromPeerId, PeerID toPeerId);
        bool CoreShouldAcceptPeerConnection(Core core, PeerID fromPeerId);
        /// <summary>
        /// Until a connection exists a peer is known only by its string name; the connect and
        /// disconnect callbacks identify it by PeerID.
        /// </summary>
        void CoreWillConnectToPeer(Core core, string peerName, object context);
        void CoreDidFailToConnectToPeer(Core core, string peerName, object context);
        void CoreDidConnectToPeer(Core core, PeerID peerId, object context);
        void CoreDidDisconnectFromPeer(Core core, PeerID peerId, object context);
        void CoreDidEncounterErrorOnPeer(Core core, string peerName, string error, object context);
        void CoreDidConnectUsbDevice(Core core, string serialNumber);
        void CoreDidDisconnectUsbDevice(Core core, string serialNumber);
        void CoreDidFailToConnectUsbDevice(Core core, string serialNumber, string error);
        void CoreDidFindPeer(Core core, string peerName);
        void CoreDidLosePeer(Core core, string peerName);
    }
}
