/*
 * Turns a mail flagged as a report into a MailReport by running MailReportParser.GetReport on it.
 * The parser first recovers the original message's headers, either from an attached message or by
 * scanning the text body, and decodes the subject from them. It then fills in type, code, message
 * ID, reporting agent, recipients and error detail. It takes these from a machine-readable status
 * attachment when one exists, and otherwise pulls them out of the free text of the body. The
 * MailReport fields are internal so that only the parser writes them.
 */
using System;
using System.Text;

namespace IxneVexMail
{
	/// <summary>
	/// MailReport contains the information of a mail delivery report
	/// </summary>
	public class MailReport
	{
		/// <summary>
		/// Gets mail delivery report type: read-receipt, none-deliver, delivery report
		/// </summary>
		public DeliveryReportType ReportType
		{
			get{ return reportType;}
		}

		/// <summary>
		/// Gets recipient's email address
		/// </summary>
		public string Recipient
		{
			get{ return recipient;}
		}

		/// <summary>
		/// Gets original message's subject
		/// </summary>
		public string Subject
		{
			get{ return subject;}
		}

		/// <summary>
		/// Gets original message's Message-ID header.
		/// </summary>
		public string MessageID
		{
			get{ return messageID;}
		}

		/// <summary>
		/// Gets report error description
		/// </summary>
		public string Description
		{
			get{ return description;}
		}

		/// <summary>
		/// Gets report error code, it a SMTP code
		/// </summary>
		public string Code
		{
			get{ return code;}
		}

		/// <summary>
		/// Gets detail error description, it is original mail server's response
		/// </summary>
		public string ErrorDetail
		{
			get{ return errorDetail;}
		}
		
		/// <summary>
		/// Gets reporting mail transfer agent's information
		/// </summary>
		public string ReportingMTA
		{
			get{ return reportingMTA;}
		}

		/// <summary>
		/// Gets original mail headers
		/// </summary>
		public HeaderCollection OriginalHeaders
		{
			get{ return originalHeaders;}
		}
		
		/// <summary>
		/// A new report starts as a failure with code "500" and empty strings, so the parser only
		/// overwrites what it actually finds.
		/// </summary>
		internal DeliveryReportType reportType = DeliveryReportType.FailureReport;
		internal HeaderCollection originalHeaders = new HeaderCollection();
		internal string recipient = "";
		internal string description = "";
		internal string subject = "";
		internal string messageID = "";
		internal string code = "500";
		internal string errorDetail = "";
		internal string reportingMTA = "";

	}
	
	internal class MailReportParser {
		/// <summary>
		/// Returns the first three-digit number from 400 to 599 that has a non-digit on each side;
		/// for example "550 5.1.1 User unknown" gives "550". Empty text or no match gives "500".
		/// </summary>
		private static string GetErrorCode(string text){
		    if (text.Length == 0)
			    return "500";

		    // The pattern needs a non-digit before the code, so a space is added in front when the
		    // code sits at the very start of the text.
		    if (text[0] == '4' || text[0] == '5')
			    text = text.Insert(0, " ");

		    System.Text.RegularExpressions.Regex rExp = new System.Text.RegularExpressions.Regex(@"\D([4-5]\d\d)\D", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Multiline);

		    System.Text.RegularExpressions.Match m = rExp.Match(text);
    			
		    if (m.Success)
			    return m.Groups[1].Value;
    		
		    return "500";
	    }

