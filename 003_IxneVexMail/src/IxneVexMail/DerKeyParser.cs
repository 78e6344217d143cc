/*
 * Walks a DER-encoded RSA key and collects the content bytes of its INTEGER elements into
 * ParsedList, in stream order. Analysis reads each tag and length. SEQUENCE and OCTET STRING
 * headers are passed through, so their contents are read as one flat run, and a BIT STRING also
 * skips its unused-bits byte. Any other element is skipped whole. ReadLength decodes lengths with
 * BytesToInt32 from the stream field, which exists only while Analysis runs.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace IxneVexMail
{
    class DerKeyParser
    {
        Stream stream = null;
        /// <summary>
        /// Cleared at the start of each Analysis call, so results from an earlier call are lost.
        /// </summary>
        public List<byte[]> ParsedList = new List<byte[]>();
        public void Analysis(byte[] data, int nExpectedCount)
        {

            ParsedList.Clear();
            int n = 0;
            int lo = 0, allength = 0, asnagain = 0;
            byte[] bufffer;
            try
            {
                stream = new MemoryStream(data);
                //stop when count of blocks has reached the expected size
                while (asnagain < nExpectedCount && stream.Position < stream.Length)
                {
                    n = stream.ReadByte();
                    //get length
                    lo = ReadLength();
                    // Tag 48 (0x30) is SEQUENCE and 4 is OCTET STRING; their content is not
                    // skipped, so the next read lands on the first nested element.
                    if (n == 4 || n == 48)
                    {
                        //step into the content of the block
                        continue;
                    }
                    // Tag 3 is BIT STRING.
                    if (n == 3)
                    {
                        //skip unused bits byte
                        stream.Seek(1, SeekOrigin.Current);
                        continue;
                    }
                    // Tag 2 is INTEGER; its content is copied out.
                    if (n == 2)
                    {
                        bufffer = new byte[lo];
                        allength = lo;
                        // Reads lo bytes; ReadLength has already checked that this many remain.
                        stream.Read(bufffer, 0, bufffer.Length);
                        //remove leading zero of the integer
                        if ((allength) % 2 != 0 && bufffer[0] == 0)
                        {
                            // Only odd lengths with a leading zero are trimmed, e.g. a 257-byte
                            // modulus with a 0x00 sign byte becomes 256 bytes, while an
                            // even-length value keeps its zero. A one-byte INTEGER 0 becomes an
                            // empty array but is still added and counted.
                            allength--;
                            byte[] tempbufffer = bufffer;
                            bufffer = new byte[allength];
                            Buffer.BlockCopy(tempbufffer, 1, bufffer, 0, bufffer.Length);
                        }

                        //Add integer block to result set
                        ParsedList.Add(bufffer);
                        // Only integers are counted, so the loop ends once nExpectedCount of them
                        // are collected.
                        asnagain++;
                    }
                    else
                    {
                        //move seek position of lo
                        stream.Seek(lo, SeekOrigin.Current);
                    }
                }
            }
            finally
            {
                if (stream != null)
                {
                    // Runs even when ReadLength throws, so no stream stays open after an
                    // exception.
                    stream.Close();
                    stream = null;
                }
            }
        }
        /// <summary>
        /// Reads a DER length at the current position. A first byte without the high bit is the
        /// length itself; otherwise its low 7 bits give how many following bytes, at most 4, hold
        /// the length.
        /// </summary>
        int ReadLength()
        {
            int n = stream.ReadByte();
            if (n < 0)
            {
                throw new InvalidDataException("Unexpected end of key data.");
            }

            int length;
            if ((n & 0x80) == 0)
            {
                length = n;
            }
            else
            {
                int nbytes = n & 0x7f;
                if (nbytes > 4)
                {
                    throw new InvalidDataException("Invalid length in key data.");
                }
                byte[] bytes = new byte[4];
                // The bytes are read right-aligned into a 4-byte buffer, e.g. 0x82 0x01 0x01 fills
                // {0,0,1,1}, which gives 257 on a little-endian host.
                if (stream.Read(bytes, 4 - nbytes, nbytes) != nbytes)
                {
                    throw new InvalidDataException("Unexpected end of key data.");
                }
                length = BytesToInt32(bytes);
            }

            // A four-byte value of 2^31 or more turns negative and is rejected here, as is any
            // length running past the end of the data.
            if (length < 0 || length > stream.Length - stream.Position)
            {
                throw new InvalidDataException("Invalid length in key data.");
            }
            return length;
        }
        /// <summary>
        /// On little-endian hosts val[0] is taken as the most significant byte.
        /// </summary>
        int BytesToInt32(Byte[] val)
        {
            if (BitConverter.IsLittleEndian)
            {
                return (int)val[3] + ((int)val[2] << 8) + ((int)val[1] << 16) + ((int)val[0] << 24);
            }
            else
            {
                return (int)val[0] + ((int)val[1] << 8) + ((int)val[2] << 16) + ((int)val[3] << 24);
            }
        }
    }
}
