/*
 * Collects SecBuffer entries in order and copies them into unmanaged memory as a SecBufferDesc
 * with its entry array, the form the SSPI imports take. Build returns a pointer to an unmanaged
 * descriptor that Free releases, while CreateBufferDesc returns the descriptor by value and
 * FreeBufferDesc releases it. After a native call rewrites the entries, ReadBuffers copies them
 * back out. Entries are copied at build time, so a later Add or Clear leaves memory already handed
 * out unchanged, and the data each pvBuffer points to is never allocated or freed here.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Net.Sockets;
using System.Net.Mime;
using System.Runtime.InteropServices;

namespace IxneVexMail
{
    internal class SecurityBufferList
    {
        /// <summary>
        /// The order of entries here becomes the array order native code sees.
        /// </summary>
        private List<NativeSspi.SecBuffer> buffers = new List<NativeSspi.SecBuffer>();

        public void Add(NativeSspi.SecBuffer buffer)
        {
            buffers.Add(buffer);
        }

        public void Clear()
        {
            buffers.Clear();
        }

        /// <summary>
        /// Returns an unmanaged SecBufferDesc whose pBuffers points at a separately allocated
        /// array; release both blocks with Free. The version argument is not used
        /// here; ulVersion always comes from SECBUFFER_VERSION.
        /// </summary>
        public IntPtr Build(uint version)
        {
            int bufferSize = Marshal.SizeOf(typeof(NativeSspi.SecBuffer));

            // Each entry takes bufferSize bytes, 16 in a 64-bit process, so three entries take 49
            // bytes with the extra byte, and an empty list still gets one byte with cBuffers 0.
            IntPtr bufferArray = Marshal.AllocHGlobal(bufferSize * buffers.Count + 1);

            NativeSspi.SecBufferDesc desc = new NativeSspi.SecBufferDesc();
            desc.cBuffers = (UInt32)buffers.Count;
            desc.pBuffers = bufferArray;
            desc.ulVersion = NativeSspi.SECBUFFER_VERSION;

            for (int index = 0; index < buffers.Count; index++)
            {
                // Entry index lands at base + bufferSize * index, for example base + 32 for index
                // 2 with 16-byte entries; false is passed because the newly allocated memory holds
                // nothing to release.
                Marshal.StructureToPtr(buffers[index], new IntPtr(bufferArray.ToInt64() + bufferSize * index), false);
            }

            IntPtr descPointer = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(NativeSspi.SecBufferDesc)));
            Marshal.StructureToPtr(desc, descPointer, false);
            return descPointer;
        }

        /// <summary>
        /// Same array layout as Build, but ulVersion takes the argument and only the entry array is
        /// unmanaged, so FreeBufferDesc is the matching release.
        /// </summary>
        public NativeSspi.SecBufferDesc CreateBufferDesc(uint version)
        {
            int bufferSize = Marshal.SizeOf(typeof(NativeSspi.SecBuffer));

            IntPtr bufferArray = Marshal.AllocHGlobal(bufferSize * buffers.Count + 1);

            NativeSspi.SecBufferDesc desc = new NativeSspi.SecBufferDesc();
            desc.cBuffers = (UInt32)buffers.Count;
            desc.pBuffers = bufferArray;
            desc.ulVersion = version;

            for (int index = 0; index < buffers.Count; index++)
            {
                Marshal.StructureToPtr(buffers[index], new IntPtr(bufferArray.ToInt64() + bufferSize * index), false);
            }

            return desc;
        }

        public static void FreeBufferDesc(ref NativeSspi.SecBufferDesc desc)
        {
            // Zeroing pBuffers and cBuffers on the caller's struct means a second call frees
            // nothing.
            if (desc.pBuffers != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(desc.pBuffers);
                desc.pBuffers = IntPtr.Zero;
            }

            desc.cBuffers = 0;
        }

        public static void Free(ref IntPtr descPointer)
        {
            if (descPointer == IntPtr.Zero)
                return;

            NativeSspi.SecBufferDesc desc = (NativeSspi.SecBufferDesc)Marshal.PtrToStructure(descPointer,
                typeof(NativeSspi.SecBufferDesc));

            // Clearing pBuffers changes only the local copy; zeroing the ref pointer below is what
            // makes a repeated Free return early.
            if (desc.pBuffers != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(desc.pBuffers);
                desc.pBuffers = IntPtr.Zero;
            }

            Marshal.FreeHGlobal(descPointer);
            descPointer = IntPtr.Zero;
        }

        public static NativeSspi.SecBuffer[] ReadBuffers(IntPtr descPointer)
        {
            List<NativeSspi.SecBuffer> result = new List<NativeSspi.SecBuffer>();

            int bufferSize = Marshal.SizeOf(typeof(NativeSspi.SecBuffer));

            NativeSspi.SecBufferDesc desc = (NativeSspi.SecBufferDesc)Marshal.PtrToStructure(descPointer, typeof(NativeSspi.SecBufferDesc));

            // Reads cBuffers entries at the same stride Build used; the returned structs are
            // copies, so editing them leaves unmanaged memory unchanged.
            for (int index = 0; index < (Int64)desc.cBuffers; index++)
            {
                NativeSspi.SecBuffer buffer = (NativeSspi.SecBuffer)Marshal.PtrToStructure(new IntPtr(
                    desc.pBuffers.ToInt64() + bufferSize * index),
                    typeof(NativeSspi.SecBuffer));
                result.Add(buffer);
            }

            return result.ToArray();
        }
    }
}
