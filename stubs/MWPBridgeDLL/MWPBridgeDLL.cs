// Stand-in for the MWPBridgeDLL component: the in-process bridge between MWP_API and the back-end
// app (the real component can't be had here). MWPevents.cs imports its namespace; MWPcmndSock and
// MWPeventSock take its type MWP_API.MWPBridgeDLL. Commands go to the back-end stand-in's own
// command handling (MWPBackEnd.BackEndCore) in this process, and its events come back as XML
// through the callback.
namespace MWPBridgeDLL
{
    /// <summary>Receives one event as bare XML.</summary>
    public delegate void EventCallback(string Xml);
}

namespace MWP_API
{
    using MWPBackEnd;

    public class MWPBridgeDLL
    {
        private readonly BackEndCore m_Core;
        private global::MWPBridgeDLL.EventCallback m_Callback;

        /// <summary>DataPath ends with a directory separator; a watchdog tick goes out every WatchdogMs.</summary>
        public MWPBridgeDLL(string DataPath, int WatchdogMs)
        {
            m_Core = new BackEndCore(DataPath);
            m_Core.EventOut = delegate (string xml)
            {
                global::MWPBridgeDLL.EventCallback cb = m_Callback;
                if (cb != null) cb(xml);
            };
            m_Core.StartWatchdog(WatchdogMs);
        }

        public string SendCommand(string Cmnd)
        {
            return m_Core.Handle(Cmnd);
        }

        public void SetCallbackDelegate(global::MWPBridgeDLL.EventCallback Callback)
        {
            m_Callback = Callback;
        }
    }
}
