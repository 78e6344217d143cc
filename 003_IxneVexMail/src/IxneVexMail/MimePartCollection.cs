using System;
using System.Collections;

namespace IxneVexMail
{
	/// <summary>
	/// MimePartCollection class is used to contain MimePart object
	/// </summary>
	class MimePartCollection : ArrayList
	{
        /// <summary>
        /// Initializes a new instance of the MimePartCollection class.
        /// </summary>
        public MimePartCollection()
        {
            
        }

        /// <summary>
        /// Adds an object to the end of the MimePartCollection
        /// </summary>
        /// <param name="value">The Object to be added to the end of the MimePartCollection. The value will never be null.</param>
        /// <returns>The MimePartCollection index at which the value has been added.</returns>
        public override int Add(object value)
        {
            // Only the exact runtime type IxneVexMail.MimePart passes, compared by full type name,
            // so subclasses are rejected as well. A null value throws NullReferenceException from
            // GetType rather than InvalidCastException.
            if (String.Compare(value.GetType().ToString(), "IxneVexMail.MimePart") != 0)
            {
                throw new InvalidCastException("Parameter is invalid class type, object type must be MimePart.");
            }

            return base.Add(value);
        }

        /// <summary>
        /// Adds an object to the end of the MimePartCollection.
        /// This method can be called instead of casting the object to MimePart type explicitly,
        /// </summary>
        /// <param name="value">The IxneVexMail.MimePart to be added to the end of the MimePartCollection.</param>
        /// <returns>The MimePartCollection index at which the value has been added.</returns>
        public int AddMimePart(MimePart value)
        {
            // The parameter is typed at compile time, so there is no runtime check. Unlike Add, a
            // null reference is stored.
            return base.Add(value);
        }

        /// <summary>
        /// Adds an object to the end of the AttachmentCollection.
        /// This method can be called instead of casting the object to Attachment type explicitly,
        /// </summary>
        /// <param name="value">The IxneVexMail.Attachment to be added to the end of the AttachmentCollection.</param>
        /// <returns>The AttachmentCollection index at which the value has been added.</returns>
        public int AddAttachment(Attachment value)
        {
            // This stores an Attachment without the type check, so elements are not guaranteed to
            // be exactly MimePart. Readers using as MimePart get null for any element that is not
            // one.
            return base.Add(value);
        }
		
        /// <summary>
        /// Inserts an object of type object into the ArrayList at the specified index.
        /// </summary>
        /// <param name="index">The zero-based index at which value should be inserted.</param>
        /// <param name="value">The Object to insert. The value will never be null.</param>
        /// <remarks>
        /// <para>
        /// All elements currently at <c>index</c> or greater are shifted
        /// down to make room.  This can be an expensive operation for large ArrayLists.
        /// </para>
        /// </remarks>
        public override void Insert(int index, object value)
        {
            // The same exact-type rule as Add applies. Index bounds are checked by ArrayList.
            if (String.Compare(value.GetType().ToString(), "IxneVexMail.MimePart") != 0)
            {
                throw new InvalidCastException("Parameter is invalid class type, object type must be MimePart.");
            }

            base.Insert(index, value);
        }

        /// <summary>
        /// Adds the elements of a collection to the end of the ArrayList.
        /// </summary>
        /// <param name="c">The ICollection whose elements should be added to the end of the ArrayList.</param>
        /// <remarks>
        /// <para>
        /// This method is not supported in this class.
        /// </para>
        /// </remarks>
        public override void AddRange(ICollection c)
        {
            // Bulk additions are refused so that elements can only enter through Add, Insert, the
            // indexer and the typed add methods.
            throw new NotSupportedException();
        }

        /// <summary>
        /// Inserts a collection of objects into the ArrayList at the specified index.
        /// </summary>
        /// <param name="index">The zero-based index at which to insert c.</param>
        /// <param name="c">The ICollection of objects to insert into the ArrayList. The collection itself cannot be null, but it can contain elements that are null.</param>
        /// <remarks>
        /// <para>
        /// This method is not supported in this class.
        /// </para>
        /// </remarks>
        public override void InsertRange(int index, ICollection c)
        {
            // Refused for the same reason as AddRange.
            throw new NotSupportedException();
        }

        /// <summary>
        /// Gets or sets the element at the specified index.
        /// </summary>
        /// <param name="index">The zero-based index of the element to get or set.</param>
        /// <value>
        /// <para>
        /// The element at the specified index.
        /// </para>
        /// </value>
        /// <remarks>
        /// <para>
        /// <c>index</c> must be a non-negative integer less than
        /// the size of the ArrayList.
        /// </para>
        /// <para>
        /// This <c>index</c> is between 0, and <see cref="Count"/>.
        /// </para>
        /// </remarks>
        public override object this[int index]
        {
            get
            {
                return base[index];
            }
            set
            {
                // Replacing an element follows the same exact-type rule, and a null value throws
                // NullReferenceException. Reads return object, so callers must cast.
                if (String.Compare(value.GetType().ToString(), "IxneVexMail.MimePart") != 0)
                {
                    throw new InvalidCastException("Parameter is invalid class type, object type must be MimePart.");
                }

                base[index] = value;
            }
        }

        /// <summary>
        /// Copies a range of elements from an ICollection to a specified position in the ArrayList.
        /// </summary>
        /// <param name="index">The zero-based ArrayList index at which to copy values from c.</param>
        /// <param name="c">The ICollection containing values to copy to the ArrayList.</param>
        /// <remarks>
        /// <para>
        /// The collection itself cannot be null, but it can contain elements that are null.
        /// </para>
        /// <para>
        /// This method is not supported in this class.
        /// </para>
        /// </remarks>
        public override void SetRange(int index, ICollection c)
		{
            // Refused for the same reason, since a range write would replace elements without the
            // type check.
            throw new NotSupportedException();
        }
	}
}
