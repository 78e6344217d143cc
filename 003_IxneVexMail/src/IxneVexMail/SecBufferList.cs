/*
 * Collects SecBuffer entries in a managed list, copies them into unmanaged memory in the
 * SecBufferDesc layout that the Secur32 calls take, and reads such a descriptor back into an
 * array. Entries are added first. Allocate then builds a heap-allocated descriptor, released with
 * Free, and ToDescriptor builds a descriptor value, released with FreeDescriptor. Entries are
 * copied when the native form is built, so a later Add or Clear leaves an existing descriptor
 * unchanged. The memory that each entry's Buffer points at is never allocated or freed here.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace IxneVexMail
{
    internal class SecBufferList
    {
        /// <summary>
        /// Entries keep insertion order, which becomes their order in the native array.
        /// </summary>
        public void Add(SspiNative.SecBuffer buffer)
        {
            this.buffers.Add(buffer);
        }

        /// <summary>
        /// Only the managed list is emptied; blocks already returned by Allocate or ToDescriptor
        /// stay allocated.
        /// </summary>
        public void Clear()
        {
            this.buffers.Clear();
        }

        /// <summary>
        /// Returns a block holding a SecBufferDesc whose Buffers points at a second block. The
        /// caller owns both and must release them with Free.
        /// </summary>
        public IntPtr Allocate(uint version)
        {
            // Entries are laid out back to back at multiples of the marshalled SecBuffer size. If
            // that size is 16, three entries land at offsets 0, 16 and 32.
            int size = Marshal.SizeOf(typeof(SspiNative.SecBuffer));
            SspiNative.SecBufferDesc desc = default(SspiNative.SecBufferDesc);
            desc.Version = SspiNative.SecBufferVersion;
            desc.BufferCount = (uint)this.buffers.Count;
            IntPtr field = Marshal.AllocHGlobal(size * this.buffers.Count + 1);
            desc.Buffers = field;
            for (int i = 0; i < this.buffers.Count; i++)
            {
                // fDeleteOld is false because the target block is fresh from AllocHGlobal and
                // holds no earlier structure to release.
                Marshal.StructureToPtr<SspiNative.SecBuffer>(this.buffers[i], new IntPtr(field.ToInt64() + (long)(size * i)), false);
            }

            // The descriptor gets its own block, so the returned pointer owns two allocations:
            // this block and the entry array it points to.
            IntPtr result = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(SspiNative.SecBufferDesc)));
            Marshal.StructureToPtr<SspiNative.SecBufferDesc>(desc, result, false);
            return result;
        }

        /// <summary>
        /// Builds the same entry array as Allocate but returns the descriptor by value, carrying
        /// the given version. Only the entry array is unmanaged, and it must be released by passing
        /// this value to FreeDescriptor.
        /// </summary>
        public SspiNative.SecBufferDesc ToDescriptor(uint version)
        {
            int size = Marshal.SizeOf(typeof(SspiNative.SecBuffer));
            SspiNative.SecBufferDesc result = default(SspiNative.SecBufferDesc);
            result.Version = version;
            result.BufferCount = (uint)this.buffers.Count;
            IntPtr intPtr = Marshal.AllocHGlobal(size * this.buffers.Count + 1);
            result.Buffers = intPtr;
            for (int i = 0; i < this.buffers.Count; i++)
            {
                Marshal.StructureToPtr<SspiNative.SecBuffer>(this.buffers[i], new IntPtr(intPtr.ToInt64() + (long)(size * i)), false);
            }
            return result;
        }

        /// <summary>
        /// Clears Buffers and BufferCount through the ref, so a second call finds Zero and frees
        /// nothing.
        /// </summary>
        public static void FreeDescriptor(ref SspiNative.SecBufferDesc desc)
        {
            if (desc.Buffers != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(desc.Buffers);
                desc.Buffers = IntPtr.Zero;
            }
            desc.BufferCount = 0u;
        }

        /// <summary>
        /// Reads the descriptor back from native memory to find its entry array, frees that array
        /// and then the descriptor block, and zeroes the caller's pointer so that a repeated call
        /// returns at once.
        /// </summary>
        public static void Free(ref IntPtr pointer)
        {
            if (pointer == IntPtr.Zero)
            {
                return;
            }
            SspiNative.SecBufferDesc desc = (SspiNative.SecBufferDesc)Marshal.PtrToStructure(pointer, typeof(SspiNative.SecBufferDesc));
            if (desc.Buffers != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(desc.Buffers);
                desc.Buffers = IntPtr.Zero;
            }
            Marshal.FreeHGlobal(pointer);
            pointer = IntPtr.Zero;
        }

        /// <summary>
        /// Copies BufferCount entries out of a descriptor into a managed array, and yields an empty
        /// array when the count is zero. Neither the descriptor nor the data each Buffer points at
        /// is freed or copied, so those pointers stay valid only as long as that memory does.
        /// </summary>
        public static SspiNative.SecBuffer[] FromNativePointer(IntPtr pointer)
        {
            List<SspiNative.SecBuffer> list = new List<SspiNative.SecBuffer>();
            SspiNative.SecBufferDesc desc = (SspiNative.SecBufferDesc)Marshal.PtrToStructure(pointer, typeof(SspiNative.SecBufferDesc));
            int size = Marshal.SizeOf(typeof(SspiNative.SecBuffer));
            for (int i = 0; i < desc.BufferCount; i++)
            {
                SspiNative.SecBuffer buffer = (SspiNative.SecBuffer)Marshal.PtrToStructure(new IntPtr(desc.Buffers.ToInt64() + (long)(size * i)), typeof(SspiNative.SecBuffer));
                list.Add(buffer);
            }
            return list.ToArray();
        }

        /// <summary>
        /// This is the managed staging list; nothing native exists until Allocate or ToDescriptor
        /// runs.
        /// </summary>
        private List<SspiNative.SecBuffer> buffers = new List<SspiNative.SecBuffer>();
    }
}
