/*
 * Implements IMAP mailbox operations for the mail client: setting and clearing message flags,
 * deleting, expunging, NOOP, quitting, resetting and reconnecting, plus byte-buffer helpers for
 * finding line feeds and undoing dot-stuffing. Each public method wraps a private Task-based core
 * in AsyncInfo.Run so it can be returned as a Windows Runtime IAsyncAction or IAsyncOperation.
 * Commands go out through ExecuteCommand, or through SendCommand and GetResponse for NOOP. The
 * shared m_bUid field decides whether messages are addressed by UIDL with "UID STORE" or by
 * sequence Index with "STORE". Expunge and reset zero m_nMailNum, and lastCommand backs
 * PreviousCommand.
 */
using System;
using System.Text;
using System.Net.Sockets;
using Windows.Networking;
using Windows.Networking.Sockets;
using System.Threading.Tasks;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Storage.Streams;
using Windows.Foundation;
using Windows.Security.Cryptography;
using Windows.Security.Cryptography.Certificates;
using Windows.Storage;
using Windows.Storage.Search;
using Windows.Storage.Pickers;
using Windows.UI.Xaml.Controls;
using Windows.Foundation.Metadata;


namespace IxneVexMail
{    
    internal sealed partial class MailClient : ClientBase
    {
        public IAsyncAction MarkAsReadAsync(MailInfo info, bool read)
        {
            return AsyncInfo.Run(
                async (token) =>
                {
                    await MarkAsReadCoreAsync(info, read);
                });
        }

        /// <summary>
        /// Adds or removes only the \Seen flag and leaves the other flags alone; the .SILENT suffix
        /// asks the server not to send back untagged FETCH responses with the new flags.
        /// </summary>
        private async Task MarkAsReadCoreAsync(MailInfo info, bool read)
        {
            bool bUid = this.m_bUid;
            string flag;

            if (read)
                flag = "+FLAGS.SILENT (\\Seen)";
            else
                flag = "-FLAGS.SILENT (\\Seen)";

            string sCmd = "";

            // Example: with UID addressing and read true, the command is "UID STORE 42
            // +FLAGS.SILENT (\Seen)"; without it, the sequence number is used, as in "STORE 3
            // +FLAGS.SILENT (\Seen)".
            if (bUid)
                sCmd = String.Format("UID STORE {0} {1}", info.UIDL, flag);
            else
                sCmd = String.Format("STORE {0} {1}", info.Index, flag);

            await ExecuteCommand(sCmd);          
        }

        public IAsyncAction ChangeMailFlagsAsync(MailInfo info, string flags)
        {
            return AsyncInfo.Run(
                async (token) =>
                {
                    await ChangeMailFlagsCoreAsync(info, flags);
                });
        }

        /// <summary>
        /// Uses FLAGS rather than +FLAGS or -FLAGS, so the list replaces every flag on the message.
        /// A flag that is prefixed with "!" or left out is therefore cleared. An empty string
        /// becomes "0", which yields "FLAGS.SILENT ()" and clears all flags.
        /// </summary>
        private async Task ChangeMailFlagsCoreAsync(MailInfo info, string flags)
        {
            bool bUid = this.m_bUid;

            string sCmd = "";

            //Flags string syntax: "0, !read, flagged, answered, !unflagged"
            /*
            flags:
            0 - clean all flags
            \Answered
            \Flagged
            \Deleted
            \Seen
            \Draft
            !XXX   - unset flag
            */

            if (flags.Length == 0)
                flags = "0";

            // Spaces and line breaks are removed before splitting, so "read, flagged" gives clean
            // tokens. It also means a flag name can never contain a space.
            string[] arrFlags = flags.Replace(" ", "").Replace("\r", "").Replace("\n", "").Split(',');

            StringBuilder sb = new StringBuilder();

            foreach (string item in arrFlags)
            {
                //clean all flags
                if (item.Length == 0 || item == "0")
                    continue;

                //unset flag is left out of the new flag list
                if (item.StartsWith("!"))
                    continue;

                // The lower-cased copy is used only to match the five known names. Any other token
                // is sent exactly as written, so "$Junk" or "\Seen" passes through unchanged.
                // Example: "read, !flagged, $Junk" becomes "\Seen $Junk".
                string flagex = item.ToLower();

                if (flagex == "read")
                    flagex = "\\Seen";
                else if (flagex == "answered")
                    flagex = "\\Answered";
                else if (flagex == "flagged")
                    flagex = "\\Flagged";
                else if (flagex == "deleted")
                    flagex = "\\Deleted";
                else if (flagex == "draft")
                    flagex = "\\Draft";
                else
                    flagex = item;

                // Each flag gets a leading space, and the Trim below removes the first one, so the
                // parentheses hold a space-separated list.
                sb.AppendFormat(" {0}", flagex);
            }

            string flag = sb.ToString();

            if (bUid)
                sCmd = String.Format("UID STORE {0} FLAGS.SILENT ({1})", info.UIDL, flag.Trim());
            else
                sCmd = String.Format("STORE {0} FLAGS.SILENT ({1})", info.Index, flag.Trim());

            await ExecuteCommand(sCmd);
        }

