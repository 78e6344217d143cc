/*
 * Turns a delivery or read report message into a MailReport, with Parse as the only public entry
 * point. Parse rejects mails not flagged as reports and recovers the returned message's headers
 * from an attached message part, or failing that from header-like lines in the text body. It
 * decodes that message's Subject and then fills in type, code, recipient and description. When a
 * message/delivery-status or message/disposition-notification part exists, these come from that
 * part through ParseStatusFields and ParseStatusReport; otherwise they come from the free text
 * body through GetErrorDescription and GetErrorCode. Every helper is static and keeps no state,
 * and results pass through the MailReport handed along by ref.
 */
using System;
using System.Text.RegularExpressions;
using System.Text;
using IxneVexMail;

internal class MailReportParser
{
	/// <summary>
	/// Returns the first three-digit code starting with 4 or 5 that has a non-digit on each side,
	/// so longer numbers such as 4501 are not taken; empty text or no match yields "500".
	/// </summary>
	private static string GetErrorCode(string description)
	{
		string code = "500";
		bool isEmpty = description.Length == 0;
		string result;
		if (isEmpty)
		{
			result = code;
		}
		else
		{
			// A leading code has no character before it to satisfy the first \D, so a space is
			// prepended; "550 5.1.1 User unknown" becomes " 550 ..." and yields "550".
			bool startsWithCode = description[0] == '4' || description[0] == '5';
			if (startsWithCode)
			{
				description = description.Insert(0, " ");
			}
			Regex regex = new Regex("\\D([4-5]\\d\\d)\\D", RegexOptions.Multiline | RegexOptions.IgnoreCase);
			Match match = regex.Match(description);
			bool success = match.Success;
			if (success)
			{
				code = match.Groups[1].Value;
			}
			result = code;
		}
		return result;
	}

	/// <summary>
	/// Extracts a readable failure reason from a bounce body; text with no '@' at all, or nothing
	/// after the chosen start line, gets the default description.
	/// </summary>
	private static string GetErrorDescription(string body)
	{
		string description = "500 unknow error";
		int pos = body.IndexOf('@');
		bool noAddress = pos == -1;
		string result;
		if (noAddress)
		{
			result = description;
		}
		else
		{
			// Reading starts at "server returned:" when present, otherwise just after the first
			// '@'; the rest of that starting line is skipped below.
			int serverPos = body.IndexOf("server returned:");
			bool hasServerText = serverPos != -1;
			if (hasServerText)
			{
				body = body.Substring(serverPos);
			}
			else
			{
				body = body.Substring(pos + 1);
			}
			pos = body.IndexOf('\n');
			bool noLineBreak = pos == -1;
			if (noLineBreak)
			{
				result = description;
			}
			else
			{
				body = body.Substring(pos + 1).Trim(" \t\r\n".ToCharArray());
				// The trailing CRLF makes the final line end in '\n', so the loop below still
				// collects it.
				body += "\r\n";
				int start = 0;
				string block = "";
				// Gathers non-empty lines, each prefixed with CRLF; a blank line ends the block
				// unless the last text ends in ':', so a heading like "Reason:" followed by a
				// blank line keeps reading; past 2048 characters gathering stops.
				for (; ; )
				{
					pos = body.IndexOf('\n', start);
					bool lastLine = pos == -1;
					if (lastLine)
					{
						break;
					}
					pos++;
					string line = body.Substring(start, pos - start).Trim(" \t\r\n".ToCharArray());
					start = pos;
					bool blockEnds = line.Length == 0 && block.Length > 0 && block[block.Length - 1] != ':';
					if (blockEnds)
					{
						block += "\r\n";
						break;
					}
					bool hasText = line.Length > 0;
					if (hasText)
					{
						block += "\r\n";
						block += line;
					}
					bool tooLong = block.Length > 2048;
					if (tooLong)
					{
						break;
					}
				}
				description = block;
				// Markers are tried in this order and only the first one found is used; for "mx1
				// said: 550 mailbox unavailable" with no "<<<" the description becomes "550
				// mailbox unavailable".
				int markerPos = description.IndexOf("<<<");
				int markerLength = "<<<".Length;
				bool notFound = markerPos == -1;
				if (notFound)
				{
					markerPos = description.IndexOf(" said:");
					markerLength = " said:".Length;
				}
				notFound = markerPos == -1;
				if (notFound)
				{
					markerPos = description.IndexOf(" error:");
					markerLength = " error:".Length;
				}
				notFound = markerPos == -1;
				if (notFound)
				{
					markerPos = description.IndexOf(" Error:");
					markerLength = " Error:".Length;
				}
				notFound = markerPos == -1;
				if (notFound)
				{
					markerPos = description.IndexOf(" was:");
					markerLength = " was:".Length;
				}
				bool found = markerPos != -1;
				if (found)
				{
					description = description.Substring(markerPos + markerLength).Trim(" \t\r\n".ToCharArray());
				}
				description = description.Trim(" \t\r\n".ToCharArray());
				bool isEmpty = description.Length == 0;
				if (isEmpty)
				{
					description = "500 unknow error";
				}
				// Searches the already trimmed body; the extra block starts with the phrase line
				// itself.
				int detailPos = body.IndexOf("The error that the other server returned was:");
				bool hasDetails = detailPos != -1;
				if (hasDetails)
				{
					string details = body.Substring(detailPos);
					block = "";
					start = 0;
					// Same gathering rule as above, but the block is appended only when it ends at
					// a blank line; reaching the end of text or the 2048 limit discards it.
					for (; ; )
					{
						detailPos = details.IndexOf('\n', start);
						bool lastLine = detailPos == -1;
						if (lastLine)
						{
							break;
						}
						detailPos++;
						string line = details.Substring(start, detailPos - start).Trim(" \t\r\n".ToCharArray());
						start = detailPos;
						bool blockEnds = line.Length == 0 && block.Length > 0 && block[block.Length - 1] != ':';
						if (blockEnds)
						{
							block += "\r\n";
							description += block;
							break;
						}
						bool hasText = line.Length > 0;
						if (hasText)
						{
							block += "\r\n";
							block += line;
						}
						bool tooLong = block.Length > 2048;
						if (tooLong)
						{
							break;
						}
					}
				}
				result = description;
			}
		}
		return result;
	}

