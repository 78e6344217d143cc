// Stand-in for the back-end app that MWP_API's MWPapp.LaunchServer starts, with the arguments
// "ExePath DataPath CmndPort CmndPort2 EventPort ShellPort" ('#' stands for a space in the paths).
// It speaks the app's wire protocol on 127.0.0.1: one TCP connection per command on either command
// port, the command line ending in CRLF, the reply 6 hex digits of body length then the body in
// cp1252; events go out as UDP datagrams STX + 6 hex digits + XML + ETX to EventPort, and the
// client's "ACK cpu target" lines are read on ShellPort. The commands are handled by BackEndCore.
namespace MWPBackEnd
{
    using System;
    using System.Net;
    using System.Net.Sockets;
    using System.Text;
    using System.Threading;

    public static class Program
    {
        private static readonly Encoding Wire = Encoding.GetEncoding(1252);
        private static readonly object m_SendLock = new object();
        private static readonly AutoResetEvent m_Acked = new AutoResetEvent(false);
        private static UdpClient m_EventOut;
        private static int m_EventPort;

        public static int Main(string[] args)
        {
            if (args.Length < 6)
            {
                Console.Error.WriteLine("usage: MWPBackEnd ExePath DataPath CmndPort CmndPort2 EventPort ShellPort");
                return 2;
            }
            string dataPath = args[1].Replace('#', ' ');
            m_EventPort = int.Parse(args[4]);
            var core = new BackEndCore(dataPath);
            var ackIn = new UdpClient(new IPEndPoint(IPAddress.Loopback, int.Parse(args[5])));
            m_EventOut = new UdpClient();
            core.EventOut = SendEvent;
            core.Log("START " + string.Join(" ", args));
            new Thread(() => ReadAcks(ackIn)) { IsBackground = true }.Start();
            for (int i = 2; i <= 3; i++)
            {
                var listener = new TcpListener(IPAddress.Loopback, int.Parse(args[i]));
                listener.Start();
                new Thread(() => Serve(listener, core)) { IsBackground = true }.Start();
            }
            core.StartWatchdog(2000);
            while (!core.QuitRequested) Thread.Sleep(50);
            Thread.Sleep(200);
            core.Log("QUIT");
            return 0;
        }

        private static void Serve(TcpListener Listener, BackEndCore Core)
        {
            while (!Core.QuitRequested)
            {
                using (TcpClient client = Listener.AcceptTcpClient())
                {
                    try
                    {
                        NetworkStream ns = client.GetStream();
                        var line = new StringBuilder();
                        int b;
                        while (!line.ToString().EndsWith("\r\n") && (b = ns.ReadByte()) >= 0) line.Append((char)b);
                        byte[] body = Wire.GetBytes(Core.Handle(line.ToString().TrimEnd('\r', '\n')));
                        byte[] head = Encoding.ASCII.GetBytes(body.Length.ToString("X6"));
                        ns.Write(head, 0, head.Length);
                        ns.Write(body, 0, body.Length);
                        ns.Flush();
                    }
                    catch (Exception ex)
                    {
                        Core.Log("COMMAND ERROR " + ex.Message);
                    }
                }
            }
        }

        // One event at a time: each waits up to half a second for the client's ACK.
        private static void SendEvent(string Xml)
        {
            lock (m_SendLock)
            {
                byte[] body = Wire.GetBytes(Xml);
                byte[] gram = new byte[body.Length + 8];
                gram[0] = 0x02;
                Encoding.ASCII.GetBytes(body.Length.ToString("X6")).CopyTo(gram, 1);
                body.CopyTo(gram, 7);
                gram[gram.Length - 1] = 0x03;
                m_EventOut.Send(gram, gram.Length, new IPEndPoint(IPAddress.Loopback, m_EventPort));
                m_Acked.WaitOne(500);
            }
        }

        private static void ReadAcks(UdpClient AckIn)
        {
            var from = new IPEndPoint(IPAddress.Any, 0);
            while (true)
            {
                string[] ack = Encoding.ASCII.GetString(AckIn.Receive(ref from)).Split(' ');
                if (ack.Length >= 3 && ack[0] == "ACK") m_Acked.Set();
            }
        }
    }
}
