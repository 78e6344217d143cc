/*
 * Reads server data from a StreamSocket with per-call timeouts, opens that socket connection, and
 * records each received chunk and connection step in conversationBuilder and, if one is set, a log
 * file. ConnectSocketAsync has to run first: it creates the socket the read methods use, clears
 * the conversation buffer and raises the connected event. ReadMultiLineAsync and ReadLineAsync
 * loop over ReadResponseAsync until a terminator shows up, so they carry over its timeout and
 * closed-connection exceptions. SendLineAsync is the shared log sink called after every read and
 * connection step.
 */
#pragma warning disable 1591

namespace IxneVexMail;

using System;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Windows.Networking;
using Windows.Networking.Sockets;
using Windows.Storage;
using Windows.Storage.Streams;

#region Class MailClient

/// <summary>
/// Mailclient class
/// </summary>
internal sealed partial class MailClient : ClientBase
{
    #region Socket reading

    /// <summary>
    /// Reads the next available data from the socket, waiting at most the given time.
    /// </summary>
    /// <param name="timeout">Time to wait in milliseconds</param>
    /// <returns>The received data, or null if nothing arrived in time.</returns>
    internal async Task<byte[]> ReadBytesAsync(int timeout)
    {
        // Each call wraps a new DataReader around the socket's input stream and detaches it after
        // a successful read, so the stream is left for the next reader. Partial lets LoadAsync
        // finish with whatever bytes have arrived, up to 8192.
        DataReader reader = new DataReader(socket.InputStream);
        reader.InputStreamOptions = InputStreamOptions.Partial;
        uint count = 0;
        byte[] buffer = null;
        CancellationTokenSource timeoutSource = new CancellationTokenSource();

        try
        {
            // The timeout here is in milliseconds, unlike ReadResponseAsync, which multiplies the
            // timeout field by 1000.
            timeoutSource.CancelAfter(timeout);
            // When an outer cancelToken is set, it is linked with the timeout token so either one
            // can stop the load.
            if (cancelToken == CancellationToken.None)
            {
                count = await reader.LoadAsync(8192).AsTask(timeoutSource.Token);
            }
            else
            {
                CancellationTokenSource linkedSource = CancellationTokenSource.CreateLinkedTokenSource(cancelToken, timeoutSource.Token);
                count = await reader.LoadAsync(8192).AsTask(linkedSource.Token);
            }
        }
        catch (TaskCanceledException)
        {
            // An expired timeout returns null, so "nothing arrived yet" is an ordinary result.
            // Cancellation through cancelToken alone becomes an exception.
            if (timeoutSource.Token.IsCancellationRequested)
            {
                return null;
            }
            throw new Exception("Operation was cancelled!");
        }

        // A zero-byte load means the remote side closed the stream. It is reported with a
        // socket-style connection-reset message.
        if (count == 0)
        {
            throw new Exception("An existing connection was forcibly closed by the remote host. (Exception from HRESULT: 0x80072746)");
        }

        buffer = new byte[count];
        reader.ReadBytes(buffer);
        reader.DetachStream();

        // The chunk is decoded as UTF-8, appended to the conversation and written to the log
        // before the raw bytes are returned.
        string text = Encoding.UTF8.GetString(buffer, 0, buffer.Length);
        conversationBuilder.Append(text);
        await SendLineAsync(text);

        return buffer;
    }

