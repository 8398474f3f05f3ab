using System;
using System.Configuration;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Passwordstate
{
	public static class Crypto
	{
		// AES-CBC with the key of the "AESKey" app setting (base64); the 16-byte IV is stored in
		// front of the ciphertext
		public static string AES_Decrypt(byte[] EncryptedBytes)
		{
			if (EncryptedBytes.Length == 0)
			{
				return "";
			}

			using (Aes aes = Aes.Create())
			{
				aes.Key = Convert.FromBase64String(ConfigurationManager.AppSettings["AESKey"]);
				aes.IV = EncryptedBytes.Take(16).ToArray();
				using (ICryptoTransform decryptor = aes.CreateDecryptor())
				{
					return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(EncryptedBytes, 16, EncryptedBytes.Length - 16));
				}
			}
		}
	}
}
