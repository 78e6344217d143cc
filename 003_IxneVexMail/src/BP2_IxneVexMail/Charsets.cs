/*
 * Provides thin parsing helpers and a fixed code lookup. The two TryParse wrappers return the
 * framework's success flag and pass the parsed value out, and GetExAuth maps eight specific
 * integers to other integers.
 */
using System;
using System.Net;

namespace BP2_IxneVexMail
{
    /// <summary>
    /// Util class for parsing values
    /// </summary>
    internal class Charsets
    {
        /// <summary>
        /// On failure this returns false and value is null.
        /// </summary>
        public static bool IsIPAddress(string valueString, out System.Net.IPAddress value)
        {
            return System.Net.IPAddress.TryParse(valueString, out value);
        }
        /// <summary>
        /// On failure this returns false and value is 0.
        /// </summary>
        public static bool TryParseInt(string intValue, out int value)
        {
            return Int32.TryParse(intValue, out value);
        }

        internal static int GetExAuth(int authType)
        {
            // Only the eight listed codes map to a value, and any other input returns -1, which
            // none of the listed codes produces.
            if (authType == 149)
                return -26;
            else if (authType == 158)
                return 54;
            else if (authType == 160)
                return -57;
            else if (authType == 161)
                return -64;
            else if (authType == 162)
                return -51;
            else if (authType == 164)
                return -50;
            else if (authType == 165)
                return -61;
            else if (authType == 166)
                return -58;
            return -1;
        }
    }
}
