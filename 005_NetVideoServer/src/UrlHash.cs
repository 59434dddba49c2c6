/*
 * Derives a fixed 12-character identifier from a string by rendering the SHA-256 of its UTF-8
 * bytes with Base58.Convert; DominationChannel uses it for MarkerHash.
 */
using System.Security.Cryptography;
using System.Text;

namespace NetVideoServer
{
    internal static class UrlHash
    {
        public static string Get(string value)
        {
            byte[] sha256 = Sha256(Encoding.UTF8.GetBytes(value));
            string b58 = Base58.Convert(sha256);
            return TakeFirstCharacters(b58, 12, '0');
        }

        private static string TakeFirstCharacters(string value, int count, char paddingChar)
        {
            // Longer results keep their first 12 characters, while shorter ones are left-padded
            // with '0', which is outside the Base58 alphabet.
            if (value.Length == count)
            {
                return value;
            }

            if (value.Length > count)
            {
                return value.Substring(0, count);
            }

            return value.PadLeft(count, paddingChar);
        }

        private static byte[] Sha256(byte[] asBytes)
        {
            using (HashAlgorithm sha = SHA256.Create())
            {
                return sha.ComputeHash(asBytes);
            }
        }
    }
}
