using System.Collections.Generic;

namespace Tinker.Kit
{
	/// <summary>
	/// Keeps one context object per identifier, safe across threads. Adding under an identifier
	/// that is already held replaces the earlier context.
	/// </summary>
	public class ContextHelper
	{
		private readonly Dictionary<string, object> contexts = new Dictionary<string, object>();

		public void AddContext(object context, string identifier)
		{
			lock (contexts)
			{
				contexts[identifier] = context;
			}
		}

		/// <summary>
		/// Returns null when nothing is held under the identifier.
		/// </summary>
		public object ContextWithIdentifier(string identifier)
		{
			lock (contexts)
			{
				object context = null;
				contexts.TryGetValue(identifier, out context);
				return context;
			}
		}

		public void ClearContextWithIdentifier(string identifier)
		{
			lock (contexts)
			{
				contexts.Remove(identifier);
			}
		}
	}
}
