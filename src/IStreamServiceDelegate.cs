/*
 * Declares callbacks that take a StreamService. Unlike the session and peer-service callbacks,
 * these carry raw bytes without Metadata.
 */
namespace Tinker.PeerNetwork 
{
    interface IStreamServiceDelegate
    {
        void StreamServiceDidReceiveData(StreamService service, byte[] data);
        void StreamServiceDidSendData(StreamService service, byte[] data);
        /// <summary>
        /// bytesSent reports how much of data went out before the send ended incomplete.
        /// </summary>
        void StreamServiceDidSendIncompleteData(StreamService service, byte[] data, uint bytesSent);
        bool StreamServiceShouldEndSendingData(StreamService service, byte[] data);
        void StreamServiceDidStart(StreamService service);
        void StreamServiceDidStop(StreamService service);
        void StreamServiceError(StreamService service, string error);
    }
}
