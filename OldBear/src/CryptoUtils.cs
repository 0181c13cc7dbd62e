/*
 * Hashes a stream with SHA-1 from its current position to the end and renders the 20-byte digest
 * as 40 lowercase hex characters.
 */
namespace OldBear
{
	using System.IO;
	using System.Security.Cryptography;
	using System.Text;

	public static class CryptoUtils
	{
		/// <summary>
		///     计算流从当前位置到末尾的SHA-1校验和
		/// </summary>
		/// <returns>小写十六进制字符串</returns>
		public static string Sha1Checksum(Stream stream)
		{
			using (var sha1 = SHA1.Create())
			{
				var builder = new StringBuilder();
				foreach (var b in sha1.ComputeHash(stream))
				{
					// "x2" pads each byte to two digits, so 0x0a becomes "0a" and the output
					// length stays fixed at 40.
					builder.Append(b.ToString("x2"));
				}

				return builder.ToString();
			}
		}
	}
}
