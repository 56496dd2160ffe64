using System.Collections.Generic;
using System.Text;

namespace Tinker.Kit
{
	public static class DictionaryExtensions
	{
		/// <summary>
		/// Adds the value under the key, or replaces the value already held there.
		/// </summary>
		public static void Set<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key, TValue value)
		{
			dictionary[key] = value;
		}

		/// <summary>
		/// One "key: value" line per entry between braces; a null value prints as null.
		/// </summary>
		public static string PrettyPrint<TKey, TValue>(this IDictionary<TKey, TValue> dictionary)
		{
			StringBuilder text = new StringBuilder("{\n");
			foreach (KeyValuePair<TKey, TValue> entry in dictionary)
			{
				text.AppendFormat("    {0}: {1}\n", entry.Key, entry.Value == null ? "null" : entry.Value.ToString());
			}
			return text.Append("}").ToString();
		}
	}
}
