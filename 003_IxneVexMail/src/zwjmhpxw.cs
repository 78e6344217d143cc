/// <summary>
/// Holds one raw header value and, on the first request for its main value or a field, splits it at
/// ';' into a leading value and name=value fields kept in a case-insensitive sorted list; in
/// non-strict mode no fields are parsed and the whole raw value becomes the main value. Text
/// results go through DecodeText, which unfolds lines, separates =?charset?encoding?text?= encoded
/// words from plain runs, decodes B and Q payloads through zwjmhpze, and converts bytes with the
/// charset each word names. A field not stored under its exact name is rebuilt from its name*N
/// continuation parts, ordered by number, with the first part's charset'language' prefix and
/// percent escapes decoded. Decoding writes shared state: currentCharset, currentEncoding and
/// m_Encoding keep the last charset that resolved, so zyimemqs reports it afterwards and later
/// conversions reuse it.
/// </summary>
internal class zwjmhpxw
{
        /// <summary>
        /// Chosen at construction; false skips field parsing so the main value is the raw value and
        /// no fields exist.
        /// </summary>
        private bool m_bStrictMode;
        /// <summary>
        /// Null until ParseFields first runs, so it doubles as the parse-once flag; the
        /// OrdinalIgnoreCase comparer makes lookups and duplicate checks ignore case.
        /// </summary>
        private System.Collections.Generic.SortedList<string, zwjmhpwc> m_fields;
        /// <summary>
        /// In strict mode the first piece when it has no '=', otherwise the whole raw value; stays
        /// null in strict mode when the first piece holds '='.
        /// </summary>
        private zwjmhpwc m_DecodedValue;
        private zwjmhpwc m_RawValue;
        /// <summary>
        /// Changed only by the zyimemqr setter, and only when the name resolves to an encoding.
        /// </summary>
        private string m_Charset = "utf-8";
        /// <summary>
        /// Name of the charset last resolved by the setter, an encoded word, a flush or an extended
        /// field value, read back through zyimemqs.
        /// </summary>
        private string m_Encoding = "utf-8";
        /// <summary>
        /// Converts encoded-word bytes and plain runs in DecodeText; each decode may replace it.
        /// </summary>
        private System.Text.Encoding currentCharset = System.Text.Encoding.UTF8;
        /// <summary>
        /// Converts extended (name*N) field values; the first continuation part may replace it
        /// before later parts are converted.
        /// </summary>
        private System.Text.Encoding currentEncoding = System.Text.Encoding.UTF8;

        public zwjmhpxw(byte[] data, bool strictMode)
        {
            m_bStrictMode = strictMode;
            m_RawValue = new zwjmhpwc(data);
        }

        public zwjmhpxw(byte[] data, int offset, int count, bool strictMode)
        {
            m_bStrictMode = strictMode;
            m_RawValue = new zwjmhpwc(data, offset, count);
        }

        public zwjmhpxw(string text, bool strictMode)
        {
            m_bStrictMode = strictMode;
            m_RawValue = (zwjmhpwc)text;
        }

        /// <summary>
        /// The text is stored as bytes in the given charset; any name other than "utf-8" is looked
        /// up, and a lookup that throws, including for a null name, leaves UTF-8 in use.
        /// </summary>
        public zwjmhpxw(string text, string charset, bool strictMode)
        {
            m_bStrictMode = strictMode;

            System.Text.Encoding encoding = System.Text.Encoding.UTF8;

            try
            {
                if( 0 != string.Compare( charset, "utf-8", true ) )
                {
                    encoding = System.Text.Encoding.GetEncoding( charset );
                }
            }
            catch
            {
            }

                m_RawValue = new zwjmhpwc( text, encoding );

        }

