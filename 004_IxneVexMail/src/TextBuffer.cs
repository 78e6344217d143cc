/*
 * Wraps a StringBuilder so its contents can be handled either as chars or as single bytes. Each
 * byte maps to the char with the same code from 0 to 255, and back again. Searches, inserts,
 * removals and slices all act on the one shared builder, while sub-buffers are built as separate
 * copies.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace IxneVexMail
{
    class TextBuffer
    {
        /// <summary>
        /// Protected so derived buffers share this storage; every member reads or edits this
        /// builder in place.
        /// </summary>
        protected StringBuilder buffer = new StringBuilder();
        public TextBuffer()
        {
        }
        /// <summary>
        /// Scans from the start and returns the first matching position, or -1 when the char is
        /// absent or the buffer is empty.
        /// </summary>
        public int IndexOfChar(char value)
        {
            int result = -1;
            int length = buffer.Length;
            for (int i = 0; i < length; i++)
            {
                if (value == buffer[i])
                {
                    result = i;
                    break;
                }
            }
            return result;
        }
        /// <summary>
        /// Convert.ToChar maps the byte to the char of equal code, so searching for byte 0x41 finds
        /// 'A'.
        /// </summary>
        public int IndexOfByte(byte value)
        {
            return IndexOfChar(Convert.ToChar(value));
        }
        /// <summary>
        /// Scans backwards from the end, so the last match wins; returns -1 when there is none.
        /// </summary>
        public int LastIndexOfChar(char value)
        {
            int result = -1;
            for (int i = buffer.Length - 1; i >= 0; i--)
            {
                if (value == buffer[i])
                {
                    result = i;
                    break;
                }
            }
            return result;
        }
        public int LastIndexOfByte(byte value)
        {
            return LastIndexOfChar(Convert.ToChar(value));
        }
        public int GetLength()
        {
            return buffer.Length;
        }
        public void Clear()
        {
            buffer.Remove(0, buffer.Length);
        }
        public void RemoveRange(int index, int count)
        {
            buffer.Remove(index, count);
        }
        public void InsertString(int index, string value)
        {
            buffer.Insert(index, value);
        }
        public void InsertChar(int index, char value)
        {
            buffer.Insert(index, value);
        }
        public void InsertByte(int index, byte value)
        {
            buffer.Insert(index, Convert.ToChar(value));
        }
        public void EnsureCapacity(int capacity)
        {
            buffer.EnsureCapacity(capacity);
        }
        /// <summary>
        /// Copies the range into a new buffer, so later edits to either buffer do not reach the
        /// other.
        /// </summary>
        public TextBuffer GetSubBuffer(int index, int count)
        {
            TextBuffer result = new TextBuffer();
            result.AppendString(GetStringRange(index, count));
            return result;
        }
        public TextBuffer GetTailBuffer(int index)
        {
            TextBuffer result = new TextBuffer();
            result.AppendString(GetStringFrom(index));
            return result;
        }
        public string GetStringRange(int index, int count)
        {
            return buffer.ToString(index, count);
        }
        /// <summary>
        /// Takes everything from index to the end; an index equal to the length gives an empty
        /// string.
        /// </summary>
        public string GetStringFrom(int index)
        {
            return buffer.ToString(index, buffer.Length - index);
        }
        public void AppendString(string value)
        {
            buffer.Append(value);
        }
        public void AppendSubstring(string value, int index, int count)
        {
            buffer.Append(value.Substring(index, count));
        }
        public void AppendChar(char value)
        {
            buffer.Append(value);
        }
        public void AppendByte(byte value)
        {
            buffer.Append(Convert.ToChar(value));
        }
        public char GetCharAt(int index)
        {
            return buffer[index];
        }
        /// <summary>
        /// Convert.ToByte throws OverflowException for chars above 255, so this only suits chars in
        /// the single-byte range, such as those added through the byte methods.
        /// </summary>
        public byte GetByteAt(int index)
        {
            return Convert.ToByte(buffer[index]);
        }
        public override string ToString()
        {
            return buffer.ToString();
        }
    }
}
