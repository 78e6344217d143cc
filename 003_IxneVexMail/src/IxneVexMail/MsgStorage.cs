/*
 * Wraps one COM structured-storage node of an Outlook MSG file, loading its sub-storages as child
 * MsgStorage objects and its streams as MsgStream entries. Load walks the elements once. It types
 * each child by its name prefix and flags an attachment whose storage holds an embedded message.
 * GetFileName, GetContent and GetMimeTag branch on that flag. For an embedded message, GetContent
 * rebuilds a standalone MSG file in memory and needs the root storage for its named-property map.
 * Dispose releases the held COM storage and, on an explicit call, the children too.
 */
using MAPIProperties = IxneVexMail.FieldCode;
using MsgPropertyTag = IxneVexMail.FieldCode;
using MsgPropertyCollection = IxneVexMail.MsgPropertyList;
using System;
using System.Text;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using System.Net.Sockets;
using System.Security;

using IxneVexMail;

namespace IxneVexMail
{
    internal partial class MsgStorage : IDisposable
    {
        /// <summary>
        /// COM storage set by Load and released in Dispose; copies made by Clone keep it null
        /// because the private constructor never calls Load.
        /// </summary>
        private IxneVexMail.SStorage.IStorage _storage;
        /// <summary>
        /// Set by Load when a child named __substg1.0_3701000D is enumerated; it switches the
        /// attachment accessors to embedded-message handling.
        /// </summary>
        private bool _hasEmbeddedMessage;
        private bool _disposed;

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// An embedded message yields its display name, else the first child's subject, plus ".msg"
        /// (e.g. "Report" becomes "Report.msg", or just ".msg" if both are empty). A file
        /// attachment tries the long filename, then the short one, then the display name, and
        /// returns "" if all are empty.
        /// </summary>
        public string GetFileName(Encoding encoding)
        {
            _streams.GetText(MAPIProperties.PR_ATTACH_METHOD, encoding);

            string sFilename = "";
            if (_hasEmbeddedMessage)
            {
                sFilename = _streams.GetText(MAPIProperties.PR_DISPLAY_NAME, encoding);
                if (sFilename.Length == 0)
                {
                    // The first child is read as the embedded message storage.
                    if (_children.Count > 0)
                    {
                        sFilename = _children[0].Streams.GetText(MAPIProperties.PR_SUBJECT, encoding);
                    }
                }
                sFilename = sFilename + ".msg";
            }
            else
            {
                sFilename = _streams.GetText(MAPIProperties.PR_ATTACH_LONG_FILENAME, encoding);
                if (sFilename.Length == 0)
                {
                    sFilename = _streams.GetText(MAPIProperties.PR_ATTACH_FILENAME, encoding);
                }

                if (sFilename.Length == 0)
                {
                    sFilename = _streams.GetText(MAPIProperties.PR_DISPLAY_NAME, encoding);
                }

            }

            return sFilename;
        }

