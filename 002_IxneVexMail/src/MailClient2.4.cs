namespace IxneVexMail
{
    using System;
    using System.Threading;
    using System.Threading.Tasks;    
    using Windows.Foundation.Metadata;
    using Windows.Foundation;
    using Windows.Storage.Streams;
    using System.Runtime.InteropServices.WindowsRuntime;

    /// <summary>
    /// Mail Client Object
    /// </summary>
    internal sealed partial class MailClient2 : IMailClient
    {
        /// <summary>
        /// Un-delete a delete-marked email
        /// </summary>
        /// <param name="info">email object which is gotten from GetMailInfo or GetMailInfoList method</param>
        public IAsyncAction UndeleteAsync(MailInfo info)
        {
            return AsyncInfo.Run(token => this.UndeleteCoreAsync(info));
        }

        /// <summary>
        /// Mark an unread email as read
        /// </summary>
        /// <param name="info">email object which was retrieved by GetMailInfo, GetMailInfoList, GetMail method</param>
        /// <param name="read">True - mark the email as read from unread</param>
        public IAsyncAction MarkAsReadAsync(MailInfo info, bool read)
        {
            return AsyncInfo.Run(token => this.MarkAsReadCoreAsync(info, read));
        }

        /// <summary>
        /// Set flags to the email, you can set mutiple flags with space splitted
        /// </summary>
        /// <param name="info">email object which is gotten from GetMailInfo or GetMailInfoList method</param>
        /// <param name="flags">flags are sperated with space. e.g: \Seen \Answered \Filgged \NonJunk $Junk $NotJunk $label1 $label2 $label3 $label4 $label5 $MDNSent Junk</param>
        public IAsyncAction ChangeMailFlagsAsync(MailInfo info, String flags)
        {
            return AsyncInfo.Run(token => this.ChangeFlagsCoreAsync(info, flags));
        }

        /// <summary>
        /// Expunge the mailbox
        /// </summary>
        public IAsyncAction ExpungeAsync()
        {
            return AsyncInfo.Run(new Func<CancellationToken, Task>(this.ReceiveAsync));
        }
        
        /// <summary>
        /// Quit the connection to server
        /// </summary>
        public IAsyncAction QuitAsync()
        {
            return AsyncInfo.Run(new Func<CancellationToken, Task>(this.DeleteAllAsync)); 
        }

        /// <summary>
        /// Reset the mailbox
        /// </summary>
        public IAsyncAction ResetAsync()
        {
            return AsyncInfo.Run(new Func<CancellationToken, Task>(this.SyncAsync));
        }
        
        /// <summary>
        /// Close and connect to server again
        /// </summary>
        public IAsyncAction ReConnectAsync()
        {
            // The current connection is closed synchronously first, then a new one is opened with
            // the same stored server settings.
            this.Close();
            return this.ConnectAsync(this.serverSettings);
        }

        /// <summary>
        /// Delete email in the mailbox on server
        /// </summary>
        /// <param name="info">email object which is gotten from GetMailInfo or GetMailInfoList method</param>
        public IAsyncAction DeleteAsync(MailInfo info)
        {
            return AsyncInfo.Run(token => this.DeleteCoreAsync(info));
        }

        /// <summary>
        /// Returns the index of the first '\n' in [iStart, iLen), or -1 if there is none. iLen is
        /// an end index, not a count.
        /// </summary>
        private int FindLineEnd(byte[] bufferRead, int iStart, int iLen, Exception exp)
        {
            Int32 indHeadEnd = -1;
            for (int i = iStart; i < iLen; i++)
            {
                if (bufferRead[i] == '\n')
                {
                    indHeadEnd = i;
                    break;
                }
            }
            return indHeadEnd;
        }

        private int FindLineEndFrom(byte[] bufferRead, int iLen, Exception exp)
        {
            return FindLineEnd(bufferRead, 0, iLen, exp);
        }

        /// <summary>
        /// Scans backward from iStart - 1 and returns the index of the '\n' itself, not of the byte
        /// after it. It returns -1 if no line feed is found or iStart is 0.
        /// </summary>
        private int FindLineStart(byte[] bufferRead, int iStart, Exception exp, Exception lastExp)
        {

            Int32 indHeadEnd = -1;
            for (int i = iStart - 1; i >= 0; i--)
            {
                if (bufferRead[i] == '\n')
                {
                    indHeadEnd = i;
                    break;
                }
            }
            return indHeadEnd;
        }

        /// <summary>
        /// Returns a new array holding iLen bytes from iStart, never the input array. A ".." at
        /// offset 0 is left as is, because only dots that follow a line feed are collapsed.
        /// </summary>
        private byte[] UnstuffDots(byte[] ms, int iStart, int iLen)
        {            
            var newms = new byte[iLen];

            // iStart + iLen must not exceed ms.Length, or BlockCopy throws.
            Buffer.BlockCopy(ms, iStart, newms, 0, newms.Length);

            if (dotStuffing == false)
            {
                return newms;
            }
            else
            {
                // The first pass only counts the output length, so the result array can be sized
                // exactly before the second pass copies.
                int ibyte = 0;
                int i = 0;
                while (i < iLen)
                {
                    byte current = newms[i];
                    i++;
                    ibyte++;
                    // After a line feed, a doubled dot keeps only its first dot, so "a\n..b" (5
                    // bytes) becomes "a\n.b" (4 bytes). The bound i <= iLen - 2 keeps newms[i + 1]
                    // inside the array.
                    if (current == '\n' && i <= iLen - 2 && newms[i] == '.' && newms[i + 1] == '.')
                    {
                        i++;
                    }
                }

                // No doubled dots were found, so the copy is returned without a second allocation.
                if (ibyte == iLen)
                    return newms;

                var newms2 = new byte[ibyte];
                ibyte = 0;
                i = 0;
                while (i < iLen)
                {
                    byte current = newms[i];
                    i++;
                    newms2[ibyte] = current;
                    ibyte++;
                    if (current == '\n' && i <= iLen - 2 && newms[i] == '.' && newms[i + 1] == '.')
                    {
                        i++;
                    }
                }

                return newms2;
            }
        }

        /// <summary>
        /// Retrieve the entire email with the mail info object gotten by method GetMailInfos or GetMailInfoList 
        /// </summary>
        /// <param name="info">email info object</param>
        /// <exception cref="IxneVexMail.ServerException">When unknown error occurred, e.g: invalid email address.</exception> 
        public IAsyncOperation<MailMessage> GetMailAsync(MailInfo info)
        {
            return AsyncInfo.Run(token => this.GetMailCoreAsync(info));
        }

        /// <summary>
        /// Send a NOOP command to the server
        /// </summary>
        public IAsyncAction NOOPAsync()
        {
            return AsyncInfo.Run(new Func<CancellationToken, Task>(this.RunAsync));
        }

        /// <summary>
        /// Retrieve the headers of an email.
        /// </summary>
        /// <param name="info">email info object</param>
        public IAsyncOperation<MailMessage> GetMailHeader(MailInfo info)
        {
            return AsyncInfo.Run(token => this.GetMailHeaderCoreAsync(info));
        }

        /// <summary>
        /// Gets or Sets previous command
        /// </summary>
        public String PreviousCommand
        {
            get { return lastResponse; }
            set { lastResponse = value; }
        }
    }
}
