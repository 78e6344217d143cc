/*
 * Five connection modes with fixed numeric values, one through five.
 */
using System.Net.Sockets;

namespace IxneVexMail
{
    internal enum ConnectionMode
    {
        Mode1 = 1,
        Mode2 = 2,
        Mode3 = 3,
        Mode4 = 4,
        Mode5 = 5
    }
}