        /// <summary>
        /// Copies the embedded message storage into a new in-memory docfile and adds the root's
        /// named-property map. It widens the property stream header, then reads the whole backing
        /// buffer out as the bytes of a standalone MSG file.
        /// </summary>
        private byte[] BuildEmbeddedMessage(MsgStorage root)
        {
            byte[] streamRaw = new byte[0];

            // No child means nothing to copy, so an empty array comes back.
            if (_children.Count == 0)
                return streamRaw;

            bool bFoundProperties = true;
            IxneVexMail.SStorage.ILockBytes iLockBytes = null;
            IxneVexMail.SStorage.IStorage iStorage = null;
            IxneVexMail.SStorage.IStorage nameID = null;

            try
            {
                // Backing bytes live in a new HGLOBAL that is freed when the lock bytes are
                // released.
                IxneVexMail.SStorage.CreateILockBytesOnHGlobal(IntPtr.Zero, true, out iLockBytes);

                IxneVexMail.SStorage.StgCreateDocfileOnILockBytes(iLockBytes, (IxneVexMail.SStorage.STGM.CREATE | IxneVexMail.SStorage.STGM.READWRITE | IxneVexMail.SStorage.STGM.SHARE_EXCLUSIVE | IxneVexMail.SStorage.STGM.DIRECT), 0, out iStorage);

                // Copies every stream and sub-storage of the embedded message into the new root.
                _children[0].Storage.CopyTo(0, null, IntPtr.Zero, iStorage);

                iLockBytes.Flush();

                iStorage.Commit(0);

                // The embedded message has no named-property map of its own. The root's
                // __nameid_version1.0 is copied in so named property ids still resolve, and the
                // method throws if the root lacks it.
                nameID = iStorage.CreateStorage("__nameid_version1.0", IxneVexMail.SStorage.STGM.DIRECT | IxneVexMail.SStorage.STGM.READWRITE | IxneVexMail.SStorage.STGM.CREATE | IxneVexMail.SStorage.STGM.SHARE_EXCLUSIVE, 0, 0);

                MsgStorage nameidStorage = root.Children.FindByName("__nameid_version1.0");

                if (nameidStorage == null)
                    throw new Exception("No nameid storage found!");

                nameidStorage.Storage.CopyTo(0, null, IntPtr.Zero, nameID);

                MsgStream propStream = _children[0].Streams.FindByName("__properties_version1.0");
                if (propStream == null)
                {
                    bFoundProperties = false;
                }

                if (propStream != null)
                {
                    // The header grows from 24 to 32 bytes, the size the MSG format uses at a
                    // top-level message. In a 100-byte stream, bytes 0–23 stay, 24–31 become zero,
                    // and the old bytes 24–99 land at 32–107 (108 bytes in all).
                    byte[] propertiesRaw = _children[0].Streams.FindByName("__properties_version1.0").Data;

                    byte[] propertiesRaw2 = new byte[propertiesRaw.Length + 8];

                    Buffer.BlockCopy(propertiesRaw, 0, propertiesRaw2, 0, 24);

                    Buffer.BlockCopy(propertiesRaw, 24, propertiesRaw2, 32, propertiesRaw.Length - 24);

                    // The copied stream is destroyed and recreated because its length changes.
                    iStorage.DestroyElement("__properties_version1.0");

                    System.Runtime.InteropServices.ComTypes.IStream istream = iStorage.CreateStream("__properties_version1.0", IxneVexMail.SStorage.STGM.READWRITE | IxneVexMail.SStorage.STGM.SHARE_EXCLUSIVE, 0, 0);

                    istream.Write(propertiesRaw2, propertiesRaw2.Length, IntPtr.Zero);

                    SStorage.Release(istream);
                }

                // Commit and flush first so the lock bytes hold the finished file before its size
                // is read.
                iStorage.Commit(0);

                iLockBytes.Flush();

                System.Runtime.InteropServices.ComTypes.STATSTG statstg;

                // Flag 1 skips the element name; only cbSize is needed to size the buffer.
                iLockBytes.Stat(out statstg, 1);

                byte[] numArray = new byte[statstg.cbSize];

                iLockBytes.ReadAt(0L, numArray, numArray.Length, null);

                streamRaw = numArray;
            }
            finally
            {
                // Released whether or not copying threw, so the in-memory file is freed on failure
                // too.
                if (nameID != null)
                    SStorage.Release(nameID);

                if (iStorage != null)
                    SStorage.Release(iStorage);

                if (iLockBytes != null)
                    SStorage.Release(iLockBytes);
            }

            // Without a property stream the built file is discarded and an empty array returned.
            if (bFoundProperties == false)
            {
                streamRaw = new byte[0];
            }

            return streamRaw;
        }

        /// <summary>
        /// Embedded messages are rebuilt as MSG bytes; other attachments return the raw
        /// PR_ATTACH_DATA_BIN stream.
        /// </summary>
        public byte[] GetContent(MsgStorage root)
        {
            byte[] rawStream = new byte[0];
            if (_hasEmbeddedMessage)
            {
                return BuildEmbeddedMessage(root);
            }

            rawStream = _streams.GetBytes(MAPIProperties.PR_ATTACH_DATA_BIN);

            return rawStream;
        }

        /// <summary>
        /// Only file attachments carry a MIME tag here; an embedded message gives "".
        /// </summary>
        public string GetMimeTag()
        {
            if (!_hasEmbeddedMessage)
            {
                return this._streams.GetString(MAPIProperties.PR_ATTACH_MIME_TAG);
            }

            return "";
        }

        /// <summary>
        /// Children are disposed only on an explicit Dispose, while the own COM storage is released
        /// on any call. The flag makes repeat calls do nothing.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (_disposed == false)
            {
                if (disposing)
                {
                    _children.Dispose();
                }


                if (_storage != null)
                {
                    SStorage.Release(_storage);
                    _storage = null;
                }

                _disposed = true;
            }
        }

        private string _name = "";
        private MsgStorageCollection _children = new MsgStorageCollection();
        private EntryCollection _streams = new EntryCollection();
        private MsgStorageType _type = MsgStorageType.Message;
        
        /// <summary>
        /// Loads at once, so the given storage is enumerated and held from construction on.
        /// </summary>
        public MsgStorage(string name, IxneVexMail.SStorage.IStorage storage, MsgStorageType type)
        {
            _name = name;
            _type = type;
            Load(storage);
        }

        /// <summary>
        /// Used by Clone to build a node without touching COM storage.
        /// </summary>
        private MsgStorage(string name, MsgStorageType type)
        {
            _name = name;
            _type = type;
        }
        /// <summary>
        /// Deep copy of names, types, streams and children; the result holds no COM storage.
        /// </summary>
        public MsgStorage Clone()
        {
            MsgStorage ot = new MsgStorage(_name, _type);

            for (int i = 0; i < _streams.Count; i++)
            {
                ot._streams.Add(_streams[i].Clone());
            }

            for (int i = 0; i < _children.Count; i++)
            {
                ot._children.Add(_children[i].Clone());
            }            

            return ot;
        }


        public MsgStorageType Type
        {
            get
            {
                return _type;
            }
        }

