using System.Collections;
using System.Text;

namespace IxneVexMail
{
    /// <summary>
    /// The streams of one storage of an Outlook .msg file (MsgStorage.Streams; MsgReadProcessor
    /// calls it MsgPropertyCollection). A variable-size property is a stream of its own
    /// (__substg1.0_IIIITTTT); a fixed-size one is an entry of the __properties_version1.0 stream.
    /// Written from its callers in MsgStorage and MsgReadProcessor.
    /// </summary>
    internal class MsgStreamCollection
    {
        private const string PropertiesStreamName = "__properties_version1.0";

        private ArrayList _items = new ArrayList();

        public void Add(MsgStream stream)
        {
            _items.Add(stream);
        }

        public void RemoveAt(int index)
        {
            _items.RemoveAt(index);
        }

        public int Count
        {
            get { return _items.Count; }
        }

        public MsgStream this[int index]
        {
            get { return (MsgStream)_items[index]; }
        }

        /// <summary>
        /// Exact name match, ignoring case; null when there is none.
        /// </summary>
        public MsgStream FindByName(string name)
        {
            for (int i = 0; i < Count; i++)
            {
                if (string.Compare(this[i].Name, name, true) == 0)
                    return this[i];
            }

            return null;
        }

        public MsgStream FindByStreamName(string name)
        {
            return FindByName(name);
        }

        private MsgStream FindById(MAPIProperties id)
        {
            for (int i = 0; i < Count; i++)
            {
                if (this[i].PropertyId == id && !string.Equals(this[i].Name, PropertiesStreamName, System.StringComparison.OrdinalIgnoreCase))
                    return this[i];
            }

            return null;
        }

        /// <summary>
        /// Unicode streams are read as UTF-16 whatever the encoding; an absent property gives "".
        /// </summary>
        public string GetString(MAPIProperties id, Encoding encoding)
        {
            MsgStream stream = FindById(id);
            if (stream == null)
                return "";

            return stream.GetString(encoding);
        }

        public string GetString(MAPIProperties id)
        {
            return GetDefaultString(id);
        }

        public string GetDefaultString(MAPIProperties id)
        {
            return GetString(id, Encoding.Default);
        }

        /// <summary>
        /// The bytes of a variable-size property, or null when it is absent.
        /// </summary>
        public byte[] GetBytes(MAPIProperties id)
        {
            MsgStream stream = FindById(id);
            if (stream == null)
                return null;

            return stream.RawData;
        }

        public byte[] GetBinary(MAPIProperties id)
        {
            return GetBytes(id);
        }

        /// <summary>
        /// A fixed-size property from the entries of the properties stream; 0 when it is absent.
        /// </summary>
        public int GetInt32(MAPIProperties id)
        {
            MsgStream properties = FindByName(PropertiesStreamName);
            if (properties == null)
                return 0;

            MsgPropertyEntry entry = properties.Properties.Find(id);
            if (entry == null)
                return 0;

            return entry.IntValue;
        }
    }
}
