/*
 * Adds an async step to zwjmhpxj that calls zkygkugs.zqajbyct, then awaits zkygkugu.zaqhpipv with
 * the SSL settings from zkygkugs.
 */
using System.Threading.Tasks;
using System;
using System.Net.Sockets;
using System.Runtime.CompilerServices;

namespace IxneVexMail
{
    internal partial class zwjmhpxj : zwjmhpxt
    {
        private async Task SwitchToSslAsync()
        {
            zkygkugs.zqajbyct();
            // EnabledSslProtocols is cast to int, so zaqhpipv receives the enum's combined flag
            // value as a plain integer.
            await zkygkugu.zaqhpipv(zkygkugs.NativeSSLMode, (int)zkygkugs.EnabledSslProtocols);
        }
    }
}
