/*
 * Exposes the client's mail operations (marking read, changing flags, expunge, quit, reset,
 * delete, fetching mail or headers, NOOP) as WinRT async actions and operations by wrapping
 * task-based core methods. It also holds byte-buffer helpers and an EWS SOAP header builder. The
 * line-feed searches find byte 10 scanning forward or backward. UnstuffDotLines turns "\n.." back
 * into "\n." when the dotUnstuffingEnabled field is set. BuildSoapHeader picks which user, if any,
 * to impersonate and reports that choice back through its ref argument.
 */
namespace IxneVexMail
{
    using System;
    using System.Runtime.InteropServices.WindowsRuntime;
    using System.Text;
    using Windows.Foundation;

    internal sealed partial class MailClient : MailClientBase
    {
        /// <summary>
        /// Like the other one-line public async members here, this only adapts the matching Core
        /// task with AsAsyncAction so it can cross the WinRT boundary; the work itself is done by
        /// the Core method.
        /// </summary>
        public IAsyncAction MarkAsReadAsync(MailInfo oMail, bool bMarkAsRead)
        {
            return this.MarkAsReadCoreAsync(oMail, bMarkAsRead).AsAsyncAction();
        }

        public IAsyncAction ChangeMailFlagsAsync(MailInfo oMail, string strMailFlags)
        {
            return this.ChangeMailFlagsCoreAsync(oMail, strMailFlags).AsAsyncAction();
        }

        public IAsyncAction ExpungeAsync()
        {
            return this.ExpungeCoreAsync().AsAsyncAction();
        }

        public IAsyncAction QuitAsync()
        {
            return this.QuitCoreAsync().AsAsyncAction();
        }

        public IAsyncAction ResetAsync()
        {
            return this.ResetCoreAsync().AsAsyncAction();
        }

        public IAsyncAction ReConnectAsync()
        {
            // Close runs synchronously before the new connection is started, which reuses the
            // stored mailServer field rather than taking new settings.
            Close();
            return ConnectAsync(mailServer);
        }

        public IAsyncAction DeleteAsync(MailInfo oMail)
        {
            return this.DeleteCoreAsync(oMail).AsAsyncAction();
        }

        /// <summary>
        /// Returns the index of the first LF (byte 10) in the half-open range [start, end), or -1
        /// when there is none or the range is empty.
        /// </summary>
        private int FindLineFeedForward(byte[] data, int start, int end, Exception ex)
        {
            for (int i = start; i < end; i++)
            {
                if (data[i] == 10)
                    return i;
            }

            return -1;
        }

        /// <summary>
        /// Here start acts as the exclusive upper bound, so for bytes "ab\ncd" and start 5 this
        /// returns 2.
        /// </summary>
        private int FindFirstLineFeed(byte[] data, int start, Exception ex)
        {
            return FindLineFeedForward(data, 0, start, ex);
        }

        /// <summary>
        /// Scans backward from start - 1 down to 0 and returns the nearest LF before start, or -1;
        /// start 0 returns -1 without reading.
        /// </summary>
        private int FindLastLineFeed(byte[] data, int start, Exception ex, Exception ex2)
        {
            for (int i = start - 1; i >= 0; i--)
            {
                if (data[i] == 10)
                    return i;
            }

            return -1;
        }

