// Stand-in for the USB link to iOS devices (the usbmux daemon and the device), which cannot be had
// here. The attached devices are listed in the setting (environment variable) USB_STANDIN_DEVICES
// as SERIAL=HOST:PORT entries separated by ';'. Each endpoint stands for the device port that the
// library connects to, so a device can be any TCP listener on this machine, such as another peer.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace Tinker.Lightning
{
	public interface IUsbDeviceManagerDelegate
	{
		void UsbDeviceManagerDidChangeState(UsbDeviceManager deviceManager, UsbDeviceManager.StateType state);

		void UsbDeviceManagerDidAttachDevice(UsbDeviceManager deviceManager, UsbDevice device);

		void UsbDeviceManagerDidDetachDevice(UsbDeviceManager deviceManager, UsbDevice device);
	}

	public interface IUsbDeviceConnectionDelegate
	{
		void UsbDeviceConnectionDidChangeState(UsbDeviceConnection connection, UsbDeviceConnection.StateType state);

		void UsbDeviceConnectionDidReceiveData(UsbDeviceConnection connection, byte[] data);

		void UsbDeviceConnectionDidFailToConnect(UsbDeviceConnection connection, string error);

		void UsbDeviceConnectionDidSendData(UsbDeviceConnection connection, byte[] data);
	}

	/// <summary>
	/// An attached device; two devices are equal when their serial numbers are.
	/// </summary>
	public class UsbDevice
	{
		public string SerialNumber { get; private set; }

		internal string Host { get; private set; }

		internal int Port { get; private set; }

		internal UsbDevice(string serialNumber, string host, int port)
		{
			SerialNumber = serialNumber;
			Host = host;
			Port = port;
		}

		public override bool Equals(object obj)
		{
			UsbDevice other = obj as UsbDevice;
			return other != null && string.Equals(SerialNumber, other.SerialNumber);
		}

		public override int GetHashCode()
		{
			return SerialNumber == null ? 0 : SerialNumber.GetHashCode();
		}

		public override string ToString()
		{
			return string.Format("{0} ({1}:{2})", SerialNumber, Host, Port);
		}
	}

	/// <summary>
	/// Start reports the daemon connected, then attaches each listed device; Stop detaches each
	/// attached device, then reports the daemon disconnected.
	/// </summary>
	public class UsbDeviceManager
	{
		public enum StateType
		{
			Disconnected = 0,
			Connected = 1
		}

		private readonly IUsbDeviceManagerDelegate managerDelegate;
		private readonly List<UsbDevice> attachedDevices = new List<UsbDevice>();

		public UsbDeviceManager(IUsbDeviceManagerDelegate managerDelegate)
		{
			this.managerDelegate = managerDelegate;
		}

		public void Start()
		{
			managerDelegate.UsbDeviceManagerDidChangeState(this, StateType.Connected);

			foreach (UsbDevice device in ListedDevices())
			{
				lock (attachedDevices)
				{
					if (attachedDevices.Contains(device))
					{
						continue;
					}
					attachedDevices.Add(device);
				}
				managerDelegate.UsbDeviceManagerDidAttachDevice(this, device);
			}
		}

		public void Stop()
		{
			List<UsbDevice> devices;
			lock (attachedDevices)
			{
				devices = attachedDevices.ToList();
				attachedDevices.Clear();
			}

			foreach (UsbDevice device in devices)
			{
				managerDelegate.UsbDeviceManagerDidDetachDevice(this, device);
			}

			managerDelegate.UsbDeviceManagerDidChangeState(this, StateType.Disconnected);
		}

		private static IEnumerable<UsbDevice> ListedDevices()
		{
			string setting = Environment.GetEnvironmentVariable("USB_STANDIN_DEVICES") ?? "";
			foreach (string entry in setting.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
			{
				string[] serialAndEndpoint = entry.Split('=');
				int colon = serialAndEndpoint.Length == 2 ? serialAndEndpoint[1].LastIndexOf(':') : -1;
				int port;
				if (colon > 0 && int.TryParse(serialAndEndpoint[1].Substring(colon + 1), out port))
				{
					yield return new UsbDevice(serialAndEndpoint[0].Trim(), serialAndEndpoint[1].Substring(0, colon).Trim(), port);
				}
			}
		}
	}

	/// <summary>
	/// A link to one port of a device, here a TCP connection to the device's endpoint.
	/// </summary>
	public class UsbDeviceConnection
	{
		public enum StateType
		{
			Disconnected = 0,
			Connected = 1
		}

		private const int READ_SIZE = 64 * 1024;

		public UsbDevice Device { get; private set; }

		private readonly IUsbDeviceConnectionDelegate connectionDelegate;
		private readonly object syncLock = new object();
		private TcpClient client;
		private NetworkStream stream;
		private bool connected;

		/// <summary>
		/// The port argument is ignored in this stub, which always connects to the host and port
		/// listed for the device; the real link connects to that port on the device.
		/// </summary>
		public UsbDeviceConnection(UsbDevice device, uint port, IUsbDeviceConnectionDelegate connectionDelegate)
		{
			Device = device;
			this.connectionDelegate = connectionDelegate;
		}

		public void Connect()
		{
			Task.Run(() =>
			{
				TcpClient tcpClient = new TcpClient();
				try
				{
					tcpClient.Connect(Device.Host, Device.Port);
				}
				catch (SocketException e)
				{
					tcpClient.Close();
					connectionDelegate.UsbDeviceConnectionDidFailToConnect(this,
						string.Format("Connection to device {0} failed: {1} ({2})", Device, e.SocketErrorCode, e.Message));
					return;
				}

				lock (syncLock)
				{
					client = tcpClient;
					stream = tcpClient.GetStream();
					connected = true;
				}
				connectionDelegate.UsbDeviceConnectionDidChangeState(this, StateType.Connected);
				ReadUntilClosed(stream);
			});
		}

		public void Disconnect()
		{
			lock (syncLock)
			{
				if (!connected)
				{
					return;
				}
				connected = false;
				client.Close();
			}
			connectionDelegate.UsbDeviceConnectionDidChangeState(this, StateType.Disconnected);
		}

		public void WriteData(byte[] data)
		{
			try
			{
				lock (syncLock)
				{
					if (!connected)
					{
						return;
					}
					stream.Write(data, 0, data.Length);
				}
			}
			catch (Exception)
			{
				Disconnect();
				return;
			}
			connectionDelegate.UsbDeviceConnectionDidSendData(this, data);
		}

		private void ReadUntilClosed(NetworkStream input)
		{
			byte[] buffer = new byte[READ_SIZE];
			while (true)
			{
				int bytes;
				try
				{
					bytes = input.Read(buffer, 0, buffer.Length);
				}
				catch (Exception)
				{
					bytes = 0;
				}

				if (bytes <= 0)
				{
					Disconnect();
					return;
				}

				byte[] data = new byte[bytes];
				Array.Copy(buffer, data, bytes);
				connectionDelegate.UsbDeviceConnectionDidReceiveData(this, data);
			}
		}
	}
}
