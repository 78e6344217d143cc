/// <summary>
/// Keeps an ordered list of MsgStream entries and finds them by name or by FieldCode id. Each
/// lookup scans from index 0 and stops at the first match, so with duplicate ids the earliest entry
/// wins. When nothing matches, the typed getters return null, 0 or an empty string, so a caller
/// cannot tell a missing entry from a stored empty value.
/// </summary>
internal class EntryCollection
	{
		public void Add(IxneVexMail.MsgStream entry)
		{
			this.entries.Add(entry);
		}

		public void Insert(int index, IxneVexMail.MsgStream entry)
		{
			this.entries.Insert(index, entry);
		}

		public void Clear()
		{
			this.entries.Clear();
		}

		public int Count
		{
			get
			{
				return this.entries.Count;
			}
		}

		public IxneVexMail.MsgStream this[int index]
		{
			get
			{
				// Add and Insert accept only MsgStream, so this cast returns the stored reference;
				// an index outside 0..Count-1 throws from ArrayList.
				return this.entries[index] as IxneVexMail.MsgStream;
			}
		}

		public EntryCollection Clone()
		{
			// This is a shallow copy: both collections hold the same MsgStream objects, so editing
			// an entry shows in both, while adding or removing in one leaves the other alone.
			EntryCollection copy = new EntryCollection();
			int i = 0;
			while (i < this.Count)
			{
				copy.Add(this[i]);
				i++;
			}
			return copy;
		}

		public void RemoveAt(int index)
		{
			this.entries.RemoveAt(index);
		}

		public IxneVexMail.MsgStream FindByName(string name)
		{
			int i = 0;
			int count = this.Count;
			while (i < count)
			{
				// The comparison ignores case, so "Body" and "BODY" match.
				if (string.Compare(this[i].Name, name, true) == 0)
				{
					return this[i];
				}
				i++;
			}
			return null;
		}

		public IxneVexMail.MsgStream FindByType(IxneVexMail.FieldCode type)
		{
			int i = 0;
			int count = this.Count;
			while (i < count)
			{
				if (this[i].PropertyId == type)
				{
					return this[i];
				}
				i++;
			}
			return null;
		}

		public void RemoveByType(IxneVexMail.FieldCode type)
		{
			int i = 0;
			int count = this.Count;
			while (i < count)
			{
				if (this[i].PropertyId == type)
				{
					// Only the first entry with this id is removed; a later duplicate stays and
					// becomes what FindByType returns next.
					this.RemoveAt(i);
					return;
				}
				i++;
			}
		}

		public byte[] GetBytes(IxneVexMail.FieldCode type)
		{
			int i = 0;
			int count = this.Count;
			while (i < count)
			{
				if (this[i].PropertyId == type)
				{
					return this[i].Data;
				}
				// Entries of id 0 (the properties stream) are groups, and a group is searched when the entry
				// itself does not match, in list order. GetString and GetText do not search
				// groups.
				if (this[i].PropertyId == default(IxneVexMail.FieldCode))
				{
					IxneVexMail.MsgPropertyEntry nested = this[i].Properties.Find(type);
					if (nested != null)
					{
						return nested.Value;
					}
				}
				i++;
			}
			return null;
		}

		public int GetInt(IxneVexMail.FieldCode type)
		{
			int i = 0;
			int count = this.Count;
			while (i < count)
			{
				if (this[i].PropertyId == type)
				{
					return this[i].IntValue;
				}
				if (this[i].PropertyId == default(IxneVexMail.FieldCode))
				{
					IxneVexMail.MsgPropertyEntry nested = this[i].Properties.Find(type);
					if (nested != null)
					{
						return nested.IntValue;
					}
				}
				i++;
			}
			// A stored value of 0 also returns 0 here, so zero cannot mark absence.
			return 0;
		}

		public string GetString(IxneVexMail.FieldCode type)
		{
			int i = 0;
			int count = this.Count;
			while (i < count)
			{
				if (this[i].PropertyId == type)
				{
					return this[i].StringValue;
				}
				i++;
			}
			// An absent entry gives an empty string, not null.
			return "";
		}

		public string GetText(IxneVexMail.FieldCode type, System.Text.Encoding encoding)
		{
			int i = 0;
			int count = this.Count;
			while (i < count)
			{
				if (this[i].PropertyId == type)
				{
					return this[i].GetString(encoding);
				}
				i++;
			}
			return "";
		}

		/// <summary>
		/// The list is untyped, but the public methods let only MsgStream entries in.
		/// </summary>
		private System.Collections.ArrayList entries = new System.Collections.ArrayList();
	}
