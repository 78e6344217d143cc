internal partial class zwvtxlfa
{
	#region Private Fields Group

	/// <summary>
	/// The first top-level group; the load steps remove the font and color tables from its
	/// Children.
	/// </summary>
	private RtfEntry m_root;
	/// <summary>
	/// The code page used to decode text and hex escapes. It changes with each \f word, and
	/// ExtractHtmlText restores it after nested groups.
	/// </summary>
	private int m_codePage;
	/// <summary>
	/// The \ansicpg value, used when a font's charset gives no code page.
	/// </summary>
	private int m_defaultCodePage;
	private bool m_fromHtml;

	private RtfEntryList m_items = new RtfEntryList();
	private FontTable m_fonts = new FontTable();
	private System.Collections.ArrayList m_colors = new System.Collections.ArrayList();
	private TextFormat m_format = new TextFormat();
	/// <summary>
	/// "&lt;/span&gt;" tags queued for spans already written; they are flushed when a new format
	/// starts, at pard/ql/qc/qr, and at the end of each group.
	/// </summary>
	private string m_spanEnd = "";
	/// <summary>
	/// Closing tag of the div that is open, written when the next div opens or at the end of
	/// BuildHtml.
	/// </summary>
	private string m_divEnd = "";

	private FontInfo m_defaultFont = new FontInfo();

	private System.Collections.ArrayList m_attachments = new System.Collections.ArrayList();

	#endregion Private Fields Group

	#region Inner Class Group

	/// <summary>
	/// Character format that is being built up. A fresh instance means 12pt black with the default
	/// FontInfo; ConvertGroup replaces it after every nested group.
	/// </summary>
	private class TextFormat
	{
		public bool Bold;
		public bool Italic;
		public bool Underline;
		public bool Strike;
		public FontInfo Font = new FontInfo();
		public int FontSize = 12;
		public string Color = "#000000";
	}

	private class FontInfo
	{
		public string Id = "f0";
		public string Name = "Arial";
		public string Family = "fnil";
		public string Charset = "fcharset0";
		public int CodePage = 1251;
	}
	private class FontTable
	{
		public void Add(FontInfo newFont)
		{
			m_fonts.Add(newFont);
		}

		public void Clear()
		{
			m_fonts.Clear();
		}

		public int Count
		{
			get
			{
				return m_fonts.Count;
			}
		}

		public FontInfo this[int index]
		{
			get
			{
				return m_fonts[index] as FontInfo;
			}
		}

		private System.Collections.ArrayList m_fonts = new System.Collections.ArrayList();
	}

	/// <summary>
	/// One node of the parse tree: a Group holds Children, a ControlWord holds its word without the
	/// backslash in Data, and Text holds raw bytes.
	/// </summary>
	private class RtfEntry
	{
		public RtfEntryType Type
		{
			get
			{
				return Kind;
			}
		}

		public bool IsHexEscape
		{
			get
			{
				if ( Data==null || Data.Length == 0 )
					return false;

				return ( Data[0] == '\'' );
			}
		}

		/// <summary>
		/// Splits a control word at its first digit or '-', so "fs24" gives Key "fs" and Value 24,
		/// and "u-3913" gives "u" and -3913. Words with no digit, and all text entries, get an
		/// empty Key and Value 0. The result is cached.
		/// </summary>
		public string Key
		{
			get
			{
				int pos;

				if( m_key != null )
					return m_key;

				m_key = "";

				if (Kind == RtfEntryType.Text)
				{
					return m_key;
				}
				if (Data == null || Data.Length == 0)
					return m_key;

				int end = Data.Length;

				// Find where the numeric parameter starts
				for (pos = 0; pos < end; ++pos)
				{
					if ((Data[pos] >= '0' && Data[pos] <= '9') || Data[pos] == '-')
						break;
				}

				if (pos == end)
					return m_key;

				m_key = System.Text.Encoding.ASCII.GetString( this.Data, 0, pos );

				try
				{
					string count = System.Text.Encoding.ASCII.GetString( this.Data, pos, this.Data.Length-pos).Trim(";".ToCharArray());
					this.m_value = int.Parse(count);

				}
				catch
				{			
				}

				return m_key;
			}
		}

		public int Value
		{
			get
			{
				// m_value is filled only as a side effect of Key, so Key is computed first.
				if (m_key == null)
				{
					string keystr = this.Key;
				}
					
				return this.m_value;
			}
		}

		public string Text
		{
			get
			{
				// A group returns its first child's text, so groups can be matched by their
				// leading word, such as fonttbl.
				if ( (Kind == RtfEntryType.Group) && ( this.Children.Count > 0 ) )
					return this.Children[0].Text;

				if ( Data != null )
					return System.Text.Encoding.ASCII.GetString( Data, 0, Data.Length );

				return "";
			}
		}

		public string GetString(int codePage, bool skipFirst )
		{
			if ( (Kind == RtfEntryType.Group) && ( this.Children.Count > 0 ) )
				return this.Children[0].Text;

			if (Data != null)
			{
				System.Text.Encoding encoding;
				switch (codePage)
				{
					case 0:
					{
						encoding = System.Text.Encoding.Default;
					}
					break;
					default:
					{
						encoding = System.Text.Encoding.GetEncoding(codePage);
					}
					break;
				}

				if (skipFirst)
				{
					if (Data.Length > 0)
						return encoding.GetString(Data, 1, Data.Length - 1);
				}
				
				return encoding.GetString(Data, 0, Data.Length);
			}
			return "";
		}

		public string GetString(int codePage)
		{
			if ( (Kind == RtfEntryType.Group) && ( this.Children.Count > 0 ) )
				return this.Children[0].Text;

			if (Data != null)
			{		
				return System.Text.Encoding.GetEncoding(codePage).GetString(Data, 0, Data.Length);
			}
			return "";
		}
		
		public RtfEntryType Kind = RtfEntryType.ControlWord;

		public byte[] Data;
		public RtfEntryList Children = new RtfEntryList();

		private string m_key;
		
		private int m_value;

	}

	private enum RtfEntryType
	{
		Group = 0,
		ControlWord = 1,
		Text = 2
	}
	private class RtfEntryList
	{
		public void Add( RtfEntry item )
		{
			m_entries.Add(item);
		}

		public void Clear()
		{
			m_entries.Clear();
		}

		public int Count
		{
			get
			{
				return m_entries.Count;
			}
		}

		public void RemoveAt( int index )
		{
			m_entries.RemoveAt(index);
		}

		public RtfEntry this[int index]
		{	get
			{
				return m_entries[index] as RtfEntry;
			}
		}

		/// <summary>
		/// Compares case-insensitively against Text, so a child group matches by its first word;
		/// returns -1 when nothing matches.
		/// </summary>
		public int IndexOf( string text )
		{
			int i;
			int count = this.Count;
			for ( i = 0 ; i < count ; ++i )
			{
				RtfEntry lpEntry = this[i];
				if ( string.Compare(text, lpEntry.Text, true) == 0 )
				{
					return i;
				}
			}

			return -1;
		}

		/// <summary>
		/// Returns the first entry whose Key, without its number, matches, or null when none does.
		/// </summary>
		public RtfEntry FindByKey( string keyName )
		{
			int i;
			int count = this.Count;
			for ( i = 0 ; i < count ; ++i )
			{

				RtfEntry lpEntry = this[i];
				if ( string.Compare(keyName, lpEntry.Key, true) == 0 )
				{
					return lpEntry;
				}
			}

			return null;
		}

		private System.Collections.ArrayList m_entries = new System.Collections.ArrayList();
	}

	#endregion Inner Class Group
}
