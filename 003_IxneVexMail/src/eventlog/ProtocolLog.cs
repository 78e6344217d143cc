/*
 * Keeps a running text log of protocol traffic in memory and, when LogFile is set, also appends
 * the same text to that file. Every public writer formats its text and passes it through the
 * private Write pair, which turns it into UTF-8 bytes, appends it to the buffer while holding a
 * lock on the instance, and adds a CRLF when the text does not already end in a line feed.
 * CreateLog resets the buffer and starts a new section with a divider and a version line. Length,
 * GetLog and Clear read or reset the buffer under the same lock.
 */
using System;

using System.Text;

using System.Net.Security;
using System.Net.Sockets;

using System.Security.Cryptography.X509Certificates;
using System.IO;

using System.Security.Authentication;
using System.Security.Principal;
using Microsoft.Win32;

namespace eventlog
{
    internal class ProtocolLog
    {

        /// <summary>
        /// An empty path makes Write skip file output, so text then goes only to the in-memory
        /// buffer.
        /// </summary>
        private String _logFile = "";
        public String LogFile
        {
            get { return _logFile; }
            set { _logFile = value; }
        }

        /// <summary>
        /// Shared by every writer and reader; it is swapped for a new builder rather than emptied,
        /// always under lock(this).
        /// </summary>
        private StringBuilder _buffer = new StringBuilder();

        public ProtocolLog()
        {

        }

        #region CreateLog
        public void CreateLog()
        {
            lock (this)
            {
                if (_buffer.Length > 0)
                {
                    // The lock is released before the divider and version line are written; each
                    // of those takes the lock again inside Write.
                    _buffer = new StringBuilder();
                }
            }
            WriteDivider();
            // Uses the full date-and-time stamp, unlike per-message lines, which carry only the
            // time of day.
            Write(String.Format("#Version: 5.3.5.8 - {0}\r\n", GetISODateTimeFormat(false)));
        }
        #endregion

        #region WriteVerbose
        /// <summary>
        /// Write verbose event
        /// </summary>
        public void WriteVerbose(string message)
        {
            // Trim drops any trailing newline, so Write always appends its own CRLF to verbose
            // lines.
            Write(String.Format("[{0}:Verbose] {1}\r\n", GetISODateTimeFormat(true), message.Trim()));
        }
        #endregion

        #region WriteException
        /// <summary>
        /// Write exception event
        /// </summary>
        public void WriteException(string message)
        {
            Write(String.Format("{0}[Exception] {1}\r\n", GetISODateTimeFormat(true), message.Trim()));
        }
        #endregion

        #region WriteUnknown
        /// <summary>
        /// Write unknown message
        /// </summary>
        public void WriteUnknown(string message)
        {
            Write(message);
        }
        #endregion

        #region WriteHeader
        /// <summary>
        /// Write a header string between divider lines in log
        /// </summary>
        public void WriteHeader(string message)
        {
            WriteDivider();
            Write(message);
            WriteDivider();
        }
        #endregion

        #region WriteClient
        /// <summary>
        /// Write client transferred binary data in log
        /// </summary>
        public void WriteClient(byte[] data)
        {
            // Invalid UTF-8 sequences decode to replacement characters, so the logged text may
            // differ from the raw bytes.
            WriteClient(
                Encoding.UTF8.GetString(data, 0, data.Length));
        }

        /// <summary>
        /// Write client transferred string in log
        /// </summary>
        public void WriteClient(string message)
        {
            // The message is not trimmed, so one that already ends in "\n" gets no extra CRLF.
            Write(string.Format("[{0}:C] {1}", GetISODateTimeFormat(true), message));
        }
        #endregion

        #region WriteServer
        /// <summary>
        /// Write server transferred binary data in log
        /// </summary>
        public void WriteServer(byte[] data)
        {
            WriteServer(
                Encoding.UTF8.GetString(data, 0, data.Length));
        }

        /// <summary>
        /// Write server transferred string in log
        /// </summary>
        public void WriteServer(String message)
        {
            Write(string.Format("[{0}:S] {1}", GetISODateTimeFormat(true), message));
        }


