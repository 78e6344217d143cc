/*
 * Builds a tree from a compound-file storage: each entity wraps one IStorage, turns its child
 * storages into child entities and its streams into property objects, and notes from child names
 * whether it holds an embedded message. EnumStorages runs from the public constructor and recurses
 * through the constructors of the child entities, so the whole tree is read at construction.
 * Callers then read names, data bytes and property streams; for an embedded message, GetDataBytes
 * copies the inner storage into a new in-memory compound file. Each entity owns its COM storage
 * and its children, and Dispose releases them children first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Runtime.InteropServices;

namespace IxneVexMail
{
    class MSGStructEntity : IDisposable
    {
        /// <summary>
        /// Assigned by EnumStorages and held until Dispose releases it; it stays null in clones and
        /// after disposal.
        /// </summary>
        private SStorage.IStorage rootStorage;
        /// <summary>
        /// Set only by EnumStorages, when a child storage name starts with the embedded-message
        /// prefix; it switches GetFileName, GetDataBytes and GetEntityClass to their embedded
        /// branches.
        /// </summary>
        private bool isMessageEmbedded;
        private bool isDisposed = false;

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// For an embedded message with an empty display name and a first child whose subject is
        /// "Report", the result is "Report.msg"; if both are empty it is ".msg". For other
        /// attachments it tries the long file name, then the short name, then the display name, and
        /// may return "".
        /// </summary>
        public string GetFileName(Encoding encoding)
        {
            lstProps.GetStringProp(PropertyId.AttachExtension, encoding);

            string fileName = "";

            if (isMessageEmbedded == true)
            {
                fileName = lstProps.GetStringProp(PropertyId.DisplayName, encoding);

                if (fileName.Length == 0 && entities.Count > 0)
                    fileName = entities[0].lstProps.GetStringProp(PropertyId.Subject, encoding);

                fileName += ".msg";
            }
            else
            {
                fileName = lstProps.GetStringProp(PropertyId.AttachLongFileName, encoding);

                if (fileName.Length == 0)
                    fileName = lstProps.GetStringProp(PropertyId.AttachFileName, encoding);

                if (fileName.Length == 0)
                    fileName = lstProps.GetStringProp(PropertyId.DisplayName, encoding);
            }

            return fileName;
        }

        /// <summary>
        /// Copies the first child entity's storage, which is the inner message, into a new
        /// in-memory compound file. It adds the named-property storage taken from embedEntity,
        /// widens the properties stream header and returns the whole file as bytes. With no child
        /// entities it returns an empty array at once.
        /// </summary>
        private byte[] GetMsgStorageBytes(MSGStructEntity embedEntity)
        {
            byte[] bytes = null;
            SStorage.IStorage stgMsg = null;
            SStorage.IStorage stgNameRoot = null;
            SStorage.ILockBytes lbMsg = null;
            System.Runtime.InteropServices.ComTypes.STATSTG statMsg;

            byte[] msgStorageBytes = new byte[0];

            if (entities.Count <= 0)
                return msgStorageBytes;

            // Cleared when the copied message has no properties stream; the storage is still built
            // and released, but an empty array is returned at the end.
            bool embededValue = true;

            try
            {
                // The call allocates the backing memory, and the true flag frees it when lbMsg is
                // released in the finally block.
                SStorage.CreateILockBytesOnHGlobal(System.IntPtr.Zero, true, out lbMsg);

                SStorage.StgCreateDocfileOnILockBytes(
                    lbMsg,
                    SStorage.STGM.READWRITE
                        | SStorage.STGM.SHARE_EXCLUSIVE
                        | SStorage.STGM.DIRECT
                        | SStorage.STGM.CREATE,
                    0,
                    out stgMsg);

                entities[0].rootStorage.CopyTo(
                    0,
                    null,
                    System.IntPtr.Zero,
                    stgMsg
                    );

                lbMsg.Flush();

                stgMsg.Commit(0);

                stgNameRoot = stgMsg.CreateStorage(
                    "__nameid_version1.0",
                    SStorage.STGM.READWRITE
                        | SStorage.STGM.SHARE_EXCLUSIVE
                        | SStorage.STGM.DIRECT
                        | SStorage.STGM.CREATE,
                    0,
                    0);

                // The named-property storage is looked up among embedEntity's children by full
                // name, ignoring case. Without it the method throws, and the finally block still
                // releases the COM objects.
                MSGStructEntity entNameRoot = embedEntity.entities.GetEntityByName("__nameid_version1.0");

                if (entNameRoot == null)
                    throw new System.Exception("No nameid storage found!");

                entNameRoot.rootStorage.CopyTo(
                    0,
                    null,
                    System.IntPtr.Zero,
                    stgNameRoot
                    );

                MSGStructProp propertyStorage = entities[0].lstProps.GetPropsByPropertyName("__properties_version1.0");

                if (propertyStorage == null)
                {
                    embededValue = false;
                }

                if (propertyStorage != null)
                {
                    byte[] oldPropertyBytes = entities[0].lstProps.GetPropsByPropertyName("__properties_version1.0").streamBytes;

                    //an embedded message has a 24-byte property header, a top-level message needs 32 bytes
                    byte[] propertyBytes = new byte[oldPropertyBytes.Length + 8];

                    // For a 100-byte stream the new array has 108 bytes: bytes 0 to 23 are copied
                    // unchanged, bytes 24 to 99 move to 32 to 107, and 24 to 31 stay zero.
                    System.Buffer.BlockCopy(oldPropertyBytes, 0, propertyBytes, 0, 24);

                    System.Buffer.BlockCopy(
                        oldPropertyBytes,
                        24,
                        propertyBytes,
                        32,
                        oldPropertyBytes.Length - 24
                    );

                    // The copied stream is destroyed and created again so that it holds exactly
                    // the widened bytes.
                    stgMsg.DestroyElement("__properties_version1.0");

                    System.Runtime.InteropServices.ComTypes.IStream propertyStream =
                        stgMsg.CreateStream("__properties_version1.0",
                        SStorage.STGM.READWRITE | SStorage.STGM.SHARE_EXCLUSIVE,
                        0,
                        0);

                    propertyStream.Write(propertyBytes, propertyBytes.Length, System.IntPtr.Zero);
                    Marshal.ReleaseComObject(propertyStream);
                }

                stgMsg.Commit(0);

                lbMsg.Flush();
                // After the final flush, the size of the lock bytes is the length of the whole
                // compound file, which ReadAt then copies out from offset zero.
                lbMsg.Stat(out statMsg, 1);
                bytes = new byte[statMsg.cbSize];
                lbMsg.ReadAt(0, bytes, bytes.Length, null);
                msgStorageBytes = bytes;
            }
            finally
            {

                // The COM objects are released in the reverse order of their creation, whether the
                // copy succeeded or threw.
                if (stgNameRoot != null)
                    Marshal.ReleaseComObject(stgNameRoot);

                if (stgMsg != null)
                    Marshal.ReleaseComObject(stgMsg);

                if (lbMsg != null)
                    Marshal.ReleaseComObject(lbMsg);
            }

            if (embededValue == false)
                msgStorageBytes = new byte[0];

            return msgStorageBytes;
        }

        /// <summary>
        /// For an ordinary attachment it returns the attachment data property; for an embedded
        /// message it rebuilds a standalone storage through GetMsgStorageBytes.
        /// </summary>
        public byte[] GetDataBytes(MSGStructEntity embedEntity)
        {
            byte[] data = new byte[0];

            if (isMessageEmbedded == false)
            {
                data = lstProps.GetBytes(PropertyId.AttachData);
                return data;
            }

            return GetMsgStorageBytes(embedEntity);
        }

        /// <summary>
        /// Only entities that hold no embedded message report a message class; embedded-message
        /// entities return "".
        /// </summary>
        public string GetEntityClass()
        {
            if (isMessageEmbedded == false)
                return lstProps.GetStringProp(PropertyId.MessageClass);
            else
                return "";
        }

        /// <summary>
        /// When called from Dispose, child entities are disposed before this entity's storage is
        /// released; the storage is released whether or not disposing is true, and the flag makes
        /// any later call do nothing.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (isDisposed == false)
            {
                if (disposing == true)
                {
                    entities.Dispose();
                }

                if (rootStorage != null)
                {
                    Marshal.ReleaseComObject(rootStorage);
                    rootStorage = null;
                }

                isDisposed = true;
            }
        }

        private string m_entityName = "";

        /// <summary>
        /// Child entities built from child storages; this entity owns them and disposes them with
        /// itself.
        /// </summary>
        private MSGStructEntityList entities =
            new MSGStructEntityList();

        /// <summary>
        /// Properties built from this storage's streams, in enumeration order.
        /// </summary>
        private MSGStructPropertyList lstProps = new MSGStructPropertyList();

        /// <summary>
        /// Passed on to properties and, unless a child name chooses another value, to child
        /// entities.
        /// </summary>
        private MSGPropEncoding encoding = MSGPropEncoding.Default;

        /// <summary>
        /// Reads the whole subtree at once; the given storage becomes owned by this entity and is
        /// released in Dispose.
        /// </summary>
        public MSGStructEntity(string name, SStorage.IStorage storage, MSGPropEncoding encoding)
        {
            m_entityName = name;
            this.encoding = encoding;

            EnumStorages(storage);
        }

        /// <summary>
        /// Used only by Clone; it leaves rootStorage null and reads nothing.
        /// </summary>
        private MSGStructEntity(string name, MSGPropEncoding encoding)
        {
            m_entityName = name;
            this.encoding = encoding;
        }

        /// <summary>
        /// Deep copies the properties and the child entities through their own Clone. The copy gets
        /// no root storage and keeps isMessageEmbedded false, so it holds only the parsed data.
        /// </summary>
        public MSGStructEntity Clone()
        {
            MSGStructEntity entity = new MSGStructEntity(m_entityName, encoding);

            for (int propIndex = 0; propIndex < lstProps.Count; propIndex++)
                entity.lstProps.Add(lstProps[propIndex].Clone());

            for (int entityIndex = 0; entityIndex < entities.Count; entityIndex++)
                entity.entities.Add(entities[entityIndex].Clone());

            return entity;
        }

        public MSGPropEncoding MsgPropEncoding
        {
            get
            {
                return encoding;
            }
        }

        public string EntityName
        {
            get
            {
                return m_entityName;
            }

            set
            {
                m_entityName = value;
            }
        }

        public SStorage.IStorage RootStorage
        {
            get
            {
                return rootStorage;
            }
        }

        public MSGStructEntityList Entities
        {
            get
            {
                return entities;
            }
        }

        public MSGStructPropertyList Props
        {
            get
            {
                return lstProps;
            }
        }

        //get the parsed properties stream of the entity
        public MSGPropertyStream GetPropertyStream()
        {
            // The stream name is matched as a prefix, ignoring case; when none matches, a new
            // empty MSGPropertyStream is returned instead of null.
            for (int index = 0; index < lstProps.Count; index++)
            {
                MSGStructProp current = lstProps[index];

                if (string.Compare(current.propertyName, 0, "__properties_version1.0", 0, "__properties_version1.0".Length, true) == 0)
                    return current.propertyStream;
            }

            return new MSGPropertyStream();
        }

        /// <summary>
        /// Returns the first property with that id, or null.
        /// </summary>
        public MSGStructProp GetProperty(PropertyId propertyId)
        {
            for (int index = 0; index < lstProps.Count; index++)
            {
                MSGStructProp current = lstProps[index];

                if (current.propertyId == propertyId)
                    return current;
            }

            return null;
        }

        public void CommitProps()
        {
            for (int index = 0; index < lstProps.Count; index++)
                lstProps[index].Commit();
        }

        /// <summary>
        /// Removes only the first list entry with that id, then removes the id from every
        /// properties stream's parsed contents.
        /// </summary>
        public void RemoveProperty(PropertyId propertyId)
        {
            for (int index = 0; index < lstProps.Count; index++)
            {
                if (lstProps[index].propertyId == propertyId)
                {
                    lstProps.RemoveAt(index);
                    break;
                }
            }

            for (int index = 0; index < lstProps.Count; index++)
            {
                MSGStructProp current = lstProps[index];

                if (string.Compare(current.propertyName, 0, "__properties_version1.0", 0, "__properties_version1.0".Length, true) == 0)
                    current.propertyStream.RemoveProperty(propertyId);
            }
        }

        /// <summary>
        /// The opened child storage is handed to the child entity built from it, which owns and
        /// later releases it.
        /// </summary>
        private SStorage.IStorage OpenRootStorage(string fileName)
        {
            return rootStorage.OpenStorage(
                 fileName,
                 System.IntPtr.Zero,
                 SStorage.STGM.SHARE_EXCLUSIVE,
                 System.IntPtr.Zero,
                 0);
        }

        /// <summary>
        /// Enumerates every element of the given storage. Child storages become child entities that
        /// enumerate themselves in turn, and streams become properties. The storage is kept as
        /// rootStorage even if enumeration throws.
        /// </summary>
        public void EnumStorages(SStorage.IStorage rootStoragePointer)
        {
            rootStorage = rootStoragePointer;

            uint fetched;
            SStorage.IEnumSTATSTG ppenum = null;

            try
            {
                rootStorage.EnumElements(0, System.IntPtr.Zero, 0, out ppenum);

                while (true)
                {
                    System.Runtime.InteropServices.ComTypes.STATSTG[] array1 =
                       new System.Runtime.InteropServices.ComTypes.STATSTG[1];

                    string objName;

                    System.Runtime.InteropServices.ComTypes.STATSTG nextStat;

                    // Elements are fetched one at a time; any fetched count other than 1 ends the
                    // loop.
                    ppenum.Next(1, array1, out fetched);

                    if (fetched != 1)
                        break;

                    // Reset for each element, so a name matching no prefix keeps this entity's
                    // encoding.
                    MSGPropEncoding subEntityEncoding = encoding;

                    nextStat = array1[0];
                    objName = nextStat.pwcsName;

                    if (string.Compare(objName, 0, "__attach_version1.0_#", 0, "__attach_version1.0_#".Length, true) == 0)
                    {
                        subEntityEncoding = MSGPropEncoding.Attachment;
                    }
                    else if (string.Compare(objName, 0, "__recip_version1.0_#", 0, "__recip_version1.0_#".Length, true) == 0)
                    {
                        subEntityEncoding = MSGPropEncoding.Recipient;
                    }
                    else if (string.Compare(objName, 0, "__substg1.0_3701000D", 0, "__substg1.0_3701000D".Length, true) == 0)
                    {
                        subEntityEncoding = MSGPropEncoding.EmbeddedMessage;
                        isMessageEmbedded = true;
                    }
                    else if (string.Compare(objName, 0, "__nameid_version1.0", 0, "__nameid_version1.0".Length, true) == 0)
                    {
                        subEntityEncoding = MSGPropEncoding.NameId;
                    }

                    // Entries of type 1 are opened as child storages and become child entities;
                    // entries of type 2 become properties sized by cbSize; any other type is
                    // skipped.
                    switch (nextStat.type)
                    {
                        case (int)0x01:
                            {
                                MSGStructEntity entity = new MSGStructEntity(objName, OpenRootStorage(objName), subEntityEncoding);
                                entities.Add(entity);
                                break;
                            }
                        case (int)0x02:
                            {
                                // Properties get this entity's encoding, not subEntityEncoding,
                                // and read from rootStoragePointer.
                                MSGStructProp prop = new MSGStructProp(objName, (int)nextStat.cbSize, rootStoragePointer, encoding);
                                lstProps.Add(prop);
                                break;
                            }
                    }
                }
            }
            finally
            {
                // The enumerator is released even when building a child entity or property throws.
                if (ppenum != null)
                    Marshal.ReleaseComObject(ppenum);
            }
        }
    }
}
