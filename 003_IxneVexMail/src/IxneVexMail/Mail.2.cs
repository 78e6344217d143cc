/*
 * Parses a raw MIME message held in the byte buffer zlqnpbei into headers, body text and
 * attachments. zrvhekfu decodes the top-level headers: charset, Subject, From and the To, Cc and
 * Bcc lists. zrvhekft runs the full parse once. It builds the part tree with zrvhekga, then lets
 * zrvhekfy and zrvhekfw pick out the plain and HTML bodies and remove those parts from the tree.
 * zrvhekfv then flattens what is left into Attachment objects. The flags zlqnpbel and zlqnpbem
 * stop the header and body passes from running twice. zlqnpbfg and zlqnpbfh record which body
 * kinds were found.
 */
using System;
using System.Text;

namespace IxneVexMail
{
    public sealed partial class Mail
    {
        private void zrvhekft(Exception error, object state)
        {
            int offset = 0;
            string contentType;
            zwvtxlee parts;
            int count;
            zwvtxled part;
            Attachment attachment;

            // Headers are parsed first so that zlqnpbez holds the message charset before any body
            // part is decoded. The call does nothing if zlqnpbel is already set.
            zrvhekfu(null, null, null, true);
            // zlqnpbem guards against a second body parse; it is only set further down, once the
            // earlier steps are done.
            if (zlqnpbem)
            {
                return;
            }

            if (!zlqnpbek && zlqnpbej.Length > 0)
            {
                zlqnpbel = false;
                // Load replaces the message data, so zlqnpbel is cleared just before it to force
                // zrvhekfu to parse the new buffer's headers again.
                Load(zlqnpbej, false);
                zrvhekfu(null, null, null, true);
            }

            // When there is no MIME-Version header, or zlqnpben is set, zrvhekfb gets a chance to
            // act on the message. If it reports true, the headers are parsed again.
            if (zlqnpbeo.GetValueOfKey("MIME-Version").Trim().Length == 0 || zlqnpben)
            {
                if (zrvhekfb(null, false))
                {
                    zlqnpbel = false;
                    zrvhekfu(null, null, null, true);
                }
            }

            zlqnpbem = true;

            offset = 0;
            zlqnpbev = false;
            // zlqnpbfc temporarily holds the full part tree. zrvhekfy and zrvhekfw remove the body
            // parts from it, and zrvhekfv then flattens what is left.
            zlqnpbfc = zrvhekga((zwvtxlcl)zlqnpbei, ref offset).zwgtrykz;
            zlqnpbfg = false;
            zlqnpbfh = false;
            // -1 means the first part's start offset has not been recorded yet; zrvhekfy fills it
            // in on its first call.
            zlqnpbey = -1;
            contentType = Headers.RGetValueOfKey("Content-Type").TrimStart();
            zrvhekfy(zlqnpbfc, contentType);
            parts = new zwvtxlee();
            zrvhekfv(parts, zlqnpbfc);
            count = parts.Count;

            // Each leaf gets an Attachment that shares the whole message buffer and refers to its
            // own slice by start offset and length, with index giving its position in the
            // flattened list.
            for (int index = 0; index < count; index++)
            {
                part = parts[index] as zwvtxled;
                attachment = new Attachment();
                attachment.m_data = zlqnpbei;
                attachment.m_headerCollection = part.zwgtryky;
                attachment.m_startIndex = part.zwgtrylb;
                attachment.m_len = part.zwgtrylc;
                attachment.m_index = index;
                // A part that declares no charset falls back to the charset that was current for
                // the message when the bodies were decoded.
                if (attachment.Charset.Length == 0)
                {
                    attachment.zajcqiep = zlqnpbez;
                }
                zlqnpbex.Add(attachment);
            }

            if (!zlqnpbfh && !zlqnpbfg)
            {
                // Reached only when neither body kind was found and the top-level type is not
                // multipart; such a single-part message goes to zrvhekfs instead.
                if (string.Compare(contentType, 0, "multipart/", 0, "multipart/".Length, true) != 0)
                {
                    zrvhekfs();
                }
            }

            // The two flags map onto the four formats. For example, a message with only a
            // text/plain part gives zlqnpbfg true and zlqnpbfh false, which yields TextBodyOnly.
            if (zlqnpbfg && zlqnpbfh)
            {
                zlqnpbfj = BodyTextFormat.TextAndHtmlBody;
            }
            else if (zlqnpbfg && !zlqnpbfh)
            {
                zlqnpbfj = BodyTextFormat.TextBodyOnly;
            }
            else if (!zlqnpbfg && zlqnpbfh)
            {
                zlqnpbfj = BodyTextFormat.HtmlBodyOnly;
            }
            else
            {
                zlqnpbfj = BodyTextFormat.NoBodyText;
            }

            // When only one body form exists, the other is derived from it through zwvtxldo, so
            // both zlqnpbfe and zlqnpbff are non-empty whenever either one is.
            if (zlqnpbfe.Length == 0 && zlqnpbff.Length != 0)
            {
                zlqnpbfe = zwvtxldo.zncljfqv(zlqnpbff, true);
            }
            else if (zlqnpbff.Length == 0 && zlqnpbfe.Length != 0)
            {
                zlqnpbff = zwvtxldo.zncljfqw(zlqnpbfe);
            }

            // From here on zlqnpbfc holds the flat leaf list instead of the tree.
            zlqnpbfc = parts;

            // With no charset taken from the headers, body decoding may have changed zlqnpbez. If
            // it now differs from zlqnpbfb and is not a UTF-16 or "unicode" name, the headers are
            // parsed again with it. resetBody is false so the body text just decoded is kept.
            if (zlqnpbfa.Length == 0)
            {
                if (string.Compare(zlqnpbfb, zlqnpbez) != 0)
                {
                    if (string.Compare(zlqnpbez, "utf-16") != 0 && string.Compare(zlqnpbez, 0, "unicode", 0, "unicode".Length, true) != 0)
                    {
                        zlqnpbel = false;
                        zrvhekfu(null, null, null, false);
                    }
                }
            }
        }

