/*
 * Receives event messages for the API and queues them as XML on the MWPevents stack. They arrive
 * either from a bridge DLL callback or from a loopback UDP socket. With the bridge constructor,
 * the DLL calls DoCallback for each event. With the IP/port constructor, a highest-priority thread
 * runs EventThreadProc: it binds a listener on the event port, connects a sender to the handshake
 * port, pulls an XML payload out of each datagram, tags it with an ORDINAL element and replies
 * with an ACK carrying CPU usage figures. The socket and thread fields are static and shared by
 * every instance, and Shutdown ends the thread through a volatile stop flag plus closing the
 * listener.
 */
namespace MWP_API
{             
    using System;
    using System.Text;
    using System.Net;
    using System.Net.Sockets;
    using System.Threading;

    public class MWPeventSock
    {
        //-------------------------------------
        // externals
        const int TXbuf = 4096;
        const int RXbuf = 65536;
        const int cTout = 10000;

        //internals
        private static System.Threading.Thread m_EventThread;
        private static MWPcmndSock m_CmndSock;
        private static MWPBridgeDLL m_bridgeDll;
        private MWPapi m_MWPapi;

        //-------------------------------------
        // file scope

        private volatile bool m_EventsStop;
        private string m_IP = string.Empty;
        private int m_EventPort = 7008;
        private int m_HandShakePort = 7009;

        //------------------------------------------------------------
        // class constructors/destructors
        //------------------------------------------------------------
        public MWPeventSock()
        { }
        //------------------------------------------------------------
        // MWPeventSock(MWPapi mwpapi, MWPBridgeDLL bridgeDll, MWPcmndSock CmndSock)
        //------------------------------------------------------------
        public MWPeventSock(MWPapi mwpapi, MWPBridgeDLL bridgeDll,MWPcmndSock CmndSock)
        {
            try
            {
                m_MWPapi = mwpapi;
                m_bridgeDll = bridgeDll;
                m_CmndSock = CmndSock;
                // Registers DoCallback with the DLL, so events reach the stack through that
                // delegate; this constructor starts no receive thread.
                m_bridgeDll.SetCallbackDelegate(DoCallback);
                ApiBase.API_Logger("EventThreadProc", eLogLevel.info, "EVENT THREAD STARTED OK");
            }
            catch (Exception ex)
            {
                ApiBase.API_Logger("EventThreadProc", eLogLevel.error, "EVENT THREAD INIT ERROR " + ex.Message);
            }
        }

        /// <summary>
        /// Runs on whatever thread the DLL invokes the delegate from, and touches only static
        /// state.
        /// </summary>
        private static void DoCallback(string pchString)
        {
            Console.WriteLine("External [managed] callback! :: " + pchString);

            System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
            // A null resolver stops the parser from fetching external DTDs or entities.
            doc.XmlResolver = null;
            // There is no try block here, so malformed text throws out of the method before
            // anything is pushed.
            doc.LoadXml(pchString);

            System.Xml.XmlElement ordinalXml = doc.CreateElement("ORDINAL");
            doc.DocumentElement.AppendChild(ordinalXml);
            // The ordinal is MWPevents.EventStackCount read before the push; e.g. with 3 entries
            // already counted the element holds 3.
            ordinalXml.InnerXml = MWPevents.EventStackCount.ToString();

            MWPevents.PushEventStack(doc.OuterXml);



        }


