/*
 * Parses a raw mail buffer into decoded headers, a plain-text body, an HTML body and a list of
 * attachments. zbsgonea drives the parse. zbsgoneb decodes the top-level headers and addresses and
 * settles the charset. zbsgoneh builds a part tree, and zbsgonef and zbsgoned walk it to pick the
 * body parts and take them out. zbsgonec then flattens what remains into Attachment objects. The
 * methods share fields: the raw bytes zkrmsaae, the charset zkrmsaav, the body strings zkrmsaba
 * and zkrmsabb, and the found-flags zkrmsabc and zkrmsabd, which must be cleared before zbsgonef
 * runs.
 */
using System;
using System.Text;

namespace IxneVexMail
{
    /// <summary>
    /// Mail class defines an entire mail message.
    /// The Content, From, To, Bcc, Cc and Subject properties are accessible from this class and the Headers property is used to access all header data. The Headers 
    /// property is used to gain access to header-specific data which IxneVexMail does not directly support.  In this way IxneVexMail remains neutral to 
    /// any header-specific or non-standard behaviors.
    /// </summary>
    public sealed partial class Mail
    {
        /// <summary>
        /// Runs the body and attachment parse once, since zkrmsaai marks it done and later calls
        /// stop at that check. Headers are parsed first because zbsgonef and zbsgoned decode with
        /// the charset that zbsgoneb settles in zkrmsaav.
        /// </summary>
        private void zbsgonea(Exception reserved, object state)
        {
            int rawIndex;
            string ctype;
            zwjmhpxy parts;
            int count;
            int i;
            zwjmhpxx part;
            Attachment attachment;

            zbsgoneb(null, null, null, true);
            if (zkrmsaai)
            {
                return;
            }
            // The message is reloaded from zkrmsaaf when zkrmsaag is false and zkrmsaaf holds
            // data. zkrmsaah is cleared first, because zbsgoneb returns at once while it is set
            // and would keep the old headers.
            if (!zkrmsaag && zkrmsaaf.Length > 0)
            {
                zkrmsaah = false;
                Load(zkrmsaaf, false);
                zbsgoneb(null, null, null, true);
            }
            // A missing MIME-Version header, or zkrmsaaj being set, lets zbsgondi work on the
            // data. The headers are parsed again only when it returns true.
            if (zkrmsaak.GetValueOfKey("MIME-Version").Trim().Length == 0 ||
                zkrmsaaj)
            {
                if (zbsgondi(null, false))
                {
                    zkrmsaah = false;
                    zbsgoneb(null, null, null, true);
                }
            }

            // The flags and zkrmsaau are reset before the tree walk. zbsgonef records the first
            // part offset only while zkrmsaau is -1, and it relies on both found-flags starting
            // false.
            zkrmsaai = true;
            rawIndex = 0;
            zkrmsaar = false;
            // The tree is built from offset 0 of the raw buffer.
            zkrmsaay = zbsgoneh((zwjmhpwf)zkrmsaae, ref rawIndex).zvilgqnq;
            zkrmsabc = false;
            zkrmsabd = false;
            zkrmsaau = -1;
            // zbsgonef uses the top-level type to decide whether an attachment at this level ends
            // the body search, which happens under multipart/mixed.
            ctype = Headers.RGetValueOfKey("Content-Type").TrimStart();
            zbsgonef(zkrmsaay, ctype);

            // The parts zbsgonef left in the tree are flattened in document order. Each becomes an
            // Attachment that shares the raw buffer and keeps its header collection, start offset,
            // length and position.
            parts = new zwjmhpxy();
            zbsgonec(parts, zkrmsaay);
            count = parts.Count;
            for (i = 0; i < count; i++)
            {
                part = parts[i] as zwjmhpxx;
                attachment = new Attachment();
                attachment.m_data = zkrmsaae;
                attachment.m_headerCollection = part.zvilgqnp;
                attachment.m_startIndex = part.zvilgqns;
                attachment.m_len = part.zvilgqnt;
                attachment.m_index = i;
                // A part without its own charset takes the message charset chosen above.
                if (attachment.Charset.Length == 0)
                {
                    attachment.zstsdtqz = zkrmsaav;
                }
                zkrmsaat.Add(attachment);
            }

            // When no body was found and the top-level type is not multipart, the message is
            // handed to zbsgondz.
            if (!zkrmsabd && !zkrmsabc)
            {
                if (string.Compare(ctype, 0, "multipart/", 0, "multipart/".Length, true) != 0)
                {
                    zbsgondz();
                }
            }

            // The format is computed before the fill-in below, so a body derived from the other
            // form does not count as found.
            if (zkrmsabc && zkrmsabd)
            {
                zkrmsabf = BodyTextFormat.TextAndHtmlBody;
            }
            else if (zkrmsabc && !zkrmsabd)
            {
                zkrmsabf = BodyTextFormat.TextBodyOnly;
            }
            else if (!zkrmsabc && zkrmsabd)
            {
                zkrmsabf = BodyTextFormat.HtmlBodyOnly;
            }
            else
            {
                zkrmsabf = BodyTextFormat.NoBodyText;
            }

            // When only one body form exists, the other is derived from it through the zwjmhpxi
            // helpers.
            if (zkrmsaba.Length == 0 && zkrmsabb.Length != 0)
            {
                zkrmsaba = zwjmhpxi.zrhuriih(zkrmsabb, true);
            }
            else if (zkrmsabb.Length == 0 && zkrmsaba.Length != 0)
            {
                zkrmsabb = zwjmhpxi.zrhuriii(zkrmsaba);
            }

            // From here on zkrmsaay holds the flat attachment list, not the part tree.
            zkrmsaay = parts;
            // This runs only if no charset was declared (zkrmsaaw empty), and zkrmsaav now differs
            // from zkrmsaax and is neither exactly utf-16 nor a name starting with unicode. In
            // that case the headers are decoded again with zkrmsaav, and resetBody false keeps the
            // bodies just found.
            if (zkrmsaaw.Length == 0 &&
                string.Compare(zkrmsaax, zkrmsaav) != 0 &&
                string.Compare(zkrmsaav, "utf-16") != 0 &&
                string.Compare(zkrmsaav, 0, "unicode", 0, "unicode".Length, true) != 0)
            {
                zkrmsaah = false;
                zbsgoneb(null, null, null, false);
            }
        }