		/// <summary>
		/// Pulls a server's error text out of a human-readable bounce using layout heuristics. Text
		/// with no '@' yields "500 unknow error".
		/// </summary>
		private static string GetErrorDetail(string text){
		    int start, i;
		    string sLine, err, tLine;
    		
		    err = "500 unknow error";

		    //Lotus: it will bind a user-defined message with 'server returned' at the end
		    start = text.IndexOf('@');
		    if(start == -1)
			    return err;

		    // The search starts at "server returned:" if present, otherwise just after the first
		    // '@'. The remainder of that starting line is then dropped.
		    i = text.IndexOf("server returned:");

		    if(i !=-1)
			    text = text.Substring(i);
		    else
			    text = text.Substring(start+1);

		    start = text.IndexOf('\n');
		    if(start == -1)
			    return err;
    		
		    text = text.Substring(start+1).Trim(" \t\r\n".ToCharArray());
		    // Lines are only read when they end in '\n', so a line break is added to make the last
		    // line count.
		    text += "\r\n";
		    string sErr = "";
		    int pos = 0;

		    while( (start = text.IndexOf('\n', pos)) != -1)
		    {
			    start++;
			    sLine = text.Substring(pos, start - pos).Trim(" \t\r\n".ToCharArray());
			    pos = start;

			    if( sLine.Length == 0 )
			    {
				    tLine = "\r\n";//begin tag
			    }
			    else
			    {
				    tLine = "";
			    }

			    // A blank line ends the block once something has been collected, unless the
			    // collected text ends with ':'. A label such as "Remote server said:" therefore
			    // keeps reading past a blank line.
			    if((tLine.Length > 0 && sErr.Length > 0) && sErr[sErr.Length-1] != ':')
			    {
				    sErr += "\r\n";
				    break;
			    }
    				
			    if(sLine.Length > 0)
			    {
				    sErr += "\r\n";	
				    sErr += sLine;				
			    }

			    // Stops collecting once the text passes 2048 characters, which bounds the size of
			    // the result.
			    if(sErr.Length > 2048)
				    break;
		    }

		    err = sErr;

		    //Exchange Mail Server 2007 or onwards', error message format
		    //BUG! Mdaemon bind a user defined message with '<<<' of 'new lines, the new line user defined message should just ignored.
		    start = err.IndexOf("<<<");
		    // Holds the length of the marker that was found, so the later Substring starts just
		    // after it.
		    i = "<<<".Length;
		    // Markers are tried in a fixed order and only the first one present is used.
		    // Everything before it, including the marker, is cut off.
		    if(start == -1)
		    {
			    start = err.IndexOf(" said:");
			    i = " said:".Length;
		    }
		    if(start == -1)
		    {
			    start = err.IndexOf(" error:");
			    i = " error:".Length;
		    }
		    if(start == -1)
		    {
			    start = err.IndexOf(" Error:");
			    i = " Error:".Length;
		    }
		    if(start == -1)
		    {
			    start = err.IndexOf(" was:");
			    i = " was:".Length;
		    }

		    if(start != -1)
			    err = err.Substring(start+i).Trim(" \t\r\n".ToCharArray());
		    err = err.Trim(" \t\r\n".ToCharArray());
		    if(err.Length == 0)
			    err = "500 unknow error";		

		    //Exchange Mail Server 2007 or onwards' error message format
		    start = text.IndexOf("The error that the other server returned was:");
		    if(start != -1)
		    {
			    string sErrX = text.Substring(start);
			    string eContent = "";
    			
			    for(start = 0;;)
			    {
				    i = sErrX.IndexOf( '\n', start);
				    if(i == -1)
					    break;
    				
				    i++;
    				    
				    sLine = sErrX.Substring(start, i - start).Trim(" \t\r\n".ToCharArray());

				    if(sLine.Length == 0)
					    tLine = "\r\n";//begin tag
				    else
					    tLine = "";


				    // This block is appended to err only when a blank line closes it. If the text
				    // runs out or the 2048 cap is hit first, eContent is dropped.
				    if((tLine.Length > 0 && eContent.Length > 0) && eContent[eContent.Length-1] != ':')
				    {
					    eContent += "\r\n";
					    err += eContent;
					    break;
				    }
				    
				    if(sLine.Length > 0)
				    {
					    eContent += "\r\n";
					    eContent += sLine;									
				    }

				    if(eContent.Length > 2048)
					    break;
    				
				    start = i;
			    }
		    }

		    return err;
	    }

		/// <summary>
		/// Returns the headers of the first attachment whose Content-Type starts with
		/// message/rfc822 or text/rfc822 (case-insensitive), or whose extension starts with ".eml".
		/// That attachment is loaded as a child mail. Without such an attachment, header-like lines
		/// are read from the text body.
		/// </summary>
		private static HeaderCollection GetOriginalHeaders(Mail reportMail)
		{
			if(reportMail.IsReport == false)
				return new HeaderCollection();

			Attachment[] atts = reportMail.Attachments;
			for(int i = 0; i < atts.Length; i++)
			{
				string sContentType = atts[i].Headers.GetValueOfKey("Content-Type");
				
				string sFileName = atts[i].Name;
				
				// Substring keeps the dot, so ".eml" matches; a name with no dot is compared
				// whole.
				int dot = sFileName.LastIndexOf('.');
				if(dot != -1)
					sFileName = sFileName.Substring(dot);
				
				if(string.Compare(sContentType,0, "message/rfc822",0,"message/rfc822".Length,true)==0
					|| string.Compare(sFileName,0, ".eml",0,".eml".Length,true)==0
					|| string.Compare(sContentType,0, "text/rfc822",0,"text/rfc822".Length,true)==0)
				{
					Mail mail = reportMail.CreateChildMail();
					mail.Load(atts[i].Content);
					return mail.Headers;
				}
			}

			//text report
			return ParseTextReport(reportMail.TextBody);
		}

