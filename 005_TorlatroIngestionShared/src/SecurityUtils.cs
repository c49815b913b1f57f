/*
 * Encrypt and Decrypt are inverses. Encrypt turns a string into UTF-8 bytes, runs AES in CBC mode
 * with a key derived by PBKDF2 from the secret, a fixed salt and a fixed vector, and returns
 * Base64. Decrypt reverses each step with the same derivation, so both sides need the same secret.
 * GenerateSecretByte is separate: it derives a longer key with its own salt, iteration count and
 * SHA-512.
 */
using System.Security.Cryptography;
using System.Text;

// ReSharper disable once CheckNamespace
namespace Torlatro.Ingestion.Shared;

public static class SecurityUtils {
	private static class Tenant {
		public const int KeySize = 32;

		public const string Salt = "SALT_PLACEHOLDER";

		public const string Vector = "mwr523n228nqjys6";

		public const int Iterations = 100;

		public static readonly HashAlgorithmName HashAlgorithm = HashAlgorithmName.SHA1;
	}

	private static class Ingestion {
		public const int KeySize = 64;

		public const int Iterations = 1000;

		public static readonly byte[] Salt = "INGESTION_SALT_PLACEHOLDER"u8.ToArray();
	}

	/// <summary>
	/// Returns the ASCII bytes of the Base64 text rather than the raw key: 64 derived bytes become
	/// 88 Base64 characters, so 88 bytes.
	/// </summary>
	public static byte[] GenerateSecretByte(string secret) {
		byte[] derived = DeriveKey(secret, Ingestion.KeySize);
		return Encoding.ASCII.GetBytes(Convert.ToBase64String(derived));
	}

	public static string Decrypt(string value, string secret) {
		if (string.IsNullOrEmpty(value)) {
			return string.Empty;
		}

		byte[] bytes = Encoding.ASCII.GetBytes("mwr523n228nqjys6");
		byte[] salt = Encoding.ASCII.GetBytes("SALT_PLACEHOLDER");
		// Text that is not valid Base64 throws FormatException here; a wrong secret can instead
		// fail later with CryptographicException when the padding is removed.
		byte[] buffer = Convert.FromBase64String(value);
		using Aes aes = Aes.Create();
		// A 32-byte key selects AES-256, and the vector string must stay 16 ASCII characters, the
		// AES block size.
		byte[] key = Rfc2898DeriveBytes.Pbkdf2(secret, salt, Tenant.Iterations, Tenant.HashAlgorithm, Tenant.KeySize);
		aes.Mode = CipherMode.CBC;
		using ICryptoTransform transform = aes.CreateDecryptor(key, bytes);
		using MemoryStream stream = new MemoryStream(buffer);
		using CryptoStream cs = new CryptoStream(stream, transform, CryptoStreamMode.Read);
		byte[] bytesUn = ReadAllBytes(cs);
		return Encoding.UTF8.GetString(bytesUn);
	}

	public static string Encrypt(string value, string secret) {
		if (string.IsNullOrEmpty(value)) {
			return string.Empty;
		}

		byte[] bytes = Encoding.ASCII.GetBytes("mwr523n228nqjys6");
		byte[] salt = Encoding.ASCII.GetBytes("SALT_PLACEHOLDER");
		byte[] bytesUn = Encoding.UTF8.GetBytes(value);
		byte[] key = Rfc2898DeriveBytes.Pbkdf2(secret, salt, Tenant.Iterations, Tenant.HashAlgorithm, Tenant.KeySize);
		using Aes aes = Aes.Create();
		aes.Mode = CipherMode.CBC;
		using ICryptoTransform specialTransform = aes.CreateEncryptor(key, bytes);
		using MemoryStream stream = new MemoryStream();
		using CryptoStream cs = new CryptoStream(stream, specialTransform, CryptoStreamMode.Write);
		cs.Write(bytesUn, 0, bytesUn.Length);
		// FlushFinalBlock writes the padded last block, so without it ToArray would miss that
		// block. With the default PKCS7 padding, a 5-byte value becomes 16 bytes, which is 24
		// Base64 characters.
		cs.FlushFinalBlock();
		return Convert.ToBase64String(stream.ToArray());
	}

	private static byte[] DeriveKey(string secret, int desiredKeySizeBytes) {
		return Rfc2898DeriveBytes.Pbkdf2(secret, Ingestion.Salt, Ingestion.Iterations, HashAlgorithmName.SHA512, desiredKeySizeBytes);
	}

	/// <summary>
	/// A MemoryStream is returned whole, whatever its position; any other stream, such as the
	/// CryptoStream from Decrypt, is copied to its end.
	/// </summary>
	private static byte[] ReadAllBytes(Stream instream) {
		if (instream is MemoryStream memoryStream) {
			return memoryStream.ToArray();
		}

		using MemoryStream memoryStream2 = new MemoryStream();
		instream.CopyTo(memoryStream2);
		return memoryStream2.ToArray();
	}
}