        /// <summary>
        /// Decodes the top-level headers: charset, Subject, From, and the To, Cc and Bcc lists.
        /// zkrmsaah makes it a no-op until a caller clears it. Each run clears the declared charset
        /// and the address lists, and clears the bodies only when resetBody is true.
        /// </summary>
        private void zbsgoneb(Exception reserved1, Exception reserved2, Exception reserved3, bool resetBody)
        {
            int rawlen = 0;
            int cpos = 0;
            int cslen = 0;
            string ctype = "";
            string charSet;
            string rawSubject;
            string subject;
            string encoding = "";
            string detectedCharset = "";

            if (zkrmsaah)
            {
                return;
            }
            zkrmsaah = true;
            zkrmsaaw = "";
            zkrmsaao.Clear();
            zkrmsaap.Clear();
            zkrmsaaq.Clear();
            if (resetBody)
            {
                zkrmsaba = "";
                zkrmsabb = "";
            }
            if (zkrmsaae.Length > 3 && zkrmsaae[0] == 0xef && zkrmsaae[1] == 0xbb && zkrmsaae[2] == 0xbf)
            {
                rawlen += 3; // remove UTF BOM in head if with BOM.
            }

            // The Content-Type is read straight from the raw bytes. Its charset is kept only if
            // Encoding.GetEncoding accepts it and it is not utf-7. A failing lookup is swallowed,
            // so zkrmsaav keeps its earlier value.
            zwjmhpze.zbdyeckz((zwjmhpwf)zkrmsaae, "Content-Type",
                ref ctype, ref cpos, ref cslen);
            charSet = "";
            zwjmhpze.zbdyecky((zwjmhpwf)ctype, "charset",
                ref charSet);
            if (charSet.Length > 0 && string.Compare(charSet, "utf-7", true) != 0)
            {
                try
                {
                    Encoding.GetEncoding(charSet);
                    zkrmsaav = charSet;
                    zkrmsaaw = zkrmsaav;
                }
                catch
                {
                }
            }

            // The header collection is built from the bytes after any BOM, decoded with the
            // charset chosen so far.
            zkrmsaak = zbsgondx(zkrmsaae, rawlen, zkrmsaav);

            rawSubject = zkrmsaak.GetValueOfKey("Subject");
            // A charset detected while decoding the Subject overrides the Content-Type charset and
            // also becomes the declared charset.
            subject = zwjmhpze.zbdyecki(zwjmhpwf.zyeuxokq(rawSubject, zkrmsaav), zkrmsaav,
                ref encoding, ref detectedCharset);
            subject = subject.TrimEnd("\0".ToCharArray());
            if (!zkrmsabk)
            {
                subject += zwjmhpze.zbdyeckd("IChUcmlhbCBWZXJzaW9uKQ==");
            }
            zkrmsaaz = subject;
            if (detectedCharset.Length > 0)
            {
                zkrmsaav = detectedCharset;
                zkrmsaaw = detectedCharset;
            }

            zkrmsaam = new MailAddress(zkrmsaak.GetValueOfKey("From"));
            // detectedCharset is reset because it is passed by ref and would still hold the
            // Subject's value. A charset found in the From name only fills zkrmsaaw when nothing
            // was declared, and it never changes zkrmsaav.
            detectedCharset = "";
            zkrmsaam.Name = zwjmhpze.zbdyecki((zwjmhpwf)zkrmsaam.Name, zkrmsaav,
                ref encoding, ref detectedCharset);
            if (detectedCharset.Length > 0 && zkrmsaaw.Length == 0)
            {
                zkrmsaaw = detectedCharset;
            }

            // The lists were cleared above, so a second run does not duplicate recipients.
            zbsgonei("To", ref zkrmsaao, zkrmsaav);
            zbsgonei("Cc", ref zkrmsaap, zkrmsaav);
            zbsgonei("Bcc", ref zkrmsaaq, zkrmsaav);
            // The check is case-insensitive, so any Content-Type containing calendar marks the
            // message as an appointment.
            if (ctype.ToLower().IndexOf("calendar") != -1)
            {
                zkrmsaas = "IPM.Appointment";
            }
        }