        #region WriteMultipleStringServerMessage
        /// <summary>
        /// Write an array of server transferred strings in log
        /// </summary>
        public void WriteMultipleStringServerMessage(String[] lines)
        {
            // A single line is written on the stamp line itself; an empty array falls through and
            // logs only the stamp header.
            if (lines.Length == 1)
            {
                this.Write(string.Format("[{0}:S] {1}", GetISODateTimeFormat(true), lines[0]));
                return;
            }

            StringBuilder sb = new StringBuilder();

            sb.Append(String.Format("[{0}:S]\r\n", GetISODateTimeFormat(true)));
            for (int i = 0; i < lines.Length; i++)
            {
                // Lines are joined with no separator, so each element must carry its own line
                // ending to stay on its own line.
                sb.Append(lines[i]);
            }
            Write(sb.ToString());
        }
        #endregion

        #endregion

        #region WriteDivider
        /// <summary>
        /// Write splitterline in log
        /// </summary>
        private void WriteDivider()
        {
            // Write adds a CRLF after the 76 '=' characters, because the divider does not end in a
            // line feed.
            string sDiv = new string('=', 76);
            Write(sDiv);
        }
        #endregion

        #region GetISODateTimeFormat
        /// <summary>
        /// Returns the current time (hh:mm:ss:fff), or the full date and time (yyyy-MM-dd hh:mm:ss:fff)
        /// </summary>
        private static string GetISODateTimeFormat(bool timeOnly)
        {
            DateTime dtNow = DateTime.Now;
            if (timeOnly == true)
            {
                // For example, 9:05:03 and 7 ms gives "09:05:03:007", with a colon before the
                // milliseconds.
                return string.Format("{0:00}:{1:00}:{2:00}:{3:000}", new object[] { dtNow.Hour, dtNow.Minute, dtNow.Second, dtNow.Millisecond });
            }
            return string.Format("{0:0000}-{1:00}-{2:00} {3:00}:{4:00}:{5:00}:{6:000}", new object[] { dtNow.Year, dtNow.Month, dtNow.Day, dtNow.Hour, dtNow.Minute, dtNow.Second, dtNow.Millisecond });
        }
        #endregion

        #region Write
        private void Write(String message)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(message);
            this.Write(bytes, 0, bytes.Length);
        }

        private void Write(byte[] data, int offset, int count)
        {
            // Returning here also keeps the last-byte check below from indexing at offset - 1.
            if (count == 0)
            {
                return;
            }

            lock (this)
            {
                _buffer.Append(Encoding.UTF8.GetString(data,
                    offset, count));
                // Byte 10 is the line feed; in UTF-8 that byte cannot occur inside a multi-byte
                // character, so checking the last byte is reliable.
                if (data[(offset + count) - 1]
                    != 10)
                {
                    _buffer.Append("\r\n");
                }

                if (String.IsNullOrEmpty(LogFile))
                {
                    return;
                }

                // The file is opened for each call. OpenOrCreate followed by a seek to the end
                // acts as an append, and holding the lock keeps writes from this instance from
                // interleaving.
                using (FileStream fs =
                    new FileStream(LogFile, FileMode.OpenOrCreate,
                        FileAccess.ReadWrite))
                {
                    fs.Seek(0L, SeekOrigin.End);

                    fs.Write(data, offset, count);

                    if (data[(offset + count) - 1]
                        != 10)
                    {
                        // The same CRLF rule as the buffer, so the file and GetLog hold the same
                        // text.
                        fs.Write(new byte[] { 13, 10 }, 0,
                            2);
                    }
                    fs.Close();
                }
            }
        }
        #endregion


        public int Length
        {
            get
            {
                lock (this)
                {
                    // Counts UTF-16 characters, not the bytes written to the file.
                    return _buffer.Length;
                }
            }
        }

        public void Clear()
        {
            lock (this)
            {
                // Only the in-memory copy is reset; the log file is left as it is.
                _buffer = new StringBuilder();
            }

        }

        public String GetLog()
        {
            lock (this)
            {
                return _buffer.ToString();
            }
        }
    }
}
