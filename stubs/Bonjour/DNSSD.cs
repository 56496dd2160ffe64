// Stand-in for Apple's Bonjour DNS-SD service (its DNSSDService, DNSSDEventManager and TXTRecord),
// which cannot be had here. Registrations are files in one folder that every process on this
// machine shares: the folder named by the setting (environment variable) DNSSD_STANDIN_DIR, else
// dnssd-standin in the system temp folder. It holds a sub-folder per service type and domain, and
// in it a file per service name that holds the host and the port. The host written is always
// localhost: the folder serves this machine alone.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace Bonjour
{
	public delegate void _IDNSSDEvents_ServiceFoundEventHandler(DNSSDService browser, DNSSDFlags flags, uint ifIndex, string serviceName, string regtype, string domain);

	public delegate void _IDNSSDEvents_ServiceLostEventHandler(DNSSDService browser, DNSSDFlags flags, uint ifIndex, string serviceName, string regtype, string domain);

	public delegate void _IDNSSDEvents_ServiceRegisteredEventHandler(DNSSDService service, DNSSDFlags flags, string name, string regtype, string domain);

	public delegate void _IDNSSDEvents_ServiceResolvedEventHandler(DNSSDService service, DNSSDFlags flags, uint ifIndex, string fullname, string hostname, ushort port, TXTRecord record);

	/// <summary>
	/// Text record of a registration; the library only ever passes null.
	/// </summary>
	public class TXTRecord
	{
	}

	/// <summary>
	/// Carries the results of every operation started with it to the handlers attached here.
	/// </summary>
	public class DNSSDEventManager
	{
		public event _IDNSSDEvents_ServiceFoundEventHandler ServiceFound;
		public event _IDNSSDEvents_ServiceLostEventHandler ServiceLost;
		public event _IDNSSDEvents_ServiceRegisteredEventHandler ServiceRegistered;
		public event _IDNSSDEvents_ServiceResolvedEventHandler ServiceResolved;
		public event _IDNSSDEvents_QueryRecordAnsweredEventHandler QueryRecordAnswered;
		public event _IDNSSDEvents_OperationFailedEventHandler OperationFailed;

		internal void RaiseServiceFound(DNSSDService browser, string name, string regtype, string domain)
		{
			ServiceFound?.Invoke(browser, 0, 0, name, regtype, domain);
		}

		internal void RaiseServiceLost(DNSSDService browser, string name, string regtype, string domain)
		{
			ServiceLost?.Invoke(browser, 0, 0, name, regtype, domain);
		}

		internal void RaiseServiceRegistered(DNSSDService service, string name, string regtype, string domain)
		{
			ServiceRegistered?.Invoke(service, 0, name, regtype, domain);
		}

		internal void RaiseServiceResolved(DNSSDService service, uint ifIndex, string fullname, string hostname, ushort port)
		{
			ServiceResolved?.Invoke(service, 0, ifIndex, fullname, hostname, port, null);
		}

		internal void RaiseQueryRecordAnswered(DNSSDService service, uint ifIndex, string fullname, DNSSDRRType rrtype, DNSSDRRClass rrclass, object rdata)
		{
			QueryRecordAnswered?.Invoke(service, 0, ifIndex, fullname, rrtype, rrclass, rdata, 0);
		}

		internal void RaiseOperationFailed(DNSSDService service, DNSSDError error)
		{
			OperationFailed?.Invoke(service, error);
		}
	}

	/// <summary>
	/// Starts operations; each returns the DNSSDService of that operation, whose Stop ends it.
	/// Results arrive on other threads, as a daemon's callbacks would.
	/// </summary>
	public class DNSSDService
	{
		private const string HOST = "localhost";
		private const int BROWSE_INTERVAL_MS = 200;

		private Timer browseTimer;
		private string registrationFile;
		private readonly object syncLock = new object();
		private volatile bool stopped;

		public static string Folder
		{
			get
			{
				string folder = Environment.GetEnvironmentVariable("DNSSD_STANDIN_DIR");
				return string.IsNullOrEmpty(folder) ? Path.Combine(Path.GetTempPath(), "dnssd-standin") : folder;
			}
		}

		private static string TypeFolder(string regtype, string domain)
		{
			return Path.Combine(Folder, regtype.Trim('.') + "." + domain.Trim('.'));
		}

		public DNSSDService Browse(DNSSDFlags flags, uint ifIndex, string regtype, string domain, DNSSDEventManager eventManager)
		{
			DNSSDService browser = new DNSSDService();
			string folder = TypeFolder(regtype, domain);
			HashSet<string> present = new HashSet<string>();
			// One poll at a time: each poll arms the timer for the next, so events keep their order.
			browser.browseTimer = new Timer(state =>
			{
				if (browser.stopped)
				{
					return;
				}

				HashSet<string> now = new HashSet<string>(Directory.Exists(folder)
					? Directory.GetFiles(folder).Select(Path.GetFileName)
					: Enumerable.Empty<string>());
				foreach (string name in now.Where(n => !present.Contains(n)).ToList())
				{
					present.Add(name);
					eventManager.RaiseServiceFound(browser, name, regtype, domain);
				}
				foreach (string name in present.Where(n => !now.Contains(n)).ToList())
				{
					present.Remove(name);
					eventManager.RaiseServiceLost(browser, name, regtype, domain);
				}

				lock (browser.syncLock)
				{
					if (!browser.stopped)
					{
						browser.browseTimer.Change(BROWSE_INTERVAL_MS, Timeout.Infinite);
					}
				}
			}, null, Timeout.Infinite, Timeout.Infinite);
			browser.browseTimer.Change(0, Timeout.Infinite);
			return browser;
		}

		public DNSSDService Register(DNSSDFlags flags, uint ifIndex, string name, string regtype, string domain, string host, ushort port, TXTRecord record, DNSSDEventManager eventManager)
		{
			DNSSDService publisher = new DNSSDService();
			string folder = TypeFolder(regtype, domain);
			Directory.CreateDirectory(folder);
			publisher.registrationFile = Path.Combine(folder, name);
			File.WriteAllText(publisher.registrationFile, HOST + "\n" + port + "\n");
			Task.Run(() => eventManager.RaiseServiceRegistered(publisher, name, regtype, domain));
			return publisher;
		}

		public DNSSDService Resolve(DNSSDFlags flags, uint ifIndex, string serviceName, string regtype, string domain, DNSSDEventManager eventManager)
		{
			DNSSDService resolver = new DNSSDService();
			string file = Path.Combine(TypeFolder(regtype, domain), serviceName);
			Task.Run(() =>
			{
				string[] lines = null;
				try
				{
					lines = File.ReadAllLines(file);
				}
				catch (IOException) { }

				ushort port;
				if (lines == null || lines.Length < 2 || !ushort.TryParse(lines[1], out port))
				{
					eventManager.RaiseOperationFailed(resolver, DNSSDError.kDNSSDError_NoSuchName);
					return;
				}

				string fullname = serviceName.Replace(" ", "\\032") + "." + regtype.Trim('.') + "." + domain;
				eventManager.RaiseServiceResolved(resolver, ifIndex, fullname, lines[0], port);
			});
			return resolver;
		}

		public DNSSDService QueryRecord(DNSSDFlags flags, uint ifIndex, string fullname, DNSSDRRType rrtype, DNSSDRRClass rrclass, DNSSDEventManager eventManager)
		{
			DNSSDService query = new DNSSDService();
			Task.Run(() =>
			{
				IPAddress address = null;
				try
				{
					if (rrtype == DNSSDRRType.kDNSSDType_A)
					{
						address = Dns.GetHostAddresses(fullname).FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork);
					}
				}
				catch (SocketException) { }

				if (address == null)
				{
					eventManager.RaiseOperationFailed(query, DNSSDError.kDNSSDError_NoSuchRecord);
					return;
				}

				eventManager.RaiseQueryRecordAnswered(query, ifIndex, fullname, rrtype, rrclass, address.GetAddressBytes());
			});
			return query;
		}

		/// <summary>
		/// Ends a browse, or withdraws a registration by deleting its file.
		/// </summary>
		public void Stop()
		{
			lock (syncLock)
			{
				stopped = true;
				if (browseTimer != null)
				{
					browseTimer.Dispose();
					browseTimer = null;
				}
				if (registrationFile != null)
				{
					File.Delete(registrationFile);
					registrationFile = null;
				}
			}
		}
	}
}
