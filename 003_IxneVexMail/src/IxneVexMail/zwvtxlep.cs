/*
 * Wraps one named stream of a compound storage file as a byte buffer, copied from a caller's array
 * or read through IStorage.OpenStream, and takes a tag and a type from the hex digits of names
 * that begin with "__substg1.0_". The type decides how the bytes are read or written as an integer
 * or a string. For a stream named "__properties_version1.0", LoadGuids splits the bytes after a
 * header into 16-byte entries held in a collection. The header is 8, 24 or 32 bytes, chosen by the
 * parent type. Callers can edit that collection and then call zbicgcjz to write it back, while
 * zbicgcjw and zbicgcjx patch integers into the header.
 */
using System;
using System.Text;

using IxneVexMail.SStorage;

using System.Security;
using System.Runtime.InteropServices;



using System.Runtime.CompilerServices;



namespace IxneVexMail
{
    internal class zwvtxlep
    {
        /// <summary>
        /// Picks the header length of a "__properties_version1.0" stream: 8 bytes for zkvwvlot or
        /// zkvwvlos, 24 for zkvwvlou, and 32 for any other value, including this default.
        /// </summary>
        private zwvtxleh m_parentType = zwvtxleh.zkvwvlor;
        private string m_name = "";
        private zwvtxlei m_propertyTag;
        private byte[] m_data;
        /// <summary>
        /// Byte count of m_data as of the last constructor or setter that assigned it.
        /// </summary>
        private int m_size;
        private zwvtxleg m_propertyType;
        /// <summary>
        /// LoadGuids fills this with one entry per 16 bytes after the header, and it only appends,
        /// so this collection must be replaced before the entries are loaded again.
        /// </summary>
        private zwvtxlen m_guids = new zwvtxlen();

        public zwvtxlen zxkngakf
        {
            get { return m_guids; }
        }

        /// <summary>
        /// The copy gets its tag, type and entries by reparsing the name and bytes in the
        /// constructor, so a tag set through zxkngakl on this instance is not carried over.
        /// </summary>
        public zwvtxlep zbicgcjt()
        {
            return new zwvtxlep(m_name, m_data, m_parentType);
        }

        public zwvtxleg zxkngakg
        {
            get { return m_propertyType; }
        }

        public zwvtxleh zxkngakh
        {
            get { return m_parentType; }
        }

        public string zxkngaki
        {
            get { return m_name; }
            set { m_name = value; }
        }

        public int zxkngakj
        {
            get { return m_size; }
        }

        public byte[] zxkngakk
        {
            get { return m_data; }
            set
            {
                // Copies the caller's array, then parses the name again and starts a new
                // collection before reloading, because LoadGuids appends to whatever collection is
                // there.
                m_size = value.Length;
                m_data = new byte[value.Length];
                System.Buffer.BlockCopy(value, 0, m_data, 0, value.Length);
                ParseStreamName();
                m_guids = new zwvtxlen();
                LoadGuids();
            }
        }

        public zwvtxlei zxkngakl
        {
            get { return m_propertyTag; }
            set { m_propertyTag = value; }
        }

        public int zxkngakm
        {
            get
            {
                // Reads little or big endian as BitConverter does on this machine: a 32-bit value
                // for zdppyqgn and zdppyqgt, a 16-bit value for zdppyqgm, and 0 for any other
                // type.
                if (m_propertyType == zwvtxleg.zdppyqgn)
                {
                    return System.BitConverter.ToInt32(m_data, 0);
                }
                else if (m_propertyType == zwvtxleg.zdppyqgt)
                {
                    return System.BitConverter.ToInt32(m_data, 0);
                }
                else if (m_propertyType == zwvtxleg.zdppyqgm)
                {
                    return System.BitConverter.ToInt16(m_data, 0);
                }

                return 0;
            }
            set
            {
                // Overwrites the leading bytes in place without resizing, so m_data must already
                // hold 4 bytes (2 for zdppyqgm); for any other type nothing is written.
                if (m_propertyType == zwvtxleg.zdppyqgn)
                {
                    byte[] btValue = System.BitConverter.GetBytes(value);
                    System.Buffer.BlockCopy(btValue, 0, m_data, 0, btValue.Length);
                }
                else if (m_propertyType == zwvtxleg.zdppyqgt)
                {
                    byte[] btValue = System.BitConverter.GetBytes(value);
                    System.Buffer.BlockCopy(btValue, 0, m_data, 0, btValue.Length);
                }
                else if (m_propertyType == zwvtxleg.zdppyqgm)
                {
                    byte[] btValue = System.BitConverter.GetBytes((short)value);
                    System.Buffer.BlockCopy(btValue, 0, m_data, 0, btValue.Length);
                }
            }
        }

