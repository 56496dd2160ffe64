/*
 * Defines the fixed wire layout of one frame and its helpers: a start-of-frame marker made by
 * repeatedly hashing a seed string, then a 4-byte big-endian metadata size, then a 4-byte
 * big-endian data size, then the content. FrameEncoder and FrameDecoder each build the marker from
 * StartOfFrameData, so the two sides agree only while the seed and the hashing stay the same.
 */
using Tinker.Kit;
using System.Collections.Generic;
using System.Text;

namespace Tinker.PeerNetwork {
    internal class Frame {
        public const string StartOfFrameSeed = "com.norvanex.PeerNetworking.SOF";
        /// <summary>
        /// With the values below, the header is 1024 + 4 + 4 = 1032 bytes. The metadata size sits
        /// at offset 1024, the data size at 1028, and the content starts at 1032.
        /// </summary>
        public const uint HeaderLength = StartOfFrameLength + MetadataSizeLength + DataSizeLength;
        public const uint StartOfFrameLength = 1024;
        public const uint MetadataSizeLength = 4;
        public const uint DataSizeLength = 4;
        public const uint MetadataSizeIndex = StartOfFrameLength;
        public const uint DataSizeIndex = MetadataSizeIndex + MetadataSizeLength;
        public const uint DataIndex = HeaderLength;

        public byte[] Data { get; private set; }
        public uint MetadataSize { get; private set; }
        public uint DataSize { get; private set; }

        internal Frame(byte[] data, uint dataSize, uint metadataSize) {
            this.Data = data;
            this.DataSize = dataSize;
            this.MetadataSize = metadataSize;
        }

        internal static byte[] StartOfFrameData() {
            List<byte> sofdata = new List<byte>();
            byte[] seedData = System.Text.Encoding.UTF8.GetBytes(StartOfFrameSeed);
            Hash hash = new Hash();
            seedData = hash.GetSha512Hash(seedData);
            uint hashSize = (uint)seedData.Length;
            // The first hash of the seed is never appended. Each round hashes the previous digest
            // and appends the new one, so with a 64-byte digest, 1024 / 64 = 16 rounds fill
            // exactly 1024 bytes.
            for (int i = 0 ; i < StartOfFrameLength / hashSize ; i++) {
                seedData = hash.GetSha512Hash(seedData);
                sofdata.AddRange(seedData);
            }
            return sofdata.ToArray();
        }

        /// <summary>
        /// Writes the value big-endian, so 300 becomes {0, 0, 1, 44}.
        /// </summary>
        internal static byte[] DataFromInteger(uint integer) {
            return new byte[] {
                                (byte)(integer >> 24), (byte)((integer & 0x00FF0000) >> 16),
                                (byte)((integer & 0x0000FF00) >> 8), (byte)((integer & 0x000000FF)) };
        }

        internal static uint IntegerFromData(byte[] data) {
            // Reads only the first four bytes, big-endian, so {0, 0, 1, 44, ...} gives 300. An
            // array shorter than four bytes yields 0.
            return data.Length < 4 ? 0 : ((uint)data[0] << 24) | ((uint)data[1] << 16) | ((uint)data[2] << 8) | data[3];
        }

    }
}
