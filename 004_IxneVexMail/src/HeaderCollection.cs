
namespace IxneVexMail
{
    public sealed partial class HeaderCollection : System.Collections.Generic.IList<HeaderItem>
    {
        /// <summary>
        /// Create a header collection object.
        /// </summary>
        public HeaderCollection()
        {
            m_headerList = new System.Collections.Generic.List<HeaderItem>();
        }

        /// <summary>
        /// Return the enumerator of the collection
        /// </summary>
        /// <returns></returns>Match the interface definition
        public System.Collections.Generic.IEnumerator<HeaderItem> GetEnumerator()
        {
            return m_headerList.GetEnumerator();
        }

        public bool IsReadOnly
        {
            get { return false; }
        }

        /// <summary>
        /// Append a header with the head key and the head value
        /// </summary>
        /// <param name="s">
        /// The header content
        /// </param>
        public void Add(string s)
        {
            // The header text is parsed by HeaderItem into a key and value; duplicate keys are
            // allowed, and the lookups below find only the first.
            HeaderItem header = new HeaderItem(s);           
            m_headerList.Add(header);
        }

        /// <summary>
        /// Append a header with the head key and the head value
        /// </summary>
        /// <param name="s">
        /// The header key
        /// </param>
        /// <param name="v">
        /// The header value
        /// </param>
        public void Add(string s, string v)
        {
            HeaderItem header = new HeaderItem(s, v);
            m_headerList.Add(header);
        }

        /// <summary>
        /// Add a header object
        /// </summary>
        /// <param name="s">
        /// The header object
        /// </param>
        public void Add(HeaderItem s)
        {
            m_headerList.Add(s);
        }

        /// <summary>
        /// Count of the headers in the collection
        /// </summary>
        public System.Int32 Count
        {
            get
            {
                return m_headerList.Count;
            }
        }

        /// <summary>
        /// Clear all headers in the collection
        /// </summary>
        public void Clear()
        {
            m_headerList.Clear();
        }

        /// <summary>
        /// Gets or sets a header at the specified index
        /// </summary>
        /// <param name="index">
        /// The index
        /// </param>
        /// <returns>
        /// The header object
        /// </returns>Match the interface definition
        public HeaderItem this[int index]
        {
            get
            {
                return m_headerList[index];
            }
            set
            {
                m_headerList[index] = value;
            }
        }

        /// <summary>
        /// Return the enumerator of the collection
        /// </summary>
        /// <returns></returns>
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }

        /// <summary>
        /// Insert a header at the specified index into the collection
        /// </summary>
        /// <param name="s">
        /// The index 
        /// </param>
        /// <param name="v">
        /// The header object
        /// </param>Match the interface definition
        public void Insert(int s, HeaderItem v)
        {
            m_headerList.Insert(s, v);
        }

        /// <summary>
        /// Remove a header at the specified index
        /// </summary>
        /// <param name="s">
        /// The index
        /// </param>Match the interface definition
        public void RemoveAt(int s)
        {
            m_headerList.RemoveAt(s);
        }

        /// <summary>
        /// Remove a header object from the collection
        /// </summary>
        /// <param name="s">
        /// The header object
        /// </param>
        /// <returns>
        /// True: Successfully remove the header object.
        /// False: Failed on removing the header object
        /// </returns>Match the interface definition
        public bool Remove(HeaderItem s)
        {
            return m_headerList.Remove(s);
        }

        /// <summary>
        /// Determine whether a header object is in the collection
        /// </summary>
        /// <param name="s">
        /// The header object
        /// </param>
        /// <returns>
        /// True: The header object is included in the collection
        /// False: The header object is not included in the collection
        /// </returns>Match the interface definition
        public bool Contains(HeaderItem s)
        {
            return m_headerList.Contains(s);
        }

        /// <summary>
        /// Copy this collection into an array
        /// </summary>
        /// <param name="s">
        /// The destination array
        /// </param>
        /// <param name="v">
        /// The start index of the array to copy
        /// </param>Match the interface definition
        public void CopyTo(HeaderItem[] s, int v)
        {
            m_headerList.CopyTo(s, v);
        }

        /// <summary>
        /// Return the index number of the header object
        /// </summary>
        /// <param name="s">
        /// The header object
        /// </param>
        /// <returns>
        /// The header index
        /// </returns>Match the interface definition
        public int IndexOf(HeaderItem s)
        {
            return m_headerList.IndexOf(s);
        }

        /// <summary>
        /// Return a string is the joined collection, each header followed by the header separator
        /// </summary>
        /// <returns>Joined string</returns>
        public override string ToString()
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();

            // Every header, including the last, is followed by LicenseChecker.CRLF, so an empty
            // collection gives an empty string.
            for (int i = 0; i < m_headerList.Count; i++)
            {
                HeaderItem header = m_headerList[i];
                sb.Append(header.ToString());
                sb.Append(LicenseChecker.CRLF);
            }

