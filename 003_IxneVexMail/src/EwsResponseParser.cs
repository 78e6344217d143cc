using System;
using System.Collections.Generic;
using System.Xml;

/// <summary>
/// Utility class to parse EWS folder and subscription responses
/// </summary>
class EwsResponseParser
{
    #region   public method
    /// <summary>
    /// Parse GetEvents response
    /// </summary>
    /// <param name="response">response</param>
    /// <param name="watermark">latest watermark</param>
    /// <returns>true if new mail events were found</returns>
    public static bool ParseGetEvents(string response, ref string watermark)
    {
        var query = zwjmhpxa.zhnditvz(response);

        XmlNode pullSubscriptionResponse = query.zhnditwf("GetEvents");
        query.zhnditwg(pullSubscriptionResponse);

        bool hasNewMail = false;
        // Only NewMailEvent entries set the return value; each one overwrites the watermark, so
        // the last event in document order wins.
        XmlNodeList newMailEvents = pullSubscriptionResponse.SelectNodes("m:Notification/t:NewMailEvent", query.zalvrmyi);
        for (int i = 0; i < newMailEvents.Count; i++)
        {
            XmlNode newMailEvent = newMailEvents[i];
            // A NewMailEvent without a Watermark child makes SelectSingleNode return null and
            // throws here.
            watermark = newMailEvent.SelectSingleNode("t:Watermark", query.zalvrmyi).InnerText;
            hasNewMail = true;
        }

        // A StatusEvent watermark is applied after the new-mail loop and replaces any watermark
        // taken from a NewMailEvent. If neither is present, the caller's watermark is left
        // unchanged.
        XmlNode statusWatermark = pullSubscriptionResponse.SelectSingleNode("m:Notification/t:StatusEvent/t:Watermark", query.zalvrmyi);
        if (statusWatermark != null)
        {
            watermark = statusWatermark.InnerText;
        }

        return hasNewMail;
    }

    /// <summary>
    /// Parse Unsubscribe response
    /// </summary>
    /// <param name="response">response</param>
    public static void ParseUnsubscribe(string response)
    {
        var query = zwjmhpxa.zhnditvz(response);

        XmlNode unsubscribeResponse = query.zhnditwf("Unsubscribe");
        query.zhnditwg(unsubscribeResponse);
    }

    /// <summary>
    /// Parse Subscribe response
    /// </summary>
    /// <param name="response">response</param>
    /// <param name="subscriptionId">subscription id</param>
    /// <param name="watermark">watermark</param>
    public static void ParseSubscribe(string response, ref string subscriptionId, ref string watermark)
    {
        var query = zwjmhpxa.zhnditvz(response);

        XmlNode subscribeResponse = query.zhnditwf("Subscribe");
        query.zhnditwg(subscribeResponse);

        subscriptionId = subscribeResponse.SelectSingleNode("m:SubscriptionId", query.zalvrmyi).InnerText.Trim();
        watermark = subscribeResponse.SelectSingleNode("m:Watermark", query.zalvrmyi).InnerText.Trim();
    }

    /// <summary>
    /// Parse FindFolder response
    /// </summary>
    /// <param name="response">response</param>
    /// <returns>Parsed folder list</returns>
    public static List<Imap4Folder> ParseFindFolder(string response)
    {
        var query = zwjmhpxa.zhnditvz(response);

        XmlNode findFolderResponse = query.zhnditwf("FindFolder");
        query.zhnditwg(findFolderResponse);

        EwsResponseParser batch = new EwsResponseParser(query);

        return batch.ParseFolderList(findFolderResponse, false);
    }

    /// <summary>
    /// Parse FindFolder response of public folders
    /// </summary>
    /// <param name="response">response</param>
    /// <returns>Parsed folder list</returns>
    public static List<Imap4Folder> ParseFindPublicFolder(string response)
    {
        var query = zwjmhpxa.zhnditvz(response);

        XmlNode findFolderResponse = query.zhnditwf("FindFolder");
        query.zhnditwg(findFolderResponse);

        EwsResponseParser batch = new EwsResponseParser(query);

        return batch.ParseFolderList(findFolderResponse, true);
    }

    /// <summary>
    /// Parse CreateFolder response
    /// </summary>
    /// <param name="parentFolder">parent folder</param>
    /// <param name="folderName">folder name</param>
    /// <param name="response">response</param>
    /// <returns>Parsed folder</returns>
    public static Imap4Folder ParseCreateFolder(Imap4Folder parentFolder, string folderName, string response)
    {
        var query = zwjmhpxa.zhnditvz(response);

        XmlNode createFolderResponse = query.zhnditwf("CreateFolder");
        query.zhnditwg(createFolderResponse);

        EwsResponseParser parser = new EwsResponseParser(query);

        return parser.BuildCreatedFolder(parentFolder, folderName, createFolderResponse);
    }