        public byte[] zxkngakn
        {
            get { return m_data; }
            set
            {
                // Unlike zxkngakk, this keeps the caller's array itself, without copying it,
                // parsing the name again or reloading entries.
                m_data = value;
                m_size = m_data.Length;
            }
        }

        /// <summary>
        /// Decodes the whole buffer with the given encoding for zdppyqha and zdppyqgw, but always
        /// as UTF-16 for zdppyqgx; any other type gives an empty string.
        /// </summary>
        public string zbicgcju(System.Text.Encoding encoding)
        {
            if (m_propertyType == zwvtxleg.zdppyqha)
            {
                return encoding.GetString(m_data, 0, m_data.Length);
            }
            else if (m_propertyType == zwvtxleg.zdppyqgw)
            {
                return encoding.GetString(m_data, 0, m_data.Length);
            }
            else if (m_propertyType == zwvtxleg.zdppyqgx)
            {
                return System.Text.Encoding.Unicode.GetString(m_data, 0, m_data.Length);
            }

            return "";
        }

        public string zxkngako
        {
            get
            {

                // Same choice as zbicgcju but with UTF-8 fixed for the two byte-string types.
                if (m_propertyType == zwvtxleg.zdppyqgw)
                {
                    return System.Text.Encoding.UTF8.GetString(m_data, 0, m_data.Length);
                }
                else if (m_propertyType == zwvtxleg.zdppyqha)
                {
                    return System.Text.Encoding.UTF8.GetString(m_data, 0, m_data.Length);
                }
                else if (m_propertyType == zwvtxleg.zdppyqgx)
                {
                    return System.Text.Encoding.Unicode.GetString(m_data, 0, m_data.Length);
                }

                return "";
            }

            set
            {
                // Only zdppyqgw and zdppyqgx are encoded; for any other type, zdppyqha included,
                // m_data stays as it was and only m_size is refreshed from it.
                if (m_propertyType == zwvtxleg.zdppyqgw)
                {
                    m_data = System.Text.Encoding.UTF8.GetBytes(value);
                }
                else if (m_propertyType == zwvtxleg.zdppyqgx)
                {
                    m_data = System.Text.Encoding.Unicode.GetBytes(value);
                }

                m_size = m_data.Length;
            }
        }

        public zwvtxlep(string name, byte[] data, zwvtxleh parentType)
        {
            // Copies the data so later changes to the caller's array don't reach this instance;
            // the name must be set before ParseStreamName and LoadGuids, which both read it.
            m_name = name;
            m_size = data.Length;
            m_data = new byte[data.Length];
            m_parentType = parentType;
            System.Buffer.BlockCopy(data, 0, m_data, 0, data.Length);
            ParseStreamName();
            LoadGuids();
        }

        public zwvtxlep(string name, int size, IStorage storage, zwvtxleh parentType)
        {
            m_name = name;
            m_size = size;
            m_parentType = parentType;

            // Opens the stream by name with exclusive sharing and reads size bytes into a new
            // buffer; the finally block releases the COM stream even if opening or reading throws.
            System.Runtime.InteropServices.ComTypes.IStream stWrite = null;
            try
            {
                stWrite = storage.OpenStream(name,
                System.IntPtr.Zero, STGM.SHARE_EXCLUSIVE, 0);

                m_data = new byte[size];

                stWrite.Read(m_data, m_data.Length, System.IntPtr.Zero);
                ParseStreamName();
                LoadGuids();
            }
            finally
            {
                if (stWrite != null)
                    Marshal.ReleaseComObject(stWrite);
            }
        }

        private void ParseStreamName()
        {
            // The prefix check ignores case. For "__substg1.0_0037001F", characters 12 to 15
            // ("0037") give the tag 0x0037 and characters 16 to 19 ("001F") give the type 0x001F.
            if (String.Compare(m_name, 0, "__substg1.0_", 0, "__substg1.0_".Length, true) == 0)
            {
                if (m_name.Length >= 20)
                {
                    try
                    {
                        m_propertyType = (zwvtxleg)UInt16.Parse(m_name.Substring(16, 4), System.Globalization.NumberStyles.HexNumber);
                    }
                    catch
                    {
                        // A non-hex type field falls back to zdppyqgk, and a bad tag field falls
                        // back to the enum default; names without the prefix leave both fields as
                        // they were.
                        m_propertyType = zwvtxleg.zdppyqgk;
                    }

                    try
                    {
                        m_propertyTag = (zwvtxlei)UInt16.Parse(m_name.Substring(12, 4), System.Globalization.NumberStyles.HexNumber);
                    }
                    catch
                    {
                        m_propertyTag = default(zwvtxlei);
                    }
                }
            }
        }

