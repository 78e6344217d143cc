/*
 * Carries out IMAP4 folder and message operations by sending protocol commands through zlajxwtg
 * and reading untagged response lines back from zlajxwtj. Each working method first calls
 * zlajxwum, and the message fetches also call zlajxwul before sending. Folder listing builds a
 * tree from LIST results and then marks subscriptions from LSUB. Message listing first SELECTs the
 * folder with zssihxkb, then either runs a UID SEARCH and fetches the matches in batches of 1024,
 * or issues one FETCH over a range. Body and header retrieval read a byte count from the first
 * FETCH line and then read exactly that many raw bytes.
 */
using System;
using System.Text;
using System.Collections.Generic;
using IxneVexMail;

namespace IxneVexMail
{
    partial class zwjmhpxj : IxneVexMail.zwjmhpxt
    {
        public void zssihxju(Imap4Folder fdcFolder)
        {
            string szCmd = "";

            zlajxwum();

            // The server path passes through zwjmhpxo.zdmejxbi before it is wrapped in quotes, the
            // same treatment SELECT and LIST get below.
            szCmd = String.Format("DELETE \"{0}\"", zwjmhpxo.zdmejxbi(fdcFolder.ServerPath));
            zlajxwtg(szCmd);
            zlajxwtj();
        }

        /// <summary>
        /// Reports whether a LIST for the exact path returns any lines. Any exception from the
        /// command, including a server refusal, gives false, but zlajxwum runs outside the try, so
        /// its failures still propagate.
        /// </summary>
        public bool zssihxjv(Imap4Folder fdcFolder)
        {
            zlajxwum();
            string szCmd = String.Format("LIST \"\" \"{0}\"", zwjmhpxo.zdmejxbi(fdcFolder.ServerPath));

            try
            {
                zlajxwtg(szCmd);
                return zlajxwtj().Length > 0;
            }
            catch
            {
                return false;
            }
        }

        public void zssihxjw()
        {
            zlajxwum();
            // zlajxwul runs before EXPUNGE, as it does before the UID FETCH of a message body or
            // header in this class.
            zlajxwul();
            zlajxwtg("EXPUNGE");
            zlajxwtj();
        }

        /// <summary>
        /// Always throws a MailServerException with status "BAD"; callers must expect the throw
        /// rather than an empty collection.
        /// </summary>
        public CategoryCollection zssihxjx(MailInfo fdcMailInfo)
        {
            throw new MailServerException("BAD",
                "BAD IMAP protocol doesn't support the operation!");
        }

        public Imap4Folder[] zssihxjy()
        {
            throw new MailServerException("BAD",
                 "BAD IMAP protocol doesn't support the operation!");
        }

        /// <summary>
        /// A MailServerException from LSUB becomes an empty array, so folder listing still works
        /// when the server refuses LSUB; other exception types propagate.
        /// </summary>
        private IxneVexMail.zwjmhpwc[] zlajxwtx()
        {
            try
            {
                zlajxwtg("LSUB \"\" \"*\"");
                return zlajxwtj();
            }
            catch (IxneVexMail.MailServerException)
            {
                return new zwjmhpwc[] { };
            }
        }

