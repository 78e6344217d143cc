using System;
using System.Collections.Generic;
using IxneVexMail;

/// <summary>
/// Reads one command's replies: untagged "*" lines are returned, and the tagged line ends the read
/// and is checked for OK.
/// </summary>
class ImapResponseReader {
    private zqwrltob _connection;
    private zqwrltmm _data;
    private string _tag = "";

    // command tag followed by a space
    private zqwrltmm _tagWithSpace = (zqwrltmm)"";

    public ImapResponseReader(zqwrltob connection, string strCommandTag) {
        _connection = connection;
        _tag = strCommandTag;
        _tagWithSpace = (zqwrltmm)(_tag + " ");
    }

    public zqwrltmm[] ReadResponseLines() {
        List<zqwrltmm> lineList = new List<zqwrltmm>();
        zqwrltmm line;

        while (true) {
            if (ReadResponseLine(out line) == false) {
                break;
            }

            lineList.Add(line);
        }

        return lineList.ToArray();
    }

    public bool ReadResponseLine(out zqwrltmm strLine) {
        strLine = null;
        zqwrltmn sb = new zqwrltmn();
        zqwrltmm data;

        if (_data != null) {
            data = _data;
        } else {
            data = _connection.zfncplwg(2048).zdvjgvrr();
        }

        _data = null;

        // Any line not starting with '*' is taken as the tagged reply; it throws unless the status
        // is OK, and false ends ReadResponseLines.
        if (data[0] != '*') {
            // tagged response
            CheckTaggedResponse(data);
            return false;
        }

        // No trailing "{n}" means no literal follows, so the line is complete as it is.
        if (data[data.zjdhohfq - 1] != '}') {
            sb.zpwxvgom(data);
            sb.zpwxvgom((zqwrltmm)"\r\n");
            strLine = sb.zpwxvgoq();
            return true;
        }

        // literal string
        for (;;) {
            sb.zpwxvgom(ExpandLiteral(data));

            data = _connection.zfncplwg(2048).zdvjgvrr();

            if (data[data.zjdhohfq - 1] != '}') {
                break;
            }

            // A line that ends in '}' but starts with this command's tag is the tagged reply, so
            // the loop stops rather than expanding it as a literal.
            if (zqwrltmm.zdvjgvsx(data, 0, _tagWithSpace, 0, _tagWithSpace.zjdhohfq, true) == 0) {
                break;
            }
        }

        // The line read after the last literal belongs to the next reply, so it is kept for the
        // next ReadResponseLine call instead of being read again.
        _data = data;

        sb.zpwxvgom((zqwrltmm)"\r\n");
        strLine = sb.zpwxvgoq();
        return true;
    }

    /// <summary>
    /// Replaces a trailing "{n}" with the next n bytes read from the connection, written as one
    /// quoted string with '"' and '\' escaped. Example: "BODY {5}" followed by ab"cd becomes BODY
    /// "ab\"cd".
    /// </summary>
    private zqwrltmm ExpandLiteral(zqwrltmm strLine) {
        zqwrltmn lineBuilder;
        byte[] buffer;
        zqwrltmm leftBufMime;

        // find the begin of search
        int searchBegin = strLine.zjdhohfq - 2;

        // Scans back from the byte before the closing '}' to find the '{' that opens the count.
        while (searchBegin >= 0 && strLine[searchBegin] != '{') {
            searchBegin--;
        }

        zqwrltmm leftMimeString = strLine.zdvjgvta(searchBegin, strLine.zjdhohfq - searchBegin);
        // searchBegin is -1 when no '{' was found, which makes the substring call fail before this
        // check runs.
        if (leftMimeString[0] != '{' || leftMimeString[leftMimeString.zjdhohfq - 1] != '}') {
            throw new MailServerException("BAD", strLine.ToString());
        }

        int len = int.Parse(leftMimeString.zdvjgvta(1, leftMimeString.zjdhohfq - 2).ToString());

        lineBuilder = new zqwrltmn();

        lineBuilder.zpwxvgom(strLine.zdvjgvta(0, searchBegin));

        lineBuilder.zpwxvgop((byte)'"');

        if (len > 0) {
            // read the literal in pieces so memory grows only with the data actually received
            zqwrltmn literalBuilder = new zqwrltmn();
            buffer = new byte[Math.Min(len, 2048)];
            int remaining = len;

            while (remaining > 0) {
                // Reads at most 2048 bytes per pass, so a large literal never needs one buffer of
                // its full size.
                int count = Math.Min(remaining, buffer.Length);
                _connection.zfncplwj(buffer, 0, count);
                literalBuilder.zpwxvgom(EscapeQuoted(buffer, 0, count));
                remaining -= count;
            }

            leftBufMime = literalBuilder.zpwxvgoq();

            _connection.zfncplvx();

            // If the literal did not end in a newline, the rest of that server line is read and
            // discarded.
            if (leftBufMime.zjdhohfq != 0) { 
                if (leftBufMime[leftBufMime.zjdhohfq - 1] != '\n') {
                    _connection.zfncplwg(2048);
                }
            }

            lineBuilder.zpwxvgom(leftBufMime.zdvjgvrv());
        }

        lineBuilder.zpwxvgom((zqwrltmm)"\"");

        return lineBuilder.zpwxvgoq();
    }

    /// <summary>
    /// Only bytes from nBegin up to nLen are escaped, so this is right only when nBegin is 0, which
    /// is how it is always called here.
    /// </summary>
    private zqwrltmm EscapeQuoted(byte[] buffer, int nBegin, int nLen) {
        zqwrltmn sb = new zqwrltmn();
        int i;

        for (i = nBegin; i < nLen; i++) {
            byte c = buffer[i];

            if (c == '"' || c == '\\') {
                sb.zpwxvgop((byte)'\\');
            }

            sb.zpwxvgop(c);
        }

        return sb.zpwxvgoq();
    }
    //strTag is the command tag; the status that follows it must be "OK".
    public static void CheckStatus(zqwrltmm data, string strTag) {
        ImapTokenizer r = new ImapTokenizer(data);

        ImapToken rt = r.NextToken();

        if (rt.Type != zqwrltnv.zqquudrm || String.Compare((string)rt.Value, strTag, true) != 0) {
            throw new MailServerException("BAD", data.ToString());
        }

        rt = r.NextToken();

        if (rt.Type != zqwrltnv.zqquudrm || String.Compare((string)rt.Value, "OK", true) != 0) {
            throw new MailServerException((string)rt.Value, data.ToString());
        }
    }
    private void CheckTaggedResponse(zqwrltmm buffer) {
        CheckStatus(buffer, _tag);
    }
}
