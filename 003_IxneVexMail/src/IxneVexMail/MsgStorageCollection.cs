/*
 * Holds the child MsgStorage objects of one node in an untyped list. It offers indexed access,
 * case-insensitive lookup by full name or by prefix, removal by prefix, and disposal of every
 * item.
 */
using System;
using System.Collections;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using System.Net.Sockets;
using System.Security;

using IxneVexMail;

namespace IxneVexMail
{
    internal partial class MsgStorageCollection : IDisposable
    {
        private bool _disposed = false;

        public void Add(MsgStorage off)
        {
            _items.Add(off);
        }

        public void Clear()
        {
            _items.Clear();
        }

        public int Count
        {
            get
            {
                return _items.Count;
            }
        }

        public MsgStorage this[int index]
        {
            get
            {
                return _items[index] as MsgStorage;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing)
        {
            
            if (_disposed == false)
            {
                if (disposing)
                {
                    // Each item is disposed before the list is cleared; the flag turns later calls
                    // into no-ops.
                    for (int i = 0; i < this.Count; i++)
                    {
                        this[i].Dispose();
                    }

                    this.Clear();
                }


                _disposed = true;
            }
        }

        /// <summary>
        /// Case-insensitive whole-name match; gives the first hit or null.
        /// </summary>
        public MsgStorage FindByName(string name)
        {
            for (int i = 0; i < this.Count; i++)
            {
                if (string.Compare(this[i].Name, name, true) == 0)
                {
                    return this[i];
                }
            }

            return null;
        }

        /// <summary>
        /// Compares only the first partOfName.Length characters case-insensitively, so "__recip"
        /// matches "__recip_version1.0_#00000000". An empty prefix matches the first item.
        /// </summary>
        public MsgStorage FindByPrefix(string partOfName)
        {
            for (int i = 0; i < this.Count; i++)
            {
                if (string.Compare(this[i].Name, 0, partOfName, 0, partOfName.Length, true) == 0)
                {
                    return this[i];
                }
            }

            return null;
        }

        /// <summary>
        /// Disposes each item whose name starts with the prefix and keeps the rest in their
        /// original order. The kept items are gathered and the list is rebuilt, so no index shifts
        /// during the loop.
        /// </summary>
        public void RemoveByPrefix(string partOfName)
        {
            ArrayList trash = new ArrayList();

            for (int i = 0; i < _items.Count; i++)
            {
                if (string.Compare(this[i].Name, 0, partOfName, 0, partOfName.Length, true) != 0)
                {
                    trash.Add(this[i]);
                }
                else
                {
                    this[i].Dispose();
                }
            }

            _items.Clear();

            
            for (int i = 0; i < trash.Count; i++)
            {
                _items.Add(trash[i]);
            }
        }

        /// <summary>
        /// Add accepts only MsgStorage, so the indexer's "as" cast gives null only for an
        /// out-of-range slot, which throws first.
        /// </summary>
        private ArrayList _items = new ArrayList();
    }
}