        private void zrvhekfu(Exception error, Exception innerError, Exception lastError, bool resetBody)
        {
            int start, length;
            string charset, headerEncoding, headerCharset, subject;

            // Returns at once if the headers are already parsed; callers clear zlqnpbel to force a
            // fresh pass.
            if (zlqnpbel)
            {
                return;
            }

            zlqnpbel = true;
            // zlqnpbfa ends up holding a charset only when the Content-Type or an encoded header
            // word names one; an empty value means none was found.
            zlqnpbfa = "";
            zlqnpbes.Clear();
            zlqnpbet.Clear();
            zlqnpbeu.Clear();
            // The body strings are cleared only on request, so the header re-parse at the end of
            // zrvhekft keeps the decoded bodies.
            if (resetBody)
            {
                zlqnpbfe = "";
                zlqnpbff = "";
            }
            int offset = 0;
            // Skips a leading UTF-8 byte order mark (EF BB BF). The buffer must be longer than
            // three bytes, so a buffer of exactly those three bytes is not skipped.
            if (zlqnpbei.Length > 3 && zlqnpbei[0] == 0xEF && zlqnpbei[1] == 0xBB && zlqnpbei[2] == 0xBF)
            {
                offset += 3;
            }

            string contentType = "";
            start = 0;
            length = 0;
            zwvtxlfk.znmnpynm((zwvtxlcl)zlqnpbei, "Content-Type", ref contentType, ref start, ref length);
            charset = "";
            zwvtxlfk.znmnpynl((zwvtxlcl)contentType, "charset", ref charset);

            if (charset.Length > 0)
            {
                // UTF-7 is never adopted as the message charset. Any other name is kept only if
                // Encoding.GetEncoding accepts it; an unknown name throws and the catch leaves
                // zlqnpbez as it was.
                if (string.Compare(charset, "utf-7", true) != 0)
                {
                    try
                    {
                        Encoding.GetEncoding(charset);
                        zlqnpbez = charset;
                        zlqnpbfa = zlqnpbez;
                    }
                    catch
                    {
                    }
                }
            }
            // parse headers
            zlqnpbeo = zrvhekfq(zlqnpbei, offset, zlqnpbez);

            string rawSubject = zlqnpbeo.GetValueOfKey("Subject");
            headerEncoding = "";
            headerCharset = "";
            // The subject is decoded with the current charset. Through the ref arguments, znmnpymv
            // reports the encoding and charset named inside the header, if any.
            subject = zwvtxlfk.znmnpymv(zwvtxlcl.zcfxumug(rawSubject, zlqnpbez), zlqnpbez, ref headerEncoding, ref headerCharset);
            // Trailing NUL characters left over from decoding are removed from the subject.
            subject = subject.TrimEnd("\0".ToCharArray());
            if (!zlqnpbfo)
            {
                // When zlqnpbfo is false, the result of znmnpymq on a fixed string is appended to
                // the subject.
                subject += zwvtxlfk.znmnpymq("IChUcmlhbCBWZXJzaW9uKQ==");
            }
            zlqnpbfd = subject;
            // A charset named inside the encoded Subject overrides the Content-Type charset for
            // the rest of the headers.
            if (headerCharset.Length > 0)
            {
                zlqnpbez = headerCharset;
                zlqnpbfa = headerCharset;
            }
            zlqnpbeq = new MailAddress(zlqnpbeo.GetValueOfKey("From"));
            // headerCharset is reset so that only a charset found in the From name is seen below.
            // That charset fills zlqnpbfa only when nothing earlier set it.
            headerCharset = "";
            zlqnpbeq.Name = zwvtxlfk.znmnpymv((zwvtxlcl)zlqnpbeq.Name, zlqnpbez, ref headerEncoding, ref headerCharset);
            if (headerCharset.Length > 0)
            {
                if (zlqnpbfa.Length == 0)
                {
                    zlqnpbfa = headerCharset;
                }
            }
            zrvhekgb("To", ref zlqnpbes, zlqnpbez);
            zrvhekgb("Cc", ref zlqnpbet, zlqnpbez);
            zrvhekgb("Bcc", ref zlqnpbeu, zlqnpbez);

            // Any Content-Type mentioning "calendar", in any case, marks the message with the
            // appointment class string.
            if (contentType.ToLower().IndexOf("calendar") != -1)
            {
                zlqnpbew = "IPM.Appointment";
            }
        }

