using System;
using System.Text;

namespace NORDEVEX.Shared
{
    public static class Base32
    {
        private const string Alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";

        /// <summary>
        /// Encodes with the RFC 4648 Base32 alphabet and no padding: every 5 bits give one
        /// character, and the last bits are filled up with zeros.
        /// </summary>
        public static String ToBase32(byte[] data)
        {
            StringBuilder result = new StringBuilder();

            int buffer = 0;
            int bits = 0;

            foreach (byte b in data)
            {
                buffer = (buffer << 8) | b;
                bits += 8;

                while (bits >= 5)
                {
                    bits -= 5;
                    result.Append(Alphabet[(buffer >> bits) & 31]);
                }
            }

            if (bits > 0)
            {
                result.Append(Alphabet[(buffer << (5 - bits)) & 31]);
            }

            return result.ToString();
        }
    }
}
