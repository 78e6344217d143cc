// MWP_API features through MWPapi as the front end joins it, then the error paths they rest on.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml;
using MWP_API;
using Xunit;

namespace MWPAPI.Tests
{
    public class LaunchTests
    {
        [Fact]
        public void LaunchHandshakeAndQuit()
        {
            var sink = new Sink();
            var api = new MWPapi();
            string data = Live.NewDataPath();
            try
            {
                Assert.Equal(1, Live.Start(api, data));
                Assert.True(MWPapi.IntenalServerReady);
                Assert.True(sink.Saw("ready"));
                Assert.True(MWPapp.ProcessRunning("MWPBackEnd"));
                api.StopApi(10);
                Assert.False(MWPapp.ProcessRunning("MWPBackEnd"));
                Assert.False(MWPapi.IntenalServerReady);
            }
            finally
            {
                sink.Shutdown();
                Live.Remove(data);
            }
        }

        [Fact]
        public void QuitReleasesTheEventPortAndEndsTheEventThreadAtOnce()
        {
            int port = Live.FreePort();
            var events = new MWPeventSock(null, "127.0.0.1", port, Live.FreePort(), null);
            Thread thread = (Thread)typeof(MWPeventSock).GetField("m_EventThread",
                System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null);
            Assert.True(SpinWait.SpinUntil(() => !PortFree(port), 10000));
            events.Shutdown();
            // StopApi gives the thread 250 ms to log its exit before the logger stops; the one-second
            // pause after a socket error must not run on Shutdown.
            Assert.True(thread.Join(600));
            // A later launch listens on the same port, so it must be free once the API has quit.
            Assert.True(PortFree(port));
        }

        [Fact]
        public void StopApiEndsTheLoggerThoughALineIsLoggedMeanwhile()
        {
            const System.Reflection.BindingFlags statics = System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static;
            MWPapi.API_Logger("test", eLogLevel.info, "before stop");
            var logger = (Thread)typeof(ApiBase).GetField("m_LogThread", statics).GetValue(null);
            var queue = (Mutex)typeof(ApiBase).GetField("m_LogThreadMutex", statics).GetValue(null);
            queue.WaitOne(); // the logger waits here, so it sees the stop flag only after the line below
            var stop = new Thread(() => new MWPapi().StopApi(1));
            stop.Start();
            Assert.True(SpinWait.SpinUntil(() => (bool)typeof(ApiBase).GetField("m_LoggerThreadStop", statics).GetValue(null), 5000));
            MWPapi.API_Logger("test", eLogLevel.info, "during stop");
            queue.ReleaseMutex();
            stop.Join();
            Assert.True(logger.Join(1000));
        }

        [Fact]
        public void EventsObjectIsMadeWhileManyEventsAreQueued()
        {
            for (int i = 0; i <= 10000; i++)
                MWPevents.PushEventStack("<EVENT><NAME>MWPQUEUED</NAME></EVENT>");
            Assert.True(MWPevents.EventStackCount > 10000);
            var sink = new Sink();
            sink.Shutdown();
        }

        // Whether a socket of this process or another still holds the loopback UDP port (Linux).
        private static bool PortFree(int port)
        {
            string local = string.Format("0100007F:{0:X4} ", port);
            return !File.ReadAllLines("/proc/net/udp").Any(l => l.Contains(local));
        }
    }

    public class BridgeTests
    {
        [Fact]
        public void CommandsAndEventsThroughTheBridge()
        {
            var sink = new Sink();
            var api = new MWPapi();
            string data = Live.NewDataPath();
            try
            {
                Assert.Equal(1, api.StartApi(new MWP_API.MWPBridgeDLL(data, 200), data, 5));
                Assert.Equal(Live.Ack, api.SendCommand("LOGS PING ", 1000));
                Assert.StartsWith("<REGEXLIST>", api.CmndSock.SendCmnd2("REGEX LIST ", 1000));
                api.SendCommand("MWPCMND FETCH demo ", 1000);
                Assert.True(sink.Saw("fetch m1 Special offer"));
                Assert.True(sink.Saw("tick"));
            }
            finally
            {
                api.SendCommand("MWPCMND QUIT ", 1000);
                api.StopApi(1);
                new MWPcmndSock(null, (MWP_API.MWPBridgeDLL)null);
                sink.Shutdown();
                Live.Remove(data);
            }
        }
    }

    public class RunningBackEndTests : IClassFixture<BackEnd>
    {
        private readonly BackEnd b;
        public RunningBackEndTests(BackEnd backEnd) { b = backEnd; Assert.Equal(1, b.Started); }