	/// <summary>
	/// Non-reports get an empty collection; a report returns the headers of the first attachment
	/// whose Content-Type begins with message/rfc822 or text/rfc822, or whose extension begins with
	/// ".eml", all compared case-insensitively.
	/// </summary>
	private static HeaderCollection GetOriginalHeaders(Mail mail)
	{
		bool notReport = !mail.IsReport;
		HeaderCollection result;
		if (notReport)
		{
			result = new HeaderCollection();
		}
		else
		{
			Attachment[] attachments = mail.Attachments;
			for (int i = 0; i < attachments.Length; i++)
			{
				string contentType = attachments[i].Headers.GetValueOfKey("Content-Type");
				string extension = attachments[i].Name;
				// A name without a dot is compared whole, so it can only match when the name
				// itself begins with ".eml".
				int dotPos = extension.LastIndexOf('.');
				bool hasDot = dotPos != -1;
				if (hasDot)
				{
					extension = extension.Substring(dotPos);
				}
				bool notMessage = string.Compare(contentType, 0, "message/rfc822", 0, "message/rfc822".Length, true) != 0;
				if (notMessage)
				{
					bool notEml = string.Compare(extension, 0, ".eml", 0, ".eml".Length, true) != 0;
					if (notEml)
					{
						bool notTextMessage = string.Compare(contentType, 0, "text/rfc822", 0, "text/rfc822".Length, true) != 0;
						if (notTextMessage)
						{
							continue;
						}
					}
				}
				// The attachment is loaded into a fresh Mail from NewInstance, which leaves the
				// report mail itself unchanged.
				Mail original = mail.NewInstance();
				original.Load(attachments[i].Content);
				return original.Headers;
			}
			// Reached only when no attachment qualified; header-looking lines are then scraped
			// from the text body.
			result = ParseHeaderText(mail.TextBody);
		}
		return result;
	}

	/// <summary>
	/// A line counts as a header when a colon follows a 1 to 23 character key free of space, tab,
	/// comma, semicolon, period and parentheses; "Subject: hi" passes, "Final notice, see: x" does
	/// not.
	/// </summary>
	private static bool IsHeaderLine(string line)
	{
		int colonPos = line.IndexOf(':');
		bool noColon = colonPos == -1;
		bool result;
		if (noColon)
		{
			result = false;
		}
		else
		{
			string key = line.Substring(0, colonPos);
			bool validLength = key.Length < 24 && key.Length > 0;
			if (validLength)
			{
				result = (key.IndexOfAny(" \t,;.()".ToCharArray()) == -1);
			}
			else
			{
				result = false;
			}
		}
		return result;
	}