        public string Name
        {
            get
            {
                return _name;
            }

            set
            {
                _name = value;
            }
        }

        public IxneVexMail.SStorage.IStorage Storage
        {
            get
            {
                return _storage;
            }
        }

        public MsgStorageCollection Children
        {
            get
            {
                return _children;
            }
        }

        public EntryCollection Streams
        {
            get
            {
                return _streams;
            }
        }

        /// <summary>
        /// The first stream whose name starts, case-insensitively, with __properties_version1.0
        /// supplies the list; when there is none an empty list is returned.
        /// </summary>
        public MsgPropertyCollection GetProperties()
        {
            for (int i = 0; i < _streams.Count; i++)
            {
                if (string.Compare(_streams[i].Name, 0, "__properties_version1.0", 0, "__properties_version1.0".Length, true) == 0)
                {
                    return _streams[i].Properties;
                }
            }

            return new MsgPropertyCollection();	
        }

        /// <summary>
        /// Returns the first stream whose PropertyId equals the tag, or null.
        /// </summary>
        public MsgStream FindStream(MsgPropertyTag offType)
        {
            MsgStream a;
            for (int i = 0; i < _streams.Count; i++)
            {
                a = _streams[i];
                if (a.PropertyId == offType)
                {
                    return a;
                }
            }

            return null;
        }

        public void LoadStreams()
        {           
            for (int i = 0; i < _streams.Count; i++)
            {
                _streams[i].Load();                
            }
        }

        /// <summary>
        /// Drops only the first stream with that tag, then removes the tag from every property
        /// stream so the two stay consistent.
        /// </summary>
        public void RemoveStream(MsgPropertyTag offType)
        {
            for (int i = 0; i < _streams.Count; i++)
            {
                if (_streams[i].PropertyId == offType)
                {
                    _streams.RemoveAt(i);
                    break;
                }
            }

            for (int i = 0; i < _streams.Count; i++)
            {
                MsgStream item = _streams[i];
                if (string.Compare(item.Name, 0, "__properties_version1.0", 0, "__properties_version1.0".Length, true) == 0)
                {
                    item.Properties.Remove(offType);
                }
            }
        }

        private IxneVexMail.SStorage.IStorage OpenChildStorage(string storageName)
        {
            // Opened read-only and exclusive; it is released by that child's own Dispose.
            return _storage.OpenStorage(storageName, IntPtr.Zero, IxneVexMail.SStorage.STGM.DIRECT | IxneVexMail.SStorage.STGM.READ | IxneVexMail.SStorage.STGM.SHARE_EXCLUSIVE, IntPtr.Zero, 0);            
        }

        /// <summary>
        /// Enumerates the elements one at a time until Next fetches fewer than one. Storages become
        /// typed children and streams become entries.
        /// </summary>
        public void Load(IxneVexMail.SStorage.IStorage storage)
        {            
            _storage = storage;
            IxneVexMail.SStorage.IEnumSTATSTG enumStorages = null;
            System.Runtime.InteropServices.ComTypes.STATSTG[] pStatstg = null;

            try
            {
                _storage.EnumElements(0, IntPtr.Zero, 0, out enumStorages);

				while(true)
				{
					uint ulFetched = 0;
					pStatstg = new System.Runtime.InteropServices.ComTypes.STATSTG[1];

					enumStorages.Next(1, pStatstg, out ulFetched);

					if (ulFetched != 1)
						break;

					System.Runtime.InteropServices.ComTypes.STATSTG st = pStatstg[0];
					string name = st.pwcsName;

					// A child whose name matches no known prefix inherits this node's type.
					MsgStorageType type = _type;

					if ((string.Compare(name, 0, "__attach_version1.0_#", 0, "__attach_version1.0_#".Length, true) == 0))
					{
						type = MsgStorageType.Attachment;
					}
					else if ((string.Compare(name, 0, "__recip_version1.0_#", 0, "__recip_version1.0_#".Length, true) == 0))
					{
						type = MsgStorageType.Recipient;
					}
					else if ((string.Compare(name, 0, "__substg1.0_3701000D", 0, "__substg1.0_3701000D".Length, true) == 0))
					{
						type = MsgStorageType.EmbeddedMessage;
						this._hasEmbeddedMessage = true;
					}
					else if ((string.Compare(name, 0, "__nameid_version1.0", 0, "__nameid_version1.0".Length, true) == 0))
					{
						type = MsgStorageType.NameId;
					}

					// Type 1 is a storage element and type 2 a stream; other kinds are skipped.
					if (st.type == 1)
					{
						MsgStorage child = new MsgStorage(name, OpenChildStorage(name), type);
						_children.Add(child);
					}
					else if (st.type == 2)
					{
						// Streams take this node's type, not the prefix-derived one, and keep a
						// reference to the storage being loaded.
						MsgStream attachment = new MsgStream(name, (int)st.cbSize, storage, _type);
						_streams.Add(attachment);
					}
				}
            }
            finally
            {
                if (enumStorages != null)
                    SStorage.Release(enumStorages);
            }
		}
    }
}
