/*
 * Collects SSPI SecBuffer structures and copies them into unmanaged memory as a SecBufferDesc for
 * native calls. ToUnmanaged allocates both the buffer array and the descriptor and returns a
 * pointer, which FreeUnmanaged releases. ToDescriptor allocates only the array and returns the
 * descriptor by value, which Free releases. ReadBuffers copies the array back out after a native
 * call has updated it. Only the array of structures is allocated here; the data each
 * SecBuffer.Buffer points to stays with the caller.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
internal class SecurityBufferList
{
    /// <summary>
    /// Managed copies kept in add order; the unmanaged array keeps this order, so the buffer added
    /// i-th lands at index i.
    /// </summary>
    private List<Sspi.SecBuffer> buffers = new List<Sspi.SecBuffer>();
    public void Add(Sspi.SecBuffer buffer)
    {
        this.buffers.Add(buffer);
    }
    public void Clear()
    {
        this.buffers.Clear();
    }
    public IntPtr ToUnmanaged(uint version)
    {
        int bufferSize = Marshal.SizeOf(typeof(Sspi.SecBuffer));
        Sspi.SecBufferDesc descriptor = default(Sspi.SecBufferDesc);
        descriptor.Version = Sspi.SecBufferVersion;
        descriptor.Count = (uint)this.buffers.Count;
        IntPtr block = Marshal.AllocHGlobal(bufferSize * this.buffers.Count + 1);
        descriptor.Buffers = block;
        for (int i = 0; i < this.buffers.Count; i++)
        {
            // Structures sit back to back: with a 16-byte SecBuffer (two uints and a 64-bit
            // pointer), buffer 2 is written at offset 32. The false argument skips freeing old
            // contents, which fresh memory does not have.
            Marshal.StructureToPtr<Sspi.SecBuffer>(this.buffers[i], new IntPtr(block.ToInt64() + bufferSize * i), false);
        }
        IntPtr result = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(Sspi.SecBufferDesc)));
        Marshal.StructureToPtr<Sspi.SecBufferDesc>(descriptor, result, false);
        return result;
    }
    public Sspi.SecBufferDesc ToDescriptor(uint version)
    {
        int bufferSize = Marshal.SizeOf(typeof(Sspi.SecBuffer));
        Sspi.SecBufferDesc descriptor = default(Sspi.SecBufferDesc);
        descriptor.Version = version;
        descriptor.Count = (uint)this.buffers.Count;
        IntPtr block = Marshal.AllocHGlobal(bufferSize * this.buffers.Count + 1);
        descriptor.Buffers = block;
        for (int i = 0; i < this.buffers.Count; i++)
        {
            Marshal.StructureToPtr<Sspi.SecBuffer>(this.buffers[i], new IntPtr(block.ToInt64() + bufferSize * i), false);
        }
        return descriptor;
    }
    /// <summary>
    /// Releases only the array and zeroes Buffers and Count through ref, so a repeated call frees
    /// nothing a second time.
    /// </summary>
    public static void Free(ref Sspi.SecBufferDesc descriptor)
    {
        if (descriptor.Buffers != IntPtr.Zero)
        {
            Marshal.FreeHGlobal(descriptor.Buffers);
            descriptor.Buffers = IntPtr.Zero;
        }
        descriptor.Count = 0u;
    }
    public static void FreeUnmanaged(ref IntPtr descriptorPointer)
    {
        if (descriptorPointer == IntPtr.Zero)
        {
            return;
        }
        // The array pointer is read back from the descriptor itself, so the array is freed before
        // the block that holds that pointer.
        Sspi.SecBufferDesc descriptor = (Sspi.SecBufferDesc)Marshal.PtrToStructure(descriptorPointer, typeof(Sspi.SecBufferDesc));
        if (descriptor.Buffers != IntPtr.Zero)
        {
            Marshal.FreeHGlobal(descriptor.Buffers);
            descriptor.Buffers = IntPtr.Zero;
        }
        Marshal.FreeHGlobal(descriptorPointer);
        descriptorPointer = IntPtr.Zero;
    }
    public static Sspi.SecBuffer[] ReadBuffers(IntPtr descriptorPointer)
    {
        List<Sspi.SecBuffer> result = new List<Sspi.SecBuffer>();
        Sspi.SecBufferDesc descriptor = (Sspi.SecBufferDesc)Marshal.PtrToStructure(descriptorPointer, typeof(Sspi.SecBufferDesc));
        int bufferSize = Marshal.SizeOf(typeof(Sspi.SecBuffer));
        // Count and buffer types come from native memory, so changes made by a native call show up
        // here; the returned structures are copies, and editing them writes nothing back.
        for (int i = 0; i < descriptor.Count; i++)
        {
            Sspi.SecBuffer buffer = (Sspi.SecBuffer)Marshal.PtrToStructure(new IntPtr(descriptor.Buffers.ToInt64() + bufferSize * i), typeof(Sspi.SecBuffer));
            result.Add(buffer);
        }
        return result.ToArray();
    }
}
