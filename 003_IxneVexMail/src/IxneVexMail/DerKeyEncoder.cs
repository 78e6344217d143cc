/*
 * Builds DER byte encodings of an RSA key in four layouts: a PKCS#1 private key, a PKCS#1 public
 * key, an X.509 public key info and a PKCS#8 private key info. Each public method works bottom up.
 * It encodes the integers and nested pieces first, concatenates their bytes into one buffer, and
 * has CreateBasicASNChain wrap that buffer in a tag-and-length header. The header overloads use
 * the short length form below 128 and the long form otherwise, with GetLengthBytes supplying the
 * length bytes. No state is kept between calls, and the static arrays are fixed fragments shared
 * by every call.
 */
using System;
using System.Collections.Generic;

namespace IxneVexMail
{
    class DerKeyEncoder
    {
        /// <summary>
        /// Complete encoded INTEGER 0 (tag, length 1, value 0), copied as-is as the version field
        /// of both the PKCS#1 and PKCS#8 private key layouts.
        /// </summary>
        public static readonly byte[] DER_VERSION_ZERO = { 0x2, 0x1, 0x0 };
        public static readonly byte[] DER_OID_RSA_ENCRYPTION = { 0x6, 0x9, 0x2A, 0x86, 0x48, 0x86, 0xF7, 0xD, 0x1, 0x1, 0x1 };
        /// <summary>
        /// Encoded NULL of zero length, placed after the OID as the algorithm parameter.
        /// </summary>
        public static readonly byte[] DER_PARAMETER_NULL = { 0x5, 0x0 };

        /// <summary>
        /// Creates the ASN.1 chain of a RSA private key
        /// </summary>
        public static byte[] CreatePkcs1PrivateKey(RsaKeyParameters refoBlock)
        {
            return CreateRsaPrivateKeyChain(refoBlock);
        }

        /// <summary>
        /// Creates the ASN.1 chain of a RSA public key
        /// </summary>
        public static byte[] CreatePkcs1PublicKey(RsaKeyParameters refoBlock)
        {
            return CreateRsaPublicKeyChain(refoBlock);
        }

        /// <summary>
        /// Creates the ASN.1 chain of a public key info (algorithm and public key in a bit string)
        /// </summary>
        public static byte[] CreateX509PublicKey(RsaKeyParameters refoBlock)
        {
            // Result layout: SEQUENCE { algorithm SEQUENCE, BIT STRING { 0x00, PKCS#1 public key
            // SEQUENCE } }.
            byte[] DER_ALGM_RSA = CreateAlgorithmChain();
            byte[] DER_PUBLIC_KEY = CreateRsaPublicKeyChain(refoBlock);
            //bit string content starts with the unused bits count
            byte[] DER_BIT_CONTENT = new byte[DER_PUBLIC_KEY.Length + 1];
            // Zero unused bits, because the payload is a whole number of bytes.
            DER_BIT_CONTENT[0] = 0;
            Buffer.BlockCopy(DER_PUBLIC_KEY, 0, DER_BIT_CONTENT, 1, DER_PUBLIC_KEY.Length);
            byte[] DER_BIT_STRING = CreateBasicASNChain(DerTag.BitString, DER_BIT_CONTENT);
            //now concatinate everything
            byte[] DER_FINAL_CHAIN = new byte[DER_ALGM_RSA.Length + DER_BIT_STRING.Length];
            int pos = 0;
            Buffer.BlockCopy(DER_ALGM_RSA, 0, DER_FINAL_CHAIN, pos, DER_ALGM_RSA.Length);
            pos += DER_ALGM_RSA.Length;
            Buffer.BlockCopy(DER_BIT_STRING, 0, DER_FINAL_CHAIN, pos, DER_BIT_STRING.Length);
            // Without this outer wrap the algorithm and bit string would be two bare sibling
            // elements instead of one structure.
            return CreateBasicASNChain(DerTag.Sequence, DER_FINAL_CHAIN);
        }

