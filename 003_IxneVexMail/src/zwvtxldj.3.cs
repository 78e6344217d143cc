/*
 * Carries out folder renames and message-category reads and writes as HTTP requests on URLs built
 * from the base in zowicuuj. Each request calls zssvwawr, then zssvwawp with URL, verb and content
 * type, writes any body through zntndcgd.zuyfhmnt, and only then awaits zntndcgd.zuyfhmnw. Local
 * objects are updated after that read, so if an awaited call throws they keep their old state.
 * Several overrides only await an already-completed delay.
 */
using IxneVexMail;

internal partial class zwvtxldj : zwvtxldz
{
    public override async System.Threading.Tasks.Task zrfmzhuk()
    {
        await System.Threading.Tasks.Task.Delay(0);
    }

    public override async System.Threading.Tasks.Task zchdtfzh()
    {
        await System.Threading.Tasks.Task.Delay(0);
    }

    public override async System.Threading.Tasks.Task zwxydzye(Imap4Folder folder, string folderName)
    {
        // The folder is addressed by its UID, and zpgkuwuz receives the new name only after the
        // PATCH round trip.
        string url = string.Format("{0}mailFolders/{1}", zowicuuj, folder.UID);
        zssvwawr();
        zssvwawp(url, "PATCH", "application/json");
        await zntndcgd.zuyfhmnt(zwvtxldk.zigvihfo(folderName));
        await zntndcgd.zuyfhmnw();
        folder.zpgkuwuz(folderName);
    }

    public override async System.Threading.Tasks.Task zzyilpon()
    {
        await System.Threading.Tasks.Task.Delay(0);
    }

    public override async System.Threading.Tasks.Task zmlnlegr()
    {
        await System.Threading.Tasks.Task.Delay(0);
        zssvwaxc();
        zntndcge.zytylduh();
    }

    public override async System.Threading.Tasks.Task zjlketgq()
    {
        await System.Threading.Tasks.Task.Delay(0);
        zssvwaxc();
        zntndcge.zytylduh();
    }

    public override async System.Threading.Tasks.Task<IxneVexMail.CategoryCollection> zdwqtbdp(MailInfo mailInfo)
    {
        string url = string.Format("{0}messages/{1}/?$select=categories", zowicuuj, mailInfo.UIDL);
        zssvwawr();
        zssvwawp(url, "GET", null);
        string response = await zntndcgd.zuyfhmnw();
        IxneVexMail.CategoryCollection categories = zwvtxldl.zmarwbpv(response);
        // mailInfo gets a new collection filled item by item, so it and the returned collection
        // are separate collection objects.
        mailInfo.Categories = new IxneVexMail.CategoryCollection();
        for (int i = 0; i < categories.Count; i++)
        {
            mailInfo.Categories.Add(categories[i]);
        }
        return categories;
    }

    public override async System.Threading.Tasks.Task zwxydzyd(MailInfo mailInfo, IxneVexMail.CategoryCollection categories)
    {
        string url = string.Format("{0}messages/{1}", zowicuuj, mailInfo.UIDL);
        zssvwawr();
        zssvwawp(url, "PATCH", "application/json");
        await zntndcgd.zuyfhmnt(categories.zymswfhp());
        await zntndcgd.zuyfhmnw();
        // Copies into a fresh collection rather than storing the caller's categories object on
        // mailInfo.
        mailInfo.Categories = new IxneVexMail.CategoryCollection();
        for (int i = 0; i < categories.Count; i++)
        {
            mailInfo.Categories.Add(categories[i]);
        }
    }
}
