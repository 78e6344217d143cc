/// <summary>
/// Wraps one 16-byte property entry. The first 8 bytes are kept as a header whose opening 16-bit
/// fields give the type and id, and the next 8 bytes are the value. Accessors interpret or
/// overwrite the value in place according to the type, and ToBytes rejoins header and value so an
/// untouched entry round-trips unchanged.
/// </summary>
internal class PropertyValue
{
    private zwvtxleg propertyType;
    private zwvtxlei propertyId;
    private byte[] value;
    private byte[] header;

    public zwvtxleg PropertyType
    {
        get { return propertyType; }
    }

    public byte[] Value
    {
        get { return this.value; }
        set
        {
            // Copies into the existing 8-byte buffer rather than replacing it, so the given array
            // needs at least 8 bytes.
            System.Buffer.BlockCopy(value, 0, this.value, 0, this.value.Length);
        }
    }

    /// <summary>
    /// Writes only bytes 0 to 3; bytes 4 to 7 keep their old contents.
    /// </summary>
    public void SetInt32(int number)
    {    
        byte[] b = System.BitConverter.GetBytes(number);
        System.Buffer.BlockCopy(b, 0, value, 0, b.Length);
    }

    public void SetInt64(long number)
    {
        byte[] b = System.BitConverter.GetBytes(number);
        System.Buffer.BlockCopy(b, 0, value, 0, b.Length);
    }

    public int IntValue
    {
        get
        {
            switch (propertyType)
            {
                // Sign-extends bytes 0 and 1, so FF FF gives -1; unlisted types give 0.
                case zwvtxleg.zdppyqgm:
                    return System.BitConverter.ToInt16(value, 0);
                case zwvtxleg.zdppyqgn:
                    return System.BitConverter.ToInt32(value, 0);
                case zwvtxleg.zdppyqgt:
                    return System.BitConverter.ToInt32(value, 0);
            }

            return 0;
        }
    }

    public System.DateTime DateValue
    {
        get
        {
            if (propertyType == zwvtxleg.zdppyqgy)
            {
                long l = System.BitConverter.ToInt64(value, 0);
                // A zero value, a non-date type or a value outside the FILETIME range all fall
                // back to the current local time.
                if (l != 0)
                {
                    try
                    {
                        return System.DateTime.FromFileTimeUtc(l);
                    }
                    catch
                    {
                    }
                }
            }

            return System.DateTime.Now;
        }
    }

    public zwvtxlei PropertyId
    {
        get { return propertyId; }
    }

    public PropertyValue(byte[] data)
    {
        // Needs at least 16 bytes: the type at offset 0, the id at offset 2 and the value at
        // offset 8, in machine byte order.
        propertyId = (zwvtxlei)System.BitConverter.ToUInt16(data, 2);
        propertyType = (zwvtxleg)System.BitConverter.ToUInt16(data, 0);
        header = new byte[8];
        System.Buffer.BlockCopy(data, 0, header, 0, header.Length);
        value = new byte[8];
        System.Buffer.BlockCopy(data, 8, value, 0, value.Length);
    }

    public byte[] ToBytes()
    {
        byte[] bytes = new byte[header.Length + value.Length];
        System.Buffer.BlockCopy(header, 0, bytes, 0, header.Length);
        System.Buffer.BlockCopy(value, 0, bytes, header.Length, value.Length);
        return bytes;
    }
}
