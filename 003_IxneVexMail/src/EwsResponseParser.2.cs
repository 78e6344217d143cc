/*
 * Turns the XML text of Exchange Web Services responses into folder objects, counts, ids and
 * watermarks. Each public static method hands the text to zqwrltnk.zinckhth, gets the node for its
 * operation name from zinckhtn, and passes that node to zinckhto before reading anything from it.
 * Results come back as return values or through ref parameters. Folder-building methods wrap the
 * parsed response in a private instance so the helpers share its znxiobut namespace manager, which
 * resolves the m: and t: prefixes in every XPath query.
 */
using System;
using System.Xml;
using System.Collections.Generic;

using IxneVexMail;

class EwsResponseParser
{
    /// <summary>
    /// Set only by the private constructor, so the instance helpers that read its namespace manager
    /// work only on instances made by the static Parse methods.
    /// </summary>
    private zqwrltnk response = null;

    public static bool ParseGetEvents(string responseText, ref string watermark)
    {
        zqwrltnk parsedResponse = zqwrltnk.zinckhth(responseText);

        XmlNode bodyNode = null;
        XmlNodeList eventNodes = null;
        bool hasNewMail = false;
        int index = 0;
        XmlNode eventNode = null;

        // Parse XML
        bodyNode = parsedResponse.zinckhtn("GetEvents");
        parsedResponse.zinckhto(bodyNode);

        eventNodes = bodyNode.SelectNodes("m:Notification/t:NewMailEvent", parsedResponse.znxiobut);

        // Each NewMailEvent overwrites watermark, so the last one wins: events carrying W1 then W2
        // leave W2 and return true. An event without a t:Watermark child makes SelectSingleNode
        // return null, and the InnerText read throws.
        for (index = 0; index < eventNodes.Count; index++)
        {
            eventNode = eventNodes[index];
            watermark = eventNode.SelectSingleNode("t:Watermark", parsedResponse.znxiobut).InnerText;
            hasNewMail = true;
        }

        // Read after the loop, so a StatusEvent watermark takes precedence over any NewMailEvent
        // one; with neither present, the caller's watermark stays as passed in and false is
        // returned.
        XmlNode statusWatermark = bodyNode.SelectSingleNode("m:Notification/t:StatusEvent/t:Watermark", parsedResponse.znxiobut);
        if (statusWatermark != null)
            watermark = statusWatermark.InnerText;

        return hasNewMail;
    }  

    public static void ParseUnsubscribe(string responseText)
    {
        zqwrltnk parsedResponse = zqwrltnk.zinckhth(responseText);
        XmlNode bodyNode = parsedResponse.zinckhtn("Unsubscribe");
        parsedResponse.zinckhto(bodyNode);
    }
        
    public static void ParseSubscribe(string responseText, ref string subscriptionId, ref string watermark)
    {
        zqwrltnk parsedResponse = zqwrltnk.zinckhth(responseText);
        XmlNode bodyNode = parsedResponse.zinckhtn("Subscribe");
        parsedResponse.zinckhto(bodyNode);
        // Both elements must exist or the InnerText read throws; values are trimmed of surrounding
        // whitespace.
        subscriptionId = bodyNode.SelectSingleNode("m:SubscriptionId", parsedResponse.znxiobut).InnerText.Trim();
        watermark = bodyNode.SelectSingleNode("m:Watermark", parsedResponse.znxiobut).InnerText.Trim();
    }

    public static List<Imap4Folder> ParseFindFolder(string responseText)
    {
        zqwrltnk parsedResponse = zqwrltnk.zinckhth(responseText);
        XmlNode bodyNode = parsedResponse.zinckhtn("FindFolder");
        parsedResponse.zinckhto(bodyNode);
        EwsResponseParser parser = new EwsResponseParser(parsedResponse);
        return parser.BuildFolderTree(bodyNode, false);
    }

