/*
 * Renders a byte array as Base58 text, one alphabet character per base-58 digit.
 */
using System.Numerics;
using System.Text;

namespace NetVideoServer
{
    internal static class Base58
    {
        public static string Convert(byte[] value)
        {
            var result = new StringBuilder();
            // BigInteger reads the bytes little-endian with a sign bit; taking the absolute value
            // keeps every remainder non-negative so it can index the alphabet.
            var x = new BigInteger(value);
            x = BigInteger.Abs(x);

            // Digits come out least significant first, and a zero value yields an empty string.
            while (x > 0)
            {
                x = BigInteger.DivRem(x, AlphabetSize, out BigInteger idx);
                result.Append(CodeString[(int)idx]);
            }

            return result.ToString();
        }

        private const string CodeString = "123456789ABCDEFGHJKLMNPQRSTUVWXYZabcdefghijkmnopqrstuvwxyz";
        private const int AlphabetSize = 58;
    }
}
