/*
 * Declares callbacks for a FileTransferSession: outgoing data with its Metadata, and the end of
 * splitting and of assembling, each with an error string.
 */
using System;

namespace Tinker.PeerNetwork
{
	public interface IFileTransferSessionDelegate
	{
		void FileTransferSessionSendData(FileTransferSession session, byte[] data, Metadata metadata);

		void FileTransferSessionDidCompleteSplitting(FileTransferSession session, string error);

		/// <summary>
		/// The only member that returns a value; the implementer supplies the Uri for an incoming
		/// file.
		/// </summary>
		Uri IncomingFileUriForFileTransferSession(FileTransferSession session);

		void FileTransferSessionDidCompleteAssembling(FileTransferSession session, string error);
	}
}
