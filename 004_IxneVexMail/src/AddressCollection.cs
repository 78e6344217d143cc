
namespace IxneVexMail
{
    public sealed partial class AddressCollection : System.Collections.Generic.IList<MailAddress>
    {
        /// <summary>
        /// Create a address collection object.
        /// </summary>
        public AddressCollection()
        {
            // The separators are comma, semicolon, line feed and double quote; the quote only
            // toggles quoted mode in Parse and never ends an address by itself.
            __Seperator = ",;\n\"";
            m_AddressList = new System.Collections.Generic.List<MailAddress>();
        }

        /// <summary>
        /// Create a address collection object from a string.
        /// </summary>
        /// <param name="s">
        /// The string for the address collection.
        /// </param>
        public AddressCollection([System.Runtime.InteropServices.In] string s)
        {
            __Seperator = ",;\n\"";
            m_AddressList = new System.Collections.Generic.List<MailAddress>();
            this.Add(s);
        }

        /// <summary>
        /// Create a address collection object from a string.
        /// </summary>
        /// <param name="s">
        /// The string for the address collection.
        /// </param>
        /// <param name="quotedpair">
        /// If true, 'quotedpair' will be treat as quoted string, and as single address 
        /// If false, 'quotedpair' will be treat as not single address, will be splitted as 2 addresses
        /// </param>
        internal AddressCollection(string s, bool quotedpair)
        {
            __Seperator = ",;\n\"";
            m_AddressList = new System.Collections.Generic.List<MailAddress>();
            if (quotedpair == true)
            {
                // Without the line feed, a name and address split across lines stay one address; a
                // comma or semicolon still splits them.
                __Seperator = ",;\"";
            }
            else
            {
                __Seperator = ",;\n\"";
            }

            this.Add(s);

            // The narrowed separator set is only for the parse above; restoring it keeps later
            // Add(string) calls splitting on line feeds like the other constructors.
            __Seperator = ",;\n\"";
        }

        /// <summary>
        /// Return the enumerator for the address collection
        /// </summary>
        /// <returns></returns>Match the interface definition
        public System.Collections.Generic.IEnumerator<MailAddress> GetEnumerator()
        {
            return m_AddressList.GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }

        public bool IsReadOnly
        {
            get { return false; }
        }

        /// <summary>
        /// Append a address into the address collection
        /// </summary>
        /// <param name="s">
        /// A string represents address. e.g. abc@example.com or \"MyName\" &lt;email@example.com&gt;
        /// </param>Match the interface definition
        public void Add(string s)
        {
            // A single string may add zero, one or several addresses, depending on how many
            // separators it holds outside quotes.
            this.Parse(s);
        }

        /// <summary>
        /// Add a address object into the address collection
        /// </summary>
        /// <param name="s">
        /// The address object
        /// </param>
        public void Add(MailAddress s)
        {
            m_AddressList.Add(s);
        }

        /// <summary>
        /// Remove a address object from the address collection
        /// </summary>
        /// <param name="s">
        /// The address object
        /// </param>
        /// <returns>
        /// True: Successfully remove.
        /// False: Fail on removing the address object
        /// </returns>Match the interface definition
        public bool Remove(MailAddress s)
        {
            return m_AddressList.Remove(s);
        }

        /// <summary>
        /// Remove a address object at the index in the collection
        /// </summary>
        /// <param name="s">
        /// The index of the object
        /// </param>Match the interface definition
        public void RemoveAt(int s)
        {
            m_AddressList.RemoveAt(s);
        }

        /// <summary>
        /// Clear all address objects in the address collection
        /// </summary>
        public void Clear()
        {
            m_AddressList.Clear();
        }

        /// <summary>
        /// Determine whether a address object is in the collection
        /// </summary>
        /// <param name="s">
        /// The address object
        /// </param>
        /// <returns>
        /// True: The address object is included in the collection
        /// False: The address object is not included in the collection
        /// </returns>Match the interface definition
        public bool Contains(MailAddress s)
        {
            return m_AddressList.Contains(s);
        }

        /// <summary>
        /// Copy all objects into an array with index in this collection
        /// </summary>
        /// <param name="s">
        /// The destination array
        /// </param>
        /// <param name="v">
        /// The start index of the array to copy
        /// </param>Match the interface definition
        public void CopyTo(MailAddress[] s, int v)
        {
            m_AddressList.CopyTo(s, v);
        }
                
        /// <summary>
        /// Return the index number of a specified address object
        /// </summary>
        /// <param name="s">
        /// The address object
        /// </param>
        /// <returns>
        /// The index number
        /// </returns>Match the interface definition
        public int IndexOf(MailAddress s)
        {
            return m_AddressList.IndexOf(s);
        }
        