    /// <summary>
    /// Parse DeleteFolder response
    /// </summary>
    /// <param name="response">response</param>
    public static void ParseDeleteFolder(string response)
    {
        var query = zwjmhpxa.zhnditvz(response);

        XmlNode deleteFolderResponse = query.zhnditwf("DeleteFolder");
        query.zhnditwg(deleteFolderResponse);
    }

    /// <summary>
    /// Parse UpdateFolder response
    /// </summary>
    /// <param name="response">response</param>
    /// <param name="folder">folder to update</param>
    public static void ParseUpdateFolder(string response, ref Imap4Folder folder)
    {
        var query = zwjmhpxa.zhnditvz(response);

        XmlNode updateFolderResponse = query.zhnditwf("UpdateFolder");

        // The FolderId node is selected before zhnditwg runs on the response; if it is absent, the
        // folder passed in keeps its old UID and ChangeKey.
        XmlNode id = updateFolderResponse.SelectSingleNode("m:Folders/t:Folder/t:FolderId", query.zalvrmyi);
        query.zhnditwg(updateFolderResponse);

        if (id != null)
        {
            folder.UID = id.Attributes["Id"].Value;
            folder.ChangeKey = id.Attributes["ChangeKey"].Value;
        }
    }

    /// <summary>
    /// Parse total count from GetFolder response
    /// </summary>
    /// <param name="response">response</param>
    /// <returns>Total count</returns>
    public static int ParseFolderTotalCount(string response)
    {
        var query = zwjmhpxa.zhnditvz(response);

        XmlNode getFolderResponse = query.zhnditwf("GetFolder");

        query.zhnditwg(getFolderResponse);

        // int.Parse throws when TotalCount is missing or not an integer; there is no fallback
        // count.
        return int.Parse(getFolderResponse.SelectSingleNode("m:Folders/t:Folder/t:TotalCount", query.zalvrmyi).InnerText.Trim());
    }

    /// <summary>
    /// Parse GetFolder response
    /// </summary>
    /// <param name="response">response</param>
    /// <param name="folder">folder to update</param>
    /// <returns>true if folder was found</returns>
    public static bool ParseGetFolder(string response, ref Imap4Folder folder)
    {
        var query = zwjmhpxa.zhnditvz(response);

        XmlNode getFolderResponse = query.zhnditwf("GetFolder");

        query.zhnditwg(getFolderResponse);

        EwsResponseParser batch = new EwsResponseParser(query);

        return batch.ReadFolderId(getFolderResponse, ref folder);
    }
    #endregion

    #region   private method and properties
    /// <summary>
    /// Constructor method
    /// </summary>
    private EwsResponseParser(zwjmhpxa query)
    {
        m_ewsQuery = query;
    }

    /// <summary>
    /// Read folder id from response
    /// </summary>
    /// <param name="responseNode">responseNode</param>
    /// <param name="folderInfo">folderInfo</param>
    /// <returns>true if folder was found</returns>
    private bool ReadFolderId(XmlNode responseNode, ref Imap4Folder folderInfo)
    {
        // A response with no Folder element returns false and leaves folderInfo untouched.
        XmlNode folder = responseNode.SelectSingleNode("m:Folders/t:Folder", m_ewsQuery.zalvrmyi);

        if (folder == null)
        {
            return false;
        }

        folderInfo.UID = m_ewsQuery.zhnditwb(folder, "t:FolderId", "Id");
        folderInfo.ChangeKey = m_ewsQuery.zhnditwb(folder, "t:FolderId", "ChangeKey");

        return true;
    }

