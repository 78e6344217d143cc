/*
 * Sends one text command to the MWP process and returns its reply as a string. The command goes
 * through a bridge object when one has been supplied, otherwise over a new TCP connection per
 * call. SendCmnd uses the first port and SendCmnd2 the second, and each is serialised by its own
 * static mutex, so the two channels can run at once while calls on the same channel queue. Before
 * connecting, both wait for the server's ready flag, unless the command is the poll-ready or quit
 * command, and then stretch the timeout by processor count and CPU load. The reply is framed as
 * six hex digits giving the body length, followed by the body. Failures inside the socket exchange
 * come back as RESPONSE, XML or EXCEPTION strings.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace MWP_API
{
   public class MWPcmndSock
   {
      private MWPapi m_MWPapi;
      /// <summary>
      /// Replaced by a new socket on every SendCmnd call; the finally block shuts it down.
      /// </summary>
      private Socket m_Sock;
      private Socket m_Sock2;

      private string m_IP = string.Empty;
      /// <summary>
      /// Defaults used unless the IP and port constructor supplies both ports.
      /// </summary>
      private int m_Port = 7007;
      private int m_Port2 = 7010;


      /// <summary>
      /// Static, so these are shared by every instance: at most one SendCmnd and one SendCmnd2 run
      /// at a time in the process. An unnamed Mutex does not coordinate with other processes.
      /// </summary>
      static private Mutex m_CmndMutex = new Mutex();
      static private Mutex m_CmndMutex2 = new Mutex();

      /// <summary>
      /// Static and set only by the bridge constructor. Once any instance is built with a non-null
      /// bridge, every instance, including ones built with an IP and ports, sends through it
      /// instead of a socket.
      /// </summary>
      static private MWPBridgeDLL m_bridgeDll = null;

      public MWPcmndSock()
      {
      }

      public MWPcmndSock(MWPapi mwpapi, MWPBridgeDLL bridgeDll)
      {
         m_MWPapi = mwpapi;
         m_bridgeDll = bridgeDll;
      }

      public MWPcmndSock(MWPapi mwpapi, String IP, Int32 Port, Int32 Port2)
      {
         m_MWPapi = mwpapi;
         m_IP = IP;
         m_Port = Port;
         m_Port2 = Port2;
      }

      /// <summary>
      /// Uses a 10000 ms base timeout, which may be multiplied before use.
      /// </summary>
      public String SendCmnd(String Cmnd)
      {
         return SendCmnd(Cmnd, 10000);
      }

      public String SendCmnd(String Cmnd, Int32 Tout_mS)
      {
         string sResponse;

         // The bridge path skips the mutex, the ready wait and the timeout scaling entirely.
         if(m_bridgeDll != null)
         {
            sResponse = m_bridgeDll.SendCommand(Cmnd);
            if(!string.IsNullOrEmpty(sResponse))
               return sResponse;

            //A zero-length string response - means command did not require an MWP response.  Return ACK to API
            return "<RESPONSE>ACK</RESPONSE>";
         }


         // Counts the ready-wait passes. Each pass sleeps 100 ms and the loop stops when --iLoops
         // hits 0, so there are at most 99 passes, about 9.9 s.
         Int32 iLoops = 100;
         // Taken before the ready wait, so a call waiting for readiness also holds up every other
         // SendCmnd call.
         m_CmndMutex.WaitOne();
         if (MWPapp.ProcessRunning(ApiBase.m_EXEname))
         {
            if (!MWPapi.IntenalServerReady)
            {
               // Poll-ready and quit commands skip the wait and are sent even while the server is
               // not ready.
               if (!Cmnd.StartsWith("MWPCMND POLLREADY") && (Cmnd.Trim() != "MWPCMND QUIT"))
               {
                  while (!MWPapi.IntenalServerReady && !Cmnd.StartsWith("MWPCMND POLLREADY") && (Cmnd.Trim() != "MWPCMND QUIT") && (--iLoops != 0))
                  {
                     Thread.Sleep(100);
                  }
               }
            }
         }

         // iLoops reaches 0 only when the wait ran out; it stays 100 if the process was not
         // running or the server was already ready. The mutex is released here by hand because
         // this return is outside the try whose finally releases it.
         if (iLoops <= 0)
         {
            m_CmndMutex.ReleaseMutex();
            ApiBase.API_Logger("SendCmnd", eLogLevel.error, "TIMEOUT GETTING POLLREADY in SendCmnd()\tCmnd = " + Cmnd);
            return "<RESPONSE>TIMEOUT GETTING POLLREADY</RESPONSE>";
         }

         ApiBase.AvailableRAM();
         Single cpu = ApiBase.CurrentCpuUsage();

         // Example: 10000 ms on a single-processor machine above 90% CPU becomes 10000 × 4 × 2 =
         // 80000 ms. On three or more processors at normal load it stays 10000.
         Int32 Tout = Tout_mS;
         int ProcessorCount = System.Environment.ProcessorCount;
         if (ProcessorCount == 1)
         {
            Tout = Tout * 4;
         }
         else if (ProcessorCount == 2)
         {
            Tout = Tout * 2;
         }
         if (cpu > 90.0)
         {
            Tout = Tout * 2;
         }

         Byte[] Buff0 = new Byte[4096];
         Byte[] Buff1 = new Byte[65536];
         String Str = "";
         String ReturnXml = "";
         try
         {
            IPAddress oAddress = IPAddress.Parse(m_IP);
            m_Sock = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            m_Sock.SendBufferSize = 4096;
            m_Sock.SendTimeout = Tout;
            m_Sock.ReceiveBufferSize = 65536;
            m_Sock.ReceiveTimeout = Tout;

            m_Sock.Connect(oAddress, m_Port);
            // The command is sent as ASCII and terminated by CR LF.
            Buff0 = Encoding.ASCII.GetBytes(Cmnd + "\r\n");
            // A short send is raised as an exception so it takes the common catch path and yields
            // an EXCEPTION string.
            if (m_Sock.Send(Buff0, Buff0.Length, SocketFlags.None) != Buff0.Length)
            {
               throw new Exception("m_Sock.Send Failed");
            }

            Str = "";
            // The deadline starts after the send and is checked only in the body loop. The header
            // read is bounded by ReceiveTimeout instead.
            DateTime Time_out = DateTime.Now.AddMilliseconds((Double)Tout);
            // Polls up to 999 times at 1 ms for the six header bytes, then falls through to the
            // blocking Receive either way.
            Int32 tries = 1000;
            while (m_Sock.Available < 6 && --tries != 0)
            {
               System.Threading.Thread.Sleep(1);
            }

            Str = "";
            m_Sock.Receive(Buff1, 0, 6, SocketFlags.None);
            Str = Encoding.ASCII.GetString(Buff1, 0, 6);
            // The header is six hex digits giving the body length; for example, "0001F4" means 500
            // bytes. A non-hex header throws and is reported through the catch block.
            Int32 MsgSize = Convert.ToInt32(Str, 16);
            if (MsgSize == 0)
            {
               ReturnXml = "";
            }
            else
            {
               tries = 1000;
               while (m_Sock.Available < 1 && --tries != 0)
               {
                  System.Threading.Thread.Sleep(1);
               }

               Str = "";
               int chunk = 0;
               int totalrecd = 0;
               // Reads whatever has arrived, capped at the buffer size, until MsgSize bytes are
               // counted. When nothing is available the loop repeats without sleeping until data
               // arrives or the deadline passes.
               do
               {
                  int recd = m_Sock.Available;
                  if (recd > 65536) recd = 65536;
                  if (recd > 0)
                  {
                     int bytes = m_Sock.Receive(Buff1, 0, recd, SocketFlags.None);
                     if (bytes > 0)
                     {
                        totalrecd += bytes;
                        // Each chunk is decoded as Windows-1252 and appended, unlike the ASCII
                        // command.
                        Str += Encoding.GetEncoding(1252).GetString(Buff1, 0, bytes);
                        // The post-increment keeps the first read silent. The second read sets
                        // chunk to 2 and reports "MsgChunk 2", and every later read reports and
                        // then pauses 10 ms.
                        if (chunk++ > 0)
                        {
                           MWPevents.SendMWPnotfication(eNotifyEventId.eCmdResponseProgress, "MWPcmndSock.SendCmnd" + Cmnd + "SendCmnd", "MsgChunk " + chunk.ToString() + "   size=" + bytes.ToString());
                           System.Threading.Thread.Sleep(10);
                        }
                     }
                  }
                  // On the deadline, any partial body is dropped and replaced by a timeout XML
                  // string. That string is raised as an exception event and returned as the
                  // result.
                  if (DateTime.Now.Ticks >= Time_out.Ticks)
                  {
                     Str = "<XML>Response timeout sending " + Cmnd + " " + Tout.ToString() + " mS Response timeout sending " + Cmnd + "</XML>";
                     MWPevents.SendMWPexception("MWPcmndSock", "SendCmnd " + Cmnd, Str, "");
                     break;
                  }
               } while (totalrecd < MsgSize);

               ReturnXml = Str;
            }
            return ReturnXml;

         }
         catch (Exception ex)
         {
            // The log title is the command cut to 40 characters, followed by whatever part of the
            // reply had been decoded before the failure.
            String Title = Cmnd;
            int len = Cmnd.Length;
            if (len > 40) Title = Cmnd.Substring(0, 40);
            ApiBase.API_Logger(ex.Source, eLogLevel.info, Title + "\t" + Str);
            return "<EXCEPTION>" + ex.Message + "</EXCEPTION>";
         }
         finally
         {
            // Runs on every exit from the try, including the normal return. Errors from Shutdown,
            // such as when no socket has been created yet, are swallowed.
            m_CmndMutex.ReleaseMutex();
            try { m_Sock.Shutdown(SocketShutdown.Both); }
            catch { }
         }
      }


      /// <summary>
      /// Performs the same exchange as SendCmnd on the second port, socket and mutex, so it never
      /// waits behind SendCmnd. Its bridge path returns the bridge reply unchanged, without turning
      /// an empty reply into an ACK.
      /// </summary>
      public String SendCmnd2(String Cmnd, Int32 Tout_mS)
      {
         if (m_bridgeDll != null)
            return m_bridgeDll.SendCommand(Cmnd);

         Int32 iLoops = 100;
         m_CmndMutex2.WaitOne();
         if (MWPapp.ProcessRunning(ApiBase.m_EXEname))
         {
            if (!MWPapi.IntenalServerReady)
            {
               if (!Cmnd.StartsWith("MWPCMND POLLREADY") && (Cmnd.Trim() != "MWPCMND QUIT"))
               {
                  while (!MWPapi.IntenalServerReady && !Cmnd.StartsWith("MWPCMND POLLREADY") && (Cmnd.Trim() != "MWPCMND QUIT") && (--iLoops != 0))
                  {
                     Thread.Sleep(100);
                  }
               }
            }
         }


         if (iLoops <= 0)
         {
            m_CmndMutex2.ReleaseMutex();
            // Uses the same SendCmnd label and text as the first channel, so log lines alone do
            // not show which channel timed out.
            ApiBase.API_Logger("SendCmnd", eLogLevel.error, "TIMEOUT GETTING POLLREADY in SendCmnd()\tCmnd = " + Cmnd);
            return "<RESPONSE>TIMEOUT GETTING POLLREADY</RESPONSE>";
         }

         ApiBase.AvailableRAM();
         Single cpu = ApiBase.CurrentCpuUsage();

         Int32 Tout = Tout_mS;
         int ProcessorCount = System.Environment.ProcessorCount;
         if (ProcessorCount == 1)
         {
            Tout = Tout * 4;
         }
         else if (ProcessorCount == 2)
         {
            Tout = Tout * 2;
         }
         if (cpu > 90.0)
         {
            Tout = Tout * 2;
         }

         Byte[] Buff0 = new Byte[4096];
         Byte[] Buff1 = new Byte[65536];
         String Str = "";
         String ReturnXml = "";
         try
         {
            IPAddress oAddress = IPAddress.Parse(m_IP);
            m_Sock2 = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            m_Sock2.SendBufferSize = 4096;
            m_Sock2.SendTimeout = Tout;
            m_Sock2.ReceiveBufferSize = 65536;
            m_Sock2.ReceiveTimeout = Tout;

            m_Sock2.Connect(oAddress, m_Port2);
            Buff0 = Encoding.ASCII.GetBytes(Cmnd + "\r\n");
            if (m_Sock2.Send(Buff0, Buff0.Length, SocketFlags.None) != Buff0.Length)
            {
               throw new Exception("m_Sock.Send Failed");
            }

            Str = "";
            DateTime Time_out = DateTime.Now.AddMilliseconds((Double)Tout);
            Int32 tries = 1000;
            while (m_Sock2.Available < 6 && --tries != 0)
            {
               System.Threading.Thread.Sleep(1);
            }

            Str = "";
            m_Sock2.Receive(Buff1, 0, 6, SocketFlags.None);
            Str = Encoding.ASCII.GetString(Buff1, 0, 6);
            Int32 MsgSize = Convert.ToInt32(Str, 16);
            if (MsgSize == 0)
            {
               ReturnXml = "";
            }
            else
            {
               tries = 1000;
               while (m_Sock2.Available < 1 && --tries != 0)
               {
                  System.Threading.Thread.Sleep(1);
               }

               Str = "";
               int chunk = 0;
               int totalrecd = 0;
               do
               {
                  int recd = m_Sock2.Available;
                  if (recd > 65536) recd = 65536;
                  if (recd > 0)
                  {
                     int bytes = m_Sock2.Receive(Buff1, 0, recd, SocketFlags.None);
                     if (bytes > 0)
                     {
                        totalrecd += bytes;
                        Str += Encoding.GetEncoding(1252).GetString(Buff1, 0, bytes);
                        if (chunk++ > 0)
                        {
                           MWPevents.SendMWPnotfication(eNotifyEventId.eCmdResponseProgress, "MWPcmndSock.SendCmnd" + Cmnd + "SendCmnd", "MsgChunk " + chunk.ToString() + "   size=" + bytes.ToString());
                           System.Threading.Thread.Sleep(10);
                        }
                     }
                  }
                  if (DateTime.Now.Ticks >= Time_out.Ticks)
                  {
                     Str = "<XML>Response timeout sending " + Cmnd + " " + Tout.ToString() + " mS Response timeout sending " + Cmnd + "</XML>";
                     MWPevents.SendMWPexception("MWPcmndSock", "SendCmnd " + Cmnd, Str, "");
                     break;
                  }
               } while (totalrecd < MsgSize);

               ReturnXml = Str;
            }
            return ReturnXml;

         }
         catch (Exception ex)
         {
            String Title = Cmnd;
            int len = Cmnd.Length;
            if (len > 40) Title = Cmnd.Substring(0, 40);
            ApiBase.API_Logger(ex.Source, eLogLevel.info, Title + "\t" + Str);
            return "<EXCEPTION>" + ex.Message + "</EXCEPTION>";
         }
         finally
         {
            // Releases the second mutex, pairing with the WaitOne at the top of this method.
            m_CmndMutex2.ReleaseMutex();
            try { m_Sock2.Shutdown(SocketShutdown.Both); }
            catch { }
         }
      }

   }
}
