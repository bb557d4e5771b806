/*
 * Turns a plate text plus salt into an uppercased Base64 SHA-1 digest. The "NOPLATE" marker and
 * texts longer than 11 characters are returned unchanged, and empty text or a null salt gives
 * null.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace Lantedor.LicensePlateManagement.Sharp.Common
{
	public class Hashing : IHashing
	{
		private const int m_maxPlateLength = 11;
		private const string m_noPlate = "NOPLATE";

		public string ComputeSHAHash(string text, string salt)
		{
			if (string.IsNullOrEmpty(text) || salt == null)
			{
				return null;
			}

			if (text == m_noPlate || text.Length > m_maxPlateLength)
			{
				return text;
			}

			string textWithSalt = text + salt;
			byte[] data = Encoding.UTF8.GetBytes(textWithSalt);
			var sha1 = new SHA1Managed();
			byte[] hash = sha1.ComputeHash(data);

			string b64Hash = Convert.ToBase64String(hash);
			string uid = b64Hash.ToUpperInvariant();
			return uid;
		}
	}
}