        /// <summary>
        /// Removes every address whose domain matches s, ignoring case, so SplitbyDomain can drop a
        /// whole group after copying it out.
        /// </summary>
        private void ParseDomain(string s)
        {
            bool bFound = true;
            int nStart = 0;
            while (bFound)
            {
                bFound = false;
                for (int i = nStart; i < m_AddressList.Count; i++)
                {
                    MailAddress a = m_AddressList[i];
                    if (System.String.Compare(s, a.GetAddressDomain(), System.StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        // The search resumes at i because RemoveAt shifts the next item down into
                        // that slot; earlier items were already checked.
                        nStart = i;
                        m_AddressList.RemoveAt(i);
                        bFound = true;
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Split the collection by domain name. For example, "user1@example.com" and "user2@example.com" are belonged to the same domain - "example.com"
        /// </summary>
        /// <returns>
        /// An array of the collection is split by the domain
        /// </returns>
        public AddressCollection[] SplitbyDomain()
        {
            System.Collections.Generic.List<AddressCollection> temp = new System.Collections.Generic.List<AddressCollection>();
            // Grouping works on a deep copy, so this collection keeps its order and contents and
            // the groups hold copies, not the original address objects.
            AddressCollection all = this.Copy();
            while (all.Count > 0)
            {
                AddressCollection current = new AddressCollection();
                // The first remaining address sets the domain for the next group, so groups appear
                // in the order their domain first occurs.
                MailAddress a = all[0];
                current.Add(a);
                all.RemoveAt(0);

                string s = a.GetAddressDomain();

                // This loop only copies matches; they stay in 'all' until ParseDomain below
                // removes them, so the indexes here stay valid.
                for (int i = 0; i < all.Count; i++)
                {
                    MailAddress m = all[i];
                    if (System.String.Compare(s, m.GetAddressDomain(), 
                        System.StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        current.Add(m);
                    }
                }

                // Every address with this domain must leave 'all', or the outer loop would make
                // the same group again.
                all.ParseDomain(s);

                temp.Add(current);

            }

            // An empty collection gives an empty array, not null.
            AddressCollection[] group = new AddressCollection[temp.Count];
            for (int i = 0; i < temp.Count; i++)
            {
                group[i] = temp[i];
            }

            return group;
        }

        /// <summary>
        /// Splits s into addresses and returns how many were added; a null s throws, and an empty
        /// or blank s adds nothing.
        /// </summary>
        private int Parse(string s)
        {
            int nHeaderCount = m_AddressList.Count;
            bool bQuoted = false;
            int nPos = 0;
            int nStartPos = 0;
            // Built each call from the current separator set, so the quotedpair constructor
            // changes only the parse it wraps.
            System.Char[] chars = __Seperator.ToCharArray();

            // Quotes, angle brackets and whitespace are trimmed from both ends of each piece, so
            // "\"Name\" <a@b>" reaches MailAddress as Name\" <a@b.
            System.Char[] trimchars = "\"<> \t\r\n".ToCharArray();

            while (nPos >= 0)
            {
                nPos = s.IndexOfAny(chars, nPos);
                if (nPos == -1)
                {
                    // Whatever follows the last separator is the final address; an unmatched quote
                    // lands here too, because quoted mode hides every later separator.
                    string headerstr = s.Substring(nStartPos);
                    headerstr = headerstr.Trim(trimchars);

                    if (headerstr.Length > 0)
                    {
                        MailAddress header = new MailAddress(headerstr);
                        m_AddressList.Add(header);
                    }

                    break;
                }
                else
                {
                    char sep = s[nPos];

                    if (sep == '\"')
                    {
                        // Each quote flips quoted mode, so a comma inside "Doe, John" does not end
                        // the address.
                        bQuoted = !bQuoted;
                    }

                    if (!bQuoted && sep != '\"')
                    {
                        // detecting the next line;
                        if ((sep == '\n') && (nPos < (s.Length - 1)))
                        {
                            // A line feed followed by a space or tab is a folded header line, so
                            // the address carries on; for "a@x,\n b@y" the comma splits first and
                            // the line feed adds nothing.
                            if ((s[nPos + 1] == ' ') || (s[nPos + 1] == '\t'))
                            {
                                nPos++;
                                continue;
                            }
                        }

                        // Taking the piece from nStartPos to nPos excludes the separator; empty
                        // pieces from ",," or ";\n" are dropped by the length check.
                        string headerstr = s.Substring(nStartPos, nPos - nStartPos);
                        headerstr = headerstr.Trim(trimchars);

                        if (headerstr.Length > 0)
                        {
                            MailAddress header = new MailAddress(headerstr);
                            m_AddressList.Add(header);
                        }

                        // Next byte
                        nPos++;
                        nStartPos = nPos;
                    }
                    else
                    {
                        // Next byte
                        nPos++;
                        continue;
                    }
                }
            }

            // Only the addresses added by this call are counted, not those already in the list.
            int nCount = m_AddressList.Count - nHeaderCount;
            return nCount;
        }

        /// <summary>
        /// Return a string represents the collection joined with char ','. 
        /// </summary>
        /// <returns></returns> Joined string
        public override string ToString()
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();

            for (int i = 0; i < m_AddressList.Count; i++)
            {
                MailAddress addr = m_AddressList[i];
                sb.Append(addr.ToString());

                // Items are joined by a comma plus LicenseChecker.CRLF, with nothing after the
                // last one.
                if (i < (m_AddressList.Count - 1))
                {

                    sb.Append(",");
                    sb.Append(LicenseChecker.CRLF);
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Join the collection with the specified start and end index and return a string
        /// </summary>
        /// <param name="nStart">
        /// The start index
        /// </param>
        /// <param name="nEnd">
        /// The end index
        /// </param>
        /// <returns>Joined string</returns>
        public string ToString(int nStart, int nEnd)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();

            // nEnd is exclusive; indexes out of range throw from the list, and nStart >= nEnd
            // gives an empty string.
            for (int i = nStart; i < nEnd; i++)
            {
                MailAddress addr = m_AddressList[i];
                sb.Append(addr.ToString());

                if (i < (nEnd - 1))
                {
                    sb.Append(",");
                    sb.Append(LicenseChecker.CRLF);
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Make an exactly copy of the collection and return the copy
        /// </summary>
        /// <returns>
        /// A copy of the collection
        /// </returns>
        public AddressCollection Copy()
        {
            int nCount = m_AddressList.Count;
            AddressCollection hc = new AddressCollection();

            // Each address is copied with MailAddress.Copy, so changes to the copy do not reach
            // this collection.
            for (int i = 0; i < nCount; i++)
            {
                MailAddress h = m_AddressList[i];
                hc.Add(h.Copy());
            }

            return hc;
        }

        /// <summary>
        /// Count of objects in the collection
        /// </summary>
        public System.Int32 Count
        {
            get
            {
                return m_AddressList.Count;
            }
        }

        /// <summary>
        /// Count of objects in the collection
        /// </summary>
        public System.Int32 Length
        {
            get { return m_AddressList.Count; }
        }
        
        /// <summary>
        /// Append a collection to this collection
        /// </summary>
        /// <param name="hc">
        /// The collection to be appended to this collection
        /// </param>
        public void AddRange(AddressCollection hc)
        {
            // The count is read once before the loop, so passing this collection as hc appends its
            // original items only once instead of looping forever.
            int nCount = hc.Count;

            int i = 0;
            while (i < nCount)
            {
                // Items are added by reference, not copied, so both collections share the same
                // address objects.
                this.Add(hc[i]);
                i++;
            }
        }

        /// <summary>
        /// Inserts a address object into the collection at the specified index
        /// </summary>
        /// <param name="s">
        /// The index 
        /// </param>
        /// <param name="v">
        /// The address object
        /// </param>Match the interface definition
        public void Insert(int s, MailAddress v)
        {
            m_AddressList.Insert(s, v);
        }

        /// <summary>
        /// Gets or sets a address object at the specified index
        /// </summary>
        /// <param name="index">
        /// The index of the object
        /// </param>
        /// <returns>
        /// The address object
        /// </returns>Match the interface definition
        public MailAddress this[int index]
        {
            get
            {
                return m_AddressList[index];
            }
            set
            {
                m_AddressList[index] = value;
            }
        }

        /// <summary>
        /// Encode a string with specified encoding option
        /// </summary>
        /// <param name="codepage">
        /// The encoding option
        /// </param>
        /// <param name="encoding">
        /// The encoding type to be applied on encoding, could be QP or B64
        /// </param>
        /// <returns>
        /// Encoded string with joining the collection string with the specified encoding option
        /// </returns>
        public string ToEncodedString(TransferEncoding codepage, string encoding)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();

            int nCount = this.Count;

            for (int i = 0; i < nCount; i++)
            {
                MailAddress addr = this[i];

                // Each address is encoded by its own ToEncodedString with the same option and
                // encoding, then joined the same way as ToString.
                sb.Append(addr.ToEncodedString(codepage, encoding));

                if (i < (nCount - 1))
                {
                    sb.Append(",");
                    sb.Append(LicenseChecker.CRLF);
                }
            }

            return sb.ToString();
        }
    }
}