        /// <summary>
        /// Returns only root folders; every other folder is reachable through its parent's zcxihlae
        /// list.
        /// </summary>
        public Imap4Folder[] zssihxjz()
        {
            Dictionary<string, Imap4Folder> fdcDictionary = null;
            IxneVexMail.zwjmhpwc[] response = null;
            Imap4Folder fdcFolder = null;

            zlajxwum();

            // Keys ignore case, so paths differing only in case collapse into one folder.
            fdcDictionary = new Dictionary<string, Imap4Folder>(StringComparer.OrdinalIgnoreCase);
            zlajxwtg("LIST \"\" \"*\"");
            response = zlajxwtj();

            for (int iResponse = 0; iResponse < response.Length; iResponse++)
            {
                fdcFolder = zlajxwty(response[iResponse]);
                // On a duplicate path the first LIST entry is kept and later ones are ignored.
                bool bContainsFolder = fdcDictionary.ContainsKey(fdcFolder.ServerPath);
                if (bContainsFolder == false)
                {
                    fdcDictionary.Add(fdcFolder.ServerPath, fdcFolder);
                }
            }

            // LSUB runs after LIST because it can only flag folders already in the dictionary;
            // subscribed paths that LIST did not return are ignored.
            zwjmhpwc[] subscribedResponse = zlajxwtx();

            for (int iIndex = 0; iIndex < subscribedResponse.Length; iIndex++)
            {
                string fdcServerPath = zlajxwtz(subscribedResponse[iIndex]);
                bool bContainsFolder = fdcDictionary.ContainsKey(fdcServerPath);
                if (bContainsFolder == true)
                {
                    fdcDictionary[fdcServerPath].Subscribed = true;
                }
            }

            List<Imap4Folder> fdcRootFolders = new List<Imap4Folder>();
            foreach (string szKey in fdcDictionary.Keys)
            {
                Imap4Folder fdc = fdcDictionary[szKey];

                // A folder with a null or empty zcxihlah is a root; otherwise zcxihlah is looked
                // up as another folder's server path, making it the parent key.
                bool bRootFolder = String.IsNullOrEmpty(fdc.zcxihlah);
                if (bRootFolder == true)
                {
                    // Only a root whose path equals "INBOX", in any case, gets zcxihlai set.
                    bool bInbox = (String.Compare(fdc.ServerPath, "INBOX", true) == 0);
                    if (bInbox == true)
                    {
                        fdc.zcxihlai = true;
                    }

                    fdcRootFolders.Add(fdc);
                }
                else
                {
                    // A child whose parent path is not in the dictionary is neither attached nor
                    // returned, so it drops out of the result.
                    bool bHasParentFolder = fdcDictionary.ContainsKey(fdc.zcxihlah);
                    if (bHasParentFolder == true)
                    {
                        fdcDictionary[fdc.zcxihlah].zcxihlae.Add(fdc);
                    }
                }
            }

            return fdcRootFolders.ToArray();
        }

        /// <summary>
        /// Turns one LIST line into an Imap4Folder. The reader steps over the leading tokens, takes
        /// the flag list from zblbflye, discards the value read after it, and uses the next value
        /// as the folder name.
        /// </summary>
        private Imap4Folder zlajxwty(zwjmhpwc fdcResponse)
        {
            StringBuilder fdcFlagsBuilder = null;

            zwjmhpxn fdcBufferData = new zwjmhpxn(fdcResponse);
            fdcBufferData.zblbflyf();
            fdcBufferData.zblbflyg();

            string[] szFlags = fdcBufferData.zblbflye();

            fdcBufferData.zblbflyg();

            string szFolderName = (string)fdcBufferData.zblbflyg().zdhodhjd;

            Imap4Folder fdc = new Imap4Folder(szFolderName, zkygkugv);

            fdcFlagsBuilder = new StringBuilder();
            // Flags compare without case. \Noselect sets NoSelect, and \HasChildren or
            // \HasNoChildren set zcxihlag; with neither flag, zcxihlag keeps its default.
            for (int iFlag = 0; iFlag < szFlags.Length; iFlag++)
            {
                string szFlag = szFlags[iFlag];
                if (String.Compare(szFlag, "\\Noselect", true) == 0)
                {
                    fdc.NoSelect = true;
                }
                else if (String.Compare(szFlag, "\\HasChildren", true) == 0)
                {
                    fdc.zcxihlag = true;
                }
                else if (String.Compare(szFlag, "\\HasNoChildren", true) == 0)
                {
                    fdc.zcxihlag = false;
                }

                fdcFlagsBuilder.Append(szFlag);
                fdcFlagsBuilder.Append(" ");
            }

            // All flags are kept, space-joined; {"\HasNoChildren", "\Marked"} becomes
            // "\HasNoChildren \Marked", and no flags gives "".
            fdc.IMAP4FolderFlags = fdcFlagsBuilder.ToString().Trim();
            return fdc;
        }

        /// <summary>
        /// Walks an LSUB line with the same token sequence as zlajxwty but returns only the name,
        /// which must match a LIST path, ignoring case, to mark a subscription.
        /// </summary>
        private string zlajxwtz(zwjmhpwc fdcResponse)
        {
            zwjmhpxn fdcBufferData = new zwjmhpxn(fdcResponse);
            fdcBufferData.zblbflyf();
            fdcBufferData.zblbflyg();
            fdcBufferData.zblbflye();
            fdcBufferData.zblbflyg();

            string szFolderPath = (string)fdcBufferData.zblbflyg().zdhodhjd;
            return szFolderPath;
        }

