using System;
using System.Collections;

/* Hash is a collection of EWSAttribute objects */
internal class AttributeCollection
{
	/* Construct with .NET ArrayList*/
	private ArrayList attributes = new ArrayList();

	/* Add an attribute object */
	public void Add(ExtendedAttribute attribute)
	{
		attributes.Add(attribute);
	}

	/* Insert an attritbue object with specified index */
	public void Insert(int index, ExtendedAttribute attribute)
	{
		attributes.Insert(index, attribute);
	}

	/* Remove all the attritbue objects */
	public void Clear()
	{
		attributes.Clear();
	}

	/* How many attribute objects do we have. */
	public int Count
	{
		get
		{
			return attributes.Count;
		}
	}

	/* Remove an attribute object with the index value. */
	public void RemoveAt(int index)
	{
		attributes.RemoveAt(index);
	}

	/* An indexer of the EWSAttribute object */
	[System.Runtime.CompilerServices.IndexerName("Attribute")]
	public ExtendedAttribute this[int index]
	{
		get
		{
			return attributes[index] as ExtendedAttribute;
		}
	}

	/* Remove an attribute object with the specified key */
	public void Remove(zwjmhpyc id)
	{
		int i;
		// Only the first match is removed, so duplicate ids can remain.
		for (i = 0; i < Count; i++)
		{
			if (this[i].Id == id)
			{
				RemoveAt(i);
				return;
			}
		}
	}

	/* Find an attribute object's value with the specified key. */
	public byte[] GetValue(zwjmhpyc id)
	{
		int i = 0;
		// Returns the live buffer, not a copy. Writing to it changes the stored attribute.
		for (i = 0; i < Count; i++)
		{
			if (this[i].Id == id)
			{
				return this[i].Value;
			}
		}

		return null;
	}

	/* Find an attribute object with the specified key */
	public ExtendedAttribute Find(zwjmhpyc id)
	{
		int i = 0;
		for (i = 0; i < Count; i++)
		{
			if (this[i].Id == id)
			{
				return this[i];
			}
		}

		return null;
	}
}

/* Represents an extended attribute */
internal class ExtendedAttribute
{
	/* Attribute type */
	private zwjmhpya attributeType;

	/* Attribute Id */
	private zwjmhpyc attributeId;

	/* Attribute value */
	private byte[] value;

	/* Attribute optional value */
	private byte[] optionalData;

	public zwjmhpya Type
	{
		get
		{
			return attributeType;
		}
	}

	public byte[] Value
	{
		get { return value; }
		set
		{
			// Copies into the existing 8-byte buffer rather than replacing it, so the record size
			// never changes. Exactly 8 bytes are read from the source: a shorter array throws, and
			// extra bytes are ignored.
			Buffer.BlockCopy(value, 0, this.value, 0, this.value.Length);
		}
	}

	public void SetInt32(int data)
	{
		byte[] bufInt = BitConverter.GetBytes(data);
		// Only the low 4 bytes are overwritten; bytes 4-7 keep their previous contents.
		Buffer.BlockCopy(bufInt, 0, value, 0, bufInt.Length);
		return;
	}

	public void SetInt64(long data)
	{
		byte[] bufInt = BitConverter.GetBytes(data);
		Buffer.BlockCopy(bufInt, 0, value, 0, bufInt.Length);
		return;
	}

	/* Get the Int interger type attribute value. */
	public int IntValue
	{
		get
		{
			if (attributeType == zwjmhpya.zjlygctu)
			{
				return BitConverter.ToInt32(value, 0);
			}
			else if (attributeType == zwjmhpya.zjlygctn)
			{
				// This type holds only two meaningful bytes, so it is read as a 16-bit value and
				// sign-extended.
				return BitConverter.ToInt16(value, 0);
			}
			else if (attributeType == zwjmhpya.zjlygcto)
			{
				return BitConverter.ToInt32(value, 0);
			}
			else
			{
				return 0;
			}
		}
	}

	/* Get the System.DateTime type attributes value. */
	public DateTime DateValue
	{
		get
		{
			if (attributeType == zwjmhpya.zjlygctz)
			{
				long fileTime = BitConverter.ToInt64(value, 0);
				if (fileTime != 0)
				{
					try
					{
						// The value is a Windows FILETIME in UTC. Out-of-range values throw, and
						// the catch lets them fall through to the fallback below.
						return DateTime.FromFileTimeUtc(fileTime);
					}
					catch
					{
					}
				}
			}

			// Not a valide DateTime, return now
			return DateTime.Now;
		}
	}

	/* Get the property's Id */
	public zwjmhpyc Id
	{
		get
		{
			return attributeId;
		}
	}

	/// <summary>
	/// The record must be at least 16 bytes. Bytes 0-1 hold the type, 2-3 the id, 0-7 are kept
	/// whole as the header, and 8-15 are the value.
	/// </summary>
	public ExtendedAttribute(byte[] data)
	{
		attributeId = (zwjmhpyc)BitConverter.ToUInt16(data, 2);
		attributeType = (zwjmhpya)BitConverter.ToUInt16(data, 0);

		optionalData = new byte[8];
		Buffer.BlockCopy(data, 0, optionalData, 0, optionalData.Length);

		value = new byte[8];
		Buffer.BlockCopy(data, 8, value, 0, value.Length);
	}

	public byte[] ToBytes()
	{
		// Always 16 bytes: the 8 header bytes exactly as read, then the current value, so a
		// changed value is written back under the original type and id.
		byte[] buf = new byte[optionalData.Length + value.Length];
		Buffer.BlockCopy(optionalData, 0, buf, 0, optionalData.Length);
		Buffer.BlockCopy(value, 0, buf, optionalData.Length, value.Length);

		return buf;
	}
}
