/*
 * Wraps a character array for text read from or sent to a server, and pairs a zwvtxldr tag with an
 * untyped value. zwvtxlci can be built implicitly from a string, joined with +, indexed without
 * going past its end, and turned back into a string. zwvtxldp reads zwvtxlds values from response
 * parsing: it compares ztmkelqv with zwvtxldr.zngxyqol and casts ztmkelqw to String.
 */
using System;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using System.Net.Security;
using System.Security.Authentication;
using System.Security.Principal;


namespace IxneVexMail
{
    internal class zwvtxlci
    {
        /// <summary>
        /// The constructor always overwrites the 8192 default with the array length, so the
        /// indexer's bound matches the wrapped buffer.
        /// </summary>
        int m_capacity = 8192;
        char[] m_buffer = null;
        public char this[int iIndex]
        {
            get 
            {
                // Reading at or past the end returns '\0' rather than throwing, so callers can
                // probe a position without checking the length first.
                if (iIndex < m_capacity)
                    return m_buffer[iIndex];
                else
                    return '\0';
            }
        }

        public zwvtxlci(char[] buffer)
        {
            m_buffer = buffer;
            m_capacity = buffer.Length;
        }

        public static implicit operator zwvtxlci(string strBuffer)
        {
            return new zwvtxlci(strBuffer.ToCharArray());
        }

        /// <summary>
        /// Builds a new array of both lengths and copies each buffer in order; for example, "ab" +
        /// "cd" yields a four-char "abcd". Neither operand is modified.
        /// </summary>
        public static zwvtxlci operator +(zwvtxlci v1, zwvtxlci v2)
        {
            char[] newbuffer = new char[v1.m_capacity + v2.m_capacity];
            Array.Copy(v1.m_buffer, 0, newbuffer, 0, v1.m_capacity);
            Array.Copy(v2.m_buffer, 0, newbuffer, v1.m_capacity, v2.m_capacity);
            return new zwvtxlci(newbuffer);
        }

        public override string ToString()
        {
            return new String(m_buffer);
        }
    }

    internal class zwvtxlds
    {
        /// <summary>
        /// zwvtxldp compares this tag with zwvtxldr.zngxyqol before casting ztmkelqw to String.
        /// </summary>
        public zwvtxldr ztmkelqv;
        public object ztmkelqw;

        public zwvtxlds(zwvtxldr type, object value)
        {
            this.ztmkelqv = type;
            this.ztmkelqw = value;
        }
    }
}
