/*
 * Turns JSON message records from a mail web service into mail header text and MailInfo entries.
 * ParseEWSFolders walks the "value" array of one listing page and builds one MailInfo per element
 * through ParseEWSFolderInfo. It numbers each entry after those already collected and returns the
 * OData "@odata.nextLink" string, which the caller can use to request the next page.
 * ParseEWSFolderInfo can add an envelope built by ConvertEWSFolderInfoToEnvelope, while
 * ParseEWSFolder builds full header bytes from "internetMessageHeaders". Both header builders
 * share ParseEWSMailAddress and ParseEWSRecipients to read "emailAddress" objects, and no method
 * keeps any state between calls.
 */
using System;
using System.Net.Sockets;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Collections.Generic;
using System.Globalization;
using System.ComponentModel;
using IxneVexMail;

namespace IxneVexMail
{
    internal class EWSParser
    {       
        #region static functions
        /// <summary>
        /// Copies each name/value pair from the message's "internetMessageHeaders" array into a
        /// HeaderCollection. It then appends From, To and Cc built from the structured fields and
        /// returns the serialized headers as UTF-8 bytes.
        /// </summary>
        public static byte[] ParseEWSFolder(string strReq)
        {
            HeaderCollection headers = new HeaderCollection();
            // The header array value has its bracket characters trimmed from both ends before
            // ParseArray splits it into one JSON object per header.
            string[] folders = SimpleJsonParser.ParseArray(SimpleJsonParser.GetJsonValue(strReq, "internetMessageHeaders").Trim('[', ']'));

            for (int j = 0; j < folders.Length; j++)
            {
                string folder = folders[j];
                string name = SimpleJsonParser.GetJsonString(folder, "name");
                string value = SimpleJsonParser.GetJsonString(folder, "value");
                // Only the subject gets its charset corrected, matched case-insensitively so
                // "Subject" and "SUBJECT" both qualify; every other header is added exactly as
                // received.
                if (string.Compare(name, "subject", true) == 0)
                {
                    value = HeaderCharsetHelper.CorrectHeaderCharset(value, "utf-8", HeaderEncodingType.EncodingAuto);
                }
                headers.Add(name, value);
            }

            MailAddress addrResult = ParseEWSMailAddress(SimpleJsonParser.GetJsonValue(strReq, "from"));
            // ParseEWSMailAddress returns null only for a null or empty "from" value, so a message
            // with no from field adds no From header.
            if (addrResult != null)
            {
                headers.Add("From", addrResult.ToEncodedString(HeaderEncodingType.EncodingAuto, "utf-8"));
            }

            AddressCollection toRecipients = ParseEWSRecipients(SimpleJsonParser.GetJsonValue(strReq, "toRecipients"));
            // An empty recipient list writes no To header rather than an empty one.
            if (toRecipients != null && toRecipients.Count > 0)
            {
                headers.Add("To", toRecipients.ToEncodedString(HeaderEncodingType.EncodingAuto, "utf-8"));
            }

            AddressCollection ccRecipients = ParseEWSRecipients(SimpleJsonParser.GetJsonValue(strReq, "ccRecipients"));
            if (ccRecipients != null && ccRecipients.Count > 0)
            {
                headers.Add("Cc", ccRecipients.ToEncodedString(HeaderEncodingType.EncodingAuto, "utf-8"));
            }

            return System.Text.Encoding.UTF8.GetBytes(headers.ToString());
        }

        /// <summary>
        /// Keeps every array element that yields a non-null address. The collection is created up
        /// front, so callers get an empty collection rather than null when nothing parses.
        /// </summary>
        private static AddressCollection ParseEWSRecipients(string strReq)
        {
            string[] strAddresses = SimpleJsonParser.ParseArray(strReq);
            AddressCollection addrCollection = new AddressCollection();
            for (int i = 0; i < strAddresses.Length; i++)
            {
                MailAddress addrResult = ParseEWSMailAddress(strAddresses[i]);
                if (addrResult != null)
                {
                    addrCollection.Add(addrResult);
                }
            }
            return addrCollection;
        }

