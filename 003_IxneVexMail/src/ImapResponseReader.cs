/*
 * Reads one IMAP command's reply from a TcpConnection, line by line, until the tagged status line
 * arrives. Untagged "*" lines are returned with CRLF restored. A line ending in a "{n}" literal
 * marker has the n bytes that follow pulled in as an escaped quoted string, and the line then
 * continues with whatever the server sends next. The tagged line goes to CheckStatus, which throws
 * unless it carries this command's tag followed by OK, so ReadResponseLines either returns the
 * untagged lines or raises a MailServerException.
 */
using System;
using System.Collections.Generic;
using IxneVexMail;

namespace IxneVexMail;

class ImapResponseReader {
    private TcpConnection _connection;
    /// <summary>
    /// The tag compared against the first atom of the final status line.
    /// </summary>
    private string _tag = "";

    public ImapResponseReader(TcpConnection connection, string strCommandTag) {
        _connection = connection;
        _tag = strCommandTag;
    }

    /// <summary>
    /// Collects lines until ReadResponseLine reports the tagged line; an empty array means the
    /// server sent only the status line.
    /// </summary>
    public ByteString[] ReadResponseLines() {
        List<ByteString> lineList = new List<ByteString>();
        ByteString line;

        while (true) {
            if (ReadResponseLine(out line) == false) {
                break;
            }

            lineList.Add(line);
        }

        return lineList.ToArray();
    }

    public bool ReadResponseLine(out ByteString strLine) {
        strLine = null;
        ByteBuilder sb = new ByteBuilder();
        ByteString data;

        data = _connection.ReadLineBin(2048).TrimEnd();

        // A line not starting with '*' is taken as the tagged completion: it yields no line and
        // ends the caller's loop, or throws if the status is not OK.
        if (data[0] != '*') {
            // tagged response
            CheckTaggedResponse(data);
            return false;
        }

        if (data[data.Length - 1] != '}') {
            sb.AppendSegment(data);
            sb.AppendSegment((ByteString)"\r\n");
            strLine = sb.ToSegment();
            return true;
        }

        // literal string
        for (;;) {
            // Each pass replaces the trailing "{n}" with the literal as a quoted string and then
            // reads the continuation; a continuation that itself ends in '}' repeats the loop, so
            // several literals on one logical line are chained in order.
            sb.AppendSegment(ExpandLiteral(data));

            // The rest of the line after the literal belongs to this reply (RFC 3501 4.3); it may be
            // empty or end in another literal.
            data = _connection.ReadLineBin(2048).TrimEnd();

            if (data.Length == 0 || data[data.Length - 1] != '}') {
                break;
            }
        }

        sb.AppendSegment(data);
        sb.AppendSegment((ByteString)"\r\n");
        strLine = sb.ToSegment();
        return true;
    }

    private ByteString ExpandLiteral(ByteString strLine) {
        ByteBuilder lineBuilder;
        byte[] buffer;
        ByteString leftBufMime;

        // find the begin of search
        int searchBegin = strLine.Length - 2;

        while (searchBegin >= 0 && strLine[searchBegin] != '{') {
            searchBegin--;
        }

        ByteString leftMimeString = strLine.Substring(searchBegin, strLine.Length - searchBegin);
        if (leftMimeString[0] != '{' || leftMimeString[leftMimeString.Length - 1] != '}') {
            throw new MailServerException("BAD", strLine.ToString());
        }

        // For "* 1 FETCH (BODY[] {5}" the marker is "{5}", len is 5, and the prefix kept below is
        // "* 1 FETCH (BODY[] ".
        int len = int.Parse(leftMimeString.Substring(1, leftMimeString.Length - 2).ToString());

        lineBuilder = new ByteBuilder();

        lineBuilder.AppendSegment(strLine.Substring(0, searchBegin));

        // Wrapping the literal in double quotes lets ImapTokenizer read it as one quoted string;
        // with len 0 the result is just an empty pair of quotes.
        lineBuilder.AppendByte((byte)'"');

        if (len > 0) {
            // hand the buffered line data back first: the literal's bytes may already sit there
            _connection.ClearInputBuffer();
            // read the literal in pieces so memory grows only with the data actually received
            ByteBuilder literalBuilder = new ByteBuilder();
            // The buffer never exceeds 2048 bytes, so a 5000-byte literal is read in pieces of
            // 2048, 2048 and 904.
            buffer = new byte[Math.Min(len, 2048)];
            int remaining = len;

            while (remaining > 0) {
                int count = Math.Min(remaining, buffer.Length);
                _connection.ReadWithLog(buffer, 0, count);
                literalBuilder.AppendSegment(EscapeQuoted(buffer, 0, count));
                remaining -= count;
            }

            leftBufMime = literalBuilder.ToSegment();

            lineBuilder.AppendSegment(leftBufMime.Trim());
        }

        lineBuilder.AppendSegment((ByteString)"\"");

        return lineBuilder.ToSegment();
    }

    /// <summary>
    /// Puts a backslash before each '"' and '\', so the five bytes a"b\c become a\"b\\c, which
    /// ImapTokenizer.ReadQuotedString turns back into the original bytes.
    /// </summary>
    private ByteString EscapeQuoted(byte[] buffer, int nBegin, int nLen) {
        ByteBuilder sb = new ByteBuilder();
        int i;

        for (i = nBegin; i < nLen; i++) {
            byte c = buffer[i];

            if (c == '"' || c == '\\') {
                sb.AppendByte((byte)'\\');
            }

            sb.AppendByte(c);
        }

        return sb.ToSegment();
    }
    //strTag is the command tag; the status that follows it must be "OK".
    public static void CheckStatus(ByteString data, string strTag) {
        ImapTokenizer r = new ImapTokenizer(data);

        ImapToken rt = r.NextToken();

        // The tag comparison ignores case, so "a001 OK" matches tag "A001"; a wrong first token
        // throws with status "BAD".
        if (rt.Type != ImapTokenType.Atom || String.Compare((string)rt.Value, strTag, true) != 0) {
            throw new MailServerException("BAD", data.ToString());
        }

        rt = r.NextToken();

        // For "A001 NO ..." the exception carries the second token's value, here "NO", as its
        // status.
        if (rt.Type != ImapTokenType.Atom || String.Compare((string)rt.Value, "OK", true) != 0) {
            throw new MailServerException((string)rt.Value, data.ToString());
        }
    }
    private void CheckTaggedResponse(ByteString buffer) {
        CheckStatus(buffer, _tag);
    }
}
