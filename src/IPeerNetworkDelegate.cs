/*
 * Declares the callback contract for a PeerNetwork: peer discovery and connection events, data and
 * file transfer per session, transfer progress, and encryption hooks. The void methods report
 * events. Five bool methods ask the implementer to accept or switch a connection, end a send, or
 * process incoming file data. Three methods return values the caller needs: an incoming file Uri,
 * and encrypted or decrypted bytes.
 */
using System;

namespace Tinker.PeerNetwork
{
	public interface IPeerNetworkDelegate
	{
		void PeerNetworkDidFindPeer(PeerNetwork peerNetwork, string peerName);

		void PeerNetworkDidLosePeer(PeerNetwork peerNetwork, string peerName);

		void PeerNetworkWillConnectToPeer(PeerNetwork peerNetwork, string peerName, object context);

		/// <summary>
		/// Peers are named by string before a connection and by PeerID after it. The context object
		/// appears on the connection callbacks as an opaque value.
		/// </summary>
		void PeerNetworkDidConnectToPeer(PeerNetwork peerNetwork, PeerID peer, object context);

		void PeerNetworkDidFailToConnectToPeer(PeerNetwork peerNetwork, string peerName, object context);

		void PeerNetworkDidDisconnectFromPeer(PeerNetwork peerNetwork, PeerID peer, object context);

		void PeerNetworkDidEncounterErrorOnPeer(PeerNetwork peerNetwork, string peerName, string error, object context);

		bool PeerNetworkShouldAcceptPeerConnection(PeerNetwork peerNetwork, PeerID peer);

		/// <summary>
		/// Unlike CoreShouldSwitchPeerConnection in ICoreDelegate, this one also receives the
		/// context object.
		/// </summary>
		bool PeerNetworkShouldSwitchPeerConnection(PeerNetwork peerNetwork, PeerID fromPeer, PeerID toPeer, object context);

		void PeerNetworkWillSwitchPeerConnection(PeerNetwork peerNetwork, PeerID fromPeer, PeerID toPeer, object context);

		void PeerNetworkDidSendDataForSession(PeerNetwork peerNetwork, DataTransferSession session);

		void PeerNetworkDidSendIncompleteDataForSession(PeerNetwork peerNetwork, DataTransferSession session);

		bool PeerNetworkShouldEndSendingDataForSession(PeerNetwork peerNetwork, DataTransferSession session);

		void PeerNetworkDidReceiveDataForSession(PeerNetwork peerNetwork, byte[] data, DataTransferSession session);

		void PeerNetworkWillStartFileTransferSession(PeerNetwork peerNetwork, FileTransferSession session, object context);

		void PeerNetworkDidSendFileForSession(PeerNetwork peerNetwork, FileTransferSession session);

		void PeerNetworkDidSendIncompleteFileForSession(PeerNetwork peerNetwork, FileTransferSession session);

		bool PeerNetworkShouldEndSendingFileForSession(PeerNetwork peerNetwork, FileTransferSession session);

		void PeerNetworkDidFailToSendFileForSession(PeerNetwork peerNetwork, FileTransferSession session, string error);

		/// <summary>
		/// The implementer chooses the Uri where an incoming file for this session belongs.
		/// </summary>
		Uri PeerNetworkIncomingFileUriForSession(PeerNetwork peerNetwork, FileTransferSession session);

		void PeerNetworkDidReceiveFileForSession(PeerNetwork peerNetwork, FileTransferSession session);

		void PeerNetworkDidFailToReceiveFileForSession(PeerNetwork peerNetwork, FileTransferSession session, string error);

		void PeerNetworkUpdatesTransferProgressForSession(PeerNetwork peerNetwork, float progress, FileTransferSession session);

		/// <summary>
		/// Lets the implementer decide whether a given array of incoming file bytes should be
		/// processed.
		/// </summary>
		bool PeerNetworkShouldProcessIncomingFileDataForSession(PeerNetwork peerNetwork, byte[] data, FileTransferSession session);

		void PeerNetworkDidReceiveFileDataForSession(PeerNetwork peerNetwork, byte[] data, FileTransferSession session);

		/// <summary>
		/// The uint selects the encryption scheme, whose meaning is left to the implementer, and
		/// the method returns the transformed bytes; PeerNetworkDecryptedData below mirrors this
		/// for decryption.
		/// </summary>
		byte[] PeerNetworkEncryptedData(PeerNetwork peerNetwork, byte[] data, uint encryption);

		byte[] PeerNetworkDecryptedData(PeerNetwork peerNetwork, byte[] data, uint decryption);
	}
}
