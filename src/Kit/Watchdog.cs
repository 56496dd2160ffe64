using System;
using System.Threading;

namespace Tinker.Kit
{
	/// <summary>
	/// Once kicked, calls onTimeout each time the period passes without another kick, until Stop.
	/// </summary>
	public class Watchdog
	{
		private readonly int milliseconds;
		private readonly Timer timer;

		public Watchdog(int milliseconds, Action onTimeout)
		{
			this.milliseconds = milliseconds;
			timer = new Timer(state => onTimeout(), null, Timeout.Infinite, Timeout.Infinite);
		}

		/// <summary>
		/// Arms the watchdog, or re-arms it so the period starts again from now.
		/// </summary>
		public void Kick()
		{
			timer.Change(milliseconds, milliseconds);
		}

		public void Stop()
		{
			timer.Change(Timeout.Infinite, Timeout.Infinite);
		}
	}
}
