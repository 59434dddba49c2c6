/*
 * Hashes and checks passwords. Create draws a random 16-byte salt and derives 32 bytes with 10,000
 * rounds of PBKDF2 over the UTF-8 password; Validate derives again with the stored salt. Changing
 * any constant makes existing hashes fail validation.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using Core.Services;

namespace ServerLogic
{
	/// <summary>
	/// Salted PBKDF2 (SHA-256); the hash is stored as base64.
	/// </summary>
	internal class Pbkdf2Hasher : IHasher
	{
		private const int SaltSize = 16;
		private const int HashSize = 32;
		private const int Iterations = 10000;

		public void Create(string password, out string hash, out byte[] salt)
		{
			salt = RandomNumberGenerator.GetBytes(SaltSize);
			hash = Convert.ToBase64String(Derive(password, salt));
		}

		public bool Validate(string password, byte[] salt, string passwordHash)
		{
			// Missing input, like malformed base64 below, gives false instead of an exception.
			if (password == null || salt == null || passwordHash == null)
				return false;

			byte[] expected;
			try
			{
				expected = Convert.FromBase64String(passwordHash);
			}
			catch (FormatException)
			{
				return false;
			}

			// The comparison takes the same time wherever the bytes differ, and a length mismatch
			// gives false.
			return CryptographicOperations.FixedTimeEquals(Derive(password, salt), expected);
		}

		private static byte[] Derive(string password, byte[] salt)
		{
			return Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(password), salt, Iterations, HashAlgorithmName.SHA256, HashSize);
		}
	}
}
