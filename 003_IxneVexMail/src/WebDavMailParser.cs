/*
 * Turns WebDAV XML replies into mail data: a multi-response reply becomes a list of MailInfo
 * entries, and a single-message reply becomes a block of MIME header bytes. Both static entry
 * points parse the text with WebDavResponse.Parse and wrap the result in a parser instance. They
 * then walk the a:response nodes. The instance keeps the parsed reply so every XPath query can use
 * its namespace manager for the a, d and e prefixes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Xml.XPath;
using System.Xml;
using IxneVexMail;

class WebDavMailParser
{
	private WebDavResponse response;

	public static byte[] ParseHeaders(string strResponse)
	{
		WebDavResponse mailResponse = WebDavResponse.Parse(strResponse);
		// Only the first a:response is used, and any later ones are ignored.
		return new WebDavMailParser(mailResponse).BuildHeaders(mailResponse.GetFirstResponse());
	}

	public static List<MailInfo> ParseMailInfos(string strResponse)
	{
		WebDavResponse mailResponse = WebDavResponse.Parse(strResponse);
		return new WebDavMailParser(mailResponse).ReadMailInfos(mailResponse.GetResponses());
	}

	private WebDavMailParser(WebDavResponse mailResponse)
	{
		response = mailResponse;
	}

	private List<MailInfo> ReadMailInfos(XmlNodeList mails)
	{
		List<MailInfo> list = new List<MailInfo>();

		for (int num = 0; num < mails.Count; num++)
		{
			MailInfo mailInfo = ReadMailInfo(mails[num]);
			// Indexes are 1-based and follow document order, so the third response gets Index 3.
			mailInfo.Index = list.Count + 1;
			list.Add(mailInfo);
		}
		return list;
	}

	private MailInfo ReadMailInfo(XmlNode mail)
	{
		string innerText = mail.SelectSingleNode("a:propstat/a:prop/a:href", response.NamespaceManager).InnerText;
		// The href, read and e:x0e080003 properties must all be present, and the last two must be
		// integers, or this method throws; any read value above zero counts as read.
		bool flag = int.Parse(mail.SelectSingleNode("a:propstat/a:prop/d:read", response.NamespaceManager).InnerText) > 0;
		int num = int.Parse(mail.SelectSingleNode("a:propstat/a:prop/e:x0e080003", response.NamespaceManager).InnerText);

		MailInfo mailInfo = new MailInfo();
		mailInfo.UIDL = innerText;
		// The stored size is the e:x0e080003 value scaled by 1.4 and truncated, so 1000 becomes
		// 1400.
		mailInfo.Size = (int)(num * 1.4);
		mailInfo.Read = flag;

		// If the e:x0fff0102 property is absent, empty or not valid Base64, PR_ENTRYID is left
		// unset instead of failing the whole entry.
		try
		{
			XmlNode xmlNode = mail.SelectSingleNode("a:propstat/a:prop/e:x0fff0102", response.NamespaceManager);
			if (xmlNode != null && !string.IsNullOrEmpty(xmlNode.InnerText))
			{
				mailInfo.PR_ENTRYID = Convert.FromBase64String(xmlNode.InnerText);
			}
		}
		catch
		{
		}
		return mailInfo;
	}

	private byte[] BuildHeaders(XmlNode mail)
	{
		XmlNode xmlNode = mail.SelectSingleNode("a:propstat/a:prop/e:x007d001e", response.NamespaceManager);
		// When e:x007d001e carries text, it is returned as-is in UTF-8 and no headers are
		// assembled from the other properties.
		if (xmlNode != null && !string.IsNullOrEmpty(xmlNode.InnerText))
		{
			return Encoding.UTF8.GetBytes(xmlNode.InnerText);
		}

		// Otherwise headers are added in a fixed order, most only when their property has
		// non-empty text; MIME-Version and Content-Type are always added.
		HeaderCollection headerCollection = new HeaderCollection();
		headerCollection.Add("MIME-Version", "1.0");

		xmlNode = mail.SelectSingleNode("a:propstat/a:prop/e:x1035001f", response.NamespaceManager);
		if (xmlNode != null && !string.IsNullOrEmpty(xmlNode.InnerText))
		{
			headerCollection.Add("Message-ID", xmlNode.InnerText.Trim());
		}

		xmlNode = mail.SelectSingleNode("a:propstat/a:prop/d:from", response.NamespaceManager);
		if (xmlNode != null && !string.IsNullOrEmpty(xmlNode.InnerText))
		{
			MailAddress mailAddress = new MailAddress(xmlNode.InnerText.Trim());
			headerCollection.Add("From", mailAddress.ToEncodedString(HeaderEncodingType.EncodingAuto, "utf-8"));
		}

		xmlNode = mail.SelectSingleNode("a:propstat/a:prop/d:to", response.NamespaceManager);
		if (xmlNode != null && !string.IsNullOrEmpty(xmlNode.InnerText))
		{
			AddressCollection addressCollection = new AddressCollection(xmlNode.InnerText.Trim());
			headerCollection.Add("To", addressCollection.ToEncodedString(HeaderEncodingType.EncodingAuto, "utf-8"));
		}

		xmlNode = mail.SelectSingleNode("a:propstat/a:prop/d:cc", response.NamespaceManager);
		if (xmlNode != null && !string.IsNullOrEmpty(xmlNode.InnerText))
		{
			AddressCollection addressCollection2 = new AddressCollection(xmlNode.InnerText.Trim());
			headerCollection.Add("Cc", addressCollection2.ToEncodedString(HeaderEncodingType.EncodingAuto, "utf-8"));
		}

		xmlNode = mail.SelectSingleNode("a:propstat/a:prop/d:subject", response.NamespaceManager);
		if (xmlNode != null && !string.IsNullOrEmpty(xmlNode.InnerText))
		{
			headerCollection.Add("Subject", HeadersDecoder.EncodeHeader(xmlNode.InnerText.Trim(), "utf-8", HeaderEncodingType.EncodingAuto));
		}

		xmlNode = mail.SelectSingleNode("a:propstat/a:prop/d:date", response.NamespaceManager);
		if (xmlNode != null)
		{
			DateTime dateTime = DateTime.Parse(xmlNode.InnerText);
			string date = dateTime.ToString("ddd, dd MMM yyyy HH:mm:ss zzz", new CultureInfo("en-US"));
			// The zzz offset is written like +01:00, and removing the character three from the end
			// drops its colon, giving +0100.
			date = date.Remove(date.Length - 3, 1);
			headerCollection.Add("Date", date);
		}

		// Content-Type stays multipart/alternative unless hasattachment parses as an integer above
		// zero; a non-numeric value keeps the default.
		string s = "multipart/alternative";
		xmlNode = mail.SelectSingleNode("a:propstat/a:prop/d:hasattachment", response.NamespaceManager);
		if (xmlNode != null)
		{
			string str = xmlNode.InnerText.Trim("\r\n \t".ToCharArray());
			try
			{
				if (int.Parse(str) > 0)
				{
					s = "multipart/mixed";
				}
			}
			catch
			{
			}
		}
		headerCollection.Add("Content-Type", s);

		return Encoding.UTF8.GetBytes(headerCollection.ToString());
	}
}