            return sb.ToString();
        }

        /// <summary>
        /// Return a string is the joined collection with the specified start index and the end index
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

            // nEnd is exclusive; indexes out of range throw from the list.
            for (int i = nStart; i < nEnd; i++)
            {
                HeaderItem header = m_headerList[i];
                sb.Append(header.ToString());
                sb.Append(LicenseChecker.CRLF);
            }

            return sb.ToString();
        }

        /// <summary>
        /// Return a HeaderCollection object that is an exactly same copy of the collection
        /// </summary>
        /// <returns>
        /// A copy of the collection
        /// </returns>
        public HeaderCollection Copy()
        {
            int nCount = m_headerList.Count;
            HeaderCollection hc = new HeaderCollection();

            // Headers are copied with HeaderItem.Copy, so changing a value on the copy does not
            // touch this collection.
            for (int i = 0; i < nCount; i++)
            {
                HeaderItem h = m_headerList[i];
                hc.Add(h.Copy());
            }

            return hc;
        }

        /// <summary>
        /// Replace the header with the Header object
        /// </summary>
        /// <param name="s">
        /// The Header object to be used for replacing.
        /// If the key in the header object doesn't exist in the collection, the collection is not changed.
        /// </param>
        public void ReplaceHeader(HeaderItem s)
        {
            int nCount = m_headerList.Count;

            for (int i = 0; i < nCount; i++)
            {
                HeaderItem h = m_headerList[i];
                // Keys are compared ordinally, ignoring case; only the first matching header is
                // changed, and any later duplicates keep their old values.
                if (System.String.Compare(s.HeaderKey, h.HeaderKey, System.StringComparison.OrdinalIgnoreCase) == 0)
                {
                    // The value is copied into the existing header, so its position and key
                    // spelling stay the same and the object passed in is not stored.
                    h.HeaderValue = s.HeaderValue;

                    // Found it.
                    return;
                }
            }
        }

        /// <summary>
        /// Replace a header with the specified header key and header value
        /// </summary>
        /// <param name="s">
        /// The header key used for replacing.
        /// If the key doesn't exist in the collection, the collection is not changed.
        /// </param>
        /// <param name="v">
        /// The header value used for replacing
        /// </param>
        public void ReplaceHeader(string s, string v)
        {
            int nCount = m_headerList.Count;

            for (int i = 0; i < nCount; i++)
            {
                HeaderItem h = m_headerList[i];
                if (System.String.Compare(h.HeaderKey, s, System.StringComparison.OrdinalIgnoreCase) == 0)
                {
                    h.HeaderValue = v;

                    // Found it.
                    return;
                }
            }
        }

        /// <summary>
        /// Replace a header with a header string
        /// </summary>
        /// <param name="s">
        /// A header string used for replacing.
        /// </param>
        public void ReplaceHeader(string s)
        {
            // The string is parsed first to get its key; if no header has that key, the parsed
            // header is discarded and nothing is added.
            HeaderItem header = new HeaderItem(s);
            int nCount = m_headerList.Count;

            for (int i = 0; i < nCount; i++)
            {
                HeaderItem h = m_headerList[i];
                if (System.String.Compare(header.HeaderKey, h.HeaderKey, System.StringComparison.OrdinalIgnoreCase) == 0)
                {
                    h.HeaderValue = header.HeaderValue;

                    // Found
                    return;
                }
            }
        }
        /// <summary>
        /// Search an index number of a header with the specified header key
        /// </summary>
        /// <param name="s">
        /// The header key
        /// </param>
        /// <returns>
        /// The index number
        /// </returns>
        public int SearchKey(string s)
        {
            int nCount = m_headerList.Count;

            for (int i = 0; i < nCount; i++)
            {
                HeaderItem h = m_headerList[i];

                // Returns the first match, ignoring case, or -1 when none is found.
                if (System.String.Compare(h.HeaderKey, s, System.StringComparison.OrdinalIgnoreCase) == 0)
                {
                    return i;
                }
            }

            return -1;
        }

        /// <summary>
        /// Remove a header with the specified header key
        /// </summary>
        /// <param name="s">
        /// The header key
        /// </param>
        public void RemoveKey(string s)
        {
            int i = SearchKey(s);

            if (i != -1)
            {
                // Only the first header with this key is removed; call again to remove duplicates.
                m_headerList.RemoveAt(i);
            }
        }

        /// <summary>
        /// Return a header value with the specified header key
        /// </summary>
        /// <param name="s">
        /// The header key
        /// </param>
        /// <returns>
        /// The header value
        /// </returns>
        public string GetValueOfKey(string s)
        {
            // A missing key gives an empty string, not null, so callers cannot tell it from a
            // header whose value is empty.
            string v = "";
            int i = SearchKey(s);

            if (i != -1)
            {
                v = m_headerList[i].HeaderValue;
            }

            return v;
        }
    }

}
