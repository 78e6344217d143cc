/*
 * Holds an entity's child entities in insertion order and owns them: Dispose disposes each one and
 * then empties the list. Children are looked up by full name or by name prefix, ignoring case in
 * both. RemoveEntity disposes every child whose name starts with a prefix and keeps the rest in
 * their order.
 */
using System;
using System.Collections;

namespace IxneVexMail
{
    class MSGStructEntityList : IDisposable
    {
        /// <summary>
        /// Only Add inserts items, so every element is an MSGStructEntity and the indexer's cast
        /// does not yield null.
        /// </summary>
        private ArrayList list = new ArrayList();
        private bool isDisposed = false;

        public MSGStructEntityList()
        {
        }

        public void Add(MSGStructEntity entity)
        {
            list.Add(entity);
        }

        public void Clear()
        {
            list.Clear();
        }

        public int Count
        {
            get
            {
                return list.Count;
            }
        }

        public MSGStructEntity this[int index]
        {
            get
            {
                return list[index] as MSGStructEntity;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The first call disposes each child and clears the list; later calls do nothing.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (isDisposed == false)
            {
                if (disposing == true)
                {
                    for (int index = 0, count = Count; index < count; index++)
                    {
                        this[index].Dispose();
                    }

                    Clear();
                }

                isDisposed = true;
            }
        }

        public MSGStructEntity GetEntityByName(string name)
        {
            for (int index = 0, count = Count; index < count; index++)
            {
                if (string.Compare(this[index].EntityName, name, true) == 0)
                    return this[index];
            }

            return null;
        }

        /// <summary>
        /// Returns the first child whose name starts with firstName, ignoring case; for example
        /// "ab" matches "AB1".
        /// </summary>
        public MSGStructEntity GetEntityByFirstName(string firstName)
        {
            for (int index = 0, count = Count; index < count; index++)
            {
                if (string.Compare(this[index].EntityName, 0, firstName, 0, firstName.Length, true) == 0)
                {
                    return this[index];
                }
            }

            return null;
        }

        /// <summary>
        /// The survivors are gathered in a new list and swapped in afterwards, so no removal
        /// happens while indexes are still in use.
        /// </summary>
        public void RemoveEntity(string firstName)
        {
            ArrayList tempList = new ArrayList();

            for (int index = 0, count = Count; index < count; index++)
            {
                if (string.Compare(this[index].EntityName, 0, firstName, 0, firstName.Length, true) == 0)
                {
                    this[index].Dispose();                    
                }
                else
                {
                    tempList.Add(list[index]);
                }
            }

            list.Clear(); 
            list.AddRange(tempList);
        }
    }
}
