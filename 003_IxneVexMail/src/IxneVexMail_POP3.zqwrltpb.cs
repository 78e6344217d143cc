/*
 * Turns a received delivery or read report mail into a MailReport. Parse first recovers the
 * original message's headers, either from an attached rfc822 or .eml part or by scanning the text
 * body for header-like blocks, and decodes the original subject. It then fills the error code,
 * description, recipients and message ID. If the report has a message/delivery-status or
 * disposition-notification part, those come from that part's status fields. Otherwise they come
 * from free-text heuristics on the body. ParseTextReport and ParseStatusReport write MailReport
 * fields directly and read the reportType that Parse may already have set.
 */
using IxneVexMail;
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

internal class DeliveryReportParser
{
    /// <summary>
    /// Returns the first three-digit number starting with 4 or 5 that has a non-digit on both
    /// sides, or "500" when there is none or the input is empty.
    /// </summary>
    private static string ExtractErrorCode(string description)
    {
        string code = "500";
        if (description.Length != 0)
        {
            // The regex needs a non-digit before the code, so a code at position 0 gets a leading
            // space; "550 mailbox unavailable" becomes " 550 mailbox unavailable" and yields
            // "550".
            if (description[0] == '4' || description[0] == '5')
            {                
                description = description.Insert(0, " ");
            }
            Regex regex = new Regex(@"\D([4-5]\d\d)\D", RegexOptions.Multiline | RegexOptions.IgnoreCase);
            Match match = regex.Match(description);
            if (match.Success)
            {
                code = match.Groups[1].Value;
            }
        }
        return code;
    }
    /// <summary>
    /// Guesses the server's error text from a free-form bounce body, returning "500 unknow error"
    /// when the body has no '@' or nothing usable follows. It starts at "server returned:" if
    /// present, else just after the first '@', and drops the rest of that line. It keeps the
    /// following paragraph, then cuts everything up to the first known marker.
    /// </summary>
    private static string ExtractErrorDescription(string body)
    {
        string result = "500 unknow error";
        int pos = body.IndexOf('@');
        int marker = -1;
        if (pos == -1)
        {
            return result;
        }
        marker = body.IndexOf("server returned:");
        if (marker != -1)
        {
            body = body.Substring(marker);
        }
        else
        {
            body = body.Substring(pos + 1);
        }
        pos = body.IndexOf('\n');
        if (pos == -1)
        {
            return result;
        }
        body = body.Substring(pos + 1).Trim(" \t\r\n".ToCharArray());        
        string text = "";
        string line = "";
        int offset = 0;
        // The loop only takes lines ending in '\n', so this terminator makes sure the final line
        // is read.
        body += "\r\n";
        while ((pos = body.IndexOf('\n', offset)) != -1)
        {
            pos++;
            line = body.Substring(offset, pos - offset).Trim(" \t\r\n".ToCharArray());
            offset = pos;
            // A blank line ends the paragraph unless the text so far ends with ':', so a heading
            // such as "...said:" followed by an empty line still picks up the next line.
            if (line.Length == 0 && text.Length > 0 && text[text.Length - 1] != ':')
            {
                text += "\r\n";
                break;
            }
            if (line.Length > 0)
            {
                text += "\r\n";
                text += line;
            }
            // Stops collecting once more than 2048 characters are gathered.
            if (text.Length > 2048)
            {
                break;
            }
        }
        
        result = text;        
        offset = result.IndexOf("<<<");
        // marker holds the length of whichever marker was found, so the substring below skips the
        // marker itself.
        marker = "<<<".Length;
        if (offset == -1)
        {
            offset = result.IndexOf(" said:");
            marker = " said:".Length;
        }
        if (offset == -1)
        {
            offset = result.IndexOf(" error:");
            marker = " error:".Length;
        }
        if (offset == -1)
        {
            offset = result.IndexOf(" Error:");
            marker = " Error:".Length;
        }
        if (offset == -1)
        {
            offset = result.IndexOf(" was:");
            marker = " was:".Length;
        }
        if (offset != -1)
        {
            result = result.Substring(offset + marker).Trim(" \t\r\n".ToCharArray());
        }     
        // Text was built with a leading CRLF before each line, which this trim removes.
        result = result.Trim(" \t\r\n".ToCharArray());
        if (result.Length == 0)
        {
            result = "500 unknow error";
        }
        // Searched in the collected body, not in result; when found, that paragraph (phrase
        // included, since rest starts at it) is appended after the marker-based description.
        pos = body.IndexOf("The error that the other server returned was:");
        if (pos != -1)
        {
            string rest = body.Substring(pos);
            text = "";
            line = "";
            offset = 0;
            while ((pos = rest.IndexOf('\n', offset)) != -1)
            {
                pos++;
                line = rest.Substring(offset, pos - offset).Trim(" \t\r\n".ToCharArray());
                offset = pos;
                if (line.Length == 0 && text.Length > 0 && text[text.Length - 1] != ':')
                {
                    text += "\r\n";
                    result += text;
                    break;
                }
                if (line.Length > 0)
                {
                    text += "\r\n";
                    text += line;
                }
                if (text.Length > 2048)
                {
                    break;
                }
            }
        }
        return result;
    }	
	/// <summary>
	/// Returns empty headers for non-reports. The first attachment whose Content-Type starts with
	/// message/rfc822 or text/rfc822, or whose name extension starts with .eml, is loaded as a
	/// child mail, and its headers are returned. If no attachment matches, header-like lines are
	/// scraped from the text body.
	/// </summary>
	private static HeaderCollection ParseOriginalHeaders(Mail report)
    {
        if (!report.IsReport)
        {
            return new HeaderCollection();
        }
        Attachment[] attachments = report.Attachments;
        for (int i = 0; i < attachments.Length; i ++)
        {
            string contentType = attachments[i].Headers.GetValueOfKey("Content-Type");
            string extension = attachments[i].Name;
            // Without a dot the whole name is kept and compared against ".eml".
            int dot = extension.LastIndexOf('.');
            if (dot != -1)
            {
                extension = extension.Substring(dot);
            }

            // Each compare covers only the length of the constant and ignores case, so values with
            // parameters such as "message/rfc822; name=x" still match.
            if (string.Compare(contentType, 0, "message/rfc822", 0, "message/rfc822".Length, true) == 0
                || string.Compare(extension, 0, ".eml", 0, ".eml".Length, true) == 0
                || string.Compare(contentType, 0, "text/rfc822", 0, "text/rfc822".Length, true) == 0)
            {
                Mail original = report.CreateChildMail();

                original.Load(attachments[i].Content);
                return original.Headers;
            }
        }
        return ParseHeaderBlocks(report.TextBody);        
    }
    /// <summary>
    /// A line counts as a header when the text before its first colon is 1 to 23 characters with no
    /// space, tab, comma, semicolon, period or parenthesis; "Subject: hi" passes, "Final Recipient:
    /// x" does not.
    /// </summary>
    private static bool IsHeaderLine(string line)
    {
        int colon = line.IndexOf(':');
        if (colon == -1)
        {
            return false;
        }
		
        string key = line.Substring(0, colon);

        if (key.Length <= 0 || key.Length >= 24)
        {
            return false;
        }

        return (key.IndexOfAny(" \t,;.()".ToCharArray()) == -1);
    }	
	/// <summary>
	/// Scans at most 512 lines as a small state machine. Outside a header, it skips lines until one
	/// looks like a header. Inside one, lines starting with space or tab are folded in with CRLF,
	/// and a blank line closes the header. A new header-like line closes the current header and
	/// starts another. Any other line is ignored while the header stays open.
	/// </summary>
	private static HeaderCollection ParseHeaderBlocks( string text)
	{
		HeaderCollection headers = new HeaderCollection();
        string[] lines = text.Split('\n');
        int index = 0;
        string line;
        StringBuilder current = new StringBuilder();
        bool inHeader = false;

        while (index < lines.Length && index < 512)
        {
           line = lines[index++].Trim(new char[] {'\r','\n'});
           if ( !inHeader)
           {
                if (!IsHeaderLine(line))
                {
                    continue;
                }
                else
                {
                    current.Append(line);
                    inHeader = true ;
                    continue ;
				}				
           }
				
            if (line.Length > 0)
            {				
				if (line[0] == ' ' || line[0] == '\t' )
				{
					current.Append( "\r\n");
					current.Append(line);
					continue ;
				}				
            }
			
			if ( line.Length == 0)
			{
				// A blank line ends the block, so later text is skipped until the next header-like
				// line.
				headers.Add( current.ToString());
				current.Remove(0, current.Length);
				inHeader = false ;
				continue;
			}
			
			if ( IsHeaderLine(line))
			{
				headers.Add( current.ToString());
				current.Remove(0, current.Length);
				
				current.Append(line);
				inHeader = true;
			}
        }
        // The pending header is kept only if it still passes IsHeaderLine.
        if (current.Length > 0)
        {
            string last = current.ToString();
            if (IsHeaderLine(last))
            {
                headers.Add(last);
            }
        }
        return headers;
	}
	