        /// <summary>
        /// Expunge mailbox
        /// </summary>
        public IAsyncAction ExpungeAsync()
        {
            return AsyncInfo.Run(
                async (token) =>
                {
                    await ExpungeCoreAsync();
                });
        }

        /// <summary>
        /// After sending EXPUNGE, reads the server's reply lines here until the tagged status
        /// arrives.
        /// </summary>
        private async Task ExpungeCoreAsync()
        {
            await ExecuteCommand("EXPUNGE", true);

            byte[] buf = null;

            string sLine;
            string sCmd;
            int nPos;

            Exception exp = null;

            // Untagged lines (such as "* OK" or "* n EXPUNGE") are skipped, and a tagged OK ends
            // the loop. Any other tagged status throws. A null line also ends the loop without an error.
            while (true)
            {
                buf = await ReadLine();

                if (buf == null)
                    break;

                sLine = System.Text.Encoding.UTF8.GetString(buf, 0, buf.Length);

                sCmd = GetFirstStringInStatusResponse(sLine, false, out nPos);

                if (String.Compare(sCmd, "* OK", StringComparison.OrdinalIgnoreCase) == 0)
                    continue;

                if (sLine.StartsWith("*", StringComparison.Ordinal))
                    continue;

                if (String.Compare(sCmd, "OK", StringComparison.OrdinalIgnoreCase) == 0)
                    break;

                // The inner exception carries the raw response line so the unexpected status can
                // be inspected.
                exp = new Exception("Failed to get valid data response.", new Exception(ByteArrayToString(buf)));
                exp.Source = "GetMailInfosParam";
                throw exp;
            }

            // Reached only when the tagged OK arrives or the read returns null. A failed status
            // throws before the stored mail count is cleared.
            m_nMailNum = 0;

            return;
        }

        /// <summary>
        /// Close connection
        /// </summary>      
        public IAsyncAction QuitAsync()
        {
            return AsyncInfo.Run(
                async (token) =>
                {
                    await QuitCoreAsync();
                });
        }

        private async Task QuitCoreAsync()
        {
            //execute QUIT command
            await ExecuteCommand("QUIT", false);

            // Close runs only after the QUIT command returns, so an exception from ExecuteCommand
            // leaves the connection open.
            Close();
        }

        /// <summary>
        /// Reset mailbox ( Expunge mailbox and reset mail index)
        /// </summary>
        public IAsyncAction ResetAsync()
        {
            return AsyncInfo.Run(
                async (token) =>
                {
                    await ResetCoreAsync();
                });
        }

        /// <summary>
        /// Sends NOOP and then runs the same expunge path, including its loop that waits for the
        /// tagged reply.
        /// </summary>
        private async Task ResetCoreAsync()
        {        
            //execute NOOP
            await ExecuteCommand("NOOP", false);
            //Expunge
            await this.ExpungeCoreAsync();
            m_nMailNum = 0;
        }

        /// <summary>
        /// Reconnect mail server
        /// </summary>
        public IAsyncAction ReConnectAsync()
        {
            // The current connection is closed before ConnectAsync starts, and the new connection
            // uses the server stored in currentServer.
            this.Close();
            return this.ConnectAsync(this.currentServer);
        }       

        public IAsyncAction DeleteAsync(MailInfo info)
        {
            return AsyncInfo.Run(
                async (token) =>
                {
                    await DeleteCoreAsync(info);
                });
        }

        /// <summary>
        /// Works only in UID mode and throws before sending anything otherwise. Because it sets
        /// FLAGS, \Deleted replaces all other flags, such as \Seen. The message is only marked; it
        /// is removed by a later expunge.
        /// </summary>
        private async Task DeleteCoreAsync(MailInfo info)
        {
            bool bUid = this.m_bUid;

            if (!bUid)
            {
                Exception exd = new Exception("You should call OnHold method to set UID Getting Flag to true.");
                exd.Source = "DeleteParam";
                throw exd;
            }

            string sCmd = String.Format("UID STORE {0} FLAGS.SILENT (\\Deleted)", info.UIDL);
            await ExecuteCommand(sCmd);

            // The local MailInfo is marked only after the command completes without throwing.
            info.Deleted = true;

            return;
        }
        