        /// <summary>
        /// Works depth first. A part with children is replaced by its children, a childless
        /// multipart container is dropped, and every other part is appended, which keeps document
        /// order.
        /// </summary>
        private void zbsgonec(zwjmhpxy target, zwjmhpxy source)
        {
            int max;
            int cpos;
            zwjmhpxx topelem;

            max = source.Count;
            for (cpos = 0; cpos < max; cpos++)
            {
                topelem = source[cpos] as zwjmhpxx;

                if (topelem.zecmilnd.Count > 0)
                {
                    zbsgonec(target, topelem.zecmilnd);
                    continue;
                }
                if (string.Compare(
                    topelem.zecmilnc.RGetValueOfKey("Content-Type").TrimStart(), 0,
                    "multipart/", 0, "multipart/".Length, true) == 0)
                {
                    continue; // bypass all body part of raw tree
                }
                target.zyrumgtf(topelem);
            }
        }

        // detect whether message text charset can be claimed from MIME header.
        // if not, sort the insurance that the charset is same as that in message header
        private void zbsgoned(zwjmhpxy parts)
        {
            // Scans one list of sibling parts for the body and skips attachment-like parts. The
            // first text/plain, bare text or untyped part becomes the text body, and a text/htm*
            // or htm* part becomes the HTML body. The scan stops at an HTML part, at any other
            // typed part, or at the next non-HTML candidate after text. The parts taken are
            // removed so they do not become attachments.
            int max;
            int cpos;
            zwjmhpxx topelem;
            string ctype;
            string charSet;
            bool foundTextBody = false;
            max = parts.Count;
            int removeIndex = -1;
            int remove = -1;

            // validate charset
            Encoding.GetEncoding(zkrmsaav);

            // The GetEncoding call above throws for an unknown zkrmsaav before any part is
            // touched.
            for (cpos = 0; cpos < max; cpos++)
            {
                topelem = parts[cpos] as zwjmhpxx;
                // Adding the part's start offset to the raw buffer gives the point where this
                // part's headers begin, which zbsgonee inspects.
                zwjmhpwf rstr = (zwjmhpwf)zkrmsaae;
                rstr = rstr + topelem.zvilgqns;
                if (zbsgonee(rstr))
                {
                    continue;
                }
                // An HTML body already found, even at a deeper level, ends the scan.
                if (zkrmsabd)
                {
                    break;
                }
                ctype = topelem.zecmilnc.RGetValueOfKey(
                    "Content-Type").TrimStart();
                // A multipart first part is searched recursively and dropped if it is left empty.
                // The scan of this level ends either way.
                if (cpos == 0)
                {
                    if (string.Compare(ctype, 0, "multipart", 0, "multipart".Length, true) == 0)
                    {
                        zbsgoned(topelem.zecmilnd);
                        if (topelem.zecmilnd.Count == 0)
                        {
                            parts.RemoveAt(cpos);
                        }
                        break;
                    }
                }
                charSet = "";
                zwjmhpze.zbdyecky((zwjmhpwf)ctype,
                    "charset", ref charSet);
                // A missing or us-ascii charset is replaced by the declared charset when there is
                // one. An accepted charset then becomes zkrmsaav for this part, for later parts
                // and for the Attachment default.
                if (charSet.Length == 0 || string.Compare(charSet,
                    "us-ascii", true) == 0)
                {
                    if (zkrmsaaw.Length > 0)
                    {
                        charSet = zkrmsaaw;
                    }
                }
                // insurance code for charset is not encoding name
                if (charSet.Length > 0)
                {
                    try
                    {
                        Encoding.GetEncoding(charSet);
                        zkrmsaav = charSet;
                    }
                    catch
                    {
                    }
                }

                // HTML is decoded with zkrmsabe as the third argument, while text parts pass
                // false. Either way, the part's headers are copied to zkrmsaal.
                if (string.Compare(ctype, 0, "text/htm", 0, "text/htm".Length, true) == 0)
                {
                    zkrmsabb = topelem.zsjybshh(zkrmsaae, zkrmsaav, zkrmsabe);
                    zkrmsaal = topelem.zecmilnc.Copy();
                    remove = cpos;
                    zkrmsabd = true;
                    break;
                }
                if (string.Compare(ctype, 0, "htm", 0, "htm".Length, true) == 0)
                {
                    zkrmsabb = topelem.zsjybshh(zkrmsaae, zkrmsaav, zkrmsabe);
                    zkrmsaal = topelem.zecmilnc.Copy();
                    remove = cpos;
                    zkrmsabd = true;
                    break;
                }
                // Once a text part is taken, only an HTML part can still be collected, and
                // anything else stops the scan.
                if (foundTextBody)
                {
                    break;
                }
                if (string.Compare(ctype, 0, "text/plain", 0, "text/plain".Length, true) == 0)
                {
                    zkrmsaba = topelem.zsjybshh(zkrmsaae, zkrmsaav, false);
                    zkrmsaal = topelem.zecmilnc.Copy();
                    foundTextBody = true;
                    removeIndex = cpos;
                    zkrmsabc = true;
                    continue;
                }
                if (string.Compare(ctype, "text", true) == 0)
                {
                    zkrmsaba = topelem.zsjybshh(zkrmsaae, zkrmsaav, false);
                    zkrmsaal = topelem.zecmilnc.Copy();
                    foundTextBody = true;
                    removeIndex = cpos;
                    zkrmsabc = true;
                    continue;
                }
                // A non-empty type that matched nothing stops the scan. A part with no
                // Content-Type falls through and is taken as text.
                if (ctype.Length != 0)
                {
                    break;
                }
                zkrmsaba = topelem.zsjybshh(zkrmsaae, zkrmsaav, false);
                zkrmsaal = topelem.zecmilnc.Copy();
                foundTextBody = true;
                removeIndex = cpos;
                zkrmsabc = true;
            }

            // When both parts were taken, the text part always comes first, because an HTML hit
            // breaks the loop. Removing the text part shifts the HTML part down by one. Example:
            // text at 0 and HTML at 1 are removed as RemoveAt(0) then RemoveAt(0).
            if (removeIndex != -1)
            {
                parts.RemoveAt(removeIndex);
                if (remove != -1)
                {
                    parts.RemoveAt(remove - 1);
                }
            }
            else if (remove != -1)
            {
                parts.RemoveAt(remove);
            }
        }