	/// <summary>
	/// Scans at most 512 lines. Outside a block, lines are skipped until one looks like a header.
	/// Inside, lines beginning with space or tab are joined as continuations with CRLF, a blank
	/// line closes the block, a new header line starts the next header and any other line is
	/// dropped. Headers from every block land in one collection.
	/// </summary>
	private static HeaderCollection ParseHeaderText(string text)
	{
		HeaderCollection headerCollection = new HeaderCollection();
		string[] lines = text.Split(new char[]
		{
			'\n'
		});
		int i = 0;
		bool inHeaders = false;
		StringBuilder stringBuilder = new StringBuilder();
		while (i < lines.Length && i < 512)
		{
			// Only CR and LF are trimmed, so the leading whitespace that marks a folded line
			// survives.
			string line = lines[i++].Trim("\r\n".ToCharArray());
			bool outsideHeaders = !inHeaders;
			if (outsideHeaders)
			{
				bool isHeader = IsHeaderLine(line);
				if (!isHeader)
				{
					continue;
				}
				stringBuilder.Append(line);
				inHeaders = true;
				continue;
			}
			bool isFolded = line.Length > 0 && (line[0] == ' ' || line[0] == '\t');
			if (isFolded)
			{
				stringBuilder.Append("\r\n");
				stringBuilder.Append(line);
				continue;
			}
			bool isEmpty = line.Length == 0;
			if (isEmpty)
			{
				headerCollection.Add(stringBuilder.ToString());
				stringBuilder.Remove(0, stringBuilder.Length);
				inHeaders = false;
				continue;
			}
			bool isNewHeader = IsHeaderLine(line);
			if (isNewHeader)
			{
				headerCollection.Add(stringBuilder.ToString());
				stringBuilder.Remove(0, stringBuilder.Length);
				stringBuilder.Append(line);
				inHeaders = true;
			}
		}
		bool hasPending = stringBuilder.Length > 0;
		if (hasPending)
		{
			string lastHeader = stringBuilder.ToString();
			// Leftover text at the end of input is kept only if it still passes the header test.
			bool isHeader = IsHeaderLine(lastHeader);
			if (isHeader)
			{
				headerCollection.Add(lastHeader);
			}
		}
		return headerCollection;
	}

	private static string FindAddress(string text)
	{
		string result = "";
		int atPos = text.IndexOf('@');
		bool hasAt = atPos != -1;
		if (hasAt)
		{
			int endPos = text.IndexOfAny("<> ;,:\t\r\n".ToCharArray(), atPos);
			bool hasEnd = endPos > 0;
			if (hasEnd)
			{
				int startPos = text.LastIndexOfAny("<> ;,:\r\n\t".ToCharArray(), atPos);
				bool hasStart = startPos > 0;
				if (hasStart)
				{
					// Brackets, separators and a trailing period are trimmed, since the substring
					// begins at the leading delimiter.
					result = text.Substring(startPos, endPos - startPos).Trim(".<> ;,:\r\n\t".ToCharArray());
				}
			}
		}
		return result;
	}

	/// <summary>
	/// Splits status text into fields, joining continuation lines with a single space; a field is
	/// kept only if it has a colon that is not its first character.
	/// </summary>
	private static HeaderCollection ParseStatusFields(string text)
	{
		bool isEmpty = text.Length == 0;
		HeaderCollection result;
		if (isEmpty)
		{
			result = new HeaderCollection();
		}
		else
		{
			HeaderCollection headerCollection = new HeaderCollection();
			string[] lines = text.Split(new char[]
			{
				'\n'
			});
			int i = 0;
			StringBuilder stringBuilder = new StringBuilder();
			while (i < lines.Length)
			{
				// The line is left untrimmed here so that leading whitespace can be detected as
				// folding; a whitespace-led line directly after a flush is treated as a new field.
				string line = lines[i];
				bool isFirst = stringBuilder.Length == 0;
				if (isFirst)
				{
					stringBuilder.Append(line.Trim());
				}
				else
				{
					bool isFolded = line.Length > 0 && (line[0] == ' ' || line[0] == '\t');
					if (isFolded)
					{
						stringBuilder.Append(" ");
						stringBuilder.Append(line.Trim());
					}
					else
					{
						string field = stringBuilder.ToString();
						int colonPos = field.IndexOf(':');
						bool hasColon = colonPos != -1;
						if (hasColon)
						{
							bool hasKey = colonPos != 0;
							if (hasKey)
							{
								headerCollection.Add(new HeaderItem(field));
							}
						}
						// A blank line also flushes the current field, which separates the
						// per-message and per-recipient groups, though all fields still go into
						// one collection.
						stringBuilder.Remove(0, stringBuilder.Length);
						stringBuilder.Append(line.Trim());
					}
				}
				i++;
			}
			bool hasPending = stringBuilder.Length > 0;
			if (hasPending)
			{
				string lastField = stringBuilder.ToString();
				int colonPos2 = lastField.IndexOf(':');
				bool hasColon = colonPos2 != -1;
				if (hasColon)
				{
					bool hasKey = colonPos2 != 0;
					if (hasKey)
					{
						headerCollection.Add(new HeaderItem(lastField));
					}
				}
			}
			result = headerCollection;
		}
		return result;
	}