    private static string ExtractEmailAddress(string text)
    {
        string address = "";

        int at = text.IndexOf('@');
        int end = -1;
        int start = -1;
        if (at == -1)
        {
            return "";
        }
        end = text.IndexOfAny("<> ;,:\t\r\n".ToCharArray(), at);
        if (end > 0)
        {
            start = text.LastIndexOfAny("<> ;,:\r\n\t".ToCharArray(), at);
            if (start > 0)
            {
                address = text.Substring(start, end - start).Trim(".<> ;,:\r\n\t".ToCharArray());
            }
        }
        return address;
    }
    /// <summary>
    /// Unfolds RFC-style fields from a status part: continuation lines are joined with a single
    /// space. Each logical line whose colon is neither missing nor first becomes a HeaderItem.
    /// Blank lines do not separate groups here, so per-message and per-recipient fields all land in
    /// one collection in order.
    /// </summary>
    private static HeaderCollection ParseStatusFields(string text)
    {
        HeaderCollection headers;
        string [] lines;
        string line = "";
        int index = 0;
        string header = "";
        System.Text.StringBuilder current = new System.Text.StringBuilder();

        if (text.Length == 0)
        {
            return new HeaderCollection();
        }

        headers = new HeaderCollection();
        lines = text.Split('\n');

        while (index < lines.Length)
        {
            line = lines[index];
            // An empty buffer takes the current line as the start of a field, including an empty
            // trimmed line, which leaves the buffer empty.
            if (current.Length == 0)
            {
                current.Append(line.Trim());
                index++;
                continue;
            }

            if (line.Length > 0)
            {                
                if (line[0] == ' ' || line[0] == '\t')
                {
                    current.Append(" ");
                    current.Append(line.Trim());
                    index++;
                    continue;
                }
            }

            header = current.ToString();
            int colon = header.IndexOf(':');
            if (colon != 0 && colon != -1)
            {
                headers.Add(new HeaderItem(header));
            }

            current.Remove(0, current.Length);
            current.Append(line.Trim());
            index++;

        }
        if (current.Length > 0)
        {
            header = current.ToString();
            int colon = header.IndexOf(':');
            if (colon != 0)
            {
                if (colon != -1)
                {
                    headers.Add(new HeaderItem(header));
                }
            }
        }
        return headers;
    }
    /// <summary>
    /// Returns the first attachment whose Content-Type starts, case-insensitively, with
    /// message/delivery-status or message/disposition-notification, or null.
    /// </summary>
    private static Attachment FindStatusAttachment(Mail report)
    {
        string contentType;
        Attachment[] attachments = report.Attachments;
        int i = 0;
        while (i < attachments.Length)
        {
            contentType = attachments[i].Headers.GetValueOfKey("Content-Type");
            if ((string.Compare(contentType, 0, "message/delivery-status", 0, "message/delivery-status".Length, true) == 0)
                || (string.Compare(contentType, 0, "message/disposition-notification", 0, "message/disposition-notification".Length, true) == 0))
            {
                return attachments[i];
            }

            i++;
        }
        return null;
    }
    public static MailReport Parse(Mail report)
    {
        string subject;
        MailReport result;

        // Parse requires a report and throws for ordinary mail.
        if (!report.IsReport)
        {
            throw new Exception("This email is not a delivery report!");
        }

        result = new MailReport();
        result.originalHeaders = ParseOriginalHeaders(report);
            
        subject = result.OriginalHeaders.GetValueOfKey("Subject");
        // "?=" signals an encoded word; the system default charset serves as the fallback charset
        // while decoding.
        if (subject.IndexOf("?=") != -1)
        {
            string charset = "";
            string encoding = "";
            string defaultCharset = EncodingHelper.GetCharsetName(System.Text.Encoding.Default.CodePage);
            subject = EncodingHelper.DecodeHeader(subject, defaultCharset, ref charset, ref encoding);
        }

        result.originalSubject = subject;
        // The report is addressed to whoever sent the original, so its first To address is taken
        // as the original sender.
        if (report.To.Length != 0)
        {
            MailAddress address = report.To[0];
            result.originalSender = address.Address;
        }        
        // First guess at the recipient; ParseStatusReport replaces it with the
        // Final/Original-Recipient values when a status part exists.
        result.originalRecipient = ExtractEmailAddress(report.TextBody);

        string contentType = report.Headers.GetValueOfKey("Content-Type").ToLower();
        if ( contentType.IndexOf("report") != -1 )
        {
            HeaderItem item = new HeaderItem("Content-Type", contentType);
            // report-type=disposition-notification marks a read receipt with code "200" before
            // either parser runs.
            if ( string.Compare( item.SubValue("report-type"),  "disposition-notification" , true) == 0 )
            {
                result.reportType = DeliveryReportType.ReadReceipt;
                result.errorCode = "200";
            }
        }
        Attachment status = FindStatusAttachment(report);
        
        if (status != null)
        {
            byte[] content = status.Content;
            // The status part's bytes are decoded with the system default encoding before field
            // parsing.
            ParseStatusReport(System.Text.Encoding.Default.GetString(content, 0, content.Length), ref result);
            return result;
        }
        else
        {
            ParseTextReport(report.TextBody, ref result);
        }
        return result;
    }
    /// <summary>
    /// For delivery and read receipts only the message ID is filled and the code set to "200"; any
    /// other type gets its description and code from the body heuristics.
    /// </summary>
    private static void ParseTextReport(string body, ref MailReport report)
    {
        if (report.originalMessageId.Length == 0)
        {
            report.originalMessageId = report.originalHeaders.GetValueOfKey("Message-ID");
        }
        DeliveryReportType type = report.reportType;
        if ( type == DeliveryReportType.DeliveryReceipt)           
        {
            report.errorCode = "200";
            return;
        }
        else if ( type == DeliveryReportType.ReadReceipt )
        {
            report.errorCode = "200";
            return;
        }
        report.errorDescription = ExtractErrorDescription(body);
        // The code comes from the description, so "550 5.1.1 user unknown" gives "550".
        report.errorCode = ExtractErrorCode(report.errorDescription);                
    }