        /// <summary>
        /// Runs once; every public accessor except zyimemqq calls it first, so fields are parsed
        /// lazily on first use.
        /// </summary>
        private void ParseFields()
        {
            int i = 0;
            zwjmhpwc[] strs;
            zwjmhpwc tmpStr1;

            if( null != m_fields )
                return;

            // Created before the strict-mode check, so in non-strict mode the list stays empty and
            // name lookups fall through to the continuation search.
            m_fields = new System.Collections.Generic.SortedList<string, zwjmhpwc>( System.StringComparer.OrdinalIgnoreCase );
            if( !m_bStrictMode )
            {
                m_DecodedValue = m_RawValue;
                return;
            }

            strs = m_RawValue.zlxbovhk( (byte)';', true );

            for( ; i < strs.Length ; i++ )
            {
                tmpStr1 = strs[ i ];

                // Only the first piece can become the main value, and only when zlxbovhk on '='
                // gives fewer than two pieces; a later piece without '=' is dropped because index
                // below is -1.
                if( tmpStr1.zlxbovhk( (byte)'=', true ).Length < 2 && 0 == i )
                {
                    m_DecodedValue = tmpStr1;
                    continue;
                }

                int index;
                string fieldName;
                zwjmhpwc fieldValue;

                index = tmpStr1.zlxbovis( (byte)'=' );
                if( -1 != index )
                {
                    fieldName = tmpStr1.zlxbovje( 0, index ).zlxbovhz().ToString();
                    fieldValue = tmpStr1.zlxbovjd( index + 1 ).zlxbovhz().zlxbovhy();
                    if( fieldName.Length > 0 )
                    {
                        // For a repeated name the first occurrence wins; later ones, compared
                        // ignoring case, are ignored.
                        if( !m_fields.ContainsKey( fieldName ) )
                        {
                            m_fields.Add( fieldName, fieldValue );
                        }
                    }
                }
            } // for
        }

        public zwjmhpwc zyimemqq
        {
            get
            {
                return m_RawValue;
            }
        }

        /// <summary>
        /// Returns null when no main value was found, otherwise the value with encoded words
        /// decoded.
        /// </summary>
        public string zjkmagwx()
        {
            zwjmhpwc value = zjkmagwy();
            return null == value ? null : DecodeText( value );
        }

        public zwjmhpwc zjkmagwy()
        {
            ParseFields();

            return m_DecodedValue;
        }

        /// <summary>
        /// Returns the decoded field; a name with no exact key is rebuilt from name*N parts, giving
        /// an empty string rather than null when none exist.
        /// </summary>
        public string zjkmagwz( string name )
        {
            ParseFields();
            if( m_fields.ContainsKey( name ) )
            {
                return DecodeText( m_fields[ name ] );
            }

            return GetContinuedField( name );
        }

        /// <summary>
        /// Same lookup as zjkmagwz but without decoding; continuation parts are joined as stored,
        /// percent escapes and charset prefix included.
        /// </summary>
        public zwjmhpwc zjkmagxa( string name )
        {
            ParseFields();
            if( m_fields.ContainsKey( name ) )
            {
                return m_fields[ name ];
            }

            return GetContinuedRawField( name );
        }

        public string zyimemqr
        {
            get
            {
                return m_Charset;
            }

            set
            {
                // Both encodings and both names change together only when GetEncoding succeeds; an
                // unknown name leaves all four unchanged.
                try
                {
                    currentCharset = System.Text.Encoding.GetEncoding( value );
                    currentEncoding = System.Text.Encoding.GetEncoding( value );
                    m_Charset = value;
                    m_Encoding = value;
                }
                catch
                {
                }
            }
        }

        public string zyimemqs
        {
            get
            {
                return m_Encoding;
            }
        }