        /// <summary>
        /// Writes the value at offsets 8 and 16 of a "__properties_version1.0" buffer, skipping
        /// parent types whose header is only 8 bytes, since those offsets lie past such a header.
        /// </summary>
        public void zbicgcjw(int value)
        {
            if (String.Compare(m_name, 0, "__properties_version1.0", 0, "__properties_version1.0".Length, true) != 0)
                return;

            int nIndex = 32;
            if (m_parentType == zwvtxleh.zkvwvlot || m_parentType == zwvtxleh.zkvwvlos)
                nIndex = 8;
            else if (m_parentType == zwvtxleh.zkvwvlou)
                nIndex = 24;

            if (nIndex < 24)
                return;

            byte[] buffer = System.BitConverter.GetBytes(value);
            System.Buffer.BlockCopy(buffer, 0, m_data, 8, buffer.Length);
            System.Buffer.BlockCopy(buffer, 0, m_data, 16, buffer.Length);
        }

        /// <summary>
        /// Like zbicgcjw but writes the value at offsets 12 and 20.
        /// </summary>
        public void zbicgcjx(int value)
        {
            if (String.Compare(m_name, 0, "__properties_version1.0", 0, "__properties_version1.0".Length, true) != 0)
                return;

            int nIndex = 32;
            if (m_parentType == zwvtxleh.zkvwvlot || m_parentType == zwvtxleh.zkvwvlos)
                nIndex = 8;
            else if (m_parentType == zwvtxleh.zkvwvlou)
                nIndex = 24;

            if (nIndex < 24)
                return;

            byte[] buffer = System.BitConverter.GetBytes(value);
            System.Buffer.BlockCopy(buffer, 0, m_data, 12, buffer.Length);
            System.Buffer.BlockCopy(buffer, 0, m_data, 20, buffer.Length);
        }

        private void LoadGuids()
        {
            if (String.Compare(m_name, 0, "__properties_version1.0", 0, "__properties_version1.0".Length, true) != 0)
                return;

            int nIndex = 32;
            if (m_parentType == zwvtxleh.zkvwvlot || m_parentType == zwvtxleh.zkvwvlos)
                nIndex = 8;
            else if (m_parentType == zwvtxleh.zkvwvlou)
                nIndex = 24;


            byte[] buffer = m_data;
            // For a 72-byte buffer with a 24-byte header, (72 - 24) / 16 gives 3 entries; leftover
            // bytes short of 16 are ignored, and a buffer shorter than the header gives a count of
            // zero or less, so no entries are loaded.
            int nCount = (buffer.Length - nIndex) / 16;

            for (int ii = 0; ii < nCount; ii++)
            {
                byte[] guid_value = new byte[16];
                System.Buffer.BlockCopy(buffer, nIndex + ii * 16, guid_value, 0, guid_value.Length);
                zwvtxleo oGuid = new zwvtxleo(guid_value);
                m_guids.zbadeidg(oGuid);
            }
        }

        public void zbicgcjz()
        {
            if (String.Compare(m_name, 0, "__properties_version1.0", 0, "__properties_version1.0".Length, true) != 0)
                return;

            int nIndex = 32;
            if (m_parentType == zwvtxleh.zkvwvlot || m_parentType == zwvtxleh.zkvwvlos)
                nIndex = 8;
            else if (m_parentType == zwvtxleh.zkvwvlou)
                nIndex = 24;



            // Rebuilds the buffer as the old header followed by each collection entry in order, so
            // entries added or removed since loading change its length; m_data must hold at least
            // the header bytes.
            byte[] buffer = new byte[nIndex + m_guids.zlusimbg * 16];

            System.Buffer.BlockCopy(m_data, 0, buffer, 0, nIndex);

            for (int ii = 0; ii < m_guids.zlusimbg; ii++)
            {
                System.Buffer.BlockCopy(m_guids[ii].zldoaahf(), 0, buffer, nIndex + 16 * ii, 16);
            }

            m_data = buffer;
        }
    }
}
