/*
 * Converts between strings and byte arrays one character per byte, and expands "\x.." hex escapes
 * in control strings into the bytes they name.
 */
using System.Text;

namespace SOLNOTEC.Support
{
    /// <summary>
    /// Helper routines for data conversion.
    /// </summary>
    public static class SOLNOTECCopy
    {
        /// <summary>
        /// Converts byte[] to string (byte to char conversion).
        /// </summary>
        /// <param name="data">byte[] to convert.</param>
        /// <returns>String from the byte[].</returns>
        public static string BytesToString(byte[] data)
        {
            // Null yields an empty string; each byte becomes the char with the same code, 0 to
            // 255.
            if (data == null) return string.Empty;
            char[] converting = new char[data.Length];
            for (int i = 0; i < data.Length; i++)
                converting[i] = (char)data[i];
            return new string(converting);
        }

        /// <summary>
        /// Converts string to byte[] (char to byte conversion).
        /// </summary>
        /// <param name="data">string to convert.</param>
        /// <returns>byte[] from the string.</returns>
        public static byte[] StringToBytes(string data)
        {
            // Null yields an empty array; chars above 255 keep only their low byte, so U+0141
            // becomes 0x41.
            if (data == null) return new byte[0];
            var converting = new byte[data.Length];
            for (int i = 0; i < data.Length; i++)
                converting[i] = (byte)data[i];
            return converting;
        }

        /// <summary>
        /// Convert the displayed control string into a bytewise string e.g. '\x32\x4A\x06' -> '2J\x06'.
        /// </summary>
        /// <param name="input">String containing '\x..' values to convert bytewise.</param>
        /// <returns>String containing any '\x..' sequences replaced with the '\x..'s byte value.</returns>
        public static string ToBinaryString(string input)
        {
            if (string.IsNullOrEmpty(input)) return string.Empty;

            StringBuilder result = new (input.Length);
            for (int i = 0; i < input.Length; i++)
            {
                // All four characters must be present. "\x4A" appends "J" and skips past both
                // digits, while "\xG1" or a trailing "\x4" is copied literally.
                if (input[i] == '\\' && i + 3 < input.Length && input[i + 1] == 'x')
                {
                    int h = Hex(input[i + 2]), l = Hex(input[i + 3]);
                    if (h >= 0 && l >= 0)
                    {
                        result.Append((char)((h << 4) | l));
                        i += 3;
                        continue;
                    }
                }
                result.Append(input[i]);
            }
            return result.ToString();
        }

        /// <summary>
        /// Returns the value of a hex digit 0-9, a-f or A-F, or -1 for any other character.
        /// </summary>
        private static int Hex(char c)
        {
            if (c >= '0' && c <= '9') return c - '0';
            if (c >= 'a' && c <= 'f') return c - 'a' + 10;
            if (c >= 'A' && c <= 'F') return c - 'A' + 10;
            return -1;
        }
    }
}