        /// <summary>
        /// Downloads a whole message by UID. BODY.PEEK leaves the \Seen flag unchanged on the
        /// server.
        /// </summary>
        public Mail zssihxka(MailInfo fdcMailInfo)
        {
            zwjmhpxn fdcByteBuffer = null;
            zwjmhpxm bufferItem = null;

            zlajxwum();

            zlajxwul();
            zlajxwtg(String.Format("UID FETCH {0} (UID BODY.PEEK[])", fdcMailInfo.UIDL));

            // The first response line is read raw rather than through zlajxwtj, because the
            // message bytes that follow it must be read separately.
            fdcByteBuffer = new zwjmhpxn(zkygkugu.ReadLineBin(2048));
            fdcByteBuffer.zblbflyf();
            fdcByteBuffer.zblbflyg();
            fdcByteBuffer.zblbflyg();
            fdcByteBuffer.zblbflyj();

            bufferItem = new zwjmhpxm(zwjmhpxl.zwmrnxxm, null);
            // Scans items until one of kind zwmrnxxr, whose value is the byte count. Hitting
            // zwmrnxxm first, the kind the search loop also treats as end of line, means no count
            // was found, so the remaining responses are drained before throwing.
            while (bufferItem.zdhodhjc != zwjmhpxl.zwmrnxxr)
            {
                bufferItem = fdcByteBuffer.zblbflym();
                if (bufferItem.zdhodhjc == zwjmhpxl.zwmrnxxm)
                {
                    zlajxwtj();
                    throw new MailServerException("BAD", "BAD unexpected FETCH response!");
                }
            }
            // The count is cast to int, so the buffer is exactly as long as the message the server
            // announced.
            byte[] byteData = new byte[(int)bufferItem.zdhodhjd];

            zkygkugu.ClearInputBuffer();
            zkygkugu.ReadWithBuffer(fdcMailInfo, byteData, 0, byteData.Length);
            // After the counted bytes, the rest of the FETCH line is read, then zlajxwtj consumes
            // the final response; skipping either would leave data for the next command.
            zkygkugu.ReadLineBin(2048);
            zlajxwtj();

            Mail fdcMail = zkygkugs.zqajbydd(byteData);
            // Size is set from the downloaded byte count, overwriting any value from an earlier
            // listing.
            fdcMailInfo.Size = byteData.Length;
            return fdcMail;
        }

        /// <summary>
        /// SELECTs the folder in zuhmuned and returns its message count from the EXISTS line, or 0
        /// if none parses.
        /// </summary>
        public int zssihxkb()
        {
            int iMailbox = 0;
            string szCmd;
            IxneVexMail.zwjmhpwc[] Response;
            string szResponse;
            int iIndex;

            zlajxwum();

            szCmd = String.Format("SELECT \"{0}\"", zwjmhpxo.zdmejxbi(zuhmuned));
            zlajxwtg(szCmd);
            Response = zlajxwtj();
            // zkygkugy is set once the SELECT response has been read, even if no EXISTS count is
            // found; a failing command throws before this line.
            zkygkugy = true;

            for (int iResponse = 0; iResponse < Response.Length; iResponse++)
            {
                // Example: "* 12 EXISTS" is upper-cased, cut before " EXISTS" to "* 12", then cut
                // after the first space to "12", giving 12.
                szResponse = Response[iResponse].ToString().ToUpper();
                iIndex = szResponse.IndexOf(" EXISTS");
                if (iIndex == -1)
                {
                    continue;
                }

                szResponse = szResponse.Substring(0, iIndex).Trim();
                iIndex = szResponse.IndexOf(' ');
                if (iIndex == -1)
                {
                    continue;
                }

                szResponse = szResponse.Substring(iIndex + 1);
                if (ParseUtil.TryParseInt32(szResponse, out iMailbox))
                {
                    return iMailbox;
                }
            }

            return iMailbox;
        }

