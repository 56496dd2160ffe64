using System.Security.Cryptography;

namespace Tinker.Kit
{
	public class Hash
	{
		public byte[] GetSha512Hash(byte[] data)
		{
			using (SHA512 sha512 = SHA512.Create())
			{
				return sha512.ComputeHash(data);
			}
		}
	}

	public static class HashExtensions
	{
		/// <summary>
		/// The SHA-1 digest of the data; null data throws ArgumentNullException.
		/// </summary>
		public static byte[] SHA1Data(this byte[] data)
		{
			using (SHA1 sha1 = SHA1.Create())
			{
				return sha1.ComputeHash(data);
			}
		}
	}
}
