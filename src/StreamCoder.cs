/*
 * Base coder whose encode and decode steps hand the bytes to a delegate unchanged. With no
 * delegate, the data is dropped silently.
 */
using Tinker.Kit;

namespace Tinker.PeerNetwork {
    internal class StreamCoder {
        private IStreamCoderDelegate coderDelegate = null;

        internal StreamCoder(IStreamCoderDelegate coderDelegate) {
            this.coderDelegate = coderDelegate;
        }

        // Sub class should implement these to do the encoding/decoding
        internal virtual void EncodeData(byte[] data, Metadata metadata) {
            if (coderDelegate != null) {
                coderDelegate.StreamCoderEncodedData(this, data, metadata);
            }
        }

        /// <summary>
        /// This base form has no metadata to pass on when decoding, so the delegate receives null
        /// for it.
        /// </summary>
        internal virtual void DecodeData(byte[] data) {
            if (coderDelegate != null) {
                coderDelegate.StreamCoderDecodedData(this, data, null);
            }
        }

    }
}