		/// <summary>
		/// A line counts as a header when the text before its first colon is 1 to 23 characters
		/// long and contains no space, tab, comma, semicolon, period or parenthesis. "Subject: Hi"
		/// passes; "Sent at 10:30" fails because its key contains spaces.
		/// </summary>
		private static bool IsHeaderLine(string text){
			int i = text.IndexOf(':');
			if(i == -1)
				return false;

			string sKey = text.Substring(0,i);

			if(sKey.Length > 0 && sKey.Length < 24)
			{
				if(sKey.IndexOfAny(" \t,;.()".ToCharArray()) == -1)
					return true;
			}

			return false;
		}

		/*
		 * Exchange Mail Server 2000/2003
		 * 
		Your message did not reach some or all of the intended recipients.

          Subject:      Hi~  test
          Sent:         2008-11-2 15:47

The following recipient(s) could not be reached:

  *******************  on 2008-11-2 16:59
      You do not have permission to send to this recipient.
   */
     	private static HeaderCollection ParseTextReport(string text){ 
            // Reads at most 512 lines and skips any that come before a header-like line. Lines
            // starting with space or tab are folded into the current header. A new header-like
            // line starts a new entry, and a blank line flushes the current one and waits for the
            // next header. Only '\r' and '\n' are trimmed, so leading indentation still affects
            // IsHeaderLine.
            HeaderCollection col = new HeaderCollection();

	    System.Text.StringBuilder sb = new System.Text.StringBuilder();
	    string [] lines = text.Split('\n');

	    //max line 512
	    int i = 0;
	    bool bGroup = false;

	    for(;i < lines.Length && i < 512; i++)
	    {
		    string line = lines[i].Trim("\r\n".ToCharArray());

		    if(bGroup == false) //None subject line yet.
		    {
			    if(IsHeaderLine(line) == false)
			    {
				    //Warning, a header item does not begin the lines
				    continue;
			    }

			    sb.Append(line);

			    bGroup = true;

			    continue;
		    }

		    if(line.Length > 0)
		    {
			    if(line[0] == ' ' || line[0] == '\t')
			    {
				    sb.Append("\r\n");
				    sb.Append(line);
				    continue;
			    }
		    }
		    
		    if(line.Length == 0)//New big group
		    {
			    col.Add(sb.ToString());
			    sb.Remove(0, sb.Length);
			    bGroup = false;
		    }
		    else if(IsHeaderLine(line))//New small group
		    {
			    col.Add(sb.ToString());
			    sb.Remove(0, sb.Length);
			    sb.Append(line);
		    }
	    }

	    //Add last line
	    if(sb.Length > 0) //Adding last item			    
	    {
		    string sLine = sb.ToString();
		    // The last buffered entry is kept only if it still looks like a header.
		    if(IsHeaderLine(sLine))
			    col.Add(sLine);
	    }
        return col;
    }
	
	    
		private static string GetRecipientAddress(string text){
		    int atSign = text.IndexOf('@');
		    if (atSign == -1)
			    return "";

		    int endAdd = text.IndexOfAny("<> ;,:\t\r\n".ToCharArray(), atSign);
		    if (endAdd <= 0)
			    return "";

		    int start = text.LastIndexOfAny("<> ;,:\r\n\t".ToCharArray(), atSign);
		    if (start <= 0)
			    return "";

		    string sAddress = text.Substring(start, endAdd - start).Trim(".<> ;,:\r\n\t".ToCharArray());

		    return sAddress;
	    }

