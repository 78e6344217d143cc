/*
 * Handles the socket side of a mail client: it opens a TCP StreamSocket to a server with a timeout
 * and optional outside cancellation, reads raw chunks of up to 8 KB, and builds them into text
 * until a terminator appears. Each step and each received chunk goes into the in-memory transcript
 * sLog and, when LogFileName is set, is also appended to that file. Connect must run first,
 * because the receive methods read from socket. ReadLine and ReadAll are built on RecvData, which
 * turns a timeout or a zero-byte read into an exception, while TryRecvData returns null on a
 * timeout.
 */
using System;
using System.Text;
using System.Threading.Tasks;
using Windows.Networking;
using Windows.Networking.Sockets;
using Windows.Storage;
using Windows.Storage.Streams;
using System.Threading;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Collections.Generic;

namespace IxneVexMail
{
    internal sealed partial class MailClient2 : IMailClient
    {
        /// <summary>
        /// Write to log file
        /// </summary>
        /// <param name="str">log string</param>
        /// <returns>Task</returns>
        private async Task LogInfo(string str)
        {
            // Any exception raised while writing is caught and discarded, so a logging failure
            // never reaches the mail operation that called this method.
            try
            {
                // A null or empty LogFileName turns file logging off, though sLog still gets its
                // text from the callers.
                if (LogFileName == null)
                {
                    return;
                }

                if (LogFileName.Length == 0)
                {
                    return;
                }

                string NormalizedPath = NormalizePath(LogFileName);
                // The path is split at its last slash or backslash, so "C:\logs\mail.txt" gives
                // folder "C:\logs" and file "mail.txt". With no separator, i is -1 and Substring
                // throws, which the catch swallows, so nothing is written.
                int i = NormalizedPath.LastIndexOfAny(@"\/".ToCharArray());
                string sFolder = NormalizedPath.Substring(0, i);
                string sFileName = NormalizedPath.Substring(i + 1);

                StorageFolder folder = await StorageFolder.GetFolderFromPathAsync(sFolder);
                // OpenIfExists lets each call add to the same file instead of replacing it.
                StorageFile file = await folder.CreateFileAsync(sFileName, CreationCollisionOption.OpenIfExists);
                await FileIO.AppendTextAsync(file, str, Windows.Storage.Streams.UnicodeEncoding.Utf8);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Connect to server.
        /// </summary>
        /// <param name="endpoint">server to connect</param>
        /// <returns>A task</returns>
        internal async Task Connect(EwsConnectionSettings endpoint)
        {
            // The connected flag, the transcript and the partial-response buffer are reset here,
            // so each connection starts with empty state.
            Close();

            Connected = false;

            sLog.Remove(0, sLog.Length);

            m_strPartialResponse = "";

            sLog.Append("Resolving server ...\r\n");
            sLog.Append(mail.ToConversationString());
            sLog.Append("\r\n");
            // sLog was just cleared, so the file receives only these opening lines.
            await LogInfo(sLog.ToString());

            try
            {
                string strLog = String.Format("Create socket stream ...\r\n");
                sLog.Append(strLog);
                await LogInfo(strLog);
                socket = new StreamSocket();
            }
            catch(Exception e)
            {
                String str = String.Format("{0}\r\n", e.Message);
                sLog.Append(str);
                throw e;
            }

            CancellationTokenSource timeoutTokenSource = new CancellationTokenSource();

            try
            {
                sLog.Append("Start to connecting ... \r\n");
                await LogInfo("Start to connecting ... \r\n");
                string strServer = String.Format("{0}, {1}\r\n", endpoint.Server, endpoint.Port);
                sLog.Append(strServer);
                await LogInfo(strServer);
                // Timeout is counted in seconds; Timeout = 30 cancels the attempt after 30000 ms.
                timeoutTokenSource.CancelAfter(Timeout*1000);
                HostName hostName = new HostName(endpoint.Server);
                // Without an outside token only the timer can cancel. Otherwise a linked source
                // stops the connect when either the caller's token or the timer fires.
                if (cancelToken == CancellationToken.None)
                {
                    await socket.ConnectAsync(hostName, String.Format("{0}", endpoint.Port)).AsTask(timeoutTokenSource.Token);
                }
                else
                {
                    CancellationTokenSource linkedCTS = CancellationTokenSource.CreateLinkedTokenSource(cancelToken, timeoutTokenSource.Token);
                    await socket.ConnectAsync(hostName, String.Format("{0}", endpoint.Port)).AsTask(linkedCTS.Token);
                }

                sLog.Append("Connected\r\n\r\n");
                await LogInfo(String.Format("Connected\r\n\r\n"));
            }
            catch(TaskCanceledException)
            {
                // Checking the timer's source tells a timeout apart from a cancellation by the
                // caller, and each case gets its own message.
                if (timeoutTokenSource.IsCancellationRequested)
                {
                    throw new Exception("A connection attempt failed because the connected party did not properly respond after a period of time, or established connection failed because connected host has failed to respond. (Exception from HRESULT: 0x8007274c)" );
                }

                throw new Exception("Operation was cancelled!");
            }
            catch (Exception e)
            {
                String str = String.Format("{0}\r\n", e.Message);
                sLog.Append(str);
                throw e;
            }

            // The delegate is copied to a local before the null check, so an unsubscribe between
            // the check and the call cannot leave it null.
            var handler = ConnectionStatusChanged;
            if (handler != null)
            {
                handler(this, new SendStatus { Status = "Connected" });
            }
       }

        /// <summary>
        /// Receive data from socket, waiting at most the given time.
        /// </summary>
        /// <param name="timeout">time to wait in milliseconds</param>
        /// <returns>A task containing received bytes, or null if nothing arrived in time</returns>
        private async Task<byte[]> TryRecvData(int timeout)
        {
            // With InputStreamOptions.Partial, LoadAsync finishes as soon as any data arrives, up
            // to 8192 bytes, so a short server reply does not wait for a full buffer.
            DataReader dataReader = new DataReader(socket.InputStream);

            dataReader.InputStreamOptions = InputStreamOptions.Partial;

            uint nBytes = 0;
            byte[] bytes = null;
            CancellationTokenSource timeoutTokenSource = new CancellationTokenSource();

            try
            {
                // Here the timeout is in milliseconds, unlike the Timeout property, which is in
                // seconds.
                timeoutTokenSource.CancelAfter(timeout);

                if (cancelToken == CancellationToken.None)
                {
                    nBytes = await dataReader.LoadAsync(1024 * 8).AsTask(timeoutTokenSource.Token);
                }
                else
                {
                    CancellationTokenSource linkedCTS = CancellationTokenSource.CreateLinkedTokenSource(cancelToken, timeoutTokenSource.Token);
                    nBytes = await dataReader.LoadAsync(1024 * 8).AsTask(linkedCTS.Token);
                }
            }
            catch (TaskCanceledException)
            {
                if (timeoutTokenSource.Token.IsCancellationRequested)
                {
                    // Detaching leaves the socket's input stream free for the next reader created
                    // on it.
                    dataReader.DetachStream();
                    return null;
                }

                throw new Exception("Operation was cancelled!");
            }

            // A completed partial load that returns zero bytes means the peer closed the
            // connection, so this is reported as an error and not as an empty read.
            if (nBytes == 0)
            {
                throw new Exception("An existing connection was forcibly closed by the remote host. (Exception from HRESULT: 0x80072746)");
            }

            bytes = new byte[nBytes];
            dataReader.ReadBytes(bytes);
            dataReader.DetachStream();

            // Decoding is done only for the transcript; callers get the raw bytes. A multibyte
            // character split across two chunks may show wrongly in the log.
            string strRecved = Encoding.UTF8.GetString(bytes, 0, bytes.Length);

            sLog.Append(strRecved);

            await LogInfo(strRecved);

            return bytes;
        }

        /// <summary>
        /// Receive data from socket.
        /// </summary>
        /// <returns>A task containing received bytes</returns>
        private async Task<byte[]> RecvData()
        {
            // This works like TryRecvData, but it waits for Timeout seconds and treats a timeout
            // as a failed connection, so it never returns null.
            DataReader dataReader = new DataReader(socket.InputStream);

            dataReader.InputStreamOptions = InputStreamOptions.Partial;

            uint nBytes = 0;
            byte[] bytes = null;
            CancellationTokenSource timeoutTokenSource = new CancellationTokenSource();

            try
            {
                timeoutTokenSource.CancelAfter(Timeout*1000);

                if (cancelToken == CancellationToken.None)
                {
                    nBytes = await dataReader.LoadAsync(1024 * 8).AsTask(timeoutTokenSource.Token);
                }
                else
                {
                    CancellationTokenSource linkedCTS = CancellationTokenSource.CreateLinkedTokenSource(cancelToken, timeoutTokenSource.Token);
                    nBytes = await dataReader.LoadAsync(1024 * 8).AsTask(linkedCTS.Token);
                }
            }
            catch (TaskCanceledException)
            {
                if (timeoutTokenSource.Token.IsCancellationRequested)
                {
                    throw new Exception("A connection attempt failed because the connected party did not properly respond after a period of time, or established connection failed because connected host has failed to respond. (Exception from HRESULT: 0x8007274c)");
                }

                throw new Exception("Operation was cancelled!");
            }

            if (nBytes == 0)
            {
                throw new Exception("An existing connection was forcibly closed by the remote host. (Exception from HRESULT: 0x80072746)");
            }

            bytes = new byte[nBytes];
            dataReader.ReadBytes(bytes);
            dataReader.DetachStream();

            string strRecved = Encoding.UTF8.GetString(bytes, 0, bytes.Length);

            sLog.Append(strRecved);

            await LogInfo(strRecved);

            return bytes;
        }

        /// <summary>
        /// Read one response line from server.
        /// </summary>
        /// <param name="strPartialResponse">data already received</param>
        /// <param name="strNewLine">line terminator</param>
        /// <returns>A task contains response string</returns>
        public async Task<string> ReadLine(string strPartialResponse, string strNewLine)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(strPartialResponse);
            // The flag skips the receive on the first pass, so text already held is checked first.
            // A strPartialResponse of "+OK\r\n" with strNewLine "\r\n" returns at once without
            // reading the socket.
            bool even = false;

            while (true)
            {
                string str = "";

                if (even)
                {
                    byte[] bytes = await RecvData();
                    str = Encoding.UTF8.GetString(bytes, 0, bytes.Length);
                }

                even = true;

                sb.Append(str);

                if (sb.Length >= strNewLine.Length)
                {
                    // Only the end of the buffer is compared. A terminator in the middle of a
                    // chunk does not stop the loop, so the result can hold several lines.
                    string substr = sb.ToString(sb.Length - strNewLine.Length, strNewLine.Length);
                    if (String.Compare(substr, strNewLine) == 0)
                    {
                        break;
                    }
                }
            }

            // The returned text includes the terminator and any partial text passed in.
            return sb.ToString();
        }

        /// <summary>
        /// Read all response data from server.
        /// </summary>
        /// <param name="strLastEndMark">end mark of the response</param>
        /// <returns>A task contains response string</returns>
        public async Task<string> ReadAll(string strLastEndMark)
        {
            StringBuilder sb = new StringBuilder();
            // One Decoder is kept across chunks, so a UTF-8 character split between two reads is
            // still decoded correctly.
            Decoder decoder = Encoding.UTF8.GetDecoder();

            while (true)
            {
                // RecvData throws on timeout, cancellation or a closed connection, so the loop
                // ends either with the end mark or with an exception.
                byte[] bytes = await RecvData();
                char[] chars = new char[decoder.GetCharCount(bytes, 0, bytes.Length)];
                decoder.GetChars(bytes, 0, bytes.Length, chars, 0);
                string str = new string(chars);
                sb.Append(str);

                if (sb.Length >= strLastEndMark.Length)
                {
                    // For an end mark of "\r\n.\r\n", the loop stops once the last five characters
                    // received match it exactly, even if that mark arrived split over two chunks.
                    string substr = sb.ToString(sb.Length - strLastEndMark.Length, strLastEndMark.Length);
                    if (String.Compare(substr, strLastEndMark) == 0)
                    {
                        break;
                    }
                }
                
            }

            return sb.ToString();
        }
    }
}
