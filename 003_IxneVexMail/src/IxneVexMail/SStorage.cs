using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using OpenMcdf;

namespace IxneVexMail
{
    /// <summary>
    /// The compound-storage calls that the Outlook .msg code (MsgReadProcessor, MsgStorage,
    /// MsgStream) makes, in the shape of the ole32 structured-storage API it was written against
    /// (StgOpenStorage, ILockBytes on a memory block, IStorage, IStream). The work is done by the
    /// OpenMcdf package (RootStorage, Storage, CfbStream), so it runs on any platform. Only the
    /// members the callers use are here; Release stands for Marshal.ReleaseComObject, which throws
    /// for objects that are no COM objects.
    /// </summary>
    internal static class SStorage
    {
        private const int S_OK = 0;
        private const int S_FALSE = 1;
        private const int STG_E_FILENOTFOUND = unchecked((int)0x80030002);
        private const int STG_E_FILEALREADYEXISTS = unchecked((int)0x80030050);

        private static readonly byte[] Signature = { 0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1 };

        [Flags]
        public enum STGM
        {
            DIRECT = 0x00000000,
            READ = 0x00000000,
            WRITE = 0x00000001,
            READWRITE = 0x00000002,
            SHARE_EXCLUSIVE = 0x00000010,
            SHARE_DENY_WRITE = 0x00000020,
            CREATE = 0x00001000,
        }

        public interface ILockBytes
        {
            void ReadAt(long ulOffset, byte[] pv, int cb, int[] pcbRead);
            void WriteAt(long ulOffset, byte[] pv, int cb, int[] pcbWritten);
            void Flush();
            void Stat(out STATSTG pstatstg, int grfStatFlag);
        }

        public interface IEnumSTATSTG
        {
            void Next(uint celt, STATSTG[] rgelt, out uint pceltFetched);
        }

        public interface IStorage
        {
            IStream CreateStream(string pwcsName, STGM grfMode, int reserved1, int reserved2);
            IStream OpenStream(string pwcsName, IntPtr reserved1, STGM grfMode, int reserved2);
            IStorage CreateStorage(string pwcsName, STGM grfMode, int reserved1, int reserved2);
            IStorage OpenStorage(string pwcsName, IntPtr pstgPriority, STGM grfMode, IntPtr snbExclude, int reserved);
            void CopyTo(int ciidExclude, Guid[] rgiidExclude, IntPtr snbExclude, IStorage pstgDest);
            void Commit(int grfCommitFlags);
            void EnumElements(int reserved1, IntPtr reserved2, int reserved3, out IEnumSTATSTG ppenum);
            void DestroyElement(string pwcsName);
        }

        public static int CreateILockBytesOnHGlobal(IntPtr hGlobal, bool fDeleteOnRelease, out ILockBytes ppLkbyt)
        {
            ppLkbyt = new MemoryLockBytes();
            return S_OK;
        }

        /// <summary>
        /// S_OK when the bytes start with the compound-file signature, S_FALSE otherwise.
        /// </summary>
        public static int StgIsStorageILockBytes(ILockBytes plkbyt)
        {
            byte[] head = ((MemoryLockBytes)plkbyt).ToArray();
            if (head.Length < Signature.Length)
                return S_FALSE;

            for (int i = 0; i < Signature.Length; i++)
            {
                if (head[i] != Signature[i])
                    return S_FALSE;
            }

            return S_OK;
        }

        public static int StgOpenStorageOnILockBytes(ILockBytes plkbyt, IStorage pstgPriority, STGM grfMode, IntPtr snbExclude, uint reserved, out IStorage ppstgOpen)
        {
            MemoryLockBytes lockBytes = (MemoryLockBytes)plkbyt;
            ppstgOpen = new StorageNode(RootStorage.Open(lockBytes.Stream, StorageModeFlags.LeaveOpen));
            return S_OK;
        }

        public static int StgCreateDocfileOnILockBytes(ILockBytes plkbyt, STGM grfMode, uint reserved, out IStorage ppstgOpen)
        {
            MemoryLockBytes lockBytes = (MemoryLockBytes)plkbyt;
            lockBytes.Stream.SetLength(0);
            RootStorage root = RootStorage.Create(lockBytes.Stream, OpenMcdf.Version.V3, StorageModeFlags.LeaveOpen);
            lockBytes.Root = root;
            ppstgOpen = new StorageNode(root);
            return S_OK;
        }

        public static int StgOpenStorage(string pwcsName, IStorage pstgPriority, STGM grfMode, IntPtr snbExclude, uint reserved, out IStorage ppstgOpen)
        {
            ppstgOpen = null;
            if (!File.Exists(pwcsName))
                return STG_E_FILENOTFOUND;

            ppstgOpen = new StorageNode(RootStorage.OpenRead(pwcsName));
            return S_OK;
        }

        /// <summary>
        /// Closes what the object holds (an OpenMcdf root storage or stream); other objects need
        /// nothing.
        /// </summary>
        public static int Release(object o)
        {
            if (o is StorageNode node && node.Storage is RootStorage root)
                root.Dispose();
            else if (o is StreamNode stream)
                stream.Stream.Dispose();

            return 0;
        }

        private sealed class MemoryLockBytes : ILockBytes
        {
            public readonly MemoryStream Stream = new MemoryStream();
            public RootStorage Root;

            public byte[] ToArray()
            {
                return Stream.ToArray();
            }

            public void ReadAt(long ulOffset, byte[] pv, int cb, int[] pcbRead)
            {
                Stream.Position = ulOffset;
                int read = Stream.Read(pv, 0, cb);
                if (pcbRead != null)
                    pcbRead[0] = read;
            }

