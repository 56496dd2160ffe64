/*
 * Declares two callbacks from a StreamCoder, one for decoded bytes and one for encoded bytes, each
 * with its Metadata.
 */
namespace Tinker.PeerNetwork
{
    interface IStreamCoderDelegate
    {
        void StreamCoderDecodedData(StreamCoder coder, byte[] data, Metadata metadata);
        void StreamCoderEncodedData(StreamCoder coder, byte[] data, Metadata metadata);
    }
}