        /// <summary>
        /// Collects the leaves of the source tree into target in depth-first document order. A part
        /// with children contributes only its children. A childless part whose Content-Type begins
        /// with "multipart/" is dropped.
        /// </summary>
        private void zrvhekfv(zwvtxlee target, zwvtxlee source)
        {
            int count = source.Count;
            for (int index = 0; index < count; index++)
            {
                zwvtxled part = source[index] as zwvtxled;
                if (part.ziofkacu.Count > 0)
                {
                    zrvhekfv(target, part.ziofkacu);
                }
                else if (string.Compare(part.ziofkact.RGetValueOfKey("Content-Type").TrimStart(), 0, "multipart/", 0, "multipart/".Length, true) != 0)
                {
                    target.zglgeasi(part);
                }
            }
        }

        /// <summary>
        /// Scans sibling parts in order for the first HTML part and the first plain-text part,
        /// stores their decoded text, and then removes the parts it used from the list.
        /// </summary>
        private void zrvhekfw(zwvtxlee parts)
        {
            int count = parts.Count;
            Encoding.GetEncoding(zlqnpbez);
            bool textFound = false;
            int textIndex = -1;
            int htmlIndex = -1;

            for (int index = 0; index < count; index++)
            {
                zwvtxled part = parts[index] as zwvtxled;
                zwvtxlcl data = (zwvtxlcl)zlqnpbei;
                data += part.zwgtrylb;

                // zrvhekfx marks attachment-like parts, and those are skipped without ending the
                // scan.
                if (!zrvhekfx(data))
                {
                    // An HTML body found earlier, here or in another pass, ends the scan.
                    if (zlqnpbfh)
                        break;

                    string contentType = part.ziofkact.RGetValueOfKey("Content-Type").TrimStart();

                    // A multipart first part is searched on its own, and the search stops there.
                    // The container is removed from the list if the search left it empty.
                    if (index == 0)
                    {
                        if (string.Compare(contentType, 0, "multipart", 0, "multipart".Length, true) == 0)
                        {
                            zrvhekfw(part.ziofkacu);
                            if (part.ziofkacu.Count == 0)
                                parts.RemoveAt(index);
                            break;
                        }
                    }

                    string charset = "";
                    zwvtxlfk.znmnpynl((zwvtxlcl)contentType, "charset", ref charset);
                    // A missing or us-ascii charset is widened to the charset from the headers, if
                    // there is one. A valid result becomes zlqnpbez for this and later decoding.
                    if (charset.Length == 0 || string.Compare(charset, "us-ascii", true) == 0)
                    {
                        if (zlqnpbfa.Length > 0)
                            charset = zlqnpbfa;
                    }

                    if (charset.Length > 0)
                    {
                        try
                        {
                            Encoding.GetEncoding(charset);
                            zlqnpbez = charset;
                        }
                        catch
                        {
                        }
                    }

                    if (string.Compare(contentType, 0, "text/htm", 0, "text/htm".Length, true) == 0)
                    {
                        zlqnpbff = part.zqhwoacd(zlqnpbei, zlqnpbez, zlqnpbfi);
                        zlqnpbep = part.ziofkact.Copy();
                        htmlIndex = index;
                        zlqnpbfh = true;
                        break;
                    }

                    // Content types that start with a bare "htm" are also taken as HTML.
                    if (string.Compare(contentType, 0, "htm", 0, "htm".Length, true) == 0)
                    {
                        zlqnpbff = part.zqhwoacd(zlqnpbei, zlqnpbez, zlqnpbfi);
                        zlqnpbep = part.ziofkact.Copy();
                        htmlIndex = index;
                        zlqnpbfh = true;
                        break;
                    }

                    // Once a plain part is taken, the next non-attachment, non-HTML part ends the
                    // scan, so only one plain body is used.
                    if (textFound)
                        break;

                    if (string.Compare(contentType, 0, "text/plain", 0, "text/plain".Length, true) == 0)
                    {
                        zlqnpbfe = part.zqhwoacd(zlqnpbei, zlqnpbez, false);

                        zlqnpbep = part.ziofkact.Copy();
                        textFound = true;
                        textIndex = index;
                        zlqnpbfg = true;
                        continue;
                    }

                    if (string.Compare(contentType, "text", true) == 0)
                    {
                        zlqnpbfe = part.zqhwoacd(zlqnpbei, zlqnpbez, false);

                        zlqnpbep = part.ziofkact.Copy();
                        textFound = true;
                        textIndex = index;
                        zlqnpbfg = true;
                        continue;
                    }

                    // Any other named type ends the scan. A part with no Content-Type at all falls
                    // through and is treated as plain text.
                    if (contentType.Length != 0)
                        break;

                    zlqnpbfe = part.zqhwoacd(zlqnpbei, zlqnpbez, false);

                    zlqnpbep = part.ziofkact.Copy();
                    textFound = true;
                    textIndex = index;
                    zlqnpbfg = true;
                }
            }
            // Removing the text part first shifts every later index down by one. An HTML part can
            // only be found after the text part, because finding HTML ends the loop. For example,
            // text at 0 and HTML at 1 removes index 0 and then index 0 again.
            if (textIndex != -1)
            {
                parts.RemoveAt(textIndex);
                if (htmlIndex != -1)
                    parts.RemoveAt(htmlIndex - 1);
            }
            else if (htmlIndex != -1)
                parts.RemoveAt(htmlIndex);
        }