        /// <summary>
        /// end is a length, not an index: the result covers buffer[offset .. offset + end). Two
        /// passes are used, one to count the output size and one to copy, so the output array is
        /// allocated only once its size is known.
        /// </summary>
        private byte[] UnstuffDotLines(byte[] buffer, int offset, int end)
        {
            byte[] readbuffer = new byte[end];
            Buffer.BlockCopy(buffer, offset, readbuffer, 0, readbuffer.Length);

            // With unstuffing off, the caller still gets a fresh copy rather than the original
            // array.
            if (!dotUnstuffingEnabled)
            {
                return readbuffer;
            }

            int counter = 0;
            for (int i = 0; i < end;)
            {
                byte f = readbuffer[i];

                i++;
                counter++;

                // An LF followed by two dots drops one of them, and i <= end - 2 ensures both
                // readbuffer[i] and readbuffer[i + 1] exist. For example, "a\n..b" (5 bytes)
                // counts 4 and becomes "a\n.b". Dots not preceded by an LF, such as at index 0,
                // are kept.
                if (f == 10 && i <= (end - 2) &&
                    readbuffer[i] == 46 && /*.*/
                    readbuffer[i + 1] == 46 /*.*/
                   )
                {
                    i++;
                }
            }

            // No LF-dot-dot sequence was found, so the copy is already the result.
            if (counter == end)
            {
                return readbuffer;
            }

            byte[] dataBuffer = new byte[counter];

            counter = 0;
            
            for (int i = 0; i < end;)
            {
                byte f = readbuffer[i];
                
                i++;

                dataBuffer[counter] = f;
                counter++;

                // This test must match the counting pass exactly, or dataBuffer would be too short
                // or left partly unfilled.
                if (f == 10 && i <= (end - 2) &&
                    readbuffer[i] == 46 && /*.*/
                    readbuffer[i + 1] == 46 /*.*/
                   )
                {
                    i++;
                }
            }

            return dataBuffer;
        }

        public IAsyncOperation<MailMessage> GetMailAsync(MailInfo oMail)
        {
            return this.GetMailCoreAsync(oMail).AsAsyncOperation();
        }

        public IAsyncAction NOOPAsync()
        {
            return this.NOOPCoreAsync().AsAsyncAction();
        }

        public IAsyncOperation<MailMessage> GetMailHeader(MailInfo oMail)
        {
            return this.GetMailHeaderCoreAsync(oMail).AsAsyncOperation();
        }

        public string PreviousCommand
        {
            get { return this.previousCommand; }
            set { this.previousCommand = value; }
        }

        /// <summary>
        /// strEWSImpersonatedUser must be non-null when param.EWSImpersonatedUser is null, because
        /// its Length is read. On return it holds the user written into the header, or stays empty
        /// if none was.
        /// </summary>
        private string BuildSoapHeader(ClientSettings param, ref string strEWSImpersonatedUser)
        {
            StringBuilder msgXml = new StringBuilder();

            msgXml.Append("<s:Header><t:RequestServerVersion Version=\"Exchange2007_SP1\"/>");

            if(param.EWSImpersonatedUser != null)
                strEWSImpersonatedUser = param.EWSImpersonatedUser;

            if (strEWSImpersonatedUser.Length == 0)
            {
                // For XOAUTH2 the password is decoded as a JWT payload. Only when that payload has
                // neither a upn nor a unique_name value does the header fall back to impersonating
                // param.User.
                if (param.AuthType == AuthenticationType.AuthXOAUTH2)
                {
                    string jsonInfo = JsonParser.DecodeJwtPlayload(param.Password);
                    string upn = JsonParser.GetJsonValue(jsonInfo, "upn").Trim("\" \t\n".ToCharArray());
                    string unique_name = JsonParser.GetJsonValue(jsonInfo, "unique_name").Trim("\" \t\n".ToCharArray());
                    if ( upn.Length == 0 && unique_name.Length == 0)
                    {
                        strEWSImpersonatedUser = param.User;
                    }
                }
            }

            if (strEWSImpersonatedUser.Length > 0)
            {
                msgXml.Append("<t:ExchangeImpersonation>");
                msgXml.Append("<t:ConnectingSID>");
                // Leading and trailing spaces, tabs and angle brackets are trimmed, so "<name>"
                // becomes "name".
                msgXml.Append(string.Format("<t:PrincipalName>{0}</t:PrincipalName>",
                    strEWSImpersonatedUser.Trim(" \t<>".ToCharArray())));
                msgXml.Append("</t:ConnectingSID>");
                msgXml.Append("</t:ExchangeImpersonation>");
            }

            msgXml.Append("</s:Header>");
            return msgXml.ToString();
        }
    }
}
