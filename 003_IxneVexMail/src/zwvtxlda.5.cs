/*
 * Adds unsupported-operation stubs for EWS plus mail and folder listing; each listing passes a
 * request built by zwvtxldb to zeorvqdp, awaits the reply string and parses it with zwvtxldc.
 */
#pragma warning disable 1591

using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;

internal partial class zwvtxlda : zwvtxldz
{
    private async Task UnsupportedCommandAsync()
    {
        await Task.Delay(0);
        // Because the method is async, the exception is stored in the returned task and surfaces
        // when the caller awaits it.
        throw new Exception("EWS protocol doesn't support this method!");
    }

    internal async Task UnsupportedRequestAsync()
    {
        await Task.Delay(0);
        throw new Exception("EWS protocol doesn't support this method!");
    }

    internal async Task<IxneVexMail.MailInfo[]> UnsupportedMailInfosAsync()
    {
        await Task.Delay(0);
        throw new Exception("EWS protocol doesn't support this method!");
    }

    internal async Task<string> UnsupportedQueryAsync()
    {
        await Task.Delay(0);
        throw new Exception("EWS protocol doesn't support this method!");
    }

    internal async Task<string> UnsupportedResponseAsync()
    {
        await Task.Delay(0);
        throw new Exception("EWS protocol doesn't support this method!");
    }

    public async Task<IxneVexMail.MailInfo[]> GetMailInfosWithEnvelopeAsync(IxneVexMail.GetMailInfosParamType paramType)
    {
        IxneVexMail.MailInfo[] infos = await zssvwayr(paramType);
        // Envelopes are fetched one after another, one awaited call per item; an empty array is
        // returned unchanged.
        for (int i = 0; i < infos.Length; i++)
        {
            IxneVexMail.MailInfo info = infos[i];
            byte[] buffer = await zssvwayt(info);
            // The whole buffer is decoded as UTF-8 onto the same MailInfo object held in the
            // returned array.
            info.Envelope = Encoding.UTF8.GetString(buffer, 0, buffer.Length);
        }
        return infos;
    }

    private async Task<List<IxneVexMail.Imap4Folder>> GetFolderTreeAsync(string folderName)
    {
        zsmtwoyw();
        await zeorvqdp.zuyfhmnt(zwvtxldb.zutckhba(zeorvqdo, folderName));
        string resp = await zeorvqdp.zuyfhmnw();
        List<IxneVexMail.Imap4Folder> folders = zwvtxldc.zvtbrxxk(resp);
        for (int i = 0; i < folders.Count; i++)
        {
            IxneVexMail.Imap4Folder folder = folders[i];
            // Only folders with zgbvkmun set get an extra awaited call keyed by UID; zpgkuwva runs
            // on every folder.
            if (folder.zgbvkmun)
            {
                folder.zgbvkmul = await zsmtwozb(folder.UID);
            }
            folder.zpgkuwva();
        }
        return folders;
    }

    public async Task<IxneVexMail.Imap4Folder[]> GetRootFoldersAsync()
    {
        zsmtwoyw();
        await zeorvqdp.zuyfhmnt(zwvtxldb.zutckhaz(zeorvqdo));
        string resp = await zeorvqdp.zuyfhmnw();
        // Uses the GetFolderTreeAsync request order with the zutckhaz request and zvtbrxxj parser,
        // and no per-folder follow-up calls.
        return zwvtxldc.zvtbrxxj(resp).ToArray();
    }
}