        /// <summary>
        /// Scans from nStart up to TotalSize minus one for an LF byte and returns its index, or -1
        /// if none is found.
        /// </summary>
        private int FindNewLineForward(byte[] buffer, int nStart, int TotalSize, Exception ep)
        {
            int nPos = -1;
            for (int i = nStart; i < TotalSize; i++)
            {
                if (buffer[i] == '\n')
                {
                    nPos = i;
                    break;
                }
            }

            return nPos;
        }

        private int FindNewLine(byte[] buffer, int TotalSize, Exception ep)
        {
            return FindNewLineForward(buffer, 0, TotalSize, ep);
        }

        /// <summary>
        /// Starts at nStart minus one, so the byte at nStart itself is never checked; returns -1 if
        /// no LF lies before it.
        /// </summary>
        private int FindNewLineBackward(byte[] buffer, int nStart, Exception ep, Exception ep2)
        {
            int nPos = -1;
            for (int i = nStart - 1; i >= 0; i--)
            {
                if (buffer[i] == '\n')
                {
                    nPos = i;
                    break;
                }
            }

            return nPos;
        }

        /// <summary>
        /// Copies nSize bytes from nStartPos and, when dotStuffed is set, removes one dot from each
        /// ".." that directly follows an LF. The first pass only counts the output length and the
        /// second pass copies. Example: the 5 bytes "a\n..b" count to 4 and come out as "a\n.b". A
        /// ".." at the very start of the buffer has no LF before it and is kept.
        /// </summary>
        private byte[] UnstuffDotLines(byte[] bufferSource, int nStartPos, int nSize)
        {
            byte[] buffer = new byte[nSize];

            Buffer.BlockCopy(bufferSource, nStartPos, buffer, 0, nSize);

            if (!this.dotStuffed)
                return buffer;

            int i = 0;

            int len = 0;
            while (i < nSize)
            {
                byte bt = buffer[i];

                i++;

                len++;

                // The i <= nSize - 2 check keeps buffer[i + 1] inside the array when the LF is
                // near the end.
                if (bt == '\n' && i <= nSize - 2)
                {
                    if (buffer[i] == '.' && buffer[i + 1] == '.')
                    {
                        i++;
                    }
                }
            }

            //No double dots
            if (len == nSize)
                return buffer;

            // Sized from the first pass, so the second pass writes exactly len bytes.
            byte[] dataex = new byte[len];

            len = 0;

            i = 0;
            while (i < nSize)
            {
                byte bt = buffer[i];

                i++;

                dataex[len] = bt;

                len++;

                if (bt == '\n' && i <= nSize - 2)
                {
                    if (buffer[i] == '.')
                    {
                        if (buffer[i + 1] == '.')
                        {
                            i++;
                        }
                    }
                }
            }

            return dataex;
        }

        public IAsyncOperation<MailMessage> GetMailAsync(MailInfo info)
        {
            return AsyncInfo.Run(
                async (token) =>
                {
                    // Delegates to FetchMailAsync and returns its message through the Windows
                    // Runtime operation.
                    return await FetchMailAsync(info);
                });
        } 

        public IAsyncOperation<MailMessage> GetMailHeader(MailInfo info)
        {
            return AsyncInfo.Run(
                async (token) =>
                {
                    // Delegates to FetchMailHeaderAsync and returns its message through the
                    // Windows Runtime operation.
                    return await FetchMailHeaderAsync(info);
                });
        }

        ///<summary>
        /// NOOP command. Used for testing server connection.
        ///</summary>
        public IAsyncAction NOOPAsync()
        {
            return AsyncInfo.Run(
                async (token) =>
                {
                    await NoopCoreAsync();
                });
        }

        /// <summary>
        /// Records "NOOP" in lastCommand before sending. Unlike the other commands, it calls
        /// SendCommand and GetResponse directly instead of going through ExecuteCommand.
        /// </summary>
        private async Task NoopCoreAsync()
        {
            string sCmd = "NOOP";
            lastCommand = "NOOP";

            await SendCommand(sCmd);
            await GetResponse();
        }

        /// <summary>
        /// Reads and writes lastCommand, which NoopCoreAsync sets; the setter lets callers
        /// overwrite it.
        /// </summary>
        public string PreviousCommand 
        {
            get 
            {
                return this.lastCommand;
            }
            set
            {
                this.lastCommand = value;
            }
        }
    }
}
