/*
 * Turns Graph message JSON into mail header text and listing records, using SimpleJsonParser for
 * every field lookup. ParseList walks one page of a message list and builds a MailInfo for each
 * entry through ParseMailInfo. ParseMailInfo can also attach an envelope header block from
 * ParseInfoEnvelope. ParseHeaderFields rebuilds a full header block from internetMessageHeaders
 * plus From, To and Cc, and returns it as UTF-8 bytes. ParseAddress and ParseAddressList supply
 * the MailAddress and AddressCollection values behind every address header.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace IxneVexMail;

internal class GraphApi
{
    /// <summary>
    /// Copies each entry of internetMessageHeaders into a HeaderCollection in order, then appends
    /// From, To and Cc built from the structured fields. To and Cc are added only when at least one
    /// address parsed, and the collection's ToString() text is returned as UTF-8 bytes.
    /// </summary>
    public static byte[] ParseHeaderFields(string json)
    {
        // Trim strips any leading and trailing '[' and ']' characters from the raw array text
        // before ParseArray splits it into element strings.
        var headerFields = SimpleJsonParser.ParseArray(SimpleJsonParser.GetJsonValue(json, "internetMessageHeaders").Trim("[]".ToCharArray()));
        var headers = new HeaderCollection();

        int k = 0;

        while (k < headerFields.Length)
        {
            var s = headerFields[k];
            var fieldname = SimpleJsonParser.GetJsonString(s, "name");
            var fieldvalue = SimpleJsonParser.GetJsonString(s, "value");

            // Get the utf-8 string first.
            if (string.Compare(fieldname, "Subject", true) == 0)
            {
                // Only Subject goes through EncodeHeaderString, matched case-insensitively, so
                // "subject" also qualifies; every other value is added as received.
                fieldvalue = LicenseChecker.EncodeHeaderString(fieldvalue, "utf-8", TransferEncoding.EncodingAuto);
            }

            headers.Add(fieldname, fieldvalue);

            k++;
        }

        var from = ParseAddress(SimpleJsonParser.GetJsonValue(json, "from"));

        if (from != null)
        {
            headers.Add("From", from.ToEncodedString(TransferEncoding.EncodingAuto, "utf-8"));
        }

        var to = ParseAddressList(SimpleJsonParser.GetJsonValue(json, "toRecipients"));
        if (to != null && to.Count > 0)
        {
            headers.Add("To", to.ToEncodedString(TransferEncoding.EncodingAuto, "utf-8"));
        }

        var cc = ParseAddressList(SimpleJsonParser.GetJsonValue(json, "ccRecipients"));
        if (cc != null && cc.Count > 0)
        {
            headers.Add("Cc", cc.ToEncodedString(TransferEncoding.EncodingAuto, "utf-8"));
        }

        return Encoding.UTF8.GetBytes(headers.ToString());
    }

    /// <summary>
    /// Returns an empty collection, not null, when no element parses; elements for which
    /// ParseAddress returns null are skipped.
    /// </summary>
    private static AddressCollection ParseAddressList(string json)
    {
        var jsonRecepients = SimpleJsonParser.ParseArray(json);
        int i = 0;

        var addrs = new AddressCollection();
        while (i < jsonRecepients.Length)
        {
            var mailAddr = ParseAddress(jsonRecepients[i]);
            if (mailAddr != null)
                addrs.Add(mailAddr);

            i++;
        }

        return addrs;
    }

    /// <summary>
    /// Reads name and address from the nested emailAddress object. It returns null only for null or
    /// empty input, so any other text still yields a MailAddress from whatever GetJsonString
    /// returns.
    /// </summary>
    private static MailAddress ParseAddress(string json)
    {
        if (string.IsNullOrEmpty(json))
        {
            return null;
        }

        var addr = SimpleJsonParser.GetJsonValue(json, "emailAddress");
        var name = SimpleJsonParser.GetJsonString(addr, "name");
        var email = SimpleJsonParser.GetJsonString(addr, "address");

        return new MailAddress(name, email);
    }

    public static string ParseList(string json, bool withEnvelope, ref List<MailInfo> mails)
    {
        var mailjsons = SimpleJsonParser.ParseArray(SimpleJsonParser.GetJsonValue(json, "value").Trim("[]".ToCharArray()));
        int i = 0;

        while (i < mailjsons.Length)
        {
            var info = ParseMailInfo(mailjsons[i], withEnvelope);

            // Index is 1-based, set before Add; counting continues across pages because the same
            // list is passed in each time.
            info.Index = mails.Count + 1;
            mails.Add(info);

            i++;
        }

        var nextLink = SimpleJsonParser.GetJsonString(json, "@odata.nextLink");

        return nextLink;
    }

    /// <summary>
    /// Read is true only when the raw isRead value matches "true" case-insensitively. Size comes
    /// from the first singleValueExtendedProperties entry and stays unset when there is none or its
    /// value does not parse as an int.
    /// </summary>
    public static MailInfo ParseMailInfo(string json, bool withEnvelope)
    {
        var info = new MailInfo();

        var isRead = SimpleJsonParser.GetJsonValue(json, "isRead");
        info.Read = string.Compare(isRead, "true", true) == 0;
        info.UIDL = SimpleJsonParser.GetJsonString(json, "id");

        var extended = SimpleJsonParser.ParseArray(SimpleJsonParser.GetJsonValue(json, "singleValueExtendedProperties"));
        if (extended.Length > 0)
        {
            if (int.TryParse(SimpleJsonParser.GetJsonString(extended[0], "value"), out var s))
            {
                info.Size = s;
            }
        }

        if (withEnvelope)
        {
            info.Envelope = ParseInfoEnvelope(json);
        }

        var followStatus = SimpleJsonParser.GetJsonString(json, "flag:flagStatus");
        // A missing or empty flag status becomes "notFlagged".
        info.FollowUpFlag = string.IsNullOrEmpty(followStatus) ? "notFlagged" : followStatus;

        var categories = SimpleJsonParser.ParseArray(SimpleJsonParser.GetJsonValue(json, "categories"));
        var mailCategories = new CategoryCollection();

        int k = 0;

        while (k < categories.Length)
        {
            // Category elements keep their JSON quotes, so quotes and surrounding whitespace are
            // trimmed; for example ' "Blue" ' becomes Blue.
            mailCategories.Add(categories[k].Trim("\" \t\r\n".ToCharArray()));

            k++;
        }

        info.Categories = mailCategories;

        return info;
    }

    /// <summary>
    /// Builds a header block in the fixed order Date, Subject, From, Sender, Reply-To, To, Cc,
    /// Message-ID, with each line ending in CRLF and empty fields left out.
    /// </summary>
    private static string ParseInfoEnvelope(string json)
    {
        var datestr = SimpleJsonParser.GetJsonString(json, "receivedDateTime");
        var from = ParseAddress(SimpleJsonParser.GetJsonValue(json, "from"));
        var replyTo = ParseAddress(SimpleJsonParser.GetJsonValue(json, "replyTo"));
        var subject = SimpleJsonParser.GetJsonString(json, "subject");
        var builder = new StringBuilder();
        var sender = ParseAddress(SimpleJsonParser.GetJsonValue(json, "sender"));

        if (!string.IsNullOrEmpty(datestr))
        {
            // DateTime.Parse throws FormatException on text it cannot parse. A trailing Z or
            // offset yields a local time, so zzz prints the local machine's offset.
            var date = DateTime.Parse(datestr);
            var strDate = date.ToString("ddd, dd MMM yyyy HH:mm:ss zzz", new CultureInfo("en-US"));
            // zzz gives a colon-separated offset such as +05:30; removing the character three from
            // the end drops the colon, giving +0530.
            strDate = strDate.Remove(strDate.Length - 3, 1);
            builder.Append(string.Format("Date: {0}\r\n", strDate));
        }

        if (!string.IsNullOrEmpty(subject))
        {
            builder.Append(string.Format("Subject: {0}\r\n", LicenseChecker.EncodeHeaderString(subject, "utf-8", TransferEncoding.EncodingAuto)));
        }

        if (from != null)
        {
            // From, Sender and Reply-To are written only when an address is present; a display
            // name alone is not enough.
            if (!string.IsNullOrEmpty(from.Address))
            {
                builder.Append(string.Format("From: {0}\r\n", from.ToEncodedString(TransferEncoding.EncodingAuto, "utf-8")));
            }
        }

        if (sender != null)
        {
            if (!string.IsNullOrEmpty(sender.Address))
            {
                builder.Append(string.Format("Sender: {0}\r\n", sender.ToEncodedString(TransferEncoding.EncodingAuto, "utf-8")));
            }
        }

        if (replyTo != null)
        {
            if (!string.IsNullOrEmpty(replyTo.Address))
            {
                builder.Append(string.Format("Reply-To: {0}\r\n", replyTo.ToEncodedString(TransferEncoding.EncodingAuto, "utf-8")));
            }
        }

        var to = ParseAddressList(SimpleJsonParser.GetJsonValue(json, "toRecipients"));

        if (to != null)
        {
            if (to.Count > 0)
            {
                builder.Append(string.Format("To: {0}\r\n", to.ToEncodedString(TransferEncoding.EncodingAuto, "utf-8")));
            }
        }

        var cc = ParseAddressList(SimpleJsonParser.GetJsonValue(json, "ccRecipients"));
        if (cc != null)
        {
            if (cc.Count > 0)
            {
                builder.Append(string.Format("Cc: {0}\r\n", cc.ToEncodedString(TransferEncoding.EncodingAuto, "utf-8")));
            }
        }

        var internetMessageId = SimpleJsonParser.GetJsonString(json, "internetMessageId");

        if (!string.IsNullOrEmpty(internetMessageId))
        {
            // The message id is written as received, without header encoding.
            builder.Append(string.Format("Message-ID: {0}\r\n", internetMessageId));
        }

        // The empty CRLF line marks the end of the header block.
        builder.Append("\r\n");

        return builder.ToString();
    }
}