    /// <summary>
    /// Same as ParseFindFolder except that every built folder is flagged as public.
    /// </summary>
    public static List<Imap4Folder> ParseFindPublicFolder(string responseText)
    {
        zqwrltnk parsedResponse = zqwrltnk.zinckhth(responseText);
        XmlNode bodyNode = parsedResponse.zinckhtn("FindFolder");
        parsedResponse.zinckhto(bodyNode);
        EwsResponseParser parser = new EwsResponseParser(parsedResponse);
        return parser.BuildFolderTree(bodyNode, true);
    }    

    public static Imap4Folder ParseCreateFolder(Imap4Folder parentFolder, string folderName, string responseText)
    {
        zqwrltnk parsedResponse = zqwrltnk.zinckhth(responseText);
        XmlNode bodyNode = parsedResponse.zinckhtn("CreateFolder");
        parsedResponse.zinckhto(bodyNode);
        EwsResponseParser parser = new EwsResponseParser(parsedResponse);
        Imap4Folder folder = parser.BuildCreatedFolder(parentFolder, folderName, bodyNode);
        return folder;
    }

    public static void ParseDeleteFolder(string responseText)
    {
        zqwrltnk parsedResponse = zqwrltnk.zinckhth(responseText);
        XmlNode bodyNode = parsedResponse.zinckhtn("DeleteFolder");
        parsedResponse.zinckhto(bodyNode);
    }

    public static void ParseUpdateFolder(string responseText, ref Imap4Folder folder)
    {
        zqwrltnk parsedResponse = zqwrltnk.zinckhth(responseText);
        XmlNode bodyNode = parsedResponse.zinckhtn("UpdateFolder");
        parsedResponse.zinckhto(bodyNode);
        XmlNode folderIdNode = bodyNode.SelectSingleNode("m:Folders/t:Folder/t:FolderId", parsedResponse.znxiobut);

        // Without a FolderId the folder is left untouched; with one, both the Id and ChangeKey
        // attributes must be present or the Value read throws.
        if(folderIdNode != null )
        {
            folder.UID = folderIdNode.Attributes["Id"].Value;
            folder.ChangeKey = folderIdNode.Attributes["ChangeKey"].Value;
        }
    }

    public static int ParseFolderTotalCount(string responseText)
    {
        zqwrltnk parsedResponse = zqwrltnk.zinckhth(responseText);
        XmlNode bodyNode = parsedResponse.zinckhtn("GetFolder");
        parsedResponse.zinckhto(bodyNode);
        // A missing TotalCount element throws on the InnerText read, and int.Parse throws on text
        // that is not a whole number after trimming.
        string totalCount = bodyNode.SelectSingleNode("m:Folders/t:Folder/t:TotalCount", parsedResponse.znxiobut).InnerText.Trim();
        return int.Parse(totalCount);
    }

    public static bool ParseGetFolder(string responseText, ref Imap4Folder folder)
    {
        zqwrltnk parsedResponse = zqwrltnk.zinckhth(responseText);
        XmlNode bodyNode = parsedResponse.zinckhtn("GetFolder");
        parsedResponse.zinckhto(bodyNode);
        EwsResponseParser parser = new EwsResponseParser(parsedResponse);
        return parser.ReadFolderId(bodyNode, ref folder);
    }  

    private EwsResponseParser(zqwrltnk parsedResponse)
    {
        response = parsedResponse;
    }        

    private bool ReadFolderId(XmlNode bodyNode, ref Imap4Folder folder)
    {
        XmlNode folderNode = bodyNode.SelectSingleNode("m:Folders/t:Folder", response.znxiobut);
        // Returns false and leaves the caller's folder unchanged when the response holds no
        // folder.
        if (folderNode == null)
            return false;
       
        folder.UID = response.zinckhtj(folderNode, "t:FolderId", "Id");
        folder.ChangeKey = response.zinckhtj(folderNode, "t:FolderId", "ChangeKey");

        return true;
    }

