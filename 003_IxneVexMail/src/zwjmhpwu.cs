/*
 * Sends mail operations as requests and parses the replies. Most synchronous methods call zrrnuueb
 * and zrrnuuec, build a request from zjqgccvo with zwjmhpwy or zwjmhpwv, and pass it to
 * zjqgccvp.zuuhwrcl. They then hand zjqgccvp.zuuhwrcp() to a zwjmhpwz or zwjmhpww parser, which
 * may take the MailInfo or fields by ref. Several folder and message methods throw, saying EWS
 * does not support them. zssihxky waits in slices: zrrnuuef opens each wait, zrrnuuee polls it and
 * zrrnuueg closes it, and these three share zjqgccvw and zjqgccvx.
 */
using System;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using IxneVexMail;

internal partial class zwjmhpwu : zwjmhpxt {

    /// <summary>
    /// Sends info and categories in one request, then passes both by ref to zrlxghxn together with
    /// the reply.
    /// </summary>
    public void zssihxkm(IxneVexMail.MailInfo info, IxneVexMail.CategoryCollection categories)
    {
        // Every request-sending method here calls these two, in this order, before building its
        // request.
        zrrnuueb();
        zrrnuuec();
        zjqgccvp.zuuhwrcl(zwjmhpwy.zwjgsmty(zjqgccvo, info, categories));
        zwjmhpwz.zrlxghxn(zjqgccvp.zuuhwrcp(), ref categories, ref info);
    }

    public void zssihxkn(IxneVexMail.MailInfo info, string flag)
    {
        zrrnuueb();
        zrrnuuec();
        string text = flag;
        // A null or empty flag is sent unchanged.
        if (!string.IsNullOrEmpty(text))
        {
            // Only the first character is upper-cased, so "flagged" becomes "Flagged", while
            // "Flagged" or "1abc" stay as they are.
            if (char.IsLower(text[0]))
            {
                char c = char.ToUpper(text[0]);
                text = string.Concat(new ReadOnlySpan<char>(in c), (ReadOnlySpan<char>)text.Substring(1));
            }
        }
        zjqgccvp.zuuhwrcl(zwjmhpwy.zwjgsmtx(zjqgccvo, info, text));
        zwjmhpwz.zrlxghxp(zjqgccvp.zuuhwrcp(), ref info);
        // This is set only after the reply has been parsed, so a throwing parser leaves
        // FollowUpFlag untouched; the stored value is the possibly capitalized text.
        info.FollowUpFlag = text;
    }

    public string zssihxko(IxneVexMail.MailInfo info)
    {
        zrrnuueb();
        zrrnuuec();
        zjqgccvp.zuuhwrcl(zwjmhpwy.zwjgsmtz(zjqgccvo, info));
        // The returned string comes from zrlxghxq, which also gets info by ref.
        return zwjmhpwz.zrlxghxq(zjqgccvp.zuuhwrcp(), ref info);
    }

    public void zssihxkp(IxneVexMail.MailInfo info)
    {
        zrrnuueb();
        zrrnuuec();
        zjqgccvp.zuuhwrcl(zwjmhpwy.zwjgsmtw(zjqgccvo, info));
        // zrlxghxm sees only the reply, not info.
        zwjmhpwz.zrlxghxm(zjqgccvp.zuuhwrcp());
    }

    public void zssihxkq(IxneVexMail.MailInfo info)
    {
        // Unsupported operations throw a plain Exception instead of NotSupportedException, so
        // callers catching by type must catch Exception.
        throw new Exception("EWS protocol doesn't support this method!");
    }

    public void zssihxkr(IxneVexMail.MailInfo info, string name)
    {
        throw new Exception("EWS protocol doesn't support this method!");
    }

    public void zssihxks(IxneVexMail.Imap4Folder folder)
    {
        throw new Exception("EWS protocol doesn't support this method!");
    }

    public void zssihxkt(IxneVexMail.Imap4Folder folder)
    {
        throw new Exception("EWS protocol doesn't support this method!");
    }

    public IxneVexMail.MailInfo[] zssihxku(string name)
    {
        throw new Exception("EWS protocol doesn't support this method!");
    }

    public string zssihxkv(string name)
    {
        throw new Exception("EWS protocol doesn't support this method!");
    }

    public string zssihxkw(IxneVexMail.Imap4Folder folder)
    {
        throw new Exception("EWS protocol doesn't support this method!");
    }

