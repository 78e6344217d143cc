/*
 * Wraps one 16-byte property record: the first 8 bytes are kept as a header, whose first two bytes
 * give the value type and next two the property id, and the last 8 bytes hold the value. The value
 * can be read as an integer or a UTC file time and overwritten in place, and ToBytes joins header
 * and value back into 16 bytes.
 */
using MAPIProperties = IxneVexMail.FieldCode;
#pragma warning disable 1591

namespace IxneVexMail
{
    internal partial class MsgPropertyEntry
    {
        private MapiPropertyType propertyType;
        private MAPIProperties propertyId;
        private byte[] value;
        private byte[] header;

        public MapiPropertyType PropertyType
        {
            get
            {
                return propertyType;
            }
        }

        public byte[] Value
        {
            get
            {
                return value;
            }

            // Copies the first 8 bytes of the given array into the existing buffer, so the array
            // needs at least 8 bytes; the getter returns that same buffer, so edits to it change
            // the entry.
            set
            {
                System.Buffer.BlockCopy(value, 0, this.value, 0, this.value.Length);
            }
        }

        /// <summary>
        /// Writes only the low 4 bytes of the value buffer and leaves the upper 4 as they were.
        /// </summary>
        public void SetInt32(int data)
        {
            byte[] bytes = System.BitConverter.GetBytes(data);
            System.Buffer.BlockCopy(bytes, 0, value, 0, bytes.Length);
        }

        public void SetInt64(long data)
        {
            byte[] bytes = System.BitConverter.GetBytes(data);
            System.Buffer.BlockCopy(bytes, 0, value, 0, bytes.Length);
        }

        public int IntValue
        {
            get
            {
                // A Short reads 2 bytes, Long and Boolean read 4, and any other type yields 0.
                switch (propertyType)
                {
                    case MapiPropertyType.Short:
                        return System.BitConverter.ToInt16(value, 0);
                    case MapiPropertyType.Long:
                        return System.BitConverter.ToInt32(value, 0);
                    case MapiPropertyType.Boolean:
                        return System.BitConverter.ToInt32(value, 0);
                    default:
                        return 0;
                }
            }
        }

        /// <summary>
        /// The 8 bytes are read as a Windows file time, in 100-nanosecond ticks since 1601 UTC; a
        /// zero value, a value outside DateTime's range or a non-SysTime type all fall back to the
        /// current local time.
        /// </summary>
        public System.DateTime DateValue
        {
            get
            {
                if (propertyType == MapiPropertyType.SysTime)
                {
                    long ticks = System.BitConverter.ToInt64(value, 0);
                    if (ticks == 0)
                    {
                        // incorrect DateTime setting, ignore it
                    }
                    else
                    {
                        try
                        {
                            return System.DateTime.FromFileTimeUtc(ticks);
                        }
                        catch
                        {
                            // incorrect DateTime setting, ignore it
                        }
                    }
                }

                return System.DateTime.Now;
            }
        }

        public MAPIProperties PropertyId
        {
            get
            {
                return propertyId;
            }
        }

        /// <summary>
        /// Expects at least 16 bytes; the type comes from bytes 0–1 and the id from bytes 2–3, both
        /// read in the machine's byte order.
        /// </summary>
        public MsgPropertyEntry(byte[] data)
        {
            propertyId = (MAPIProperties)System.BitConverter.ToUInt16(data, 2);
            propertyType = (MapiPropertyType)System.BitConverter.ToUInt16(data, 0);

            value = new byte[8];
            header = new byte[8];

            System.Buffer.BlockCopy(data, 0, header, 0, header.Length);
            System.Buffer.BlockCopy(data, 8, value, 0, value.Length);
        }

        public byte[] ToBytes()
        {
            byte[] buffer = new byte[header.Length + value.Length];

            System.Buffer.BlockCopy(header, 0, buffer, 0, header.Length);
            System.Buffer.BlockCopy(value, 0, buffer, header.Length, value.Length);
            return buffer;
        }
    }
}
