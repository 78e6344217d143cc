/*
 * An ArrayList of message parts. Through Add, Insert and the indexer setter it admits only objects
 * whose runtime type is exactly IxneVexMail.MimePart, and it refuses bulk additions. AddMimePart
 * and AddAttachment append through the base list without that check, so the list can also hold
 * Attachment objects.
 */
namespace IxneVexMail
{
    using System;
    using System.Collections;

    internal class MimePartCollection : System.Collections.ArrayList
    {
        public override int Add(object value)
        {
            // The check compares the full type name, so subclasses of MimePart are rejected as
            // well, and a null value throws from GetType before any comparison.
            if (string.Compare(value.GetType().ToString(), "IxneVexMail.MimePart") != 0)
            {
                throw new InvalidCastException("Parameter is invalid class type, object type must be MimePart.");
            }
            return base.Add(value);
        }

        public int AddMimePart(MimePart part)
        {
            return base.Add(part);
        }

        public int AddAttachment(IxneVexMail.Attachment attach)
        {
            return base.Add(attach);
        }

        public override void Insert(int index, object value)
        {
            if (string.Compare(value.GetType().ToString(), "IxneVexMail.MimePart") != 0)
            {
                throw new InvalidCastException("Parameter is invalid class type, object type must be MimePart.");
            }
            base.Insert(index, value);
        }

        /// <summary>
        /// Range operations throw instead of checking each element, so items enter only one at a
        /// time.
        /// </summary>
        public override void AddRange(ICollection c)
        {
            throw new NotSupportedException();
        }

        public override void InsertRange(int index, ICollection collection)
        {
            throw new NotSupportedException();
        }

        public override object this[int index]
        {
            get
            {
                return base[index];
            }
            set
            {
                if (string.Compare(value.GetType().ToString(), "IxneVexMail.MimePart") != 0)
                {
                    throw new InvalidCastException("Parameter is invalid class type, object type must be MimePart.");
                }
                base[index] = value;
            }
        }

        public override void SetRange(int index, ICollection c)
        {
            throw new NotSupportedException();
        }
    }
}