    /// <summary>
    /// Reads the next available data from the socket within the client timeout.
    /// </summary>
    /// <returns>The received data.</returns>
    internal async Task<byte[]> ReadResponseAsync()
    {
        DataReader reader = new DataReader(socket.InputStream);
        reader.InputStreamOptions = InputStreamOptions.Partial;
        uint count = 0;
        byte[] buffer = null;
        CancellationTokenSource cancelSource = new CancellationTokenSource();

        try
        {
            // The timeout field is in seconds, so a value of 30 gives a 30000 ms deadline.
            cancelSource.CancelAfter(timeout * 1000);
            if (cancelToken == CancellationToken.None)
            {
                count = await reader.LoadAsync(8192).AsTask(cancelSource.Token);
            }
            else
            {
                CancellationTokenSource linkedSource = CancellationTokenSource.CreateLinkedTokenSource(cancelToken, cancelSource.Token);
                count = await reader.LoadAsync(8192).AsTask(linkedSource.Token);
            }
        }
        catch (TaskCanceledException)
        {
            // Unlike ReadBytesAsync, an expired timeout is an error here and is thrown with a
            // connection-timeout message.
            if (cancelSource.Token.IsCancellationRequested)
            {
                throw new Exception("A connection attempt failed because the connected party did not properly respond after a period of time, or established connection failed because connected host has failed to respond. (Exception from HRESULT: 0x8007274c)");
            }
            throw new Exception("Operation was cancelled!");
        }

        if (count == 0)
        {
            throw new Exception("An existing connection was forcibly closed by the remote host. (Exception from HRESULT: 0x80072746)");
        }

        buffer = new byte[count];
        reader.ReadBytes(buffer);
        reader.DetachStream();

        string text = Encoding.UTF8.GetString(buffer, 0, buffer.Length);
        conversationBuilder.Append(text);
        await SendLineAsync(text);

        return buffer;
    }

    /// <summary>
    /// Collects server data, starting with the given text, until the whole text ends with the terminator.
    /// </summary>
    /// <param name="initialText">Text already received</param>
    /// <param name="terminator">End marker of the response</param>
    /// <returns>The collected response</returns>
    internal async Task<string> ReadMultiLineAsync(string initialText, string terminator)
    {
        StringBuilder textBuilder = new StringBuilder();
        textBuilder.Append(initialText);
        // started skips the socket on the first pass so that initialText alone is checked. For
        // example, initialText "+OK\r\n.\r\n" with terminator "\r\n.\r\n" returns at once without
        // reading.
        bool started = false;

        while (true)
        {
            string text = "";
            if (started)
            {
                byte[] data = await ReadResponseAsync();
                text = Encoding.UTF8.GetString(data, 0, data.Length);
            }
            started = true;
            textBuilder.Append(text);

            // The test runs against the end of all accumulated text, so a terminator split across
            // two chunks is still found. The length guard keeps the start index from going
            // negative.
            if (textBuilder.Length >= terminator.Length && string.Compare(textBuilder.ToString(textBuilder.Length - terminator.Length, terminator.Length), terminator) == 0)
                break;
        }

        return textBuilder.ToString();
    }

    /// <summary>
    /// Collects server data until a received packet ends with the terminator.
    /// </summary>
    /// <param name="terminator">End marker of the response</param>
    /// <returns>The collected response</returns>
    internal async Task<string> ReadLineAsync(string terminator)
    {
        StringBuilder textBuilder = new StringBuilder();
        string text;

        // The do-while always reads at least one chunk before testing.
        do
        {
            byte[] data = await ReadResponseAsync();
            text = Encoding.UTF8.GetString(data, 0, data.Length);
            // The loop condition tests only the latest chunk, not the accumulated text. With
            // terminator "\r\n" and chunks "+OK" then " ready\r\n", it stops after the second
            // chunk and returns "+OK ready\r\n".
            textBuilder.Append(text);
        }
        while (text.Length < terminator.Length || string.Compare(text.Substring(text.Length - terminator.Length), terminator) != 0);

        return textBuilder.ToString();
    }
    #endregion

    #region Logging

    /// <summary>
    /// Appends the text to the log file if a log file is set.
    /// </summary>
    /// <param name="text">Text to write</param>
    internal async Task SendLineAsync(string text)
    {
        // A null or empty logFileName turns logging off.
        if (logFileName == null || logFileName.Length == 0)
            return;

        // Any failure while resolving the path, opening the file or writing to it is swallowed
        // here, so a logging error never reaches the caller.
        try
        {
            string path = ResolvePath(logFileName);
            // The resolved path is split at its last slash or backslash into folder and file name.
            // For example, "C:\logs\mail.txt" gives "C:\logs" and "mail.txt". With no separator,
            // Substring(0, -1) throws, and the catch below skips the write.
            int pos = path.LastIndexOfAny("\\/".ToCharArray());
            string folderPath = path.Substring(0, pos);
            string fileName = path.Substring(pos + 1);

            StorageFolder folder = await StorageFolder.GetFolderFromPathAsync(folderPath);
            // OpenIfExists reuses an existing log file, so text is appended across calls and
            // sessions.
            StorageFile file = await folder.CreateFileAsync(fileName, CreationCollisionOption.OpenIfExists);
            await FileIO.AppendTextAsync(file, text, Windows.Storage.Streams.UnicodeEncoding.Utf8);
        }
        catch (Exception)
        {
        }
    }
    #endregion

