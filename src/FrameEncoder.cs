/*
 * Packs a payload and its metadata into one frame in the layout Frame defines: the marker, the
 * metadata size, the data size, the metadata bytes, then the data bytes. This is the form
 * FrameDecoder parses.
 */
using System.Collections.Generic;
using Tinker.Kit;

namespace Tinker.PeerNetwork {
    internal class FrameEncoder {
        private byte[] startOfFrameData;

        internal FrameEncoder() {
            this.startOfFrameData = Frame.StartOfFrameData();
        }

        /// <summary>
        /// Both arrays must be non-null. An empty array just writes a size of zero.
        /// </summary>
        internal byte[] EncodeData(byte[] data, byte[] metadataData) {
            List<byte> buffer = new List<byte>();
            buffer.AddRange(this.startOfFrameData);
            buffer.AddRange(Frame.DataFromInteger((uint)metadataData.Length));
            buffer.AddRange(Frame.DataFromInteger((uint)data.Length));
            buffer.AddRange(metadataData);
            buffer.AddRange(data);
            return buffer.ToArray();
        }


    }

}