	/// <summary>
	/// Returns the first attachment whose Content-Type begins, case-insensitively, with
	/// message/delivery-status or message/disposition-notification, or null when there is none.
	/// </summary>
	private static Attachment FindStatusAttachment(Mail mail)
	{
		Attachment[] attachments = mail.Attachments;
		for (int i = 0; i < attachments.Length; i++)
		{
			string contentType = attachments[i].Headers.GetValueOfKey("Content-Type");
			bool notDeliveryStatus = string.Compare(contentType, 0, "message/delivery-status", 0, "message/delivery-status".Length, true) != 0;
			if (notDeliveryStatus)
			{
				bool notDisposition = string.Compare(contentType, 0, "message/disposition-notification", 0, "message/disposition-notification".Length, true) != 0;
				if (notDisposition)
				{
					continue;
				}
			}
			return attachments[i];
		}
		return null;
	}

	public static MailReport Parse(Mail mail)
	{
		bool notReport = !mail.IsReport;
		if (notReport)
		{
			throw new Exception("This email is not a delivery report!");
		}
		MailReport mailReport = new MailReport();
		mailReport.originalHeaders = MailReportParser.GetOriginalHeaders(mail);
		string subject = mailReport.OriginalHeaders.GetValueOfKey("Subject");
		string charset = "";
		string encoding = "";
		// A "?=" in the subject signals an encoded word, which is decoded with the charset name of
		// the system default code page as fallback; the charset and encoding outputs are not used
		// afterwards.
		bool isEncoded = subject.IndexOf("?=") != -1;
		if (isEncoded)
		{
			string defaultCharset = HeaderEncoding.GetCharsetName(Encoding.Default.CodePage);
			subject = HeaderEncoding.DecodeHeader(subject, defaultCharset, ref charset, ref encoding);
		}
		mailReport.originalSubject = subject;
		// The first To address of the report itself is stored in originalSender.
		bool hasRecipient = mail.To.Length != 0;
		if (hasRecipient)
		{
			MailAddress mailAddress = mail.To[0];
			mailReport.originalSender = mailAddress.Address;
		}
		// This recipient from the text body is replaced by GetRecipients whenever a status part is
		// parsed.
		mailReport.originalRecipient = MailReportParser.FindAddress(mail.TextBody);
		string contentType = mail.Headers.GetValueOfKey("Content-Type").ToLower();
		bool isReportType = contentType.IndexOf("report") != -1;
		if (isReportType)
		{
			HeaderItem headerItem = new HeaderItem("Content-Type", contentType);
			// A report-type parameter of disposition-notification on the top-level type marks a
			// read receipt with code 200 before any status part is read.
			bool isReadReceipt = string.Compare(headerItem.SubValue("report-type"), "disposition-notification", true) == 0;
			if (isReadReceipt)
			{
				mailReport.reportType = DeliveryReportType.ReadReceipt;
				mailReport.errorCode = "200";
			}
		}
		Attachment attachment = MailReportParser.FindStatusAttachment(mail);
		bool hasStatus = attachment != null;
		if (hasStatus)
		{
			byte[] content = attachment.Content;
			// The status part's bytes are decoded with the system default encoding.
			MailReportParser.ParseStatusReport(Encoding.Default.GetString(content, 0, content.Length), ref mailReport);
		}
		else
		{
			MailReportParser.ParseTextReport(mail.TextBody, ref mailReport);
		}
		return mailReport;
	}

	/// <summary>
	/// Receipts just get code 200; for anything else the description must be set first, because the
	/// code is then extracted from it.
	/// </summary>
	private static void ParseTextReport(string body, ref MailReport report)
	{
		// The message id is taken from the original headers only when it is still empty.
		bool noMessageId = report.originalMessageId.Length == 0;
		if (noMessageId)
		{
			report.originalMessageId = report.originalHeaders.GetValueOfKey("Message-ID");
		}
		DeliveryReportType reportType = report.reportType;
		if (reportType == DeliveryReportType.DeliveryReceipt || reportType == DeliveryReportType.ReadReceipt)
		{
			report.errorCode = "200";
		}
		else
		{
			report.errorDescription = MailReportParser.GetErrorDescription(body);
			report.errorCode = MailReportParser.GetErrorCode(report.errorDescription);
		}
	}