    /// <summary>
    /// Build created folder from response
    /// </summary>
    /// <param name="parentFolder">parentFolder</param>
    /// <param name="folderName">folderName</param>
    /// <param name="responseNode">responseNode</param>
    /// <returns>Parsed folder</returns>
    private Imap4Folder BuildCreatedFolder(Imap4Folder parentFolder, string folderName, XmlNode responseNode)
    {
        // If the response has no Folder element, folder is null and is passed on to zhnditwb as
        // is.
        XmlNode folder = responseNode.SelectSingleNode("m:Folders/t:Folder", m_ewsQuery.zalvrmyi);

        Imap4Folder folderInfo = new Imap4Folder(folderName)
        {
            Name = folderName,
            EWSPublicFolder = parentFolder.EWSPublicFolder,
            UID = m_ewsQuery.zhnditwb(folder, "t:FolderId", "Id"),
            ChangeKey = m_ewsQuery.zhnditwb(folder, "t:FolderId", "ChangeKey")
        };

        // For a parent that is the public root or the message root, ServerPath is not set here, so
        // a folder created directly under a root keeps whatever path the constructor gave it. Any
        // other parent yields "parent/name", for example "Inbox/Reports".
        if (string.Compare(parentFolder.ServerPath, Imap4Folder.EWSPublicRoot.ServerPath) != 0)
        {
            if (string.Compare(parentFolder.ServerPath, Imap4Folder.EWSMsgRoot.ServerPath) != 0)
            {
                folderInfo.ServerPath = string.Format("{0}/{1}", parentFolder.ServerPath, folderName);
            }
        }

        return folderInfo;
    }

    /// <summary>
    /// Parse folder tree from response
    /// </summary>
    /// <param name="responseNode">responseNode</param>
    /// <param name="publicFolder">publicFolder</param>
    /// <returns>Parsed top-level folder list</returns>
    private List<Imap4Folder> ParseFolderList(XmlNode responseNode, bool publicFolder)
    {
        List<Imap4Folder> folderList = new List<Imap4Folder>();
        List<Imap4Folder> allFolders = new List<Imap4Folder>();
        // Dictionary.Add throws ArgumentException when two folders in the response share a UID,
        // which fails the whole listing.
        Dictionary<string, Imap4Folder> folderById = new Dictionary<string, Imap4Folder>();

        XmlNodeList nodelist = responseNode.SelectNodes("m:RootFolder/t:Folders/t:Folder", m_ewsQuery.zalvrmyi);

        for (int i = 0; i < nodelist.Count; i++)
        {
            Imap4Folder folder = ParseFolder(nodelist[i]);

            folder.EWSPublicFolder = publicFolder;

            allFolders.Add(folder);
            folderById.Add(folder.UID, folder);
        }

        // Linking runs only after every folder has been indexed, so a child can appear before its
        // parent in the response. A folder whose zcxihlah matches no returned UID becomes a
        // top-level entry in the result.
        for (int i = 0; i < allFolders.Count; i++)
        {
            Imap4Folder folder = allFolders[i];
            if (folderById.ContainsKey(folder.zcxihlah))
            {
                folderById[folder.zcxihlah].zcxihlae.Add(folder);
            }
            else
            {
                folderList.Add(folder);
            }
        }

        // Paths are set only after the tree is fully linked, starting from the top-level folders;
        // zwicaeeh is called once for each of them.
        SetFolderPaths(folderList);

        return folderList;
    }

    /// <summary>
    /// recurive set folder path
    /// </summary>
    /// <param name="folders"></param>
    private static void SetFolderPaths(IEnumerable<Imap4Folder> folders)
    {
        using (IEnumerator<Imap4Folder> etor = folders.GetEnumerator())
        {
            while (etor.MoveNext())
            {
                etor.Current.zwicaeeh();
            }
        }
    }

    /// <summary>
    /// Parse folder from response
    /// </summary>
    /// <param name="nodefolder">nodefolder</param>
    /// <returns>Parsed folder</returns>
    private Imap4Folder ParseFolder(XmlNode nodefolder)
    {
        string id = m_ewsQuery.zhnditwb(nodefolder, "t:FolderId", "Id");
        string changeKey = m_ewsQuery.zhnditwb(nodefolder, "t:FolderId", "ChangeKey");
        string displayName = m_ewsQuery.zhnditwc(nodefolder, "t:DisplayName");
        bool childFolder = false;

        // A missing or non-numeric ChildFolderCount is swallowed, and childFolder stays false.
        try
        {
            if (int.Parse(m_ewsQuery.zhnditwc(nodefolder, "t:ChildFolderCount")) > 0)
            {
                childFolder = true;
            }
        }
        catch
        {
        }

        string parentFolderId = m_ewsQuery.zhnditwb(nodefolder, "t:ParentFolderId", "Id");

        // EWSPublicFolder is always false here; ParseFolderList overwrites it afterwards with the
        // caller's flag.
        Imap4Folder folderInfo = new Imap4Folder(displayName)
        {
            Name = displayName,
            UID = id,
            ChangeKey = changeKey,
            EWSPublicFolder = false,
            zcxihlah = parentFolderId,
            zcxihlag = childFolder
        };

        return folderInfo;
    }

    #endregion

    /// <summary>
    /// The parsed EWS response query
    /// </summary>
    private zwjmhpxa m_ewsQuery;
}