		/// <summary>
		/// Splits delivery-status text into headers and joins folded lines with a single space.
		/// Only entries with a colon somewhere after position 0 are kept. A blank line flushes the
		/// buffer and leaves it empty, so per-message and per-recipient groups all end up in one
		/// collection.
		/// </summary>
		private static IxneVexMail.HeaderCollection ParseHeaders(string text)
		{
			IxneVexMail.HeaderCollection col;
			string bHeader;

			if(text.Length == 0)
				return new HeaderCollection();

			System.Text.StringBuilder sb = new System.Text.StringBuilder();
			col = new IxneVexMail.HeaderCollection();

			string [] lines = text.Split('\n');
			for(int i = 0; i < lines.Length; i++)
			{
				string line = lines[i];
				
				if(sb.Length == 0)
				{
					sb.Append(line.Trim());
					continue;
				}

				if(line.Length > 0)
				{					
					if(line[0] == ' ' || line[0] == '\t')
					{
						sb.Append(" ");
						sb.Append(line.Trim());
						continue;
					}
				}	
				
				bHeader = sb.ToString();

				//it should begin with a header item.
				int index = bHeader.IndexOf(':');
				if(index != 0)
				{
					if(index != -1)
					{
						col.Add(new IxneVexMail.HeaderItem(bHeader));
					}
				}

				sb.Remove(0, sb.Length);
				sb.Append(line.Trim());

			}

			if(sb.Length > 0 ) //Adding last item
			{
				bHeader = sb.ToString();
				int index = bHeader.IndexOf(':');
				if(index != 0)
				{
					if(index != -1)
					{
						col.Add(new IxneVexMail.HeaderItem(bHeader));
					}
				}
			}

			return col;
		}
		
		/// <summary>
		/// Returns the first attachment whose Content-Type starts with message/delivery-status or
		/// message/disposition-notification, or null if there is none.
		/// </summary>
		private static IxneVexMail.Attachment FindStatusAttachment(Mail reportMail)
		{
			Attachment[] atts = reportMail.Attachments;
			for(int i = 0; i < atts.Length; i++)
			{
				string sContentType = atts[i].Headers.GetValueOfKey("Content-Type");

				if( string.Compare(sContentType,0, "message/delivery-status",0,"message/delivery-status".Length,true)==0)
				{
					return atts[i];
				}

				if( string.Compare(sContentType,0, "message/disposition-notification",0,"message/disposition-notification".Length,true)==0)
				{
					return atts[i];
				}
			}

			return null;
		}

		/// <summary>
		/// Throws unless the mail is a report. Original headers are read first because both later
		/// parsers fall back to their Message-ID. The read-receipt type must be set before status
		/// parsing, since ParseDeliveryStatus only turns a ReadReceipt into Deleted and
		/// ParseTextBody returns early for receipts.
		/// </summary>
		public static MailReport GetReport(Mail reportMail)
		{
			if(reportMail.IsReport == false)
				throw new Exception("This email is not a delivery report!");

			MailReport report = new MailReport();
			
			report.originalHeaders = GetOriginalHeaders(reportMail);
			
			string sSubject = report.OriginalHeaders.GetValueOfKey("Subject");
			string sTemp = "";
			string sQuoteType = "";
			
			//encoded subject
			if(sSubject.IndexOf("?=") != -1)
			{
				string sCharset = LicenseChecker.convertCodePageToCharset(Encoding.Default.CodePage);
				sSubject = LicenseChecker.ConvertRFC2047ToString((ByteCursor)sSubject, sCharset, ref sTemp, ref sQuoteType);
			}

			report.subject = sSubject;
			
			if(reportMail.To.Length > 0)
				report.recipient = reportMail.To[0].Address;

			// A first guess taken from the body. ParseDeliveryStatus replaces it with the
			// Final-Recipient and Original-Recipient list.
			report.description = GetRecipientAddress(reportMail.TextBody);

			string sContentType = reportMail.Headers.GetValueOfKey("Content-Type").ToLower();
			
			// For example, "multipart/report; report-type=disposition-notification" marks a read
			// receipt with code "200". The value is lowercased before matching.
			if(sContentType.IndexOf("report") != -1)
			{
				HeaderItem head = new HeaderItem("Content-Type", sContentType);
				if(string.Compare(head.SubValue("report-type"), "disposition-notification",true)==0)
				{
					report.reportType = DeliveryReportType.ReadReceipt;
					report.code = "200";
				}
			}

			// MDN mail report dose not include original mail header,
			// we can only calculate message ID from delivery status header
			Attachment att = FindStatusAttachment(reportMail);

			if(att != null)
			{
				byte[] response = att.Content;
				ParseDeliveryStatus(Encoding.Default.GetString(response, 0, response.Length), ref report);
			}
			else
				ParseTextBody(reportMail.TextBody, ref report);



			return report;
		}

