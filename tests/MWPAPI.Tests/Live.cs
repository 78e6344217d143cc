// Test helpers: an event sink as the front end subclasses MWPevents, and the start of MWPapi on the
// back-end stand-in (copied beside the tests) with free ports and a fresh data folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using MWP_API;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MWPAPI.Tests
{
    public sealed class Sink : MWPevents
    {
        private readonly List<string> m_Seen = new List<string>();

        private void Add(string s) { lock (m_Seen) m_Seen.Add(s); }
        public override void OnServerReady(object sender, TimeSpan t) { Add("ready"); }
        public override void OnFetchEmail(object sender, FetchMailEventArgs e) { Add("fetch " + e.UID + " " + e.Subject); }
        public override void OnWashedEmail(object sender, WashedMailEventArgs e) { Add("washed " + e.UID); }
        public override void OnRegExEmail(object sender, RegExEventArgs e) { Add("regex " + e.UID); }
        public override void OnDeleteEmail(object sender, DeleteMailEventArgs e) { Add("deleted " + e.UID); }
        public override void OnSentEmail(object sender, MWPsentMailEventArgs e) { Add("sent " + e.UID); }
        public override void OnFetchDone(object sender, MWPfetchDoneEventArgs e) { Add("fetchdone " + e.EmailsFetched); }
        public override void OnWashDone(object sender, MWPwashDoneEventArgs e) { Add("washdone " + e.EmailsWashed); }
        public override void OnDeleteDone(object sender, MWPdeleteDoneEventArgs e) { Add("deletedone " + e.EmailsDeleted); }
        public override void OnSendDone(object sender, MWPsendDoneEventArgs e) { Add("senddone " + e.EmailsSent); }
        public override void OnException(object sender, MWPexceptionEventArgs e) { Add("exception " + e.Message); }
        public override void OnMessage(object sender, MWPmessageEventArgs e) { Add("message " + e.Message); }
        public override void OnNotify(object sender, MWPnotifyEventArgs e) { Add("notify " + e.NotifyID); }
        public override void OnWatchDogTick(object sender, bool State) { Add("tick"); }

        public bool Saw(string prefix, int ms = 5000)
        {
            for (DateTime end = DateTime.Now.AddMilliseconds(ms); DateTime.Now < end; Thread.Sleep(20))
                lock (m_Seen) if (m_Seen.Any(s => s.StartsWith(prefix))) return true;
            return false;
        }
    }

    public static class Live
    {
        public const string Ack = "<RESPONSE>ACK</RESPONSE>";

        public static string NewDataPath()
        {
            string data = Path.Combine(Path.GetTempPath(), "mwpapi-tests", Guid.NewGuid().ToString("N")) + "/";
            Directory.CreateDirectory(Path.Combine(data, "mail", "demo"));
            File.WriteAllText(Path.Combine(data, "mail", "demo", "m1.eml"), "From: shop@example.com\r\nTo: me@example.com\r\nSubject: Special offer\r\n\r\nBuy.\r\n");
            File.WriteAllText(Path.Combine(data, "mail", "demo", "m2.eml"), "From: a@example.com\r\nTo: me@example.com\r\nSubject: Tom & Jerry &lt;3\r\n\r\nNoon?\r\n");
            return data;
        }

        public static void Remove(string data)
        {
            // Removed when the test run ends: the API's logger thread may still write there.
            AppDomain.CurrentDomain.ProcessExit += (s, e) => { try { Directory.Delete(data, true); } catch (IOException) { } };
        }

        public static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        public static int Start(MWPapi api, string data)
        {
            return api.StartApi(AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/') + "/", "MWPBackEnd", data, true, "127.0.0.1",
                FreePort(), FreePort(), FreePort(), FreePort(), 20);
        }
    }

    /// <summary>One back end for the tests of a class: started first, quit last.</summary>
    public sealed class BackEnd : IDisposable
    {
        public readonly Sink Sink = new Sink();
        public readonly MWPapi Api = new MWPapi();
        public readonly string Data = Live.NewDataPath();
        public readonly int Started;

        public BackEnd() { Started = Live.Start(Api, Data); }

        public void Dispose()
        {
            Api.StopApi(10);
            Sink.Shutdown();
            Live.Remove(Data);
        }
    }
}
