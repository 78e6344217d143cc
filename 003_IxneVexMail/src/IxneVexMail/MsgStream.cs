/*
 * Wraps one stream of a compound-file message: its name, its own copy of the bytes, and, for the
 * properties stream, a list of 16-byte property entries that follow a fixed-size header. An
 * instance is built either from a byte array or by reading a named stream out of an IStorage, and
 * both paths then run ParseName and ParseProperties. The typed accessors read and write the bytes
 * according to the property type taken from the name. BuildProperties writes the entry list back
 * into the bytes, keeping the header, and the count setters patch that header in place.
 */
using MsgPropertyId = IxneVexMail.FieldCode;
using MsgPropertyType = MapiPropertyType;
using MsgStorageKind = IxneVexMail.MsgStorageType;
using MsgPropertyEntryCollection = IxneVexMail.MsgPropertyList;
using System;
using System.Text;
using System.Globalization;
using System.Runtime.InteropServices;
using static IxneVexMail.SStorage;
using System.Runtime.InteropServices.ComTypes;

namespace IxneVexMail
{
    internal partial class MsgStream
    {
        /// <summary>
        /// Stream names with this prefix carry a property id and a type as hex digits straight
        /// after it; ParseName reads them.
        /// </summary>
        private const string SubStoragePrefix = "__substg1.0_";
        /// <summary>
        /// Only a stream with this name is split into header and entries by ParseProperties,
        /// BuildProperties and the count setters.
        /// </summary>
        private const string PropertiesStreamName = "__properties_version1.0";

        private MsgPropertyId _propertyId;
        private byte[] _data;
        private int _size;
        private MsgPropertyType _propertyType;
        /// <summary>
        /// Decides the header size in GetHeaderSize; the Message default gives 32 bytes.
        /// </summary>
        private MsgStorageKind _storageKind = MsgStorageKind.Message;
        private string _name = "";
        private MsgPropertyEntryCollection _properties = new MsgPropertyEntryCollection();

        public MsgStream(string name, byte[] data, MsgStorageKind storageKind)
        {
            _name = name;
            _storageKind = storageKind;
            _size = data.Length;
            _data = new byte[data.Length];
            // The array is copied, so later changes to the caller's array do not reach this
            // stream.
            Buffer.BlockCopy(data, 0, _data, 0, data.Length);
            ParseName();
            ParseProperties();
        }

        public MsgStream(string name, int size, IStorage storage, MsgStorageKind storageKind)
        {
            IStream stream = null;
            _name = name;
            _size = size;
            _storageKind = storageKind;
            try
            {
                // The stream is opened with exclusive sharing and is released in the finally block
                // even when reading or parsing throws.
                stream = storage.OpenStream(name, IntPtr.Zero, STGM.SHARE_EXCLUSIVE, 0);
                _data = new byte[size];
                // Reads up to size bytes into the buffer; the byte-count output is not requested.
                stream.Read(_data, _data.Length, IntPtr.Zero);
                ParseName();
                ParseProperties();
            }
            finally
            {
                if (stream != null)
                {
                    SStorage.Release(stream);
                }
            }
        }

        public MsgPropertyEntryCollection Properties
        {
            get { return _properties; }
        }

        public MsgPropertyType PropertyType
        {
            get { return _propertyType; }
        }

        public MsgStorageKind StorageKind
        {
            get { return _storageKind; }
        }

        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }

        public int Size
        {
            get { return _size; }
        }

        public byte[] Data
        {
            get { return _data; }
            set
            {
                _size = value.Length;
                _data = new byte[value.Length];
                Buffer.BlockCopy(value, 0, _data, 0, value.Length);
                ParseName();
                // The list is replaced before parsing so entries from the old bytes are not kept
                // next to the new ones.
                _properties = new MsgPropertyEntryCollection();
                ParseProperties();
            }
        }

