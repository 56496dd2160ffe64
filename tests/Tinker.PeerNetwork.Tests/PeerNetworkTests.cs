using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Xunit;

namespace Tinker.PeerNetwork.Tests
{
	/// <summary>
	/// Two PeerNetwork instances on a fresh network name, driven as a host application drives them,
	/// through the Bonjour stand-in on this machine.
	/// </summary>
	public class PeerNetworkTests : IDisposable
	{
		private readonly string networkName = "t" + Guid.NewGuid().ToString("N").Substring(0, 10);
		private readonly List<PeerNetwork> started = new List<PeerNetwork>();

		private PeerNetwork Start(string name, RecordingHost host)
		{
			PeerNetwork peerNetwork = new PeerNetwork(networkName, name, "uuid-" + name, "test", null, host);
			started.Add(peerNetwork);
			peerNetwork.StartWithPeerName(name);
			return peerNetwork;
		}

		public void Dispose()
		{
			foreach (PeerNetwork peerNetwork in started)
			{
				peerNetwork.Stop();
			}
		}

		[Fact]
		public void PeersFindEachOtherConnectAndExchangeData()
		{
			RecordingHost aliceHost = new RecordingHost(), bobHost = new RecordingHost();
			PeerNetwork alice = Start("Alice", aliceHost);
			PeerNetwork bob = Start("Bob", bobHost);

			Assert.True(aliceHost.WaitFor("found Bob"));
			Assert.True(bobHost.WaitFor("found Alice"));
			Assert.True(alice.PeerFound("Bob"));

			alice.ConnectToPeer("Bob", "context");
			Assert.True(aliceHost.WaitFor("connected Bob context"));
			Assert.True(bobHost.WaitFor("connected Alice"));
			Assert.Equal(new[] { "Bob" }, alice.ConnectedPeers().Select(p => p.Name));

			byte[] data = Encoding.UTF8.GetBytes("hello, Bob");
			alice.SendDataToPeer(data, null, "Bob", null);
			Assert.True(bobHost.WaitFor("received data"));
			Assert.True(aliceHost.WaitFor("sent data"));
			Assert.Equal(data, bobHost.ReceivedData.Single());
		}
	}
}
