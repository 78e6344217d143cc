/*
 * Builds mail list entries and raw header blocks from WebDAV response XML. ParseMailInfos turns
 * every response element into a MailInfo numbered from 1 in document order, and ParseHeaders turns
 * the first response into UTF-8 header bytes. Both load the text through DavResponse.Load and
 * query the properties that DavRequestBuilder's search and header requests ask for. When the
 * server returns a non-empty stored header block it is passed through unchanged; otherwise a small
 * header set is assembled from individual properties.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;

namespace IxneVexMail
{
    class DavMailParser
    {
        DavResponse response = null;

        public static byte[] ParseHeaders(string xml)
        {
            DavResponse davResponse = DavResponse.Load(xml);
            DavMailParser parser = new DavMailParser(davResponse);

            return parser.BuildHeaders(davResponse.FirstResponse());
        }

        public static List<MailInfo> ParseMailInfos(string xml)
        {
            DavResponse davResponse = DavResponse.Load(xml);
            DavMailParser parser = new DavMailParser(davResponse);

            return parser.GetMailInfos(davResponse.Responses());
        }

        DavMailParser(DavResponse davResponse)
        {
            response = davResponse;
        }

        List<MailInfo> GetMailInfos(XmlNodeList nodes)
        {
            List<MailInfo> infos = new List<MailInfo>();

            int index = 0;
            while (index < nodes.Count)
            {
                MailInfo info = CreateMailInfo(nodes[index]);

                // Index is the 1-based position in the list, so the third response gets Index 3
                // whatever its href.
                info.Index = infos.Count + 1;
                infos.Add(info);

                index++;
            }

            return infos;
        }
       
        MailInfo CreateMailInfo(XmlNode node)
        {
            string uidl = node.SelectSingleNode("a:propstat/a:prop/a:href", response.Namespaces).InnerText;

            // The read property must be present and numeric; any positive value counts as read.
            bool read = int.Parse(node.SelectSingleNode("a:propstat/a:prop/d:read", response.Namespaces).InnerText) > 0;

            int size = int.Parse(node.SelectSingleNode("a:propstat/a:prop/e:x0e080003", response.Namespaces).InnerText);

            MailInfo info = new MailInfo();

            info.UIDL = uidl;
            // The reported size is scaled by 1.4 and truncated by the cast, so 1000 becomes 1400
            // and 1001 becomes 1401.
            info.Size = (int)(size * 1.4);
            info.Read = read;

            // The entry ID is optional: it appears only when the search requested that column, and
            // text that is not valid Base64 is swallowed by the empty catch, leaving PR_ENTRYID
            // unset.
            try
            {
                XmlNode entryIdNode = node.SelectSingleNode("a:propstat/a:prop/e:x0fff0102", response.Namespaces);
                if (entryIdNode != null)
                {
                    if (string.IsNullOrEmpty(entryIdNode.InnerText) == false)
                    {
                        info.PR_ENTRYID = Convert.FromBase64String(entryIdNode.InnerText);
                    }
                }
            }
            catch
            {
            }

            return info;
        }
        
        byte[] BuildHeaders(XmlNode node)
        {
            string date;
            // A non-empty value for this property is returned as the whole header block, and none
            // of the assembly below runs.
            XmlNode propNode = node.SelectSingleNode("a:propstat/a:prop/e:x007d001e", response.Namespaces);
            if (propNode != null)
            {
                if (string.IsNullOrEmpty(propNode.InnerText) == false)
                {
                    return Encoding.UTF8.GetBytes(propNode.InnerText);
                }
            }

            // On this path each optional property that is missing or empty just produces no
            // header, while MIME-Version and Content-Type are always written.
            HeaderCollection headers = new HeaderCollection();

            headers.Add("MIME-Version", "1.0");

            propNode = node.SelectSingleNode("a:propstat/a:prop/e:x1035001f", response.Namespaces);
            if (propNode != null)
            {
                if (string.IsNullOrEmpty(propNode.InnerText) == false)
                {
                    headers.Add("Message-ID", propNode.InnerText.Trim());
                }
            }

            propNode = node.SelectSingleNode("a:propstat/a:prop/d:from", response.Namespaces);
            if (propNode != null)
            {
                if (string.IsNullOrEmpty(propNode.InnerText) == false)
                {
                    // From holds a single address, while To and Cc are parsed as address lists;
                    // all three are re-encoded with automatic transfer encoding and a utf-8
                    // charset.
                    MailAddress from = new MailAddress(propNode.InnerText.Trim());
                    headers.Add("From", from.ToEncodedString(TransferEncoding.EncodingAuto, "utf-8"));
                }
            }

            propNode = node.SelectSingleNode("a:propstat/a:prop/d:to", response.Namespaces);
            if (propNode != null)
            {
                if (string.IsNullOrEmpty(propNode.InnerText) == false)
                {
                    AddressCollection to = new AddressCollection(propNode.InnerText.Trim());
                    headers.Add("To", to.ToEncodedString(TransferEncoding.EncodingAuto, "utf-8"));
                }
            }

            propNode = node.SelectSingleNode("a:propstat/a:prop/d:cc", response.Namespaces);
            if (propNode != null)
            {
                if (string.IsNullOrEmpty(propNode.InnerText) == false)
                {
                    AddressCollection cc = new AddressCollection(propNode.InnerText.Trim());
                    headers.Add("Cc", cc.ToEncodedString(TransferEncoding.EncodingAuto, "utf-8"));
                }
            }

            propNode = node.SelectSingleNode("a:propstat/a:prop/d:subject", response.Namespaces);
            if (propNode != null && ((string.IsNullOrEmpty(propNode.InnerText) == false)))
            {
                headers.Add("Subject", LicenseChecker.EncodeHeaderString(propNode.InnerText.Trim(), "utf-8", TransferEncoding.EncodingAuto));
            }

            propNode = node.SelectSingleNode("a:propstat/a:prop/d:date", response.Namespaces);
            if (propNode != null)
            {
                // Text that DateTime.Parse cannot read throws here and aborts the whole header
                // build.
                DateTime dateValue = DateTime.Parse(propNode.InnerText);

                date = dateValue.ToString("ddd, dd MMM yyyy HH:mm:ss zzz", new System.Globalization.CultureInfo("en-US"));
                // The zzz offset contains a colon, such as "+01:00"; removing the character three
                // from the end gives "+0100".
                date = date.Remove(date.Length - 3, 1);

                headers.Add("Date", date);
            }

            // With no attachment flag, or a non-numeric one that the empty catch swallows, the
            // type stays multipart/alternative; a positive flag switches it to multipart/mixed.
            string contentType = "multipart/alternative";

            propNode = node.SelectSingleNode("a:propstat/a:prop/d:hasattachment", response.Namespaces);
            if (propNode != null)
            {
                string hasAttachment = propNode.InnerText.Trim("\r\n \t".ToCharArray());

                try
                {
                    if (int.Parse(hasAttachment) > 0)
                    {
                        contentType = ("multipart/mixed");
                    }
                }
                catch
                {
                }
            }

            headers.Add("Content-Type", contentType);

            // The collected headers are returned as UTF-8 bytes, the same encoding as the
            // pass-through branch above.
            return Encoding.UTF8.GetBytes(headers.ToString());
        }
    }
}
