/*
 * Tests FrameCoder by encoding payloads through it, collecting each encoded frame in
 * CoderRecorder, and feeding the frames back in pieces, together, or after unrelated bytes. Each
 * decoded payload is recorded as UTF-8 text together with its Metadata, so the tests can check
 * both the payload and its session id. The last test checks that metadata set on one byte array is
 * returned only for that array.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Xunit;

namespace Tinker.PeerNetwork.Tests
{
	internal class CoderRecorder : IStreamCoderDelegate
	{
		public readonly List<byte[]> Encoded = new List<byte[]>();
		public readonly List<KeyValuePair<Metadata, string>> Decoded = new List<KeyValuePair<Metadata, string>>();

		public void StreamCoderEncodedData(StreamCoder coder, byte[] data, Metadata metadata) => Encoded.Add(data);

		public void StreamCoderDecodedData(StreamCoder coder, byte[] data, Metadata metadata) =>
			Decoded.Add(new KeyValuePair<Metadata, string>(metadata, Encoding.UTF8.GetString(data)));
	}

	public class FrameTests
	{
		private readonly CoderRecorder recorder = new CoderRecorder();
		private readonly FrameCoder coder;

		public FrameTests()
		{
			coder = new FrameCoder(recorder);
		}

		/// <summary>
		/// Encodes the text as a data message of the given session and returns the frame that the
		/// coder has just handed to the recorder.
		/// </summary>
		private byte[] Frame(string text, string sessionId)
		{
			coder.EncodeData(Encoding.UTF8.GetBytes(text), new Metadata() { SessionId = sessionId, MessageType = Metadata.Type.DataType });
			return recorder.Encoded.Last();
		}

		[Fact]
		public void FrameSplitOverSeveralReadsIsDecodedOnceComplete()
		{
			byte[] frame = Frame("split payload", "s1");
			// The frame is fed in slices of 100 bytes, so a 250-byte frame goes in as 100, 100 and
			// 50; the empty check before each slice proves that nothing is decoded until the last
			// one.
			for (int i = 0; i < frame.Length; i += 100)
			{
				Assert.Empty(recorder.Decoded);
				coder.DecodeData(frame.Skip(i).Take(100).ToArray());
			}

			Assert.Single(recorder.Decoded);
			Assert.Equal("split payload", recorder.Decoded[0].Value);
			Assert.Equal("s1", recorder.Decoded[0].Key.SessionId);
		}

		[Fact]
		public void SeveralFramesInOneReadAreDecodedInOrder()
		{
			byte[] frames = Frame("first", "s1").Concat(Frame("second", "s2")).Concat(Frame("third", "s3")).ToArray();
			coder.DecodeData(frames);

			Assert.Equal(new[] { "first", "second", "third" }, recorder.Decoded.Select(d => d.Value));
			Assert.Equal(new[] { "s1", "s2", "s3" }, recorder.Decoded.Select(d => d.Key.SessionId));
		}

		[Fact]
		public void BytesBeforeTheStartMarkerAreSkipped()
		{
			// Three thousand bytes, each being i times 7 truncated to a byte, fed before a real
			// frame; only that frame's payload may come out.
			byte[] junk = Enumerable.Range(0, 3000).Select(i => (byte)(i * 7)).ToArray();
			coder.DecodeData(junk);
			coder.DecodeData(Frame("after junk", "s1"));

			Assert.Single(recorder.Decoded);
			Assert.Equal("after junk", recorder.Decoded[0].Value);
		}

		[Fact]
		public void EachByteArrayKeepsItsOwnMetadata()
		{
			var first = new Metadata() { SessionId = "s1" };
			var second = new Metadata() { SessionId = "s2" };
			byte[] a = new byte[1], b = new byte[1];
			a.SetMetadata(first);
			b.SetMetadata(second);

			Assert.Same(first, a.GetMetadata());
			// A new array with no metadata set gives null, so metadata is tied to the array it was
			// set on.
			Assert.Null(new byte[1].GetMetadata());
		}
	}
}