        /// <summary>
        /// Reads the nested "emailAddress" object and its "name" and "address" strings. A non-empty
        /// record without an address still yields a MailAddress, which is why the envelope code
        /// checks Address before writing.
        /// </summary>
        private static MailAddress ParseEWSMailAddress(string strReq)
        {
            if (String.IsNullOrEmpty(strReq))
            {
                return null;
            }

            string strEmailAddress = SimpleJsonParser.GetJsonValue(strReq, "emailAddress");
            string name = SimpleJsonParser.GetJsonString(strEmailAddress, "name");
            string address = SimpleJsonParser.GetJsonString(strEmailAddress, "address");

            MailAddress addr = new MailAddress(name, address);
            return addr;
        }

        /// <summary>
        /// Appends to the caller's list instead of replacing it. Index is the count before each Add
        /// plus one, so numbering is 1-based and continues across pages; with 10 entries already
        /// held, this page starts at 11.
        /// </summary>
        public static string ParseEWSFolders(string strReq, bool readContent, ref List<MailInfo> folders)
        {
            string[] strFolders = SimpleJsonParser.ParseArray(SimpleJsonParser.GetJsonValue(strReq, "value").Trim('[', ']'));
            for (int i = 0; i < strFolders.Length; i++)
            {                
                MailInfo info = ParseEWSFolderInfo(strFolders[i], readContent);
                info.Index = folders.Count + 1;
                folders.Add(info);
            }

            // next link:   "@odata.nextLink"
            return SimpleJsonParser.GetJsonString(strReq, "@odata.nextLink");
        }

        /// <summary>
        /// Read is true only when "isRead" equals "true" case-insensitively. UIDL takes the
        /// record's "id", and the envelope is built only when readContent is set.
        /// </summary>
        public static MailInfo ParseEWSFolderInfo(string strReq, bool readContent)
        {
            MailInfo info = new MailInfo();

            string strRead = SimpleJsonParser.GetJsonValue(strReq, "isRead");
            string[] singleValueExtendedProperties = SimpleJsonParser.ParseArray(SimpleJsonParser.GetJsonValue(strReq, "singleValueExtendedProperties"));

            info.Read = (0 == string.Compare(strRead, "true", true));
            info.UIDL = SimpleJsonParser.GetJsonString(strReq, "id");

            // Only the first extended property is consulted. If its "value" does not parse as
            // Int32, Size keeps its default.
            if (singleValueExtendedProperties.Length > 0)
            {
                string strSize = SimpleJsonParser.GetJsonString(singleValueExtendedProperties[0], "value");
                int size = 0;
                if (Int32.TryParse(strSize, out size))
                {
                    info.Size = size;
                }
            }

            if (readContent)
            {
                info.Envelope = ConvertEWSFolderInfoToEnvelope(strReq);
            }

            // A missing or empty flag status becomes "notFlagged", so FollowUpFlag is never left
            // empty.
            string status = SimpleJsonParser.GetJsonString(strReq, "flag:flagStatus");
            info.FollowUpFlag = String.IsNullOrEmpty(status) ? "notFlagged" : status;

            string[] categories = SimpleJsonParser.ParseArray(SimpleJsonParser.GetJsonValue(strReq, "categories"));
            CategoryCollection categoryCollection = new CategoryCollection();
            for(int i=0; i<categories.Length; i++)
            {
                // Array elements arrive as raw JSON tokens; the trim strips whitespace and quotes,
                // turning "\"Red\"" into Red.
                categoryCollection.Add(new Category(categories[i].Trim(' ', '\r', '\n', '\t', '\"')));
            }
            info.Categories = categoryCollection;

            return info;
        }

