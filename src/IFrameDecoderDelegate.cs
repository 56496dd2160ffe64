/*
 * Declares a single callback through which a FrameDecoder hands over a decoded Frame.
 */
namespace Tinker.PeerNetwork
{
    interface IFrameDecoderDelegate
    {
        void FrameDecoderDidReceiveFrame(FrameDecoder decoder, Frame frame);
    }
}
