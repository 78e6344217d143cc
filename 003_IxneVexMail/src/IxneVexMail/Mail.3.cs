/*
 * Parses a MIME body into a tree of part nodes, and gathers address headers into an address
 * collection. ParsePart reads the Content-Type of a region. If the type is not multipart or has no
 * boundary, it returns a root with one leaf child. Otherwise it walks the lines, splits them at
 * "--boundary" delimiter lines, recurses into nested multipart parts and adds other parts as
 * children. ParseAddresses joins every header with a matching key, splits the result on commas and
 * semicolons outside double quotes, and passes each name through zwvtxlfk.znmnpymv. Both methods
 * share instance state: ParsePart reads zlqnpbfa, zlqnpbei and zlqnpbez and sets zlqnpbev, while
 * ParseAddresses reads the header list zlqnpbeo.
 */
using System;
using System.Text;
using System.Security.Cryptography.X509Certificates;
using System.Reflection;

[assembly: AssemblyVersion("5.3.5.8")]
namespace IxneVexMail
{
    /// <summary>
    /// Mail class encapsulates standard Internet electronic mail message with MIME encoding.
    /// </summary>
    public sealed partial class Mail
    {
        private zwvtxled ParsePart(zwvtxlcl source, ref int level)
        {
            zwvtxled root = new zwvtxled();
            zwvtxlcl start = source.zcfxumum();
            string contentType = "";
            string value = "";
            int offset = 0;
            int length = 0;

            zwvtxlcl cursor = start.zcfxumum();
            // Each Content-Type match replaces the previous one, so the last match wins; the loop
            // also stops early when the byte right after a match is CR or LF.
            while (zwvtxlfk.znmnpynm(cursor, "Content-Type", ref value, ref offset, ref length) == true)
            {
                cursor += length;
                contentType = value;
                if (cursor.zoqrimnj == 0x0d || cursor.zoqrimnj == 0x0a)
                    break;
            }

            string boundary = "";
            zwvtxlfk.znmnpynl(contentType, "boundary", ref boundary);
            // The type test is a case-insensitive prefix compare, so "Multipart/Mixed" counts as
            // multipart. A non-multipart type, or a multipart type with an empty boundary, makes
            // the whole region one child, and the root keeps no headers of its own.
            if (String.Compare(contentType, 0, "multipart", 0, "multipart".Length, true) != 0
                || boundary.Length == 0)
            {
                zwvtxled single = new zwvtxled();
                single.zwgtryky = zrvhekfq(start.zoqrimnd, start.zoqrimni, zlqnpbfa);
                single.zwgtrylb = start.zoqrimni;
                single.zwgtrylc = start.zoqrimnl;
                root.ziofkacu.zglgeasi(single);
                return root;
            }
            if (String.Compare(contentType, 0, "multipart/alternative", 0,
                "multipart/alternative".Length, true) == 0)
            {
                // The flag is only ever set here, never cleared, so it stays true once any level,
                // nested or not, is multipart/alternative.
                zlqnpbev = true;
            }

            root.zwgtryky = zrvhekfr(start.zoqrimnd, start.zoqrimni);
            root.zwgtrylb = start.zoqrimni;

            root.ziofkacs = boundary;
            // Because level is passed by ref into the recursive calls, it ends up counting every
            // multipart level entered across the whole tree.
            level++;
            // The delimiter is "--" plus the boundary, capped at 1024 characters; for example,
            // boundary "abc" gives "--abc", of length 5.
            boundary = boundary.Insert(0, "--");
            int maxBoundary = 1024;
            if (boundary.Length > maxBoundary)
            {
                boundary = boundary.Substring(0, maxBoundary);
            }

            bool foundBoundary = false;

            zwvtxlcl partStart = null;
            zwvtxlcl line = start.zcfxumum();

            while ((line = line.zcfxumut()) != null)
            {
                if (zwvtxlcl.zcfxumvf(line, boundary, boundary.Length) == 0)
                {
                    byte next = (line.zcfxumum() + (boundary.Length)).zoqrimnj;
                    // The byte after the delimiter must be a space, tab, CR, LF or '-'. This keeps
                    // a line such as "--abcd" from matching boundary "abc" while still accepting
                    // "--abc--".
                    if (next == ' '
                        || next == 0x09
                        || next == 0x0d
                        || next == 0x0a
                        || next == '-')
                    {
                        foundBoundary = true;

                        // The first delimiter only marks where the first part starts, so any
                        // preamble text before it is dropped.
                        if (partStart == null)
                        {
                            partStart = line.zcfxumum();
                            continue;
                        }

                        // contentType is reused to hold the Content-Type of the part that has just
                        // ended, which decides whether to recurse into it.
                        zwvtxlfk.znmnpynm(partStart, "Content-Type",
                                    ref contentType, ref offset, ref length);

                        if (String.Compare(contentType, 0, "multipart", 0,
                            "multipart".Length, true) == 0)
                        {
                            zwvtxled child = ParsePart(partStart.zcfxumum(), ref level);
                            root.ziofkacu.zglgeasi(child);
                            int childEnd = 0;
                            // zrvhekfz fills childEnd from the child. When that value lies past
                            // the current line, the cursor moves forward by the difference, skips
                            // CR and LF bytes, and then steps once more through zcfxumut when a
                            // following line exists.
                            zrvhekfz(child, ref childEnd);
                            if (childEnd > line.zoqrimni)
                            {
                                line = line.zcfxumul(childEnd - line.zoqrimni);
                                for (; line.zcfxumuj() == 0x0d || line.zcfxumuj() == 0x0a; line++) ;
                                zwvtxlcl following = line.zcfxumut();
                                if (following != null)
                                {
                                    line = following;
                                }
                            }
                        }
                        else
                        {
                            zwvtxled part = new zwvtxled();
                            part.zwgtrylb = partStart.zoqrimni;
                            part.zwgtrylc = partStart.zoqrimnl;

                            // The part length is the distance from the part's start to the
                            // delimiter line that closes it.
                            if (line != null)
                                part.zwgtrylc = line - partStart;

                            part.zwgtryky = zrvhekfq(partStart.zoqrimnd, partStart.zoqrimni, zlqnpbfa);

                            // A part without headers is kept only if its content from zqhwoacd
                            // still has characters after CR, LF, space and tab are trimmed.
                            if (part.zwgtryky.Count == 0)
                            {
                                if (part.zqhwoacd(zlqnpbei, zlqnpbez, false).Trim("\r\n \t".ToCharArray()).Length > 0)
                                    root.ziofkacu.zglgeasi(part);
                            }
                            else
                                root.ziofkacu.zglgeasi(part);
                        }

                        partStart = null;

                        // When zoqrimng is set on the line, scanning stops, even if no closing
                        // delimiter has been seen.
                        if (line.zoqrimng)
                        {
                            break;
                        }

                        // The same delimiter line also opens the next part, unless "--" follows
                        // the delimiter; that closing form ends the loop.
                        if (zwvtxlcl.zcfxumvf(line, boundary, boundary.Length) == 0)
                        {
                            if (zwvtxlcl.zcfxumvd(line.zcfxumum() + boundary.Length,
                                "--", 2) == 0)
                            {
                                break;
                            }

                            partStart = line.zcfxumum();
                        }
                    }
                }
            }

            // A part still open here means the body ended without a closing delimiter. That last
            // part is still added, and the code recurses into it when its Content-Type starts with
            // "multipart".
            if (partStart != null)
            {
                zwvtxlfk.znmnpynm(partStart, "Content-Type",
                    ref contentType, ref offset, ref length);

                zwvtxled last = new zwvtxled();
                last.zwgtrylb = partStart.zoqrimni;
                last.zwgtrylc = partStart.zoqrimnl;
                last.zwgtryky = zrvhekfr(partStart.zoqrimnd, partStart.zoqrimni);

                if (String.Compare("multipart", 0, last.zwgtryky.GetValueOfKey("Content-Type"), 0,
                    "multipart".Length, true) == 0)
                {
                    zwvtxled nested = ParsePart(partStart.zcfxumum(), ref level);
                    root.ziofkacu.zglgeasi(nested);
                }
                else
                {
                    root.ziofkacu.zglgeasi(last);
                }
            }
            else
            {
                // When no delimiter line was found at all, the region becomes one child. It copies
                // the root's ziofkact headers, with Content-Type forced to text/plain.
                if (!foundBoundary)
                {
                    zwvtxled plain = new zwvtxled();

                    plain.zwgtryky = root.ziofkact.Copy();
                    plain.zwgtryky.ReplaceHeader("Content-Type", "text/plain");
                    plain.zwgtrylb = root.zwgtrylb;
                    plain.zwgtrylc = start.zoqrimnl;
                    root.ziofkacu.zglgeasi(plain);
                }
            }
            return root;
        }
        private void ParseAddresses(string headerKey, ref AddressCollection addresses,
                    string charset)
        {
            // The collection is cleared first, so it holds only the addresses from this call's
            // header key.
            addresses.Clear();

            int count = zlqnpbeo.Count;
            int index = 0;
            System.Text.StringBuilder buffer = new System.Text.StringBuilder();

            // Each header whose key matches case-insensitively is trimmed and followed by a comma.
            // For example, values "a@x" and "b@y;" join into "a@x,b@y,".
            for (index = 0; index < count; index++)
            {
                HeaderItem header = zlqnpbeo[index];
                if (0 != String.Compare(header.HeaderKey, headerKey, true))
                    continue;
                buffer.Append(header.HeaderValue.Trim("\r\n \t,;".ToCharArray()));
                buffer.Append(",");
            }

            int begin = 0;

            string item = "";

            int pos = 0;
            Boolean inQuote = false;
            string text = buffer.ToString();
            while (true)
            {
                string separators = ",;\"";

                char[] separatorChars = separators.ToCharArray();

                pos = text.IndexOfAny(separatorChars, pos);

                // With no separator left, the text after begin becomes the final item, with
                // separators and whitespace trimmed from both ends.
                if (pos == -1)
                {
                    item = text.Substring(begin);
                    item = item.Trim(",; \t\r\n".ToCharArray());
                    if (item.Length > 0)
                    {
                        MailAddress lastAddress = new MailAddress(item);
                        if (item.Length > 0)
                            addresses.Add(lastAddress);
                    }
                    break;
                }

                char current = text[pos];
                // Each double quote flips inQuote, so a comma or semicolon inside a quoted display
                // name does not split the address.
                if (current == 0x22)
                    inQuote = !inQuote;

                if (inQuote == false
                    && current != 0x22)
                {
                    item = text.Substring(begin, pos - begin).TrimStart("\r\n\t ".ToCharArray());
                    // An item that starts with "=?", has no "?=" yet, and has a "?=" later in the
                    // text is not split here. The separator is skipped, so the encoded word stays
                    // in one item.
                    if (String.Compare(item, 0, "=?", 0, "=?".Length, true) == 0)
                    {
                        if (item.IndexOf("?=") == -1)
                        {
                            // should not decode encoded value in the middle of header
                            int nIndexOfEncoded = text.IndexOf("?=", pos);
                            if (nIndexOfEncoded != -1)
                            {
                                pos++;
                                continue;
                            }
                        }
                    }

                    item = item.Trim();
                    if (item.Length > 0)
                    {
                        MailAddress address = new MailAddress(item);
                        if (item.Length > 0)
                            addresses.Add(address);
                    }

                    // begin moves past the separator, so the next item starts right after it.
                    pos++;
                    begin = pos;
                }
                else
                    pos++;
            }

            string decodedName = "";
            string originalName = "";
            count = addresses.Count;

            // Each name is replaced with the result of znmnpymv for the given charset; decodedName
            // and originalName are only scratch outputs here.
            for (int n = 0; n < count; n++)
            {
                MailAddress entry = addresses[n];

                entry.Name = zwvtxlfk.znmnpymv(entry.Name, charset,
                    ref decodedName, ref originalName);
            }
        }
    }
}
