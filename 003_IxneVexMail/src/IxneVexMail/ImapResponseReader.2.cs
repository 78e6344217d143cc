/*
 * Reads the untagged replies to one tagged IMAP command from an ImapConnection until the tagged
 * completion line arrives, giving each reply back as a single line. When a reply ends in a {n}
 * literal marker, the n raw bytes are read, backslash-escaped and wrapped in double quotes in
 * place of the marker. Further lines are joined on while they carry a marker of their own. The
 * closing tagged line must carry the reader's tag and an OK status, or an exception is thrown. The
 * sync and async paths share this logic and differ in how the connection is read.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
namespace IxneVexMail {
    internal class ImapResponseReader {
        private ImapConnection connection;
        private string tag = "";
        /// <summary>
        /// The tag plus a space, e.g. "A001 " for tag "A001", compared ignoring case at the start
        /// of a line so that a tagged line is never read as a literal continuation.
        /// </summary>
        private ByteString tagPrefix = (ByteString)"";
        public ImapResponseReader(ImapConnection connection, string tag) {
            this.connection = connection;
            this.tag = tag;
            tagPrefix = (ByteString)(this.tag + " ");
        }
        /// <summary>
        /// Collects untagged replies in arrival order; an empty array means the tagged line came
        /// first, and an exception from the tagged check discards any lines already read.
        /// </summary>
        public ByteString[] ReadResponses() {
            List<ByteString> lines = new List<ByteString>();
            ByteString line;
            while (ReadResponse(out line)) {
                lines.Add(line);
            }
            return lines.ToArray();
        }
        /// <summary>
        /// Returns true with one untagged reply, or false with null once the tagged completion line
        /// has passed CheckTaggedResponse.
        /// </summary>
        public bool ReadResponse(out ByteString response) {
            response = null;
            ByteStringBuilder builder = new ByteStringBuilder();
            ByteString line = connection.ReadLine(2048).TrimEnd();
            if (line[0] != '*') {
                CheckTaggedResponse(line);
                return false;
            }
            // Without a trailing '}' there is no literal, so the line is returned as it is with
            // CRLF added.
            if (line[line.Length - 1] != '}') {
                builder.Append(line);
                builder.Append((ByteString)"\r\n");
                response = builder.ToByteString();
                return true;
            }
            // Each pass swaps the current line's literal for its quoted content, then reads the
            // next line; e.g. "* 1 FETCH (BODY[] {5}" with content hello, then ")" gives "* 1
            // FETCH (BODY[] "hello")" plus CRLF.
            do {
                builder.Append(ReadLiteral(line));
                line = connection.ReadLine(2048).TrimEnd();
            } while (line.Length != 0 && line[line.Length - 1] == '}' && ByteString.Compare(line, 0, tagPrefix, 0, tagPrefix.Length, true) != 0);
            builder.Append(line);
            builder.Append((ByteString)"\r\n");
            response = builder.ToByteString();
            return true;
        }
        private ByteString ReadLiteral(ByteString line) {
            // Scans back from the character before the final '}' to the nearest '{'; if the slice
            // taken from there is not of the form {n}, MailServerException "BAD" is thrown.
            int start = line.Length - 2;
            while (start >= 0 && line[start] != '{') {
                start--;
            }
            ByteString literalSize = line.Substring(start, line.Length - start);
            if (literalSize[0] != '{' || literalSize[literalSize.Length - 1] != '}') {
                throw new MailServerException("BAD", line.ToString());
            }
            // The digits between the braces give the byte count; int.Parse throws on text such as
            // "{abc}".
            int count = int.Parse(literalSize.Substring(1, literalSize.Length - 2).ToString());
            ByteStringBuilder builder = new ByteStringBuilder();
            // Text before the marker is kept, and the literal becomes a quoted string; a count of
            // 0 yields an empty "".
            builder.Append(line.Substring(0, start));
            builder.Append((byte)'"');
            if (count > 0) {
                // The buffer is capped at 8192 bytes and reused, so a count of 20000 is read in
                // chunks of 8192, 8192 and 3616.
                byte[] buffer = new byte[Math.Min(count, 8192)];
                connection.Flush();
                ByteStringBuilder contentBuilder = new ByteStringBuilder();
                int remaining = count;
                while (remaining > 0) {
                    int chunk = Math.Min(remaining, buffer.Length);
                    connection.ReadBytes(buffer, 0, chunk);
                    // Chunks can be escaped one at a time because escaping looks at each byte
                    // alone.
                    contentBuilder.Append(EscapeQuoted(buffer, 0, chunk));
                    remaining -= chunk;
                }
                ByteString content = contentBuilder.ToByteString();
                builder.Append(content.TrimNewLine());
            }
            builder.Append((ByteString)"\"");
            return builder.ToByteString();
        }
        /// <summary>
        /// Copies bytes from start up to but not including end, putting a backslash before each
        /// double quote or backslash so the content stays inside the added quotes; e.g. a"b becomes
        /// a\"b.
        /// </summary>
        private ByteString EscapeQuoted(byte[] buffer, int start, int end) {
            ByteStringBuilder builder = new ByteStringBuilder();
            for (int i = start; i < end; i++) {
                byte value = buffer[i];
                if (value == '"' || value == '\\') {
                    builder.Append((byte)'\\');
                }
                builder.Append(value);
            }
            return builder.ToByteString();
        }
        /// <summary>
        /// The first token must be an atom equal to the tag, ignoring case, or "BAD" is thrown; the
        /// second must be the atom OK, ignoring case, or its value, such as NO, becomes the
        /// exception's first argument.
        /// </summary>
        public static void CheckTaggedResponse(ByteString line, string tag) {
            ImapTokenizer tokenizer = new ImapTokenizer(line);
            ImapToken token = tokenizer.NextToken();
            if (token.Type != ImapTokenType.Atom || string.Compare((string)token.Value, tag, true) != 0) {
                throw new MailServerException("BAD", line.ToString());
            }
            ImapToken status = tokenizer.NextToken();
            if (status.Type != ImapTokenType.Atom || string.Compare((string)status.Value, "OK", true) != 0) {
                throw new MailServerException((string)status.Value, line.ToString());
            }
        }
        private void CheckTaggedResponse(ByteString line) {
            CheckTaggedResponse(line, tag);
        }
        /// <summary>
        /// Same loop as ReadResponses, with the flag and reply carried in a tuple because async
        /// methods cannot take out parameters.
        /// </summary>
        public async Task<ByteString[]> ReadResponsesAsync() {
            List<ByteString> lines = new List<ByteString>();
            while (true) {
                Tuple<bool, ByteString> result = await ReadResponseAsync();
                if (!result.Item1) {
                    break;
                }
                lines.Add(result.Item2);
            }
            return lines.ToArray();
        }
        /// <summary>
        /// Mirrors ReadResponse; the first line is read with ReadLine, while continuation lines use
        /// ReadLineAsync.
        /// </summary>
        public async Task<Tuple<bool, ByteString>> ReadResponseAsync() {
            ByteString response = null;
            ByteStringBuilder builder = new ByteStringBuilder();
            ByteString line = connection.ReadLine(2048).TrimEnd();
            if (line[0] != '*') {
                CheckTaggedResponse(line);
                return Tuple.Create(false, response);
            }
            if (line[line.Length - 1] != '}') {
                builder.Append(line);
                builder.Append((ByteString)"\r\n");
                response = builder.ToByteString();
                return Tuple.Create(true, response);
            }
            do {
                builder.Append(await ReadLiteralAsync(line));
                line = (await connection.ReadLineAsync(2048)).TrimEnd();
            } while (line.Length != 0 && line[line.Length - 1] == '}' && ByteString.Compare(line, 0, tagPrefix, 0, tagPrefix.Length, true) != 0);
            builder.Append(line);
            builder.Append((ByteString)"\r\n");
            response = builder.ToByteString();
            return Tuple.Create(true, response);
        }
        /// <summary>
        /// Same parsing and chunking as ReadLiteral, awaiting ReadBytesAsync for each chunk.
        /// </summary>
        private async Task<ByteString> ReadLiteralAsync(ByteString line) {
            int start = line.Length - 2;
            while (start >= 0 && line[start] != '{') {
                start--;
            }
            ByteString literalSize = line.Substring(start, line.Length - start);
            if (literalSize[0] != '{' || literalSize[literalSize.Length - 1] != '}') {
                throw new MailServerException("BAD", line.ToString());
            }
            int count = int.Parse(literalSize.Substring(1, literalSize.Length - 2).ToString());
            ByteStringBuilder builder = new ByteStringBuilder();
            builder.Append(line.Substring(0, start));
            builder.Append((byte)'"');
            if (count > 0) {
                byte[] buffer = new byte[Math.Min(count, 8192)];
                connection.Flush();
                ByteStringBuilder contentBuilder = new ByteStringBuilder();
                int remaining = count;
                while (remaining > 0) {
                    int chunk = Math.Min(remaining, buffer.Length);
                    await connection.ReadBytesAsync(buffer, 0, chunk);
                    contentBuilder.Append(EscapeQuoted(buffer, 0, chunk));
                    remaining -= chunk;
                }
                ByteString content = contentBuilder.ToByteString();
                builder.Append(content.TrimNewLine());
            }
            builder.Append((ByteString)"\"");
            return builder.ToByteString();
        }
    }
}
