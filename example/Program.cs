/*
 * Runs one peer of the tinker-example network from the command line and prints most delegate
 * callbacks with a timestamp. Main builds a Program holding the optional PEER and FILE arguments,
 * passes it to PeerNetwork as the delegate, starts the peer, then blocks on a console read until
 * Enter and stops it. The callbacks drive the connection: finding PEER asks for a connection once,
 * and connecting to PEER sends a UTF-8 greeting, then FILE if one was given. Incoming connections
 * and switches are accepted, received files are placed under a received folder of the current
 * directory, and the encryption hooks return the data unchanged.
 */
using System;
using System.IO;
using System.Text;
using Tinker.PeerNetwork;

namespace Example
{
	/// <summary>
	/// A host application of one peer: `Example NAME` starts the peer NAME and runs until Enter is
	/// pressed; `Example NAME PEER [FILE]` also connects to PEER once it is found and sends it a
	/// short text message and, when given, FILE. Every event is printed.
	/// </summary>
	class Program : IPeerNetworkDelegate
	{
		/// <summary>
		/// Both Main and StartWithPeerName get this same network name, so only programs started
		/// with it are expected to meet.
		/// </summary>
		private const string NETWORK_NAME = "tinker-example";

		/// <summary>
		/// Null when no PEER argument was given; then no found name equals it, so this program
		/// never asks to connect and only answers others.
		/// </summary>
		private readonly string peerToConnect;
		private readonly string fileToSend;
		/// <summary>
		/// Set on the first sighting of PEER, so later sightings, for example after it was lost and
		/// found again, do not ask for another connection.
		/// </summary>
		private bool connectRequested = false;

		private Program(string peerToConnect, string fileToSend)
		{
			this.peerToConnect = peerToConnect;
			this.fileToSend = fileToSend;
		}

		static int Main(string[] args)
		{
			if (args.Length < 1)
			{
				Console.WriteLine("usage: Example NAME [PEER [FILE]]");
				return 1;
			}

			// Arguments past NAME are optional: with only NAME both fields are null, and with NAME
			// and PEER only fileToSend is null.
			Program program = new Program(args.Length > 1 ? args[1] : null, args.Length > 2 ? args[2] : null);
			// A fresh Guid string goes in on each run, so it differs even between two runs with
			// the same NAME; the Program instance is the delegate that gets every callback below.
			PeerNetwork peerNetwork = new PeerNetwork(NETWORK_NAME, args[0], Guid.NewGuid().ToString(), "console", null, program);
			peerNetwork.StartWithPeerName(args[0]);
			Console.WriteLine("{0} started on {1}; press Enter to stop", args[0], NETWORK_NAME);

			// Blocks until a line is read; Stop runs only after that, so the peer stays up for as
			// long as the console waits.
			Console.ReadLine();
			peerNetwork.Stop();
			return 0;
		}

		private static void Print(string format, params object[] args)
		{
			// Prefixes the local time as hours, minutes and seconds, so a line reads like
			// "14:03:07 found Bob".
			Console.WriteLine("{0:HH:mm:ss} {1}", DateTime.Now, string.Format(format, args));
		}

		public void PeerNetworkDidFindPeer(PeerNetwork peerNetwork, string peerName)
		{
			Print("found {0}", peerName);
			// Only the peer named on the command line is connected to; other found peers are just
			// printed.
			if (peerName == peerToConnect && !connectRequested)
			{
				connectRequested = true;
				peerNetwork.ConnectToPeer(peerName, null);
			}
		}

		public void PeerNetworkDidLosePeer(PeerNetwork peerNetwork, string peerName) => Print("lost {0}", peerName);
		public void PeerNetworkWillConnectToPeer(PeerNetwork peerNetwork, string peerName, object context) => Print("connecting to {0}", peerName);

		public void PeerNetworkDidConnectToPeer(PeerNetwork peerNetwork, PeerID peer, object context)
		{
			Print("connected to {0}{1}", peer.Name, peer.UsbConnection ? " over USB" : "");
			// Connections to any other peer, such as one that connected to this program, are only
			// printed and get no message.
			if (peer.Name != peerToConnect)
			{
				return;
			}

			// The text is UTF-8 encoded, the same encoding the receive callback decodes with, so
			// another copy of this program prints it as sent.
			peerNetwork.SendDataToPeer(Encoding.UTF8.GetBytes("Hello from " + peerNetwork.LocalPeerId.Name), null, peer.Name, null);
			if (fileToSend != null)
			{
				// GetFullPath turns a relative FILE into an absolute path against the current
				// directory, because constructing a Uri from a relative path throws
				// UriFormatException.
				peerNetwork.SendFileToPeer(new Uri(Path.GetFullPath(fileToSend)), "example", null, peer.Name, null);
			}
		}

