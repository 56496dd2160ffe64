/*
 * Implements IPeerNetworkDelegate by turning each callback into a short line of text, kept in a
 * list guarded by its own lock. Record pulses waiters under that lock and WaitFor waits on it, so
 * a test thread blocks until PeerNetwork's threads report an event or time runs out. Answers the
 * network asks the host for come from public fields the tests set: accept a connection, allow a
 * switch, and where to save incoming files. Received data, files and USB updates are also kept in
 * lists, each locked on itself while being added to.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Tinker.PeerNetwork;

namespace Tinker.PeerNetwork.Tests
{
	/// <summary>
	/// A host application for the tests: records each event as text and lets a test wait for one.
	/// </summary>
	internal class RecordingHost : IPeerNetworkDelegate
	{
		/// <summary>
		/// Read on every PeerNetworkShouldAcceptPeerConnection call, so a test may change it after
		/// the host is in use.
		/// </summary>
		public bool AcceptConnections = true;
		public bool AllowSwitch = true;
		/// <summary>
		/// When null, incoming files get no Uri; otherwise a file's Uri is this folder joined with
		/// its metadata file name.
		/// </summary>
		public string ReceiveFolder;
		public readonly List<byte[]> ReceivedData = new List<byte[]>();
		public readonly List<FileTransferSession> ReceivedFiles = new List<FileTransferSession>();
		public readonly List<PeerNetworkUsbConnectionUpdatedEventArgs> UsbUpdates = new List<PeerNetworkUsbConnectionUpdatedEventArgs>();
		private readonly List<string> events = new List<string>();

		public void Record(string text)
		{
			lock (events)
			{
				events.Add(text);
				// PulseAll wakes every waiting WaitFor, so each one rechecks its own text and
				// count.
				Monitor.PulseAll(events);
			}
		}

		/// <summary>
		/// Waits until an event equal to the text has been recorded count times; false after the
		/// time-out.
		/// </summary>
		public bool WaitFor(string text, int count = 1, int milliseconds = 30000)
		{
			// The deadline is fixed once, so wake-ups for other events do not extend the total
			// wait.
			DateTime end = DateTime.UtcNow.AddMilliseconds(milliseconds);
			lock (events)
			{
				// Count takes the same lock again, which Monitor allows because its locks are
				// re-entrant.
				while (Count(text) < count)
				{
					TimeSpan left = end - DateTime.UtcNow;
					if (left <= TimeSpan.Zero)
					{
						return false;
					}
					// Monitor.Wait releases the lock while waiting, which lets Record add and
					// pulse. It returns on a pulse or when the remaining time ends, and the loop
					// rechecks either way.
					Monitor.Wait(events, left);
				}
				return true;
			}
		}

		public int Count(string text)
		{
			lock (events)
			{
				// Only exact matches count, so "connected Bob" does not match "connected Bob usb".
				return events.Count(e => e == text);
			}
		}

		public void UsbConnectionUpdated(object sender, PeerNetworkUsbConnectionUpdatedEventArgs e)
		{
			lock (UsbUpdates)
			{
				UsbUpdates.Add(e);
			}
			Record("usb " + e.Status);
		}

		public void PeerNetworkDidFindPeer(PeerNetwork peerNetwork, string peerName) => Record("found " + peerName);
		public void PeerNetworkDidLosePeer(PeerNetwork peerNetwork, string peerName) => Record("lost " + peerName);
		public void PeerNetworkWillConnectToPeer(PeerNetwork peerNetwork, string peerName, object context) => Record("will connect " + peerName);
		/// <summary>
		/// Adds " usb" for a USB link and the context when there is one; for example, "connected
		/// Bob usb queued".
		/// </summary>
		public void PeerNetworkDidConnectToPeer(PeerNetwork peerNetwork, PeerID peer, object context) => Record("connected " + peer.Name + (peer.UsbConnection ? " usb" : "") + (context != null ? " " + context : ""));
		public void PeerNetworkDidFailToConnectToPeer(PeerNetwork peerNetwork, string peerName, object context) => Record("failed to connect " + peerName);
		public void PeerNetworkDidDisconnectFromPeer(PeerNetwork peerNetwork, PeerID peer, object context) => Record("disconnected " + peer.Name + (peer.UsbConnection ? " usb" : ""));
		public void PeerNetworkDidEncounterErrorOnPeer(PeerNetwork peerNetwork, string peerName, string error, object context) => Record("error " + peerName);

		public bool PeerNetworkShouldAcceptPeerConnection(PeerNetwork peerNetwork, PeerID peer)
		{
			Record("should accept " + peer.Name);
			return AcceptConnections;
		}

		public bool PeerNetworkShouldSwitchPeerConnection(PeerNetwork peerNetwork, PeerID fromPeer, PeerID toPeer, object context)
		{
			Record("should switch " + fromPeer.Name);
			return AllowSwitch;
		}

		public void PeerNetworkWillSwitchPeerConnection(PeerNetwork peerNetwork, PeerID fromPeer, PeerID toPeer, object context) => Record("will switch " + fromPeer.Name);
		public void PeerNetworkDidSendDataForSession(PeerNetwork peerNetwork, DataTransferSession session) => Record("sent data");
		public void PeerNetworkDidSendIncompleteDataForSession(PeerNetwork peerNetwork, DataTransferSession session) => Record("sent incomplete data");
		public bool PeerNetworkShouldEndSendingDataForSession(PeerNetwork peerNetwork, DataTransferSession session) => false;

		public void PeerNetworkDidReceiveDataForSession(PeerNetwork peerNetwork, byte[] data, DataTransferSession session)
		{
			lock (ReceivedData)
			{
				ReceivedData.Add(data);
			}
			Record("received data");
		}

		public void PeerNetworkWillStartFileTransferSession(PeerNetwork peerNetwork, FileTransferSession session, object context) => Record("will start file");
		public void PeerNetworkDidSendFileForSession(PeerNetwork peerNetwork, FileTransferSession session) => Record("sent file");
		public void PeerNetworkDidSendIncompleteFileForSession(PeerNetwork peerNetwork, FileTransferSession session) => Record("sent incomplete file");
		public bool PeerNetworkShouldEndSendingFileForSession(PeerNetwork peerNetwork, FileTransferSession session) => false;
		public void PeerNetworkDidFailToSendFileForSession(PeerNetwork peerNetwork, FileTransferSession session, string error) => Record("failed to send file");

		public Uri PeerNetworkIncomingFileUriForSession(PeerNetwork peerNetwork, FileTransferSession session)
		{
			return ReceiveFolder == null ? null : new Uri(Path.Combine(ReceiveFolder, session.Metadata.FileName));
		}

		public void PeerNetworkDidReceiveFileForSession(PeerNetwork peerNetwork, FileTransferSession session)
		{
			lock (ReceivedFiles)
			{
				ReceivedFiles.Add(session);
			}
			Record("received file");
		}

		public void PeerNetworkDidFailToReceiveFileForSession(PeerNetwork peerNetwork, FileTransferSession session, string error) => Record("failed to receive file");

		public void PeerNetworkUpdatesTransferProgressForSession(PeerNetwork peerNetwork, float progress, FileTransferSession session)
		{
			// Only updates at 100 are recorded, tagged by direction, so a test can wait for
			// completion on each side separately.
			if (progress >= 100)
			{
				Record("progress 100 " + (session.Outgoing ? "out" : "in"));
			}
		}

		public bool PeerNetworkShouldProcessIncomingFileDataForSession(PeerNetwork peerNetwork, byte[] data, FileTransferSession session) => true;
		public void PeerNetworkDidReceiveFileDataForSession(PeerNetwork peerNetwork, byte[] data, FileTransferSession session) { }
		/// <summary>
		/// Both methods return the bytes unchanged, so test traffic goes through untransformed.
		/// </summary>
		public byte[] PeerNetworkEncryptedData(PeerNetwork peerNetwork, byte[] data, uint encryption) => data;
		public byte[] PeerNetworkDecryptedData(PeerNetwork peerNetwork, byte[] data, uint decryption) => data;
	}
}
