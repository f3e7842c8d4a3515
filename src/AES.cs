using System;
using System.Security.Cryptography;
using System.Text;

public static class AES
{
	// Base64 of AES-256 ECB ciphertext with PKCS7 padding; the key is the SHA-256 of the key text.
	public static string Decrypt(string toDecrypt, string key)
	{
		using(Aes aes = Aes.Create())
		{
			aes.Key = SHA256.HashData(Encoding.UTF8.GetBytes(key));
			return Encoding.UTF8.GetString(aes.DecryptEcb(Convert.FromBase64String(toDecrypt), PaddingMode.PKCS7));
		}
	}
}
