/*
 * Reads an OLE compound-file mail message into plain fields (sender, recipients, subject, bodies,
 * attachments) and writes edited fields back into the loaded storage tree, which is then saved out
 * as a new compound file. Load opens the storage as root, then runs ReadEncodings, ReadProperties,
 * ReadBodies and ReadAttachments in that order, because later steps need the encodings and
 * MessageClass that earlier ones set. Saving goes through Update. Update pushes the fields into
 * root's property streams, rebuilds the recipient and attachment substorages from template
 * storages found in the tree, and stores HtmlBody as an uncompressed RTF block. The tree is then
 * serialized into an in-memory lock-bytes object, and its bytes are returned. Loaded RTF bodies
 * are decoded from either a raw form or a compressed form that uses a 4096-byte window.
 */
using System;
using System.Text;
using System.Collections;
using System.ComponentModel;
using System.Runtime.InteropServices;

using IxneVexMail;

using STATSTG = System.Runtime.InteropServices.ComTypes.STATSTG;
using IStream = System.Runtime.InteropServices.ComTypes.IStream;

/// <summary>
/// Public fields hold the message in plain form. Load must run before any method that reads or
/// writes root, because root is null until then.
/// </summary>
class OutlookMessage
 : IDisposable
{
	/// <summary>
	/// Written as the third 4-byte word of every RTF block this class builds. It and
	/// CompressedRtfMagic are the only magic values DecodeRtf accepts.
	/// </summary>
	private const uint UncompressedRtfMagic = 0x414C454D;
	private const uint CompressedRtfMagic = 0x75465A4C;

	/// <summary>
	/// Set only by a disposing call, so a second Dispose returns at once.
	/// </summary>
	private bool disposed;
	/// <summary>
	/// Raw bytes of the zhumkknz stream, filled by ReadProperties; Update does not write this field
	/// back.
	/// </summary>
	public byte[] BinaryProperty;
	/// <summary>
	/// Code page from the constructor. A positive value overrides the body code page stored in the
	/// message (see ReadEncodings); zero or less leaves the stored one in charge.
	/// </summary>
	private int codePage;
	/// <summary>
	/// Storage tree of the loaded message, created by Load and owned by this instance; Dispose
	/// releases it.
	/// </summary>
	private zqwrltop root;

	public MailAddress From = new MailAddress( "" );
	public AddressCollection To = new AddressCollection( "" );
	public AddressCollection Cc = new AddressCollection( "" );
	public AddressCollection Bcc = new AddressCollection( "" );
	/// <summary>
	/// Holds Attachment objects: those built by ReadAttachments and those produced while converting
	/// RTF in ReadBodies. UpdateAttachments casts each entry back to Attachment.
	/// </summary>
	public ArrayList Attachments = new ArrayList(); 

	public string TextBody = "";
	public string HtmlBody = "";
	public string MessageClass = "";
	public string Subject = "";
	public string TransportHeaders = "";
	public MailAddress Representing = new MailAddress( "" );

	/// <summary>
	/// FILETIME ticks in UTC. ReadProperties overwrites SentTime when the message carries one of
	/// three time values. UpdateHeaderProperties writes SentTime to three entries and ModifiedTime
	/// to one.
	/// </summary>
	public long SentTime = DateTime.Now.ToFileTimeUtc();
	public long ModifiedTime = DateTime.Now.ToFileTimeUtc();

	public string ExtraText1 = "";
	public string ExtraText2 = "";
	public string ExtraText3 = "";

	/// <summary>
	/// Fallbacks kept when ReadEncodings cannot build an encoding from the message's code pages.
	/// </summary>
	private Encoding BodyEncoding = Encoding.UTF8;
	private Encoding HtmlEncoding = Encoding.UTF8;
	
	/// <summary>
	/// Pass 0 or less to use the code pages stored in each loaded message.
	/// </summary>
	public OutlookMessage( int defaultCodePage )
	{
		codePage = defaultCodePage;
	}

	public void Dispose()
	{
		Dispose( true );
		GC.SuppressFinalize( this );
	}

	public string InspectProperties()
	{
		zqwrltot property;
		// When none of these four ids exists on root, the method returns here before the other
		// lookups.
		property = FindProperty( root, new int[] { 0x803A, 0x803B, 3, 0x23 } );
		if( property == null )
			return "";
		ToHex( property.zcqxkucy );

		property = FindProperty( root, new int[] { 0x37, 0x70 } );
		if( property != null )
		{
			string value = property.zcqxkudc;
		}
		property = FindProperty( root, new int[] { 0x8201 } );
		if( property != null )
		{
			object value = property.zcqxkuda;
		}
		property = FindProperty( root, new int[] { 0x70 } );
		if( property != null )
		{
			string value = property.zcqxkudc;
		}
		property = FindProperty( root, new int[] { 0x800E, 0x8039, 0x8208, 2 } );
		if( property != null )
		{
			string value = property.zcqxkudc;
		}
		property = FindProperty( root, new int[] { 0x820D, 0x8516 } );

		return "";
	}

	/// <summary>
	/// Two uppercase hex digits per byte, in order: { 0x0A, 0xFF } gives "0AFF", and an empty array
	/// gives an empty string.
	/// </summary>
	private string ToHex( byte[] data )
	{
		StringBuilder builder = new StringBuilder();
		for( int i = 0; i < data.Length; i++ )
			builder.Append( data[ i ].ToString( "X2" ) );
		return builder.ToString();
	}

	/// <summary>
	/// Tries the ids in the given order and returns the first property that zwscgdnv finds, so
	/// earlier ids win over later ones. Returns null when none is present or ids is empty.
	/// </summary>
	private zqwrltot FindProperty( zqwrltop storage, int[] ids )
	{
		zqwrltot property;
		for( int i = 0; i < ids.Length; i++ )
		{
			property = storage.zwscgdnv( ( zqwrltom )ids[ i ] );
			if( property != null )
				return property;
		}
		return null;
	}

	/// <summary>
	/// Copies Subject, From and the times into root's properties. Each property is changed only
	/// when it already exists on root, so which fields get written depends on what the loaded
	/// message or template carries. Each property's entry in the zwscgdnu table is updated
	/// alongside it: string values store zcqxkucx plus 2, binary values store zcqxkucx alone.
	/// </summary>
	private void UpdateHeaderProperties()
	{
		int hasHeaders = TransportHeaders.Length != 0 ? 1 : 0;
		zqwrltot property;
		zqwrltos value;

		zqwrltor values = root.zwscgdnu();
		// With empty TransportHeaders the headers property is removed rather than written empty;
		// otherwise it is overwritten in place.
		if( hasHeaders == 0 )
		{
			root.zwscgdnx( zqwrltom.zhumkkjo );
		}
		else
		{
			property = root.zwscgdnv( zqwrltom.zhumkkjo );
			if( property != null )
			{
				property.zcqxkudc = TransportHeaders;
				value = values.zffkifkl( zqwrltom.zhumkkjo );
				if( value != null )
					value.zyrwwgse( property.zcqxkucx + 2 );
			}
		}

		// These two properties are removed on every call, whatever the fields hold.
		root.zwscgdnx( zqwrltom.zhumkkvy );
		root.zwscgdnx( zqwrltom.zhumkkhm );

		// Subject goes into three separate properties, each guarded on its own.
		property = root.zwscgdnv( zqwrltom.zhumkkhc );
		if( property != null )
		{
			property.zcqxkudc = Subject;
			value = values.zffkifkl( zqwrltom.zhumkkhc );
			if( value != null )
				value.zyrwwgse( property.zcqxkucx + 2 );
		}

		property = root.zwscgdnv( zqwrltom.zhumkkjb );
		if( property != null )
		{
			property.zcqxkudc = Subject;
			value = values.zffkifkl( zqwrltom.zhumkkjb );
			if( value != null )
				value.zyrwwgse( property.zcqxkucx + 2 );
		}
		property = root.zwscgdnv( zqwrltom.zhumkkmq );
		if( property != null )
		{
			property.zcqxkudc = Subject;
			value = values.zffkifkl( zqwrltom.zhumkkmq );
			if( value != null )
				value.zyrwwgse( property.zcqxkucx + 2 );
		}
		property = root.zwscgdnv( zqwrltom.zhumkkli );
		if( property != null )
		{
			property.zcqxkudc = From.Name.Length != 0 ? From.Name : From.Address;
			value = values.zffkifkl( zqwrltom.zhumkkli );
			if( value != null )
				value.zyrwwgse( property.zcqxkucx + 2 );
		}
		property = root.zwscgdnv( zqwrltom.zhumkkhn );
		if( property != null )
		{
			property.zcqxkudc = From.Name.Length != 0 ? From.Name : From.Address;
			value = values.zffkifkl( zqwrltom.zhumkkhn );
			if( value != null )
				value.zyrwwgse( property.zcqxkucx + 2 );
		}
		property = root.zwscgdnv( zqwrltom.zhumkkln );
		if( property != null )
		{
			property.zcqxkudc = From.Address;
			value = values.zffkifkl( zqwrltom.zhumkkln );
			if( value != null )
				value.zyrwwgse( property.zcqxkucx + 2 );
		}
		property = root.zwscgdnv( zqwrltom.zhumkkiw );
		if( property != null )
		{
			property.zcqxkudc = From.Address;
			value = values.zffkifkl( zqwrltom.zhumkkiw );
			if( value != null )
				value.zyrwwgse( property.zcqxkucx + 2 );
		}

		property = root.zwscgdnv( zqwrltom.zhumkkll );
		if( property != null )
		{
			string searchKey = string.Format( "SMTP:{0}\0", From.Address.ToUpper() );
			property.zcqxkudb = Encoding.UTF8.GetBytes( searchKey );
			value = values.zffkifkl( zqwrltom.zhumkkll );
			if( value != null )
				value.zyrwwgse( property.zcqxkucx );
		}

		property = root.zwscgdnv( zqwrltom.zhumkkhg );
		if( property != null )
		{
			string searchKey = string.Format( "SMTP:{0}\0", From.Address.ToUpper() );
			property.zcqxkudb = Encoding.UTF8.GetBytes( searchKey );
			value = values.zffkifkl( zqwrltom.zhumkkhg );
			if( value != null )
				value.zyrwwgse( property.zcqxkucx );
		}

		property = root.zwscgdnv( zqwrltom.zhumkklh );
		if( property != null )
		{
			// The entry is edited as UTF-16 text: the placeholder display name and placeholder
			// SMTP address inside the stored bytes are replaced, and the rest of the entry is
			// kept. If the stored entry lacks these exact placeholders, Replace leaves it
			// unchanged.
			string entry = Encoding.Unicode.GetString( property.zcqxkudb, 0, property.zcqxkudb.Length );
			string displayName = string.Format( "{0}\0", From.Name.Length > 0 ? From.Name : From.Address );
			entry = entry.Replace( "sender template\0", displayName );
			string smtpAddress = string.Format( "SMTP\0{0}\0", From.Address.ToLower() );
			entry = entry.Replace( "SMTP\0sender@sender-template.com\0", smtpAddress );
			property.zcqxkudb = Encoding.Unicode.GetBytes( entry );
			value = values.zffkifkl( zqwrltom.zhumkklh );
			if( value != null )
				value.zyrwwgse( property.zcqxkucx );
		}

		// Three sent-time entries all receive SentTime; only the last entry receives ModifiedTime.
		value = values.zffkifkl( zqwrltom.zhumkkns );
		if( value != null )
			value.zyrwwgsf( SentTime );
		value = values.zffkifkl( zqwrltom.zhumkknt );
		if( value != null )
			value.zyrwwgsf( SentTime );
		value = values.zffkifkl( zqwrltom.zhumkkhe );
		if( value != null )
			value.zyrwwgsf( SentTime );
		value = values.zffkifkl( zqwrltom.zhumkklu );
		if( value != null )
			value.zyrwwgsf( ModifiedTime );
	}

	/// <summary>
	/// Builds one recipient storage from template via zwscgdnt and fills its address, search key,
	/// entry and name properties the same way UpdateHeaderProperties does for the sender. It then
	/// records the recipient type and index, names the storage by index and adds it under root.
	/// type is 1 for To, 2 for Cc and 3 for Bcc, which matches how ReadProperties sorts recipients
	/// back.
	/// </summary>
	private void AddRecipient( zqwrltop template, MailAddress address, int type, int index )
	{
		zqwrltos value;

		zqwrltop recipient = template.zwscgdnt();
		zqwrltor values = recipient.zwscgdnu();
		zqwrltot property = recipient.zwscgdnv( zqwrltom.zhumkkno );
		if( property != null )
		{
			property.zcqxkudc = address.Address;
			value = values.zffkifkl( zqwrltom.zhumkkno );
			if( value != null )
				value.zyrwwgse( property.zcqxkucx + 2 );
		}
		property = recipient.zwscgdnv( zqwrltom.zhumkknw );
		if( property != null )
		{
			string searchKey = string.Format( "SMTP:{0}\0", address.Address.ToUpper() );
			property.zcqxkudb = Encoding.UTF8.GetBytes( searchKey );
			value = values.zffkifkl( zqwrltom.zhumkknw );
			if( value != null )
				value.zyrwwgse( property.zcqxkucx );
		}
		property = recipient.zwscgdnv( zqwrltom.zhumkkmz );
		if( property != null )
		{
			string entry = Encoding.Unicode.GetString( property.zcqxkudb, 0, property.zcqxkudb.Length );
			string displayName = string.Format( "{0}\0", address.Name.Length > 0 ? address.Name : address.Address );
			entry = entry.Replace( "rcpt template\0", displayName );
			string smtpAddress = string.Format( "SMTP\0{0}\0", address.Address.ToLower() );
			entry = entry.Replace( "SMTP\0rcpt@rcpt-template.com\0", smtpAddress );
			property.zcqxkudb = Encoding.Unicode.GetBytes( entry );
			value = values.zffkifkl( zqwrltom.zhumkkmz );
			if( value != null )
				value.zyrwwgse( property.zcqxkucx );
		}
		property = recipient.zwscgdnv( zqwrltom.zhumkkvw );
		if( property != null )
		{
			property.zcqxkudc = address.Address;
			value = values.zffkifkl( zqwrltom.zhumkkvw );
			if( value != null )
				value.zyrwwgse( property.zcqxkucx + 2 );
		}
		property = recipient.zwscgdnv( zqwrltom.zhumkknm );
		if( property != null )
		{
			property.zcqxkudc = address.Name.Length > 0 ? address.Name : address.Address;
			value = values.zffkifkl( zqwrltom.zhumkknm );
			if( value != null )
				value.zyrwwgse( property.zcqxkucx + 2 );
		}
		property = recipient.zwscgdnv( zqwrltom.zhumkkvv );
		if( property != null )
		{
			property.zcqxkudc = address.Name.Length > 0 ? address.Name : address.Address;
			value = values.zffkifkl( zqwrltom.zhumkkvv );
			if( value != null )
				value.zyrwwgse( property.zcqxkucx + 2 );
		}
		property = recipient.zwscgdnv( zqwrltom.zhumkkrz );
		if( property != null )
		{
			property.zcqxkudc = address.Name.Length > 0 ? address.Name : address.Address;
			value = values.zffkifkl( zqwrltom.zhumkkrz );
			if( value != null )
				value.zyrwwgse( property.zcqxkucx + 2 );
		}
		// The same type value goes into two entries.
		value = values.zffkifkl( zqwrltom.zhumkkld );
		if( value != null )
			value.zyrwwgse( type );

		value = values.zffkifkl( zqwrltom.zhumkkvx );
		if( value != null )
			value.zyrwwgse( type );

		value = values.zffkifkl( zqwrltom.zhumkknl );
		if( value != null )
			value.zyrwwgse( index );
		// The storage name ends in the index as eight uppercase hex digits: index 10 gives
		// "__recip_version1.0_#0000000A".
		recipient.zqvjhiuf = string.Format( "__recip_version1.0_#{0}", index.ToString( "X8" ) );

		// Called after all values are set and before the storage joins root's storage list, in the
		// same way Update calls zwscgdnw on root last.
		recipient.zwscgdnw();
		root.zqvjhiuh.zqroijwj( recipient );
	}

	/// <summary>
	/// Looks up the template storage by name, then calls zqroijwo with the same name and adds one
	/// new recipient storage per address in To, Cc and Bcc. One running index numbers them in that
	/// order: two To, one Cc and one Bcc get indices 0 and 1, then 2, then 3, and the count 4 goes
	/// to the properties stream. The template is fetched first so it can still be passed to
	/// AddRecipient afterwards.
	/// </summary>
	private void UpdateRecipients()
	{
		zqwrltop template = root.zqvjhiuh.zqroijwn( "__recip_version1.0" );
		root.zqvjhiuh.zqroijwo( "__recip_version1.0" );
		int count = 0;
		string displayTo = "";
		for( int i = 0; i < To.Count; i++ )
		{
			MailAddress address = To[ i ];
			AddRecipient( template, address, 1, count );
			count++;

			// Only To recipients feed the display string. Names are wrapped in single quotes, a
			// bare address is used when the name is empty, and each item is followed by "; ". Ann
			// <a@x> and b@y give "'Ann'; b@y" after the trim below.
			displayTo += address.Name.Length > 0 ? string.Format( "'{0}'", address.Name ) : address.Address;
			displayTo += "; ";
		}
		// Trim strips every ';' and ' ' at both ends, which removes the trailing separator. The
		// string then gets a NUL, and it is written only when To produced something.
		displayTo = displayTo.Trim( "; ".ToCharArray() );
		if( displayTo.Length > 0 )
		{
			displayTo += "\0";
			zqwrltot property = root.zwscgdnv( zqwrltom.zhumkkls );
			if( property != null )
			{
				property.zcqxkudc = displayTo;
				zqwrltos value = root.zwscgdnu().zffkifkl( zqwrltom.zhumkkls );
				if( value != null )
					value.zyrwwgse( property.zcqxkucx + 2 );
			}
		}

		for( int i = 0; i < Cc.Count; i++ )
		{
			MailAddress address = Cc[ i ];
			AddRecipient( template, address, 2, count );
			count++;
		}
		for( int i = 0; i < Bcc.Count; i++ )
		{
			MailAddress address = Bcc[ i ];
			AddRecipient( template, address, 3, count );
			count++;
		}
		// The total recipient count, not just the To count, is handed to zxxkvvdt on the
		// properties stream.
		root.zqvjhiui.zopcnhnx( "__properties_version1.0" ).zxxkvvdt( count );
	}

	/// <summary>
	/// Writes TextBody and the RTF form of HtmlBody. Both properties and their table entries must
	/// already exist on root before this runs.
	/// </summary>
	public void UpdateBody()
	{
		zqwrltor values = root.zwscgdnu();
		zqwrltot property = root.zwscgdnv( zqwrltom.zhumkkjr );
		property.zcqxkudc = TextBody;
		values.zffkifkl( zqwrltom.zhumkkjr ).zyrwwgse( property.zcqxkucx + 2 );

		property = root.zwscgdnv( zqwrltom.zhumkkjz );

		byte[] rtf = BuildRtf();

		// The RTF block is a 16-byte header followed by the RTF bytes: word 0 holds length+12,
		// word 1 the length, word 2 UncompressedRtfMagic, and word 3 stays zero. For 100 RTF bytes
		// the block is 116 bytes, with words 112 and 100. DecodeRtf reads the raw size and magic
		// back from words 1 and 2.
		byte[] block = new byte[ rtf.Length + 16 ];
		Buffer.BlockCopy( rtf, 0, block, 16, rtf.Length );

		byte[] compressedSize = BitConverter.GetBytes( rtf.Length + 12 );
		byte[] rawSize = BitConverter.GetBytes( rtf.Length );
		byte[] magic = BitConverter.GetBytes( UncompressedRtfMagic );

		Buffer.BlockCopy( compressedSize, 0, block, 0, compressedSize.Length );
		Buffer.BlockCopy( rawSize, 0, block, 4, rawSize.Length );
		Buffer.BlockCopy( magic, 0, block, 8, magic.Length );

		property.zcqxkucy = block;

		values.zffkifkl( zqwrltom.zhumkkjz ).zyrwwgse( property.zcqxkucx );
	}

	/// <summary>
	/// Any tag that contains "charset=" (case-insensitive) is replaced whole by a fixed UTF-8
	/// content-type meta tag; other tags pass through unchanged.
	/// </summary>
	private string FixMetaCharset( string tag )
	{
		if( tag.ToLower().IndexOf( "charset=" ) != -1 )
			tag = "<meta http-equiv=\"content-type\" content=\"text/html; charset=utf-8;\" />";
		return tag;
	}

	private string EscapeRtfText( string text )
	{
		StringBuilder builder = new StringBuilder();
		int found = -1;
		int start = 0;
		while( ( found = text.IndexOfAny( "\\{}&".ToCharArray(), start ) ) != -1 )
		{
			if( found > start )
			{
				string part = text.Substring( start, found - start );
				builder.Append( part );
			}
			char ch = text[ found ];
			if( ch != '&' )
			{
				if( ch == '\\' )
				{
					builder.Append( "\\\\ " );
					found++;
				}
				else if( ch == '{' )
				{
					builder.Append( "\\{ " );
					found++;
				}
				else if( ch == '}' )
				{
					builder.Append( "\\} " );
					found++;
				}
			}
			else
			{
				string rest = text.Substring( found );
				if( string.Compare( rest, 0, "&#x", 0, 3, true ) == 0 )
				{
					int end = rest.IndexOf( ';' );
					if( end != -1 )
					{
						string hex = rest.Substring( 3, end - 3 );
						builder.Append( string.Format( "\\u{0}  ", Convert.ToInt32( hex, 16 ) ) );
						found += end;
						found++;
					}
					else
					{
						builder.Append( "&#x" );
						found += 3;
					}
				}
				else
				{
					// The two arrays are parallel: the entity at position i maps to the keyword at
					// i, so "&nbsp;" becomes "\~" followed by a space.
					string[] entities = new string[] { "&lsquo;", "&rsquo;", "&ldquo;", "&rdquo;", "&bull;", "&ndash;", "&mdash;", "&nbsp;", "&shy;" };
					string[] keywords = new string[] { "\\lquote", "\\rquote", "\\ldblquote", "\\rdblquote", "\\bullet", "\\endash", "\\emdash", "\\~", "\\_" };
					bool replaced = false;
					for( int i = 0; i < entities.Length; i++ )
					{
						if( string.Compare( rest, 0, entities[ i ], 0, entities[ i ].Length, true ) == 0 )
						{
							builder.Append( keywords[ i ] );
							builder.Append( " " );
							replaced = true;
							found += entities[ i ].Length;
							break;
						}
					}
					if( !replaced )
					{
						found++;
						builder.Append( "&" );
					}
				}
			}
			// When start reaches the end there is nothing left to copy, and -1 tells the code
			// after the loop to skip the tail.
			start = found;
			if( start >= text.Length )
			{
				start = -1;
				break;
			}
		}
		if( start != -1 )
			builder.Append( text.Substring( start ) );

		text = builder.ToString();
		builder = new StringBuilder();
		bool escaped = false;
		for( int i = 0; i < text.Length; i++ )
		{
			char ch = text[ i ];
			if( ch > 126 || ch < 32 )
			{
				if( escaped )
					builder.Append( "  " );
				escaped = true;
				builder.Append( string.Format( "\\u{0}", ( short )ch ) );
				continue;
			}
			if( escaped )
				builder.Append( "  " );
			builder.Append( ch );
			escaped = false;
		}
		if( escaped )
			builder.Append( "  " );

		return builder.ToString();
	}

	/// <summary>
	/// Wraps one HTML tag in an RTF destination group {\*\htmltagN ...}, followed by a {\*\htmltag0
	/// \par } group. The keyword comes from the first entry in tags that the tag starts with,
	/// compared case-insensitively; a tag matching no entry uses htmltag244. Because this is prefix
	/// matching, "&lt;pre" takes the "&lt;p" keyword and "&lt;br/&gt;" takes the "&lt;br" one.
	/// </summary>
	private string EscapeHtmlTag( string tag )
	{
		if( string.Compare( tag, 0, "<meta", 0, 5, true ) == 0 )
		{
			tag = FixMetaCharset( tag );
		}

		string[] tags = new string[ 16 ] 
			{ 
				"<html", "</html", 
				"<head", "</head",  
				"<body", "</body",
				"<div", "</div",
				"<p", "</p",
				"<span", "</span",
				"<img",
				"<b>",
				"</b>",
				"<br"
			};
		string[] keywords = new string[ 16 ] 
			{ 
				"htmltag19", "htmltag27",
				"htmltag34", "htmltag41",
				"htmltag50", "htmltag58",
				"htmltag244", "htmltag244",
				"htmltag64", "htmltag72",
				"htmltag148", "htmltag156",
				"htmltag84", "htmltag84",
				"htmltag92", "htmltag116"
			};
		
		StringBuilder builder = new StringBuilder();
		string keyword = "htmltag244";
		for( int i = 0; i < tags.Length; i++ )
		{
			if( string.Compare( tags[ i ], 0, tag, 0, tags[ i ].Length, true ) == 0 )
			{
				keyword = keywords[ i ];
				break;
			}
		}

		builder.Append( "{\\*\\" );
		builder.Append( keyword );
		builder.Append( " " );

		int found = -1;
		int start = 0;
		// Inside a tag, a backslash is doubled with no trailing space, braces are escaped with
		// one, a tab becomes \tab, and CR, LF or CR LF each become a single \par.
		while( ( found = tag.IndexOfAny( "\\{}\r\n\t".ToCharArray(), start ) ) != -1 )
		{
			if( found > start )
			{
				string part = tag.Substring( start, found - start );
				builder.Append( part );
			}

			char ch = tag[ found ];
			if( ch == '\\' )
			{
				builder.Append( "\\\\" );
				found++;
			}
			else if( ch == '{' )
			{
				builder.Append( "\\{ " );
				found++;
			}
			else if( ch == '}' )
			{
				builder.Append( "\\} " );
				found++;
			}
			else if( ch == '\t' )
			{
				builder.Append( "\\tab " );
				found++;
			}
			else if( ch == '\r' )
			{
				builder.Append( "\\par " );
				found++;
				// A CR directly followed by LF consumes both characters, so CR LF yields one \par,
				// not two.
				if( found < tag.Length && tag[ found ] == '\n' )
					found++;
			}
			else if( ch == '\n' )
			{
				builder.Append( "\\par " );
				found++;
			}
			start = found;
			if( start >= tag.Length )
			{
				start = -1;
				break;
			}
		}

		if( start != -1 )
			builder.Append( tag.Substring( start ) );

		builder.Append( "}\r\n" );
		builder.Append( "{\\*\\htmltag0 \\par }\r\n" );

		return builder.ToString();
	}

	/// <summary>
	/// Produces the RTF form of HtmlBody. It writes a fixed header with a two-font table, then
	/// sends each token from zqwrltpo.zjjmxivu through EscapeHtmlTag when it starts with '&lt;' and
	/// through EscapeRtfText otherwise, then adds the closing brace. The result is converted to
	/// bytes with Encoding.Default.
	/// </summary>
	public byte[] BuildRtf()
	{
		StringBuilder builder = new StringBuilder();
		builder.Append( "{\\rtf1\\ansi\\fromhtml1 \\fbidis \\deff0{\\fonttbl\r\n" );
		builder.Append( "{\\f0\\fswiss \"Arial\";}\r\n" );
		builder.Append( "{\\f1\\fmodern \"Courier New\";}}\r\n" );
		builder.Append( "\\uc1\\pard\\plain\\deftab360 \\f0\\fs24 \r\n" );

		string html = HtmlBody;

		int position = 0;
		int tokenStart = 0, tokenEnd = 0;
		string token = "";
		
		// zjjmxivu receives the position to continue from and hands back the token and its end
		// through the ref arguments; an empty token only moves position forward. The loop also
		// ends once a token ends at or past the last character index of html.
		while( zqwrltpo.zjjmxivu( html, position, ref tokenStart, ref tokenEnd, ref token ) )
		{
			if( token.Length == 0 )
			{
				position = tokenEnd;
				continue;
			}

			if( token[ 0 ] == '<' )
				builder.Append( EscapeHtmlTag( token ) );
			else
				builder.Append( EscapeRtfText( token ) );
			
			if( tokenEnd >= html.Length - 1 )
				break;

			position = tokenEnd;
		}
		// string.Format turns "}}" into a single "}", which closes the group opened by {\rtf1.
		builder.Append( string.Format( "\r\n}}" ) );
		return System.Text.Encoding.Default.GetBytes( builder.ToString() );
	}

	/// <summary>
	/// Takes two template storages by their #0 and #1 names before zqroijwo is called with the
	/// attachment prefix, then adds one storage per attachment, numbered from 0. The template whose
	/// zwscgdnr value is non-empty serves attachments that have a ContentID, and the other template
	/// serves the rest. If #0 has a value, ContentID attachments use #0 and the others use #1;
	/// otherwise the roles swap. The final count goes to zxxkvvdu.
	/// </summary>
	public void UpdateAttachments()
	{
		zqwrltop firstTemplate = root.zqvjhiuh.zqroijwn( "__attach_version1.0_#00000000" );
		zqwrltop secondTemplate = root.zqvjhiuh.zqroijwn( "__attach_version1.0_#00000001" );
		root.zqvjhiuh.zqroijwo( "__attach_version1.0" );
		int count = Attachments.Count;
		int index = 0;
		for( int i = 0; i < count; i++ )
		{
			Attachment attachment = Attachments[ i ] as Attachment;
			if( attachment.ContentID.Length > 0 )
				AddAttachment( firstTemplate.zwscgdnr().Length > 0 ? firstTemplate : secondTemplate, attachment, index );
			else
				AddAttachment( firstTemplate.zwscgdnr().Length != 0 ? secondTemplate : firstTemplate, attachment, index );
			index++;
		}

		root.zqvjhiui.zopcnhnx( "__properties_version1.0" ).zxxkvvdu( index );
	}

	/// <summary>
	/// Builds one attachment storage from template via zwscgdnt. Name goes into three string
	/// properties and Content into the binary data property. The ContentID property is set when
	/// ContentID is non-empty and removed otherwise, so the template's own value is not carried
	/// over. The storage is named "__attach_version1.0_#" plus the index as eight hex digits (index
	/// 2 gives #00000002) and is added to root's storages.
	/// </summary>
	public void AddAttachment( zqwrltop template, Attachment attachment, int index )
	{
		zqwrltos value;
		zqwrltop storage = template.zwscgdnt();
		zqwrltor values = storage.zwscgdnu();

		zqwrltot property = storage.zwscgdnv( zqwrltom.zhumkkqb );
		if( property != null )
		{
			property.zcqxkudc = attachment.Name;
			value = values.zffkifkl( zqwrltom.zhumkkqb );
			if( value != null )
				value.zyrwwgse( property.zcqxkucx + 2 );
		}
		property = storage.zwscgdnv( zqwrltom.zhumkkqd );
		if( property != null )
		{
			property.zcqxkudc = attachment.Name;
			value = values.zffkifkl( zqwrltom.zhumkkqd );
			if( value != null )
				value.zyrwwgse( property.zcqxkucx + 2 );
		}
		property = storage.zwscgdnv( zqwrltom.zhumkknm );
		if( property != null )
		{
			property.zcqxkudc = attachment.Name;
			value = values.zffkifkl( zqwrltom.zhumkknm );
			if( value != null )
				value.zyrwwgse( property.zcqxkucx + 2 );
		}
		property = storage.zwscgdnv( zqwrltom.zhumkkpy );
		if( property != null )
		{
			property.zcqxkucy = attachment.Content;
			value = values.zffkifkl( zqwrltom.zhumkkpy );
			if( value != null )
				value.zyrwwgse( property.zcqxkucx );
		}
		property = storage.zwscgdnv( zqwrltom.zhumkkqm );
		if( property != null )
		{
			if( attachment.ContentID.Length > 0 )
			{
				property.zcqxkudc = attachment.ContentID;
				value = values.zffkifkl( zqwrltom.zhumkkqm );
				if( value != null )
					value.zyrwwgse( property.zcqxkucx + 2 );
			}
			else
				storage.zwscgdnx( zqwrltom.zhumkkqm );
		}
		value = values.zffkifkl( zqwrltom.zhumkkmt );

		if( value != null )
			value.zyrwwgse( index );

		storage.zqvjhiuf = string.Format( "__attach_version1.0_#{0}", index.ToString( "X8" ) );

		storage.zwscgdnw();
		root.zqvjhiuh.zqroijwj( storage );
	}

	/// <summary>
	/// Writes header fields, body, recipients and attachments into root, then calls zwscgdnw on
	/// root after all of them. Save and CreateTestMessage run this before serializing.
	/// </summary>
	public void Update()
	{
		UpdateHeaderProperties();
		UpdateBody();
		UpdateRecipients();
		UpdateAttachments();
		root.zwscgdnw();
	}

	/// <summary>
	/// Rewrites the loaded message as a neutral template and returns it as compound-file bytes. It
	/// sets a fixed subject and sender, a CRLF text body with an 18-byte uncompressed RTF block
	/// (header words 14 and 2), and a single To recipient after clearing Cc and Bcc. It also sets
	/// CRLF as the data of the "__attach_version1.0" storage when that storage exists. The public
	/// fields keep these values afterwards.
	/// </summary>
	public byte[] CreateTemplate()
	{
		Subject = "MSG Template";
		From.Name = "template sender";
		From.Address = "template@sender";

		UpdateHeaderProperties();

		TextBody = "\r\n";
		if( TextBody.Length > 0 ) 
		{
			zqwrltor values = root.zwscgdnu();
			zqwrltot property = root.zwscgdnv( zqwrltom.zhumkkjr );
			property.zcqxkudc = TextBody;
			values.zffkifkl( zqwrltom.zhumkkjr ).zyrwwgse( property.zcqxkucx + 2 );

			property = root.zwscgdnv( zqwrltom.zhumkkjz );

			byte[] rtf = new byte[] { 0x0D, 0x0A };

			byte[] block = new byte[ rtf.Length + 16 ];
			Buffer.BlockCopy( rtf, 0, block, 16, rtf.Length );
			byte[] compressedSize = BitConverter.GetBytes( rtf.Length + 12 );
			byte[] rawSize = BitConverter.GetBytes( rtf.Length );
			byte[] magic = BitConverter.GetBytes( UncompressedRtfMagic );
			Buffer.BlockCopy( compressedSize, 0, block, 0, compressedSize.Length );
			Buffer.BlockCopy( rawSize, 0, block, 4, rawSize.Length );
			Buffer.BlockCopy( magic, 0, block, 8, magic.Length );

			property.zcqxkucy = block;
			values.zffkifkl( zqwrltom.zhumkkjz ).zyrwwgse( property.zcqxkucx );
		}
		To.Clear();
		Cc.Clear();
		Bcc.Clear();
		To.Add( new MailAddress( "template rcpt", "template@rcpt" ) );
		UpdateRecipients();

		zqwrltop attachment = root.zqvjhiuh.zqroijwn( "__attach_version1.0" );
		if( attachment != null )
		{
			zqwrltor values = attachment.zwscgdnu();
			zqwrltot property = attachment.zwscgdnv( zqwrltom.zhumkkpy );
			if( property != null )
			{
				property.zcqxkucy = new byte[] { 0x0D, 0x0A };
				zqwrltos value = values.zffkifkl( zqwrltom.zhumkkpy );
				if( value != null )
					value.zyrwwgse( property.zcqxkucx );
			}
			attachment.zwscgdnw();
		}
		root.zwscgdnw();

		// Serialization: an HGLOBAL-backed ILockBytes, created with delete-on-release, holds a new
		// compound file. Storages and streams are copied in, committed and flushed, and the full
		// image is read back using the size from Stat. The finally block releases both COM objects
		// on every path, including a throw.
		byte[] result = new byte[ 0 ];
		SStorage.IStorage storage = null;
		SStorage.ILockBytes lockBytes = null;
		try
		{
			SStorage.CreateILockBytesOnHGlobal( IntPtr.Zero, true, out lockBytes );

			SStorage.StgCreateDocfileOnILockBytes( lockBytes, SStorage.STGM.CREATE | SStorage.STGM.SHARE_EXCLUSIVE | SStorage.STGM.READWRITE, 0, out storage );
	
			WriteStorages( storage, root.zqvjhiuh );
			WriteStreams( storage, root.zqvjhiui );

			storage.Commit( 0 );
			lockBytes.Flush();

			STATSTG stat;
			lockBytes.Stat( out stat, 1 );
			byte[] data = new byte[ stat.cbSize ];
			lockBytes.ReadAt( 0, data, data.Length, null );

			result = data;
		}
		finally
		{
			if( storage != null )
				Marshal.ReleaseComObject( storage );
			if( lockBytes != null )
				Marshal.ReleaseComObject( lockBytes );
		}
		return result;
	}

	/// <summary>
	/// Depth-first copy: each storage in the list becomes a child storage named by zqvjhiuf. It
	/// receives its own streams first, then its substorages by recursion, and is released before
	/// the next sibling is created.
	/// </summary>
	public void WriteStorages( SStorage.IStorage parent, zqwrltoq storages )
	{
		SStorage.IStorage child = null;
		for( int i = 0; i < storages.zrbqasfd; i++ )
		{
			zqwrltop storage = storages[ i ];
			child = parent.CreateStorage( storage.zqvjhiuf,
				SStorage.STGM.CREATE | SStorage.STGM.SHARE_EXCLUSIVE | SStorage.STGM.READWRITE,
				0, 0 );

			WriteStreams( child, storage.zqvjhiui );
			WriteStorages( child, storage.zqvjhiuh );

			Marshal.ReleaseComObject( child );
		}
	}

	/// <summary>
	/// Creates one stream per property, named by zcqxkucw, and writes zcqxkucy into it; an empty
	/// array leaves a zero-length stream.
	/// </summary>
	public void WriteStreams( SStorage.IStorage parent, zqwrltou streams )
	{
		IStream stream = null;
		byte[] data = null;
		for( int i = 0; i < streams.zcgewybn; i++ )
		{
			zqwrltot property = streams[ i ];
			stream = parent.CreateStream( property.zcqxkucw,
				SStorage.STGM.SHARE_EXCLUSIVE | SStorage.STGM.READWRITE,
				0, 0 );
			data = property.zcqxkucy;
			if( data.Length != 0 )
				stream.Write( data, data.Length, IntPtr.Zero );
			Marshal.ReleaseComObject( stream );
		}		
	}

	/// <summary>
	/// Before Update, changes the zhumkklv value if that entry is present. When unsent, bit 0 is
	/// cleared and bit 3 set; when sent, bit 3 is cleared and bit 0 set, and other bits are kept.
	/// So 1 becomes 8 when unsent, and 8 becomes 1 when sent. Then Update runs and root is
	/// serialized the same way as in CreateTemplate.
	/// </summary>
	public byte[] Save( bool unsent )
	{
		byte[] result;

		SStorage.IStorage storage = null;
		SStorage.ILockBytes lockBytes = null;

		zqwrltos flags = root.zwscgdnu().zffkifkl( zqwrltom.zhumkklv );
		if( flags != null )
		{
			int value = flags.zdqiohuy;
			if( unsent )
			{
				value &= ~1;
				value |= ( 1 << 3 );
				flags.zyrwwgse( value );
			}
			else
			{
				value &= ~( 1 << 3 );
				value |= ( 1 );
				flags.zyrwwgse( value );
			}
		}
		Update();

		result = new byte[ 0 ];
		try
		{
			SStorage.CreateILockBytesOnHGlobal( IntPtr.Zero, true, out lockBytes );
			SStorage.StgCreateDocfileOnILockBytes( lockBytes, SStorage.STGM.CREATE | SStorage.STGM.READWRITE | SStorage.STGM.SHARE_EXCLUSIVE, 0, out storage );

			WriteStorages( storage, root.zqvjhiuh );
			WriteStreams( storage, root.zqvjhiui );

			storage.Commit( 0 );
			lockBytes.Flush();

			STATSTG stat;
			lockBytes.Stat( out stat, 1 );
			byte[] data = new byte[ stat.cbSize ];
			lockBytes.ReadAt( 0, data, data.Length, null );

			result = data;
		}
		finally
		{
			if( storage != null )
				Marshal.ReleaseComObject( storage );
			if( lockBytes != null )
				Marshal.ReleaseComObject( lockBytes );
		}
		return result;
	}

	/// <summary>
	/// Fills fixed sample values and serializes like Save, without touching the flag value. To is
	/// cleared first but Cc and Bcc are not, so recipients already loaded into them stay. Two To,
	/// two Cc and one Bcc sample addresses are added.
	/// </summary>
	public byte[] CreateTestMessage()
	{
		byte[] result = null;

		Subject = "test";

		From.Name = "test name";
		From.Address = "testaddress";
		To.Clear();
		To.Add( new MailAddress( "userto <test1@testdomain>" ) );
		Cc.Add( new MailAddress( "usercc <test12@testdomain>" ) );
		To.Add( new MailAddress( "usercc2 <test13@testdomain>" ) );
		Cc.Add( new MailAddress( "usercc1d2 <test133@testdomain>" ) );
		Bcc.Add( new MailAddress( "userbcc <test122@testdomain>" ) );

		Update();
		result = new byte[ 0 ];

		SStorage.IStorage storage = null;
		byte[] data;
		SStorage.ILockBytes lockBytes = null;
		try
		{
			STATSTG stat;

			SStorage.CreateILockBytesOnHGlobal( IntPtr.Zero, true, out lockBytes );

			SStorage.StgCreateDocfileOnILockBytes( lockBytes, SStorage.STGM.CREATE | SStorage.STGM.SHARE_EXCLUSIVE | SStorage.STGM.READWRITE, 0, out storage );
	
			WriteStorages( storage, root.zqvjhiuh );
			WriteStreams( storage, root.zqvjhiui );

			storage.Commit( 0 );
			lockBytes.Flush();

			lockBytes.Stat( out stat, 1 );
			data = new byte[ stat.cbSize ];

			lockBytes.ReadAt( 0, data, data.Length, null );
			result = data;
		}
		finally
		{
			if( storage != null )
				Marshal.ReleaseComObject( storage );
			if( lockBytes != null )
				Marshal.ReleaseComObject( lockBytes );
		}
		return result;
	}

	/// <summary>
	/// Only the disposing path does work, and disposed is set there, so a call with false still
	/// lets a later Dispose release root.
	/// </summary>
	private void Dispose( bool disposing )
	{
		if( disposed )
			return;

		if( disposing )
		{
			if( root != null )
			{
				root.Dispose();
				root = null;
			}

			disposed = true;
		}
	}

	public void Reset()
	{
	}

	/// <summary>
	/// Copies data into a fresh HGLOBAL-backed ILockBytes and checks it with
	/// StgIsStorageILockBytes, which returns 0 (S_OK) only for a compound file; any other result
	/// throws ArgumentException. The storage is opened with SHARE_DENY_WRITE and wrapped as root,
	/// and the four Read steps then run in the same order as in Load(string).
	/// </summary>
	public void Load( byte[] data )
	{
		SStorage.ILockBytes lockBytes = null;
		SStorage.IStorage storage = null;

		SStorage.CreateILockBytesOnHGlobal( IntPtr.Zero, true, out lockBytes );
		lockBytes.WriteAt( 0, data, data.Length, null );

		if( SStorage.StgIsStorageILockBytes( lockBytes ) != 0 )
			throw new ArgumentException( "Invalid MSG Storage!" );

		SStorage.StgOpenStorageOnILockBytes( lockBytes, null, SStorage.STGM.SHARE_DENY_WRITE, IntPtr.Zero, 0, out storage );

		root = new zqwrltop( "root", storage, zqwrltol.zmxfknov );

		ReadEncodings();
		ReadProperties();
		ReadBodies();
		ReadAttachments();
	}

	/// <summary>
	/// Opens the file directly and throws a non-zero HRESULT as a Win32Exception. The Read steps
	/// must keep their order: ReadEncodings sets the encodings that ReadProperties and ReadBodies
	/// decode with, and ReadBodies needs the MessageClass that ReadProperties sets.
	/// </summary>
	public void Load( string fileName )
	{
		SStorage.IStorage storage;

		int hr = SStorage.StgOpenStorage(
			fileName, 
			null, 
			SStorage.STGM.SHARE_DENY_WRITE, 
			IntPtr.Zero,
			0,
			out storage );

		if( hr != 0 )
			throw new Win32Exception( hr );

		root = new zqwrltop( "root", storage, zqwrltol.zmxfknov );
		ReadEncodings();
		ReadProperties();
		ReadBodies();
		ReadAttachments();
	}

	/// <summary>
	/// Chooses BodyEncoding and HtmlEncoding from the code pages stored in the message, after a
	/// positive constructor code page has replaced the body one. A zero body page becomes the
	/// system default. A body page of 1252 is replaced by a positive HTML page. Otherwise a missing
	/// HTML page copies the body page. Body 1252 with HTML 65001 gives 65001 for both; body 1251
	/// with HTML 0 gives 1251 for both.
	/// </summary>
	private void ReadEncodings()
	{
		zqwrltou streams = root.zqvjhiui;
		int bodyCodePage = streams.zopcnhob( zqwrltom.zhumkkvs );
		int htmlCodePage = streams.zopcnhob( zqwrltom.zhumkkvr );
		if( codePage > 0 )
		{
			bodyCodePage = codePage;
		}

		if( bodyCodePage == 0 )
		{
			bodyCodePage = Encoding.Default.CodePage;
		}
		else if( bodyCodePage == 1252 && htmlCodePage > 0 )
		{
			bodyCodePage = htmlCodePage;
		}
		else if( htmlCodePage == 0 && bodyCodePage > 0 )
		{
			htmlCodePage = bodyCodePage;
		}

		if( bodyCodePage == 0 )
		{
			if( htmlCodePage == 0 )
				bodyCodePage = htmlCodePage = 1252;
		}
		if( bodyCodePage > 0 )
		{
			// If either code page has no encoding, the exception is swallowed; a failure on the
			// HTML page still keeps the body encoding set just before it.
			try
			{
				BodyEncoding = Encoding.GetEncoding( bodyCodePage );
				HtmlEncoding = Encoding.GetEncoding( htmlCodePage );
			}
			catch{}
		}
	}

	/// <summary>
	/// Messages whose MessageClass starts with "IPM.Note.SMIME" (any case) leave TextBody and
	/// HtmlBody untouched. Otherwise the text and HTML streams are decoded. When the HTML text is
	/// empty, the RTF body from GetRtf is converted to HTML by zqwrltpe, and its zxgtsgab
	/// attachments are appended ahead of those ReadAttachments adds later.
	/// </summary>
	private void ReadBodies()
	{
		if( string.Compare( MessageClass, 0, "IPM.Note.SMIME", 0, 14, true ) == 0 )
		{
			return;
		}

		TextBody = root.zqvjhiui.zopcnhod( zqwrltom.zhumkkjr, BodyEncoding );
		HtmlBody = root.zqvjhiui.zopcnhod( zqwrltom.zhumkkkd, HtmlEncoding );
		if( HtmlBody.Length == 0 )
		{
			byte[] rtf = GetRtf();
			if( rtf.Length == 0 )
				return;
			zqwrltpe converter = new zqwrltpe();
			HtmlBody = converter.ziwqjrck( rtf );
			Attachment[] embedded = converter.zxgtsgab;
			for( int i = 0; i < embedded.Length; i++ )
			{
				Attachments.Add( embedded[ i ] );
			}
		}
	}

	/// <summary>
	/// Turns each storage of kind zmxfknow into a MIME part held in an Attachment. The part is a
	/// UTF-8 header block with Content-Type, base64 transfer encoding, and either Content-ID or
	/// Content-Disposition, followed by the content passed through zqwrltpo.zjjmxivg with 76 and
	/// CRLF. Storages whose name, content or id cannot be read are skipped, as are those with empty
	/// content. m_index 0 and m_len mark the whole data array as the part, and the header
	/// collection is parsed from the header bytes alone.
	/// </summary>
	private void ReadAttachments()
	{
		int count = root.zqvjhiuh.zrbqasfd;
		for( int i = 0; i < count; i++ )
		{
			zqwrltop storage = root.zqvjhiuh[ i ];
			if( storage.zqvjhiue == zqwrltol.zmxfknow )
			{
				string fileName = "";
				string contentId = "";
				byte[] content = null;

				try
				{
					fileName = storage.zwscgdno( BodyEncoding );
					content = storage.zwscgdnq( root );
					contentId = storage.zwscgdnr();
				}
				catch
				{
					continue;
				}

				if( content.Length != 0 )
				{
					string encodedName = zqwrltpo.zjjmxive( fileName, "utf-8", HeaderEncodingType.EncodingAuto );
					string header = string.Format( "Content-Type: {0};\r\n\tname=\"{1}\"\r\n", zqwrltpo.zjjmxivs( fileName ), encodedName );
					header += "Content-Transfer-Encoding: base64\r\n";

					// With a content id, the part is referenced by Content-ID; otherwise it gets
					// an attachment disposition with the same encoded name. Either way the header
					// ends with a blank line.
					if( contentId.Length > 0 )
						header += string.Format( "Content-ID: <{0}>\r\n\r\n", contentId );
					else
						header += string.Format( "Content-Disposition: attachment;\r\n\tfilename=\"{0}\"\r\n\r\n", encodedName );
				
					byte[] body = zqwrltpo.zjjmxivg( content, 76, "\r\n" );

					byte[] headerBytes = Encoding.UTF8.GetBytes( header );
					byte[] data = new byte[ headerBytes.Length + body.Length ];
					Buffer.BlockCopy( headerBytes, 0, data, 0, headerBytes.Length );
					Buffer.BlockCopy( body, 0, data, headerBytes.Length, body.Length );
					
					Attachment attachment = new Attachment();
					attachment.m_data = data;
					attachment.m_index = 0;
					attachment.m_len = data.Length;
					attachment.m_headerCollection = ParseHeaders( headerBytes, 0 );

					Attachments.Add( attachment );
				}
			}
		}
	}

	/// <summary>
	/// Splits a header block starting at offset into HeaderItem entries, reading at most 1 MiB
	/// (1,048,576 bytes). A line beginning with a space or tab continues the previous one, so a
	/// folded header reaches HeaderItem as one text. Only trimmed text with a colon after position
	/// 0 becomes an item, so blank lines and lines without a name are dropped.
	/// </summary>
	private HeaderCollection ParseHeaders( byte[] data, int offset )
	{
		HeaderCollection headers = new HeaderCollection();
		zqwrltmp start = ( zqwrltmp )data;
		start += offset;
		zqwrltmp end = start.zuwegxic();
		byte[] buffer = null;
		int maxLength = 1024 * 1024;
		// When zuwegxic finds an end, only the bytes up to it, capped at 1 MiB, are copied; when
		// it finds none, the second check caps the remaining length instead.
		if( end != null )
		{
			int length = end - start;
			if( length >= maxLength )
				length = maxLength;
			buffer = new byte[ length ];
			Buffer.BlockCopy( data, start.zynhifbx, buffer, 0, length );
			start = ( zqwrltmp )buffer;
		}
		if( start.zynhifca > maxLength )
		{
			buffer = new byte[ maxLength ];
			Buffer.BlockCopy( start.zynhifbs, start.zynhifbx, buffer, 0, maxLength );
			start = ( zqwrltmp )buffer;
		}
		zqwrltmp line = start.zuwegxhr();
		zqwrltmp next = line.zuwegxhr();
		// Each new line start that is not a continuation closes the text gathered from line up to
		// it; the last gathered text is handled after the loop.
		while( ( next = next.zuwegxhy() ) != null )
		{
			if( next.zynhifby != ' ' && next.zynhifby != '\t' )
			{
				string text = line.zuwegxin( next - line ).Trim( "\r\n \t".ToCharArray() );
				int colon = text.IndexOf( ":" );
				if( text.Length > 0 && colon != 0 && colon != -1 )
				{
					HeaderItem item = new HeaderItem( text );
					headers.Add( item );
				}
				line = next;
			}
		}
		if( line != null )
		{
			string text = line.ToString().Trim( "\r\n \t".ToCharArray() );
			int colon = text.IndexOf( ":" );
			if( text.Length > 0 && colon != 0 && colon != -1 )
			{
				HeaderItem item = new HeaderItem( text );
				headers.Add( item );
			}
		}
		return headers;
	}

	private string GetSenderAddress()
	{
		string addressType = root.zqvjhiui.zopcnhoc( zqwrltom.zhumkklm );
		string address = root.zqvjhiui.zopcnhoc( zqwrltom.zhumkkln );
		if( string.Compare( addressType, "SMTP", true ) == 0 && address.IndexOf( '@' ) != -1 )
		{
			return address;
		}

		string entry = root.zqvjhiui.zopcnhoc( zqwrltom.zhumkkmy );
		if( entry.Length == 0 )
		{
			entry = root.zqvjhiui.zopcnhoc( zqwrltom.zhumkkmx );
		}
		int separator = entry.LastIndexOf( '\x0001' );
		if( separator != -1 )
		{
			entry = entry.Substring( separator + 1 );
			if( entry.IndexOf( '@' ) != -1 )
				return entry;
		}
		string fallback = root.zqvjhiui.zopcnhoc( zqwrltom.zhumkkvq );		
		if( fallback.IndexOf( '@' ) != -1 )
		{
			address = fallback;
		}
		return address;
	}

	/// <summary>
	/// Reads header fields into the public fields, then reads every storage of kind zmxfknox as a
	/// recipient: type 1 goes to To, 2 to Cc, and any other value, including 0, to Bcc. Here the
	/// address type is compared case-sensitively with "SMTP"; for other types, the zhumkkqr value
	/// replaces the address when it holds an '@'. The sent time comes from the first entry present
	/// among zhumkkhe, zhumkknt and zhumkkns; with none, the time set at construction stays.
	/// </summary>
	private void ReadProperties()
	{
		MessageClass = root.zqvjhiui.zopcnhoc( zqwrltom.zhumkkgb );
		Subject = root.zqvjhiui.zopcnhod( zqwrltom.zhumkkhc, BodyEncoding );
		From.Name = root.zqvjhiui.zopcnhod( zqwrltom.zhumkkli, BodyEncoding );
		From.Address = GetSenderAddress();
		TransportHeaders = root.zqvjhiui.zopcnhoc( zqwrltom.zhumkkjo );
		ExtraText1 = root.zqvjhiui.zopcnhoc( zqwrltom.zhumkkke );
		ExtraText2 = root.zqvjhiui.zopcnhoc( zqwrltom.zhumkkkg );
		ExtraText3 = root.zqvjhiui.zopcnhoc( zqwrltom.zhumkkkf );
		Representing.Name = root.zqvjhiui.zopcnhoc( zqwrltom.zhumkkhl );
		Representing.Address = root.zqvjhiui.zopcnhoc( zqwrltom.zhumkkjh );
		BinaryProperty = root.zqvjhiui.zopcnhoa( zqwrltom.zhumkknz );

		int count = root.zqvjhiuh.zrbqasfd;
		for( int i = 0; i < count; i++ )
		{
			zqwrltop storage = root.zqvjhiuh[ i ];
			if( storage.zqvjhiue != zqwrltol.zmxfknox )
				continue;

			int type = storage.zqvjhiui.zopcnhob( zqwrltom.zhumkkld );
			string addressType = storage.zqvjhiui.zopcnhoc( zqwrltom.zhumkknn );
			string address = storage.zqvjhiui.zopcnhoc( zqwrltom.zhumkkno );
			string name = storage.zqvjhiui.zopcnhod( zqwrltom.zhumkknm, BodyEncoding );
			if( string.Compare( addressType, "SMTP" ) != 0 )
			{
				string smtpAddress = storage.zqvjhiui.zopcnhoc( zqwrltom.zhumkkqr );
				if( smtpAddress.IndexOf( '@' ) != -1 )
				{
					address = smtpAddress;
				}
			}
			if( type == 1 )
			{
				To.Add( new MailAddress( name, address ) );
			}
			else if( type == 2 )
			{
				Cc.Add( new MailAddress( name, address ) );
			}
			else
			{
				Bcc.Add( new MailAddress( name, address ) );
			}
		}
		byte[] time = root.zwscgdnu().zffkifkk( zqwrltom.zhumkkhe );
		if( time == null )
			time = root.zwscgdnu().zffkifkk( zqwrltom.zhumkknt );
		if( time == null )
			time = root.zwscgdnu().zffkifkk( zqwrltom.zhumkkns );
		if( time != null )
			SentTime = BitConverter.ToInt64( time, 0 );
	}

	/// <summary>
	/// Returns the decoded RTF bytes, or an empty array when the RTF stream is missing or cannot be
	/// decoded.
	/// </summary>
	public byte[] GetRtf()
	{
		byte[] rtf = root.zqvjhiui.zopcnhoa( zqwrltom.zhumkkjz );
		if( rtf == null )
			return new byte[ 0 ];
		return DecodeRtf( ( zqwrltmp )rtf );
	}

	/// <summary>
	/// Returns false without copying when fewer than count bytes remain; otherwise copies count
	/// bytes from the current position into the start of target.
	/// </summary>
	private static bool ReadBytes( zqwrltmp source, byte[] target, int count )
	{
		if( source.zynhifca < count )
			return false;
		Buffer.BlockCopy( source.zynhifbs, source.zynhifbx, target, 0, count );
		source += count;
		return true;
	}

	/// <summary>
	/// Little-endian: bytes 0x10, 0x00, 0x00, 0x00 give 16.
	/// </summary>
	private static int ToInt32( byte[] data )
	{
		return data[ 0 ] | data[ 1 ] << 8 | data[ 2 ] << 16 | data[ 3 ] << 24;
	}

	/// <summary>
	/// Little-endian 64-bit counterpart of ToInt32.
	/// </summary>
	private static long ToInt64( byte[] data )
	{
		return (long)data[ 0 ] | 
			(long)data[ 1 ] << 8 |
			(long)data[ 2 ] << 16 |
			(long)data[ 3 ] << 24 |
			(long)data[ 4 ] << 32 |
			(long)data[ 5 ] << 40 |
			(long)data[ 6 ] << 48 |
			(long)data[ 7 ] << 56;
	}

	/// <summary>
	/// Needs at least the 16-byte header; shorter input decodes to an empty array. The raw size is
	/// taken from the second 4-byte word and the magic from the third, matching what UpdateBody
	/// writes. An unknown magic also gives an empty array.
	/// </summary>
	private byte[] DecodeRtf( zqwrltmp data )
	{
		byte[] result;
		if( data.zynhifca < 16 )
			return new byte[0];

		uint rawSize = 0;
		uint magic = 0;
		byte[] buffer = new byte[ 4 ];
		ReadBytes( data, buffer, 4 );
		ReadBytes( data, buffer, 4 );
		rawSize = ( uint )ToInt32( buffer );
		ReadBytes( data, buffer, 4 );
		magic = ( uint )ToInt32( buffer );
		ReadBytes( data, buffer, 4 );

		if( magic == UncompressedRtfMagic )
		{
			// An uncompressed body is copied as is, with rawSize clamped to the bytes actually
			// present and one trailing NUL dropped. rawSize 100 with 90 bytes left copies 90, or
			// 89 if the last byte is 0.
			if( data.zynhifbx + ( long )rawSize - 1 >= data.zynhifbs.Length )
				rawSize = ( uint )( data.zynhifbs.Length - data.zynhifbx );
			if( rawSize > 0 && data.zynhifbs[ data.zynhifbx + ( long )rawSize - 1 ] == 0 )
				rawSize--;

			result = new byte[ rawSize ];
			Buffer.BlockCopy( data.zynhifbs, data.zynhifbx, result, 0, ( int )rawSize );
			return result;
		}

		if( magic == CompressedRtfMagic )
			return DecompressRtf( data, rawSize );

		return new byte[0];
	}

	private byte[] DecodeOther( zqwrltmp data, uint size )
	{
		return null;
	}

	/// <summary>
	/// Expands a compressed RTF body. Output starts with the fixed prebuf dictionary so
	/// back-references can reach it. Window offsets are absolute positions in output, and prebuf is
	/// stripped again at the end.
	/// </summary>
	private byte[] DecompressRtf( zqwrltmp data, uint size )
	{
		byte[] prebuf = Encoding.Default.GetBytes(
			"{\\rtf1\\ansi\\mac\\deff0\\deftab720{\\fonttbl;}{\\f0\\fnil \\froman \\fswiss \\fmodern \\fscript \\fdecor MS Sans SerifSymbolArialTimes New RomanCourier{\\colortbl\\red0\\green0\\blue0\n\r\\par \\pard\\plain\\f0\\fs20\\b\\i\\u\\tab\\tx" );
		int prebufLength = prebuf.Length;

		// Rejects sizes above eight times the remaining input, which is the most this format can
		// expand: a flag byte plus eight 2-byte references is 17 bytes and yields at most 8 × 17 =
		// 136 bytes. This check also caps the output allocation.
		if( ( long )size > ( long )data.zynhifca * 8 )
			return new byte[0];

		int flagCount = 0, flags = 0;
		byte[] output = new byte[ prebufLength + ( long )size ];
		Buffer.BlockCopy( prebuf, 0, output, 0, prebufLength );
		int position = prebufLength;
		while( position < ( long )size + prebufLength )
		{
			// A new flag byte is read before every group of eight tokens. Its bits are used lowest
			// first: 1 means a back-reference and 0 a literal byte. Running out of input before
			// size bytes are produced makes the whole result empty.
			if( ( ( flagCount++ % 8 ) == 0 ) )
			{
				if( data.zynhifca < 1 )
					return new byte[0];
				flags = data.zuwegxho();
				data++;
			}
			else
				flags >>= 1;

			if( ( flags & 1 ) == 1 )
			{
				if( data.zynhifca < 2 )
					return new byte[0];
				int offset = data.zuwegxho();
				data++;
				int length = data.zuwegxho();
				data++;
				// A reference packs a 12-bit offset and a 4-bit length into two bytes: 0x12 0x34
				// gives offset 0x123 and length 4 + 2 = 6. The offset is placed in the 4096-byte
				// block that contains position, and moved one block back when it is not behind
				// position. At position 5000, offset 100 maps to 4196, while offset 1000 maps to
				// 5096 and then back to 1000.
				offset = offset << 4 | length >> 4;
				length = ( length & 15 ) + 2;
				offset = position / 4096 * 4096 + offset;
				if( offset >= position )
					offset -= 4096;
				if( offset < 0 )
					return new byte[0];

				int end = offset + length;
				// Bytes are copied one at a time, so a source that overlaps the bytes being
				// written repeats a pattern; copying stops at the end of output, even in the
				// middle of a reference.
				while( offset < end && position < output.Length )
					output[ position++ ] = output[ offset++ ];
			}
			else
			{
				if( data.zynhifca < 1 )
					return new byte[0];
				output[ position++ ] = data.zuwegxho();
				data++;
			}
		}

		// One trailing NUL is dropped, and the result leaves out the prebuf prefix.
		if( size > 0 && output[ output.Length - 1 ] == 0 )
			size--;
		byte[] result = new byte[ size ];
		Buffer.BlockCopy( output, prebufLength, result, 0, ( int )size );
		return result;
	}
};
