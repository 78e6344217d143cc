/*
 * Builds the raw MIME text of a Mail. BuildContent writes message headers from Headers and the
 * address, subject and date properties. It nests the plain and HTML bodies in
 * multipart/alternative, wraps that in multipart/related when embedded images exist, wraps the
 * result in multipart/mixed when other attachments exist, and returns it all as UTF-8 bytes.
 * BuildVCardPart and BuildCalendarPart each return a single body part as a string, for vCard or
 * iCalendar text. Each nesting level uses its own GUID boundary, and every body goes through
 * zwvtxlfk.znmnpyng before it is appended.
 */
using System;
using System.Collections;
using System.Text;
using System.Globalization;

namespace IxneVexMail
{
    public sealed partial class Mail
    {
        /// <summary>
        /// The result is the header block followed by the outermost part. That part is plain
        /// alternative when there are no attachments, related(alternative, images) when there are
        /// only embedded images, and mixed(related or alternative, files) when there are other
        /// attachments.
        /// </summary>
        private byte[] BuildContent()
        {
            string sSubject;
            DateTime nowDate;
            CultureInfo enCulture;

            string strDate;
            string strTo;
            string strCc;
            string strBcc;

            bool bMixed;
            bool bRelated;
            ArrayList oAttachments;

            string sHtmlBody;
            string sText;
            byte[] tbody;

            string sBoundary;
            byte[] stbody;

            Attachment oAttachment;

            Guid oBoundaryGuid;

            StringBuilder oHeader = new StringBuilder();
            StringBuilder oRelatedBody;
            StringBuilder oAlternativeBody;
            HeaderCollection oHeaders = Headers;

            // Keys that are written below from dedicated properties are skipped so they do not
            // appear twice, and any key starting with "Content-" is dropped because the MIME parts
            // write their own. All checks ignore case, so "content-type" is skipped and
            // "X-Priority" is kept.
            for (int i = 0; i < oHeaders.Count; i++)
            {
                HeaderItem header = oHeaders[i];

                if (string.Compare(header.HeaderKey, "Reply-To", true) == 0
                    || string.Compare(header.HeaderKey, "From", true) == 0
                    || string.Compare(header.HeaderKey, "To", true) == 0
                    || string.Compare(header.HeaderKey, "Cc", true) == 0
                    || string.Compare(header.HeaderKey, "Bcc", true) == 0
                    || string.Compare(header.HeaderKey, "Subject", true) == 0
                    || string.Compare(header.HeaderKey, "Date", true) == 0
                    || string.Compare(header.HeaderKey, "Mime-Version", true) == 0
                    || string.Compare(header.HeaderKey, 0, "Content-", 0, "Content-".Length, true) == 0)
                    continue;

                oHeader.Append(header.HeaderKey);
                oHeader.Append(": ");
                oHeader.Append(header.HeaderValue);
                oHeader.Append("\r\n");
            }

            // Reply-To is written only when its address differs from From, ignoring case.
            if (string.Compare(From.Address, ReplyTo.Address, true) != 0)
            {
                oHeader.Append("Reply-To: ");
                oHeader.Append(ReplyTo.ToEncodedString(HeaderEncodingType.EncodingAuto, "utf-8"));
                oHeader.Append("\r\n");
            }

            oHeader.Append("From: ");
            oHeader.Append(From.ToEncodedString(HeaderEncodingType.EncodingAuto, "utf-8"));
            oHeader.Append("\r\n");

            // Each encoded address is followed by ",\r\n\t", so every later address starts on a
            // folded line that begins with a tab. Trim then strips the trailing separator: two
            // addresses a and b give "a,\r\n\tb". An empty list gives "" and the header is left
            // out.
            int iCount = To.Length;

            strTo = "";
            for (int i = 0; i < iCount; i++)
            {
                strTo += To[i].ToEncodedString(HeaderEncodingType.EncodingAuto, "utf-8");
                strTo += ",\r\n\t";
            }

            strTo = strTo.Trim(",\r\n\t".ToCharArray());

            if (strTo.Length > 0)
            {
                oHeader.Append("To: ");
                oHeader.Append(strTo);
                oHeader.Append("\r\n");
            }

            // Cc uses the same join, fold and trim as To.
            iCount = Cc.Length;

            strCc = "";
            for (int i = 0; i < iCount; i++)
            {
                strCc += Cc[i].ToEncodedString(HeaderEncodingType.EncodingAuto, "utf-8");
                strCc += ",\r\n\t";
            }

            strCc = strCc.Trim(",\r\n\t".ToCharArray());

            if (strCc.Length > 0)
            {
                oHeader.Append("Cc: ");
                oHeader.Append(strCc);
                oHeader.Append("\r\n");
            }

            // Bcc uses the same join, but its trim set also contains a space, so surrounding
            // spaces of the joined value are removed too.
            iCount = Bcc.Length;

            strBcc = "";
            for (int i = 0; i < iCount; i++)
            {
                strBcc += Bcc[i].ToEncodedString(HeaderEncodingType.EncodingAuto, "utf-8");
                strBcc += ",\r\n\t";
            }

            strBcc = strBcc.Trim(",\r\n\t ".ToCharArray());

            if (strBcc.Length > 0)
            {
                oHeader.Append("Bcc: ");
                oHeader.Append(strBcc);
                oHeader.Append("\r\n");
            }

            // The subject passes through zwvtxlfk.znmnpyne with "utf-8" and EncodingAuto.
            // Surrounding blanks and line breaks are then trimmed, so the header ends with exactly
            // one CRLF.
            oHeader.Append("Subject: ");
            sSubject = zwvtxlfk.znmnpyne(Subject, "utf-8", HeaderEncodingType.EncodingAuto);
            sSubject = sSubject.Trim(" \r\n\t".ToCharArray());
            oHeader.Append(sSubject);
            oHeader.Append("\r\n");


            nowDate = SentDate;
            // The en-US culture keeps day and month abbreviations in English whatever the thread
            // culture is.
            enCulture = new CultureInfo("en-US");

            strDate = nowDate.ToString("ddd, dd MMM yyyy HH:mm:ss zzz", enCulture);
            // "zzz" yields an offset such as "+02:00". Removing the character at Length-3 drops
            // its colon, giving "+0200".
            strDate = strDate.Remove(strDate.Length - 3, 1);

            oHeader.Append("Date: ");
            oHeader.Append(strDate);
            oHeader.Append("\r\n");

            oHeader.Append("MIME-Version: 1.0\r\n");

            sHtmlBody = HtmlBody;
            sText = TextBody;

            // All attachments from zlqnpbex are copied into a local list. bRelated becomes true if
            // any attachment is an embedded image, and bMixed if any is not; both can be true.
            oAttachments = new ArrayList();

            bRelated = false;
            bMixed = false;
            int i1 = 0;
            while (i1 < zlqnpbex.Count)
            {
                oAttachment = zlqnpbex[i1] as Attachment;
                if (oAttachment.IsEmbeddedImage)
                {
                    bRelated = true;
                }
                else
                {
                    bMixed = true;
                }

                oAttachments.Add(oAttachment);

                i1++;
            }

            // With only a text body, the HTML is derived from it: < and > are escaped and "<br>"
            // is added after each newline, so "a<b\nc" becomes "a&lt;b\n<br>c". With neither body,
            // the HTML is a single CRLF so the part is never empty.
            if ((sHtmlBody.Length == 0) && (sText.Length > 0))
            {
                sHtmlBody = sText;

                sHtmlBody = sHtmlBody.Replace(">", "&gt;");
                sHtmlBody = sHtmlBody.Replace("<", "&lt;");
                sHtmlBody = sHtmlBody.Replace("\n", "\n<br>");
            }
            else if (sHtmlBody.Length == 0)
            {
                sHtmlBody = "\r\n";
            }

            // A missing plain body is derived from the HTML by zwvtxldo.zncljfqv. If that also
            // returns nothing, a CRLF is used.
            if (sText.Length == 0)
            {
                sText = zwvtxldo.zncljfqv(sHtmlBody, true);
            }

            if (sText.Length == 0)
            {
                sText = "\r\n";
            }

            // Both bodies are turned into UTF-8 bytes and passed through zwvtxlfk.znmnpyng with
            // zwvtxlfk.zqaefebb and CRLF. The returned bytes are read back as text and placed
            // under headers that declare base64.
            tbody = System.Text.Encoding.UTF8.GetBytes(sText);
            tbody = zwvtxlfk.znmnpyng(tbody, zwvtxlfk.zqaefebb, "\r\n");

            stbody = System.Text.Encoding.UTF8.GetBytes(sHtmlBody);
            stbody = zwvtxlfk.znmnpyng(stbody, zwvtxlfk.zqaefebb, "\r\n");

            // A fresh GUID string is used as the boundary at each nesting level, so inner and
            // outer delimiters never share text.
            oBoundaryGuid = Guid.NewGuid();
            sBoundary = oBoundaryGuid.ToString();

            // The text part comes before the HTML part. Under multipart/alternative, readers
            // prefer the last part they can show, so HTML wins where it is supported.
            oAlternativeBody = new StringBuilder();
            oAlternativeBody.Append("Content-Type: multipart/alternative;\r\n\tboundary=\"");
            oAlternativeBody.Append(sBoundary);
            oAlternativeBody.Append("\"\r\n");

            oAlternativeBody.Append("\r\n");

            oAlternativeBody.Append("--");
            oAlternativeBody.Append(sBoundary);
            oAlternativeBody.Append("\r\n");

            oAlternativeBody.Append("Content-Type: text/plain; charset=\"utf-8\"\r\n");
            oAlternativeBody.Append("Content-Transfer-Encoding: base64\r\n\r\n");
            oAlternativeBody.Append(System.Text.Encoding.UTF8.GetString(tbody, 0, tbody.Length));
            oAlternativeBody.Append("\r\n");

            oAlternativeBody.Append("--");
            oAlternativeBody.Append(sBoundary);
            oAlternativeBody.Append("\r\n");

            oAlternativeBody.Append("Content-Type: text/html; charset=\"utf-8\"\r\n");
            oAlternativeBody.Append("Content-Transfer-Encoding: base64\r\n\r\n");
            oAlternativeBody.Append(System.Text.Encoding.UTF8.GetString(stbody, 0, stbody.Length));
            oAlternativeBody.Append("\r\n");

            // The trailing "--" marks the closing delimiter that ends the alternative part.
            oAlternativeBody.Append("--");
            oAlternativeBody.Append(sBoundary);
            oAlternativeBody.Append("--\r\n");

            int count;

            oRelatedBody = new StringBuilder();

            // The related wrapper holds the whole alternative block as its first part, then one
            // part per embedded image taken from ToBase64EncodedContent. Attachments that are not
            // embedded images are passed over here.
            if (bRelated)
            {
                oBoundaryGuid = Guid.NewGuid();
                sBoundary = oBoundaryGuid.ToString();

                oRelatedBody.Append("Content-Type: multipart/related;\r\n\tboundary=\"");
                oRelatedBody.Append(sBoundary);
                oRelatedBody.Append("\"\r\n\r\n");

                oRelatedBody.Append("--");
                oRelatedBody.Append(sBoundary);
                oRelatedBody.Append("\r\n");

                oRelatedBody.Append(oAlternativeBody);


                Attachment oEmbeddedAttachment;
                count = oAttachments.Count;
                int i;
                i = 0;
                while (i < count)
                {
                    oEmbeddedAttachment = oAttachments[i] as Attachment;
                    if (oEmbeddedAttachment.IsEmbeddedImage == false)
                    {
                        i++;
                        continue;
                    }

                    oRelatedBody.Append("--");
                    oRelatedBody.Append(sBoundary);
                    oRelatedBody.Append("\r\n");
                    oRelatedBody.Append(oEmbeddedAttachment.ToBase64EncodedContent());
                    oRelatedBody.Append("\r\n");
                    i++;
                }

                oRelatedBody.Append("--");
                oRelatedBody.Append(sBoundary);
                oRelatedBody.Append("--\r\n");

            }
            else
            {
                // With no embedded images, the same alternative builder instance is used directly
                // as the next level's content.
                oRelatedBody = oAlternativeBody;
            }

            StringBuilder s = new StringBuilder();

            // The mixed wrapper puts the related or alternative block first, then each attachment
            // that is not an embedded image.
            if (bMixed)
            {
                oBoundaryGuid = Guid.NewGuid();
                sBoundary = oBoundaryGuid.ToString();

                s.Append("Content-Type: multipart/mixed;\r\n\tboundary=\"");
                s.Append(sBoundary);
                s.Append("\"\r\n\r\n");

                s.Append("--");
                s.Append(sBoundary);
                s.Append("\r\n");

                s.Append(oRelatedBody);

                count = oAttachments.Count;
                int iAttachment;
                iAttachment = 0;
                while (iAttachment < count)
                {
                    oAttachment = oAttachments[iAttachment] as Attachment;
                    if (oAttachment.IsEmbeddedImage)
                    {
                        iAttachment++;
                        continue;
                    }

                    // Every type except application/ms-tnef (case-insensitive) uses
                    // ToBase64EncodedContent. TNEF content instead goes through zrvhekfm(Content,
                    // true, true), and the returned bytes are read as UTF-8 text.
                    if (string.Compare(oAttachment.ContentType, "application/ms-tnef", true) != 0)
                    {
                        s.Append("--");
                        s.Append(sBoundary);
                        s.Append("\r\n");

                        s.Append(oAttachment.ToBase64EncodedContent());
                        s.Append("\r\n");
                    }
                    else
                    {
                        // get TNEF encoded stream           
                        byte[] data;
                        data = zrvhekfm(oAttachment.Content, true, true);

                        s.Append("--");
                        s.Append(sBoundary);
                        s.Append("\r\n");

                        s.Append(System.Text.Encoding.UTF8.GetString(data, 0, data.Length));
                        s.Append("\r\n");
                    }
                    iAttachment++;
                }

                s.Append("--");
                s.Append(sBoundary);
                s.Append("--\r\n");
            }
            else
            {
                // With no regular attachments, the outermost part is the related or alternative
                // block unchanged.
                s = oRelatedBody;
            }

            // The outermost part begins with its own Content-Type line, so that line joins the
            // message headers. The blank line written after it separates the headers from the
            // body.
            oHeader.Append(s);

            return System.Text.Encoding.UTF8.GetBytes(oHeader.ToString());
        }



