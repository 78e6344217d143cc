/*
 * Keeps a text log of a client/server exchange in a memory buffer and, when LogFile is set,
 * appends the same bytes to that file. Each public writer formats its message, usually with a
 * timestamp and a C, S, Verbose or Exception tag, and passes it to Write, which encodes it as
 * UTF-8 for WriteBytes. WriteBytes updates the buffer and the file while holding the lock on this
 * instance. BeginLog starts a fresh buffer with a separator and header, and Length, GetText and
 * Clear read or reset that buffer under the same lock.
 */
using System;
using System.IO;
using System.Text;

namespace IxneVexMail
{      
    //Logger
    class Logger
    {
        /// <summary>
        /// An empty value means the log is kept in memory only. WriteBytes reads this on every
        /// entry, so setting it during a session only sends later entries to the file.
        /// </summary>
        private string _logFile = "";
        /// <summary>
        /// Holds the text written since the last BeginLog or Clear. It is replaced rather than
        /// emptied, always under the lock.
        /// </summary>
        private StringBuilder _buffer = new StringBuilder();

        public Logger()
        {
        }

        public string LogFile
        {
            get
            {
                return _logFile;
            }
            set
            {
                _logFile = value;
            }
        }
        
        /// <summary>
        /// Only the memory buffer is reset. The file keeps earlier text, so successive sessions
        /// pile up there, each starting with the separator and header line.
        /// </summary>
        public void BeginLog()
        {
            lock (this)
            {
                if (_buffer.Length > 0)
                {
                    _buffer = new StringBuilder();
                }
            }

            WriteSeparator();
            Write(String.Format("#Version: 5.3.5.8 - {0}\r\n", FormatTime(false)));
        }

        public void WriteVerbose(string message)
        {
            Write(String.Format("[{0}:Verbose] {1}\r\n", FormatTime(true), message.Trim()));
        }

        public void WriteException(string message)
        {
            Write(String.Format("{0}[Exception] {1}\r\n", FormatTime(true), message.Trim()));
        }

        public void WriteRaw(string message)
        {
            Write(message);
        }

        public void WriteSection(string message)
        {
            WriteSeparator();
            Write(message);
            WriteSeparator();
        }

        public void WriteClientBytes(byte[] data)
        {
            // The bytes are decoded as UTF-8 here and encoded again in Write.
            WriteClient(Encoding.UTF8.GetString(data, 0, data.Length));
        }

        public void WriteClient(string message)
        {
            Write(String.Format("[{0}:C] {1}", FormatTime(true), message));
        }

        public void WriteServerBytes(byte[] data)
        {
            WriteServer(Encoding.UTF8.GetString(data, 0, data.Length));
        }

        public void WriteServer(string message)
        {
            Write(String.Format("[{0}:S] {1}", FormatTime(true), message));
        }

        /// <summary>
        /// One line gives the same output as WriteServer. Otherwise a timestamp header on its own
        /// line is followed by the lines joined as given, so each element must carry its own line
        /// ending. An empty array writes only the header.
        /// </summary>
        public void WriteServerLines(string[] lines)
        {
            if (lines.Length == 1)
            {
                Write(String.Format("[{0}:S] {1}", FormatTime(true), lines[0]));
                return;
            }

            StringBuilder stringBuilder = new StringBuilder();
            stringBuilder.Append(String.Format("[{0}:S]\r\n", FormatTime(true)));
            for (int count = 0; count < lines.Length; count++)
            {
                stringBuilder.Append(lines[count]);
            }
            Write(stringBuilder.ToString());
        }

        private void WriteSeparator()
        {
            // The separator has no line ending, so WriteBytes adds CRLF after it.
            string separator = new String('=', 76);
            Write(separator);
        }

        /// <summary>
        /// For example, 9:05:03 and 7 ms gives "09:05:03:007" when timeOnly is true. The full form
        /// puts a zero-padded year-month-day before the time. Milliseconds follow a colon, not a
        /// dot.
        /// </summary>
        private static string FormatTime(bool timeOnly)
        {
            DateTime now = DateTime.Now;
            if (timeOnly)
            {
                return String.Format("{0:00}:{1:00}:{2:00}:{3:000}", new object[]
                {
                    now.Hour,
                    now.Minute,
                    now.Second,
                    now.Millisecond
                });
            }

            return String.Format("{0:0000}-{1:00}-{2:00} {3:00}:{4:00}:{5:00}:{6:000}", new object[]
            {
                now.Year,
                now.Month,
                now.Day,
                now.Hour,
                now.Minute,
                now.Second,
                now.Millisecond
            });
        }

        private void Write(string message)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(message);
            WriteBytes(bytes, 0, bytes.Length);
        }

        private void WriteBytes(byte[] data, int offset, int count)
        {
            // This return also keeps the last-byte index below from going out of range.
            if (count == 0)
            {
                return;
            }

            lock (this)
            {
                _buffer.Append(Encoding.UTF8.GetString(data, offset, count));
                // Only the last raw byte is checked, so a message ending in a bare "\r" still gets
                // CRLF added. The same check controls both the buffer and the file, so they stay
                // alike.
                bool endsWithNewLine = (data[offset + count - 1] == '\n');
                if (!endsWithNewLine)
                {
                    _buffer.Append("\r\n");
                }

                if (string.IsNullOrEmpty(LogFile))
                {
                    return;
                }

                // OpenOrCreate followed by a seek to the end works as an append. The file is
                // opened and closed for every entry while the lock is held.
                using (FileStream fileStream = new FileStream(LogFile, FileMode.OpenOrCreate, FileAccess.ReadWrite))
                {
                    fileStream.Seek(0L, SeekOrigin.End);
                    fileStream.Write(data, offset, count);
                    if (!endsWithNewLine)
                    {
                        fileStream.Write(new byte[]
                            {
                                13,
                                10
                            }, 0, 2);
                    }
                    fileStream.Close();
                }
            }
        }

        public int Length
        {
            // This counts characters in the buffer, not bytes in the file.
            get
            {
                lock (this)
                {
                    return _buffer.Length;
                }
            }
        }

        public void Clear()
        {
            lock (this)
            {
                _buffer = new StringBuilder();
            }
        }

        public string GetText()
        {
            lock (this)
            {
                return _buffer.ToString();
            }
        }

    }
}