    public IxneVexMail.MailInfo[] zssihxkx(IxneVexMail.GetMailInfosParamType param)
    {
        // Takes the infos from zssihxkd, then fills each one's Envelope from the bytes zssihxkc
        // returns for it; an empty array is returned as is.
        IxneVexMail.MailInfo[] infos = zssihxkd(param);
        for (int i = 0; i < infos.Length; i++)
        {
            IxneVexMail.MailInfo mailInfo = infos[i];
            byte[] array = zssihxkc(mailInfo);
            // Decodes the whole byte array as UTF-8.
            mailInfo.Envelope = Encoding.UTF8.GetString(array, 0, array.Length);
        }
        return infos;
    }

    public bool zssihxky(int seconds)
    {
        // The wait is cut into slices of at most 60 seconds, for example 150 gives 60, 60, then
        // 30. It returns true as soon as one slice reports true, and returns false at once for
        // zero or negative input.
        int remaining = seconds;
        int slice = 60;
        while (remaining > 0)
        {
            int wait = remaining <= slice ? remaining : slice;
            if (zrrnuued(wait))
                return true;
            remaining -= wait;
        }
        return false;
    }

    private bool zrrnuued(int seconds)
    {
        // zrrnuuef must run first: it sets zjqgccvw and zjqgccvx, which zrrnuuee and zrrnuueg
        // read.
        zrrnuuef(seconds);
        bool flag = false;
        bool flag2 = false;
        DateTime dateTime3 = DateTime.Now;
        // The deadline is fixed before the loop.
        DateTime dateTime = dateTime3.AddSeconds(seconds);
        dateTime3 = DateTime.Now;
        // Setting the next poll time 30 seconds in the past makes the first iteration poll at
        // once.
        DateTime dateTime2 = dateTime3.AddSeconds(-30.0);
        while (!flag && !flag2)
        {
            if (DateTime.Now > dateTime2)
            {
                flag = zrrnuuee();
                dateTime3 = DateTime.Now;
                // After that, zrrnuuee is called at most once every three seconds.
                dateTime2 = dateTime3.AddSeconds(3.0);
            }
            zjqgccvq.zqajbycq();
            // zjqgccvq.zqajbycq runs on each pass of about 100 ms, between polls too.
            Thread.Sleep(100);
            flag2 = DateTime.Now >= dateTime;
        }
        // The wait is closed whether the loop ended on a poll result or on the deadline.
        zrrnuueg();
        return flag;
    }

    private bool zrrnuuee()
    {
        zrrnuueb();
        zrrnuuec();
        zjqgccvp.zuuhwrcl(zwjmhpwv.zagywjor(zjqgccvo, zjqgccvw, zjqgccvx));
        // zrrnuuee returns the parser's result and may update zjqgccvx through the ref.
        return zwjmhpww.ztobrnbj(zjqgccvp.zuuhwrcp(), ref zjqgccvx);
    }

    private void zrrnuuef(int seconds)
    {
        zrrnuueb();
        zrrnuuec();
        // The number passed is the whole minutes plus 5: 60 seconds gives 6 and 30 seconds gives
        // 5.
        zjqgccvp.zuuhwrcl(zwjmhpwv.zagywjot(zjqgccvo, zjqgccvs, seconds / 60 + 5));
        zwjmhpww.ztobrnbl(zjqgccvp.zuuhwrcp(), ref zjqgccvw, ref zjqgccvx);
    }

    private void zrrnuueg()
    {
        zrrnuueb();
        zrrnuuec();
        zjqgccvp.zuuhwrcl(zwjmhpwv.zagywjos(zjqgccvo, zjqgccvw));
        zwjmhpww.ztobrnbk(zjqgccvp.zuuhwrcp());
    }

    [AsyncStateMachine(typeof(zxcjhymx))]
    public Task zssihxkz(MailServer server)
    {
        // Each Task method copies this and its arguments into a state machine and sets its state
        // to -1, meaning not started. Start then runs it on the calling thread until its first
        // await, and the builder's Task is returned.
        zxcjhymx zxcjhymx2 = default(zxcjhymx);
        zxcjhymx2.zrasbfdl = AsyncTaskMethodBuilder.Create();
        zxcjhymx2.zrasbfdm = this;
        zxcjhymx2.zrasbfdn = server;
        zxcjhymx2.zrasbfdk = -1;
        zxcjhymx2.zrasbfdl.Start<zxcjhymx>(ref zxcjhymx2);
        return zxcjhymx2.zrasbfdl.Task;
    }