        private string Cmd(string c) { return b.Api.SendCommand(c, 5000); }

        [Fact]
        public void CommandOnEitherPort()
        {
            Assert.Equal(Live.Ack, Cmd("LOGS PING "));
            Assert.StartsWith("<REGEXLIST>", b.Api.CmndSock.SendCmnd2("REGEX LIST ", 5000));
            Assert.StartsWith("<EXCEPTION>", Cmd("NOSUCH COMMAND "));
        }

        [Fact]
        public void EventsReachTheHandlers()
        {
            Cmd("MWPCMND FETCH demo ");
            Assert.True(b.Sink.Saw("fetch m1 Special offer"));
            Assert.True(b.Sink.Saw("fetch m2 Tom & Jerry &lt;3"));
            Assert.True(b.Sink.Saw("fetchdone 2"));
            Assert.True(b.Sink.Saw("washdone 2"));
            Assert.True(b.Sink.Saw("notify eAccountWashStop"));
            Assert.Equal(0, MWPevents.FetchThreadCount);
            Cmd("MWPCMND DELETE demo m2 ");
            Assert.True(b.Sink.Saw("deleted m2"));
            Assert.True(b.Sink.Saw("deletedone 1"));
            Directory.CreateDirectory(b.Data + "outbox");
            File.WriteAllText(b.Data + "outbox/o1.eml", "From: me@example.com\r\nTo: you@example.com\r\nSubject: Hi\r\n\r\nHello\r\n");
            Cmd("MWPCMND SEND demo ");
            Assert.True(b.Sink.Saw("sent o1"));
            Assert.True(b.Sink.Saw("senddone 1"));
            Assert.StartsWith("<EXCEPTION>", Cmd("MWPCMND FETCH nobox "));
            Assert.True(b.Sink.Saw("exception No mailbox for account nobox"));
            Assert.True(b.Sink.Saw("tick"));
        }

        [Fact]
        public void RegexFilters()
        {
            var f = new RegExFilters(b.Api);
            f.FetchAllFilters();
            f.AddEditFilter(new RegExFilter("Offers", "OR", "subject,from", "offer", true), true);
            RegExFilter got = f.GetRegExIO("Offers");
            Assert.Equal("offer", got.Expresion);
            Assert.Equal(new[] { "subject", "from" }, got.Fields.ToArray());
            Assert.True(got.ExitOnHit);
            f.Groups.Add("G1");
            f.AddEditFilter(new RegExFilter("Big", "AND", "subject", "^B", false), false);
            f.SyncAllFilters();
            Assert.Equal(new[] { "Offers", "Big" }, new RegExFilters(b.Api).FetchAllFilters().Select(x => x.FilterName).ToArray());
            Assert.Contains("<GROUP>G1</GROUP>", b.Api.GetRegExList());
            f.DeleteFilter("Big", true);
            Assert.Equal(new[] { "Offers" }, new RegExFilters(b.Api).FetchAllFilters().Select(x => x.FilterName).ToArray());
            f.AddEditFilter(new RegExFilter("Offers", "OR", "subject", "deal", true), true);
            Assert.Equal("deal", new RegExFilters(b.Api).FetchAllFilters().Single().Expresion);
            f.DeleteFilter("Offers", true);
            f.AddEditFilter(new RegExFilter("Spär", "OR", "subject", "sale", true), true);
            f.AddEditFilter(new RegExFilter("Größe", "OR", "subject", "xl", true), true);
            Assert.Equal("xl", f.GetRegExIO("Größe").Expresion);
            f.AddEditFilter(new RegExFilter("Größe", "OR", "subject", "xxl|большой", true), true);
            f.DeleteFilter("Spär", true);
            Assert.Equal(new[] { "Größe:xxl|большой" }, new RegExFilters(b.Api).FetchAllFilters().Select(x => x.FilterName + ":" + x.Expresion).ToArray());
            f.TestFilters.Add(new RegExFilter("T1", "NOT", "to", "x", false));
            f.TestGroups.Add("TG");
            f.SyncTestFilter();
            string test = Cmd("REGEX TESTLIST ");
            Assert.Contains("<NAME>T1</NAME>", test);
            Assert.Contains("<GROUP>TG</GROUP>", test);
        }

