/*
 * Static wrappers hand strings to the framework's TryParse for IP addresses and integers.
 */
using System.Net;

namespace IxneVexMail
{
    internal class Utility
    {
        public static bool IPTryParse(string str, out IPAddress ipAddr)
        {
            return IPAddress.TryParse(str, out ipAddr);
        }

        public static bool ParseInt(string str, out int nOutVal)
        {
            // Overflowing or non-numeric text returns false and sets nOutVal to zero.
            return int.TryParse(str, out nOutVal);
        }
    }
}