        /// <summary>
        /// Works in two passes: it first joins the lines with spaces into txtMaker, then splits the
        /// joined bytes into encoded words and plain runs and converts them into one string.
        /// </summary>
        private string DecodeText( zwjmhpwc text )
        {
            int l;
            zwjmhpwc m, n, decoded;
            bool bIsEncodedTxt, bLineHasEncodedTxt, bWriteSpace = false;
            System.Text.StringBuilder resultMaker = new System.Text.StringBuilder ();
            zwjmhpwc[] strs;
            strs = text.zlxbovhi( (byte)'\n', true );
            zwjmhpwd txtMaker = new zwjmhpwd();

            for( l = 0; l < strs.Length; l++ )
            {
                zwjmhpwc encodedText = strs[ l ].zlxbovhz();

                txtMaker.zerxticm( encodedText );

                // check wether this line contains a encoded tag
                bLineHasEncodedTxt = -1 != encodedText.zlxbovim( (zwjmhpwc)"=?" );
                // A space is written between unfolded lines, except between two adjacent encoded
                // words (this line ends with "?=", the next begins with "=?"), which are joined
                // without whitespace. For "=?a?B?x?=\n =?a?B?y?=", no space is added after the
                // first line.
                if( l < ( strs.Length - 1 ) )
                {
                    zwjmhpwc next = strs[ l + 1 ].zlxbovhz();
                    if( !( bLineHasEncodedTxt && encodedText.zbfehenj >= 2 && '?' == encodedText[ encodedText.zbfehenj - 2 ] && '=' == encodedText[ encodedText.zbfehenj - 1 ] )
                        || next.zbfehenj < 2 || '=' != next[ 0 ] || '?' != next[ 1 ] )
                    {
                        txtMaker.zerxticp( (byte)' ' );
                    }
                }

                bWriteSpace = bLineHasEncodedTxt;
            }

            // From here txtMaker gathers the decoded bytes of adjacent encoded words that share
            // charset and encoding, so a multibyte character split across two words is converted
            // as a whole.
            strs = SplitEncodedWords( txtMaker.zerxticq() );
            txtMaker.zerxtict();

            int j = 0;
            // Charset and encoding of the previous encoded word; they start empty so the first
            // encoded word always counts as a change.
            zwjmhpwc charset = (zwjmhpwc)""; // save current charset
            zwjmhpwc encoding = (zwjmhpwc)""; // save current encoding

            for( ; j < strs.Length ; ++j )
            {
                zwjmhpwc str;

                m = (zwjmhpwc)"";
                n = (zwjmhpwc)"";
                decoded = new zwjmhpwc();

                str = strs[ j ];

                // A piece with no "=?" or an unfinished header is plain text: pending decoded
                // bytes are flushed first to keep order, and the charset memory is cleared.
                if( !DecodeWord( str, ref m, ref n, ref decoded ) )
                {
                    if( txtMaker.zatkpafn > 0 )
                        FlushText( ref txtMaker, ref resultMaker, charset );

                    charset = (zwjmhpwc)"";
                    encoding = (zwjmhpwc)"";

                    resultMaker.Append( str.zlxbovjh(currentCharset) );
                }
                else
                {
                    // A change of charset or encoding ends the current run, e.g. a utf-8 B word
                    // followed by an iso-8859-1 Q word flushes the utf-8 bytes before the new ones
                    // are gathered.
                    bIsEncodedTxt = ( 0 != zwjmhpwc.zlxboviy( m, charset ) ) || ( 0 != zwjmhpwc.zlxboviy( n, encoding ) );

                    if( txtMaker.zatkpafn > 0 && bIsEncodedTxt )
                        FlushText( ref txtMaker, ref resultMaker, charset );

                    txtMaker.zerxticm( decoded );
                    charset = m;
                    encoding = n;
                }
            }

            // The last run of encoded words is flushed with the charset of the final word.
            if( txtMaker.zatkpafn > 0 )
                FlushText( ref txtMaker, ref resultMaker, charset );

            return resultMaker.ToString();
        }

        /// <summary>
        /// If the charset name does not resolve, the bytes are converted with whatever
        /// currentCharset already holds.
        /// </summary>
        private void FlushText( ref zwjmhpwd textMaker, ref System.Text.StringBuilder result, zwjmhpwc charset )
        {
            try
            {
                currentCharset = System.Text.Encoding.GetEncoding( charset.ToString() );
                m_Encoding = charset.ToString();
            }
            catch
            {

            }

            result.Append( textMaker.zerxticr(currentCharset) );
            textMaker.zerxtict();
        }