        [Fact]
        public void RegexFilter_CallAfterAFailedOneDoesNotBlock()
        {
            var f = new RegExFilters(b.Api);
            // The back end answers an EXCEPTION for a filter it does not have, which holds no FILTER fields.
            Assert.ThrowsAny<Exception>(() => f.GetRegExIO("NoSuchFilter"));
            var other = new Thread(() => f.GetFilter("NoSuchFilter")) { IsBackground = true };
            other.Start();
            Assert.True(other.Join(5000));
        }

        [Fact]
        public void Logs()
        {
            Directory.CreateDirectory(b.Data + "logs_01-01-2001");
            var first = new MWPlogs(b.Api);
            MWPlogs.ResetCrashFlag();
            Assert.Equal(DateTime.Today, first.GetStoredCrashDate());
            Assert.False(new MWPlogs(b.Api).ItCrashed);
            var logs = new MWPlogs(b.Api);
            Assert.True(logs.ItCrashed);
            MWPlogs.Shutdown();
            Assert.False(File.Exists(b.Data + "mwpstart.dat"));
            Assert.Contains(logs.GetLogFileMetrics(), m => m.FolderInfo.Name == "logs_01-01-2001");
            Assert.Equal(Live.Ack, logs.PruneLogs(30));
            Assert.DoesNotContain(logs.GetLogFileMetrics(), m => m.FolderInfo.Name == "logs_01-01-2001");
            Assert.Equal("", logs.ManualLogPreview(5, "extra", "id"));
            Assert.Equal(Live.Ack, logs.SetupManualLogAccount("127.0.0.1", 25, false, false, "", "", "to@example.com", "me@example.com"));
            string apiLog = b.Data + "logs_" + DateTime.Now.ToString("MM-dd-yyyy") + "/MWPapi.log";
            b.Api.APIlog("Logs", eLogLevel.info, "preview");
            for (int i = 0; i < 100 && !File.Exists(apiLog); i++) Thread.Sleep(100); // the API logs on a background thread
            string preview = logs.ManualLogPreview(3, "extra text", "Support");
            Assert.Contains("extra text", preview);
            Assert.True(preview.Contains("MWPapi.log"), preview);
            Assert.True(logs.ManualSendLogLines());
            Assert.True(b.Sink.Saw("message Log lines queued for to@example.com"));
            Assert.Single(Directory.GetFiles(b.Data + "outbox", "log_manual_*.eml"));
            Assert.False(logs.ManualSendLogLines());
        }

        [Fact]
        public void Logger_GoesOnAfterALineItCannotWrite()
        {
            string dir = b.Data + "logs_" + DateTime.Now.ToString("MM-dd-yyyy") + "/";
            Directory.CreateDirectory(dir);
            // Another handle holds the log file open, so the line for it cannot be written.
            using (new FileStream(dir + "Held.log", FileMode.Create, FileAccess.ReadWrite, FileShare.None))
            {
                MWPapi.API_Logger("test", eLogLevel.info, "held", "Held");
                MWPapi.API_Logger("test", eLogLevel.info, "after", "After");
                Assert.True(SpinWait.SpinUntil(() => File.Exists(dir + "After.log"), 5000));
            }
        }

        [Fact]
        public void SettingsAndCpu()
        {
            string knobs = "<BayesianKnobs><Threshold>0.9</Threshold></BayesianKnobs>";
            File.WriteAllText(b.Data + "BayesianKnobs.Xml", knobs);
            File.WriteAllText(b.Data + "AutoLogAccount.txt", "LOGS AUTOACCOUNT 127.0.0.1 25 0 X X to@example.com me@example.com 0 ");
            b.Api.App.PersistSettings();
            Assert.Equal(knobs, Cmd("SETTINGS GET BayesianKnobs "));
            Assert.StartsWith("<EXCEPTION>", Cmd("SETTINGS GET RBLknobs "));
            Assert.StartsWith("x", Cmd("LOGS AUTOPREV 1 eA== 0 eA== m "));
            string log = b.Data + "logs_" + DateTime.Now.ToString("MM-dd-yyyy") + "/MWPapp.log";
            for (int i = 0; i < 50 && !File.ReadAllText(log).Contains("CURRENTCPU "); i++) Thread.Sleep(100);
            Assert.Contains("CURRENTCPU ", File.ReadAllText(log));
        }

