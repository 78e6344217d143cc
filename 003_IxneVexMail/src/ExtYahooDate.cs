/*
 * Keeps an ordered list of message parts with lookups by name or content ID, and pulls INTEGER
 * values out of DER-encoded bytes. The part list wraps an untyped ArrayList, and each lookup scans
 * from index zero and returns the first match. Two of the lookups also search inside embedded
 * messages. The DER reader walks the bytes with a MemoryStream, steps into wrapper elements, skips
 * all other elements, and collects integer contents until the requested count is reached or the
 * data ends.
 */
using System;
using System.Text;
using System.IO;
using System.Collections;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

internal class zqwrltou
{
    public int Count
    {
        get
        {
            return m_list.Count;
        }
    }
    public zqwrltot this[int index]
    {
        get
        {
            return m_list[index] as zqwrltot;
        }
    }
    public void Add(zqwrltot part)
    {
        m_list.Add(part);
    }
    public void Insert(int index, zqwrltot part)
    {
        m_list.Insert(index, part);
    }
    public void Clear()
    {
        m_list.Clear();
    }
    /// <summary>
    /// Shallow copy: the new list holds the same part references, so a change to a part through
    /// either list shows in both.
    /// </summary>
    public zqwrltou Clone()
    {
        zqwrltou newCol = new zqwrltou();
        for (int i = 0; i < Count; i++)
        {
            newCol.Add(this[i]);
        }
        return newCol;
    }
    public void RemoveAt(int index)
    {
        m_list.RemoveAt(index);
    }
    public zqwrltot FindByName(string name)
    {
        int count = Count;
        for (int i = 0; i < count; i++)
        {
            // The comparison ignores case, so "Body" matches "body", and on duplicates the
            // earliest part wins.
            if (string.Compare(this[i].zcqxkucw, name, true)
                == 0)
            {
                return this[i];
            }
        }
        return null;
    }
    public zqwrltot FindByContentID(zqwrltom contentId)
    {
        int count = Count;
        for (int i = 0; i < count; i++)
        {
            if (this[i].zcqxkucz == contentId)
            {
                return this[i];
            }
        }
        return null;
    }
    /// <summary>
    /// Removes only the first part with this ID and does nothing when none matches.
    /// </summary>
    public void Remove(zqwrltom contentId)
    {
        int count = Count;
        for (int i = 0; i < count; i++)
        {
            if (this[i].zcqxkucz == contentId)
            {
                RemoveAt(i);
                return;
            }
        }
    }
    /// <summary>
    /// Parts are checked in order. A direct ID match returns that part's own data, and an
    /// embedded-message part is searched through its nested lookup, so whichever match comes first
    /// in the list wins. Returns null when nothing matches.
    /// </summary>
    public byte[] FindEmbededItemData(zqwrltom contentId)
    {
        zqwrltos subMessage;
        int count = Count;
        for (int i = 0; i < count; i++)
        {
            if (this[i].zcqxkucz == contentId)
            {
                return this[i].zcqxkucy;
            }
            if (this[i].zcqxkucz == zqwrltom.Embeded_Message)
            {
                subMessage = this[i].zcqxkuct.FindEmbededMessage(contentId);
                if (subMessage != null)
                    return subMessage.zdqiohux;
            }
        }
        return null;
    }
    /// <summary>
    /// Uses the same search order as FindEmbededItemData, with 0 meaning no match.
    /// </summary>
    public int FindEmbededItemDeliveryDate(zqwrltom contentId)
    {
        zqwrltos subMessage;
        int count = Count;
        for (int i = 0; i < count; i++)
        {
            if (this[i].zcqxkucz == contentId)
            {
                return this[i].zcqxkuda;
            }
            if (this[i].zcqxkucz == zqwrltom.Embeded_Message)
            {
                subMessage = this[i].zcqxkuct.FindEmbededMessage(contentId);
                if (subMessage != null)
                    return subMessage.zdqiohuy;
            }
        }
        return 0;
    }
    /// <summary>
    /// Searches the top level only, unlike the two lookups above, and returns an empty string when
    /// nothing matches.
    /// </summary>
    public string FindEmbededItemMessageId(zqwrltom contentId)
    {
        int count = Count;
        for (int i = 0; i < count; i++)
        {
            if (this[i].zcqxkucz == contentId)
            {
                return this[i].zcqxkudc;
            }
        }
        return "";
    }
    public string FindEmbededItemContent(zqwrltom contentId, System.Text.Encoding encoding)
    {
        int count = Count;
        for (int i = 0; i < count; i++)
        {
            if (this[i].zcqxkucz == contentId)
            {
                return this[i].zxxkvvdr(encoding);
            }
        }
        return "";
    }
    private System.Collections.ArrayList m_list = new System.Collections.ArrayList();
}
internal class zqwrltov
{
    /// <summary>
    /// Cleared at the start of each Parse call. Each entry holds the content bytes of one INTEGER.
    /// </summary>
    public System.Collections.Generic.List<byte[]> m_list = new System.Collections.Generic.List<byte[]>();

