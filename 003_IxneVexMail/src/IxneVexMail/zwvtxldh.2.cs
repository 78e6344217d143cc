/*
 * Asynchronous mail operations over one connection object, zmcvlxeh. ConnectAsync stores the
 * server and builds that object from zmcvlxei and the server, so it must run before the other
 * methods. Each operation then issues its request and awaits zuyfhmnw for the reply.
 */
using System;
using System.Threading.Tasks;

namespace IxneVexMail
{
    //Partial Code for Wrapping Gmail API
    //https://developers.google.com/gmail/api/v1/reference

    internal partial class zwvtxldh : zwvtxldz
    {
        async private Task ConnectAsync(MailServer server)
        {
            zssvwaxc();
            zmcvlxeg = server;
            // A new zwvtxldy replaces any earlier one on each connect, so it matches the server
            // just stored.
            zmcvlxeh = new zwvtxldy(zmcvlxei, server);
            await zlyptgzu();
            // The flag is set only after zlyptgzu completes; if that call throws, zxbqnety and the
            // calls below are skipped.
            zxbqnety = true;
            zmcvlxei.zytyldue();
            zmcvlxei.zytylduf();
        }

        async private Task SelectInboxAsync()
        {
            // The URL is zpwwwynb followed directly by "labels/INBOX".
            string url = string.Format("{0}labels/INBOX", zpwwwynb);
            zlyptgzr(url, "GET", null);

            await zmcvlxeh.zuyfhmnw();
        }

        async private Task AppendAsync(Imap4Folder folder, byte[] data)
        {
            // Flags default to an empty string and the date to DateTime.Now, which is local time.
            await AppendAsync(folder, data, string.Empty, DateTime.Now);
        }

        async private Task AppendAsync(Imap4Folder folder, byte[] data, string flags)
        {
            await AppendAsync(folder, data, flags, DateTime.Now);
        }

        async private Task AppendAsync(Imap4Folder folder, byte[] data, string flags, DateTime date)
        {
            string request = zlyptgyv(folder, data, flags, date);
            await zmcvlxeh.zuyfhmnv(request);
            await zmcvlxeh.zuyfhmnw();
        }

        async private Task<Imap4Folder> CreateFolderAsync(Imap4Folder parent, string name)
        {
            string request = zlyptgyw(parent, name);
            await zmcvlxeh.zuyfhmnt(request);
            string response = await zmcvlxeh.zuyfhmnw();
            // The reply text from zuyfhmnw is turned into the returned folder by
            // GmailApiResponse.ParseFolder.
            return GmailApiResponse.ParseFolder(response);
        }

        async private Task DeleteFolderAsync(Imap4Folder folder)
        {
            zlyptgyx(folder);
            await zmcvlxeh.zuyfhmnw();
        }
    }
}