        public MsgPropertyId PropertyId
        {
            get { return _propertyId; }
            set { _propertyId = value; }
        }

        public int IntValue
        {
            get
            {
                MsgPropertyType type = _propertyType;
                if (type == MsgPropertyType.Short)
                {
                    // Only the first two bytes are read for Short; Long and Boolean both read
                    // four.
                    return BitConverter.ToInt16(_data, 0);
                }
                if (type == MsgPropertyType.Long)
                {
                    return BitConverter.ToInt32(_data, 0);
                }
                if (type == MsgPropertyType.Boolean)
                {
                    return BitConverter.ToInt32(_data, 0);
                }
                return 0;
            }
            set
            {
                MsgPropertyType type = _propertyType;
                if (type == MsgPropertyType.Short)
                {
                    // The value is cast to short first, so for example 70000 is stored as 4464.
                    byte[] bytes = BitConverter.GetBytes((short)value);
                    Buffer.BlockCopy(bytes, 0, _data, 0, bytes.Length);
                    return;
                }
                if (type == MsgPropertyType.Long)
                {
                    byte[] bytes = BitConverter.GetBytes(value);
                    Buffer.BlockCopy(bytes, 0, _data, 0, bytes.Length);
                    return;
                }
                if (type == MsgPropertyType.Boolean)
                {
                    byte[] bytes = BitConverter.GetBytes(value);
                    Buffer.BlockCopy(bytes, 0, _data, 0, bytes.Length);
                }
            }
        }

        /// <summary>
        /// Unlike Data, the setter keeps the given array itself and parses neither the name nor the
        /// properties again.
        /// </summary>
        public byte[] RawData
        {
            get { return _data; }
            set
            {
                _data = value;
                _size = _data.Length;
            }
        }

        public string StringValue
        {
            get
            {
                MsgPropertyType type = _propertyType;
                if (type == MsgPropertyType.Unicode)
                {
                    return Encoding.Unicode.GetString(_data, 0, _data.Length);
                }
                if (type == MsgPropertyType.String8)
                {
                    return Encoding.UTF8.GetString(_data, 0, _data.Length);
                }
                if (type == MsgPropertyType.Binary)
                {
                    return Encoding.UTF8.GetString(_data, 0, _data.Length);
                }
                return "";
            }
            // For types other than String8 and Unicode the bytes stay as they are and only the
            // size is refreshed.
            set
            {
                MsgPropertyType type = _propertyType;
                if (type == MsgPropertyType.String8)
                {
                    _data = Encoding.UTF8.GetBytes(value);
                }
                else if (type == MsgPropertyType.Unicode)
                {
                    _data = Encoding.Unicode.GetBytes(value);
                }
                _size = _data.Length;
            }
        }

        /// <summary>
        /// Name and properties are parsed again from the current bytes, so changes to Properties
        /// not yet written by BuildProperties are not carried into the copy.
        /// </summary>
        public MsgStream Clone()
        {
            return new MsgStream(_name, _data, _storageKind);
        }

        /// <summary>
        /// The given encoding applies to String8 and Binary; Unicode always decodes as UTF-16.
        /// </summary>
        public string GetString(Encoding encoding)
        {
            MsgPropertyType type = _propertyType;
            if (type == MsgPropertyType.Unicode)
            {
                return Encoding.Unicode.GetString(_data, 0, _data.Length);
            }
            if (type == MsgPropertyType.String8)
            {
                return encoding.GetString(_data, 0, _data.Length);
            }
            if (type == MsgPropertyType.Binary)
            {
                return encoding.GetString(_data, 0, _data.Length);
            }
            return "";
        }