        /// <summary>
        /// Creates the ASN.1 chain of a private key info (version, algorithm and private key in an octet string)
        /// </summary>
        public static byte[] CreatePkcs8PrivateKey(RsaKeyParameters refoBlock)
        {
            // Result layout: SEQUENCE { INTEGER 0, algorithm SEQUENCE, OCTET STRING { PKCS#1
            // private key SEQUENCE } }.
            byte[] DER_ALGM_RSA = CreateAlgorithmChain();
            byte[] DER_PRIVATE_KEY = CreateRsaPrivateKeyChain(refoBlock);
            byte[] DER_OCTET_STRING = CreateBasicASNChain(DerTag.OctetString, DER_PRIVATE_KEY);
            //now concatinate everything
            byte[] DER_FINAL_CHAIN = new byte[DER_VERSION_ZERO.Length + DER_ALGM_RSA.Length + DER_OCTET_STRING.Length];
            int pos = 0;
            Buffer.BlockCopy(DER_VERSION_ZERO, 0, DER_FINAL_CHAIN, pos, DER_VERSION_ZERO.Length);
            pos += DER_VERSION_ZERO.Length;
            Buffer.BlockCopy(DER_ALGM_RSA, 0, DER_FINAL_CHAIN, pos, DER_ALGM_RSA.Length);
            pos += DER_ALGM_RSA.Length;
            Buffer.BlockCopy(DER_OCTET_STRING, 0, DER_FINAL_CHAIN, pos, DER_OCTET_STRING.Length);
            return CreateBasicASNChain(DerTag.Sequence, DER_FINAL_CHAIN);
        }

        static byte[] CreateAlgorithmChain()
        {
            //1.2.840.113549.1.1.1 (RSA algm) with null parameter
            byte[] DER_SEQUENCE_CHAIN = new byte[DER_OID_RSA_ENCRYPTION.Length + DER_PARAMETER_NULL.Length];
            int pos = 0;
            Buffer.BlockCopy(DER_OID_RSA_ENCRYPTION, 0, DER_SEQUENCE_CHAIN, pos, DER_OID_RSA_ENCRYPTION.Length);
            pos += DER_OID_RSA_ENCRYPTION.Length;
            Buffer.BlockCopy(DER_PARAMETER_NULL, 0, DER_SEQUENCE_CHAIN, pos, DER_PARAMETER_NULL.Length);
            return CreateBasicASNChain(DerTag.Sequence, DER_SEQUENCE_CHAIN);
        }

        static byte[] CreateRsaPublicKeyChain(RsaKeyParameters refoBlock)
        {
            // Modulus first, then exponent; the unsigned flag keeps each from reading as a
            // negative INTEGER.
            byte[] DER_MODULUS = CreateBasicASNChain(DerTag.Integer, refoBlock.Modulus, true);
            byte[] DER_EXPONENT = CreateBasicASNChain(DerTag.Integer, refoBlock.Exponent, true);
            byte[] DER_SEQUENCE_CHAIN = new byte[DER_MODULUS.Length + DER_EXPONENT.Length];
            int pos = 0;
            Buffer.BlockCopy(DER_MODULUS, 0, DER_SEQUENCE_CHAIN, 0, DER_MODULUS.Length);
            pos += DER_MODULUS.Length;
            Buffer.BlockCopy(DER_EXPONENT, 0, DER_SEQUENCE_CHAIN, pos, DER_EXPONENT.Length);
            return CreateBasicASNChain(DerTag.Sequence, DER_SEQUENCE_CHAIN);
        }

        static byte[] CreateRsaPrivateKeyChain(RsaKeyParameters refoBlock)
        {
            // DER readers take these fields by position, so the order of the adds is part of the
            // format.
            List<byte[]> blocks = new List<byte[]>();
            blocks.Add(DER_VERSION_ZERO);
            blocks.Add(CreateBasicASNChain(DerTag.Integer, refoBlock.Modulus, true));
            blocks.Add(CreateBasicASNChain(DerTag.Integer, refoBlock.Exponent, true));
            blocks.Add(CreateBasicASNChain(DerTag.Integer, refoBlock.D, true));
            blocks.Add(CreateBasicASNChain(DerTag.Integer, refoBlock.P, true));
            blocks.Add(CreateBasicASNChain(DerTag.Integer, refoBlock.Q, true));
            blocks.Add(CreateBasicASNChain(DerTag.Integer, refoBlock.DP, true));
            blocks.Add(CreateBasicASNChain(DerTag.Integer, refoBlock.DQ, true));
            blocks.Add(CreateBasicASNChain(DerTag.Integer, refoBlock.InverseQ, true));

            // Two passes: sum the encoded lengths first so the buffer is allocated at its exact
            // size, then copy each block at a running offset.
            int total = 0;
            for (int i = 0; i < blocks.Count; i++)
            {
                total += blocks[i].Length;
            }
            byte[] DER_SEQUENCE_CHAIN = new byte[total];
            int pos = 0;
            for (int i = 0; i < blocks.Count; i++)
            {
                byte[] block = blocks[i];
                Buffer.BlockCopy(block, 0, DER_SEQUENCE_CHAIN, pos, block.Length);
                pos += block.Length;
            }
            return CreateBasicASNChain(DerTag.Sequence, DER_SEQUENCE_CHAIN);
        }

