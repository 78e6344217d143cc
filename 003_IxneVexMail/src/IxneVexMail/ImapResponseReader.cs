using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace IxneVexMail
{
    /// <summary>
    /// Reads one IMAP command's replies from the ProtocolReader. Untagged lines starting with '*'
    /// are collected, and a line ending in a {n} literal marker has its literal inlined as a quoted
    /// string. A line not starting with '*' is taken as the completion line for m_tag and checked
    /// for OK.
    /// </summary>
    internal class ImapResponseReader
    {
        private ProtocolReader m_protocol;

        private string m_tag = "";

        /// <summary>
        /// The tag followed by a space. The literal loop compares each next line against it so that
        /// a completion line ends the response it is building.
        /// </summary>
        private Buffer m_tagPrefix = (Buffer)"";

        public ImapResponseReader(ProtocolReader protocol, string tag)
        {
            m_protocol = protocol;
            m_tag = tag;
            m_tagPrefix = (Buffer)(m_tag + " ");
        }

        /// <summary>
        /// Collects untagged responses until ReadResponse reports the completion line. A NO or BAD
        /// completion throws from ProcessResponse instead of returning, so the caller gets either
        /// every untagged line or an exception.
        /// </summary>
        public Buffer[] ReadResponses()
        {
            List<Buffer> responses = new List<Buffer>();
            while (true)
            {
                Buffer line;

                if (ReadResponse(out line) == false)
                {
                    break;
                }

                responses.Add(line);
            }

            return responses.ToArray();
        }

        /// <summary>
        /// Returns true with one untagged response, ending in CRLF, in line. Returns false, with
        /// line null, once a non-'*' line has passed the OK check.
        /// </summary>
        public bool ReadResponse(out Buffer line)
        {
            line = null;

            BufferList buffer = new BufferList();

            Buffer rbuf = m_protocol.ReadLine(2048).ToBuffer();

            if (rbuf[0] != '*')
            {
                ProcessResponse(rbuf);
                return false;
            }

            // A line with no trailing '}' carries no literal, so it is a complete response by
            // itself.
            if (rbuf[rbuf.Count - 1] != '}')
            {
                buffer.Add(rbuf);
                buffer.Add((Buffer)"\r\n");
                line = buffer.ToArray();
                return true;
            }

            // Each line ending in '}' announces a literal that follows it. The response continues
            // on the next line, and the loop keeps joining pieces until a line is empty, ends
            // otherwise, or matches the tag prefix.
            while (true)
            {
                buffer.Add(ReadTopLiteralLine(rbuf));

                rbuf = m_protocol.ReadLine(2048).ToBuffer();

                if (rbuf.Count == 0 || rbuf[rbuf.Count - 1] != '}' ||
                    Buffer.Compare(rbuf, 0, m_tagPrefix, 0, m_tagPrefix.Count, true) == 0)
                {
                    break;
                }
            }

            buffer.Add(rbuf);

            buffer.Add((Buffer)"\r\n");
            line = buffer.ToArray();
            return true;
        }

        /// <summary>
        /// Turns a line ending in {n} into the text before '{', then a double quote (byte 34), the
        /// escaped n literal bytes, and a closing quote. For example, `* 1 FETCH (BODY[] {5}`
        /// followed by hello becomes `* 1 FETCH (BODY[] "hello"`.
        /// </summary>
        private Buffer ReadTopLiteralLine(Buffer buffer)
        {
            // The scan starts at Count - 2 because the last byte is the closing '}' already
            // checked by the caller.
            int i = buffer.Count - 2;
            while (i >= 0)
            {
                if (buffer[i] == '{')
                {
                    break;
                }

                i--;
            }

            Buffer tmpBuffer = buffer.SubBuffer(i, buffer.Count - i);

            if (tmpBuffer[0] != '{' || tmpBuffer[tmpBuffer.Count - 1] != '}')
            {
                throw new MailServerException("BAD", buffer.ToString());
            }

            // The digits between the braces give the literal's byte count. Int32.Parse throws
            // FormatException if they are not a number.
            int nLiteralLen = Int32.Parse(tmpBuffer.SubBuffer(1, tmpBuffer.Count-2).ToString());

            BufferList rs = new BufferList();
            rs.Add(buffer.SubBuffer(0, i));
            rs.AddByte(34);

            // A {0} literal reads nothing from the stream and yields an empty quoted string "".
            if (nLiteralLen > 0)
            {
                byte[] literalText = new byte[nLiteralLen];

                m_protocol.Flush();
                m_protocol.Read(literalText, 0, literalText.Length);

                Buffer literalBuffer = ParseLiteralText(literalText, 0, literalText.Length);

                rs.Add(literalBuffer.ToArray());
                literalText = null;
                literalBuffer = null;
            }

            rs.Add((Buffer)"\"");

            return rs.ToArray();
        }

        /// <summary>
        /// Prefixes each double quote (34) and backslash (92) with a backslash so the literal stays
        /// one quoted string. For example, a"b\c becomes a\"b\\c. The end argument is exclusive.
        /// </summary>
        private Buffer ParseLiteralText(byte[] literalText, int start, int end)
        {
            BufferList temp = new BufferList();

            for (int i = start; i < end; i++)
            {
                byte c = literalText[i];

                switch (c)
                {
                    case 34:
                    case 92:
                        temp.AddByte(92);
                        break;
                }

                temp.AddByte(c);
            }

            return temp.ToArray();
        }

        /// <summary>
        /// Requires the first token to be a string equal to tag and the second to be OK, both
        /// compared ignoring case. A tag mismatch throws with "BAD". A non-OK status throws with
        /// the status text, such as NO, as the first argument.
        /// </summary>
        public static void CheckTagedOKResponse(Buffer line, string tag)
        {
            ImapResponseParser reader = new ImapResponseParser(line);

            ImapResponse res = reader.NextReponse();

            if (res.Type != ImapResponseType.String || String.Compare((string)res.Text, tag, true) != 0)
            {
                throw new MailServerException("BAD", line.ToString());
            }

            res = reader.NextReponse();

            if (res.Type != ImapResponseType.String || String.Compare((string)res.Text, "OK", true) != 0)
            {
                throw new MailServerException((string)res.Text, line.ToString());
            }
        }

        private void ProcessResponse(Buffer line)
        {
            CheckTagedOKResponse(line, m_tag);
        }

		/// <summary>
		/// Async counterpart of ReadResponses. Item1 of each result plays the role of
		/// ReadResponse's bool return, and Item2 is the response line.
		/// </summary>
		public async Task<Buffer[]> ReadResponsesAsync()
		{
			List<Buffer> responses = new List<Buffer>();
			while (true)
			{
                Tuple<bool, Buffer> res = await ReadResponseAsync();

				if (!res.Item1)
				{
					break;
				}

				responses.Add(res.Item2);
			}

			return responses.ToArray();
		}

		/// <summary>
		/// Follows the same steps as ReadResponse and returns the flag and line as a tuple, since
		/// async methods cannot have out parameters.
		/// </summary>
		public async Task<Tuple<bool, Buffer>> ReadResponseAsync()
		{
            Buffer line = null;
            BufferList buffer = new BufferList();

            Buffer rbuf = m_protocol.ReadLine(2048).ToBuffer();

            if (rbuf[0] != '*')
            {
                ProcessResponse(rbuf);
                return Tuple.Create(false, line);
            }

            if (rbuf[rbuf.Count - 1] != '}')
            {
                buffer.Add(rbuf);
                buffer.Add((Buffer)"\r\n");
                line = buffer.ToArray();
                return Tuple.Create(true, line);
            }

            while (true)
            {
                buffer.Add(await ReadTopLiteralLineAsync(rbuf));

                rbuf = (await m_protocol.ReadLineAsync(2048)).ToBuffer();

                if (rbuf.Count == 0 || rbuf[rbuf.Count - 1] != '}' ||
                    Buffer.Compare(rbuf, 0, m_tagPrefix, 0, m_tagPrefix.Count, true) == 0)
                {
                    break;
                }
            }

            buffer.Add(rbuf);

            buffer.Add((Buffer)"\r\n");
            line = buffer.ToArray();
            return Tuple.Create(true, line);
        }

        /// <summary>
        /// Same parsing as ReadTopLiteralLine. The only difference is that the literal bytes are
        /// read with ReadAsync.
        /// </summary>
        private async Task<Buffer> ReadTopLiteralLineAsync(Buffer buffer)
        {
            int i = buffer.Count - 2;
            while (i >= 0)
            {
                if (buffer[i] == '{')
                {
                    break;
                }

                i--;
            }

            Buffer tmpBuffer = buffer.SubBuffer(i, buffer.Count - i);

            if (tmpBuffer[0] != '{' || tmpBuffer[tmpBuffer.Count - 1] != '}')
            {
                throw new MailServerException("BAD", buffer.ToString());
            }

            int nLiteralLen = Int32.Parse(tmpBuffer.SubBuffer(1, tmpBuffer.Count - 2).ToString());

            BufferList rs = new BufferList();
            rs.Add(buffer.SubBuffer(0, i));
            rs.AddByte(34);

            if (nLiteralLen > 0)
            {
                byte[] literalText = new byte[nLiteralLen];

                m_protocol.Flush();
                await m_protocol.ReadAsync(literalText, 0, literalText.Length);

                Buffer literalBuffer = ParseLiteralText(literalText, 0, literalText.Length);

                rs.Add(literalBuffer.ToArray());
                literalText = null;
                literalBuffer = null;
            }

            rs.Add((Buffer)"\"");

            return rs.ToArray();
        }
    }
}
