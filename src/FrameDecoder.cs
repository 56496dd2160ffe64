/*
 * Rebuilds frames from a byte stream that may arrive in chunks of any size. Each AppendData call
 * adds the chunk to the buffer field and rescans it: the decoder looks for the start-of-frame
 * marker, reads the two big-endian sizes from the header, and once a whole frame is present hands
 * a Frame to the delegate. Bytes after that frame are kept for the next pass. The buffer is the
 * only state carried between calls, and nothing here locks it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NLog;
using Tinker.Kit;

namespace Tinker.PeerNetwork {
    internal class FrameDecoder {
        /// <summary>
        /// Computed once per instance. Its length also limits how many unmatched bytes are worth
        /// keeping.
        /// </summary>
        private byte[] startOfFrameData;
        private List<byte> buffer = null;
        private IFrameDecoderDelegate decoderDelegate = null;

        static private Logger logger = LogManager.GetLogger("FrameDecoder");

        internal FrameDecoder(IFrameDecoderDelegate frameDecoderDelegate) {
            this.decoderDelegate = frameDecoderDelegate;
            this.startOfFrameData = Frame.StartOfFrameData();
            this.buffer = new List<byte>();
        }

        ~FrameDecoder() {
            if (buffer != null) {
                this.buffer.Clear();
            }
            this.startOfFrameData = null;
        }

        /// <summary>
        /// The processed result replaces the buffer because ProcessFrameInBuffer may return a new
        /// list that holds only the bytes after a completed frame.
        /// </summary>
        internal void AppendData(byte[] data) {
            this.buffer.AddRange(data);
            this.buffer = ProcessFrameInBuffer(this.buffer);
        }

        /// <summary>
        /// Handles one frame per pass and recurses on the remainder when the buffer holds more than
        /// one frame, so a chunk carrying three frames delivers all three in one call. While a
        /// frame is incomplete, bytes ahead of the marker stay in the buffer; the index arithmetic
        /// skips them.
        /// </summary>
        private List<byte> ProcessFrameInBuffer(List<byte> buffer) {
            byte[] receivedData = buffer.ToArray();
            uint startOfFrameIndex = StartOfFrameIndex(receivedData);

            // Check if we got a SOF
            if (startOfFrameIndex != UInt32.MaxValue) {

                // Check if we have the header
                if (receivedData.Length - startOfFrameIndex >= Frame.HeaderLength) {
                    // Summed as ulong because the header plus two uint sizes can exceed the uint
                    // range; for example, two sizes of 0xFFFFFFFF would wrap as uint.
                    ulong declaredFrameLength = (ulong)Frame.HeaderLength
                                                + MetadataSizeFromData(receivedData, startOfFrameIndex)
                                                + DataSizeFromData(receivedData, startOfFrameIndex);

                    // A frame that cannot be held in the buffer can never be completed
                    if (declaredFrameLength > (ulong)Int32.MaxValue) {
                        logger.Warn("FrameDecoder ({0}) discarding frame with invalid length {1}", this.GetHashCode(), declaredFrameLength);
                        // Clearing drops everything, including any later frames already buffered,
                        // because the declared sizes give no usable point to resume from.
                        buffer.Clear();
                        return buffer;
                    }

                    uint frameContentLength = (uint)declaredFrameLength;
                    // Counts the bytes from the marker onward. For example, a 1100-byte buffer
                    // with the marker at 20 gives 1080, against 1044 for a frame with 8 bytes of
                    // metadata and 4 of data.
                    uint receivedFrameLength = (uint)(receivedData.Length - startOfFrameIndex);

                    // Check if the entire frame is complete
                    if (frameContentLength == receivedFrameLength) {
                        logger.Debug("FrameDecoder ({0}) received complete frame", this.GetHashCode());

                        // Complete
                        if (decoderDelegate != null) {
                            byte[] frameData = ExtractDataFromBuffer(buffer, startOfFrameIndex, frameContentLength);
                            if (frameData != null) {
                                decoderDelegate.FrameDecoderDidReceiveFrame(this, FrameFromData(frameData));
                            }
                        }
                        buffer.Clear();
                    } else if (frameContentLength > receivedFrameLength) {
                        logger.Debug("FrameDecoder ({0}) received incomplete frame with full header", this.GetHashCode());

                        // Incomplete frame, but we have header
                        return buffer;
                    } else if (frameContentLength < receivedFrameLength) {

                        // We got more than one frame of data
                        if (decoderDelegate != null) {
                            byte[] frameData = ExtractDataFromBuffer(buffer, startOfFrameIndex, frameContentLength);
                            if (frameData != null) {
                                decoderDelegate.FrameDecoderDidReceiveFrame(this, FrameFromData(frameData));
                            }
                        }

                        // Extract extra data from buffer
                        List<byte> nextBuffer = new List<byte>();
                        // The remainder starts right after this frame. In the example above, 1080
                        // - 1044 = 36 bytes starting at index 1064 go to the next pass.
                        byte[] extraData = ExtractDataFromBuffer(buffer, frameContentLength + startOfFrameIndex, receivedFrameLength - frameContentLength);
                        if (extraData != null) {
                            nextBuffer.AddRange(extraData);
                        }
                        logger.Debug("FrameDecoder ({0}) received complete frame with extra data {1}", this.GetHashCode(), extraData.Length);
                        return ProcessFrameInBuffer(nextBuffer);
                    }
                } else {
                    logger.Debug("FrameDecoder ({0}) received incomplete header", this.GetHashCode());

                    // Incomplete header
                    return buffer;
                }
            } else {
                logger.Debug("FrameDecoder ({0}) received incomplete SOF", this.GetHashCode());

                // Incomplete SOF, only the tail can still be the start of a frame
                int keepLength = this.startOfFrameData.Length - 1;
                if (buffer.Count > keepLength) {
                    buffer.RemoveRange(0, buffer.Count - keepLength);
                }
                return buffer;
            }

            // Reached after an exact-length frame was delivered; returns the now-empty buffer.
            return buffer;
        }

        /// <summary>
        /// Plain byte-by-byte search for the first full marker. It returns UInt32.MaxValue when
        /// none is found, which includes the case where the buffer is shorter than the marker and
        /// the loop never runs.
        /// </summary>
        private uint StartOfFrameIndex(byte[] buffer) {
            int sofLength = this.startOfFrameData.Length;
            int bufferLength = buffer.Length - sofLength;
            uint index;

            for (int i = 0 ; i <= bufferLength ; i++) {
                for (index = 0 ; index < sofLength ; index++) {
                    if (startOfFrameData[index] != buffer[i + index]) {
                        break;
                    }
                }
                if (index == sofLength) {
                    return (uint)i;
                }
            }

            return UInt32.MaxValue;
        }

        /// <summary>
        /// Instead of throwing when the range falls outside the buffer, it logs the reason and
        /// returns null.
        /// </summary>
        private byte[] ExtractDataFromBuffer(List<byte> buffer, uint index, uint length) {
            byte[] frameData = null;
            try {
                frameData = buffer.GetRange((int)index, (int)length).ToArray();
            }
            catch (Exception e) {
                logger.Warn("FrameDecoder ({0}) FAILED to extract frame from buffer at index:{1} length:{2} due to {3}", this.GetHashCode(), index, length, e.Message);
            }

            return frameData;
        }

        /// <summary>
        /// Called only on a frame that already passed the length check, so the uint sum stays in
        /// range.
        /// </summary>
        private uint ContentLengthFromData(byte[] data, uint index) {
            uint metadataSize = MetadataSizeFromData(data, index);
            uint dataSize = DataSizeFromData(data, index);
            return metadataSize + dataSize;
        }

        /// <summary>
        /// index is where the marker starts in data; the size field sits at a fixed offset from it.
        /// </summary>
        private uint MetadataSizeFromData(byte[] data, uint index) {
            byte[] mdslenBytes = new byte[Frame.MetadataSizeLength];
            Buffer.BlockCopy(data, (int)Frame.MetadataSizeIndex + (int)index, mdslenBytes, 0, (int)Frame.MetadataSizeLength);
            return Frame.IntegerFromData(mdslenBytes);
        }

        private uint DataSizeFromData(byte[] data, uint index) {
            byte[] dslenBytes = new byte[Frame.DataSizeLength];
            Buffer.BlockCopy(data, (int)Frame.DataSizeIndex + (int)index, dslenBytes, 0, (int)Frame.DataSizeLength);
            return Frame.IntegerFromData(dslenBytes);
        }

        /// <summary>
        /// data must begin with the marker. Frame.Data gets the metadata and the data together, in
        /// that order, and the two sizes are kept so callers can split them; for example, 8 + 4
        /// gives 12 content bytes.
        /// </summary>
        private Frame FrameFromData(byte[] data) {
            uint length = ContentLengthFromData(data, 0);
            byte[] contentData = new byte[length];
            Buffer.BlockCopy(data, (int)Frame.HeaderLength, contentData, 0, (int)length);
            return new Frame(contentData, this.DataSizeFromData(data, 0), this.MetadataSizeFromData(data, 0));
        }

        /// <summary>
        /// Builds a frame by hand in the same layout that FrameEncoder.EncodeData produces: 8 bytes
        /// of metadata and 4 of data, 1044 bytes in all.
        /// </summary>
        internal byte[] TestFrameData() {
            byte[] sofData = Frame.StartOfFrameData();
            byte[] rawData = System.Text.Encoding.UTF8.GetBytes("data");
            byte[] rawMetadata = System.Text.Encoding.UTF8.GetBytes("metadata");
            byte[] dataSize = Frame.DataFromInteger((uint)rawData.Length);
            byte[] metadataSize = Frame.DataFromInteger((uint)rawMetadata.Length);

            List<byte> data = new List<byte>();
            data.AddRange(sofData);
            data.AddRange(metadataSize);
            data.AddRange(dataSize);
            data.AddRange(rawMetadata);
            data.AddRange(rawData);

            return data.ToArray();
        }

        /// <summary>
        /// Fed into an empty buffer in one piece, the test frame hits the exact-length case, so a
        /// set delegate receives exactly one frame.
        /// </summary>
        internal void DecodeTestFrame() {
            byte[] frameData = TestFrameData();
            this.AppendData(frameData);
        }

    }
}
