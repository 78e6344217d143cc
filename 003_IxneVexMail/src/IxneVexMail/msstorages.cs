/*
 * Holds a node's child msstorage objects in an ArrayList in insertion order, offering lookup by
 * whole name or name prefix, both ignoring case, and disposal of the children it holds.
 */
using System;
using System.Collections;

namespace IxneVexMail
{
    /// <summary>
    /// msstorages is the collection of IStorage. It will be created after the MS Storage file
    /// has been opened and loaded.
    /// </summary>
    internal class msstorages : IDisposable
    {
        /// <summary>
        /// Add is the only way in, so every item is an msstorage and the as-cast in the indexer
        /// never yields null for a stored item.
        /// </summary>
        private ArrayList m_arr = new ArrayList();
        private bool m_bDisposed = false;
       
        public void Add(msstorage msStorage)
        {
            m_arr.Add(msStorage);
        }

        public void Clear()
        {
            m_arr.Clear();
        }

        public int Count
        {
            get
            {
                return m_arr.Count;
            }
        }

        public msstorage this[int index]
        {
            get
            {
                return m_arr[index] as msstorage;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        
        /// <summary>
        /// Disposes every child before emptying the list; the flag makes later calls do nothing.
        /// </summary>
        private void Dispose(bool bDisposing)
        {
            if(!m_bDisposed)
            {
                if(bDisposing)
                {
                    int i = 0;
                    for(i=0; i<Count; i++)
                    {
                        this[i].Dispose();
                    }

                    Clear();
                }
                m_bDisposed = true;
            }
        }

        /// <summary>
        /// Whole-name comparison ignoring case; the first match wins, null when none.
        /// </summary>
        public msstorage GetStorageByName(string name)
        {
            int i = 0;

            for(i=0; i<Count; i++)
            {
                if(String.Compare(this[i].Name, name, true) == 0)
                    return this[i];
            }
            return null;
        }

        /// <summary>
        /// Matches names starting with prefix, ignoring case; an empty prefix matches the first
        /// child.
        /// </summary>
        public msstorage GetStorageByNamePrefix(string prefix)
        {
            int i = 0;

            for(i=0; i<Count; i++)
            {
                if(String.Compare(this[i].Name, 0, prefix, 0, prefix.Length, true) == 0)
                    return this[i];
            }

            return null;            
        }

        /// <summary>
        /// Disposes every child whose name starts with prefix and rebuilds the list from the rest,
        /// keeping their order.
        /// </summary>
        public void RemoveBy(string prefix)
        {
            int i = 0;
            
            // find it
            ArrayList arr = new ArrayList();

            for(i=0; i<m_arr.Count; i++)
            {
                if(String.Compare(this[i].Name, 0, prefix, 0, prefix.Length, true) != 0)
                {
                    arr.Add(this[i]);
                }
                else
                {
                    this[i].Dispose();
                }
            }

            m_arr.Clear();

            for(i=0; i<arr.Count; i++)
            {
                m_arr.Add(arr[i]);
            }
        }
    }
}