    #region Connect

    /// <summary>
    /// Connect to mailserver
    /// </summary>
    /// <param name="server">Server and port to connect</param>
    internal async Task ConnectSocketAsync(MailServer server)
    {
        // The previous connection is closed and the state reset, so the conversation and
        // lastCommand cover only this session.
        Close();
        useSsl = false;
        conversationBuilder.Remove(0, conversationBuilder.Length);
        lastCommand = "";

        conversationBuilder.Append("Resolving server ...\r\n");
        // The "resolving" text comes from currentServer, while the host and port actually dialed
        // come from the server parameter below.
        conversationBuilder.Append(currentServer.ToConversationString());
        conversationBuilder.Append("\r\n");
        await SendLineAsync(conversationBuilder.ToString());

        try
        {
            string sData = string.Format("Create socket stream ...\r\n");
            conversationBuilder.Append(sData);
            await SendLineAsync(sData);

            socket = new StreamSocket();
        }
        catch (Exception ex)
        {
            // A failure to create the socket is added to the conversation but not to the log file,
            // then rethrown unchanged.
            string msg = string.Format("{0}\r\n", ex.Message);
            conversationBuilder.Append(msg);
            throw;
        }

        CancellationTokenSource cancelSource = new CancellationTokenSource();

        try
        {
            conversationBuilder.Append("Start to connecting ... \r\n");
            await SendLineAsync("Start to connecting ... \r\n");

            string endpoint = string.Format("{0}, {1}\r\n", server.Server, server.Port);
            conversationBuilder.Append(endpoint);
            await SendLineAsync(endpoint);

            // The same seconds-to-milliseconds deadline as in ReadResponseAsync applies. The port
            // is formatted as a string service name for ConnectAsync.
            cancelSource.CancelAfter(timeout * 1000);
            HostName host = new HostName(server.Server);

            if (cancelToken == CancellationToken.None)
            {
                await socket.ConnectAsync(host, string.Format("{0}", server.Port)).AsTask(cancelSource.Token);
            }
            else
            {
                CancellationTokenSource linkedSource = CancellationTokenSource.CreateLinkedTokenSource(cancelToken, cancelSource.Token);
                await socket.ConnectAsync(host, string.Format("{0}", server.Port)).AsTask(linkedSource.Token);
            }

            conversationBuilder.Append("Connected\r\n\r\n");
            await SendLineAsync("Connected\r\n\r\n");
        }
        catch (TaskCanceledException)
        {
            // Checking cancelSource tells a connect timeout apart from outer cancellation through
            // cancelToken.
            if (cancelSource.IsCancellationRequested)
            {
                throw new Exception("A connection attempt failed because the connected party did not properly respond after a period of time, or established connection failed because connected host has failed to respond. (Exception from HRESULT: 0x8007274c)");
            }
            throw new Exception("Operation was cancelled!");
        }
        catch (Exception ex)
        {
            // Any other connect failure is added to the conversation and rethrown unchanged.
            string msg = string.Format("{0}\r\n", ex.Message);
            conversationBuilder.Append(msg);
            throw;
        }

        // Subscribers are read from the WinRT token table behind the connected event. The event
        // fires only after a successful connect and carries the status "Connected".
        EventHandler<ConnectedEventArgs> handler = EventRegistrationTokenTable<EventHandler<ConnectedEventArgs>>.GetOrCreateEventRegistrationTokenTable(ref connectedTokens).InvocationList;
        if (handler != null)
        {
            ConnectedEventArgs args = new ConnectedEventArgs();
            args.Status = "Connected";
            handler.Invoke(this, args);
        }
    }
    #endregion
}
#endregion

#pragma warning restore 1591