		private static void ParseTextBody(string text, ref MailReport report)
		{
			if(report.messageID.Length == 0)
				report.messageID = report.originalHeaders.GetValueOfKey("Message-ID");
			
			//Failure delivery report and Delayed delivery reports.
			if(report.reportType == DeliveryReportType.DeliveryReceipt)
			{
				report.code = "200";
				return;
			}
			else if(report.reportType == DeliveryReportType.ReadReceipt)
			{
				report.code = "200";
				return;
			}
			
			report.errorDetail = GetErrorDetail(text);
			report.code = GetErrorCode(report.errorDetail);

		}
		private static string GetRecipients(HeaderCollection headers)
		{
			string sLast = "";

			System.Text.StringBuilder sb = new System.Text.StringBuilder();

			for(int i = 0; i < headers.Count;i++)
			{
				HeaderItem head = headers[i];

				if( string.Compare(head.HeaderKey, "Final-Recipient", true)==0 
					|| string.Compare(head.HeaderKey, "Original-Recipient", true)==0)
				{
					string sTemp = head.HeaderValue;

					int j = sTemp.IndexOf(";");
					if(j != -1)
					{
						if(j == sTemp.Length-1)
							sTemp = "";
						else
							sTemp = sTemp.Substring(j+1).Trim(" \t\r\n<>".ToCharArray());
					}
					else
						sTemp = "";
					
					if(sTemp.Length > 0)
					{
						//avoid duplicating the same address, for Postini's report
						if(string.Compare(sLast, sTemp, true)==0)
							continue;
					
						sb.Append(sTemp);
						sb.Append(", ");

						sLast = sTemp;
					}

				}
			}

			return sb.ToString().TrimEnd(", ".ToCharArray());
		}

		/// <summary>
		/// Fills the report from delivery-status headers. An Action of delivered, relayed or
		/// expanded means a delivery receipt with code 200, and delayed means code 451. Any other
		/// Action, such as failed, keeps the earlier type and code.
		/// </summary>
		private static void ParseDeliveryStatus(string text, ref MailReport report)
		{
			IxneVexMail.HeaderCollection rHeader;
			
			rHeader = ParseHeaders(text);

			string sAction = rHeader.GetValueOfKey("Action");
			if(string.Compare(sAction,"delivered", true)==0
				|| string.Compare(sAction, "relayed", true)==0
				|| string.Compare(sAction, "expanded", true)==0)
			{
				report.reportType = DeliveryReportType.DeliveryReceipt;
				report.code = "200";
			}
			else if(string.Compare(sAction, "delayed", true)==0)
			{
				report.reportType = DeliveryReportType.DelayedReport;
				report.code = "451";
			}
			
			string sStatus = rHeader.GetValueOfKey("Status");
			
            // A Status of the form d.d.d overrides the code; for example "5.1.1" becomes "511".
            // Longer forms such as "5.1.10" leave the code unchanged.
            if (sStatus.Length == 5
                && sStatus[0] >= '2' && sStatus[0] <= '5'
                && sStatus[2] >= '0' && sStatus[2] <= '9'
                && sStatus[4] >= '0' && sStatus[4] <= '9'
                && sStatus[1] == '.' && sStatus[3] == '.')
            {
                report.code = new string(new char[] { sStatus[0], sStatus[2], sStatus[4] });
            }

			report.messageID = rHeader.GetValueOfKey("Original-Message-ID");
			if(report.messageID.Length == 0)
				report.messageID = report.originalHeaders.GetValueOfKey("Message-ID");

			report.reportingMTA = rHeader.GetValueOfKey("Reporting-MTA");
			if(report.reportingMTA.Length == 0)
				report.reportingMTA = rHeader.GetValueOfKey("Reporting-UA");

			report.description = GetRecipients(rHeader);

			// Diagnostic-Code is preferred over Status. If neither is present, errorDetail keeps
			// its earlier value.
			string sTemp = rHeader.GetValueOfKey("Diagnostic-Code");
			if(sTemp.Length == 0)
				sTemp = rHeader.GetValueOfKey("Status");
			
			if(sTemp.Length > 0)
				report.errorDetail = sTemp;

			// Only a read receipt whose Disposition mentions "deleted" becomes a Deleted report.
			if(rHeader.GetValueOfKey("Disposition").ToLower().IndexOf("deleted") != -1)
			{
				if(report.ReportType == DeliveryReportType.ReadReceipt)
				{
					report.reportType = DeliveryReportType.Deleted;
				}
			}
		}

	}
}