    private Imap4Folder BuildCreatedFolder(Imap4Folder parentFolder, string folderName, XmlNode bodyNode)
    {
        XmlNode folderNode = bodyNode.SelectSingleNode("m:Folders/t:Folder", response.znxiobut);
        Imap4Folder  folder = new Imap4Folder(folderName);

        folder.UID = response.zinckhtj(folderNode, "t:FolderId", "Id");
        folder.ChangeKey = response.zinckhtj(folderNode, "t:FolderId", "ChangeKey");

        folder.Name = folderName;
        // The new folder inherits the public flag of its parent.
        folder.EWSPublicFolder = parentFolder.EWSPublicFolder;


        // Children of the public or message root keep the ServerPath set by the constructor;
        // deeper ones get the parent path plus the name, e.g. parent "Inbox" and name "Work" give
        // "Inbox/Work".
        if (string.Compare(parentFolder.ServerPath, Imap4Folder.EWSPublicRoot.ServerPath) != 0 &&
            string.Compare(parentFolder.ServerPath, Imap4Folder.EWSMsgRoot.ServerPath) != 0)
        {
            folder.ServerPath = string.Format("{0}/{1}", parentFolder.ServerPath, folderName);
        }
        return folder;
    }
    
    private List<Imap4Folder> BuildFolderTree(XmlNode bodyNode, bool isPublicFolder)
    {
        List<Imap4Folder> rootFolders = new List<Imap4Folder>();
        int index = 0;

        // Get the parent folders
        List<Imap4Folder> allFolders = new List<Imap4Folder>();
        Dictionary<string, Imap4Folder> foldersById = new Dictionary<string, Imap4Folder>();

        // First pass: read every folder and index it by UID; Dictionary.Add throws
        // ArgumentException if two folders share a UID.
        XmlNodeList folderNodes = bodyNode.SelectNodes("m:RootFolder/t:Folders/t:Folder", response.znxiobut);
        for (index = 0; index < folderNodes.Count; index++)
        {
            Imap4Folder folder = ReadFolder(folderNodes[index]);

            folder.EWSPublicFolder = isPublicFolder;
            foldersById.Add(folder.UID, folder);
            allFolders.Add(folder);
        }        

        // Second pass runs only after all folders are indexed, so a child listed before its parent
        // still finds it. Each folder is added to the zxnnkhsp collection of the folder whose UID
        // matches its zxnnkhss; folders whose parent id is not in the response become roots.
        foreach (Imap4Folder folder in allFolders)
        {                            
            if(foldersById.ContainsKey(folder.zxnnkhss))
            {
                foldersById[folder.zxnnkhss].zxnnkhsp.Add(folder);
            }
            else
            {
                rootFolders.Add(folder);
            }            
        }
        // Only the root list is passed on, so ztjyloat runs on top-level folders alone.
        FinalizeFolders(rootFolders);
        return rootFolders; 
    }

    private static void FinalizeFolders(IEnumerable<Imap4Folder> folders)
    {
        using (IEnumerator<Imap4Folder> enumerator = folders.GetEnumerator())
            while (enumerator.MoveNext())
                enumerator.Current.ztjyloat();
    }

    private Imap4Folder ReadFolder(XmlNode folderNode)
    {
        bool hasChildren = false;
        // Any exception from reading or parsing ChildFolderCount is swallowed, leaving hasChildren
        // false; a count of 0 also gives false.
        try
        {
            if (int.Parse(response.zinckhtk(folderNode, "t:ChildFolderCount")) > 0)
                hasChildren = true;
        }
        catch { }

        string displayName = response.zinckhtk(folderNode, "t:DisplayName");
        // EWSPublicFolder starts false here and BuildFolderTree overwrites it with its
        // isPublicFolder argument; zxnnkhss takes the ParentFolderId Id that BuildFolderTree uses
        // to link children to parents.
        return new Imap4Folder(displayName) { Name = displayName, UID = response.zinckhtj(folderNode, "t:FolderId", "Id"), ChangeKey = response.zinckhtj(folderNode, "t:FolderId", "ChangeKey"), EWSPublicFolder = false, zxnnkhss = response.zinckhtj(folderNode, "t:ParentFolderId", "Id"), zxnnkhsr = hasChildren };
    }
}