        /// <summary>
        /// DER integers are two's complement, so content whose first byte has its high bit set
        /// would read as negative, and a 0x00 is prepended. Example: a 256-byte modulus starting
        /// 0xC3 becomes 257 content bytes with header tag, 0x82, 0x01, 0x01. An empty array gets no
        /// padding and is encoded as zero-length content.
        /// </summary>
        static byte[] CreateBasicASNChain(DerTag refBlock, byte[] refData, bool isUnsigned)
        {
            if (isUnsigned)
            {
                if ((refData.Length != 0) && (refData[0] >= 0x80))
                {
                    byte[] tempArray = new byte[refData.Length + 1];
                    tempArray[0] = 0;
                    Buffer.BlockCopy(refData, 0, tempArray, 1, refData.Length);
                    return CreateBasicASNChain(refBlock, tempArray);
                }
            }
            return CreateBasicASNChain(refBlock, refData);
        }
        /// <summary>
        /// Prepends the tag and length header to a copy of refData, so the result does not share
        /// the caller's array.
        /// </summary>
        static byte[] CreateBasicASNChain(DerTag refBlock, byte[] refData)
        {
            byte[] toRt = CreateBasicASNChain(refBlock, refData.Length);
            byte[] toSeq = new byte[toRt.Length + refData.Length];
            Buffer.BlockCopy(toRt, 0, toSeq, 0, toRt.Length);
            Buffer.BlockCopy(refData, 0, toSeq, toRt.Length, refData.Length);
            return toSeq;
        }

        static byte[] CreateBasicASNChain(DerTag refBlock, int nLength)
        {
            byte[] DER_SEQ_CHAIN;

            // Short form: a single length byte holds the value, e.g. 5 gives {tag, 0x05}.
            if (nLength < 128)
            {

                return new byte[] { (byte)refBlock, (byte)nLength };
            }

            // Long form: 0x80 plus the count of length bytes, then those bytes. Example 300 on a
            // little-endian host: lenBytes is {0x00,0x00,0x01,0x2C} and the first non-zero index
            // is 2. The array size is 6 - 2 = 4, so the result is {tag, 0x82, 0x01, 0x2C}.
            byte[] lenBytes = new byte[4];

            int lastNZIdx = GetLengthBytes(nLength, lenBytes);
            // Size is one tag byte, one count byte, and 4 - lastNZIdx length bytes.
            DER_SEQ_CHAIN = new byte[6 - lastNZIdx];
            int dst = 0;
            DER_SEQ_CHAIN[dst++] = (byte)refBlock;
            DER_SEQ_CHAIN[dst++] = (byte)(0x80 + (4 - lastNZIdx));
            for (int i = lastNZIdx; i < lenBytes.Length; i++)
            {
                DER_SEQ_CHAIN[dst++] = lenBytes[i];
            }
            return DER_SEQ_CHAIN;
        }

        /// <summary>
        /// Writes the four bytes of dataLength into lenBytes and returns the index of the first
        /// non-zero one, where the significant length bytes start. On little-endian hosts the most
        /// significant byte goes to index 0.
        /// </summary>
        static int GetLengthBytes(int dataLength, byte[] lenBytes)
        {
            if (BitConverter.IsLittleEndian)
            {
                lenBytes[3] = (byte)(dataLength & 0xFF);
                lenBytes[2] = (byte)((dataLength & 0xFF00) >> 8);
                lenBytes[1] = (byte)((dataLength & 0xFF0000) >> 16);
                lenBytes[0] = (byte)((dataLength & 0xFF000000) >> 24);
            }
            else
            {
                lenBytes[0] = (byte)(dataLength & 0xFF);
                lenBytes[1] = (byte)((dataLength & 0xFF00) >> 8);
                lenBytes[2] = (byte)((dataLength & 0xFF0000) >> 16);
                lenBytes[3] = (byte)((dataLength & 0xFF000000) >> 24);
            }
            for (int i = 0; i < 4; ++i)
            {
                if (lenBytes[i] != 0)
                {
                    return i;
                }
            }
            // Reached only when dataLength is zero, which the caller never passes because it
            // handles lengths below 128 itself.
            return 0;
        }
    }
}