        /// <summary>
        /// Returns true when the part headers at this buffer position mark an attachment. That is
        /// the case for a Content-Disposition starting with "attachment", a Content-Type carrying a
        /// name parameter, or a Content-ID or Content-Location on a part that is not exactly
        /// text/plain, text/html or multipart.
        /// </summary>
        private bool zrvhekfx(zwvtxlcl part)
        {
            int start, length;
            string disposition;
            string headerValue = "";

            start = 0;
            length = 0;
            disposition = "";
            if (zwvtxlfk.znmnpynm(part, "Content-Disposition", ref headerValue, ref start, ref length))
            {
                if (string.Compare(headerValue, 0, "attachment", 0, "attachment".Length, true) == 0)
                {
                    return true;
                }
            }
            zwvtxlfk.znmnpynk((zwvtxlcl)headerValue, ref disposition);

            string contentType = "";
            if (zwvtxlfk.znmnpynm(part, "Content-Type", ref headerValue, ref start, ref length))
            {
                zwvtxlfk.znmnpynk((zwvtxlcl)headerValue, ref contentType);
                // A name parameter marks the part as an attachment even for text types.
                if (zwvtxlfk.znmnpynl((zwvtxlcl)headerValue, "name", ref headerValue))
                {
                    return true;
                }
                if (string.Compare(contentType, 0, "multipart", 0, "multipart".Length, true) == 0)
                {
                    return false;
                }
            }
            if (string.Compare(contentType, "text/plain", true) == 0)
            {
                return false;
            }
            if (string.Compare(contentType, "text/html", true) == 0)
            {
                return false;
            }
            if (zwvtxlfk.znmnpynm(part, "Content-ID", ref headerValue, ref start, ref length))
            {
                return true;
            }
            if (zwvtxlfk.znmnpynm(part, "Content-Location", ref headerValue, ref start, ref length))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Finds the first non-attachment part among parts and takes the message body from it. It
        /// recurses into multipart containers, and for a plain-text body it also searches later
        /// multipart siblings for an HTML alternative. Under multipart/mixed, an attachment that
        /// comes before any body part ends the search with no body chosen.
        /// </summary>
        private void zrvhekfy(zwvtxlee parts, string parentType)
        {
            if (parts.Count == 0)
            {
                if (zlqnpbey == -1)
                {
                    zlqnpbey = 0;
                }
                return;
            }

            zwvtxled first = parts[0] as zwvtxled;
            // Only the first call, made on the top-level list, records its first part's start
            // offset. Later recursive calls leave it unchanged.
            if (zlqnpbey == -1)
            {
                zlqnpbey = first.zwgtrylb;
            }

            zwvtxled body = null;
            int bodyIndex = -1;
            string contentType;

            for (int index = 0; index < parts.Count; index++)
            {
                body = parts[index] as zwvtxled;
                zwvtxlcl data = (zwvtxlcl)zlqnpbei;
                data += body.zwgtrylb;
                bool isAttachment = zrvhekfx(data);
                if (isAttachment)
                {
                    if (string.Compare(parentType, 0, "multipart/mixed", 0, "multipart/mixed".Length, true) == 0)
                    {
                        break;
                    }
                }
                if (!isAttachment)
                {
                    bodyIndex = index;
                    break;
                }
            }

            // find no body part
            if (bodyIndex == -1)
            {
                return;
            }

            body = parts[bodyIndex] as zwvtxled;
            contentType = body.ziofkact.GetValueOfKey("Content-Type").TrimStart();

            if (string.Compare(contentType, 0, "multipart", 0, "multipart".Length, true) == 0)
            {
                // The recursion passes the container's own type as the parent type. A container
                // left with no children afterwards is removed.
                zrvhekfy(body.ziofkacu, contentType);

                if (body.ziofkacu.Count == 0)
                {
                    parts.RemoveAt(bodyIndex);
                }
                return;
            }

            // Any earlier plain text is cleared, because this branch chooses the body afresh.
            zlqnpbfe = "";

            if (string.Compare(contentType, 0, "text/plain", 0, "text/plain".Length, true) == 0 || string.Compare(contentType, "text", true) == 0)
            {
                if (parts.Count > 1)
                {
                    // Later siblings are examined until an HTML sibling appears or the parent is
                    // multipart/mixed. Only multipart/alternative, related or mixed siblings are
                    // opened.
                    for (int next = 1 + bodyIndex; next < parts.Count; next++)
                    {
                        zwvtxled sibling = parts[next] as zwvtxled;
                        string siblingType = sibling.ziofkact.GetValueOfKey("Content-Type").TrimStart();

                        if (string.Compare(siblingType, 0, "text/htm", 0, "text/htm".Length, true) == 0)
                            break;

                        if (string.Compare(parentType, 0, "multipart/mixed", 0, "multipart/mixed".Length, true) == 0)
                            break;

                        if (string.Compare(siblingType, 0, "multipart/alternative", 0, "multipart/alternative".Length, true) != 0 && string.Compare(siblingType, 0, "multipart/related", 0, "multipart/related".Length, true) != 0 && string.Compare(siblingType, 0, "multipart/mixed", 0, "multipart/mixed".Length, true) != 0)
                            continue;

                        // The children are copied into a new collection so zrvhekfw can remove
                        // body parts from the copy. The copy is then stored back on the sibling.
                        zwvtxlee children = new zwvtxlee();
                        zwvtxlee source = sibling.ziofkacu;
                        for (int child = 0; child < source.Count; child++)
                        {
                            children.zglgeasi(source[child] as zwvtxled);
                        }
                        zrvhekfw(children);

                        if (zlqnpbfh && zlqnpbfg)
                        {
                            sibling.zwgtrykz = children;
                            return;
                        }
                        // HTML was found in the sibling group but no plain text was, so the
                        // current body part supplies the plain text and is removed from parts.
                        if (zlqnpbfh)
                        {
                            sibling.zwgtrykz = children;
                            zlqnpbfe = body.zqhwoacd(zlqnpbei, zlqnpbez, false);
                            zlqnpbfg = true;
                            parts.RemoveAt(bodyIndex);
                            return;
                        }
                        if (zlqnpbfg)
                        {
                            zlqnpbfe = body.zqhwoacd(zlqnpbei, zlqnpbez, false);
                            zlqnpbep = body.ziofkact.Copy();
                            zlqnpbfg = true;
                            parts.RemoveAt(bodyIndex);
                            return;
                        }
                        // zrvhekfw found neither body. If the group's first child is HTML anyway,
                        // for example one that zrvhekfx treated as an attachment because of a
                        // Content-ID, it is used as the HTML body alongside the current plain
                        // part.
                        if (!zlqnpbfg)
                        {
                            if (!zlqnpbfh && children.Count > 0)
                            {
                                zwvtxled html = children[0] as zwvtxled;
                                siblingType = html.ziofkact.GetValueOfKey("Content-Type").TrimStart();
                                if (string.Compare(siblingType, 0, "text/htm", 0, "text/htm".Length, true) == 0)
                                {
                                    zlqnpbfe = body.zqhwoacd(zlqnpbei, zlqnpbez, false);
                                    zlqnpbep = body.ziofkact.Copy();
                                    zlqnpbfg = true;
                                    parts.RemoveAt(bodyIndex);
                                    zlqnpbfh = true;
                                    zlqnpbff = html.zqhwoacd(zlqnpbei, zlqnpbez, zlqnpbfi);
                                    return;
                                }
                            }
                        }
                    }
                }
            }

            if (string.Compare(contentType, 0, "multipart", 0, "multipart".Length, true) == 0)
            {
                zrvhekfw(body.ziofkacu);
                if (body.ziofkacu.Count == 0)
                {
                    parts.RemoveAt(bodyIndex);
                }
            }
            else
            {
                // If no sibling provided a body, the plain body and any HTML body are chosen from
                // this level's parts by zrvhekfw.
                zrvhekfw(parts);
            }
        }

        /// <summary>
        /// Raises endIndex to the largest end offset, start plus length, found in part or any of
        /// its descendants; it never lowers it. For example, a part at 100 with length 50 and a
        /// child at 120 with length 40 leave endIndex at 160.
        /// </summary>
        private void zrvhekfz(zwvtxled part, ref int endIndex)
        {
            int end = part.zwgtrylb + part.zwgtrylc;
            if (endIndex < end)
            {
                endIndex = end;
            }
            int count = part.ziofkacu.Count;
            for (int index = 0; index < count; index++)
            {
                zwvtxled child = part.ziofkacu[index] as zwvtxled;
                zrvhekfz(child, ref endIndex);
            }
        }
    }
}
