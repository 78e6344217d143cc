/*
 * ByteString holds raw bytes and offers string-like operations on them: splitting, quote-aware
 * splitting, trimming, searching, comparing and taking substrings. Case folding is limited to
 * ASCII A to Z and whitespace to single bytes. Most operations return new instances, but Replace
 * and the indexer write into the existing buffer and GetBuffer hands that buffer out. Substring
 * and SubRange return the same instance when the range covers all of it, so a result can share
 * storage with its source. ByteWriter collects bytes in a MemoryStream and turns them into a
 * ByteString or decoded text, reading a ByteString's buffer directly when writing one.
 */
namespace IxneVexMail
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Text;

    internal class ByteString
    {
        private const int IndexNotFound = -1;

        private const int TrimStartOnly = 0;

        private const int TrimEndOnly = 1;

        private const int TrimBothSides = 2;

        /// <summary>
        /// Every constructor and operator + leave this non-null, so Length and the indexer read it
        /// without a null check; an empty ByteString has a zero-length array.
        /// </summary>
        private byte[] m_bytes = new byte[0];
        
        public ByteString()
        {
        }
 
        /// <summary>
        /// A null string becomes an empty ByteString; otherwise the encoder's bytes are passed on
        /// and copied again by the byte[] constructor.
        /// </summary>
        public ByteString( string str, System.Text.Encoding encode ) : this( (str != null) ? encode.GetBytes(str) : new byte[0] )
        {
        }
     
        /// <summary>
        /// Copies the input so later changes to the caller's array do not reach this instance; null
        /// or empty input gives an empty buffer.
        /// </summary>
        public ByteString( byte[] bytes )
        {
            if( bytes != null && bytes.Length != 0 )
            {
                this.m_bytes = new byte[bytes.Length];
                Buffer.BlockCopy(bytes, 0, this.m_bytes, 0, bytes.Length);
            }
            else
            {
                this.m_bytes = new byte[0];
            }
        }

        /// <summary>
        /// Copies count bytes starting at offset, and Buffer.BlockCopy throws if that range lies
        /// outside bytes. A null array or a count of 0 gives an empty buffer.
        /// </summary>
        public ByteString( byte[] bytes, int offset, int count )
        { 
            if( bytes != null && count != 0 )
            {
                m_bytes = new byte[count];
                Buffer.BlockCopy(bytes, offset, m_bytes, 0, count);
            }
            else
            {
                m_bytes = new byte[0];
            }			
        }

        /// <summary>
        /// Changes the bytes in place and returns this. Every holder of this instance sees the
        /// replacement, including callers that got it back unchanged from Substring or a trim.
        /// </summary>
        public ByteString Replace( byte oldValue, byte newValue )
        {
            for( int i = 0; i < m_bytes.Length; i++ )
            {
                if( m_bytes[i] == oldValue )
                {
                    m_bytes[i] = newValue;
                }
            }
            return this;
        }
 
        public ByteString[] Split(byte delimiter, bool removeEmptyEntry)
        {
            return SplitCore(new byte[] { delimiter }, removeEmptyEntry);
        }
     
        public ByteString[] Split( byte[] delimiter, bool removeEmptyEntry )
        {
            return SplitCore( delimiter, removeEmptyEntry );
        }

        /// <summary>
        /// 34 is the double-quote byte, used both to open and to close a quoted run.
        /// </summary>
        public ByteString[] SplitQuoted( byte delimiter, bool removeEmptyEntry )
        {
            return SplitQuotedCore( new byte[] { delimiter }, 34, 34, removeEmptyEntry );
        }

        public ByteString[] SplitQuoted( byte[] delimiter, bool removeEmptyEntry )
        { 
            return SplitQuotedCore( delimiter, 34, 34, removeEmptyEntry );
        }

        /// <summary>
        /// Treats delimiter as a set of single bytes: a match on any one of them counts.
        /// </summary>
        private static bool EqualsToDelimiter( byte[] delimiter, byte ch )
        {
            for( int i = 0; i < delimiter.Length; i++ )
            {
                if( delimiter[i] == ch )
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Cuts at every byte found in delimiter, which means any of those bytes and not a
        /// multi-byte sequence. For "a,,b" split on ',' the pieces are "a", "", "b", or "a", "b"
        /// when removeEmptyEntry is set; the IsBlank test also drops pieces made only of
        /// whitespace. A trailing delimiter yields no final empty piece, since start then equals
        /// Length, while a leading one yields an empty first piece.
        /// </summary>
        private ByteString[] SplitCore( byte[] delimiter, bool removeEmptyEntry )
        {
            List<ByteString> splits = new List<ByteString>();
            int start = 0;
            for( int i = 0; i < Length; i++ )
            {
                if( EqualsToDelimiter( delimiter, this[i] ) )
                {
                    ByteString tmp = Substring( start, i - start );
                    if( !IsBlank( tmp ) || !removeEmptyEntry )
                    {
                        splits.Add( tmp );
                    }
                    start = i + 1;
                }
            }
            if( start < Length )
            {
                ByteString tmp = Substring( start );
                if( !IsBlank( tmp ) || !removeEmptyEntry )
                {
                    splits.Add( tmp );
                }
            }
             
            return splits.ToArray();
        }
   
        /// <summary>
        /// Works like SplitCore but ignores delimiters between an opening trimStartFrom byte and
        /// the next trimEndTo byte, and the quote bytes stay in the piece. Splitting a,"b,c",d on
        /// ',' gives a, "b,c" and d; a quote that is never closed makes the rest of the input one
        /// piece.
        /// </summary>
        private ByteString[] SplitQuotedCore( byte[] delimiter, byte trimStartFrom, byte trimEndTo, bool removeEmptyEntry )
        {
            List<ByteString> splits = new List<ByteString>();
            int start = 0;
 
            bool quoted = false;
            for( int i = 0; i < Length; i++ )
            {
                byte c = this[i];
                if( !quoted && EqualsToDelimiter( delimiter, c ) )
                {
                    ByteString tmp = Substring( start, i - start );
                    if( !IsBlank( tmp ) || !removeEmptyEntry )
                    {
                        splits.Add( tmp );
                    }
                    start = i + 1;
                }
                else if( !quoted && c == trimStartFrom )
                {
                    quoted = true;
                }
                else if( quoted && c == trimEndTo )
                {
                    quoted = false;
                }
            }

            if( start < Length )
            {
                ByteString tmp = Substring( start );
                if( !IsBlank( tmp ) || !removeEmptyEntry )
                {
                    splits.Add( tmp );
                }
            }
             
            return splits.ToArray();
        }

        /// <summary>
        /// type chooses which ends are trimmed, and the end scan stops at startIndex so the two
        /// indexes never cross. For input made only of whitespace, startIndex reaches Length (or
        /// endIndex reaches -1), the inclusive range is empty and SubRange returns an empty
        /// ByteString.
        /// </summary>
        private ByteString TrimWhiteSpace( int type ) 
        {
            int startIndex = 0;
            int endIndex = Length - 1;
            if( type != TrimEndOnly )
            {
                while( startIndex < Length )
                {
                    if( IsWhiteSpace( this[startIndex] ) )
                    {
                        startIndex++;
                    }
                    else
                    {
                        break;
                    }
                }
            }

            if( type != TrimStartOnly )
            {
                endIndex = Length - 1;
                while( endIndex >= startIndex )
                {
                    if( IsWhiteSpace( this[endIndex] ) )
                    {
                        endIndex--;
                    }
                    else
                    {
                        break;
                    }
                }
            }

            return SubRange( startIndex, endIndex );
        }
        
        /// <summary>
        /// Same scan as TrimWhiteSpace, with trimChars acting as the set of bytes to strip instead
        /// of whitespace.
        /// </summary>
        private ByteString TrimRange( byte[] trimChars, int type )
        {
            int startIndex = 0;
            int endIndex = Length - 1;
            if( type != TrimEndOnly )
            {
                while( startIndex < Length )
                {
                    if( EqualsToDelimiter( trimChars, this[startIndex] ) )
                    {
                        startIndex++;
                    }
                    else
                    {
                        break;
                    }
                }
            }
          
            if( type != TrimStartOnly )
            {
                endIndex = Length - 1;
                while( endIndex >= startIndex )
                {
                    if( EqualsToDelimiter( trimChars, this[endIndex] ) )
                    {
                        endIndex--;
                    }
                    else
                    {
                        break;
                    }
                }
            }
           
            return SubRange( startIndex, endIndex );
        }

        /// <summary>
        /// endIndex is inclusive, so count is endIndex - startIndex + 1. When nothing was trimmed
        /// the instance itself is returned; an empty source also comes back as itself, since 0
        /// equals Length.
        /// </summary>
        private ByteString SubRange( int startIndex, int endIndex )
        {
            int count = endIndex - startIndex + 1;
            if( count == Length )
            {
                return this;
            }
            if( count == 0 )
            {
                return new ByteString();
            }
            return Substring( startIndex, count );
        }
         
        public ByteString TrimStart2() 
        {
            return TrimWhiteSpace( TrimStartOnly );
        }
    
        /// <summary>
        /// A null or empty set falls back to trimming whitespace at the start.
        /// </summary>
        public ByteString TrimStart2(ByteString trimChars)
        {
            if( trimChars == null || trimChars.Length == 0 )
            {
                return TrimWhiteSpace( TrimStartOnly );
            }
            return TrimRange( trimChars.ToArray(), TrimStartOnly );
        }

        public ByteString TrimStart2(byte[] trimChars)
        {
            if( trimChars == null || trimChars.Length == 0 )
            {
                return TrimWhiteSpace( TrimStartOnly );
            }
            return TrimRange( trimChars, TrimStartOnly );
        }
        
        public ByteString TrimBoth2()
        {
            return TrimWhiteSpace( TrimBothSides );
        }
    
        /// <summary>
        /// Uses TrimBothSides: trimChars bytes are removed from both ends. A null or empty set
        /// falls back to whitespace.
        /// </summary>
        public ByteString TrimBoth2(ByteString trimChars)
        {
            if( trimChars == null || trimChars.Length == 0 )
            {
                return TrimWhiteSpace( TrimBothSides );
            }
            return TrimRange( trimChars.ToArray(), TrimBothSides );
        }

        public ByteString TrimBoth2(byte[] trimChars)
        {
            if( trimChars == null || trimChars.Length == 0 )
            {
                return TrimWhiteSpace( TrimBothSides );
            }
            return TrimRange( trimChars, TrimBothSides );
        }

        /// <summary>
        /// Strips one double-quote byte from each end only when both are present and Length is
        /// above 1. A lone quote is returned unchanged, a quoted ab becomes ab, and two quotes
        /// alone become an empty ByteString.
        /// </summary>
        public ByteString Unquote()
        {
            if( Length > 1 && this[0] == 34 && this[Length - 1] == 34 )
            {
                return SubRange( 1, Length - 2 );
            }
            return this;
        }

        public ByteString TrimEnd2()
        {
            return TrimWhiteSpace( TrimBothSides );
        }

        public ByteString TrimEnd2(ByteString trimChars)
        {
            if( trimChars == null || trimChars.Length == 0 )
            {
                return TrimWhiteSpace( TrimBothSides );
            }
            return TrimRange( trimChars.ToArray(), TrimBothSides );
        }

        public ByteString TrimEnd2(byte[] trimChars)
        {
            if( trimChars == null || trimChars.Length == 0 )
            {
                return TrimWhiteSpace( TrimBothSides );
            }
            return TrimRange( trimChars, TrimBothSides );
        }

        public static bool IsNullOrEmpty( ByteString value )
        {
            return value == null || value.Length == 0;
        }

        /// <summary>
        /// Null, empty and whitespace-only values all count as blank; SplitCore and SplitQuotedCore
        /// rely on this when dropping empty entries.
        /// </summary>
        public static bool IsBlank( ByteString value )
        {
            if( value == null )
            {
                return true;
            }
            for( int i = 0; i < value.Length; i++ )
            {
                if( !IsWhiteSpace( value[i] ) )
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Single-byte whitespace: space and tab through carriage return (0x09 to 0x0D). A
        /// multi-byte UTF-8 space is not recognised.
        /// </summary>
        private static bool IsWhiteSpace( byte ch )
        {
            return ch == 0x20 || (ch >= 0x09 && ch <= 0x0D);
        }

        /// <summary>
        /// Lets string values be passed where a ByteString is expected, encoded as UTF-8; a null
        /// string gives an empty ByteString.
        /// </summary>
        public static implicit operator ByteString( string value )
        {
            return new ByteString( value, Encoding.UTF8 );
        }

        /// <summary>
        /// If either operand is null the result is an empty ByteString, not the other operand.
        /// Otherwise both buffers are copied into one new array that is assigned directly, skipping
        /// the copy the byte[] constructor would make.
        /// </summary>
        public static ByteString operator +( ByteString a, ByteString b )
        {
            if( a == null || b == null )
            {
                return new ByteString();
            }

            byte[] bytes = new byte[a.Length + b.Length];
            int offset = 0;
            if( a.Length > 0 )
            {
                Buffer.BlockCopy( a.m_bytes, 0, bytes, offset, a.Length );
                offset += a.Length;
            }
            if( b.Length > 0 )
            {
                Buffer.BlockCopy( b.m_bytes, 0, bytes, offset, b.Length );
            }
            return new ByteString() { m_bytes = bytes };
        }

        /// <summary>
        /// The setter writes into the buffer this instance may share, with the same effect on other
        /// holders as Replace.
        /// </summary>
        public byte this[int index]
        {
            get
            {
                return m_bytes[index];
            }
            set
            {
                m_bytes[index] = value;
            }
        }

        public int Length
        {
            get
            {
                return m_bytes.Length;
            }
        }

        public int IndexOf( byte[] value )
        {
            return IndexOfBytes( value, 0, Length );
        }

        public int IndexOf( byte[] value, int startIndex )
        {
            return IndexOfBytes( value, startIndex, Length - startIndex );
        }
 
        /// <summary>
        /// Returns the first position in [startIndex, startIndex + count) holding any byte of
        /// value. This is a set search, not a sequence search: in "abc" the set {'c', 'b'} is found
        /// at 1. An empty set returns -1, while a null set or a range that is negative or runs past
        /// Length throws.
        /// </summary>
        public int IndexOfBytes( byte[] value, int startIndex, int count )
        {
            if( value == null )
            {
                throw new ArgumentNullException();
            }
            if( value.Length == 0 )
            {
                return IndexNotFound;
            }
            if( startIndex > Length )
            {
                throw new ArgumentOutOfRangeException();
            }
            if( (startIndex < 0) )
            {
                throw new ArgumentOutOfRangeException();
            }
            if( (count < 0) || (startIndex > (Length - count)) )
            {
                throw new ArgumentOutOfRangeException();
            }
            int endIndex = startIndex + count;
            for( int i = startIndex; i < endIndex; i++ )
            {
                byte ch = this[i];
                for( int j = 0; j < value.Length; j++ )
                {
                    if( value[j] == ch )
                        return i;
                }
            }
 
            return IndexNotFound;
        }

        public int IndexOf(ByteString value )
        {
            return IndexOfSequence( value, 0, Length, false );
        }

        public int IndexOf(ByteString value, bool caseInsensitive )
        {
            return IndexOfSequence( value, 0, Length, caseInsensitive );
        }

        public int IndexOf(ByteString value, int startIndex )
        {
            return IndexOfSequence( value, startIndex, Length - startIndex, false );
        }

        public int IndexOf(ByteString value, int startIndex, bool caseInsensitive )
        {
            return IndexOfSequence( value, startIndex, Length - startIndex, caseInsensitive );
        }

        public int IndexOf(ByteString value, int startIndex, int count)
        {
            return IndexOfSequence( value, startIndex, count, false);
        }

        /// <summary>
        /// Finds the first start position i in [startIndex, startIndex + count) where all of value
        /// matches. count limits where a match may start, not where it ends, so in "abcd" the value
        /// "cd" with startIndex 0 and count 3 is found at 2. The match must still fit in the
        /// buffer, because CompareRegionCore treats a shorter remaining region as unequal. An empty
        /// receiver returns 0 for an empty value and -1 otherwise, before the negative-index and
        /// count checks.
        /// </summary>
        public int IndexOfSequence( ByteString value, int startIndex, int count, bool caseInsensitive )
        {
            if( value == null )
            {
                throw new ArgumentNullException();
            }
            if( startIndex > Length )
            {
                throw new ArgumentOutOfRangeException();
            }
            if( Length == 0 )
            {
                if( value.Length == 0 )
                {
                    return 0;
                }
                return IndexNotFound;
            }
            if( (startIndex < 0) )
            {
                throw new ArgumentOutOfRangeException();
            }
            if( (count < 0) || (startIndex > (Length - count)) )
            {
                throw new ArgumentOutOfRangeException();
            }
 
            int endIndex = startIndex + count;
            if( (value.Length == 0) && (endIndex < Length) )
            {
                return startIndex;
            }
            for( int i = startIndex; i < endIndex; i++ )
            {
                if( 0 == CompareRegionCore( this, i, value, 0, value.Length, caseInsensitive ) )
                {
                    return i;
                }
            }
         
            return IndexNotFound;
        }
   
        public int IndexOfByte( byte value )
        {
            return IndexOfByteCore( value, 0, Length, false );
        }

        public int IndexOfByte( byte value, bool caseInsensitive )
        {
            return IndexOfByteCore( value, 0, Length, caseInsensitive );
        }
  
        public int IndexOfByte( byte value, int startIndex )
        {
            return IndexOfByteCore( value, startIndex, Length - startIndex, false );
        }

        public int IndexOfByte( byte value, int startIndex, bool caseInsensitive )
        {
            return IndexOfByteCore( value, startIndex, Length - startIndex, caseInsensitive );
        }

        public int IndexOfByte( byte value, int startIndex, int count )
        {
            return IndexOfByteCore( value, startIndex, count, false );
        }
        
        /// <summary>
        /// Ordinal search for one byte; with caseInsensitive, ASCII letters are folded before
        /// comparing, so 'a' is found in "XA" at 1.
        /// </summary>
        public int IndexOfByteCore( byte value, int startIndex, int count, bool caseInsensitive )
        {
            if( startIndex > Length )
            {
                throw new ArgumentOutOfRangeException();
            }
            if( (startIndex < 0) )
            {
                throw new ArgumentOutOfRangeException();
            }
            if( (count < 0) || (startIndex > (Length - count)) )
            {
                throw new ArgumentOutOfRangeException();
            }
          
            int endIndex = startIndex + count;
            for( int i = startIndex; i < endIndex; i++ )
            {
                if( 0 == Compare( this[i], value, caseInsensitive ) )
                {
                    return i;
                }
            }
            
            return IndexNotFound;
        }

        public static int Compare( ByteString strA, ByteString strB )
        {
            return CompareCore( strA, strB, false );
        }
       
        /// <summary>
        /// Ordinal byte comparison returning -1, 0 or 1. The same reference or two nulls compare
        /// equal, and null sorts before any ByteString. The loop stops when either side runs out,
        /// so a prefix sorts first: "ab" against "abc" compares two bytes, leaves 0 and 1 bytes
        /// remaining and returns -1.
        /// </summary>
        public static int CompareCore( ByteString strA, ByteString strB, bool caseInsensitive )
        {
            if( object.ReferenceEquals( strA, strB ) )
            {
                return 0;
            }
            if( strA == null )
            {
                if( strB == null )
                {
                    return 0;
                }
                return -1;
            }
            if( strB == null )
            {
                return 1;
            }
 
            int length = strA.Length;
            int target = strB.Length;
            int tmpLength = (length > target) ? length : target;
 
            int n = 0;
            while( n < tmpLength && (length > 0) && target > 0 )
            {
                byte a = strA[n];
                byte b = strB[n];
                int ret = Compare(a, b, caseInsensitive);
                if( ret != 0 )
                {
                    return ret;
                }
                n++;
                length--;
                target--;
            }
  
            if( length == target )
            {
                return 0;
            }
 
            if( length < target )
            {
                return -1;
            }

            return 1;
        }
 
        public static int CompareRegion( ByteString strA, int indexA, ByteString strB, int indexB, int length ) 
        {
            return CompareRegionCore( strA, indexA, strB, indexB, length, false );
        }

        /// <summary>
        /// Compares up to length bytes from indexA in strA and indexB in strB, with each side
        /// clamped to the bytes it actually has; if one side runs out first, its shorter region
        /// sorts first. With strA "abc", indexA 1, strB "bcd", indexB 0 and length 3, the regions
        /// are "bc" and "bcd", the shared bytes match and the result is -1. The same instance at
        /// the same index returns 0 before any argument check; a null argument with a positive
        /// length throws.
        /// </summary>
        public static int CompareRegionCore( ByteString strA, int indexA, ByteString strB, int indexB, int length, bool caseInsensitive )
        {
            if( object.ReferenceEquals( strA, strB ) && indexA == indexB )
            {
                return 0;
            }
            if( (strA == null || strB == null) && length > 0 )
            {
                throw new ArgumentOutOfRangeException();
            }
            if( strA == null )
            {
                if( strB == null )
                {
                    return 0;
                }
                return -1;
            }
            if( strB == null )
            {
                return 1;
            }
            if( indexA > strA.Length || indexB > strB.Length || indexA < 0 || indexB < 0 || length < 0 )
            {
                throw new ArgumentOutOfRangeException();
            }

            int localALength = length;
            int localBLength = length;
            if( strA.Length - indexA < localALength )
            {
                localALength = strA.Length - indexA;
            }
            if( strB.Length - indexB < localBLength )
            {
                localBLength = strB.Length - indexB;
            }
 
            int n = 0;
            while( n < length && (localALength > 0) && localBLength > 0 )
            {
                byte a = strA[n + indexA];
                byte b = strB[n + indexB];
                int ret = Compare(a, b, caseInsensitive);
                if( ret != 0 )
                {
                    return ret;
                }
                n++;
                localALength--;
                localBLength--;
            }
          
            if( localALength == localBLength )
            {
                return 0;
            }

            if( localALength < localBLength )
            {
                return -1;
            }

            return 1;
        }
   
        /// <summary>
        /// Case folding adds 32 to bytes 65 to 90, turning ASCII A to Z into a to z; every other
        /// byte, including non-ASCII ones, is compared unchanged.
        /// </summary>
        private static int Compare( byte a, byte b, bool caseInsensitive )
        {
            const byte letterA = 65;
            const byte letterZ = 90;
            const byte shift = 32;
            if( caseInsensitive )
            {
                if( a >= letterA && a <= letterZ )
                {
                    a += shift;
                }
                if( b >= letterA && b <= letterZ )
                {
                    b += shift;
                }
            }

            if( a == b )
            {
                return 0;
            }
          
            if( a < b )
            {
                return -1;
            }

            return 1;
        }

        public ByteString Substring( int startIndex )
        {
            return Substring( startIndex, Length - startIndex );
        }
   
        /// <summary>
        /// Requires [startIndex, startIndex + count) to lie within the buffer. A count of 0 gives a
        /// new empty instance, the full range returns this instance, and any other range is a copy.
        /// </summary>
        public ByteString Substring( int startIndex, int count )
        {
            if( startIndex < 0 )
            {
                throw new ArgumentOutOfRangeException( "startIndex" );
            }
            if( startIndex > Length )
            {
                throw new ArgumentOutOfRangeException( "startIndex" );
            }
            if( count < 0 )
            {
                throw new ArgumentOutOfRangeException( "count" );
            }
            if( startIndex > Length - count )
            {
                throw new ArgumentOutOfRangeException( "count" );
            }
          
            if( count == 0 )
            {
                return new ByteString();
            }
            if( startIndex == 0 && count == Length )
            {
                return this;
            }
            return new ByteString( m_bytes, startIndex, count );
        }
    
        /// <summary>
        /// Returns a copy, so callers can modify it without affecting this instance.
        /// </summary>
        public byte[] ToArray()
        {
            byte[] bytes = new byte[Length];
            Buffer.BlockCopy( m_bytes, 0, bytes, 0, Length);
            return bytes;
        }
    
        /// <summary>
        /// Copies length bytes from startIndex into a new array after range checks like those in
        /// Substring.
        /// </summary>
        public byte[] CopyRange( int startIndex, int length )
        {
            if( startIndex < 0 )
            {
                throw new ArgumentOutOfRangeException( "startIndex" );
            }
            if( startIndex > Length )
            {
                throw new ArgumentOutOfRangeException( "startIndex" );
            }
            if( startIndex > Length - length )
            {
                throw new ArgumentOutOfRangeException( "startIndex" );
            }
            if( length < 0 )
            {
                throw new ArgumentOutOfRangeException( "length" );
            }

            byte[] bytes = new byte[length];
            Buffer.BlockCopy( m_bytes, startIndex, bytes, 0, length );

            return bytes;
        }

        /// <summary>
        /// Returns the internal array without copying, so writing to it changes this ByteString;
        /// ByteWriter.WriteByteString uses it to avoid a copy.
        /// </summary>
        public byte[] GetBuffer() 
        {
            return this.m_bytes;
        }

        /// <summary>
        /// Decodes the whole buffer as UTF-8; ToStringWithEncoding does the same with an encoding
        /// the caller chooses.
        /// </summary>
        public override string ToString() 
        {
            return Encoding.UTF8.GetString( m_bytes, 0, m_bytes.Length );
        }

        public string ToStringWithEncoding( System.Text.Encoding encode )
        {
            return encode.GetString( m_bytes, 0, m_bytes.Length );
        }
    }

    /// <summary>
    /// Appends bytes to an in-memory stream; Reset lets one writer be reused for several outputs.
    /// </summary>
    internal class ByteWriter
    {
        private MemoryStream ms = null;
        public ByteWriter() 
        {
             ms = new MemoryStream();
        }

        public void WriteByteString( ByteString bytes )
        {
            // Writes exactly bytes.Length bytes from the ByteString's internal buffer.
            WriteBytes( bytes.GetBuffer(), 0, bytes.Length );
        }

        public void WriteBytes( byte[] bytes, int offset, int length )
        {
            ms.Write( bytes, offset, length );
        }

        public void WriteByte2( byte value )
        {
            ms.WriteByte( value );
        }

        public int Length
        { 
            get
            {
                return (int)ms.Length;
            }
        }

        /// <summary>
        /// MemoryStream.ToArray copies the written bytes and the ByteString constructor copies them
        /// again, so later writes or a Reset do not change the result.
        /// </summary>
        public ByteString ToByteString()
        {
             return new ByteString( ms.ToArray() );
        }

        public string ToText( System.Text.Encoding encode )
        {
            byte[] data = ms.ToArray();
            return encode.GetString( data, 0, data.Length );
        }

        /// <summary>
        /// Seeking to 0 and truncating empties the stream, so the next write starts at the
        /// beginning and Length reports 0.
        /// </summary>
        public void Reset()
        {
            ms.Seek(0, SeekOrigin.Begin);
            ms.SetLength(0);
        }
    }
}