        private void ParseName()
        {
            // The length check keeps both four-character substrings in range; a name that does not
            // match leaves type and id unchanged.
            if (string.Compare(_name, 0, SubStoragePrefix, 0, SubStoragePrefix.Length, true) == 0 && _name.Length >= 20)
            {
                try
                {
                    // For a name ending in "0037001F", characters 16 to 19 give type 0x001F and
                    // characters 12 to 15 give id 0x0037.
                    _propertyType = (MsgPropertyType)ushort.Parse(_name.Substring(16, 4), NumberStyles.HexNumber);
                }
                catch
                {
                    _propertyType = MsgPropertyType.Unspecified;
                }
                try
                {
                    _propertyId = (MsgPropertyId)ushort.Parse(_name.Substring(12, 4), NumberStyles.HexNumber);
                }
                catch
                {
                    _propertyId = (MsgPropertyId)0;
                }
            }
        }

        /// <summary>
        /// Attachment and recipient property streams have an 8-byte header, embedded messages 24
        /// bytes, and any other kind 32 bytes.
        /// </summary>
        private int GetHeaderSize()
        {
            if (_storageKind == MsgStorageKind.Attachment || _storageKind == MsgStorageKind.Recipient)
            {
                return 8;
            }
            if (_storageKind == MsgStorageKind.EmbeddedMessage)
            {
                return 24;
            }
            return 32;
        }

        private bool IsPropertiesStream()
        {
            return string.Compare(_name, 0, PropertiesStreamName, 0, PropertiesStreamName.Length, true) == 0;
        }

        public void SetRecipientCount(int count)
        {
            if (!IsPropertiesStream())
            {
                return;
            }
            int headerSize = GetHeaderSize();
            // Only headers of 24 or more bytes have room for the count fields, so attachment and
            // recipient streams are left unchanged.
            if (headerSize < 24)
            {
                return;
            }
            byte[] bytes = BitConverter.GetBytes(count);
            // The same four-byte count is written at offsets 16 and 8 of the header.
            Buffer.BlockCopy(bytes, 0, _data, 16, bytes.Length);
            Buffer.BlockCopy(bytes, 0, _data, 8, bytes.Length);
        }

        public void SetAttachmentCount(int count)
        {
            if (!IsPropertiesStream())
            {
                return;
            }
            int headerSize = GetHeaderSize();
            if (headerSize < 24)
            {
                return;
            }
            byte[] bytes = BitConverter.GetBytes(count);
            // The attachment count goes at offsets 20 and 12, next to the two recipient count
            // fields.
            Buffer.BlockCopy(bytes, 0, _data, 20, bytes.Length);
            Buffer.BlockCopy(bytes, 0, _data, 12, bytes.Length);
        }

        private void ParseProperties()
        {
            if (!IsPropertiesStream())
            {
                return;
            }
            int headerSize = GetHeaderSize();
            byte[] data = _data;
            // Integer division drops a trailing partial entry; for example, 90 bytes after a
            // 32-byte header give 3 entries. Data shorter than the header gives zero or a negative
            // count, so no entries are read.
            int count = (data.Length - headerSize) / 16;
            for (int i = 0; i < count; i++)
            {
                byte[] entryBytes = new byte[16];
                // Entry i starts at headerSize + 16 * i.
                Buffer.BlockCopy(data, headerSize + i * 16, entryBytes, 0, entryBytes.Length);
                MsgPropertyEntry entry = new MsgPropertyEntry(entryBytes);
                _properties.Add(entry);
            }
        }

        public void BuildProperties()
        {
            if (!IsPropertiesStream())
            {
                return;
            }
            int headerSize = GetHeaderSize();
            // The new buffer is just the header plus one 16-byte slot per current entry, so
            // entries removed from the list are dropped from the bytes.
            byte[] data = new byte[headerSize + _properties.Count * 16];
            // The header comes from the current bytes, so they must hold at least headerSize
            // bytes.
            Buffer.BlockCopy(_data, 0, data, 0, headerSize);
            for (int i = 0; i < _properties.Count; i++)
            {
                Buffer.BlockCopy(_properties[i].ToBytes(), 0, data, headerSize + 16 * i, 16);
            }
            _data = data;
        }
    }
}