    [AsyncStateMachine(typeof(zxcjhynh))]
    public Task<Imap4Folder[]> zssihxla()
    {
        zxcjhynh zxcjhynh2 = default(zxcjhynh);
        zxcjhynh2.zgrvrhqn = AsyncTaskMethodBuilder<Imap4Folder[]>.Create();
        zxcjhynh2.zgrvrhqo = this;
        zxcjhynh2.zgrvrhqm = -1;
        zxcjhynh2.zgrvrhqn.Start<zxcjhynh>(ref zxcjhynh2);
        return zxcjhynh2.zgrvrhqn.Task;
    }

    [AsyncStateMachine(typeof(zxcjhyng))]
    public Task<Imap4Folder[]> zssihxlb()
    {
        zxcjhyng zxcjhyng2 = default(zxcjhyng);
        zxcjhyng2.zyhtvdwy = AsyncTaskMethodBuilder<Imap4Folder[]>.Create();
        zxcjhyng2.zyhtvdwz = this;
        zxcjhyng2.zyhtvdwx = -1;
        zxcjhyng2.zyhtvdwy.Start<zxcjhyng>(ref zxcjhyng2);
        return zxcjhyng2.zyhtvdwy.Task;
    }

    [AsyncStateMachine(typeof(zxcjhymz))]
    public Task<Imap4Folder> zssihxlc(Imap4Folder folder, string name)
    {
        zxcjhymz zxcjhymz2 = default(zxcjhymz);
        zxcjhymz2.zfvhhcus = AsyncTaskMethodBuilder<Imap4Folder>.Create();
        zxcjhymz2.zfvhhcut = this;
        zxcjhymz2.zfvhhcuu = folder;
        zxcjhymz2.zfvhhcuv = name;
        zxcjhymz2.zfvhhcur = -1;
        zxcjhymz2.zfvhhcus.Start<zxcjhymz>(ref zxcjhymz2);
        return zxcjhymz2.zfvhhcus.Task;
    }

    [AsyncStateMachine(typeof(zxcjhynb))]
    public Task zssihxld(Imap4Folder folder)
    {
        zxcjhynb zxcjhynb2 = default(zxcjhynb);
        zxcjhynb2.zbqqlpsc = AsyncTaskMethodBuilder.Create();
        zxcjhynb2.zbqqlpsd = this;
        zxcjhynb2.zbqqlpsb = -1;
        zxcjhynb2.zbqqlpse = folder;
        zxcjhynb2.zbqqlpsc.Start<zxcjhynb>(ref zxcjhynb2);
        return zxcjhynb2.zbqqlpsc.Task;
    }

    [AsyncStateMachine(typeof(zxcjhynd))]
    public Task<bool> zssihxle(Imap4Folder folder)
    {
        zxcjhynd zxcjhynd2 = default(zxcjhynd);
        zxcjhynd2.zxcxwoay = AsyncTaskMethodBuilder<bool>.Create();
        zxcjhynd2.zxcxwoaz = this;
        zxcjhynd2.zxcxwoax = -1;
        zxcjhynd2.zxcxwoba = folder;
        zxcjhynd2.zxcxwoay.Start<zxcjhynd>(ref zxcjhynd2);
        return zxcjhynd2.zxcxwoay.Task;
    }

    [AsyncStateMachine(typeof(zxcjhynn))]
    public Task<MailInfo[]> zssihxlf(GetMailInfosParamType param)
    {
        zxcjhynn zxcjhynn2 = default(zxcjhynn);
        zxcjhynn2.znuqxlnn = AsyncTaskMethodBuilder<MailInfo[]>.Create();
        zxcjhynn2.znuqxlno = this;
        zxcjhynn2.znuqxlnm = -1;
        zxcjhynn2.znuqxlnp = param;
        zxcjhynn2.znuqxlnn.Start<zxcjhynn>(ref zxcjhynn2);
        return zxcjhynn2.znuqxlnn.Task;
    }

    [AsyncStateMachine(typeof(zxcjhynk))]
    public Task<Mail> zssihxlg(MailInfo info)
    {
        zxcjhynk zxcjhynk2 = default(zxcjhynk);
        zxcjhynk2.zydvtqni = AsyncTaskMethodBuilder<Mail>.Create();
        zxcjhynk2.zydvtqnj = this;
        zxcjhynk2.zydvtqnh = -1;
        zxcjhynk2.zydvtqnk = info;
        zxcjhynk2.zydvtqni.Start<zxcjhynk>(ref zxcjhynk2);
        return zxcjhynk2.zydvtqni.Task;
    }
}