        /// <summary>
        /// Like zssihxka but fetches only the header section and returns the raw bytes, without
        /// parsing them or updating fdcMailInfo.Size.
        /// </summary>
        public byte[] zssihxkc(MailInfo fdcMailInfo)
        {
            zwjmhpxn fdcByteBuffer = null;
            zwjmhpxm bufferItem = null;

            zlajxwum();

            zlajxwul();
            zlajxwtg(String.Format("UID FETCH {0} (UID BODY.PEEK[HEADER])", fdcMailInfo.UIDL));

            fdcByteBuffer = new zwjmhpxn(zkygkugu.ReadLineBin(2048));
            fdcByteBuffer.zblbflyf();
            fdcByteBuffer.zblbflyg();
            fdcByteBuffer.zblbflyg();
            fdcByteBuffer.zblbflyj();

            bufferItem = new zwjmhpxm(zwjmhpxl.zwmrnxxm, null);
            while (bufferItem.zdhodhjc != zwjmhpxl.zwmrnxxr)
            {
                bufferItem = fdcByteBuffer.zblbflym();
                if (bufferItem.zdhodhjc == zwjmhpxl.zwmrnxxm)
                {
                    zlajxwtj();
                    throw new MailServerException("BAD", "BAD unexpected FETCH response!");
                }
            }
            byte[] byteData = new byte[(int)bufferItem.zdhodhjd];

            zkygkugu.ClearInputBuffer();
            zkygkugu.Read(byteData, 0, byteData.Length, true);
            zkygkugu.ReadLineBin(2048);
            zlajxwtj();

            return byteData;
        }

        /// <summary>
        /// Runs UID SEARCH with the caller's criteria inserted verbatim, collects matching UIDs,
        /// and hands them to zlajxwub.
        /// </summary>
        private MailInfo[] zlajxwua(string
            szCriteria, bool bHeaderOnly)
        {
            zwjmhpxn fdcByteBuffer = null;
            zwjmhpxm bufferItem = null;

            zlajxwum();

            List<string> uidList = new List<string>();

            // CHARSET UTF-8 is added only when zkygkuhb is true.
            string szCmd = zkygkuhb ?
                String.Format("UID SEARCH CHARSET UTF-8 {0}", szCriteria)
                : String.Format("UID SEARCH {0}", szCriteria);

            zlajxwtg(szCmd);
            IxneVexMail.zwjmhpwc[] Response = zlajxwtj();

            for (int iResponse = 0; iResponse < Response.Length; iResponse++)
            {
                fdcByteBuffer = new zwjmhpxn(
                    Response[iResponse]);
                fdcByteBuffer.zblbflyf();

                string szCmdName = fdcByteBuffer.zblbflyg().zdhodhjd.ToString();
                // Only lines whose command token is SEARCH, in any case, supply UIDs; other
                // untagged lines are skipped.
                if (String.Compare(szCmdName, "SEARCH", true) != 0)
                {
                    continue;
                }

                while (true)
                {
                    bufferItem = fdcByteBuffer.zblbflym();

                    // Items of kind zwmrnxxm end the line; only zwmrnxxo items are taken as UIDs
                    // and other kinds are ignored.
                    if (bufferItem.zdhodhjc == zwjmhpxl.zwmrnxxm)
                        break;

                    if (bufferItem.zdhodhjc == zwjmhpxl.zwmrnxxo)
                    {
                        uidList.Add((string)bufferItem.zdhodhjd);
                    }
                }
            }

            return zlajxwub(uidList.ToArray(), bHeaderOnly);
        }