    private static string JoinRecipients(HeaderCollection headers)
    {
        string previous = "";
        StringBuilder recipients = new StringBuilder();

        for (int i = 0; i < headers.Count; i++)
        {
            HeaderItem item = headers[i];
            if (string.Compare(item.HeaderKey, "Final-Recipient", true) == 0
                || string.Compare(item.HeaderKey, "Original-Recipient", true) == 0)
            {
                int separator = 0;
                string value = item.HeaderValue;
                separator = value.IndexOf(";");

                if (separator == -1 || separator == value.Length - 1)
                {
                    value = "";
                }
                else
                {
                    value = value.Substring(separator + 1).Trim(" \t\r\n<>".ToCharArray());
                }
                
                if (value.Length > 0)
                {
                    if (string.Compare(previous, value, true) != 0)
                    {
                        recipients.Append(value);
                        recipients.Append(", ");
                        previous = value;
                    }
                }
            }
        }
        // Strips the trailing separator; any trailing commas or spaces of the last value go too.
        return recipients.ToString().TrimEnd(", ".ToCharArray());
    }
    /// <summary>
    /// Maps Action to a report type: delivered, relayed or expanded give "200", and delayed gives
    /// "451". A well-formed Status then overrides the code, and the remaining fields fill ID, MTA,
    /// recipients and description.
    /// </summary>
    private static void ParseStatusReport(string text, ref MailReport report)
    {
        HeaderCollection fields = ParseStatusFields(text);
        string action = fields.GetValueOfKey("Action");
        if (string.Compare(action, "delivered", true) == 0
            || string.Compare(action, "relayed", true) == 0
            || string.Compare(action, "expanded", true) == 0)
        {
            report.reportType = DeliveryReportType.DeliveryReceipt;
            report.errorCode = "200";
        }
        else if (string.Compare(action, "delayed", true) == 0)
        {
            report.reportType = DeliveryReportType.DelayedReport;
            report.errorCode = "451";
        }

        string status = fields.GetValueOfKey("Status");
        // Only a five-character Status of form class.digit.digit with class 2 to 5 is used;
        // "5.1.1" yields "511", while "5.1.10" leaves the earlier code unchanged.
        if (status.Length == 5
            && status[0] >= '2' && status[0] <= '5'
            && status[2] >= '0' && status[2] <= '9'
            && status[4] >= '0' && status[4] <= '9'
            && status[1] == '.' && status[3] == '.')
        {
            char [] code = new char[] {status[0], status[2], status[4]};
            report.errorCode = new string(code);
        }

        report.originalMessageId = fields.GetValueOfKey("Original-Message-ID");
        if (report.originalMessageId.Length == 0)
        {
            report.originalMessageId = report.originalHeaders.GetValueOfKey("Message-ID");
        }
        // A read receipt's status part names a Reporting-UA rather than a Reporting-MTA, so that
        // is the fallback.
        report.reportMta = fields.GetValueOfKey("Reporting-MTA");
        if (report.reportMta.Length == 0)
        {
            report.reportMta = fields.GetValueOfKey("Reporting-UA");
        }
        report.originalRecipient = JoinRecipients(fields);
        
        // Diagnostic-Code is preferred as the description, with Status as fallback; when both are
        // empty the existing description is kept.
        string diagnostic = fields.GetValueOfKey("Diagnostic-Code");
        if (diagnostic.Length == 0)
        {
            diagnostic = fields.GetValueOfKey("Status");
        }
        if (diagnostic.Length > 0)
        {
            report.errorDescription = diagnostic;
        }
        // A Disposition mentioning "deleted" turns a read receipt into a Deleted report.
        if (fields.GetValueOfKey("Disposition").ToLower().IndexOf("deleted") != -1)
        {
            if (report.ReportType == DeliveryReportType.ReadReceipt)
            {
                report.reportType = DeliveryReportType.Deleted;
            }
        }
    }
}
