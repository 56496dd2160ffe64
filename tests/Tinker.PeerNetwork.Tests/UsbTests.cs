/*
 * Connects a PeerNetwork to a second one over the USB path. The device list comes from the
 * USB_STANDIN_DEVICES environment variable, whose entry points at the port Bob has advertised. Bob
 * starts in the constructor, while Alice starts her USB manager or network only when a test asks.
 * Dispose stops the manager before both networks.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace Tinker.PeerNetwork.Tests
{
	/// <summary>
	/// Alice is the host application's PeerNetwork; the device attached over the USB stand-in is
	/// Bob, a second PeerNetwork whose advertised TCP port is the device's endpoint.
	/// </summary>
	public class UsbTests : IDisposable
	{
		private readonly string networkName = "u" + Guid.NewGuid().ToString("N").Substring(0, 10);
		private readonly RecordingHost aliceHost = new RecordingHost(), bobHost = new RecordingHost();
		private readonly PeerNetwork alice, bob;

		public UsbTests()
		{
			alice = new PeerNetwork(networkName, "Alice", "uuid-Alice", "test", null, aliceHost);
			// Subscribed before any test runs, so every status change is recorded as a "usb
			// <status>" event.
			alice.PeerNetworkUsbConnectionUpdated += aliceHost.UsbConnectionUpdated;
			bob = new PeerNetwork(networkName, "Bob", "uuid-Bob", "ios", null, bobHost);
			bob.StartWithPeerName("Bob");
		}

		public void Dispose()
		{
			alice.StopUsbManager();
			alice.Stop();
			bob.Stop();
		}

		private void AttachBob()
		{
			string registration = Registration.FileOf(networkName, "Bob");
			Assert.True(Registration.Eventually(() => File.Exists(registration)));
			// The port is read from the second line of Bob's registration file. That file must
			// exist first, which is why the wait comes before the read.
			Environment.SetEnvironmentVariable("USB_STANDIN_DEVICES", "DEVICE-1=localhost:" + File.ReadAllLines(registration)[1]);
		}

		[Fact]
		public void AttachedDeviceIsConnectedUntilTheManagerStopsAndAgainOnRestart()
		{
			AttachBob();

			alice.StartUsbManager();
			Assert.True(aliceHost.WaitFor("connected Bob usb"));
			Assert.True(aliceHost.WaitFor("usb Connected"));
			Assert.True(bobHost.WaitFor("connected Alice"));
			Assert.True(alice.ConnectedPeers().Single().UsbConnection);

			alice.StopUsbManager();
			Assert.True(aliceHost.WaitFor("disconnected Bob usb"));
			Assert.True(aliceHost.WaitFor("usb NotConnected"));
			Assert.Empty(alice.ConnectedPeers());

			alice.RestartUsbManager();
			// Events are counted from the start of the test, so the restart must bring each count
			// to 2.
			Assert.True(aliceHost.WaitFor("connected Bob usb", 2));
			Assert.True(aliceHost.WaitFor("usb Connected", 2));
		}

		[Fact]
		public void DeviceThatRefusesTheConnectionIsReported()
		{
			// The test expects nothing to listen on localhost port 1, so the connection is
			// refused.
			Environment.SetEnvironmentVariable("USB_STANDIN_DEVICES", "DEVICE-2=localhost:1");

			alice.RestartUsbManager();

			Assert.True(aliceHost.WaitFor("usb ConnectionRefused"));
			Assert.Empty(alice.ConnectedPeers());
		}

		[Theory]
		[InlineData("confirm")]
		[InlineData("cancel")]
		[InlineData("decline")]
		public void SamePeerOverNetworkAndUsbAsksTheHostToSwitch(string answer)
		{
			alice.StartWithPeerName("Alice");
			Assert.True(aliceHost.WaitFor("found Bob"));
			alice.ConnectToPeer("Bob", null);
			Assert.True(aliceHost.WaitFor("connected Bob"));
			// "decline" makes the host answer false to the switch question. "cancel" and "confirm"
			// both allow the switch and differ only afterwards.
			aliceHost.AllowSwitch = answer != "decline";
			AttachBob();

			alice.RestartUsbManager();
			Assert.True(aliceHost.WaitFor("should switch Bob"));

			if (answer == "decline")
			{
				Assert.False(alice.IsConnectionSwitchRequired());
			}
			else
			{
				Assert.True(aliceHost.WaitFor("will switch Bob"));
				Assert.True(alice.IsConnectionSwitchRequired());
				if (answer == "cancel")
				{
					alice.CancelConnectionSwitch();
				}
				else
				{
					// The network link is dropped first; then ConfirmConnectionSwitch is expected
					// to bring Bob back over USB.
					alice.DisconnectFromPeer("Bob", null);
					Assert.True(aliceHost.WaitFor("disconnected Bob"));
					alice.ConfirmConnectionSwitch();
					Assert.True(aliceHost.WaitFor("connected Bob usb"));
				}
				Assert.False(alice.IsConnectionSwitchRequired());
			}

			if (answer != "confirm")
			{
				// The device sees its end of the USB link close, while the network link stays.
				Assert.True(bobHost.WaitFor("disconnected Alice"));
				Assert.Equal(0, aliceHost.Count("connected Bob usb"));
			}
			// Only after "confirm" is Bob's single connection the USB one. In every case exactly
			// one connection remains, and it still carries data.
			Assert.Equal(answer == "confirm", alice.ConnectedPeers().Single().UsbConnection);
			alice.SendDataToPeer(Encoding.UTF8.GetBytes("still connected"), null, "Bob", null);
			Assert.True(bobHost.WaitFor("received data"));
		}
	}
}
