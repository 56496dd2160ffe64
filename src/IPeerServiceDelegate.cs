/*
 * Declares callbacks that take a PeerService: data received, sent or partly sent with its
 * Metadata, a timeout waiting for a peer-info acknowledgement, start, stop and errors.
 * ShouldEndSendingData returns a bool, so the implementer decides whether sending stops.
 */
namespace Tinker.PeerNetwork
{
    interface IPeerServiceDelegate
    {
        void PeerServiceDidReceiveData(PeerService service, byte[] data, Metadata metadata);
        void PeerServiceDidSendData(PeerService service, byte[] data, Metadata metadata);
        void PeerServiceDidSendIncompleteData(PeerService service, byte[] data, Metadata metadata);
        bool PeerServiceShouldEndSendingData(PeerService service, byte[] data, Metadata metadata);
        void PeerServiceTimeoutInReceivingPeerInfoAck(PeerService service);
        void PeerServiceDidStart(PeerService service);
        void PeerServiceDidStop(PeerService service);
        void PeerServiceError(PeerService service, string error);
    }
}
