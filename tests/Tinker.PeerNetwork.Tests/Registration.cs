using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Bonjour;

namespace Tinker.PeerNetwork.Tests
{
	/// <summary>
	/// A peer's registration file in the Bonjour stand-in's folder, which no event reports on.
	/// </summary>
	internal static class Registration
	{
		public static string FileOf(string networkName, string peerName)
		{
			return Path.Combine(DNSSDService.Folder, "_" + networkName + "._tcp.local", peerName);
		}

		/// <summary>
		/// Waits until the condition holds; false after the time-out.
		/// </summary>
		public static bool Eventually(Func<bool> condition, int milliseconds = 30000)
		{
			Stopwatch watch = Stopwatch.StartNew();
			while (!condition())
			{
				if (watch.ElapsedMilliseconds > milliseconds)
				{
					return false;
				}
				Thread.Sleep(50);
			}
			return true;
		}
	}
}
