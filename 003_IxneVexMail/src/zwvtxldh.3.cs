/*
 * Implements the Gmail API client's mailbox operations, most of which only await a zero delay and
 * then throw a not-supported exception. Because these methods are async, the exception surfaces
 * when the returned task is awaited, not at the call itself. Only the folder listing does real
 * work: it requests the labels endpoint under the base in zpwwwynb, parses the response and
 * returns the result as an Imap4Folder array.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using IxneVexMail;

internal partial class zwvtxldh : zwvtxldz
{

    internal async Task<string> GetServerTextAsync()
    {
        // Task.Delay(0) returns an already completed task, so this await does not yield.
        await Task.Delay(0);
        throw new Exception("GmailApi protocol doesn't support this method!");
    }

    internal override async Task pweynydv()
    {
        await Task.Delay(0);
        throw new Exception("GmailApi protocol doesn't support this method!");
    }

    internal async Task ExpungeAsync()
    {
        await Task.Delay(0);
        throw new Exception("GmailApi protocol doesn't support this method!");
    }

    internal async Task CloseMailboxAsync()
    {
        await Task.Delay(0);
        throw new Exception("GmailApi protocol doesn't support this method!");
    }

    internal override async Task<MailInfo[]> mxivgsgq()
    {
        await Task.Delay(0);
        throw new Exception("GmailApi protocol doesn't support this method!");
    }

    internal async Task<string> GetCapabilitiesAsync()
    {
        await Task.Delay(0);
        throw new Exception("GmailApi protocol doesn't support this method!");
    }

    internal async Task<string> GetExtensionsAsync()
    {
        await Task.Delay(0);
        throw new Exception("GmailApi protocol doesn't support this method!");
    }

    internal override async Task vqxruwdc()
    {
        await Task.Delay(0);
        throw new Exception("GmailApi protocol doesn't support this method!");
    }

    internal override async Task<Imap4Folder[]> xlufvzuk()
    {
        // The helper returns a list, so the array that callers receive is built here.
        var folders = await GetFolderListAsync();
        return folders.ToArray();
    }


    async Task<List<Imap4Folder>> GetFolderListAsync()
    {
        // No separator is inserted, so a base ending in "/" yields ".../labels".
        string url = string.Format("{0}labels", zpwwwynb);
        // Called with GET and a null third argument before the response text is awaited below.
        zlyptgzr(url, "GET", null);
        var str = await zmcvlxeh.zuyfhmnw();
        var folders = GmailApiResponse.ParseFolders(str);
        // The parsed folders pass through zlyptgzo, and its list is what xlufvzuk turns into an
        // array.
        return zlyptgzo(folders);
    }
}
