/*
 * Wraps a Base64 string of Rijndael CBC ciphertext. Create derives a 32-byte key with PBKDF2
 * (Rfc2898DeriveBytes) from the fixed passphrase and salt, encrypts the UTF-8 text with zero
 * padding, and stores the Base64 result. Decrypt repeats the same key derivation and IV to reverse
 * it, so all three constants must stay unchanged or stored values stop decrypting.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.Text;

using Common.Annotations;

namespace Core.Config
{
    [Serializable]
    public class EncryptedString
    {
        private static readonly string PasswordHash = "PASSWORD_HASH_PLACEHOLDER";
        private static readonly string SaltKey = "SALT_KEY_PLACEHOLDER";
        private static readonly string VIKey = "IV_PLACEHOLDER16";

        /// <summary>
        /// Holds the Base64 ciphertext, not the plain value; the constructor stores it as given
        /// without checking that it is valid Base64.
        /// </summary>
        [DataMember]
        public string InternalString { get; }

        public EncryptedString([NotNull] string internalString)
        {
            InternalString = internalString ?? throw new ArgumentNullException(nameof(internalString));
        }

        public static EncryptedString Create(string s)
        {
            return new EncryptedString(Encrypt(s));
        }

        /// <summary>
        /// Reads with padding turned off, so the zero bytes Encrypt added to fill the last 16-byte
        /// block come back as NUL characters, and TrimEnd removes them. Example: a 5-byte password
        /// encrypts to one 16-byte block; decrypting gives 5 text bytes plus 11 zeros, and TrimEnd
        /// strips the zeros. A plain value that itself ends in NUL characters loses them as well.
        /// </summary>
        public string Decrypt()
        {
            var cipherTextBytes = Convert.FromBase64String(InternalString);
            var buffer = new byte[cipherTextBytes.Length];

            using (var rij = new RijndaelManaged())
            {
                rij.Mode = CipherMode.CBC;
                rij.Padding = PaddingMode.None;

                // The key derivation must match Encrypt exactly (same passphrase, same salt, 32
                // bytes of output), or the decrypted bytes come out as garbage.
                using (var decryptor = new Rfc2898DeriveBytes(PasswordHash, Encoding.ASCII.GetBytes(SaltKey))
                    )
                using (var rijDecryptor = rij.CreateDecryptor(decryptor.GetBytes(32), Encoding.ASCII.GetBytes(VIKey)))
                using (var memStream = new MemoryStream(cipherTextBytes))
                using (var cryptoStream = new CryptoStream(memStream, rijDecryptor, CryptoStreamMode.Read))
                {
                    var count = cryptoStream.Read(buffer, 0, buffer.Length);
                    return Encoding.UTF8.GetString(buffer, 0, count).TrimEnd('\0');
                }
            }
        }

        private static string Encrypt(string s)
        {
            // A null input throws ArgumentNullException here, inside GetBytes.
            var buffer = Encoding.UTF8.GetBytes(s);

            byte[] cipherTextBytes;

            using (var rij = new RijndaelManaged())
            {
                rij.Mode = CipherMode.CBC;
                rij.Padding = PaddingMode.Zeros;

                using (var encryptor = new Rfc2898DeriveBytes(PasswordHash, Encoding.ASCII.GetBytes(SaltKey)))
                using (var rijEncryptor = rij.CreateEncryptor(encryptor.GetBytes(32), Encoding.ASCII.GetBytes(VIKey)))
                using (var memStream = new MemoryStream())
                using (var cryptoStream = new CryptoStream(memStream, rijEncryptor, CryptoStreamMode.Write))
                {
                    cryptoStream.Write(buffer, 0, buffer.Length);
                    // FlushFinalBlock writes the zero-padded last block before the array is taken;
                    // without it the tail of the text would be missing from the ciphertext.
                    cryptoStream.FlushFinalBlock();
                    cipherTextBytes = memStream.ToArray();
                }
            }

            return Convert.ToBase64String(cipherTextBytes);
        }
    }
}
