// Example of MWP_API as a front end uses it: launches the back-end stand-in through MWPapi,
// hand-shakes, sends a command on each port, prints the events, adds and lists a regex filter,
// prunes the logs and quits.
using System;
using System.IO;
using System.Threading;
using MWP_API;

class ExampleEvents : MWPevents
{
    public override void OnServerReady(object sender, TimeSpan ReadyTimeSpan) { Console.WriteLine("event: server ready after " + ReadyTimeSpan.TotalMilliseconds + " ms"); }
    public override void OnFetchEmail(object sender, FetchMailEventArgs e) { Console.WriteLine("event: fetched " + e.UID + " \"" + e.Subject + "\" from " + e.From); }
    public override void OnWashedEmail(object sender, WashedMailEventArgs e) { Console.WriteLine("event: washed " + e.UID); }
    public override void OnRegExEmail(object sender, RegExEventArgs e) { Console.WriteLine("event: regex filter hit " + e.UID); }
    public override void OnFetchDone(object sender, MWPfetchDoneEventArgs e) { Console.WriteLine("event: fetch done, " + e.EmailsFetched + " mails"); }
    public override void OnNotify(object sender, MWPnotifyEventArgs e) { Console.WriteLine("event: notify " + e.NotifyID + " " + e.Message); }
    public override void OnWatchDogTick(object sender, bool State) { Console.WriteLine("event: watchdog tick " + State); }
    public override void OnException(object sender, MWPexceptionEventArgs e) { Console.WriteLine("event: exception " + e.Message); }
}

static class Program
{
    static int Main()
    {
        string exeDir = AppDomain.CurrentDomain.BaseDirectory;
        string data = Path.Combine(Path.GetTempPath(), "MWPApiExample") + Path.DirectorySeparatorChar;
        string box = Path.Combine(data, "mail", "demo");
        Directory.CreateDirectory(box);
        File.WriteAllText(Path.Combine(box, "m1.eml"), "From: shop@example.com\r\nTo: me@example.com\r\nSubject: Special offer\r\n\r\nBuy now.\r\n");
        File.WriteAllText(Path.Combine(box, "m2.eml"), "From: friend@example.com\r\nTo: me@example.com\r\nSubject: Lunch\r\n\r\nNoon?\r\n");
        Directory.CreateDirectory(Path.Combine(data, "logs_01-01-2001"));

        var events = new ExampleEvents();
        var api = new MWPapi();
        int started = api.StartApi(exeDir, "MWPBackEnd", data, true, "127.0.0.1", 17011, 17012, 17013, 17014, 20);
        Console.WriteLine("StartApi: " + started + ", ready: " + MWPapi.IntenalServerReady);
        Console.WriteLine("port 1, LOGS PING: " + api.CmndSock.SendCmnd("LOGS PING "));
        Console.WriteLine("port 2, MWPCMND DBMETRICS: " + api.CmndSock.SendCmnd2("MWPCMND DBMETRICS ", 10000));

        var filters = new RegExFilters(api);
        filters.FetchAllFilters();
        filters.AddEditFilter(new RegExFilter("Offers", "OR", "subject,from", "offer", true), true);
        foreach (RegExFilter rx in filters.FetchAllFilters())
            Console.WriteLine("regex filter: " + rx.FilterName + " /" + rx.Expresion + "/ " + rx.BoolActionText() + " on " + string.Join(",", rx.Fields.ToArray()));

        Console.WriteLine("fetch: " + api.SendCommand("MWPCMND FETCH demo ", 10000));
        Thread.Sleep(2500);

        var logs = new MWPlogs(api);
        Console.WriteLine("log folders before prune: " + logs.GetLogFileMetrics().Count);
        Console.WriteLine("prune 30 days: " + logs.PruneLogs(30));
        Console.WriteLine("log folders after prune: " + logs.GetLogFileMetrics().Count);

        events.Shutdown();
        api.StopApi(10);
        Console.WriteLine("back end still running: " + MWPapp.ProcessRunning("MWPBackEnd"));
        return 0;
    }
}