	private static string GetRecipients(HeaderCollection fields)
	{
		StringBuilder stringBuilder = new StringBuilder();
		string lastRecipient = "";
		for (int i = 0; i < fields.Count; i++)
		{
			HeaderItem headerItem = fields[i];
			bool isRecipient = string.Compare(headerItem.HeaderKey, "Final-Recipient", true) == 0 || string.Compare(headerItem.HeaderKey, "Original-Recipient", true) == 0;
			if (isRecipient)
			{
				string headerValue = headerItem.HeaderValue;
				int separatorPos = headerValue.IndexOf(";");
				// A value with no ';' or with ';' as its last character yields nothing.
				headerValue = ((separatorPos != -1 && separatorPos != headerValue.Length - 1) ? headerValue.Substring(separatorPos + 1).Trim(" \t\r\n<>".ToCharArray()) : "");
				bool isNew = headerValue.Length > 0 && string.Compare(lastRecipient, headerValue, true) != 0;
				if (isNew)
				{
					stringBuilder.Append(headerValue);
					stringBuilder.Append(", ");
					lastRecipient = headerValue;
				}
			}
		}
		return stringBuilder.ToString().TrimEnd(", ".ToCharArray());
	}

	/// <summary>
	/// Fills type, code, ids, reporting agent, recipients and description from the parsed status
	/// fields; actions other than those tested here leave the type unchanged.
	/// </summary>
	private static void ParseStatusReport(string text, ref MailReport report)
	{
		HeaderCollection headerCollection = MailReportParser.ParseStatusFields(text);
		string action = headerCollection.GetValueOfKey("Action");
		bool isDelivered = string.Compare(action, "delivered", true) == 0 || string.Compare(action, "relayed", true) == 0 || string.Compare(action, "expanded", true) == 0;
		if (isDelivered)
		{
			report.reportType = DeliveryReportType.DeliveryReceipt;
			report.errorCode = "200";
		}
		else
		{
			bool isDelayed = string.Compare(action, "delayed", true) == 0;
			if (isDelayed)
			{
				report.reportType = DeliveryReportType.DelayedReport;
				report.errorCode = "451";
			}
		}
		string status = headerCollection.GetValueOfKey("Status");
		// A Status of the form class.digit.digit with class 2 to 5 overrides the action-based code
		// by dropping the dots, so "5.1.1" becomes "511"; a longer form such as "5.1.10" is not
		// used.
		bool isStatusCode = status.Length == 5 && status[0] >= '2' && status[0] <= '5' && status[1] == '.' && status[2] >= '0' && status[2] <= '9' && status[3] == '.' && status[4] >= '0' && status[4] <= '9';
		if (isStatusCode)
		{
			report.errorCode = new string(new char[]
			{
				status[0],
				status[2],
				status[4]
			});
		}
		// The status part's Original-Message-ID takes precedence, and the original Message-ID is
		// used only when it is absent.
		report.originalMessageId = headerCollection.GetValueOfKey("Original-Message-ID");
		bool noMessageId = report.originalMessageId.Length == 0;
		if (noMessageId)
		{
			report.originalMessageId = report.originalHeaders.GetValueOfKey("Message-ID");
		}
		report.reportMta = headerCollection.GetValueOfKey("Reporting-MTA");
		bool noMta = report.reportMta.Length == 0;
		if (noMta)
		{
			// Reporting-UA is the fallback when no Reporting-MTA field is present.
			report.reportMta = headerCollection.GetValueOfKey("Reporting-UA");
		}
		report.originalRecipient = MailReportParser.GetRecipients(headerCollection);
		// Without a Diagnostic-Code the raw Status text becomes the description, and a report with
		// neither keeps its earlier description.
		string diagnostic = headerCollection.GetValueOfKey("Diagnostic-Code");
		bool noDiagnostic = diagnostic.Length == 0;
		if (noDiagnostic)
		{
			diagnostic = headerCollection.GetValueOfKey("Status");
		}
		bool hasDiagnostic = diagnostic.Length > 0;
		if (hasDiagnostic)
		{
			report.errorDescription = diagnostic;
		}
		// A read receipt whose Disposition mentions "deleted" is reclassified as Deleted.
		bool isDeleted = headerCollection.GetValueOfKey("Disposition").ToLower().IndexOf("deleted") != -1 && report.ReportType == DeliveryReportType.ReadReceipt;
		if (isDeleted)
		{
			report.reportType = DeliveryReportType.Deleted;
		}
	}
}
