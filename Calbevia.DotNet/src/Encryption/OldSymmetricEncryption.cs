/*
 * Encrypts and decrypts strings with Rijndael, using a key and IV both taken from the SHA-384 hash
 * of a password, and returns the ciphertext as Base64. Each public Encrypt or Decrypt derives a
 * KVPair from the password and passes it to a private overload that runs a CryptoStream over a
 * MemoryStream. The overloads without an Encoding hash the password as ASCII and encode the text
 * as UTF-8. The Encoding overloads use the given encoding for both, so ciphertext only round-trips
 * through the same family of overloads with the same encoding.
 */
using System;
using System.IO;
using System.Text;
using System.Security.Cryptography;

namespace Calbevia.DotNet.Encryption
{
	public class OldSymmetricEncryption
	{
		/// <summary>
		/// Holds a 256-bit key and a 128-bit IV, which together use exactly the 48-byte SHA-384
		/// digest (32 + 16).
		/// </summary>
		private class KVPair
		{
			public byte[] Key = new byte[32];
			public byte[] Vector = new byte[16];
		}

		// Generate a Crypto Key and Initialization Vector from a password
		private static KVPair GenerateKey(string password)
		{
			var sha384 = new SHA384Managed();
			// ASCIIEncoding turns characters outside ASCII into '?', so such passwords hash
			// differently here than through the Encoding overloads with UTF-8.
			var data = sha384.ComputeHash(new ASCIIEncoding().GetBytes(password));

			var kv = new KVPair();
			Array.Copy(data, 0, kv.Key, 0, 32);
			// Bytes 32 to 47 become the IV, so one password always yields the same IV as well as
			// the same key.
			Array.Copy(data, 32, kv.Vector, 0, 16);

			return kv;
		}

		public static string Encrypt(string plainText, string password)
		{
			var kv = GenerateKey(password);
			return Encrypt(plainText, kv);
		}

		private static string Encrypt(String plainText, KVPair kv)
		{
			if (kv.Key == null)
				throw new InvalidOperationException("Password must be provided or set.");

			var input = Encoding.UTF8.GetBytes(plainText);
			var rijndaelManaged = new RijndaelManaged();
			var cryptoTransform = rijndaelManaged.CreateEncryptor(kv.Key, kv.Vector);
			var memoryStream = new MemoryStream();
			var cryptoStream = new CryptoStream(memoryStream, cryptoTransform, CryptoStreamMode.Write);
			cryptoStream.Write(input, 0, input.Length);
			// FlushFinalBlock writes the last padded block, and without it the trailing block
			// would be absent. For example, 5 UTF-8 bytes pad to one 16-byte block, which gives 24
			// Base64 characters.
			cryptoStream.FlushFinalBlock();
			cryptoStream.Close();
			memoryStream.Close();
			// MemoryStream.ToArray still returns the written bytes after the stream is closed, so
			// reading it after Close works.
			return Convert.ToBase64String(memoryStream.ToArray());
		}

		public static string Decrypt(string encryptedText, string password)
		{
			var kv = GenerateKey(password);
			return Decrypt(encryptedText, kv);
		}

		private static string Decrypt(string encryptedText, KVPair kv)
		{
			if (kv.Key == null)
				throw new InvalidOperationException("Password must be provided or set.");

			var input = Convert.FromBase64String(encryptedText);
			var rijndaelManaged = new RijndaelManaged();
			var cryptoTransform = rijndaelManaged.CreateDecryptor(kv.Key, kv.Vector);
			var memoryStream = new MemoryStream(input);
			var cryptoStream = new CryptoStream(memoryStream, cryptoTransform, CryptoStreamMode.Read);
			// Padding makes the ciphertext at least as long as the plaintext, so a buffer of input
			// length always holds the result. readBytes keeps the real length: 16 input bytes can
			// decrypt to 5.
			var output = new byte[input.Length];
			var readBytes = 0;
			// Read may return fewer bytes than requested, so the loop keeps reading until it
			// returns 0 at the end of the stream.
			for (int read; (read = cryptoStream.Read(output, readBytes, output.Length - readBytes)) > 0;)
				readBytes += read;
			memoryStream.Close();
			cryptoStream.Close();
			return Encoding.UTF8.GetString(output, 0, readBytes);
		}

		// Generate a Crypto Key and Initialization Vector from a password
		private static KVPair GenerateKey(Encoding enc, string password)
		{
			var kv = new KVPair();
			using (var sha384 = new SHA384Managed())
			{
				// Unlike the other GenerateKey, this one takes the password bytes from the
				// caller's encoding and disposes the hash object.
				var data = sha384.ComputeHash(enc.GetBytes(password));
				Array.Copy(data, 0, kv.Key, 0, 32);
				Array.Copy(data, 32, kv.Vector, 0, 16);
			}
			return kv;
		}

		public static string Encrypt(Encoding enc, string plainText, string password)
		{
			var kv = GenerateKey(enc, password);
			return Encrypt(enc, plainText, kv);
		}

		private static string Encrypt(Encoding enc, String plainText, KVPair kv)
		{
			if (kv.Key == null)
				throw new InvalidOperationException("Password must be provided or set.");

			var cipherText = String.Empty;

			var input = enc.GetBytes(plainText);
			using (var rijndaelManaged = new RijndaelManaged())
			using (var cryptoTransform = rijndaelManaged.CreateEncryptor(kv.Key, kv.Vector))
			using (var memoryStream = new MemoryStream())
			{
				using (var cryptoStream = new CryptoStream(memoryStream, cryptoTransform, CryptoStreamMode.Write))
				{

					cryptoStream.Write(input, 0, input.Length);
					cryptoStream.FlushFinalBlock();
					cryptoStream.Close();
					memoryStream.Close();
				}

				// Taken after the inner using, once the final block is written and the stream
				// closed; ToArray still works on the closed stream.
				cipherText = Convert.ToBase64String(memoryStream.ToArray());
			}

			return cipherText;
		}

		public static string Decrypt(Encoding enc, string encryptedText, string password)
		{
			var kv = GenerateKey(enc, password);
			return Decrypt(enc, encryptedText, kv);
		}

		private static string Decrypt(Encoding enc, string encryptedText, KVPair kv)
		{
			if (kv.Key == null)
				throw new InvalidOperationException("Password must be provided or set.");

			var input = Convert.FromBase64String(encryptedText);
			var output = new byte[0];
			int readBytes = 0;

			using (var rijndaelManaged = new RijndaelManaged())
			using (var cryptoTransform = rijndaelManaged.CreateDecryptor(kv.Key, kv.Vector))
			using (var memoryStream = new MemoryStream(input))
			{
				using (var cryptoStream = new CryptoStream(memoryStream, cryptoTransform, CryptoStreamMode.Read))
				{
					output = new byte[input.Length];
					for (int read; (read = cryptoStream.Read(output, readBytes, output.Length - readBytes)) > 0;)
						readBytes += read;
					memoryStream.Close();
					cryptoStream.Close();
				}
			}

			// Only the readBytes actually produced are decoded, not the whole buffer, so an empty
			// plaintext gives an empty string.
			return enc.GetString(output, 0, readBytes);
		}
	}
}
