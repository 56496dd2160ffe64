/*
 * Defines two callbacks that receive a DataTransferSession with a byte payload and its Metadata,
 * one for outgoing data and one for received data.
 */
namespace Tinker.PeerNetwork
{
	public interface IDataTransferSessionDelegate
	{
		void DataTransferSessionSendData(DataTransferSession session, byte[] data, Metadata metadata);

		void DataTransferSessionDidReceiveData(DataTransferSession session, byte[] data, Metadata metadata);
	}
}
