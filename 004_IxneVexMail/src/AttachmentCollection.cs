
namespace IxneVexMail
{
    public sealed partial class AttachmentCollection : System.Collections.Generic.IList<Attachment>
    {
        /// <summary>
        /// Create an attachment collection object.
        /// </summary>
        public AttachmentCollection()
        {
            m_AttachList = new System.Collections.Generic.List<Attachment>();
        }
        /// <summary>
        /// Return the enumerator of the attachment collection
        /// </summary>
        /// <returns></returns>Match the interface definition
        public System.Collections.Generic.IEnumerator<Attachment> GetEnumerator()
        {
            return m_AttachList.GetEnumerator();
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
        /// Count of the attachment in the collection
        /// </summary>
        public System.Int32 Count
        {
            get
            {
                return m_AttachList.Count;
            }
        }

        /// <summary>
        /// Count of the attachment in the collection
        /// </summary>
        public System.Int32 Length
        {
            get { return m_AttachList.Count; }
        }
        /// <summary>
        /// Append an attachment object into the collection
        /// </summary>
        /// <param name="att">
        /// The attachment object
        /// </param>Match the interface definition
        public void Add(Attachment att)
        {
            m_AttachList.Add(att);
        }

        /// <summary>
        /// Insert an attachment object at the specified index in the collection
        /// </summary>
        /// <param name="s">
        /// The index
        /// </param>
        /// <param name="v">
        /// The attachment object
        /// </param>Match the interface definition
        public void Insert(int s, Attachment v)
        {
            m_AttachList.Insert(s, v);
        }

        /// <summary>
        /// Remove the attachment object from the collection
        /// </summary>
        /// <param name="s">
        /// The attachment object
        /// </param>
        /// <returns>
        /// True: Successfully remove the attachment object
        /// False: Failed on removing the attachment object
        /// </returns>Match the interface definition
        public bool Remove(Attachment s)
        {
            return m_AttachList.Remove(s);
        }

        /// <summary>
        /// Remove the attachment object with the specified index
        /// </summary>
        /// <param name="s">
        /// The index
        /// </param>Match the interface definition
        public void RemoveAt(int s)
        {
            m_AttachList.RemoveAt(s);
        }

        /// <summary>
        /// Clear the content in the collection
        /// </summary>
        public void Clear()
        {
            m_AttachList.Clear();
        }

        /// <summary>
        /// Determine whether a attachment object is in the collection
        /// </summary>
        /// <param name="s">
        /// The attachment object
        /// </param>
        /// <returns>
        /// True: The attachment object is included in the collection
        /// False: The attachment object is not included in the collection
        /// </returns>Match the interface definition
        public bool Contains(Attachment s)
        {
            return m_AttachList.Contains(s);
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
        public void CopyTo(Attachment[] s, int v)
        {
            m_AttachList.CopyTo(s, v);
        }

        /// <summary>
        /// Return the index number of the attachment object
        /// </summary>
        /// <param name="s">
        /// The attachment object
        /// </param>
        /// <returns>
        /// The attachment index
        /// </returns>Match the interface definition
        public int IndexOf(Attachment s)
        {
            return m_AttachList.IndexOf(s);
        }

        /// <summary>
        /// Gets or sets the attachment object at the specified index
        /// </summary>
        /// <param name="index">
        /// The index to be get or set
        /// </param>
        /// <returns>
        /// The attachment object
        /// </returns>Match the interface definition
        public Attachment this[int index]
        {
            get
            {
                return m_AttachList[index];
            }
            set
            {
                m_AttachList[index] = value;
            }
        }

        /// <summary>
        /// Remove all attachment objects with the specified name
        /// </summary>
        /// <param name="s">
        /// The attachment name, compared without case
        /// </param>
        public void RemoveByName(string s)
        {
            // Keeps every attachment whose name differs, ignoring case, then rebuilds the list, so
            // all matches go in one pass and the rest keep their order.
            System.Collections.Generic.List<Attachment> remain = new System.Collections.Generic.List<Attachment>();

            for (int i = 0; i < m_AttachList.Count; i++)
            {
                // A null name equals only a null s here, because String.Compare treats null as
                // equal to null and less than any string.
                if (System.String.Compare(m_AttachList[i].Name, s, System.StringComparison.OrdinalIgnoreCase) != 0)
                {
                    remain.Add(m_AttachList[i]);
                }
            }

            // The list is cleared and refilled in place, so the same list object is kept for
            // anyone holding the collection.
            m_AttachList.Clear();

            for (int i = 0; i < remain.Count; i++)
            {
                m_AttachList.Add(remain[i]);
            }
        }
    }

}