        /// <summary>
        /// Returns one vCard body part; ".vcf" is appended to fname. Because fileName always holds
        /// at least ".vcf", the Content-Disposition block is written on every call, but a name
        /// parameter is added to Content-Type only when fname is not empty.
        /// </summary>
        private string BuildVCardPart(string body, string fname)
        {
            string fileName;
            byte[] tbody;

            StringBuilder part = new StringBuilder();


            fileName = string.Format("{0}.vcf", fname);

            if (fname.Length > 0)
            {
                // The file name passes through zwvtxlfk.znmnpyne before it is quoted, both here
                // and in the filename parameter.
                part.Append(string.Format("Content-Type: text/vcard; charset=\"utf-8\";\r\n\tname=\"{0}\"\r\n", zwvtxlfk.znmnpyne(fileName, "utf-8", HeaderEncodingType.EncodingAuto)));
            }
            else
            {
                part.Append("Content-Type: text/vcard; charset=\"utf-8\"\r\n");
            }

            if (fileName.Length > 0)
            {
                part.Append("Content-Disposition: attachment;\r\n\t");
                part.Append(string.Format("filename=\"{0}\"\r\n", zwvtxlfk.znmnpyne(fileName, "utf-8", HeaderEncodingType.EncodingAuto)));
            }

            part.Append("Content-Transfer-Encoding: base64\r\n\r\n");

            // The body is UTF-8 encoded, passed through zwvtxlfk.znmnpyng like the message bodies,
            // and read back as ASCII under a base64 header.
            tbody = System.Text.Encoding.UTF8.GetBytes(body);
            tbody = zwvtxlfk.znmnpyng(tbody, zwvtxlfk.zqaefebb, "\r\n");

            part.Append(System.Text.Encoding.ASCII.GetString(tbody, 0, tbody.Length));
            part.Append("\r\n");

            return part.ToString();
        }



