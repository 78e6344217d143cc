/*
 * Records a session log of client and server traffic in an in-memory text buffer and, when
 * LogFilePath is set, appends it to that file as well. Every public writer formats its text,
 * usually with a timestamp prefix, and passes it through WriteText into WriteBytes. WriteBytes
 * holds a lock on the instance and does both the buffer append and the file append. Any chunk not
 * ending in a line feed gets CRLF added, so each entry ends its own line. GetText, Length and
 * Clear act only on the buffer, never on the file.
 */
using System;
using System.Text;
using System.IO;

internal class LogWriter
{
	public LogWriter()
	{
	}

    private string logFilePath = string.Empty;
    public string LogFilePath
    {
        get
        {
            return logFilePath;
        }
        set
        {
            logFilePath = value;
        }
    }

    private StringBuilder buffer = new StringBuilder();

    /// <summary>
    /// Empties the buffer but leaves the file untouched, so a file log grows across sessions while
    /// GetText returns only the current one.
    /// </summary>
    public void StartSession()
    {
        lock (this)
        {
            if (buffer.Length > 0)
            {
                buffer = new StringBuilder();
            }
        }
        WriteSeparator();
        WriteText(string.Format("#Version: 5.3.5.8 - {0}\r\n", GetTimestamp(false)));
    }

    public void WriteVerbose(string text)
    {
        WriteText(string.Format("[{0}:Verbose] {1}\r\n", GetTimestamp(true), text.Trim()));
    }

    public void WriteException(string text)
    {
        WriteText(string.Format("{0}[Exception] {1}\r\n", GetTimestamp(true), text.Trim()));
    }

    public void WriteRaw(string text)
    {
        WriteText(text);
    }

    public void WriteSection(string text)
    {
        WriteSeparator();
        WriteText(text);
        WriteSeparator();
    }

    public void WriteClientBytes(byte[] data)
    {
        WriteClient(Encoding.UTF8.GetString(data, 0, data.Length));
    }

    public void WriteClient(string text)
    {
        WriteText(string.Format("[{0}:C] {1}", GetTimestamp(true), text));
    }

    public void WriteServerBytes(byte[] data)
    {
        WriteServer(Encoding.UTF8.GetString(data, 0, data.Length));
    }

    public void WriteServer(string text)
    {
        WriteText(string.Format("[{0}:S] {1}", GetTimestamp(true), text));
    }

    public void WriteServerLines(string[] lines)
    {
        // A single line is logged on the timestamp line itself, while several lines get a
        // timestamp line of their own. An empty array falls through and logs just the header.
        if (lines.Length == 1)
        {
            WriteText(string.Format("[{0}:S] {1}", GetTimestamp(true), lines[0]));
            return;
        }

        StringBuilder sb = new StringBuilder();
        sb.Append(string.Format("[{0}:S]\r\n", GetTimestamp(true)));

        int i = 0;
        // Lines are joined with nothing between them, so each line must carry its own line ending.
        while (i < lines.Length)
        {
            sb.Append(lines[i]);
            i++;
        }
        WriteText(sb.ToString());
    }

    private void WriteSeparator()
    {
        // WriteText adds CRLF to this, since it does not end in a line feed.
        string line = new string('=', 76);
        WriteText(line);
    }

    private static string GetTimestamp(bool timeOnly)
    {
        DateTime now = DateTime.Now;
        if (timeOnly)
            return string.Format("{0:00}:{1:00}:{2:00}:{3:000}", now.Hour, now.Minute, now.Second, now.Millisecond); //11:00:01:000   
        else
            return string.Format("{0:0000}-{1:00}-{2:00} {3:00}:{4:00}:{5:00}:{6:000}", now.Year, now.Month, now.Day, now.Hour, now.Minute, now.Second, now.Millisecond);
    }

    private void WriteText(string text)
    {
        byte[] data = Encoding.UTF8.GetBytes(text);
        WriteBytes(data, 0, data.Length);
    }

    private void WriteBytes(byte[] data, int offset, int count)
    {
        // Empty text returns here, so it adds no blank line to the buffer or the file.
        if (count == 0)
            return;

        lock (this)
        {
            buffer.Append(Encoding.UTF8.GetString(data, offset, count));
            // The raw last byte is checked against a line feed (10). Text ending in "\n" or "\r\n"
            // is kept as is, and anything else gets CRLF in both the buffer and the file.
            if (data[offset + count - 1] != 10)
            {
                buffer.Append("\r\n");
            }
            if (String.IsNullOrEmpty(LogFilePath))
                return;

            // The file is opened and closed for each write. OpenOrCreate plus the seek to the end
            // appends, and the lock keeps this instance's writes in order.
            using (FileStream fs = new FileStream(LogFilePath, FileMode.OpenOrCreate, FileAccess.ReadWrite))
            {
                fs.Seek(0, SeekOrigin.End);
                fs.Write(data, offset, count);

                if (data[offset + count - 1] != 10)
                {
                    fs.Write(new byte[] { 13, 10 }, 0, 2);
                }

                fs.Close();
            }
        }
    }

    /// <summary>
    /// Counts characters in the buffer, not bytes written to the file.
    /// </summary>
    public int Length
    {
        get
        {
            lock (this)
            {
                return buffer.Length;
            }
        }
    }

    public void Clear()
    {
        lock (this)
        {
            buffer = new StringBuilder();
        }
    }

    public string GetText()
    {
        lock (this)
        {
            return buffer.ToString();
        }
    }
}
