/*
 * AddressCollection exposes a list of MailAddress values through the Windows Runtime vector,
 * iterable and stringable interfaces, so it can be bound in XAML and handed across the runtime
 * boundary. Every mutating member forwards to one private List. Iterators from First and views
 * from GetView each copy that list into their own array when created, so later edits never show up
 * in them. Addresses arrive one at a time through Append, or as a string that MailAddress.Parse
 * splits into entries, and ToString joins the stored addresses with a comma and a space.
 */
namespace IxneVexMail
{
    using System;
    using System.Collections.Generic;
    using System.Runtime.InteropServices.WindowsRuntime;
    using System.Text;
    using Windows.Foundation;
    using Windows.Foundation.Collections;
    using Windows.Foundation.Metadata;
    using Windows.UI.Xaml.Interop;

    public sealed class AddressCollection :
        global::Windows.Foundation.Collections.IVector<IxneVexMail.MailAddress>,
        global::Windows.Foundation.Collections.IIterable<IxneVexMail.MailAddress>,
        global::Windows.UI.Xaml.Interop.IBindableIterable,
        global::Windows.Foundation.IStringable
    {
        /// <summary>
        /// Backing store for every IVector member; ReplaceAll swaps in a new List rather than
        /// clearing this one.
        /// </summary>
        private List<MailAddress> m_addressList;

        public AddressCollection()
        {
            m_addressList = new List<MailAddress>();
        }

        /// <summary>
        /// Chaining to this() creates the list before Add appends whatever MailAddress.Parse
        /// returns for the string.
        /// </summary>
        public AddressCollection(String addresses):this()
        {
            Add( addresses );
        }

        /// <summary>
        /// The iterator gets a copy of the list taken now, so appends or removals made while
        /// iterating do not affect it.
        /// </summary>
        public IIterator<MailAddress> First()
        {
            return new AddressIterator( m_addressList );
        }

        IBindableIterator IBindableIterable.First()
        {
             return new AddressIterator( m_addressList );
        }

        public void RemoveAt( uint index )
        {
            m_addressList.RemoveAt( (int)index );
        }

        /// <summary>
        /// Copies from startIndex until either items is full or the list ends, and returns the
        /// number copied. With five addresses, startIndex 3 and an items array of length 4, indexes
        /// 3 and 4 are copied and 2 is returned; a startIndex at or past the end returns 0.
        /// </summary>
        public uint GetMany( uint startIndex, [WriteOnlyArray()]MailAddress[] items )
        {
            uint count = 0;
            for ( int i = (int)startIndex; count < items.Length && i < m_addressList.Count; i++ )
            {
                items[count] = m_addressList[i];
                count++;
            }
            return count;
        }

        public IVectorView<MailAddress> GetView()
        {
            return new VectorView( this.m_addressList );
        }

        public void Append( MailAddress value )
        {
            m_addressList.Add( value );
        }

        public void SetAt( uint index, MailAddress value )
        {
            m_addressList[(int)index] = value;
        }

        /// <summary>
        /// On an empty collection Count - 1 is -1, so List.RemoveAt throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        public void RemoveAtEnd()
        {
            m_addressList.RemoveAt( m_addressList.Count - 1);
        }

        public void ReplaceAll( MailAddress[] items )
        {
            m_addressList = new List<MailAddress>();
            foreach ( MailAddress address in items )
            {
                m_addressList.Add( address );
            }
        }

        public MailAddress GetAt(uint index)
        { 
            return m_addressList[(int)index];
        }
 
        public void Clear()
        {
            m_addressList.Clear();
        }
 
        /// <summary>
        /// When the value is absent, List.IndexOf yields -1 and the unchecked cast leaves index at
        /// uint.MaxValue, so callers should read index only when true is returned.
        /// </summary>
        public bool IndexOf( MailAddress value, out uint index )
        {
            int i = m_addressList.IndexOf( value );
            index = (uint)i;

            return ( i != -1 );
        }
  
        public void InsertAt(uint index, MailAddress value)
        {
            m_addressList.Insert( (int)index, value);
        }
 
        public uint Size
        {
            get
            {
                return (uint)m_addressList.Count;
            }
        }
 
        /// <summary>
        /// Parsed addresses are appended in the order MailAddress.Parse returns them, after any
        /// entries already present.
        /// </summary>
        public void Add( String addresses )
        {
            List<MailAddress> tmpList = MailAddress.Parse( addresses );
            foreach ( MailAddress address in tmpList )
            {
                Append( address );
            }
        }

        /// <summary>
        /// OverloadAttribute gives each ToString overload its own name in Windows Runtime metadata.
        /// </summary>
        [OverloadAttribute("ToString1")]
        public sealed override String  ToString()
        {
            StringBuilder sb = new StringBuilder();
 
            for (int i = 0; i < m_addressList.Count; i++)
            {
                if (i != 0)
                {
                    sb.Append(", ");
                }
                sb.Append(m_addressList[i].Address);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Joins the addresses whose index i satisfies startIndex &lt;= i &lt; endIndex, placing ",
        /// " only between included entries. For the addresses a, b, c, ToString(1, 3) gives "b, c"
        /// and ToString(2, 2) gives an empty string.
        /// </summary>
        [OverloadAttribute("ToString2")]
        public String ToString(int startIndex, int endIndex)
        {
            StringBuilder sb = new StringBuilder();
            if (m_addressList.Count <= 0)
            {
                return "";
            }
            int count = 0;
            for (int i = 0; i < m_addressList.Count; i++)
            {
                if (i < startIndex)
                {
                    continue;
                }

                if (i >= endIndex)
                {
                    break;
                }

                if (count != 0)
                {
                    sb.Append(", ");
                }
                sb.Append(m_addressList[i].Address);
                count++;
            }
            return sb.ToString();
        }
    }

    class AddressIterator :
        global::Windows.Foundation.Collections.IIterator<IxneVexMail.MailAddress>,
        global::Windows.UI.Xaml.Interop.IBindableIterator
    {
        private MailAddress[] m_addressList;

        /// <summary>
        /// Starts at 0, so Current is already the first element when the iterator is created, as
        /// the iterator protocol expects.
        /// </summary>
        private int index = 0;

        /// <summary>
        /// Copies the list into an array so the iterator walks a fixed snapshot.
        /// </summary>
        public AddressIterator( List<MailAddress> mailAddressList )
        {
            m_addressList = new MailAddress[mailAddressList.Count];
            mailAddressList.CopyTo( m_addressList, 0 );
        }

        /// <summary>
        /// Advances at most to Length, so calls made after the end leave index there and keep
        /// returning false.
        /// </summary>
        public bool MoveNext()
        {
            if ( index < m_addressList.Length )
            {
                index++;
            }
            return HasCurrent;
        }

        public bool HasCurrent
        {
            get
            {
                return index < m_addressList.Length;
            }
        }

        public MailAddress Current
        {
            get
            {
                // Past the end the property returns null instead of throwing.
                if ( !HasCurrent )
                {
                    return null;
                }
                else
                {
                    return m_addressList[index];
                }
            }
        }

        Object IBindableIterator.Current
        {
            get
            {
                return Current;
            }
         }

        /// <summary>
        /// Copies from the current position onward and advances it, so consecutive GetMany calls
        /// continue where the previous one stopped; once the iterator is exhausted it returns 0.
        /// </summary>
        public uint GetMany( [WriteOnlyArray()] MailAddress[] items )
        {
            uint count = 0;
            while ( HasCurrent && count < items.Length )
            {
                items[count] = m_addressList[index];
                index++;
                count++;
            }
            return count;
        }
    }

    class VectorView :
        global::Windows.Foundation.Collections.IVectorView<IxneVexMail.MailAddress>
    {
        private MailAddress[] m_addressList;

        /// <summary>
        /// Holds an array copied at construction, so the view does not change when the collection
        /// it came from is edited later.
        /// </summary>
        internal VectorView(List<MailAddress> mailAddressList)
        {
            m_addressList = new MailAddress[mailAddressList.Count];
            mailAddressList.CopyTo(m_addressList, 0);
        }

        public MailAddress GetAt(uint index)
        {
            return this.m_addressList[(int)index];
        }

        /// <summary>
        /// Object.Equals treats two nulls as equal and otherwise calls the stored element's Equals;
        /// on a miss index is left at 0 and false is returned.
        /// </summary>
        public bool IndexOf(MailAddress value, out uint index)
        {
            index = 0; 
            for (int i = 0; i < (int)m_addressList.Length; i++)
            {
                if ( Object.Equals( m_addressList[i],value))
                {
                    index = (uint)i;
                    return true;
                }
            }
            return false;
        }

        public IIterator<MailAddress> First()
        {
            // The array is wrapped in a new List because AddressIterator takes a List, and the
            // iterator then copies it again.
            return new AddressIterator( new List<MailAddress>( m_addressList ) );
        }

        public uint GetMany( uint startIndex,[WriteOnlyArray()] MailAddress[] items)
        {
            uint count = 0;
            for ( int i = (int)startIndex; count < items.Length && i < (int)m_addressList.Length; i++)
            {
                items[count] = m_addressList[i];
                count++;
            }
            return count;
        }

        public uint Size
        {
            get {   return (uint)this.m_addressList.Length; }
        }
    }
}
