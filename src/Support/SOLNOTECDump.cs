/*
 * Renders strings or byte arrays as uppercase hex pairs after a leader, for logging.
 */
using System.Text;

namespace SOLNOTEC.Support
{
    /// <summary>
    /// Helper routines for development
    /// </summary>
    public static class SOLNOTECDump
    {
        /// <summary>
        /// Render a data string in lead00 23 45 67 89 AB CD EF 45 00.. format.
        /// </summary>
        /// <param name="lead">Leader for Hex.</param>
        /// <param name="data">Data for Hex.</param>
        /// <returns>Dumped Hexadecimal output.</returns>
        public static string Hex(string? lead, string? data)
        {
            // Characters are narrowed to bytes by SOLNOTECCopy.StringToBytes, so only the low byte
            // of each char appears.
            return Hex(lead, SOLNOTECCopy.StringToBytes(data ?? string.Empty));
        }

        /// <summary>
        /// Render a byte[] data array in lead00 23 45 67 89 AB CD EF 45 00.. format.
        /// </summary>
        /// <param name="lead">Leader for Hex.</param>
        /// <param name="data">Data byte[] for Hex.</param>
        /// <returns>Dumped Hexadecimal output.</returns>
        public static string Hex(string? lead, byte[]? data)
        {
            if (lead == null) lead = string.Empty;
            // Null or empty data returns just the leader.
            if (data == null || data.Length == 0) return lead;

            const int bytesPerLine = 20;
            int chunks = (data.Length + bytesPerLine - 1) / bytesPerLine;
            // Capacity covers the leader, three characters per byte and a margin per 20-byte line.
            var sb = new StringBuilder(lead.Length + (data.Length * 3) + chunks * 2);
            sb.Append(lead);
            for (int i = 0; i < data.Length; i++)
            {
                // Bytes are separated by a space, and every 20th byte starts a new line. For
                // example, leader "Rx:" with 0x01, 0xAB gives "Rx:01 AB".
                if (i > 0) sb.Append(i % bytesPerLine == 0 ? "\n" : " ");
                sb.Append(data[i].ToString("X2"));
            }
            return sb.ToString();
        }
    }
}