        /// <summary>
        /// Splits =?charset?encoding?payload?= and decodes the payload; it returns false only when
        /// "=?" or one of the next two '?' is missing, and a missing "?=" makes the payload run to
        /// the end of the word.
        /// </summary>
        private bool DecodeWord( zwjmhpwc word, ref zwjmhpwc charset, ref zwjmhpwc encoding, ref zwjmhpwc decodedText )
        {
            int startpos = 0;
            int endpos = word.zlxbovio( (zwjmhpwc)"=?", startpos );

            if( endpos == -1 )
                return false;

            endpos += 2;

            int quePos, tmpPos;

            startpos = endpos;
            endpos = word.zlxboviu( (byte)'?', startpos );

            if( endpos == -1 )
                return false;

            charset = word.zlxbovje( startpos, endpos - startpos );

            try
            {
                // A '*' suffix after the charset is cut off, so "utf-8*en" resolves as "utf-8";
                // the returned charset is the cut one.
                quePos = charset.zlxbovis( (byte)'*' );
                if (quePos != -1)
                {
                    charset = charset.zlxbovje(0, quePos);
                }

                currentCharset = System.Text.Encoding.GetEncoding(charset.ToString());
                m_Encoding = charset.ToString();
            }
            catch
            {
            }

            // On an unknown charset currentCharset keeps its earlier value and parsing goes on.
            startpos = endpos + 1;
            endpos = word.zlxboviu( (byte)'?', startpos );

            if( endpos == -1 )
                return false;

            tmpPos = endpos + 1;
            encoding = word.zlxbovje( startpos, endpos - startpos );

            // Find end of encoded word
            endpos = word.zlxbovio( (zwjmhpwc)"?=", tmpPos );

            zwjmhpwc decoded;
            if( -1 != endpos )
                decoded = word.zlxbovje( tmpPos, endpos - tmpPos );
            else
                decoded = word.zlxbovjd( tmpPos );

            // Only the first letter of the encoding is checked, in either case; the first zbdyeckm
            // call, made with a null buffer, sets the array length and the second call is given
            // that array.
            if( encoding.zbfehenj > 0 && ( 'B' == encoding[ 0 ] || 'b' == encoding[ 0 ] ) )
            {
                byte[] bytes = null;
                bytes = new byte[ zwjmhpze.zbdyeckm( decoded.zlxbovjf(), ref bytes ) ];
                zwjmhpze.zbdyeckm( decoded.zlxbovjf(), ref bytes );
                decodedText = new zwjmhpwc( bytes, 0, bytes.Length );
                return true;
            }
            else if( encoding.zbfehenj > 0 && ( 'Q' == encoding[ 0] || 'q' == encoding[0] ) )
            {
                byte[] bytes = null;
                bytes = new byte[ zwjmhpze.zbdyeckp(decoded.zlxbovjf(),ref bytes )];

                int j=0;
                // In Q encoding '_' stands for a space; it is replaced in the payload before the
                // second zbdyeckp call, and both characters are one byte so the computed length
                // still fits.
                for( ; j < decoded.zbfehenj ; ++j )
                {
                    if( decoded[j] == '_' )
                        decoded[j] = (byte)' ';
                }

                zwjmhpze.zbdyeckp( decoded.zlxbovjf(), ref bytes );

                decodedText = new zwjmhpwc( bytes, 0, bytes.Length );
                return true;
            }

            // Any other encoding letter still counts as decoded and passes the payload through as
            // bytes.
            decodedText = decoded;
            return true;
        }

        /// <summary>
        /// Returns the index where the payload starts, e.g. 6 for "=?x?B?abc?=", or -1 when "=?" or
        /// either '?' is missing; unlike DecodeWord it keeps any '*' suffix in the charset.
        /// </summary>
        private static int ParseWordHeader( zwjmhpwc word, ref zwjmhpwc charset, ref zwjmhpwc encoding )
        {
            int endpos = 0;
            int startpos = word.zlxbovio( (zwjmhpwc)"=?", endpos );

            if( startpos == -1 )
                return startpos;

            startpos += 2;
            endpos = word.zlxboviu( (byte)'?', startpos );
            if( endpos == -1 )
                return endpos;

            charset = word.zlxbovje( startpos, endpos - startpos );

            startpos = endpos + 1;
            endpos = word.zlxboviu( (byte)'?', startpos );
            if( endpos == -1 )
                return endpos;
            encoding = word.zlxbovje( startpos, endpos - startpos );

            return endpos + 1;
        }