        //------------------------------------------------------------
        // MWPeventSock(MWPapi mwpapi, string IP, int EventPort, int HandShakePort, MWPcmndSock CmndSock)
        //------------------------------------------------------------
        public MWPeventSock(MWPapi mwpapi, string IP, int EventPort, int HandShakePort, MWPcmndSock CmndSock)
        {
            try
            {
                m_MWPapi = mwpapi;
                m_IP = IP;
                m_EventPort = EventPort;
                m_HandShakePort = HandShakePort;
                m_CmndSock = CmndSock;

                // Must be false before the thread starts, since its loop runs only while the flag
                // is false.
                m_EventsStop = false;

                // start the event receiving thread...
                m_EventThread = new Thread(new ThreadStart(EventThreadProc));
                m_EventThread.Priority = ThreadPriority.Highest;
                m_EventThread.Start();
                ApiBase.API_Logger("EventThreadProc", eLogLevel.info, "EVENT THREAD STARTED OK");
            }
            catch (Exception ex)
            {
                ApiBase.API_Logger("EventThreadProc", eLogLevel.error, "EVENT THREAD INIT ERROR " + ex.Message);
            }
        }
        //------------------------------------------------------------
        // EventThreadProc()
        //------------------------------------------------------------
        private void EventThreadProc()
        {
            byte[] SendBytes = new byte[TXbuf];
            byte[] RcvBytes = new byte[RXbuf];
            string whatWeGot = "";
            int readBytes = 0;
            System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
            doc.XmlResolver = null;
            int s_idx = -1;
            int e_idx = -1;
            // State 10 means the sockets must be (re)created and state 20 means receiving. Any
            // exception sets it back to 10.
            int udp_state = 10;

            ApiBase.API_Logger("EventThreadProc", eLogLevel.info, "EVENT THREAD BEGIN");

            // m_EventsStop, we run until this flag it set...
            while (m_EventsStop == false)
            {
                try
                {
                    System.Xml.XmlElement ordinalXml = null;

                    // setup the connection...
                    if (udp_state == 10)
                    {
                        ApiBase.API_Logger("EventThreadProc", eLogLevel.info, "SETUP EVENT TRANSPORT");
                         ListenEP = new IPEndPoint(IPAddress.Loopback, m_EventPort);
                        ApiBase.API_Logger("EventThreadProc", eLogLevel.info, "EVENT PORT Listen(" + ListenEP.Address.ToString() + ", " + ListenEP.Port.ToString() + ") OK");
                        Listener = new UdpClient(ListenEP);

                        Sender = new UdpClient("127.0.0.1", m_HandShakePort);
                        SenderEP = new IPEndPoint(IPAddress.Loopback, m_HandShakePort);

                        ApiBase.API_Logger("EventThreadProc", eLogLevel.info, "EVENT PORT handshake(" + SenderEP.Address.ToString() + ", " + SenderEP.Port.ToString() + ") OK");
                        Sender.Connect(SenderEP);

                        ApiBase.API_Logger("EventThreadProc", eLogLevel.info, "EVENT TRANSPORT ACTIVE");
                        // Advances to receiving only if Shutdown did not set the flag while setup
                        // was running.
                        if (m_EventsStop == false)
                        { udp_state = 20; }
                    }

                    // receive event data...
                    if (udp_state == 20)
                    {
                        // Blocks until a datagram arrives or Shutdown closes the Listener.
                        RcvBytes = Listener.Receive(ref ListenEP);
                        readBytes = RcvBytes.Length;
                        string sReturn = Encoding.ASCII.GetString(RcvBytes, 0, readBytes);

                        // Reset for each datagram; the scan then records the position of the first
                        // 0x02 byte and the first 0x03 byte.
                        s_idx = -1;
                        e_idx = -1;
                        for (int x = 0; x < readBytes; x++)
                        {
                            if (RcvBytes[x] == 0x02 && s_idx == -1)
                            { s_idx = x; }
                            if (RcvBytes[x] == 0x03 && e_idx == -1)
                            { e_idx = x; }
                        }
                        // A payload is taken only when a 0x02 byte was found and the 0x03 byte
                        // sits at index 2 or later. Otherwise the datagram is dropped and no ACK
                        // is sent.
                        if (s_idx > -1 && e_idx > 1)
                        {
                            // Decodes with code page 1252 the bytes from s_idx+7 through e_idx-1,
                            // a length of e_idx-s_idx-7. E.g. s_idx 0 and e_idx 40 give start 7
                            // and 33 bytes, indexes 7 to 39. A range that does not fit throws into
                            // the catch below.
                            whatWeGot = System.Text.Encoding.GetEncoding(1252).GetString(RcvBytes,
                                                s_idx + 7, e_idx - 1 - (s_idx + 6));

                            // The same document is reused for every datagram; LoadXml replaces its
                            // previous contents.
                            doc.LoadXml(whatWeGot);
                            ordinalXml = doc.CreateElement("ORDINAL");
                            doc.DocumentElement.AppendChild(ordinalXml);
                            ordinalXml.InnerXml = MWPevents.EventStackCount.ToString();

                            MWPevents.PushEventStack(doc.OuterXml);


                            float targetUsage = ApiBase.TargetCpuUsage();
                            float currentUsage = ApiBase.CurrentCpuUsage();

                            // The int casts truncate, so a current usage of 37.9 and a target of
                            // 50.0 produce "ACK 37 50 \r\n". The ACK goes over the connected
                            // sender to the handshake port.
                            string sAck = String.Format("ACK {0} {1} \r\n", (int)currentUsage, (int)targetUsage);
                            SendBytes = Encoding.ASCII.GetBytes(sAck);

                            // send an ACK back to server...
                            Sender.Send(SendBytes, SendBytes.Length);

                            s_idx = -1;
                            e_idx = -1;
                        }
                    }
                }
                catch (Exception listenError)
                {
                    // Any failure in setup, receive, parse or send drops both sockets, and the
                    // next pass rebuilds them.
                    udp_state = 10;
                    if(Sender != null)
                    {
                        Sender.Close();
                    }
                    if (Listener != null)
                    {
                        Listener.Close();
                    }
                    // Shutdown closed the Listener under Receive: the loop ends at once, so the
                    // thread logs its exit before StopApi stops the logger.
                    if (m_EventsStop)
                    {
                        continue;
                    }
                    // The one-second pause means a setup that keeps failing retries and logs about
                    // once a second instead of spinning.
                    System.Threading.Thread.Sleep(1000);
                    ApiBase.API_Logger("EventThreadProc", eLogLevel.error, listenError.Message);
                }
            }

            try
            {
                ApiBase.API_Logger("MWPeventSock.Shutdown", eLogLevel.info, "CLOSE EVENT SOCKET " + m_EventPort.ToString());
                // Reached only after the stop flag ends the loop. Errors from closing are logged
                // at info level rather than rethrown.
                Listener.Close();
                ApiBase.API_Logger("MWPeventSock.Shutdown", eLogLevel.info, "CLOSE HANDSHAKE SOCKET " + m_HandShakePort.ToString());
                Sender.Close();

                // give the receivethread a chance to finish...
                Thread.Sleep(100);
            }
            catch (Exception listensockError)
            {
                ApiBase.API_Logger("MWPeventSock", eLogLevel.info, "Shutdown close sockets error " + listensockError.Message);
            }

            ApiBase.API_Logger("EventThreadProc", eLogLevel.info, "EVENT THREAD EXIT");
        }

        //-------------------------------------
        // public methods::
        //-------------------------------------
        public void Shutdown()
        {
            // Sets the flag and closes the listener so a blocked Receive returns. The thread closes
            // its remaining sockets when it next checks the loop condition.
            m_EventsStop = true;
            // Reads the shared static field once, so the null check and Close act on the same
            // object even if the thread replaces Listener meanwhile.
            UdpClient listener = Listener;
            if (listener != null)
            {
                listener.Close();
            }
        }

        internal class UdpState
        {
            public UdpClient u;
            public IPEndPoint e;

            public UdpState()
            { }
        }

        /// <summary>
        /// These four are static, so all instances share them, and each setup pass of the event
        /// thread overwrites them.
        /// </summary>
        private static UdpClient Listener;
        private static IPEndPoint ListenEP;
        private static UdpClient Sender;
        private static IPEndPoint SenderEP;

    }
}
