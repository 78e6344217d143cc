/*
 * Wraps one node of an OLE structured storage tree. LoadStorage enumerates a COM IStorage, turning
 * each child storage into a nested msstorage (opened and loaded recursively) and each stream into
 * an element, and tags child storages by name prefix. Queries such as GetMsgLocation, GetMsgBytes
 * and GetProperties then read from the loaded elements and child storages. For a storage holding
 * an embedded message, GetNamedProperties builds an in-memory docfile from the first child storage
 * plus another node's named-property storage and returns its bytes. Dispose releases the COM
 * storage and disposes the children, so any use of MsStorage must come before it.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;

namespace IxneVexMail
{
    /// <summary>
    /// Summary description for msstorage.
    /// </summary>
    internal class msstorage : IDisposable
    {
        #region private variables and functions

        private string m_name = "";

        /// <summary>
        /// Child storages in enumeration order; GetMsgLocation and GetNamedProperties read from
        /// index 0.
        /// </summary>
        private msstorages m_substorages = new msstorages();
        private elements m_elements = new elements();
        private SStorage.IStorage m_storage;
        /// <summary>
        /// Set by LoadStorage when a child storage whose name starts with __substg1.0_3701000D is
        /// found; it switches GetMsgLocation, GetMsgBytes and GetMsgClassName to their attachment
        /// paths.
        /// </summary>
        private bool m_attachment = false;        
        private bool m_bDisposed = false;
        /// <summary>
        /// Type given by the parent; streams of this storage are tagged with it, and child storages
        /// inherit it unless their name prefix selects another.
        /// </summary>
        private STORAGEINFOELEMENT m_type = STORAGEINFOELEMENT.NONE;

        /// <summary>
        /// Opens a direct child by name with exclusive sharing; the returned COM object is handed
        /// to the new child msstorage, whose Dispose releases it.
        /// </summary>
        private SStorage.IStorage OpenStorage(string substorageName)
        {
            return m_storage.OpenStorage(substorageName, System.IntPtr.Zero,
                SStorage.STGM.SHARE_EXCLUSIVE, System.IntPtr.Zero, 0);
        }

        #endregion

        #region constructor and dispose function
        /// <summary>
        /// Constructs a structured storage object with the directory root
        /// name and storage object provided
        /// </summary>
        /// <param name="name">Structured Storage root name</param>
        /// <param name="storage">The object for the structured storage
        ///        which will be 'rooted' in this structured storage
        ///        directory entry</param>
        /// <param name="type">The message type</param>
        public msstorage(string name, SStorage.IStorage storage, STORAGEINFOELEMENT type)
        {
            m_name = name;
            m_type = type;
            LoadStorage(storage);
        }

        /// <summary>
        /// Used only by Clone: it loads nothing and leaves m_storage null, so the copy holds no COM
        /// object and m_attachment stays false.
        /// </summary>
        private msstorage(string name, STORAGEINFOELEMENT type)            
        {
            m_name = name;
            m_type = type;        
        }

        /// <summary>
        /// Performs the actual work associated with
        /// freeing resources and disposing of the object.
        /// </summary>
        /// <param name="disposing">
        /// True if called from Dispose(void), false otherwise
        /// </param>
        /// <returns>None</returns>
        private void Dispose(bool disposing)
        {
            if(!m_bDisposed)
            {
                if(disposing)
                {
                    //dispose managed resource
                    m_substorages.Dispose();
                }
                // The COM storage is released whether or not disposing is true, and the field is
                // nulled so a second call cannot release it again.
                if(m_storage != null)
                {
                    Marshal.ReleaseComObject(m_storage);
                    m_storage = null;
                }
                m_bDisposed = true;
            }
        }

        #endregion

        #region implement IDisposable
        /// <summary>
        /// Frees resources and releases them
        /// </summary>
        /// <returns>None</returns>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion

        /// <summary>
        /// Attachments use their long file name, else the short name from the first child storage,
        /// then get .msg appended, so an attachment with neither name yields just ".msg". Other
        /// messages try the message path, then the original message path, then the long attachment
        /// file name, returning an empty string if all are empty.
        /// </summary>
        public string GetMsgLocation(Encoding oEncoding)
        {            
            m_elements.GetElementString(StorageProperty.FILEINCABFILE, oEncoding);

            string retValue = "";

            if(m_attachment)
            {
                retValue = m_elements.GetElementString(StorageProperty.ATTACHLONGFILENAME, oEncoding);

                if(retValue.Length == 0)
                {
                    // Falls back to the short file name held in the first child storage.
                    if(m_substorages.Count > 0)
                       retValue = m_substorages[0].m_elements.GetElementString(StorageProperty.ATTACHFILENAME, oEncoding);
                }

                retValue += ".msg";
            }
            else
            {
                retValue = m_elements.GetElementString(StorageProperty.MESSAGEPATH, oEncoding);

                if(retValue.Length == 0)
                {
                    retValue = m_elements.GetElementString(StorageProperty.ORIGINALMESSAGEPATH, oEncoding);
                }

                if(retValue.Length == 0)
                {
                    retValue = m_elements.GetElementString(StorageProperty.ATTACHLONGFILENAME, oEncoding);
                }
            }
        
            return retValue;
        }

        /// <summary>
        /// Returns an empty array when there are no child storages, and also when the first child
        /// has no __properties_version1.0 stream, even though the docfile was built; throws if
        /// o_SubStorage has no __nameid_version1.0 child.
        /// </summary>
        private byte [] GetNamedProperties(msstorage o_SubStorage)
        {
            // no attachments, return new byte [0];
            byte [] retValue  = new byte[0];
            
            if(m_substorages.Count == 0)
                return retValue;
            
            bool bTrueProperty = true;
            
            // nameid storage
            SStorage.IStorage storageNameId = null;
            SStorage.IStorage storageNameIdEntry = null;

            SStorage.ILockBytes lockBytesNameId = null;

            try
            {
                // new storage in memory
                SStorage.CreateILockBytesOnHGlobal(System.IntPtr.Zero, true, out lockBytesNameId);
                // The docfile lives on the HGlobal lock bytes, so its complete byte image can
                // later be read back from lockBytesNameId.
                SStorage.StgCreateDocfileOnILockBytes(lockBytesNameId, 
                    SStorage.STGM.READWRITE|SStorage.STGM.SHARE_EXCLUSIVE|SStorage.STGM.CREATE, 0, out storageNameId);

                // Copy the embedded message storage
                m_substorages[0].m_storage.CopyTo(0, null, System.IntPtr.Zero, storageNameId);

                lockBytesNameId.Flush();
                storageNameId.Commit(0);

                // Adds an empty named-property storage that the CopyTo below fills from
                // o_SubStorage's __nameid_version1.0 child.
                storageNameIdEntry = storageNameId.CreateStorage("__nameid_version1.0",
                    SStorage.STGM.READWRITE|SStorage.STGM.SHARE_EXCLUSIVE|SStorage.STGM.CREATE,0,0);
                
                // Copy root nameid storage
                msstorage o_nameid_sub_storage =  o_SubStorage.m_substorages.GetStorageByName("__nameid_version1.0");
                        
                if(o_nameid_sub_storage == null)
                    throw(new Exception("No nameid storage found!"));
                
                o_nameid_sub_storage.m_storage.CopyTo(0, null, System.IntPtr.Zero, storageNameIdEntry);

                element o_property_element = m_substorages[0].m_elements.GetElementByName("__properties_version1.0");

                if(o_property_element == null)
                    bTrueProperty = false;

                if(o_property_element != null)
                {
                    byte [] propertyHr = m_substorages[0].m_elements.GetElementByName("__properties_version1.0").MsMemory;
                    // Grows the stream by 8 bytes: the 24-byte header stays at the start, bytes 24
                    // to 31 are left zero, and the rest shifts to offset 32. A 100-byte stream
                    // becomes 108 bytes, with old bytes 24 to 99 at 32 to 107. The stream must
                    // hold at least 24 bytes or BlockCopy throws.
                    byte [] new_property = new byte[propertyHr.Length + 8];
                    
                    // Copy property header
                    System.Buffer.BlockCopy(propertyHr, 0, new_property, 0, 24);

                    System.Buffer.BlockCopy(propertyHr, 24, new_property, 32, propertyHr.Length - 24);
                    
                    // The stream copied from the child is destroyed and recreated so the longer
                    // content replaces it instead of overwriting only its start.
                    storageNameId.DestroyElement("__properties_version1.0");

                    System.Runtime.InteropServices.ComTypes.IStream pIStream;
                    
                    pIStream = storageNameId.CreateStream("__properties_version1.0",
                        SStorage.STGM.READWRITE | SStorage.STGM.SHARE_EXCLUSIVE, 0, 0);
                    pIStream.Write(new_property, new_property.Length, System.IntPtr.Zero);
                    Marshal.ReleaseComObject(pIStream);
                }
                
                // Committing before Flush and Stat makes the size and bytes read below include the
                // rewritten property stream.
                storageNameId.Commit(0);

                // Calculate Byte stream of msg property
                System.Runtime.InteropServices.ComTypes.STATSTG lockBytesStat;
                lockBytesNameId.Flush();
                lockBytesNameId.Stat(out lockBytesStat, 1);

                // cbSize of the lock bytes is the whole docfile length, so the complete image is
                // read into one array from offset 0.
                retValue = new byte[lockBytesStat.cbSize];
                
                lockBytesNameId.ReadAt(0, retValue, retValue.Length, null);
            }
            finally
            {
                // Runs even when an exception escapes, which still reaches the caller; each COM
                // object is released in reverse order of creation.
                if(storageNameIdEntry != null)
                    Marshal.ReleaseComObject(storageNameIdEntry);
                if(storageNameId != null)
                    Marshal.ReleaseComObject(storageNameId);
                if(lockBytesNameId != null)
                    Marshal.ReleaseComObject(lockBytesNameId);
            }

            if(bTrueProperty==false)
                retValue=new byte[0];
            
            return retValue;
        }

        /// <summary>
        /// Attachment storages return the docfile built by GetNamedProperties; others return the
        /// raw content of the MSGBYTES stream.
        /// </summary>
        public byte [] GetMsgBytes(msstorage o_SubStorage)
        {
            byte [] retValue = new byte[0];
            
            if(m_attachment)
            {
                return GetNamedProperties(o_SubStorage);
            }

            // get byte from root
            retValue = m_elements.GetElementMemory(StorageProperty.MSGBYTES);

            return retValue;
        }

        public string GetMsgClassName()
        {
            if(!m_attachment)
                return m_elements.GetElementMemoryString(StorageProperty.MESSAGECLASS);

            return "";
        }

        /// <summary>
        /// Deep copy through each element's and child's own Clone; the copy has no COM storage and
        /// m_attachment false, so GetMsgBytes on it takes the non-attachment path.
        /// </summary>
        public msstorage Clone()
        {
            msstorage o_storage = new msstorage(m_name, m_type);

            int i = 0;
            for(i=0; i<Elements.Count; i++)
            {
                o_storage.Elements.Add(Elements[i].Clone());
            }

            for(i=0; i<Substorages.Count; i++)
            {
                o_storage.Substorages.Add(Substorages[i].Clone());
            }

            return o_storage;
        }

        public properties GetProperties()
        {
            int i = 0;

            for(i=0; i<m_elements.Count; i++)
            {
                element o_element = m_elements[i];
                // Case-insensitive prefix match; the first matching stream's properties are
                // returned, or a new empty properties object if none matches, so callers never get
                // null.
                if(String.Compare(o_element.Name, 0, "__properties_version1.0", 0, "__properties_version1.0".Length, true) == 0)
                    return o_element.Properties;
            }

            return new properties();
        }

        public element GetElementByType(StorageProperty type)
        {
            int i = 0;
            
            for(i=0; i<m_elements.Count; i++)
            {
                element o_element = m_elements[i];
                if(o_element.Type == type)
                    return o_element;
            }

            return null;
        }

        /// <summary>
        /// Clears each element's content but keeps the elements in the list; child storages are not
        /// touched.
        /// </summary>
        public void Clear()
        {
            int i = 0;
            
            for(i=0; i<m_elements.Count; i++)
            {
                m_elements[i].Clear();
            }
        }

        /// <summary>
        /// Removes only the first element of that type, then drops that property from every
        /// properties stream.
        /// </summary>
        public void Remove(StorageProperty type)
        {
            int i = 0;
           
            for(i=0; i<m_elements.Count; i++)
            {
                if(m_elements[i].Type == type)
                {
                    m_elements.Remove(i);
                    break;
                }
            }

            for(i=0; i<m_elements.Count; i++)
            {
                element o_element = m_elements[i];
                if(String.Compare(o_element.Name, 0, "__properties_version1.0", 0, "__properties_version1.0".Length, true) == 0)
                    o_element.Properties.Remove(type);
            }
        }

        public void LoadStorage(SStorage.IStorage storage)
        {
            uint fetched;
            // From here this object owns the storage and releases it on Dispose.
            m_storage = storage;
            
            SStorage.IEnumSTATSTG enumerator = null;
                        
            try
            {
                m_storage.EnumElements(0, System.IntPtr.Zero, 0, out enumerator);
           

                while(true)
                {
                    System.Runtime.InteropServices.ComTypes.STATSTG [] oStat =
                        new System.Runtime.InteropServices.ComTypes.STATSTG[1];
                    // Entries are fetched one at a time; anything but one fetched marks the end
                    // and exits through the finally block.
                    enumerator.Next(1, oStat, out fetched);
                    if(fetched != 1)
                    //if is the end of enumerator
                        return;

                    System.Runtime.InteropServices.ComTypes.STATSTG stat = oStat[0];

                    string szName = stat.pwcsName;

                    // The name-derived type applies only to child storages; streams below are
                    // tagged with m_type.
                    STORAGEINFOELEMENT type = m_type;

                    if(String.Compare(szName, 0, "__attach_version1.0_#", 0, "__attach_version1.0_#".Length, true) == 0)
                    {
                        type = STORAGEINFOELEMENT.ATTACHMENT;                        
                    }
                    else if(String.Compare(szName, 0, "__recip_version1.0_#", 0, "__recip_version1.0_#".Length, true) == 0)
                    {
                        type = STORAGEINFOELEMENT.RECIPIENT;
                    }
                    else if(String.Compare(szName, 0, "__substg1.0_3701000D", 0, "__substg1.0_3701000D".Length, true) == 0)
                    {
                        type = STORAGEINFOELEMENT.MSGBYTES;
                        // Marks this storage, not the child, as holding an embedded message.
                        m_attachment = true;                        
                    }
                    else if(String.Compare(szName, 0, "__nameid_version1.0", 0, "__nameid_version1.0".Length, true) == 0)
                    {
                        type = STORAGEINFOELEMENT.NAMEDPROPERTY;                       
                    }
                    
                    // Entry types other than storage and stream are skipped.
                    switch(stat.type)
                    {
                        case 1: // IStorage
                            // The child constructor calls LoadStorage on the opened child, so the
                            // whole tree is loaded by this recursion.
                            msstorage o_sub_msstorage = new msstorage(szName, OpenStorage(szName), type);

                            m_substorages.Add(o_sub_msstorage);
                            break;
                        case 2: // IStream
                            // The element receives this storage, passed in as storage, with the
                            // name and size from the enumeration.
                            element o_sub_element = new element(szName, (int)stat.cbSize, storage, m_type);
                            m_elements.Add(o_sub_element);
                            break;
                    }
                }
            
            }
            finally
            {
                if(enumerator != null)
                    Marshal.ReleaseComObject(enumerator);
            }
        }

        #region Packaging functions

        public STORAGEINFOELEMENT Type
        {
            get
            {
                return m_type;
            }
        }

        public string Name
        {
            get
            {
                return m_name;
            }
            set
            {
                m_name = value;
            }
        }
                
        /// <summary>
        /// Exposes the COM storage without handing over ownership; it is null for clones and after
        /// Dispose.
        /// </summary>
        public SStorage.IStorage MsStorage
        {
            get
            {
                return m_storage;
            }
        }

        public msstorages Substorages
        {
            get
            {
                return m_substorages;
            }
        }

        public elements Elements
        {
            get
            {
                return m_elements;
            }
        }

        #endregion
    }
}
