using System;
using System.Threading;
using Bonjour;
using Xunit;

namespace Tinker.PeerNetwork.Tests
{
	internal class AnsweringDiscovery : Discovery
	{
		/// <summary>
		/// The type is "_" plus ten hex digits plus "._tcp", for example "_3f9a0c2b1d._tcp".
		/// </summary>
		internal AnsweringDiscovery() : base("Local", "_" + Guid.NewGuid().ToString("N").Substring(0, 10) + "._tcp", "local.", 0, null)
		{
		}

		internal void Answer(string fullname, string hostname, object rdata)
		{
			OnServiceResolved(null, 0, 0, fullname, hostname, 4242, null);
			OnQueryAnswered(null, 0, 0, hostname, DNSSDRRType.kDNSSDType_A, DNSSDRRClass.kDNSSDClass_IN, rdata, 0);
		}

		internal int Failures;

		protected override void OnOperationFailed(DNSSDService service, DNSSDError error)
		{
			Interlocked.Increment(ref Failures);
			base.OnOperationFailed(service, error);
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

		[Fact]
		public void AnAnswerForATimedOutNameLeavesTheNextNameWaitingForItsOwn()
		{
			AnsweringDiscovery discovery = new AnsweringDiscovery();
			discovery.Search();
			ManualResetEventSlim resolved = new ManualResetEventSlim();
			discovery.Resolve("Late", 0, (ok, name, address, port) => { });
			discovery.Resolve("Next", 0, (ok, name, address, port) => { if (ok) resolved.Set(); });

			// The second failure is the stand-in's answer to the first try of "Next", which then waits.
			Assert.True(Registration.Eventually(() => discovery.Failures >= 2));
			discovery.Answer("Late._x._tcp.local.", "localhost", new byte[] { 127, 0, 0, 1 });
			DNSSDService next = new DNSSDService().Register(0, 0, "Next", discovery.Type, discovery.Domain, "", 4242, null, new DNSSDEventManager());

			Assert.True(resolved.Wait(40000));
			next.Stop();
		}
	}
}