            public void WriteAt(long ulOffset, byte[] pv, int cb, int[] pcbWritten)
            {
                Stream.Position = ulOffset;
                Stream.Write(pv, 0, cb);
                if (pcbWritten != null)
                    pcbWritten[0] = cb;
            }

            public void Flush()
            {
                if (Root != null)
                    Root.Flush();
            }

            public void Stat(out STATSTG pstatstg, int grfStatFlag)
            {
                pstatstg = new STATSTG();
                pstatstg.type = 3;
                pstatstg.cbSize = Stream.Length;
            }
        }

        private sealed class StorageNode : IStorage
        {
            public readonly Storage Storage;

            public StorageNode(Storage storage)
            {
                Storage = storage;
            }

            public IStream CreateStream(string pwcsName, STGM grfMode, int reserved1, int reserved2)
            {
                if (Storage.ContainsEntry(pwcsName))
                {
                    if ((grfMode & STGM.CREATE) == 0)
                        throw new COMException("The element already exists.", STG_E_FILEALREADYEXISTS);
                    Storage.Delete(pwcsName);
                }

                return new StreamNode(Storage.CreateStream(pwcsName));
            }

            public IStream OpenStream(string pwcsName, IntPtr reserved1, STGM grfMode, int reserved2)
            {
                return new StreamNode(Storage.OpenStream(pwcsName));
            }

            public IStorage CreateStorage(string pwcsName, STGM grfMode, int reserved1, int reserved2)
            {
                if (Storage.ContainsEntry(pwcsName))
                {
                    if ((grfMode & STGM.CREATE) == 0)
                        throw new COMException("The element already exists.", STG_E_FILEALREADYEXISTS);
                    Storage.Delete(pwcsName);
                }

                return new StorageNode(Storage.CreateStorage(pwcsName));
            }

            public IStorage OpenStorage(string pwcsName, IntPtr pstgPriority, STGM grfMode, IntPtr snbExclude, int reserved)
            {
                return new StorageNode(Storage.OpenStorage(pwcsName));
            }

            public void CopyTo(int ciidExclude, Guid[] rgiidExclude, IntPtr snbExclude, IStorage pstgDest)
            {
                Storage.CopyTo(((StorageNode)pstgDest).Storage);
            }

            public void Commit(int grfCommitFlags)
            {
                if (Storage is RootStorage root)
                    root.Flush();
            }

            public void EnumElements(int reserved1, IntPtr reserved2, int reserved3, out IEnumSTATSTG ppenum)
            {
                List<STATSTG> elements = new List<STATSTG>();
                foreach (EntryInfo entry in Storage.EnumerateEntries())
                {
                    STATSTG stat = new STATSTG();
                    stat.pwcsName = entry.Name;
                    stat.type = entry.Type == EntryType.Storage ? 1 : 2;
                    stat.cbSize = entry.Length;
                    elements.Add(stat);
                }

                ppenum = new ElementEnumerator(elements);
            }

            public void DestroyElement(string pwcsName)
            {
                Storage.Delete(pwcsName);
            }
        }

        private sealed class ElementEnumerator : IEnumSTATSTG
        {
            private readonly List<STATSTG> elements;
            private int next;

            public ElementEnumerator(List<STATSTG> elements)
            {
                this.elements = elements;
            }

            public void Next(uint celt, STATSTG[] rgelt, out uint pceltFetched)
            {
                pceltFetched = 0;
                while (pceltFetched < celt && next < elements.Count)
                {
                    rgelt[pceltFetched++] = elements[next++];
                }
            }
        }

        /// <summary>
        /// IStream over an OpenMcdf stream. pcbRead/pcbWritten/plibNewPosition receive the count
        /// when the caller passes a pointer.
        /// </summary>
        private sealed class StreamNode : IStream
        {
            public readonly CfbStream Stream;

            public StreamNode(CfbStream stream)
            {
                Stream = stream;
            }

            public void Read(byte[] pv, int cb, IntPtr pcbRead)
            {
                int total = 0;
                int read;
                while (total < cb && (read = Stream.Read(pv, total, cb - total)) > 0)
                    total += read;

                if (pcbRead != IntPtr.Zero)
                    Marshal.WriteInt32(pcbRead, total);
            }

            public void Write(byte[] pv, int cb, IntPtr pcbWritten)
            {
                Stream.Write(pv, 0, cb);
                if (pcbWritten != IntPtr.Zero)
                    Marshal.WriteInt32(pcbWritten, cb);
            }

            public void Seek(long dlibMove, int dwOrigin, IntPtr plibNewPosition)
            {
                long position = Stream.Seek(dlibMove, (SeekOrigin)dwOrigin);
                if (plibNewPosition != IntPtr.Zero)
                    Marshal.WriteInt64(plibNewPosition, position);
            }

            public void SetSize(long libNewSize)
            {
                Stream.SetLength(libNewSize);
            }

            public void Commit(int grfCommitFlags)
            {
                Stream.Flush();
            }

            public void Stat(out STATSTG pstatstg, int grfStatFlag)
            {
                pstatstg = new STATSTG();
                pstatstg.type = 2;
                pstatstg.cbSize = Stream.Length;
            }

            public void CopyTo(IStream pstm, long cb, IntPtr pcbRead, IntPtr pcbWritten)
            {
                throw new NotSupportedException();
            }

            public void Revert()
            {
                throw new NotSupportedException();
            }

            public void LockRegion(long libOffset, long cb, int dwLockType)
            {
                throw new NotSupportedException();
            }

            public void UnlockRegion(long libOffset, long cb, int dwLockType)
            {
                throw new NotSupportedException();
            }

            public void Clone(out IStream ppstm)
            {
                throw new NotSupportedException();
            }
        }
    }
}