        /// <summary>
        /// Returns one iCalendar body part. The method argument is written into Content-Type
        /// exactly as given, and ".ics" is appended only when fname is not empty.
        /// </summary>
        private string BuildCalendarPart(string body, string fname, string method, bool asAttachment)
        {
            string fileName;
            byte[] tbody;

            StringBuilder part = new StringBuilder();


            fileName = fname;
            if (fname.Length > 0)
            {
                fileName = string.Format("{0}.ics", fname);
            }

            part.Append("Content-Type: text/calendar; charset=\"utf-8\"");

            part.Append("; method=");

            part.Append(method);

            part.Append("\r\n");

            // Content-Disposition with a filename is written only when a name exists and
            // asAttachment is true. Otherwise the part carries just its type and transfer-encoding
            // headers.
            if ((fname.Length > 0) && asAttachment)
            {
                part.Append("Content-Disposition: attachment;\r\n\t");
                part.Append(string.Format("filename=\"{0}\"\r\n", zwvtxlfk.znmnpyne(fileName, "utf-8", HeaderEncodingType.EncodingAuto)));
            }

            part.Append("Content-Transfer-Encoding: base64\r\n\r\n");

            // The body is handled the same way as in BuildVCardPart: UTF-8 bytes through
            // zwvtxlfk.znmnpyng, read back as ASCII, then closed with a CRLF.
            tbody = System.Text.Encoding.UTF8.GetBytes(body);
            tbody = zwvtxlfk.znmnpyng(tbody, zwvtxlfk.zqaefebb, "\r\n");

            part.Append(System.Text.Encoding.ASCII.GetString(tbody, 0, tbody.Length));
            part.Append("\r\n");


            return part.ToString();

        }
    }
}
