/*
 * Hashes a file with one shared MD5 provider and formats the digest as lowercase hex, two digits
 * per byte.
 */
using System;
using System.IO;
using System.Security.Cryptography;

public static class MD5Util
{
	public static MD5CryptoServiceProvider md5 = new MD5CryptoServiceProvider();

	public static string FileHash(string Path)
	{
		using (FileStream inputStream = File.OpenRead(Path))
		{
			byte[] hashBytes = md5.ComputeHash(inputStream);
			return HashToString(ref hashBytes);
		}
	}

	public static string HashToString(ref byte[] hashBytes)
	{
		string hash = string.Empty;
		for (int i = 0; i < hashBytes.Length; i++)
		{
			hash += Convert.ToString(hashBytes[i], 16).PadLeft(2, '0');
		}
		// For a 16-byte digest the text is already 32 characters long.
		return hash.PadLeft(32, '0');
	}
}