        /// <summary>
        /// Returns true for a Content-Disposition starting with attachment, or for a Content-Type
        /// with a name parameter. A multipart type, or exactly text/plain or text/html, returns
        /// false before the last checks. Those last checks treat a Content-ID or Content-Location
        /// header as marking an attachment. Example: image/png with a Content-ID is an attachment,
        /// text/html with a Content-ID and no name is not, and a part matching nothing returns
        /// false.
        /// </summary>
        private bool zbsgonee(zwjmhpwf header)
        {
            string ctype = "";
            string ctypeparam;
            int cpos = 0;
            int cslen = 0;
            string disposition = "";

            if (zwjmhpze.zbdyeckz(header, "Content-Disposition", ref ctype, ref cpos, ref cslen))
            {
                if (string.Compare(ctype, 0, "attachment", 0, "attachment".Length, true) == 0)
                {
                    return true;
                }
            }
            zwjmhpze.zbdyeckx((zwjmhpwf)ctype, ref disposition);
            ctypeparam = "";

            // ctype is reused here, so the Content-Type value replaces the disposition value.
            // ctypeparam receives the value the type comparisons below use.
            if (zwjmhpze.zbdyeckz(header, "Content-Type", ref ctype, ref cpos, ref cslen))
            {
                zwjmhpze.zbdyeckx((zwjmhpwf)ctype, ref ctypeparam);

                if (zwjmhpze.zbdyecky((zwjmhpwf)ctype,
                    "name", ref ctype))
                {
                    return true;
                }

                if (string.Compare(ctypeparam, 0, "multipart", 0, "multipart".Length, true) == 0)
                {
                    return false;
                }
            }

            if (string.Compare(ctypeparam, "text/plain", true) == 0)
            {
                return false;
            }
            if (string.Compare(ctypeparam, "text/html", true) == 0)
            {
                return false;
            }

            if (zwjmhpze.zbdyeckz(header, "Content-ID", ref ctype, ref cpos, ref cslen))
            {
                return true;
            }

            if (zwjmhpze.zbdyeckz(header, "Content-Location", ref ctype, ref cpos, ref cslen))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Picks the body within one tree level. The first time through, zkrmsaau takes the first
        /// part's offset, or 0 for an empty list. The candidate is the first non-attachment part,
        /// but under multipart/mixed an attachment ahead of it ends the search with no body. A
        /// multipart candidate is searched recursively with its own type as parent, and it is
        /// removed if left empty.
        /// </summary>
        private void zbsgonef(zwjmhpxy parts, string parentType)
        {
            int cpos;
            string ctype;
            zwjmhpxx sibling;
            zwjmhpxx bodyPart = null;
            int bodyIndex = -1;

            if (parts.Count == 0)
            {
                if (zkrmsaau == -1)
                {
                    zkrmsaau = 0;
                }
                return;
            }

            zwjmhpxx top = parts[0] as zwjmhpxx;

            if (zkrmsaau == -1)
            {
                zkrmsaau = top.zvilgqns;
            }

            for (cpos = 0; cpos < parts.Count; cpos++)
            {
                bodyPart = parts[cpos] as zwjmhpxx;
                zwjmhpwf rstr = (zwjmhpwf)zkrmsaae;
                rstr = rstr + bodyPart.zvilgqns;
                bool isAttachment = zbsgonee(rstr);
                if (isAttachment)
                {
                    if (string.Compare(parentType, 0,
                        "multipart/mixed", 0, "multipart/mixed".Length, true) == 0)
                    {
                        break;
                    }
                }
                if (!isAttachment)
                {
                    bodyIndex = cpos;
                    break;
                }
            }

            if (bodyIndex == -1)
            {
                return;
            }

            bodyPart = parts[bodyIndex] as zwjmhpxx;
            ctype = bodyPart.zecmilnc.GetValueOfKey("Content-Type").TrimStart();

            if (string.Compare(ctype, 0, "multipart", 0, "multipart".Length, true) == 0)
            {
                zbsgonef(bodyPart.zecmilnd, ctype);
                if (bodyPart.zecmilnd.Count == 0)
                {
                    parts.RemoveAt(bodyIndex);
                }
                return;
            }
            zkrmsaba = "";

            // A text candidate may pair with HTML inside a later multipart/alternative, related or
            // mixed sibling. A text/htm sibling or a multipart/mixed parent ends that search and
            // leaves the work to zbsgoned on this level.
            if (string.Compare(ctype, 0, "text/plain", 0, "text/plain".Length, true) == 0
                || string.Compare(ctype, "text", true) == 0)
            {
                if (parts.Count > 1)
                {
                    // find text/html in related,alternative,mixed;
                    for (int cp = 1 + bodyIndex; cp < parts.Count; cp++)
                    {
                        sibling = parts[cp] as zwjmhpxx;
                        string siblingType = sibling.zecmilnc.GetValueOfKey(
                            "Content-Type").TrimStart();
                        if (string.Compare(siblingType, 0, "text/htm", 0, "text/htm".Length, true) == 0)
                        {
                            break;
                        }
                        if (string.Compare(parentType, 0,
                            "multipart/mixed", 0, "multipart/mixed".Length, true) == 0)
                        {
                            break;
                        }
                        if (string.Compare(siblingType, 0, "multipart/alternative", 0, "multipart/alternative".Length, true) != 0)
                        {
                            if (string.Compare(siblingType, 0, "multipart/related", 0, "multipart/related".Length, true) != 0)
                            {
                                if (string.Compare(siblingType, 0, "multipart/mixed", 0, "multipart/mixed".Length, true) != 0)
                                {
                                    continue;
                                }
                            }
                        }
                        // The container's children are copied into a new list so zbsgoned can
                        // remove body parts from it. The list is stored on the sibling only when
                        // HTML was found inside.
                        zwjmhpxy alternative = new zwjmhpxy();
                        zwjmhpxy children = sibling.zecmilnd;
                        for (int ip = 0; ip < children.Count; ip++)
                        {
                            alternative.zyrumgtf(children[ip] as zwjmhpxx);
                        }
                        zbsgoned(alternative);

                        // Both bodies were found inside the container, so the outer text part
                        // stays in parts.
                        if (zkrmsabd && zkrmsabc)
                        {
                            sibling.zvilgqnq = alternative;
                            return;
                        }

                        // Only HTML was found inside, so the outer part supplies the text and is
                        // removed so it does not become an attachment.
                        if (zkrmsabd)
                        {
                            sibling.zvilgqnq = alternative;
                            zkrmsaba = bodyPart.zsjybshh(zkrmsaae,
                                zkrmsaav, false);
                            zkrmsabc = true;
                            parts.RemoveAt(bodyIndex);
                            return;
                        }

                        // Only text was found inside, so the outer part's text and headers replace
                        // it.
                        if (zkrmsabc)
                        {
                            zkrmsaba = bodyPart.zsjybshh(zkrmsaae, zkrmsaav, false);
                            zkrmsaal = bodyPart.zecmilnc.Copy();
                            zkrmsabc = true;
                            parts.RemoveAt(bodyIndex);
                            return;
                        }

                        // Neither body was found, yet the container's first child may still be
                        // HTML, for example when zbsgonee classed it as an attachment. In that
                        // case it becomes the HTML body and the outer part the text.
                        if (alternative.Count > 0)
                        {
                            zwjmhpxx first = alternative[0] as zwjmhpxx;
                            siblingType = first.zecmilnc.GetValueOfKey(
                                "Content-Type").TrimStart();
                            if (string.Compare(siblingType, 0, "text/htm", 0, "text/htm".Length, true) == 0)
                            {
                                zkrmsaba = bodyPart.zsjybshh(zkrmsaae, zkrmsaav, false);
                                zkrmsaal = bodyPart.zecmilnc.Copy();
                                zkrmsabc = true;
                                // Text comes from bodyPart and HTML from the first child. The
                                // used text part is then dropped from parts.
                                parts.RemoveAt(bodyIndex);
                                zkrmsabd = true;
                                zkrmsabb = first.zsjybshh(zkrmsaae, zkrmsaav, zkrmsabe);
                                return;
                            }
                        }
                    }
                }
            }

            // This line is reached for non-text candidates and when no sibling container settled
            // the body, so this level is scanned directly.
            zbsgoned(parts);
        }

        // find the furthest end offset of a part and all its children
        private void zbsgoneg(zwjmhpxx node, ref int end)
        {
            zwjmhpxx child;

            // end only grows, so the caller must seed it. Example: a part at offset 100 with
            // length 50 and a child at 120 with length 40 leave end at 160.
            int partEnd = node.zvilgqns + node.zvilgqnt;
            if (end < partEnd)
            {
                end = partEnd;
            }

            int max = node.zecmilnd.Count;
            for (int cpos = 0; cpos < max; cpos++)
            {
                child = node.zecmilnd[cpos] as zwjmhpxx;
                zbsgoneg(child, ref end);
            }
        }
    }

}
