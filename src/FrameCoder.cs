/*
 * Turns messages into frames and frames back into messages for a stream coder delegate. Encoding
 * serializes the metadata to JSON and passes it with the data to FrameEncoder, handing the encoded
 * bytes straight to the delegate. Decoding feeds incoming bytes to FrameDecoder, which calls back
 * with each received frame, whose payload holds the metadata bytes followed by the data bytes.
 */
using System;
using System.Collections.Generic;

using NLog;
using static NLog.LogManager;

namespace Tinker.PeerNetwork
{
    /**
     * FrameCoder is a concrete StreamCoder that encodes or decodes using Frame.
     * */
    class FrameCoder : StreamCoder, IFrameDecoderDelegate
    {
        private static Logger logger = GetLogger("FrameCoder");

        private FrameEncoder encoder = null;
        private FrameDecoder decoder = null;
        private IStreamCoderDelegate coderDelegate = null;

        internal FrameCoder(IStreamCoderDelegate coderDelegate) : base(coderDelegate)
        {
            this.coderDelegate = coderDelegate;
            encoder = new FrameEncoder();
            decoder = new FrameDecoder(this);
        }

        internal override void EncodeData(byte[] data, Metadata metadata)
        {
            if (coderDelegate != null)
            {
                // Without a delegate the data is not encoded at all.
                coderDelegate.StreamCoderEncodedData(this, 
                    encoder.EncodeData(data, metadata.EncodeToJsonData()), metadata);
            }
        }

        internal override void DecodeData(byte[] data)
        {
            decoder.AppendData(data);
        }

        public void FrameDecoderDidReceiveFrame(FrameDecoder decoder, Frame frame)
        {
            if (coderDelegate != null)
            {
                List<Byte> payload = new List<Byte>();
                payload.AddRange(frame.Data);

                try
                {
                    // Example: with MetadataSize 12 and DataSize 100, bytes 0–11 become the
                    // metadata and bytes 12–111 the data. Sizes beyond the payload make GetRange
                    // throw, and the frame is logged and dropped.
                    byte[] metadataByteArr = payload.GetRange(0, (int)frame.MetadataSize).ToArray();
                    byte[] dataByteArr = payload.GetRange((int)frame.MetadataSize, (int)frame.DataSize).ToArray();
                    Metadata metadata = new Metadata(metadataByteArr);

                    coderDelegate.StreamCoderDecodedData(this, dataByteArr, metadata);
                }
                catch(Exception e)
                {
                    logger.Warn("FrameCoder ({0}) FAILED to decode frame data due to {1}", GetHashCode(), e.ToString());
                }
            }
        }
    }
}
