using MAPIProperties = IxneVexMail.FieldCode;
using System.Text;

namespace IxneVexMail
{
    // MsgReadProcessor reads the .msg storage model (MsgStorage, MsgStorageCollection, MsgStream,
    // MsgPropertyList, MsgPropertyEntry) under other member names than those files declare; these
    // members hand on to the declared ones.

    internal partial class MsgStorage
    {
        public MsgStorageCollection Storages
        {
            get { return Children; }
        }

        public EntryCollection Properties
        {
            get { return Streams; }
        }

        public MsgStream GetProperty(MAPIProperties id)
        {
            return FindStream(id);
        }

        public MsgPropertyList GetPropertyStream()
        {
            return GetProperties();
        }

        public void RemoveProperty(MAPIProperties id)
        {
            RemoveStream(id);
        }

        public byte[] GetData(MsgStorage root)
        {
            return GetContent(root);
        }

        public string GetContentId()
        {
            return Streams.GetString(MAPIProperties.PR_ATTACH_CONTENT_ID);
        }

        /// <summary>
        /// Writes the edited entries back into the data of each properties stream.
        /// </summary>
        public void Commit()
        {
            for (int i = 0; i < Streams.Count; i++)
            {
                Streams[i].BuildProperties();
            }
        }
    }

    internal partial class MsgStorageCollection
    {
        public MsgStorage Find(string partOfName)
        {
            return FindByPrefix(partOfName);
        }

        public void RemoveAll(string partOfName)
        {
            RemoveByPrefix(partOfName);
        }
    }

    internal partial class MsgStream
    {
        public int Length
        {
            get { return Size; }
        }

        public string Text
        {
            get { return StringValue; }
            set { StringValue = value; }
        }

        public byte[] Bytes
        {
            get { return RawData; }
            set { RawData = value; }
        }

        public byte[] Content
        {
            get { return Data; }
            set { Data = value; }
        }

        public string StreamName
        {
            get { return Name; }
        }

        /// <summary>
        /// MsgStorage.LoadStreams (which nothing calls) loads each stream; a stream reads its data
        /// when it is made, so nothing is left to load.
        /// </summary>
        public void Load()
        {
        }
    }

    internal partial class MsgPropertyList
    {
        public MsgPropertyEntry FindEntry(MAPIProperties id)
        {
            return Find(id);
        }

        public byte[] GetBytes(MAPIProperties id)
        {
            return GetValue(id);
        }
    }

    internal partial class MsgPropertyEntry
    {
        public int Int32Value
        {
            get { return IntValue; }
        }
    }
}
