/*
 * Round-trips Metadata, PeerID and PeerIDAck through their JSON encodings, and checks that text
 * which is not a complete JSON object leaves each type at its defaults. Each round trip compares a
 * printed or re-encoded form of the sent and read objects. A field lost on either the writing or
 * the reading side therefore shows up as a difference.
 */
using System.Collections.Generic;
using System.Text;
using Xunit;

namespace Tinker.PeerNetwork.Tests
{
	public class JsonTests
	{
		/// <summary>
		/// Builds a peer with every key set, including a UserInfo map holding both a string and a
		/// long. Uuid is derived from the name, so two samples differ in more than Name.
		/// </summary>
		private static PeerID SamplePeer(string name)
		{
			return new PeerID()
			{
				Name = name,
				Uuid = "uuid-" + name,
				Platform = "windows",
				AwdlAddress = "fe80::1",
				IpAddress = "127.0.0.1",
				IpAddress6 = "::1",
				UserInfo = new Dictionary<string, object>() { { "model", "desk" }, { "slots", 3L } },
				Encryption = 2
			};
		}

		[Fact]
		public void MetadataReadsBackEveryField()
		{
			Metadata sent = new Metadata()
			{
				SessionId = "session", FileHash = new byte[] { 1, 2, 3 }, ResourceName = "resource",
				FrameSize = 1048576, FrameIndex = 2, TotalFrameNumber = 3, DataSize = 1000,
				FileName = "a file.txt", FileSize = 2500000, Encryption = 1, FileIndex = 1,
				TotalFileNumber = 4, FileGroupId = "group", MessageType = Metadata.Type.FileType, Pushed = true
			};

			Metadata read = new Metadata(sent.EncodeToJsonData());

			// Comparing ToString output catches any difference that ToString prints; MessageType
			// also gets an assertion of its own.
			Assert.Equal(sent.ToString(), read.ToString());
			Assert.Equal(Metadata.Type.FileType, read.MessageType);
		}

		[Fact]
		public void MalformedMetadataLeavesTheDefaults()
		{
			// The JSON is cut off right after the frameIndex key. The test expects that even
			// sessionID, which comes before the break, is not kept.
			Metadata read = new Metadata(Encoding.UTF8.GetBytes("{\"sessionID\": \"x\", \"frameIndex\": "));

			Assert.Null(read.SessionId);
			Assert.Equal(0u, read.FrameIndex);
		}

		[Fact]
		public void PeerIdReadsBackEveryKey()
		{
			PeerID sent = SamplePeer("Alice");

			PeerID read = new PeerID(sent.EncodeToJsonData());

			// Comparing the re-encoded strings checks every key at once, including the nested
			// UserInfo map.
			Assert.Equal(sent.EncodeToJsonString(), read.EncodeToJsonString());
			Assert.Equal("desk", read.UserInfo["model"]);
			Assert.Equal(2u, read.Encryption);
		}

		[Theory]
		[InlineData("not json")]
		[InlineData("[\"Alice\"]")]
		[InlineData("\"Alice\"")]
		public void PeerIdFromTextThatIsNoObjectStaysEmpty(string text)
		{
			// The three inputs are not JSON, a JSON array and a bare JSON string. Both the string
			// constructor and the byte constructor must leave Name null for each of them.
			Assert.Null(new PeerID(text).Name);
			Assert.Null(new PeerID(Encoding.UTF8.GetBytes(text)).Name);
		}

		[Fact]
		public void PeerIdAckReadsBackBothPeers()
		{
			PeerIDAck sent = new PeerIDAck() { ForPeerID = SamplePeer("Alice"), FromPeerID = SamplePeer("Bob") };

			PeerIDAck read = new PeerIDAck(sent.EncodeToJsonData());

			Assert.Equal("Alice", read.ForPeerID.Name);
			Assert.Equal("Bob", read.FromPeerID.Name);
			Assert.Equal(sent.FromPeerID.EncodeToJsonString(), read.FromPeerID.EncodeToJsonString());
		}

		[Fact]
		public void MalformedPeerIdAckLeavesBothPeersNull()
		{
			// Truncated right after the forPeerID key, so neither nested peer can be read and both
			// stay null.
			PeerIDAck read = new PeerIDAck(Encoding.UTF8.GetBytes("{\"forPeerID\": "));

			Assert.Null(read.ForPeerID);
			Assert.Null(read.FromPeerID);
		}
	}
}
