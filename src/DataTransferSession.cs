/*
 * Wraps one in-memory byte array as a transfer session. An outgoing session holds the bytes and,
 * on Send, hands them with the session's Metadata to the delegate. An incoming session starts from
 * received metadata and passes each AppendData payload to the delegate. Both kinds are built only
 * through the two static factories, which hide the base class factories of the same names.
 */
using System;
using System.Collections.Generic;
using NLog;

using Tinker.Kit;

namespace Tinker.PeerNetwork
{
	public class DataTransferSession : TransferSession
	{
		private static Logger logger = LogManager.GetLogger(typeof(DataTransferSession).Name);
		private IDataTransferSessionDelegate sessionDelegate;
		private byte[] data;

		new public static DataTransferSession OutgoingSession(byte[] data, byte[] hash, string peerName, IDataTransferSessionDelegate sessionDelegate)
		{
			return new DataTransferSession(data, hash, peerName, sessionDelegate);
		}

		new public static DataTransferSession IncomingSession(Metadata metadata, string peerName, IDataTransferSessionDelegate sessionDelegate)
		{
			return new DataTransferSession(metadata, peerName, sessionDelegate);
		}

		public void Send()
		{
			if (sessionDelegate != null)
			{
				sessionDelegate.DataTransferSessionSendData(this, data, Metadata);
			}
		}

		public override void AppendData(byte[] data, Metadata metadata)
		{
			// A null payload or null metadata drops the call without telling the delegate, and the
			// stored payload stays unchanged.
			if (data == null || metadata == null)
			{
				return;
			}

			// Replaces any earlier payload, so a later Send would pass the most recent one.
			this.data = data;

			if (sessionDelegate != null)
			{
				sessionDelegate.DataTransferSessionDidReceiveData(this, data, metadata);
			}
		}

		public override string ToString()
		{
			var dict = new Dictionary<string, string> {
				{ "sessionID", SessionId },
				{ "peerName", PeerName != null ? PeerName : "" },
				{ "outgoing", Outgoing.ToString() },
				{ "metadata", Metadata != null ? Metadata.ToString() : "" },
			};
			return dict.PrettyPrint();
		}

		/// <summary>
		/// The base gets null metadata here, and the lines below then write sizes and type into the
		/// Metadata the base exposes.
		/// </summary>
		private DataTransferSession(byte[] data, byte[] hash, string peerName, IDataTransferSessionDelegate sessionDelegate)
			: base(null, hash, peerName, true)
		{
			// On null data the session is still returned but has no delegate, so its Send does
			// nothing.
			if (data == null)
			{
				logger.Warn("Problem creating outgoing data transfer session due to data is null");
				return;
			}

			this.sessionDelegate = sessionDelegate;
			this.data = data;
			// Both sizes are the array length cast to uint; a 2048-byte array gives FileSize 2048
			// and DataSize 2048.
			Metadata.FileSize = (uint)data.Length;
			Metadata.DataSize = (uint)data.Length;
			Metadata.MessageType = Tinker.PeerNetwork.Metadata.Type.DataType;
		}

		private DataTransferSession(Metadata metadata, string peerName, IDataTransferSessionDelegate sessionDelegate)
			: base(metadata, peerName, false)
		{
			if (metadata == null)
			{
				logger.Warn("Problem creating incoming data transfer session due to metadata is null");
				return;
			}
			this.sessionDelegate = sessionDelegate;
		}
	}
}