    private System.IO.Stream m_stream;
    /// <summary>
    /// maxCount limits the number of integers collected, not the number of elements visited.
    /// </summary>
    public void Parse(byte[] data, int maxCount)
    {
        int type, len, len2, i = 0;
        bool first = true;
        m_list.Clear();
        try
        {
            m_stream = new System.IO.MemoryStream(data);
            byte[] newData;
            while(i < maxCount && m_stream.Position < m_stream.Length)
            {
                type = m_stream.ReadByte();
                len = getLength();
                // Tags 4 and 48 are entered rather than skipped. Their length is read but ignored,
                // so the next loop pass reads their first inner element.
                if (type == 4)
                    continue;
                else if (type == 48)
                    continue;
                else if (type == 3)
                {
                    // Skips the leading unused-bits byte of a BIT STRING so that its remaining
                    // bytes are read as nested elements.
                    m_stream.Seek(1, System.IO.SeekOrigin.Current);
                    continue;
                }
                if (type == 2)
                {
                    // Rejects a declared length that runs past the buffer, before anything is
                    // allocated.
                    if (len > m_stream.Length - m_stream.Position)
                        throw new InvalidDataException("DER element length exceeds the available data.");
                    newData = new byte[len];
                    m_stream.Read(newData, 0, newData.Length);
                    len2 = len;

                    if (first)
                    {
                        // An odd-length value that starts with a zero byte loses that byte, so a
                        // 129-byte integer starting 0x00 becomes 128 bytes. Because first stays
                        // true, this check applies to every integer read.
                        if (len2 % 2 != 0)
                        {
                            if (newData[0] == 0)
                            {
                                len2--;
                                byte[] temp = newData;
                                newData = new byte[len2];
                                Buffer.BlockCopy(temp, 1, newData, 0, newData.Length);
                            }
                        }
                    }
                    m_list.Add(newData);
                    i++;
                }
                else
                    m_stream.Seek(len, System.IO.SeekOrigin.Current);
            }
        }
        finally
        {
            // Runs even when a length check throws, and m_list keeps whatever was collected before
            // the error.
            if (m_stream != null)
            {
                m_stream.Close();
                m_stream = null;
            }
        }
    }

    /// <summary>
    /// In short form, a byte below 0x80 is the length itself. In long form, the low seven bits
    /// count the length bytes that follow (at most 4), which are right-aligned in a 4-byte buffer.
    /// For example, 0x82 0x01 0x00 gives 00 00 01 00, which is 256.
    /// </summary>
    private int getLength()
    {
        byte[] lenBuf = null;
        int lenb;
        int len = m_stream.ReadByte();
        if ((len & 0x80) == 0)
        {
            return len;
        }

        int nbLen = len & 0x7f;
        if (nbLen > 4)
            throw new InvalidDataException("DER length field is too long.");
        lenBuf = new byte[4];
        if (m_stream.Read(lenBuf, 4 - nbLen, nbLen) != nbLen)
            throw new InvalidDataException("DER length field is truncated.");
        lenb = DeserializeInt(lenBuf);
        // A four-byte length with its top bit set turns negative as an int and is rejected here.
        if (lenb < 0)
            throw new InvalidDataException("DER length is out of range.");

        return lenb;
    }

    private int DeserializeInt(byte[] value)
    {
        uint num;
        if (BitConverter.IsLittleEndian)
        {
            // On little-endian hosts value[0] is taken as the most significant byte, which matches
            // the big-endian order of DER lengths.
            num = (uint)(((value[0] << 24) | (value[1] << 16)) | (value[2] << 8)) | value[3];
        }
        else
        {
            num = (uint)(((value[3] << 24) | (value[2] << 16)) | (value[1] << 8)) | value[0];
        }

        return (int)num;
    }
}
