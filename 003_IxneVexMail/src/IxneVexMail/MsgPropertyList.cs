/*
 * Keeps property entries in insertion order and finds them by id with a linear scan from the
 * front, so when an id appears more than once only the first match is returned or removed.
 */
using MAPIProperties = IxneVexMail.FieldCode;
#pragma warning disable 1591

namespace IxneVexMail
{
    internal partial class MsgPropertyList
    {
        private System.Collections.ArrayList entries =
            new System.Collections.ArrayList();

        public void Add(MsgPropertyEntry entry)
        {
            entries.Add(entry);
        }

        /// <summary>
        /// The index must lie between 0 and Count inclusive, or ArrayList throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        public void Insert(int index, MsgPropertyEntry entry)
        {
            entries.Insert(index, entry);
        }

        public void Clear()
        {
            entries.Clear();
        }

        public int Count
        {
            get
            {
                return entries.Count;
            }
        }

        public void RemoveAt(int index)
        {
            entries.RemoveAt(index);
        }

        [System.Runtime.CompilerServices.IndexerName("Item")]
        public MsgPropertyEntry this[int index]
        {
            get
            {
                return entries[index] as MsgPropertyEntry;
            }
        }

        public void Remove(MAPIProperties propertyId)
        {
            int i = 0;
            int count = Count;
            // The break matters: after RemoveAt the later entries shift down and count is stale,
            // so continuing the loop would read past the end.
            for (; i < count; i++)
            {
                if (this[i].PropertyId == propertyId)
                {
                    RemoveAt(i);
                    break;
                }
            }
        }

        /// <summary>
        /// Returns the matching entry's own 8-byte buffer, not a copy, or null when no entry has
        /// the id.
        /// </summary>
        public byte[] GetValue(MAPIProperties propertyId)
        {
            int i = 0;
            int count = Count;
            for (; i < count; i++)
            {
                if (this[i].PropertyId == propertyId)
                {
                    return this[i].Value;
                }
            }

            return null;
        }

        public MsgPropertyEntry Find(MAPIProperties propertyId)
        {
            int i = 0;
            int count = Count;
            for (; i < count; i++)
            {
                if (this[i].PropertyId == propertyId)
                {
                    return this[i];
                }
            }

            return null;
        }
    }
}
