
namespace IxneVexMail
{
    internal sealed partial class MimePartCollection : System.Collections.Generic.IList<MimePart2>
    {
        /// <summary>
        /// Create an entity list object.
        /// </summary>
        public MimePartCollection()
        {
            // Holds MIME entities in insertion order; duplicates and nulls are kept as given,
            // since Add does no checks.
            m_EntryList = new System.Collections.Generic.List<MimePart2>();
        }

        /// <summary>
        /// Returns the enumerator of the collection
        /// </summary>
        public System.Collections.Generic.IEnumerator<MimePart2> GetEnumerator()
        {
            return m_EntryList.GetEnumerator();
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
        /// Count of the entities in the collection
        /// </summary>
        public System.Int32 Count
        {
            get
            {
                return m_EntryList.Count;
            }
        }

        /// <summary>
        /// Append an entity object into the collection
        /// </summary>
        /// <param name="s">
        /// The entity object
        /// </param>
        public void Add(MimePart2 s)
        {
            m_EntryList.Add(s);
        }

        /// <summary>
        /// Insert an entity object at the specified index in the collection
        /// </summary>
        /// <param name="s">
        /// The index
        /// </param>
        /// <param name="v">
        /// The entity object
        /// </param>
        public void Insert(int s, MimePart2 v)
        {
            m_EntryList.Insert(s, v);
        }

        /// <summary>
        /// Remove an entity object from the collection
        /// </summary>
        /// <param name="s">
        /// The entity object
        /// </param>
        /// <returns>
        /// True: Successfully remove the entity object.
        /// False: Failed on removing the entity object.
        /// </returns>
        public bool Remove(MimePart2 s)
        {
            // Removes only the first entity equal to s and returns false when none matches.
            return m_EntryList.Remove(s);
        }

        /// <summary>
        /// Remove an entity object at the specified index
        /// </summary>
        /// <param name="s">
        /// The index
        /// </param>
        public void RemoveAt(int s)
        {
            m_EntryList.RemoveAt(s);
        }

        /// <summary>
        /// Clear the entity collection
        /// </summary>
        public void Clear()
        {
            m_EntryList.Clear();
        }

        /// <summary>
        /// Determine whether an entity object is in the collection
        /// </summary>
        /// <param name="s">
        /// The entity object
        /// </param>
        public bool Contains(MimePart2 s)
        {
            return m_EntryList.Contains(s);
        }

        /// <summary>
        /// Copy the entity collection into an array
        /// </summary>
        /// <param name="s">
        /// The destination array
        /// </param>
        /// <param name="v">
        /// The start index of the array to copy
        /// </param>
        public void CopyTo(MimePart2[] s, int v)
        {
            m_EntryList.CopyTo(s, v);
        }

        /// <summary>
        /// Return the index number of a specified entity object
        /// </summary>
        /// <param name="s">
        /// The entity object
        /// </param>
        /// <returns>
        /// The index number
        /// </returns>
        public int IndexOf(MimePart2 s)
        {
            // Returns the first index of s, or -1 when it is not in the list.
            return m_EntryList.IndexOf(s);
        }

        /// <summary>
        /// Gets or sets the specified entity object
        /// </summary>
        /// <param name="index">
        /// The index of the object to be get or set
        /// </param>
        /// <returns>
        /// The entity object
        /// </returns>
        public MimePart2 this[int index]
        {
            get
            {
                return m_EntryList[index];
            }
            set
            {
                m_EntryList[index] = value;
            }
        }
    }

}
