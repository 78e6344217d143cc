/*
 * Exposes mailbox operations on top of the Gmail REST API, treating Gmail labels as folders and
 * addressing messages by their UIDL. Almost every public method calls a private Prepare or Send
 * helper that builds a URL from BaseUrl, checks the connection flag and opens the request through
 * SendRequest. The public method then writes any JSON body produced by zqwrltnm and reads the
 * reply, which GmailApiResponse parses. The instance shares one zqwrltoc request object, the
 * server settings, a cached base URL and the currently selected label. zvoqtxfq must succeed
 * before any operation guarded by EnsureConnected will run.
 */
using System;

 internal class zqwrltnl : zqwrltod
 {
  private IxneVexMail.MailClient mailClient;
  public bool zykyrcwk {get{return connected;} private set{connected = value;}}
  private bool connected;
  private IxneVexMail.Imap4Folder[] folders;
  private IxneVexMail.MailServer mailServer;
  private zqwrltoc http;
  /// <summary>
  /// Label id used by listing, counting and copying; it starts at INBOX and changes only through
  /// zvoqtxgp.
  /// </summary>
  private string currentLabelId = "INBOX";
  private string currentFolderPath = "INBOX";
  public string zykyrcwl {get{return currentFolderPath;}}
  /// <summary>
  /// Cached result of BuildBaseUrl; it is cleared on every disconnect so a later connect rebuilds
  /// it from the new server settings.
  /// </summary>
  private string baseUrl;
  public zqwrltnl(IxneVexMail.MailClient client)
  {
   mailClient = client;
  }
  #region ztcp
  /// <summary>
  /// Resets the connection: it drops the cached base URL, clears the connected flag and releases
  /// the current request object through zsramdub, if there is one.
  /// </summary>
  public void zvoqtxfu()
  {
   baseUrl = null;
   zykyrcwk = false;
   if(http != null)
   {
    http.zsramdub();
    http = null;
   }
  }

  /// <summary>
  /// Connects by discarding any earlier session first. mailServer must be assigned before
  /// ProbeInbox, because BaseUrl reads it. If the probe throws, the connected flag stays false and
  /// neither client callback runs.
  /// </summary>
  public void zvoqtxfq(IxneVexMail.MailServer oServer)
  {
   zvoqtxfu();
   http = new zqwrltoc(mailClient, oServer);
   mailServer = oServer;
   ProbeInbox();
   zykyrcwk = true;
   mailClient.zcxciicj();
   mailClient.zcxciick();
  }
  #endregion
  #region zfilr
  public void zvoqtxft(IxneVexMail.Imap4Folder oFolder, byte[] content)
  {
   zvoqtxft(oFolder, content, string.Empty, DateTime.Now);
  }

  public void zvoqtxft(IxneVexMail.Imap4Folder oFolder, byte[] content, string strFlags)
  {
   zvoqtxft(oFolder, content, strFlags, DateTime.Now);
  }

  /// <summary>
  /// Uploads a message in two steps: PrepareAppend opens the POST and builds the payload, then
  /// zsramdtu sends it and zsramdtw reads the reply.
  /// </summary>
  public void zvoqtxft(IxneVexMail.Imap4Folder oFolder, byte[] content, string strFlags, DateTime oDateTime)
  {
   string strUrl = PrepareAppend(oFolder, content, strFlags, oDateTime);
   http.zsramdtu(strUrl);
   http.zsramdtw();
  }

  /// <summary>
  /// strFlags must not be null, because ToUpper is called on it; the shorter overloads pass
  /// string.Empty.
  /// </summary>
  private string PrepareAppend(IxneVexMail.Imap4Folder oFolder, byte[] content, string strFlags, DateTime oDateTime)
  {
   //upload message to the specified label of gmail
   string strUrl = string.Format("{0}messages?internalDateSource=receivedTime", BaseUrl);
   EnsureConnected();
   SendRequest(strUrl, "POST", "application/json");
   // The check ignores case, so "\\Unread" also counts. For example, folder UID Label_5 with flags
   // "\\Unread" gives the label list "Label_5", "UNREAD".
   bool bRead = strFlags.ToUpper().IndexOf("\\UNREAD") == -1;
   string strPost;
   if(bRead)
   {
    strPost = string.Format("\"{0}\"", oFolder.UID);
   }
   else
   {
    strPost = string.Format("\"{0}\", \"UNREAD\"", oFolder.UID);
   }
   return zqwrltnm.zrupvxrs(content, strPost);
  }

  #endregion
  #region ztgns
  /// <summary>
  /// Creates a label and returns the folder that ParseFolder builds from the server's reply.
  /// </summary>
  public IxneVexMail.Imap4Folder zvoqtxfw(IxneVexMail.Imap4Folder oParentFolder, string name)
  {
   string strUrl = PrepareCreateFolder(oParentFolder, name);
   http.zsramdts(strUrl);
   string resp = http.zsramdtw();
   return IxneVexMail.GmailApiResponse.ParseFolder(resp);
  }

  private string PrepareCreateFolder(IxneVexMail.Imap4Folder oParentFolder, string name)
  {
   //create a new gmail label
   string strUrl = BaseUrl + "labels";
   EnsureConnected();
   SendRequest(strUrl, "POST", "application/json");
   // A child label is named by its full path: with parent ServerPath Work and name Old, the label
   // becomes Work/Old.
   return zqwrltnm.zrupvxrx(oParentFolder != null ? string.Format("{0}/{1}", oParentFolder.ServerPath, name) : name);
  }
  #endregion
  #region zdellr
  public void zvoqtxfy(IxneVexMail.Imap4Folder oFolder)
  {
   SendDeleteFolder(oFolder);
   http.zsramdtw();
  }

  private void SendDeleteFolder(IxneVexMail.Imap4Folder oFolder)
  {
   string strUrl = string.Format("{0}labels/{1}", BaseUrl,  oFolder.UID);
   EnsureConnected();
   SendRequest(strUrl, "DELETE", null);
  }

  /// <summary>
  /// Tests whether a label exists by fetching it; any exception, including a failed connection
  /// check, is reported as false instead of being rethrown.
  /// </summary>
  public bool zvoqtxfz(IxneVexMail.Imap4Folder oFolder)
  {
   try
   {
    SendGetFolder(oFolder);
    http.zsramdtw();
    return true;
   }
   catch
   {
    return false;
   }
  }

  private void SendGetFolder(IxneVexMail.Imap4Folder oFolder)
  {
   string url = string.Format("{0}labels/{1}", BaseUrl,  oFolder.UID);
   EnsureConnected();
   SendRequest(url, "GET", null);
  }
  #endregion
  #region zrnafl
  public void zvoqtxgn(IxneVexMail.Imap4Folder oFolder, string NewDisplayName)
  {
   string resp = PrepareRenameFolder(oFolder, NewDisplayName);
   http.zsramdts(resp);
   resp = http.zsramdtw();

   // This passes the caller's bare name. The prefixed name built in PrepareRenameFolder exists
   // only inside that method.
   oFolder.ztjyloas(NewDisplayName);
  }

  private string PrepareRenameFolder(IxneVexMail.Imap4Folder oFolder, string NewDisplayName)
  {
   //update the gmail folder's name
   int nPos = -1;
   string strUrl = BaseUrl + "labels/" + oFolder.UID;
   EnsureConnected();
   SendRequest(strUrl, "PATCH", "application/json");
   // Keeps the label under its current parent. For ServerPath Work/Old renamed to New, the server
   // receives Work/New.
   if((nPos = oFolder.ServerPath.LastIndexOf('/')) != -1)
   {
    NewDisplayName = string.Format("{0}/{1}", oFolder.ServerPath.Substring(0, nPos), NewDisplayName);
   }
   return zqwrltnm.zrupvxry(NewDisplayName);
  }
  #endregion
  #region zbldd
  public void zvoqtxga()
  {
   //Gmail Restful API doesn't provide similiar interface with empty folder.
  }
  #endregion
  #region zfopf
  /// <summary>
  /// Returns the message count of the selected label, which ParseGetMailCount reads from the label
  /// resource.
  /// </summary>
  public int zvoqtxgf()
  {
   SendGetCurrentLabel();
   string resp = http.zsramdtw();
   return IxneVexMail.GmailApiResponse.ParseGetMailCount(resp);
  }

  private void SendGetCurrentLabel()
  {
   string strUrl = string.Format("{0}labels/{1}", BaseUrl,  currentLabelId);
   EnsureConnected();
   SendRequest(strUrl, "GET", null);
  }
  #endregion
  #region zmfse
  public void zvoqtxfv(IxneVexMail.MailInfo oInfo, IxneVexMail.Imap4Folder oFolder)
  {
   string strPost = PrepareMove(oInfo, oFolder);
   http.zsramdts(strPost);
   http.zsramdtw();
  }

  private string PrepareMove(IxneVexMail.MailInfo oInfo, IxneVexMail.Imap4Folder oFolder)
  {
   //move message to label or other folder
   string strUrl = BaseUrl + "messages/" + oInfo.UIDL + "/modify";
   EnsureConnected();
   SendRequest(strUrl, "POST", "application/json");
   // A move sends only the destination label id, while a copy also sends currentLabelId. The
   // difference between the two lies in the body that zqwrltnm builds.
   return zqwrltnm.zrupvxrt(oFolder.UID);
  }
  #endregion
  #region zcpse
  public void zvoqtxgk(IxneVexMail.MailInfo oInfo, IxneVexMail.Imap4Folder dest_folder)
  {
   string strPost = PrepareCopy(oInfo, dest_folder);
   http.zsramdts(strPost);
   http.zsramdtw();
  }

  private string PrepareCopy(IxneVexMail.MailInfo oInfo, IxneVexMail.Imap4Folder dest_folder)
  {
   //copy message to other label or other folder
   string strUrl = BaseUrl + "messages/" + oInfo.UIDL + "/modify";
   EnsureConnected();
   SendRequest(strUrl, "POST", "application/json");
   return zqwrltnm.zrupvxru(currentLabelId, dest_folder.UID);
  }
  #endregion
  #region zsost
  /// <summary>
  /// Reads the server's current read state first and returns without a modify request when it
  /// already matches. Otherwise it needs two round trips, and oInfo.Read is updated only after the
  /// modify reply has been read.
  /// </summary>
  public void zvoqtxgj(IxneVexMail.MailInfo oInfo, bool bRead)
  {
   oInfo.Read = GetReadStatus(oInfo);
   if(oInfo.Read == bRead) return;
   string strPost = PrepareSetRead(oInfo, bRead);
   http.zsramdts(strPost);
   http.zsramdtw();
   oInfo.Read = bRead;
  }

  private string PrepareSetRead(IxneVexMail.MailInfo oInfo, bool bRead)
  {
   string strUrl = BaseUrl + "messages/" + oInfo.UIDL + "/modify";
   EnsureConnected();
   SendRequest(strUrl, "POST", "application/json");
   return zqwrltnm.zrupvxrv(bRead);
  }

  private bool GetReadStatus(IxneVexMail.MailInfo oInfo)
  {
   SendGetMinimal(oInfo);
   string resp = http.zsramdtw();
   IxneVexMail.Mail oMail = IxneVexMail.GmailApiResponse.ParseMailInfo(resp, false);
   return oMail.Read;
  }

  private void SendGetMinimal(IxneVexMail.MailInfo oInfo)
  {
   string strUrl = BaseUrl + "messages/" + oInfo.UIDL + "?format=minimal";
   EnsureConnected();
   SendRequest(strUrl, "GET", null);
  }
  #endregion
  #region zdele
  /// <summary>
  /// Deletes the message; the reply is read but not inspected.
  /// </summary>
  public void zvoqtxfx(IxneVexMail.MailInfo oInfo)
  {
   SendDeleteMail(oInfo);
   string resp = http.zsramdtw();
  }

  private void SendDeleteMail(IxneVexMail.MailInfo oInfo)
  {
   string strUrl = BaseUrl + "messages/" + oInfo.UIDL;
   EnsureConnected();
   SendRequest(strUrl, "DELETE", null);
  }
  #endregion
  #region zretr
  /// <summary>
  /// Fetches the raw message, decodes it into bytes, parses those bytes into a Mail through
  /// mailClient and records the decoded byte length as oInfo.Size.
  /// </summary>
  public IxneVexMail.Mail zvoqtxge(IxneVexMail.MailInfo oInfo)
  {
   SendGetRaw(oInfo);
   string resp = http.zsramdtz(oInfo);
   byte[] content = IxneVexMail.GmailApiResponse.ParseGetMail(resp);
   IxneVexMail.Mail oMail = mailClient.zcxciicv(content);
   oInfo.Size = content.Length;
   return oMail;
  }

  private void SendGetRaw(IxneVexMail.MailInfo oInfo)
  {
   string strUrl = BaseUrl + "messages/" + oInfo.UIDL + "?format=raw";
   EnsureConnected();
   SendRequest(strUrl, "GET", null);
  }
  #endregion
  #region zheas
  /// <summary>
  /// Returns only the header bytes, taken from the metadata format of the message.
  /// </summary>
  public byte[] zvoqtxgg(IxneVexMail.MailInfo oInfo)
  {
   SendGetMetadata(oInfo);
   string resp = http.zsramdtz(oInfo);
   return IxneVexMail.GmailApiResponse.ParseGetMailHeader(resp);
  }

  private void SendGetMetadata(IxneVexMail.MailInfo oInfo)
  {
   string strUrl = BaseUrl + "messages/" + oInfo.UIDL + "?format=metadata";
   EnsureConnected();
   SendRequest(strUrl, "GET", null);
  }
  #endregion
  #region zcstfd
  public void zvoqtxgl()
  {
   //doesn't necessary
  }

  /// <summary>
  /// Closing resets the local connection state and then notifies mailClient through zcxciicm;
  /// zvoqtxgi does the same.
  /// </summary>
  public void zvoqtxgm()
  {
   zvoqtxfu();
   mailClient.zcxciicm();
  }

  public void zvoqtxgi() {
   zvoqtxfu();
   mailClient.zcxciicm();
  }

  public void zvoqtxgo()
  {
   //doesn't necessary
  }
  #endregion
  #region zscan
  /// <summary>
  /// Maps the Seen flag onto zvoqtxgj, so this can cost two requests or one, depending on the
  /// server's current state.
  /// </summary>
  public void zvoqtxgt(IxneVexMail.MailInfo oInfo)
  {
   // This writes the state that Flags holds: a message flagged Seen is set read, and any other
   // message is set unread.
   bool bRead = (oInfo.Flags & IxneVexMail.MailFlagsType.Seen) == IxneVexMail.MailFlagsType.Seen;
   zvoqtxgj(oInfo, bRead);
  }
  #endregion
  #region zopifd
  /// <summary>
  /// Selects a folder without contacting the server. It only records the label id and path used by
  /// later calls, but it still throws when the client is not connected.
  /// </summary>
  public void zvoqtxgp(IxneVexMail.Imap4Folder oInfo)
  {
   EnsureConnected();
   currentLabelId = oInfo.UID;
   currentFolderPath = oInfo.FullPath;
  }
  #endregion
  #region zstts
  /// <summary>
  /// Builds the message list with 1-based Index values. When the options ask for all-read or
  /// all-unread, that state is stamped on every entry without a second query. Otherwise a second
  /// query adds is:unread and marks matches unread: with listed messages A, B and C and an unread
  /// result of B, only B gets Read = false.
  /// </summary>
  public IxneVexMail.MailInfo[] zvoqtxgh(IxneVexMail.GetMailInfosParamType oOptions)
  {
   IxneVexMail.MailInfo[] muis = ListMailInfos(oOptions, false);
   for(int i = 0; i < muis.Length; i++){muis[i].Index = i + 1;}
   if(muis.Length == 0){return muis;}
   if(oOptions.zqjoiezi())
   {
    foreach(var m in muis){m.Read = true;}
    return muis;
   }
   else if(oOptions.zqjoiezh())
   {
    foreach(var m in muis){m.Read = false;}
    return muis;
   }
   IxneVexMail.MailInfo[] muis_unread = ListMailInfos(oOptions, true);
   // The dictionary serves only as a set of unread UIDLs, so duplicates in the unread list are
   // harmless. Entries missing from it keep the Read value that ParseMailInfos gave them.
   System.Collections.Generic.Dictionary<string, int> dict = new System.Collections.Generic.Dictionary<string, int>();
   foreach(var m in muis_unread)
   {
    if(!dict.ContainsKey(m.UIDL))dict.Add(m.UIDL, 0);
   }
   foreach(var m in muis)
   {
    if(dict.ContainsKey(m.UIDL))
    {
     m.Read = false;
    }
   }
   return muis;
  }

  /// <summary>
  /// Returns one listing without the unread pass, so Index and Read stay as ParseMailInfos set
  /// them.
  /// </summary>
  public IxneVexMail.MailInfo[] zvoqtxhb(IxneVexMail.GetMailInfosParamType oOptions)
  {
   return ListMailInfos(oOptions, false);
  }

  private IxneVexMail.MailInfo[] ListMailInfos(IxneVexMail.GetMailInfosParamType options, bool unread)
  {
   EnsureConnected();

   //List messages from the specified folder
   string strLabel = (options.GetMailInfosOptions & IxneVexMail.GetMailInfosOptionType.IncludeAllFolders) == IxneVexMail.GetMailInfosOptionType.IncludeAllFolders ? string.Empty:currentLabelId;
   int maxResult = 100;
   string q = options.zqjoiezj();
   // The unread filter is appended to the caller's query. For example, from:x becomes "from:x
   // is:unread", which escapes to from%3Ax%20is%3Aunread.
   if(unread)
   {
    if(string.IsNullOrEmpty(q))
     q = "is:unread";
    else
     q = string.Format("{0} is:unread", q);
   }
   if(!string.IsNullOrEmpty(q))
    q = Uri.EscapeDataString(q);
   string strUrl = string.Format("{0}messages?maxResults={1}&labelIds={2}&q={3}", BaseUrl, maxResult, strLabel, q);
   System.Collections.Generic.List<IxneVexMail.MailInfo> infos = new System.Collections.Generic.List<IxneVexMail.MailInfo>();
   // Fetches pages of up to 100 messages; ParseMailInfos appends each page to infos and returns
   // the token for the next page. The loop ends through the break when no token comes back.
   while(!string.IsNullOrEmpty(strUrl))
   {
    SendRequest(strUrl, "GET", null);
    string nextPageToken = IxneVexMail.GmailApiResponse.ParseMailInfos(http.zsramdtw(), false, ref infos);
    if(string.IsNullOrEmpty(nextPageToken))break;
    strUrl = string.Format("{0}messages?maxResults={1}&labelIds={2}&q={3}&pageToken={4}", BaseUrl, maxResult, strLabel, q, nextPageToken);
   }
   return infos.ToArray();
  }

  public IxneVexMail.Imap4Folder[] zvoqtxgc()
  {
   throw new Exception("GmailApi protocol doesn't support this method!");
  }

  /// <summary>
  /// Reads the message's labels from the minimal format and stores them on oInfo as well as
  /// returning them.
  /// </summary>
  public IxneVexMail.CategoryCollection zvoqtxgb(IxneVexMail.MailInfo oInfo)
  {
   SendGetCategories(oInfo);
   string resp = http.zsramdtw();

   IxneVexMail.CategoryCollection categories = IxneVexMail.GmailApiResponse.ParseCategories(resp);
   oInfo.Categories = categories;
   return categories;
  }

  private void SendGetCategories(IxneVexMail.MailInfo oInfo)
  {
   string strUrl = BaseUrl + "messages/" + oInfo.UIDL + "?format=minimal";
   EnsureConnected();
   SendRequest(strUrl, "GET", null);
  }

  /// <summary>
  /// The current categories are fetched first, so zrupvxrw can build its body from both the old and
  /// the new sets. This costs two requests.
  /// </summary>
  public void zvoqtxgq(IxneVexMail.MailInfo oInfo, IxneVexMail.CategoryCollection categories)
  {
   IxneVexMail.CategoryCollection orgCategories = zvoqtxgb(oInfo);

   string strUrl = string.Format("{0}messages/{1}/modify", BaseUrl, oInfo.UIDL);
   EnsureConnected();
   SendRequest(strUrl, "POST", "application/json");

   http.zsramdts(zqwrltnm.zrupvxrw(orgCategories, categories));
   string resp = http.zsramdtw();

   oInfo.Categories = categories;
  }
  #endregion
  #region unimplemented
  public void zvoqtxgr(IxneVexMail.MailInfo oInfo, string searchText)
  {
   throw new Exception("GmailApi protocol doesn't support this method!");
  }
  public string zvoqtxgs(IxneVexMail.MailInfo oInfo)
  {
   throw new Exception("GmailApi protocol doesn't support this method!");
  }
  public void zvoqtxgu(IxneVexMail.MailInfo oInfo)
  {
   throw new Exception("GmailApi protocol doesn't support this method!");
  }
  public void zvoqtxgv(IxneVexMail.MailInfo oInfo, string strFlags)
  {
   throw new Exception("GmailApi protocol doesn't support this method!");
  }
  public void zvoqtxgw(IxneVexMail.Imap4Folder oFolder)
  {
   throw new Exception("GmailApi protocol doesn't support this method!");
  }
  public void zvoqtxgx(IxneVexMail.Imap4Folder oFolder)
  {
   throw new Exception("GmailApi protocol doesn't support this method!");
  }
  public IxneVexMail.MailInfo[] zvoqtxgy(string searchText)
  {
   throw new Exception("GmailApi protocol doesn't support this method!");
  }
  public string zvoqtxgz(string author)
  {
   throw new Exception("GmailApi protocol doesn't support this method!");
  }
  public string zvoqtxha(IxneVexMail.Imap4Folder oFolder)
  {
   throw new Exception("GmailApi protocol doesn't support this method!");
  }

  public bool zvoqtxfh(int nRetryCount)
  {
   throw new Exception("GmailApi protocol doesn't support this method!");
  }

  public void zvoqtxfi()
  {
   throw new Exception("GmailApi protocol doesn't support this method!");
  }

  public bool zvoqtxfj()
  {
   throw new Exception("GmailApi protocol doesn't support this method!");
  }
  
  public bool zvoqtxhc(int nRetryCount)
  {
   throw new Exception("GmailApi protocol doesn't support this method!");
  }
  #endregion
  /// <summary>
  /// Returns only the root folders; nested folders are reached through each folder's zxnnkhsp list.
  /// </summary>
  public IxneVexMail.Imap4Folder[] zvoqtxgd()
  {
   return GetFolderTree().ToArray();
  }

  /// <summary>
  /// Nests a flat label list. The map is keyed by ServerPath without regard to case, and the first
  /// folder with a given path wins. Folders whose zxnnkhss path has no matching entry get
  /// placeholder folders with NoSelect set. Each folder is then attached to the zxnnkhsp list of
  /// the entry found under its zxnnkhss, or counted as a root when zxnnkhss is empty.
  /// </summary>
  private System.Collections.Generic.List<IxneVexMail.Imap4Folder> BuildFolderTree(System.Collections.Generic.IEnumerable<IxneVexMail.Imap4Folder> folders)
  {
   System.Collections.Generic.Dictionary<string, IxneVexMail.Imap4Folder> map = new System.Collections.Generic.Dictionary<string, IxneVexMail.Imap4Folder>(StringComparer.OrdinalIgnoreCase);
   foreach (var folder in folders)
   {
    if (!map.ContainsKey(folder.ServerPath))
    {
     map.Add(folder.ServerPath, folder);
    }
   }

   IxneVexMail.Imap4Folder oFolder;
   foreach (var folder in folders)
   {
    if (string.IsNullOrEmpty(folder.zxnnkhss))
     continue;

    if (map.ContainsKey(folder.zxnnkhss))
     continue;

    // The walk starts at the missing parent path and moves up one segment at a time. For A/B/C
    // with parent A/B, it creates A/B, then A, skipping any path already in the map and stopping
    // after the last segment.
    string fullpath = folder.zxnnkhss;
    while (true)
    {
     int pos = fullpath.LastIndexOf('/');
     string name = pos != -1 ? fullpath.Substring(pos + 1) : fullpath;

     oFolder = new IxneVexMail.Imap4Folder(fullpath);
     oFolder.Name = name;
     oFolder.NoSelect = true;
     // FullPath uses backslashes, while ServerPath and the map keys keep the server's slashes.
     oFolder.FullPath = fullpath.Replace('/', '\\');

     if (!map.ContainsKey(oFolder.ServerPath))
     {
      map.Add(oFolder.ServerPath, oFolder);
     }

     if (pos == -1)
      break;

     fullpath = fullpath.Substring(0, pos);    
    }
   }

   System.Collections.Generic.List<IxneVexMail.Imap4Folder> rootFolders = new System.Collections.Generic.List<IxneVexMail.Imap4Folder>();
   foreach (string key in map.Keys)
   {
    oFolder = map[key];

    if (string.IsNullOrEmpty(oFolder.zxnnkhss))
    {
     // Only the root named Inbox, compared without regard to case, gets zxnnkhst set.
     if (string.Compare(oFolder.ServerPath, "Inbox", true) == 0)
      oFolder.zxnnkhst = true;

     rootFolders.Add(oFolder);
    }
    else
    {
     if (map.ContainsKey(oFolder.zxnnkhss))
     {
      map[oFolder.zxnnkhss].zxnnkhsp.Add(oFolder);
     }
    }
   }
   return rootFolders;
  }

  private System.Collections.Generic.List<IxneVexMail.Imap4Folder> GetFolderTree()
  {
   string strUrl = BaseUrl + "labels";
   System.Collections.Generic.List<IxneVexMail.Imap4Folder> folders;
   SendRequest(strUrl, "GET", null);
   folders = IxneVexMail.GmailApiResponse.ParseFolders(http.zsramdtw());
   return BuildFolderTree(folders);
  }

  /// <summary>
  /// This does not call EnsureConnected, because zvoqtxfq calls it before the connected flag is
  /// set. Any error raised while sending or reading the request makes the connect fail.
  /// </summary>
  private void ProbeInbox()
  {
   string strUrl = BaseUrl + "labels/INBOX";
   SendRequest(strUrl, "GET", null);
   string resp = http.zsramdtw();
  }

  /// <summary>
  /// Prepares the shared request object. It sets the content type only when one is given, so GET
  /// and DELETE requests leave it as zsramdtp created it. Callers that send a body do so after this
  /// returns.
  /// </summary>
  private void SendRequest(string url, string method, string contentType)
  {
   //send request to server with header and parameters
   http.zsramdtp(url);
   http.zlgqvfsk.Method = method;
   if(!string.IsNullOrEmpty(contentType))
   {
    http.zlgqvfsk.ContentType = contentType;
   }
   http.zsramdtr();
  }

  private string BaseUrl
  {
   get
   {
    if(baseUrl != null)
     return baseUrl;
    return BuildBaseUrl();
   }
  }

  /// <summary>
  /// An empty server gives the public Gmail endpoint followed by Alias, or User when Alias is
  /// empty, and a trailing slash. The empty-server and exact-public-endpoint branches return
  /// without storing the URL, so BaseUrl rebuilds it on every read in those cases.
  /// </summary>
  private string BuildBaseUrl()
  {
   //build the base uri from the email address
   string server = mailServer.Server;
   if(server.Length == 0)
   {
    return string.Format("https://gmail.googleapis.com/gmail/v1/users/{0}/", !string.IsNullOrEmpty(mailServer.Alias)? mailServer.Alias:mailServer.User);
   }
   else if(string.Compare(server, "https://gmail.googleapis.com/gmail/v1/users/", true) == 0)
   {
    return string.Format("{0}{1}/", server, !string.IsNullOrEmpty(mailServer.Alias)? mailServer.Alias:mailServer.User);
   }
   else
   {
    //http://host:port/gmail/v1/users/emailaddress/
    if(server.IndexOf("/") == -1)
    {
     server += string.Format("/gmail/v1/users/{0}/", !string.IsNullOrEmpty(mailServer.Alias)? mailServer.Alias:mailServer.User);
    }

    //http://host/gmail/v1/users/emailaddress/
    if(string.Compare(server, 0, "http", 0, "http".Length) != 0)
    {
     server = "https://" + server;
    }
   }
   baseUrl = server;
   return baseUrl;
  }

  /// <summary>
  /// Guards every operation that needs an open session by throwing a SocketException while the
  /// connected flag is false.
  /// </summary>
  private void EnsureConnected()
  {
   if(!zykyrcwk)
   {
    throw new System.Net.Sockets.SocketException(10057);
   }
  }
 }