		public void PeerNetworkDidFailToConnectToPeer(PeerNetwork peerNetwork, string peerName, object context) => Print("failed to connect to {0}", peerName);
		public void PeerNetworkDidDisconnectFromPeer(PeerNetwork peerNetwork, PeerID peer, object context) => Print("disconnected from {0}", peer.Name);
		public void PeerNetworkDidEncounterErrorOnPeer(PeerNetwork peerNetwork, string peerName, string error, object context) => Print("error on {0}: {1}", peerName, error);

		/// <summary>
		/// Every incoming connection is accepted, whatever the peer.
		/// </summary>
		public bool PeerNetworkShouldAcceptPeerConnection(PeerNetwork peerNetwork, PeerID peer)
		{
			Print("accepting {0}", peer.Name);
			return true;
		}

		public bool PeerNetworkShouldSwitchPeerConnection(PeerNetwork peerNetwork, PeerID fromPeer, PeerID toPeer, object context)
		{
			Print("accepting the switch of {0}", fromPeer.Name);
			return true;
		}

		public void PeerNetworkWillSwitchPeerConnection(PeerNetwork peerNetwork, PeerID fromPeer, PeerID toPeer, object context) => Print("will switch {0}", fromPeer.Name);
		public void PeerNetworkDidSendDataForSession(PeerNetwork peerNetwork, DataTransferSession session) => Print("sent message to {0}", session.PeerName);
		public void PeerNetworkDidSendIncompleteDataForSession(PeerNetwork peerNetwork, DataTransferSession session) => Print("message to {0} incomplete", session.PeerName);
		/// <summary>
		/// Answers false each time it is asked, for every data session.
		/// </summary>
		public bool PeerNetworkShouldEndSendingDataForSession(PeerNetwork peerNetwork, DataTransferSession session) => false;
		public void PeerNetworkDidReceiveDataForSession(PeerNetwork peerNetwork, byte[] data, DataTransferSession session) => Print("{0} says: {1}", session.PeerName, Encoding.UTF8.GetString(data));
		public void PeerNetworkWillStartFileTransferSession(PeerNetwork peerNetwork, FileTransferSession session, object context) => Print("sending {0} to {1}", session.Metadata.FileName, session.PeerName);
		public void PeerNetworkDidSendFileForSession(PeerNetwork peerNetwork, FileTransferSession session) => Print("sent {0} to {1}", session.Metadata.FileName, session.PeerName);
		public void PeerNetworkDidSendIncompleteFileForSession(PeerNetwork peerNetwork, FileTransferSession session) => Print("{0} to {1} incomplete", session.Metadata.FileName, session.PeerName);
		public bool PeerNetworkShouldEndSendingFileForSession(PeerNetwork peerNetwork, FileTransferSession session) => false;
		public void PeerNetworkDidFailToSendFileForSession(PeerNetwork peerNetwork, FileTransferSession session, string error) => Print("failed to send {0}: {1}", session.Metadata.FileName, error);

		/// <summary>
		/// Path.GetFileName keeps only the last part of the sender's name, so "docs/a.txt" lands at
		/// received/a.txt under the current directory.
		/// </summary>
		public Uri PeerNetworkIncomingFileUriForSession(PeerNetwork peerNetwork, FileTransferSession session)
		{
			return new Uri(Path.Combine(Directory.GetCurrentDirectory(), "received", Path.GetFileName(session.Metadata.FileName)));
		}

		public void PeerNetworkDidReceiveFileForSession(PeerNetwork peerNetwork, FileTransferSession session) => Print("received {0} from {1}", session.FileUri.LocalPath, session.PeerName);
		public void PeerNetworkDidFailToReceiveFileForSession(PeerNetwork peerNetwork, FileTransferSession session, string error) => Print("failed to receive {0}: {1}", session.Metadata.FileName, error);
		/// <summary>
		/// The {2:0} format rounds the progress to a whole number, so 42.6 prints as 43 followed by
		/// the percent sign.
		/// </summary>
		public void PeerNetworkUpdatesTransferProgressForSession(PeerNetwork peerNetwork, float progress, FileTransferSession session) => Print("{0} {1}: {2:0}%", session.Outgoing ? "sending" : "receiving", session.Metadata.FileName, progress);
		/// <summary>
		/// Accepts all incoming file data, and the next callback does nothing with it.
		/// </summary>
		public bool PeerNetworkShouldProcessIncomingFileDataForSession(PeerNetwork peerNetwork, byte[] data, FileTransferSession session) => true;
		public void PeerNetworkDidReceiveFileDataForSession(PeerNetwork peerNetwork, byte[] data, FileTransferSession session) { }
		/// <summary>
		/// Both hooks return the input array itself and ignore the encryption or decryption value.
		/// </summary>
		public byte[] PeerNetworkEncryptedData(PeerNetwork peerNetwork, byte[] data, uint encryption) => data;
		public byte[] PeerNetworkDecryptedData(PeerNetwork peerNetwork, byte[] data, uint decryption) => data;
	}
}