        /// <summary>
        /// Alternates plain runs and whole encoded words, keeping the order of the text; empty
        /// plain runs are not added.
        /// </summary>
        private static zwjmhpwc[] SplitEncodedWords( zwjmhpwc text )
        {
            System.Collections.Generic.List<zwjmhpwc> result = new System.Collections.Generic.List<zwjmhpwc> ();

            int startpos = 0;
            int endpos = -1;

            while( ( endpos = text.zlxbovio( (zwjmhpwc)"=?", startpos ) ) != -1 )
            {
                zwjmhpwc currentField = text.zlxbovje(startpos, endpos - startpos);

                if (!zwjmhpwc.zlxbovie(currentField))
                    result.Add(currentField);

                startpos = endpos;

                // The search starts past "=?" so the opening delimiter cannot match as the closing
                // one.
                endpos = text.zlxbovio((zwjmhpwc)"?=", endpos + 2);

                // In "=?utf-8?Q?=C3=A9?=" the first "?=" found is the '?' after Q followed by a
                // payload that starts with '=', so the search is repeated past it to reach the
                // real end.
                if (endpos >= 2)
                {
                    if (text[endpos - 1] == 'q' || text[endpos - 1] == 'Q' )
                    {
                        if (text[endpos - 2] == '?' )
                            endpos = text.zlxbovio((zwjmhpwc)"?=", endpos + 2);
                    }
                }

                // With no closing "?=" the loop stops and the unfinished word, from its "=?" on,
                // is added below as the last piece.
                if (-1 == endpos)
                    break;

                endpos += 2;
                currentField = text.zlxbovje(startpos, endpos - startpos);

                result.Add(currentField);

                startpos = endpos;
            }

            // start + rest of string
            if (startpos < text.zbfehenj )
                result.Add(text.zlxbovjd(startpos));

            return result.ToArray();
        }

        /// <summary>
        /// Shares the part search and ordering of GetContinuedField but returns the stored bytes
        /// joined without any decoding.
        /// </summary>
        private zwjmhpwc GetContinuedRawField( string name )
        {
            zwjmhpwd sb = new zwjmhpwd();
            System.Collections.Generic.IList<zwjmhpwc> values = m_fields.Values;

            // Continuation parts such as "name*0" … "name*10" are joined in the order of their
            // number. A key equal to name alone is not matched here. An empty result means the
            // parameter is absent.
            foreach( int i in FindContinuedFields( name ) )
            {
                sb.zerxticm( values[ i ] );
            }

            return sb.zerxticq();
        }

        /// <summary>
        /// Returns list indexes, not keys, because keys and values of the SortedList share the same
        /// positions.
        /// </summary>
        private System.Collections.Generic.List<int> FindContinuedFields( string name )
        {
            int i = 0;
            System.Collections.Generic.IList<string> keys = m_fields.Keys;
            System.Collections.Generic.List<int> parts = new System.Collections.Generic.List<int>();
            string key;

            for( ; i < m_fields.Count ; i++ )
            {
                key = keys[ i ];
                // The key must start with name, ignoring case, and have '*' right after it, so for
                // name "file" the key "filename*0" is skipped while "file*", "file*0" and
                // "file*0*" match.
                if( 0 == string.Compare( key, 0, name, 0, name.Length, true ) )
                {
                    if( key.Length > name.Length )
                    {
                        if( '*' == key[ name.Length ] )
                        {
                            parts.Add( i );
                        }
                    }

                }
            }

            // Keys are sorted ordinally, ignoring case, where "name*10" comes before "name*2".
            parts.Sort( ( a, b ) =>
            {
                int byNumber = GetFieldNumber( keys[ a ], name.Length ).CompareTo( GetFieldNumber( keys[ b ], name.Length ) );
                return byNumber != 0 ? byNumber : a.CompareTo( b );
            } );
            return parts;
        }

        /// <summary>
        /// Reads the digits right after the '*' at index start; "name*12" gives 12, while "name*0*"
        /// and "name*" both give 0.
        /// </summary>
        private static int GetFieldNumber( string key, int start )
        {
            int number = 0;
            for( int i = start + 1 ; i < key.Length && key[ i ] >= '0' && key[ i ] <= '9' ; i++ )
                number = number * 10 + ( key[ i ] - '0' );
            return number;
        }

        /// <summary>
        /// Part 0 is decoded first so the charset from its prefix is already in currentEncoding
        /// when the later parts are converted.
        /// </summary>
        private string GetContinuedField( string name )
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            System.Collections.Generic.IList<zwjmhpwc> values = m_fields.Values;

            foreach( int i in FindContinuedFields( name ) )
            {
                // Only the first part carries charset'language'; a quote in a later part is text.
                if( 0 == GetFieldNumber( m_fields.Keys[ i ], name.Length ) )
                    sb.Append( DecodeExtendedValue( values[ i ] ) );
                else
                    sb.Append( UnescapePercent( UnfoldLines( values[ i ] ) ).zlxbovhy().zlxbovjh( currentEncoding ) );
            }

