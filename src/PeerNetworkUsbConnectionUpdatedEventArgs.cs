/*
 * Event data carrying one USB connection status value, of type
 * PeerNetwork.UsbConnectionStatusType.
 */
using System;

namespace Tinker.PeerNetwork
{
	public class PeerNetworkUsbConnectionUpdatedEventArgs : EventArgs
	{
		public readonly PeerNetwork.UsbConnectionStatusType Status;

		public PeerNetworkUsbConnectionUpdatedEventArgs(PeerNetwork.UsbConnectionStatusType status)
		{
			Status = status;
		}
	}
}