        [Fact]
        public void DatabaseMetricsAndEmailTexts()
        {
            File.WriteAllText(b.Data + "friends.txt", "a@example.com\nb@example.com\n");
            var doc = new XmlDocument();
            doc.LoadXml(b.Api.CmndSock.SendCmnd2("MWPCMND DBMETRICS ", 5000));
            var metrics = new MWPdatabaseMetrics(doc);
            Assert.Equal(2, metrics.m_FriendsCount);
            Assert.False(metrics.UpdateRequired);
            File.WriteAllText(b.Data + "dbversion.dat", "0");
            doc.LoadXml(b.Api.CmndSock.SendCmnd2("MWPCMND DBMETRICS ", 5000));
            Assert.True(new MWPdatabaseMetrics(doc).UpdateRequired);

            Func<string, string> b64 = s => Convert.ToBase64String(Encoding.UTF8.GetBytes(s));
            string lang = b.Data + "Language.xml";
            File.WriteAllText(lang, "<Language><TellAFriend><Message><Subject><Template>" + b64("Try it") + "</Template></Subject><Body><Template>"
                + b64("From [FROM] to [TO]: [SUBJECT]") + "</Template></Body></Message></TellAFriend></Language>");
            string subject = "", body = "";
            var emails = new MWPemails();
            emails.GetTellFriend(lang, ref subject, ref body);
            Assert.Equal("Try it", subject);
            Assert.Equal("From me to you: Try it", emails.BuildMessageForSendMailList("me", "you", subject, "", "", body));
            Assert.Throws<Exception>(() => emails.BuildMessageForSendMailList("", "you", subject, "", "", body));
        }

        [Fact]
        public void Handshake_ExceptionReplyRetriesThenFails()
        {
            Assert.Equal(-1, b.Api.App.DoHandshake(1, new string('z', 40)));
            Assert.True(b.Sink.Saw("exception MWPapp failed to respond"));
        }

        [Fact]
        public void Command_TimesOutOnAStalledReply()
        {
            var server = new TcpListener(IPAddress.Loopback, 0);
            server.Start();
            int port = ((IPEndPoint)server.LocalEndpoint).Port;
            var stall = new Thread(() =>
            {
                using (TcpClient c = server.AcceptTcpClient())
                {
                    byte[] part = Encoding.ASCII.GetBytes("000010<RES");
                    c.GetStream().Write(part, 0, part.Length);
                    Thread.Sleep(1500);
                }
            });
            stall.Start();
            string reply = new MWPcmndSock(b.Api, "127.0.0.1", port, port).SendCmnd("LOGS PING ", 300);
            Assert.StartsWith("<XML>Response timeout sending LOGS PING", reply);
            Assert.True(b.Sink.Saw("exception <XML>Response timeout"));
            stall.Join();
            server.Stop();
        }

        [Fact]
        public void Event_WithEmptyUidIsReportedNotRaised()
        {
            MWPevents.PushEventStack("<EVENT><NAME>MWPFETCHMAIL</NAME><MWPFETCHMAIL><UID></UID><ACCOUNT_TEXT>d</ACCOUNT_TEXT><ACCOUNT>d</ACCOUNT>"
                + "<DATE /><FROM /><TO /><SUBJECT>empty uid</SUBJECT><SIZE>1</SIZE><USER>d</USER></MWPFETCHMAIL></EVENT>");
            Assert.True(b.Sink.Saw("exception Empty UID in TriggerOnFetchEmail"));
            Assert.False(b.Sink.Saw("fetch  empty uid", 200));
        }

        [Fact]
        public void Event_WithControlCharIsRaisedWithoutIt()
        {
            MWPevents.PushEventStack("<EVENT><NAME>MWPMESSAGE</NAME><MWPMESSAGE><SOURCE>s</SOURCE><MESSAGE>bell\x11ring</MESSAGE><AID /></MWPMESSAGE></EVENT>");
            Assert.True(b.Sink.Saw("message bellring"));
        }

        [Fact]
        public void Event_AfterABadOneIsStillRaised()
        {
            MWPevents.PushEventStack("<EVENT><NAME>MWPMESSAGE</NAME>");
            MWPevents.PushEventStack("<EVENT><MWPMESSAGE><SOURCE>s</SOURCE><MESSAGE>no name</MESSAGE><AID /></MWPMESSAGE></EVENT>");
            MWPevents.PushEventStack("<EVENT><NAME>MWPNOTIFY</NAME><MWPNOTIFY><NOTIFYID>x</NOTIFYID><ADDMSG>m</ADDMSG><AID>a</AID></MWPNOTIFY></EVENT>");
            MWPevents.PushEventStack("<EVENT><NAME>MWPMESSAGE</NAME><MWPMESSAGE><SOURCE>s</SOURCE><MESSAGE>after bad</MESSAGE><AID /></MWPMESSAGE></EVENT>");
            Assert.True(b.Sink.Saw("message after bad"));
        }
    }
}
