/*
 * Pulls the content bytes of tag-2 elements out of a DER buffer, in the order they appear, into
 * Integers. Read walks the buffer one tag at a time through a MemoryStream kept in the stream
 * field. ReadLength and ToInt32 size each element. Read clears earlier results and closes the
 * stream when it finishes.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;

internal class DerIntegerReader
{
    // Fields
    public List<byte[]> Integers = new List<byte[]>();
    private Stream stream = null;

    // Methods
    public void Read(byte[] data, int count)
    {
        this.Integers.Clear();
        // This is always true here, so an odd-length value that starts with a zero byte loses that
        // byte, while an even-length value keeps it.
        bool stripLeadingZero = true;
        try
        {
            stream = new MemoryStream(data);
            int found = 0;
            while (found < count)
            {
                // If the data runs out before count values are found, Read returns with only the
                // values found so far.
                if (stream.Position >= stream.Length)
                {
                    return;
                }
                int tag = stream.ReadByte();
                int length = this.ReadLength();
                // For these tags only the header is consumed, so the next pass reads the first
                // element inside them.
                if (tag == 4 || tag == 0x30)
                {
                    continue;
                }
                if (tag == 3)
                {
                    // This skips the first content byte of a tag-3 element, and its remaining
                    // content is then parsed as further elements.
                    stream.Seek(1, SeekOrigin.Current);
                    continue;
                }
                if (tag != 2)
                {
                    stream.Seek(length, SeekOrigin.Current);
                    continue;
                }
                byte[] value = new byte[length];
                this.stream.Read(value, 0, value.Length);
                int size = length;
                // For example, a 129-byte value 00 C3 ... is stored as the 128 bytes C3 ....
                if (stripLeadingZero && ((size % 2) != 0) && (value[0] == 0))
                {
                    size--;
                    byte[] original = value;
                    value = new byte[size];
                    Buffer.BlockCopy(original, 1, value, 0, value.Length);
                }
                Integers.Add(value);
                found++;
            }
        }
        finally
        {
            // Closing and clearing the field after every call, exceptions included, lets the same
            // reader run Read again.
            if (this.stream != null)
            {
                this.stream.Close();
                this.stream = null;
            }
        }
    }

    private int ReadLength()
    {
        int length = this.stream.ReadByte();
        // A first byte below 0x80 is the length itself. Otherwise its low seven bits count the
        // length bytes that follow, which are right-aligned in four bytes, so 82 01 00 fills 00 00
        // 01 00 and gives 256.
        if ((length & 0x80) == 0)
        {
            return length;
        }
        int byteCount = length & 0x7f;
        byte[] buffer = new byte[4];
        this.stream.Read(buffer, 4 - byteCount, byteCount);
        length = this.ToInt32(buffer);
        return length;
    }

    private int ToInt32(byte[] bytes)
    {
        if (BitConverter.IsLittleEndian)
        {
            // bytes[0] is treated as the most significant byte.
            return ((((bytes[3] + (bytes[2] << 8)) + (bytes[1] << 16)) + (bytes[0] << 24)));
        }
        return ((((bytes[0] + (bytes[1] << 8)) + (bytes[2] << 16)) + (bytes[3] << 24)));
    }
}
