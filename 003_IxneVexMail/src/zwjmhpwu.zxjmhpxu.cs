/*
 * Builds the deep FindFolder request from zjqgccvo, passes it to zjqgccvp.zuuhwrdh, awaits the XML
 * reply from zuuhwrdk, and returns the parsed folder list as an array.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using IxneVexMail;

partial class zwjmhpwu
{
    public async Task<Imap4Folder[]> zuuhwrex()
    {
        zrrnuuec();

        await zjqgccvp.zuuhwrdh(zwjmhpwv.zagywjow(zjqgccvo));

        string sXmlResponse = await zjqgccvp.zuuhwrdk();

        var alFolders = zwjmhpww.ztobrnbm(sXmlResponse);

        Imap4Folder[] folders = alFolders.ToArray();

        return folders;
    }
}
