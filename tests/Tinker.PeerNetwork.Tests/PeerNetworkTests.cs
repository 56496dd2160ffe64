/*
 * Runs PeerNetwork instances named Alice and Bob on a network name unique to each test object, so
 * peers from other runs are never discovered. Every assertion is made on the event strings that
 * their RecordingHost delegates record. The helpers are called in a fixed order: start, wait for
 * mutual discovery, then connect. Dispose stops every PeerNetwork made through Create, started or
 * not, and deletes the temporary folder used for files.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace Tinker.PeerNetwork.Tests
{
	/// <summary>
	/// PeerNetwork instances on a fresh network name, driven as a host application drives them,
	/// through the Bonjour stand-in on this machine.
	/// </summary>
	public class PeerNetworkTests : IDisposable
	{
		/// <summary>
		/// A letter plus ten hex digits of a new GUID gives a short name. xUnit builds a new
		/// instance for each test, so each test gets its own name.
		/// </summary>
		private readonly string networkName = "t" + Guid.NewGuid().ToString("N").Substring(0, 10);
		private readonly string folder = Path.Combine(Path.GetTempPath(), "peernetwork-tests-" + Guid.NewGuid().ToString("N"));
		/// <summary>
		/// Every PeerNetwork passes through Create, so Dispose can stop all of them even when a
		/// test fails midway.
		/// </summary>
		private readonly List<PeerNetwork> started = new List<PeerNetwork>();

		private readonly RecordingHost aliceHost = new RecordingHost(), bobHost = new RecordingHost();
		private PeerNetwork alice, bob;

		private PeerNetwork Create(string name, RecordingHost host)
		{
			PeerNetwork peerNetwork = new PeerNetwork(networkName, name, "uuid-" + name, "test", null, host);
			started.Add(peerNetwork);
			return peerNetwork;
		}

		private PeerNetwork Start(string name, RecordingHost host)
		{
			PeerNetwork peerNetwork = Create(name, host);
			peerNetwork.StartWithPeerName(name);
			return peerNetwork;
		}

		private void StartAliceAndBob()
		{
			alice = Start("Alice", aliceHost);
			bob = Start("Bob", bobHost);
			Assert.True(aliceHost.WaitFor("found Bob"));
			Assert.True(bobHost.WaitFor("found Alice"));
		}

		private void ConnectAliceToBob()
		{
			alice.ConnectToPeer("Bob", "context");
			// The context given to ConnectToPeer returns in Alice's connected event. Bob's event
			// carries no context, so it is just "connected Alice".
			Assert.True(aliceHost.WaitFor("connected Bob context"));
			Assert.True(bobHost.WaitFor("connected Alice"));
		}

		public void Dispose()
		{
			foreach (PeerNetwork peerNetwork in started)
			{
				peerNetwork.Stop();
			}
			if (Directory.Exists(folder))
			{
				Directory.Delete(folder, true);
			}
		}

		[Fact]
		public void PeersFindEachOtherConnectAndExchangeData()
		{
			StartAliceAndBob();
			Assert.True(alice.PeerFound("Bob"));
			Assert.False(alice.PeerFound("Carol"));

			ConnectAliceToBob();
			Assert.Equal(new[] { "Bob" }, alice.ConnectedPeers().Select(p => p.Name));

			byte[] data = Encoding.UTF8.GetBytes("hello, Bob");
			alice.SendDataToPeer(data, null, "Bob", null);
			Assert.True(bobHost.WaitFor("received data"));
			Assert.True(aliceHost.WaitFor("sent data"));
			// Single also asserts that Bob received exactly one data message.
			Assert.Equal(data, bobHost.ReceivedData.Single());
		}

		[Fact]
		public void DisconnectIsReportedOnBothSides()
		{
			StartAliceAndBob();
			ConnectAliceToBob();

			alice.DisconnectFromPeer("Bob", null);

			Assert.True(aliceHost.WaitFor("disconnected Bob"));
			Assert.True(bobHost.WaitFor("disconnected Alice"));
			Assert.Empty(alice.ConnectedPeers());
			Assert.Empty(bob.ConnectedPeers());
		}

		[Fact]
		public void FileOfSeveralChunksArrivesIdenticalWhereTheReceiverSays()
		{
			StartAliceAndBob();
			ConnectAliceToBob();
			Directory.CreateDirectory(folder);
			string path = Path.Combine(folder, "sent file.bin");
			// 2 MiB + 512 KiB + 17 = 2,621,457 bytes. Three frames are expected, as 1 MiB frames
			// would give: two full frames and a third of 524,305 bytes.
			byte[] content = new byte[2 * 1024 * 1024 + 512 * 1024 + 17];
			// A fixed seed makes the content the same on every run.
			new Random(7).NextBytes(content);
			File.WriteAllBytes(path, content);
			// Setting ReceiveFolder makes Bob's host return a Uri, so the file is written to disk
			// under the sender's file name.
			bobHost.ReceiveFolder = Path.Combine(folder, "received");

			alice.SendFileToPeer(new Uri(path), "resource", null, "Bob", null);

			Assert.True(aliceHost.WaitFor("sent file"));
			Assert.True(bobHost.WaitFor("received file"));
			Assert.True(aliceHost.WaitFor("progress 100 out"));
			Assert.True(bobHost.WaitFor("progress 100 in"));
			Assert.Equal(3u, bobHost.ReceivedFiles.Single().Metadata.TotalFrameNumber);
			Assert.Equal(content, File.ReadAllBytes(Path.Combine(bobHost.ReceiveFolder, "sent file.bin")));
		}

		[Fact]
		public void FileFromMemoryArrivesInFileDataWhenTheReceiverGivesNoUri()
		{
			StartAliceAndBob();
			ConnectAliceToBob();
			byte[] content = Encoding.UTF8.GetBytes("a file held in memory");

			alice.SendFileToPeer(content, "memory.txt", "resource", null, "Bob", null);

			Assert.True(bobHost.WaitFor("received file"));
			Assert.True(aliceHost.WaitFor("sent file"));
			FileTransferSession session = bobHost.ReceivedFiles.Single();
			// ReceiveFolder is null here, so the host returns no Uri and the bytes are expected in
			// FileData.
			Assert.Null(session.FileUri);
			Assert.Equal(content, session.FileData);
			Assert.Equal("memory.txt", session.Metadata.FileName);
		}

		[Fact]
		public void ConnectingToANameNobodyAdvertisesFailsAfterTenSeconds()
		{
			alice = Start("Alice", aliceHost);
			Stopwatch watch = Stopwatch.StartNew();

			alice.ConnectToPeer("Nobody", null);

			Assert.True(aliceHost.WaitFor("failed to connect Nobody"));
			// The range allows for the ten-second wait plus scheduling delay, and it rejects a
			// failure that arrives at once.
			Assert.InRange(watch.ElapsedMilliseconds, 9500, 29000);
		}

		[Fact]
		public void ConnectingToAPeerBeforeItIsFoundConnectsWhenItAppears()
		{
			alice = Start("Alice", aliceHost);
			// Bob has not started yet. The request is expected to wait until Bob is found rather
			// than fail.
			alice.ConnectToPeer("Bob", "queued");

			bob = Start("Bob", bobHost);

			Assert.True(aliceHost.WaitFor("connected Bob queued"));
			Assert.True(bobHost.WaitFor("connected Alice"));
		}

		[Fact]
		public void AfterStopThePeerIsLostAndAfterANewStartFilesAreSentAgain()
		{
			StartAliceAndBob();
			ConnectAliceToBob();

			alice.Stop();
			Assert.True(bobHost.WaitFor("lost Alice"));
			Assert.True(bobHost.WaitFor("disconnected Alice"));

			alice.StartWithPeerName("Alice");
			// The count is 2 because Bob already recorded one "found Alice" before the stop.
			Assert.True(bobHost.WaitFor("found Alice", 2));
			alice.ConnectToPeer("Bob", "again");
			Assert.True(aliceHost.WaitFor("connected Bob again"));
			alice.SendFileToPeer(Encoding.UTF8.GetBytes("after restart"), "after.txt", "resource", null, "Bob", null);

			Assert.True(bobHost.WaitFor("received file"));
			Assert.True(aliceHost.WaitFor("sent file"));
		}

		[Fact]
		public void EveryRestartBrowsesAndAdvertisesAgain()
		{
			StartAliceAndBob();
			string registration = Registration.FileOf(networkName, "Alice");

			for (int restart = 1; restart <= 3; restart++)
			{
				// Deleting the registration file first means its return proves the advertiser
				// registered again.
				File.Delete(registration);
				if (restart == 1)
				{
					alice.Restart();
				}
				else
				{
					alice.RestartBrowserOnly();
					alice.RestartAdvertiserOnly();
				}

				// One find from the first start, plus one per restart so far, proves that browsing
				// was redone too.
				Assert.True(aliceHost.WaitFor("found Bob", 1 + restart));
				Assert.True(Registration.Eventually(() => File.Exists(registration)));
			}
		}

		[Fact]
		public void AHostThatDeclinesGetsNoConnection()
		{
			StartAliceAndBob();
			bobHost.AcceptConnections = false;

			alice.ConnectToPeer("Bob", null);

			Assert.True(bobHost.WaitFor("should accept Alice"));
			Assert.True(bobHost.WaitFor("disconnected Alice"));
			// Bob's host was asked and said no, and no connected event was ever recorded on his
			// side.
			Assert.Equal(0, bobHost.Count("connected Alice"));
			Assert.Empty(bob.ConnectedPeers());
		}

		[Theory]
		[InlineData(false)]
		[InlineData(true)]
		public void AnEmptyNameKeepsTheCurrentOneForBrowsingAndAdvertising(bool browseFirst)
		{
			bob = Start("Bob", bobHost);
			alice = Create("Alice", aliceHost);

			if (browseFirst)
			{
				// Empty names are expected to keep the name given to the constructor. So Bob finds
				// Alice, LocalPeerId.Name stays "Alice", and with browseFirst Alice finds Bob as
				// well.
				alice.StartBrowserWithName("");
			}
			alice.StartAdvertiserWithName("");

			Assert.True(bobHost.WaitFor("found Alice"));
			Assert.Equal("Alice", alice.LocalPeerId.Name);
			if (browseFirst)
			{
				Assert.True(aliceHost.WaitFor("found Bob"));
			}
		}
	}
}
