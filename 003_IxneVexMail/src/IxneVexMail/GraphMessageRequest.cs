/*
 * Builds small JSON request bodies for moving, copying and marking messages read, using
 * String.Format.
 */
using System;

namespace IxneVexMail
{
    internal class GraphMessageRequest
    {
        public static string MoveJson(string destinationId)
        {
            return String.Format("{{\"destinationId\": \"{0}\"}}", destinationId);
        }

        public static string CopyJson(string destinationId)
        {
            // A copy body is identical to a move body, since both carry only destinationId.
            return MoveJson(destinationId);
        }

        internal static string ReadFlagJson(bool isRead)
        {
            // Lowercase literals are written because JSON booleans must be true or false.
            return String.Format("{{\"isRead\": {0}}}", isRead ? "true" : "false");
        }
    }
}
