using System;
using System.Threading;
using Bonjour;
using Xunit;

namespace Tinker.PeerNetwork.Tests
{
	internal class AnsweringDiscovery : Discovery
	{
		internal AnsweringDiscovery() : base("Local", "_" + Guid.NewGuid().ToString("N").Substring(0, 10) + "._tcp", "local.", 0, null)
		{
		}

		internal void Answer(string fullname, string hostname, object rdata)
		{
			OnServiceResolved(null, 0, 0, fullname, hostname, 4242, null);
			OnQueryAnswered(null, 0, 0, hostname, DNSSDRRType.kDNSSDType_A, DNSSDRRClass.kDNSSDClass_IN, rdata, 0);
		}
	}

	public class DiscoveryTests
	{
		[Fact]
		public void AnAddressThatCannotBeParsedFailsTheResolveOfThatName()
		{
			AnsweringDiscovery discovery = new AnsweringDiscovery();
			ManualResetEventSlim completed = new ManualResetEventSlim();
			bool? success = null;
			string name = null;
			discovery.Resolve("Remote Peer", 0, (ok, resolvedName, address, port) =>
			{
				success = ok;
				name = resolvedName;
				completed.Set();
			});

			discovery.Answer("Remote\\032Peer._x._tcp.local.", "localhost", new byte[] { 127, 0 });

			Assert.True(completed.Wait(10000));
			Assert.False(success);
			Assert.Equal("Remote Peer", name);
		}
	}
}