            return sb.ToString();
        }

        /// <summary>
        /// Text without '\n' is returned as is; otherwise the lines, each passed through zlxbovhz,
        /// are joined with single spaces.
        /// </summary>
        private zwjmhpwc UnfoldLines( zwjmhpwc text )
        {
            zwjmhpwc[] lines;
            int i = 0;
            zwjmhpwd sb;

            if( -1 == text.zlxbovis( (byte)'\n' ) )
                return text;

            sb = new zwjmhpwd();
            lines = text.zlxbovhi( (byte)'\n', true );

            for( ; i < lines.Length ; i++ )
            {
                if( i > 0 )
                    sb.zerxticp( (byte)'\x20' );
                sb.zerxticm( lines[ i ].zlxbovhz() );
            }

            return sb.zerxticq();
        }

        /// <summary>
        /// For "utf-8'en'caf%C3%A9" percent escapes are undone first, the charset before the first
        /// quote is resolved, the language up to the second quote is skipped, and the rest is
        /// converted with UTF-8.
        /// </summary>
        private string DecodeExtendedValue( zwjmhpwc value )
        {
            int q;
            zwjmhpwc str = UnescapePercent( UnfoldLines( value ) );

            // Without a quote the whole value is converted with the current encoding; because
            // unescaping comes first, a %27 also acts as a quote here.
            q = str.zlxbovis( (byte)'\'' );
            if( -1 == q )
                return str.zlxbovhy().zlxbovjh(currentEncoding);

            zwjmhpwc charset = str.zlxbovje( 0, q );

            q++;

            try
            {
                currentEncoding = System.Text.Encoding.GetEncoding( charset.ToString() );
                m_Encoding = charset.ToString();
            }
            catch
            {
            }

            str = str.zlxbovjd(q);
            // Without a second quote everything after the first quote is kept as the value.
            q = str.zlxboviu( (byte)'\'', 0 );

            if( -1 != q )
            {
                str = str.zlxbovjd( q + 1 );
            }

            str = str.zlxbovhy();

            return str.zlxbovjh(currentEncoding);
        }

        /// <summary>
        /// Returns the input itself when it contains no '%'; otherwise a new value with each valid
        /// %XX replaced by its byte.
        /// </summary>
        private static zwjmhpwc UnescapePercent( zwjmhpwc text )
        {
            int pos1 = 0, pos2 = -1;
            zwjmhpwd sb = new zwjmhpwd();

            while( ( pos2 = text.zlxboviu( ( byte)'%', pos1 ) ) != -1 )
            {
                sb.zerxticm( text.zlxbovje( pos1, pos2 - pos1 ) );
                pos2++;
                pos1 = pos2;

                // A '%' without two hex digits after it stays literal: "a%4" yields "a%4", since
                // the '%' is written and the remaining "4" is copied after the loop.
                if( pos1 + 1 < text.zbfehenj )
                {
                    byte itmp = 0;
                    if( TryParseHexByte( text[ pos1 ], text[ pos1 + 1 ], ref itmp ) )
                    {
                        sb.zerxticp( itmp );
                        pos1 += 2;
                        continue;
                    }
                }

                sb.zerxticp( (byte)'%' );
            }

            if( sb.zatkpafn > 0 && pos1 < text.zbfehenj )
                sb.zerxticm( text.zlxbovjd(pos1) );

            if( sb.zatkpafn > 0 )
                return sb.zerxticq();
            return text;
        }

        /// <summary>
        /// Accepts hex digits in either case; any other character returns false and leaves result
        /// untouched.
        /// </summary>
        private static bool TryParseHexByte( byte high, byte low, ref byte result )
        {
            int val2, val = 0;

            if( high >= (byte)'0' && high <= (byte)'9' )
                val = high - (byte)'0';
            else if( high >= (byte)'A' && high <= (byte)'F' )
                val = 10 + high - (byte)'A';
            else if( high >= (byte)'a' && high <= (byte)'f' )
                val = 10 + high - (byte)'a';
            else
                return false;

            if( low >= (byte)'0' && low <= (byte)'9' )
                val2 = low - (byte)'0';
            else if( low >= (byte)'A' && low <= (byte)'F' )
                val2 = 10 + low - (byte)'A';
            else if( low >= (byte)'a' && low <= (byte)'f' )
                val2 = 10 + low - (byte)'a';
            else
                return false;

            // The high digit fills the upper four bits, e.g. 'c' and '3' give 12 * 16 + 3 = 195.
            result = (byte)( (val << 4) + val2 );
            return true;
        }

}
