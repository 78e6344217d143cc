/*
 * Carries out IMAP commands for one connection: appending a raw message, creating, deleting and
 * selecting folders, running a search whose message numbers are fetched in sorted chunks of 500,
 * reading a message count through STATUS, moving, copying and trashing messages, fetching and
 * parsing a message, and setting the \Seen flag. Most methods send a command string or bytes
 * through zsdjdckl and read the reply with zjwujqzc or zjtucypf. A reply that zwjmhpxc.zjyemvhw
 * rejects becomes a zwjmhpzj carrying zjnoygyr. The methods share the current folder m_Folder, the
 * count m_nMessageCount, the peek switch m_bPeek and the lists m_ReceivedMessageList and
 * m_MessageItems, which zsjbnjfd and zsylytbn fill and which several methods clear before use,
 * while m_ServerType picks per-server variants.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Runtime.InteropServices;
using System.Net.Sockets;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Pkcs;

namespace IxneVexMail
{
    internal partial class zwjmhpxb : zwjmhpxt
    {
        /// <summary>
        /// Appends badMessage to folder as an IMAP literal in two round trips: first the APPEND
        /// line announcing the literal size, then, after the server's continuation reply, the
        /// message bytes themselves. badFlags is placed inside the parentheses as given, so an
        /// empty string sends an empty flag list.
        /// </summary>
        public async Task zssihxlo(Imap4Folder folder, Byte[] badMessage, string badFlags, DateTime badReceivedDateTime)
        {
            Byte[] badMessageTemp;
            // The last two bytes of badMessage are not sent, so the input must be at least two
            // bytes long or the array size goes negative and throws; a 1002-byte input yields a
            // 1000-byte literal.
            badMessageTemp = new Byte[badMessage.Length - 2];
            Buffer.BlockCopy(badMessage, 0, badMessageTemp, 0, badMessageTemp.Length);
            Byte[] appendData;
            string appendResponse;
            string appendString;
            // A date-time whose date part equals DateTime.MinValue leaves the date out of the
            // command. Otherwise it is formatted with the invariant culture and its offset loses
            // the colon, so an offset of +02:00 is sent as +0200 after a space.
            if (badReceivedDateTime.Date != System.DateTime.MinValue)
                appendString = "APPEND " + this.zqtxzuej(folder.FolderFullName) + " (" + badFlags + ") " + "\"" + badReceivedDateTime.ToString("dd-MMM-yyyy HH:mm:ss ", System.Globalization.CultureInfo.InvariantCulture) + badReceivedDateTime.ToString("zzz", System.Globalization.CultureInfo.InvariantCulture).Replace(":", "") + "\"" + " {" + badMessageTemp.Length.ToString() + "}\r\n";
            else
                appendString = "APPEND " + this.zqtxzuej(folder.FolderFullName) + " (" + badFlags + ") {" + badMessageTemp.Length.ToString() + "}\r\n";

            // The size announced in braces is the byte count of badMessageTemp, which is why the
            // body is later written as raw bytes rather than re-encoded text.
            appendData = Encoding.UTF8.GetBytes(appendString);
            await this.zsdjdckl(appendData);

            appendResponse = await this.zjwujqzc();
            // The server must answer with a line starting with + before the literal may be sent;
            // any other reply aborts before the message bytes go out.
            if (!appendResponse.StartsWith("+"))
                throw new zwjmhpzj(zwjmhpil.zajutsox(6852232912691901276L), this.zjnoygyr);

            // The reply read after the body is the final result of the APPEND and is checked with
            // zwjmhpxc.zjyemvhw.
            await this.zsdjdckl(badMessageTemp);
            appendResponse = await this.zjwujqzc();
            if (!zwjmhpxc.zjyemvhw(appendResponse))
                throw new zwjmhpzj(zwjmhpil.zajutsox(3466207332222927172L), appendResponse, this.zjnoygyr);
        }

        /// <summary>
        /// Creates a child folder named badName under badFolder, or a top-level folder when
        /// badFolder has an empty full name, then subscribes to it through isubscribeFolder and
        /// returns an Imap4Folder for it that takes badFolder's delimiter even at top level.
        /// </summary>
        public async Task<Imap4Folder> zssihxlc(Imap4Folder badFolder, String badName)
        {
            string createFolderString;
            if (badFolder.FolderFullName == "")
            {
                createFolderString = "CREATE " + this.zqtxzuej(badName) + "\r\n";
            }
            else
            {
                // The path is the parent's full name, its delimiter and the new name: with parent
                // A, delimiter / and name B the server is asked to create A/B.
                createFolderString = "CREATE " + this.zqtxzuej(badFolder.FolderFullName + badFolder.Delimiter + badName) + "\r\n";
            }

            await this.zsdjdckl(createFolderString);
            string response = await this.zjwujqzc();
            if (!zwjmhpxc.zjyemvhw(response))
                throw new zwjmhpzj(zwjmhpil.zajutsox(3484120830305395769L), response, this.zjnoygyr);

            Imap4Folder newFolder;
            // The same path rule is repeated for the returned object, so its full name matches the
            // one CREATE was sent with.
            if (badFolder.FolderFullName != "")
                newFolder = new Imap4Folder(badFolder.FolderFullName + badFolder.Delimiter + badName, badFolder.Delimiter);
            else
                newFolder = new Imap4Folder(badName, badFolder.Delimiter);
            // Subscription happens only after CREATE succeeded; a rejected CREATE throws before
            // any subscription is tried.
            await isubscribeFolder(newFolder);
            return newFolder;

        }

        /// <summary>
        /// Deletes badFolder on the server by its full name; the local Imap4Folder object is not
        /// changed.
        /// </summary>
        public async Task zssihxld(Imap4Folder badFolder)
        {
            string createFolderString;
            createFolderString = "DELETE " + this.zqtxzuej(badFolder.FolderFullName) + "\r\n";

            await this.zsdjdckl(createFolderString);
            string response = await this.zjwujqzc();
            if (!zwjmhpxc.zjyemvhw(response))
                throw new zwjmhpzj(zwjmhpil.zajutsox(6853413598130477539L), response, this.zjnoygyr);

        }

        /// <summary>
        /// Selects badFolder and fills its selectable, marked and read-write properties from the
        /// split reply. Returns false when the reply is neither accepted by zwjmhpxc.zjyemvhw nor
        /// has a second token matching a constant case-insensitively, and true otherwise unless a
        /// branch throws.
        /// </summary>
        public async Task<bool> zssihxle(Imap4Folder badFolder)
        {
            if (badFolder.FolderFullName.Length > 0)
            {
                // On any server type other than MicrosoftExchangeServer a folder named INBOX in
                // any letter case counts as selected at once: no command is sent and no property
                // is updated.
                if (this.m_ServerType != ServerType.MicrosoftExchangeServer && badFolder.FolderFullName.ToUpper() == "INBOX")
                {
                    return true;
                }
            }

            string commandString;
            commandString = "SELECT " + this.zqtxzuej(badFolder.FolderFullName) + "\r\n";

            await this.zsdjdckl(commandString);
            string response = await this.zjwujqzc();

            String[] arr = null;
            char[] dilimit = { ' ', '\t' };
            // The reply is split on spaces and tabs only, so tokens can still carry punctuation;
            // the branches below look for markers inside tokens instead of matching whole tokens.
            arr = response.Split(dilimit);
            // The reply must hold at least one space or tab, since arr[1] is read here.
            bool bSel = zwjmhpxc.zjyemvhw(response) || String.Compare(arr[1], zwjmhpil.zajutsox(6853413598130477620L), true) == 0;
            if (!bSel)
                return false;

            int nPos;
            // The loop body runs once: every branch ends in break or falls through to the final
            // break, so break acts as a jump to the closing return true.
            while (true)
            {
                if (String.Compare(arr[1], zwjmhpil.zajutsox(6853413598130477559L), true) == 0)
                {
                    // Under this branch a reply of exactly three tokens marks the folder not
                    // selectable without further checks.
                    if (arr.Length == 3)
                    {
                        badFolder.IsSelectable = false;
                    }
                    else if (arr.Length > 3)
                    {
                        // The scan starts at the third token and looks for one of two opening
                        // markers; the text after the marker, up to but not including the token's
                        // last character, is taken as an attribute list.
                        for (int i = 2; i < arr.Length; i++)
                        {
                            nPos = arr[i].IndexOf(zwjmhpil.zajutsox(6853413598130477569L));
                            if (nPos == -1)
                                nPos = arr[i].IndexOf(zwjmhpil.zajutsox(6853413598130477563L));
                            if (nPos != -1)
                            {
                                if (arr[i].Length >= nPos + 2)
                                {
                                    // For a token of length 10 with the marker at position 2, the
                                    // substring starts at 3 and is 6 long, covering positions 3 to
                                    // 8 and dropping the final character at 9.
                                    string nameString = arr[i].Substring(nPos + 1, arr[i].Length - nPos - 2);
                                    // The split attribute names are kept apart from arr, so the
                                    // outer loop index and bound still refer to the reply tokens.
                                    String[] attrs = nameString.Split(new Char[] { ' ', ',' });
                                    // Array.BinarySearch needs the array sorted by the same
                                    // default comparer, which Array.Sort provides; a result of
                                    // zero or more means the constant is present.
                                    Array.Sort(attrs);
                                    int nPos1 = Array.BinarySearch(attrs, zwjmhpil.zajutsox(6853413598130477538L));
                                    if (nPos1 >= 0)
                                    {
                                        badFolder.IsSelectable = false;
                                        break;
                                    }

                                    // This inner loop advances the same i as the outer loop, so
                                    // the tokens it checks one by one for the constant are not
                                    // scanned again by the outer loop; it stops at a token holding
                                    // one of two closing markers or when the constant is found.
                                    for (i++; i < arr.Length; i++)
                                    {
                                        nameString = arr[i];
                                        attrs = nameString.Split(new Char[] { ' ', ',' });
                                        Array.Sort(attrs);
                                        nPos1 = Array.BinarySearch(attrs, zwjmhpil.zajutsox(6853413598130477538L));
                                        if (nPos1 >= 0)
                                        {
                                            badFolder.IsSelectable = false;
                                            break;
                                        }

                                        nPos = arr[i].IndexOf(zwjmhpil.zajutsox(6851325873384082661L));
                                        if (nPos == -1)
                                            nPos = arr[i].IndexOf(zwjmhpil.zajutsox(6851325873384082667L));
                                        if (nPos != -1)
                                        {
                                            break;
                                        }
                                    }

                                    // Finding the constant in either loop ends the scan at once;
                                    // otherwise the outer loop goes on past the closing token and
                                    // can meet a later opening marker.
                                    if (badFolder.IsSelectable == false)
                                        break;
                                }
                            }
                        }
                    }

                    break;
                }
                else if (String.Compare(arr[1], zwjmhpil.zajutsox(6853413598130477562L), true) == 0)
                {
                    // Here a three-token reply clears both marked and unmarked; longer replies are
                    // scanned from the fourth token.
                    if (arr.Length == 3)
                    {
                        badFolder.IsMarked = false;
                        badFolder.IsUnmarked = false;
                        break;
                    }

                    for (int i = 3; i < arr.Length; i++)
                    {
                        // A token containing either marker must equal one of three constants in
                        // full, ignoring case: the first clears both flags and stops, the next two
                        // set unmarked or marked and keep scanning, so the last such token wins;
                        // any other token with a marker throws.
                        nPos = arr[i].IndexOf(zwjmhpil.zajutsox(7899644331792404185L));
                        if (nPos == -1)
                            nPos = arr[i].IndexOf(zwjmhpil.zajutsox(4813293476163045632L));
                        if (nPos != -1)
                        {
                            if (string.Compare(arr[i], zwjmhpil.zajutsox(7899644331792404194L), StringComparison.OrdinalIgnoreCase) == 0)
                            {
                                badFolder.IsMarked = false;
                                badFolder.IsUnmarked = false;
                                break;
                            }

                            if (string.Compare(arr[i], zwjmhpil.zajutsox(7899644331792404182L), StringComparison.OrdinalIgnoreCase) == 0)
                            {
                                badFolder.IsUnmarked = true;
                                badFolder.IsMarked = false;
                            }
                            else if (string.Compare(arr[i], zwjmhpil.zajutsox(7899644331792404173L), StringComparison.OrdinalIgnoreCase) == 0)
                            {
                                badFolder.IsUnmarked = false;
                                badFolder.IsMarked = true;
                            }
                            else
                            {
                                throw new zwjmhpzj(zwjmhpil.zajutsox(4813293476163046847L), this.zjnoygyr);
                            }
                        }
                    }
                }
                else if (String.Compare(arr[1], zwjmhpil.zajutsox(6853413598130477553L), true) == 0)
                {
                    // nFlags records which of two constants the fourth token equals exactly and
                    // case-sensitively: 2 for the first, 1 for the second; any other value throws
                    // with the reply appended to the message.
                    int nFlags = 0;
                    if (arr[3] == zwjmhpil.zajutsox(6853413598130477557L))
                    {
                        nFlags = 2;
                    }
                    else if (arr[3] == zwjmhpil.zajutsox(-8391713831655154179L))
                    {
                        nFlags = 1;
                    }
                    else
                    {
                        throw new zwjmhpzj(zwjmhpil.zajutsox(6853413598130477551L) + response, this.zjnoygyr);
                    }

                    // The third token must contain a marker that is not its last character; only
                    // then is the mode applied, with nFlags 1 giving ReadWriteMode true and 2
                    // giving false, else it throws.
                    nPos = arr[2].IndexOf(zwjmhpil.zajutsox(6853413598130477540L));
                    if (nPos != -1 && arr[2].Length > nPos + 1)
                    {
                        if (nFlags == 1)
                        {
                            badFolder.ReadWriteMode = true;
                        }
                        else
                        {
                            badFolder.ReadWriteMode = false;
                        }
                    }
                    else
                    {
                        throw new zwjmhpzj(zwjmhpil.zajutsox(6853413598130477551L) + response, this.zjnoygyr);
                    }
                }

                break;
            }

            return true;
        }

        /// <summary>
        /// Runs a search in badFolder with badSearchCondition, then fetches the found messages in
        /// sorted chunks of 500 numbers, collects them in m_MessageItems and sets
        /// badFolder.MailCount to the number collected.
        /// </summary>
        public async Task zssihxlu(Imap4Folder badFolder, string badSearchCondition)
        {
            if (m_ReceivedMessageList != null)
            {
                m_ReceivedMessageList.Clear();
            }
            // zsjbnjfd works on this fresh list, and the code below reads its entries back by
            // casting each to MailItem.
            m_ReceivedMessageList = new ArrayList();

            m_MessageItems.Clear();

            await zsjbnjfd(badFolder, zwjmhpil.zajutsox(6853413598130477534L), badSearchCondition);

            int i, l;
            MailItem item;

            l = m_ReceivedMessageList.Count;
            // An empty result sets MailCount to 0 and fetches nothing.
            if (l == 0)
            {
                badFolder.MailCount = 0;
                return;
            }

            var numList = new List<int> { };

            for (i = 0; i < l; i++)
            {
                item = (MailItem)(m_ReceivedMessageList[i]);
                // Num is parsed as an int, so a non-numeric value throws FormatException; parsing
                // first makes the sort numeric, so 9 comes before 10 rather than after it as text
                // would.
                numList.Add(int.Parse(item.Num));
            }

            numList.Sort();

            // With 1200 numbers the blocks hold 500, 500 and 200 numbers.
            int groupCount = 500;
            var blocks = numList.blocks(groupCount);
            int nStartPos = 0;
            this.m_MessageItems.Clear();

            foreach (var block in blocks)
            {
                // m_StartChunkPos is 1-based and advances by groupCount per block, with the base
                // capped at m_nMessageCount - 1: with m_nMessageCount 800 the three blocks above
                // start at 1, 501 and 800, because 1000 is capped to 799.
                this.m_StartChunkPos = nStartPos + 1;
                this.m_ChunkCount = block.Count();
                nStartPos = nStartPos + groupCount;
                if (nStartPos > this.m_nMessageCount - 1)
                {
                    nStartPos = this.m_nMessageCount - 1;
                }

                // zsylytbn fetches this block, and what lands in m_ReceivedMessageList is moved
                // into m_MessageItems and cleared so the next block starts from an empty list.
                await zsylytbn(block);

                this.m_MessageItems.AddRange(this.m_ReceivedMessageList);
                this.m_ReceivedMessageList.Clear();
            }

            // Left as an empty list after the run, so callers can call Clear on it.
            this.m_ReceivedMessageList = new ArrayList();
            badFolder.MailCount = m_MessageItems.Count;
            return;
        }

        /// <summary>
        /// Sends CLOSE and reads its reply through zjtucypf, keyed by the same constant later used
        /// as the error text; a rejected reply throws.
        /// </summary>
        public async Task zssihxlv()
        {
            string closeCommand = "CLOSE\r\n";
            await this.zsdjdckl(closeCommand);
            string response = await zjtucypf(zwjmhpil.zajutsox(6853413598130477527L));
            if (!zwjmhpxc.zjyemvhw(response))
                throw new zwjmhpzj(zwjmhpil.zajutsox(6853413598130477527L), response, this.zjnoygyr);
        }

        /// <summary>
        /// Returns a message count parsed from the fifth token of a STATUS reply. The mailbox is
        /// m_SearchApp when set, otherwise the current folder m_Folder; either name passes through
        /// zquxzuvr and then zqtxzuej, and each branch appends its own constant.
        /// </summary>
        public async Task<int> zssihxli()
        {
            string nameURLEncodedCapa = null;
            if (this.m_SearchApp != null)
            {
                nameURLEncodedCapa = this.zquxzuvr(this.m_SearchApp);
            }

            string statusCommand;
            if (nameURLEncodedCapa != null)
            {
                statusCommand = "STATUS " + this.zqtxzuej(nameURLEncodedCapa) + zwjmhpil.zajutsox(9010947295337598593L);
                // m_SearchApp is consumed by one call: clearing it makes the next call fall back
                // to m_Folder.
                this.m_SearchApp = null;
            }
            else
            {
                string nameURLEncoded = this.zquxzuvr(this.m_Folder.FolderFullName);
                statusCommand = "STATUS " + this.zqtxzuej(nameURLEncoded) + zwjmhpil.zajutsox(9010947334720458449L);
            }

            await this.zsdjdckl(statusCommand);
            string response = await this.zjwujqzc();

            String[] arr = null;
            char[] dilimit = { ' ', '\t' };
            arr = response.Split(dilimit);

            // The reply must be accepted and its second token must match a constant ignoring case;
            // otherwise it throws with the reply attached.
            if (!zwjmhpxc.zjyemvhw(response) || String.Compare(arr[1], zwjmhpil.zajutsox(6853413598130477484L), true) != 0)
                throw new zwjmhpzj(zwjmhpil.zajutsox(6853413598130477520L), response, this.zjnoygyr);

            // The fourth token must contain an opening parenthesis, and the fifth token is taken
            // as the count, so int.Parse throws if that token holds anything but an integer.
            int nPos = arr[3].IndexOf("(");
            if (nPos == -1)
                throw new zwjmhpzj(zwjmhpil.zajutsox(6853413598130477520L) + response, this.zjnoygyr);

            string messageCount = arr[4];
            int count = int.Parse(messageCount);

            return count;
        }

        /// <summary>
        /// Moves the message with UID mailInfo.UIDL to destFolder by one command. On success the
        /// origin folder, falling back to m_Folder when none is set, gets zbyrvvkp for the message
        /// and destFolder.MailCount rises by one.
        /// </summary>
        public async Task zssihxlp(MailInfo mailInfo, Imap4Folder destFolder)
        {
            string uid = mailInfo.UIDL;
            string moveCommand = zwjmhpil.zajutsox(6853413598130477555L) + uid + " " + this.zqtxzuej(destFolder.FolderFullName) + "\r\n";

            await this.zsdjdckl(moveCommand);
            string response = await zjtucypf(zwjmhpil.zajutsox(6853413598130477555L));
            if (zwjmhpxc.zjyemvhw(response))
            {
                if (mailInfo.Origin == null)
                    mailInfo.Origin = m_Folder;
                mailInfo.Origin.zbyrvvkp(mailInfo);

                destFolder.MailCount = destFolder.MailCount + 1;
            }
            else
            {
                // A rejected move throws on every server type except YahooMailBasicServer, which
                // instead goes through zsdjfdfd and then the same bookkeeping as a successful
                // move.
                if (this.m_ServerType != ServerType.YahooMailBasicServer)
                {
                    throw new zwjmhpzj(zwjmhpil.zajutsox(4813293476163046475L) + response, this.zjnoygyr);
                }

                await zsdjfdfd(mailInfo, destFolder);

                if (mailInfo.Origin == null)
                    mailInfo.Origin = m_Folder;
                mailInfo.Origin.zbyrvvkp(mailInfo);

                destFolder.MailCount = destFolder.MailCount + 1;
            }

            // The new origin is destFolder with a value zwjmhpxc.zdgfmzal derives from the count
            // after the increment, so a destination holding 4 messages before the move passes 5.
            mailInfo.SetOrigin(destFolder, zwjmhpxc.zdgfmzal(destFolder.MailCount));
        }

        /// <summary>
        /// Runs zsdjoipl to destFolder, updates the origin folder by UID and counts the message
        /// into destFolder. Unlike the move method above, Origin is not defaulted here, so
        /// mailInfo.Origin must already be set.
        /// </summary>
        public async Task zssihxlq(MailInfo mailInfo, Imap4Folder destFolder)
        {
            await zsdjoipl(mailInfo, destFolder);
            mailInfo.Origin.zqufnegf(mailInfo.UIDL);
            destFolder.MailCount = destFolder.MailCount + 1;
            mailInfo.SetOrigin(destFolder, zwjmhpxc.zdgfmzal(destFolder.MailCount));
        }

        /// <summary>
        /// Sends the message to m_Folders.Trash through zsdjoipl, runs zsdjppdh when bExpunge is
        /// true, and lowers m_Folder.MailCount by one. A current folder with an empty full name
        /// throws first, with an error code built by zwjmhtmk.zqrtagqb.
        /// </summary>
        public async Task zssihxll(MailInfo mailInfo, bool bExpunge)
        {
            if (m_Folder.FolderFullName.Length == 0)
                throw new zwjmhpzj(zwjmhpil.zajutsox(4813293476163045898L))
                    {
                        ErrorCode = zwjmhtmk.zqrtagqb(-2, "zxxteknca")
                    };

            // zqufnegf runs on the current folder before the server call; if zsdjoipl or zsdjppdh
            // throws, that local step has already happened and MailCount keeps its old value.
            m_Folder.zqufnegf(mailInfo.UIDL);
            Imap4Folder trashFolder = m_Folders.Trash;
            await zsdjoipl(mailInfo, trashFolder);
            if (bExpunge)
            {
                await zsdjppdh();
            }

            m_Folder.MailCount = m_Folder.MailCount - 1;
        }

        /// <summary>
        /// Sends a UID-based command for badInfo and, when it is accepted, refreshes badInfo from a
        /// search on m_Folder for its UID. Returns false if the command is rejected or the search
        /// finds nothing, true otherwise.
        /// </summary>
        private async Task<bool> zmdwoalz(MailInfo badInfo)
        {
            string command = zwjmhpil.zajutsox(8585361988040684931L) + badInfo.UIDL + zwjmhpil.zajutsox(8585361963791674323L);
            await this.zsdjdckl(command);
            string response = await zjtucypf(zwjmhpil.zajutsox(6853413598130477615L));
            if (!zwjmhpxc.zjyemvhw(response))
                return false;

            // A Size of 0 returns true without searching; Size must parse as an int or this
            // throws.
            if (int.Parse(badInfo.Size) == 0)
                return true;

            // Both shared lists are cleared here, so results collected earlier by the chunked
            // search are gone after this call.
            m_ReceivedMessageList.Clear();
            m_MessageItems.Clear();

            await zsjbnjfd(m_Folder, zwjmhpil.zajutsox(6853413598130477613L), zwjmhpil.zajutsox(8585361937340913801L) + badInfo.UIDL);

            if (m_ReceivedMessageList.Count == 0)
                return false;

            // Only the first search result is used to update badInfo.
            badInfo.UpdateFromAnother((MailInfo)m_ReceivedMessageList[0]);
            return true;
        }

        /// <summary>
        /// Runs zsdjoipl with the current folder as target and removes the UID from the origin;
        /// when the message is not the last by index, it reads the entry zndurigz returns for Index
        /// - 1, passes it to zbyrvvkp, lowers m_nMessageCount and calls zqufnegi on later entries.
        /// </summary>
        public async Task zssihxlj(MailInfo badInfo)
        {
            Imap4Folder folder = m_Folder;
            await zsdjoipl(badInfo, folder);

            badInfo.Origin.zqufnegf(badInfo.UIDL);

            // Index is 1-based and the test holds for any index below m_nMessageCount: with 10
            // messages, Index 4 passes since 3 <= 8, while Index 10 fails since 9 > 8 and nothing
            // more is done.
            if ((badInfo.Index - 1) <= m_nMessageCount - 2)
            {
                MailInfo nextInfo = badInfo.Origin.zndurigz(badInfo.Index - 1);
                if (nextInfo != null)
                {
                    // If reading that entry yields null the method returns at once, leaving
                    // m_nMessageCount and badInfo.UIDL unchanged.
                    if (await zssihxlg(nextInfo) == null)
                        return;
                    folder.zbyrvvkp(nextInfo);
                    m_nMessageCount--;
                    // m_nMessageCount was already lowered, so this bound is one less than in the
                    // first test.
                    while ((nextInfo.Index - 1) <= m_nMessageCount - 2)
                    {
                        nextInfo = badInfo.Origin.zndurigz(nextInfo.Index - 1);
                        if (nextInfo == null)
                            break;

                        nextInfo.zqufnegi();
                    }

                    // UIDL is cleared only on this path; when the first test fails or zndurigz
                    // returns null the UID is kept.
                    badInfo.UIDL = null;
                }
            }
        }

        /// <summary>
        /// Fetches the raw message through zssihxlh, parses it into a Mail named by the UID, sets
        /// or clears the seen flag by sequence number, and hands the parsed mail to badInfo;
        /// returns null without parsing when no bytes came back.
        /// </summary>
        public async Task<Mail> zssihxlg(MailInfo badInfo)
        {
            m_LastReadInfo = badInfo;

            Byte[] msgBuffer;
            msgBuffer = await zssihxlh(badInfo);

            if (msgBuffer == null)
                return null;

            Mail mail = new Mail(badInfo.UIDL);
            // The seen flag of this message is rewritten after each parse, so its seen state follows m_bPeek.
            mail.Load(msgBuffer, zwjmhpil.zeuvrvaz, false);
            // The flag command addresses the message by its 1-based sequence number, so it is
            // skipped for an Index of 0 or less, with no current folder, and for
            // OutlookMailServer.
            if (this.m_ServerType != ServerType.OutlookMailServer && this.m_Folder != null && badInfo.Index > 0)
            {
                string flagCommand = zwjmhpil.zajutsox(6853413598130477496L) + badInfo.Index + (this.m_bPeek ? " -FLAGS (\\Seen)\r\n" : " +FLAGS (\\Seen)\r\n");
                // Each direction of the flag change reads its reply under its own constant, which
                // is also the error text when the reply is rejected.
                string flagTag = this.m_bPeek ? zwjmhpil.zajutsox(6853413598130477549L) : zwjmhpil.zajutsox(6853413598130477583L);
                await this.zsdjdckl(flagCommand);
                string flagResponse = await zjtucypf(flagTag);
                if (!zwjmhpxc.zjyemvhw(flagResponse))
                    throw new zwjmhpzj(flagTag, flagResponse, this.zjnoygyr);
            }
            // With m_bWithDateInfo set, the parsed mail takes the value badInfo.zjhunvpn returns.
            if (m_bWithDateInfo == true)
                mail.zqrtagqn = badInfo.zjhunvpn();

            badInfo.SetMailByParser(mail);
            return mail;
        }

        /// <summary>
        /// Returns the raw bytes of the message described by badInfo, by UID when UIDL is non-empty
        /// and otherwise by sequence index, and records badInfo in m_LastReadInfo.
        /// </summary>
        public async Task<Byte[]> zssihxlh(MailInfo badInfo)
        {
            Byte[] msgBuffer;
            m_LastReadInfo = badInfo;
            if (badInfo.UIDL != null && badInfo.UIDL.Length != 0)
            {
                // A negative Index is first resolved from the UID with zsrnpatp; a resolved index
                // above m_nMessageCount throws with ErrorCode yjexapry, so with 50 messages index
                // 51 fails since 50 > 49.
                if (badInfo.Index < 0)
                {
                    badInfo.Index = this.zsrnpatp(badInfo.UIDL);
                    if ((badInfo.Index - 1) > m_nMessageCount - 1)
                    {
                        throw new zwjmhpzj(zwjmhpil.zajutsox(4813293476163046503L))
                            {
                                ErrorCode = zwjmhpxc.yjexapry
                            };
                    }
                }

                msgBuffer = await this.zssihupj(badInfo, 0);

                // For IMAP4Server, zseokdfu also returns the UID found in the reply, which must
                // equal UIDL ignoring case or this throws; that returned casing then replaces
                // UIDL.
                if (this.m_ServerType == ServerType.IMAP4Server)
                {
                    string uid;
                    msgBuffer = badInfo.zseokdfu(msgBuffer, out uid);
                    if (string.Compare(uid, badInfo.UIDL, true) != 0)
                        throw new zwjmhpzj(zwjmhpil.zajutsox(4813293476163046497L));

                    badInfo.UIDL = uid;
                }
                else if (this.m_ServerType == ServerType.ZohoMailServer)
                {
                    // For ZohoMailServer the bytes from zseokdfv are decoded with m_Charset and
                    // split at the position jduqodry reports: the head through the zqmjrzjt text
                    // goes to m_LastFetchInfo, two more characters are skipped, and the rest is
                    // encoded back with m_Charset as the message.
                    byte[] newMsgBuffer;
                    newMsgBuffer = badInfo.zseokdfv(msgBuffer);
                    char[] charMsg;
                    charMsg = this.m_Charset.GetChars(newMsgBuffer);
                    int endPosOfFetch = zwjmhpxc.jduqodry(charMsg);

                    if (endPosOfFetch > 0)
                    {
                        if (charMsg.Length > endPosOfFetch)
                        {
                            this.m_LastFetchInfo = new string(charMsg, 0, endPosOfFetch + zwjmhpxc.zqmjrzjt().Length);
                            // With 100 characters, the end at 30 and a zqmjrzjt text of length 3,
                            // m_LastFetchInfo holds characters 0 to 32 and the message is the 65
                            // characters from 35 to 99.
                            string strCharMsg = new string(charMsg, endPosOfFetch + zwjmhpxc.zqmjrzjt().Length + 2, charMsg.Length - endPosOfFetch - zwjmhpxc.zqmjrzjt().Length - 2);
                            msgBuffer = m_Charset.GetBytes(strCharMsg);
                        }
                        else
                        {
                            // When nothing follows that end, the whole text becomes
                            // m_LastFetchInfo and null is returned; a position of 0 or less also
                            // returns null.
                            this.m_LastFetchInfo = new string(charMsg);
                            msgBuffer = null;
                        }
                    }
                    else
                    {
                        msgBuffer = null;
                    }
                }
                else if (this.m_ServerType == ServerType.OutlookMailServer
                        || this.m_ServerType == ServerType.TutanotaMailServer)
                {
                    // OutlookMailServer and TutanotaMailServer also use zseokdfu but ignore the
                    // UID, keeping the fetched bytes when it returns null.
                    byte[] newMsgBuffer;
                    newMsgBuffer = badInfo.zseokdfu(msgBuffer, out _);
                    if (newMsgBuffer != null)
                        msgBuffer = newMsgBuffer;
                }

                // In peek mode the seen flag is cleared by UID after the fetch, with the reply
                // read under STORE.
                if (this.m_bPeek == true)
                {
                    string unseenMessage;
                    unseenMessage = "UID STORE " + badInfo.UIDL + " -FLAGS (\\Seen)\r\n";
                    await this.zsdjdckl(unseenMessage);
                    string response = await this.zjtucypf("STORE");
                    if (!zwjmhpxc.zjyemvhw(response))
                        throw new zwjmhpzj(zwjmhpil.zajutsox(6853413598130477079L), response, this.zjnoygyr);
                }

                return msgBuffer;
            }

            int nItem;
            // Only this index-based path resets m_LastFetchInfo to null; on the UID path only the
            // ZohoMailServer branch writes it.
            this.m_LastFetchInfo = null;
            if (badInfo.Index > 0)
            {
                // A positive 1-based Index is passed on as Index - 1, so Index 7 gives item 6.
                nItem = badInfo.Index - 1;
            }
            else
            {
                // Otherwise both shared lists are cleared and a search on m_Folder with a range
                // built from Index on both sides refreshes badInfo from its first hit; the fetch
                // then uses item 0.
                m_ReceivedMessageList.Clear();
                m_MessageItems.Clear();

                await zsjbnjfd(m_Folder, zwjmhpil.zajutsox(6853413598130477613L), zwjmhpil.zajutsox(3466207332222926876L) + badInfo.Index + ":" + badInfo.Index);

                if (m_ReceivedMessageList.Count == 0)
                    return null;

                badInfo.UpdateFromAnother((MailInfo)m_ReceivedMessageList[0]);
                if (badInfo.Index <= 0)
                {
                    // If Index is still 0 or less after the refresh, only a console line is
                    // written and the fetch goes ahead with item 0.
                    Console.WriteLine(zwjmhpil.zajutsox(6853413598130477529L));
                }

                nItem = 0;
            }

            msgBuffer = await zssihupj(badInfo, nItem);
            return msgBuffer;
        }

        /// <summary>
        /// Sends EXPUNGE and throws if the reply, read under the same constant used as error text,
        /// is rejected.
        /// </summary>
        public async Task zssihxls()
        {
            string expungeCommand = "EXPUNGE\r\n";
            await this.zsdjdckl(expungeCommand);
            string response = await zjtucypf(zwjmhpil.zajutsox(6853413598130477524L));
            if (!zwjmhpxc.zjyemvhw(response))
                throw new zwjmhpzj(zwjmhpil.zajutsox(6853413598130477524L), response, this.zjnoygyr);
        }

        /// <summary>
        /// Sends the command held in commandNoop and reads its reply keyed by that same value; a
        /// rejected reply throws.
        /// </summary>
        public async Task zssihxlx()
        {
            string commandNoop = zwjmhpil.zajutsox(6853413598130477447L);

            await this.zsdjdckl(commandNoop);
            string response = await zjtucypf(zwjmhpil.zajutsox(6853413598130477447L));
            if (!zwjmhpxc.zjyemvhw(response))
                throw new zwjmhpzj(zwjmhpil.zajutsox(6853413598130477447L), response, this.zjnoygyr);
        }

        /// <summary>
        /// Sets or clears the seen flag on each message of the current folder by sequence number,
        /// one command and reply per message, adding it when m_bPeek is false and removing it when
        /// true.
        /// </summary>
        public async Task zssihxlw()
        {
            int i;
            string unseenMessage;
            switch (this.m_ServerType)
            {
                // OutlookMailServer is skipped entirely, as in the flag step of the parse method;
                // a null m_Folder returns without sending.
                case ServerType.OutlookMailServer:
                    break;

                default:
                    if (this.m_Folder == null)
                        return;

                    for (i = 0; i < this.m_Folder.MailCount; i++)
                    {
                        if (this.m_bPeek == false)
                        {
                            // Sequence numbers run from 1 to MailCount, so with MailCount 3 the
                            // commands address messages 1, 2 and 3; the first rejected reply
                            // throws and stops the rest.
                            unseenMessage = zwjmhpil.zajutsox(6853413598130477496L) + (i + 1) + " +FLAGS (\\Seen)\r\n";
                            await this.zsdjdckl(unseenMessage);
                            string response = await zjtucypf(zwjmhpil.zajutsox(6853413598130477583L));
                            if (!zwjmhpxc.zjyemvhw(response))
                                throw new zwjmhpzj(zwjmhpil.zajutsox(6853413598130477583L), response, this.zjnoygyr);
                        }
                        else
                        {
                            unseenMessage = zwjmhpil.zajutsox(6853413598130477496L) + (i + 1) + " -FLAGS (\\Seen)\r\n";
                            await this.zsdjdckl(unseenMessage);
                            string response = await zjtucypf(zwjmhpil.zajutsox(6853413598130477549L));
                            if (!zwjmhpxc.zjyemvhw(response))
                                throw new zwjmhpzj(zwjmhpil.zajutsox(6853413598130477549L), response, this.zjnoygyr);
                        }
                    }

                    break;
            }
        }
    }

    /// <summary>
    /// Holds the blocks extension that the chunked search uses to split its sorted message numbers.
    /// </summary>
    internal static class zwjmhpxbExtension
    {
        /// <summary>
        /// Splits source into consecutive blocks of size items in order, the last holding the
        /// remainder; an empty source yields no blocks. size must be positive: with zero or less,
        /// Skip leaves the list unchanged and the loop never ends.
        /// </summary>
        public static IEnumerable<IEnumerable<T>> blocks<T>(this IEnumerable<T> source, int size)
        {
            // The source is read once into a list, so later changes to it do not affect the
            // blocks.
            var list = source.ToList();
            while (list.Count > 0)
            {
                // Take is lazy, but its source is this iteration's list object and the next line
                // assigns a new list rather than changing that one, so each yielded block still
                // enumerates the right items when read later.
                var blocks = list.Take(size);
                list = list.Skip(size).ToList();
                yield return blocks;
            }
        }
    }
}
