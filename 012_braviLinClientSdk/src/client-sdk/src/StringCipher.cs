/*
 * Encrypts strings with AES under the static Key and a fresh random IV on each call, and reads or
 * writes the results as text files. Encrypt writes a length field, the base64 IV and the base64
 * ciphertext. Decrypt parses that layout back and returns an empty string for malformed or
 * undecryptable input.
 */
using System;
using System.IO;
using System.Text;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

internal class StringCipher
{
	//placeholder symmetric key
	private static byte[] Key = new byte[] { 0x00, 0x00, 0x00, 0x00, 0x00,
		0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
		0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
		0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };

	public static string ReadAllText(string path)
	{
		string text = File.ReadAllText(path);
		return Decrypt(text);
	}

	public static void WriteAllText(string path, string plainText)
	{
		string text = Encrypt(plainText);
		File.WriteAllText(path, text);
	}

	public static string Encrypt(string plainText)
	{
		byte[] plainBytes = Encoding.UTF8.GetBytes(plainText);
		// 128 bits gives a 16-byte IV, which is 24 base64 characters.
		byte[] iv = GenerateRandomBytes(128);
		byte[] cipherBytes = CreateCipher().CreateEncryptor(Key, iv).TransformFinalBlock(plainBytes, 0, plainBytes.Length);
		string ivText = Convert.ToBase64String(iv);
		return ivText.Length.ToString(StringTable.Get(40144)) +
			ivText +
			Convert.ToBase64String(cipherBytes);
	}

	public static string Decrypt(string cipherText)
	{
		if (cipherText == null) return "";
		if (cipherText.Length <= 46) return "";
		if (cipherText.Substring(0, 2) != StringTable.Get(40142))
		{
			return "";
		}

		//decode
		int ivLength = Convert.ToInt32(StringTable.Get(40139) + cipherText.Substring(0, 2), 16);
		string ivText = cipherText.Substring(2, ivLength);
		string dataText = cipherText.Substring(2 + ivLength);

		// These checks run before FromBase64String, so bad text returns an empty string instead of
		// throwing.
		if (ivText.Length % 4 != 0) return "";
		if (!Regex.IsMatch(ivText, StringTable.Get(40136))) return "";
		if (dataText.Length % 4 != 0) return "";
		if (!Regex.IsMatch(dataText, StringTable.Get(40136))) return "";

		byte[] iv = Convert.FromBase64String(ivText);
		byte[] data = Convert.FromBase64String(dataText);

		byte[] result;
		try
		{
			result = CreateCipher().CreateDecryptor(Key, iv).TransformFinalBlock(data, 0, data.Length);
		}
		catch
		{
			return "";
		}
		return Encoding.UTF8.GetString(result);
	}

	private static Aes CreateCipher()
	{
		Aes cipher = Aes.Create();
		cipher.KeySize = 256;
		cipher.BlockSize = 128;
		cipher.Padding = PaddingMode.PKCS7;
		return cipher;
	}

	private static byte[] GenerateRandomBytes(int bits)
	{
		var RNG = new RNGCryptoServiceProvider();
		// Dividing by 8 rounds a bit count that is not a multiple of 8 down.
		byte[] bytes = new byte[bits / 8];
		RNG.GetBytes(bytes);
		return bytes;
	}
}