        /// <summary>
        /// Writes header lines in a fixed order: Date, Subject, From, Sender, Reply-To, To, Cc,
        /// then Message-ID. Each line ends in CRLF, absent fields are skipped, and a blank line
        /// closes the block.
        /// </summary>
        private static string ConvertEWSFolderInfoToEnvelope(string strReq)
        {
            string strReceived = SimpleJsonParser.GetJsonString(strReq, "receivedDateTime");
            MailAddress replyTo = ParseEWSMailAddress(SimpleJsonParser.GetJsonValue(strReq, "replyTo"));
            AddressCollection toRecips = ParseEWSRecipients(SimpleJsonParser.GetJsonValue(strReq, "toRecipients"));
            AddressCollection ccRecips = ParseEWSRecipients(SimpleJsonParser.GetJsonValue(strReq, "ccRecipients"));
            string strSubject = SimpleJsonParser.GetJsonString(strReq, "subject");
            string messageID = SimpleJsonParser.GetJsonString(strReq, "internetMessageId");
            MailAddress from = ParseEWSMailAddress(SimpleJsonParser.GetJsonValue(strReq, "from"));
            MailAddress sender = ParseEWSMailAddress(SimpleJsonParser.GetJsonValue(strReq, "sender"));

            StringBuilder envelopeBuilder = new StringBuilder();
            if (!String.IsNullOrEmpty(strReceived))
            {
                // DateTime.Parse uses the current culture and throws on a string it cannot read,
                // which ends the whole envelope build.
                DateTime receivedDateTime = DateTime.Parse(strReceived);
                string strDateTime = receivedDateTime.ToString("ddd, dd MMM yyyy HH:mm:ss zzz", new CultureInfo("en-US"));
                // The "zzz" offset is written with a colon, as in "+02:00". Removing the character
                // three places from the end gives "+0200", the numeric zone form used in mail Date
                // headers.
                strDateTime = strDateTime.Remove(strDateTime.Length - 3, 1); // Remove : in time zone
                envelopeBuilder.Append(String.Format("Date: {0}\r\n", strDateTime));
            }

            if (!String.IsNullOrEmpty(strSubject))
            {
                envelopeBuilder.Append(
                    String.Format("Subject: {0}\r\n",
                        HeaderCharsetHelper.CorrectHeaderCharset(strSubject, "utf-8", HeaderEncodingType.EncodingAuto)));
            }

            // The Address check matters because ParseEWSMailAddress can return an object whose
            // address is empty.
            if (null != from)
            {
                if (!String.IsNullOrEmpty(from.Address))
                {
                    envelopeBuilder.Append(
                        String.Format("From: {0}\r\n", from.ToEncodedString(HeaderEncodingType.EncodingAuto, "utf-8")));
                }
            }

            if (null != sender)
            {
                if (!String.IsNullOrEmpty(sender.Address))
                {
                    envelopeBuilder.Append(
                        String.Format("Sender: {0}\r\n", sender.ToEncodedString(HeaderEncodingType.EncodingAuto, "utf-8")));
                }
            }

            if (null != replyTo)
            {
                if (!String.IsNullOrEmpty(replyTo.Address))
                {
                    envelopeBuilder.Append(
                        String.Format("Reply-To: {0}\r\n", replyTo.ToEncodedString(HeaderEncodingType.EncodingAuto, "utf-8")));
                }
            }

            // ParseEWSRecipients never returns null here, so the Count test is what skips an empty
            // To or Cc line.
            if (null != toRecips)
            {
                if (toRecips.Count > 0)
                {
                    envelopeBuilder.Append(
                        String.Format("To: {0}\r\n", toRecips.ToEncodedString(HeaderEncodingType.EncodingAuto, "utf-8")));
                }
            }

            if (null != ccRecips)
            {
                if (ccRecips.Count > 0)
                {
                    envelopeBuilder.Append(
                        String.Format("Cc: {0}\r\n", ccRecips.ToEncodedString(HeaderEncodingType.EncodingAuto, "utf-8")));
                }
            }

            // Message-ID is copied verbatim with no charset handling.
            if (!String.IsNullOrEmpty(messageID))
            {
                envelopeBuilder.Append(String.Format("Message-ID: {0}\r\n", messageID));
            }

            // The blank line marks the end of the header section.
            envelopeBuilder.Append("\r\n");
            return envelopeBuilder.ToString();
        }
        #endregion
    }
}
