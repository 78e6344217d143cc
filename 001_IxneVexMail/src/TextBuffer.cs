/*
 * Wraps a StringBuilder as an editable character buffer with search, insert, remove, slice and
 * append operations. Byte variants treat each byte as the char with the same code through Convert,
 * so chars stored that way read back as the same bytes through ByteAt.
 */
using System;
using System.Text;
namespace IxneVexMail
{
    internal class TextBuffer
    {
        protected StringBuilder builder = new StringBuilder();

        public TextBuffer()
        {
        }

        /// <summary>
        /// Scans from the start and returns the first matching index, or -1 when the character is
        /// absent or the buffer is empty.
        /// </summary>
        public int IndexOfChar(char value)
        {
            int notFound = -1;
            int result;
            for (int length = builder.Length, i = 0; i < length; i++)
            {
                if (value == builder[i])
                {
                    result = i;
                    return result;
                }
            }
            result = notFound;
            return result;
        }

        public int IndexOfByte(byte value)
        {
            // Byte b is searched as the char with code b, so 0x41 finds 'A'.
            return IndexOfChar(Convert.ToChar(value));
        }

        /// <summary>
        /// Scans from the end and returns the last matching index, or -1.
        /// </summary>
        public int LastIndexOfChar(char value)
        {
            int notFound = -1;
            int result;
            for (int i = builder.Length - 1; i >= 0; i--)
            {
                char target = value;
                char current = builder[i];
                if (target == current)
                {
                    result = i;
                    return result;
                }
            }
            result = notFound;
            return result;
        }

        public int LastIndexOfByte(byte value)
        {
            return LastIndexOfChar(Convert.ToChar(value));
        }

        public int Length()
        {
            return builder.Length;
        }

        public void Clear()
        {
            builder.Remove(0, builder.Length);
        }

        public void Remove(int index, int count)
        {
            builder.Remove(index, count);
        }

        public void InsertString(int index, string value)
        {
            builder.Insert(index, value);
        }

        public void InsertChar(int index, char value)
        {
            builder.Insert(index, value);
        }

        public void InsertByte(int index, byte value)
        {
            builder.Insert(index, Convert.ToChar(value));
        }

        public void EnsureCapacity(int capacity)
        {
            builder.EnsureCapacity(capacity);
        }

        /// <summary>
        /// Returns a new buffer holding a copy of the range, so later edits to either buffer do not
        /// affect the other. Out-of-range arguments throw from StringBuilder.ToString.
        /// </summary>
        public TextBuffer Slice(int index, int count)
        {
            TextBuffer slice = new TextBuffer();
            slice.AppendString(Substring(index, count));
            return slice;
        }

        public TextBuffer SliceFrom(int index)
        {
            TextBuffer slice = new TextBuffer();
            slice.AppendString(SubstringFrom(index));
            return slice;
        }

        public string Substring(int index, int count)
        {
            return builder.ToString(index, count);
        }

        /// <summary>
        /// Takes everything from index to the end; an index equal to Length gives an empty string.
        /// </summary>
        public string SubstringFrom(int index)
        {
            return builder.ToString(index, builder.Length - index);
        }

        public void AppendString(string value)
        {
            builder.Append(value);
        }

        /// <summary>
        /// value.Substring throws when index and count fall outside value, before anything is
        /// appended.
        /// </summary>
        public void AppendSubstring(string value, int index, int count)
        {
            builder.Append(value.Substring(index, count));
        }

        public void AppendChar(char value)
        {
            builder.Append(value);
        }

        public void AppendByte(byte value)
        {
            builder.Append(Convert.ToChar(value));
        }

        public char CharAt(int index)
        {
            return builder[index];
        }

        /// <summary>
        /// Convert.ToByte throws OverflowException for characters above 255, so this only succeeds
        /// on characters in the byte range.
        /// </summary>
        public byte ByteAt(int index)
        {
            return Convert.ToByte(builder[index]);
        }

        public override string ToString()
        {
            return builder.ToString();
        }
    }
}