        /// <summary>
        /// Fetches size and flags, plus ENVELOPE when bHeaderOnly, for the given UIDs. An empty
        /// array sends no command and returns an empty result.
        /// </summary>
        private MailInfo[] zlajxwub(string[] szUidArray,
            bool bHeaderOnly)
        {
            int fetch_size = 1024;
            int totalSize = 0;
            int uidIndex = 0;
            List<MailInfo> fdcMailInfos = new List<MailInfo>();

            // In UID-only mode no FETCH is sent; each UID gets a MailInfo with a 1-based Index in
            // array order.
            if (zkygkugs._IMAP4UIDOnly == true)
            {
                for (int i = 0; i < szUidArray.Length; i++)
                {
                    MailInfo fdcMailInfo = new MailInfo();
                    fdcMailInfo.UIDL = szUidArray[i];
                    fdcMailInfo.Index = i + 1;
                    fdcMailInfos.Add(fdcMailInfo);
                }

                return fdcMailInfos.ToArray();
            }

            totalSize = szUidArray.Length;
            uidIndex = 0;

            while (totalSize > 0)
            {
                // Batches hold at most 1024 UIDs: 2500 UIDs go out as 1024, 1024 and 452.
                int count = (totalSize <= fetch_size) ? totalSize : fetch_size;

                StringBuilder fdcUidsBuilder = new StringBuilder();
                for (int k = 0; k < count; k++)
                {
                    fdcUidsBuilder.Append(szUidArray[uidIndex++]);
                    fdcUidsBuilder.Append(",");
                }

                totalSize -= count;

                string szCmd;
                if (bHeaderOnly == true)
                {
                    // The trailing comma is trimmed, so "4,9,15," becomes the set "4,9,15".
                    szCmd = String.Format(
                        "UID FETCH {0} (UID RFC822.SIZE FLAGS ENVELOPE)", fdcUidsBuilder.ToString().Trim(" \t\r\n,".ToCharArray()));
                }
                else
                {
                    szCmd = String.Format(
                        "UID FETCH {0} (UID RFC822.SIZE FLAGS)", fdcUidsBuilder.ToString().Trim(" \t\r\n,".ToCharArray()));
                }

                zlajxwtg(szCmd);
                IxneVexMail.zwjmhpwc[] fdcResponseArray = zlajxwtj();

                for (int responseIndex = 0; responseIndex < fdcResponseArray.Length; responseIndex++)
                {
                    MailInfo fdcMailInfo = zlajxwui(fdcResponseArray[responseIndex], bHeaderOnly);
                    if (fdcMailInfo != null)
                    {
                        // Index counts across all batches from 1 and skips responses zlajxwui
                        // turns into null, so it is a position in the result, not a server
                        // sequence number.
                        fdcMailInfo.Index = fdcMailInfos.Count + 1;
                        fdcMailInfos.Add(fdcMailInfo);
                    }
                }

                fdcUidsBuilder.Remove(0, fdcUidsBuilder.Length);
            }

            return fdcMailInfos.ToArray();
        }

        public MailInfo[] zssihxkd(GetMailInfosParamType fdcParam)
        {
            // The public listing always asks for the non-header form, without ENVELOPE.
            return zlajxwuc(fdcParam, false);
        }

        private MailInfo[] zlajxwuc(GetMailInfosParamType fdcParam,
            bool bHeaderOnly)
        {
            zlajxwum();

            List<MailInfo> fdcMailInfos = new List<MailInfo>();

            // The folder is selected first; with 0 messages nothing is fetched and an empty array
            // is returned.
            int iMailBox = zssihxkb();
            if (iMailBox == 0)
            {
                return fdcMailInfos.ToArray();
            }

            // A non-empty search string from zblywpgw switches to the UID SEARCH path, ignoring
            // any range.
            string szSearch = fdcParam.zblywpgw();
            if (!String.IsNullOrEmpty(szSearch))
            {
                return zlajxwua(szSearch, bHeaderOnly);
            }

            string szCmd = "FETCH 1:*";
            // Without a search string the default covers every message; zwotxjyh is checked before
            // zwotxjyi, so a sequence range wins if both are set.
            if (fdcParam.zwotxjyh == true)
            {
                szCmd = String.Format("FETCH {0}", fdcParam.SeqRange);
            }
            else if (fdcParam.zwotxjyi == true)
            {
                szCmd = String.Format(
                    "UID FETCH {0}", fdcParam.UIDRange);
            }

            // Header-only requests ENVELOPE even in UID-only mode. Example: zwotxjyi set, UIDRange
            // "100:200", not UID-only, gives "UID FETCH 100:200 (UID RFC822.SIZE FLAGS)".
            if (bHeaderOnly == true)
            {
                szCmd += " (UID RFC822.SIZE FLAGS ENVELOPE)";
            }
            else if (zkygkugs._IMAP4UIDOnly == false)
            {
                szCmd += " (UID RFC822.SIZE FLAGS)";
            }
            else
            {
                szCmd += " (UID)";
            }

            zlajxwtg(szCmd);
            IxneVexMail.zwjmhpwc[] szResponses = zlajxwtj();

            for (int iResponse = 0; iResponse < szResponses.Length; iResponse++)
            {
                MailInfo fdcMailInfo = zlajxwui(szResponses[iResponse], bHeaderOnly);
                if (fdcMailInfo != null)
                {
                    // As in zlajxwub, Index numbers the kept results from 1 in response order.
                    fdcMailInfo.Index = fdcMailInfos.Count + 1;
                    fdcMailInfos.Add(fdcMailInfo);
                }
            }

            return fdcMailInfos.ToArray();
        }
    }
}
