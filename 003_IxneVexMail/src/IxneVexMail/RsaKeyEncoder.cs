/*
 * Builds DER encodings of an RSA key in four forms: PKCS#1 private and public key, X.509
 * SubjectPublicKeyInfo and PKCS#8 PrivateKeyInfo. Each public method builds its structure from
 * smaller pieces that are already encoded. Every piece goes through EncodeTagged, which puts a tag
 * and a DER length header in front of finished content, so nested structures are built from the
 * inside out. Key integers get a leading zero byte when their top bit is set. The wrapping forms
 * reuse the PKCS#1 encodings and the shared AlgorithmIdentifier. The only state is the three
 * constant byte arrays set by the static constructor.
 */
using System;
using System.Collections.Generic;

namespace IxneVexMail
{
    internal class RsaKeyEncoder
    {
        // INTEGER 0
        public static readonly byte[] VersionZero;
        // OBJECT IDENTIFIER 1.2.840.113549.1.1.1 (rsaEncryption)
        public static readonly byte[] RsaEncryptionOid;
        // NULL
        public static readonly byte[] NullParameters;

        /// <summary>
        /// Fills the constant prefixes once, before any encoding method reads them; the encoders
        /// copy these arrays into their output and do not change them.
        /// </summary>
        static RsaKeyEncoder()
        {
            VersionZero = new byte[] { 2, 1, 0 };
            RsaEncryptionOid = new byte[] { 6, 9, 42, 134, 72, 134, 247, 13, 1, 1, 1 };
            NullParameters = new byte[] { 5, 0 };
        }

        public RsaKeyEncoder()
        {
        }

        // PKCS#1 RSAPrivateKey
        public static byte[] EncodePkcs1PrivateKey(RsaKey key)
        {
            return EncodeRsaPrivateKey(key);
        }

        // PKCS#1 RSAPublicKey
        public static byte[] EncodePkcs1PublicKey(RsaKey key)
        {
            return EncodeRsaPublicKey(key);
        }

        // X.509 SubjectPublicKeyInfo
        public static byte[] EncodeSubjectPublicKeyInfo(RsaKey key)
        {
            byte[] algorithm = EncodeAlgorithmIdentifier();
            byte[] publicKey = EncodeRsaPublicKey(key);

            // BIT STRING content starts with the number of unused bits
            byte[] bits = new byte[publicKey.Length + 1];
            bits[0] = 0;
            Buffer.BlockCopy(publicKey, 0, bits, 1, publicKey.Length);
            byte[] bitString = EncodeTagged(Asn1Tag.BitString, bits);

            // SubjectPublicKeyInfo is read as the AlgorithmIdentifier followed by the BIT STRING,
            // so the copy order here must stay as it is.
            byte[] content = new byte[algorithm.Length + bitString.Length];
            int offset = 0;
            Buffer.BlockCopy(algorithm, 0, content, offset, algorithm.Length);
            offset += algorithm.Length;
            Buffer.BlockCopy(bitString, 0, content, offset, bitString.Length);

            return EncodeTagged(Asn1Tag.Sequence, content);
        }

        // PKCS#8 PrivateKeyInfo
        public static byte[] EncodePrivateKeyInfo(RsaKey key)
        {
            byte[] algorithm = EncodeAlgorithmIdentifier();
            byte[] privateKey = EncodeRsaPrivateKey(key);
            // The whole PKCS#1 private key SEQUENCE becomes the content of an OCTET STRING, so a
            // reader can unwrap it and parse it on its own.
            byte[] octetString = EncodeTagged(Asn1Tag.OctetString, privateKey);

            // PrivateKeyInfo content is version 0, then the algorithm, then the wrapped key,
            // copied back to back at a running offset.
            byte[] content = new byte[VersionZero.Length + algorithm.Length + octetString.Length];
            int offset = 0;
            Buffer.BlockCopy(VersionZero, 0, content, offset, VersionZero.Length);
            offset += VersionZero.Length;
            Buffer.BlockCopy(algorithm, 0, content, offset, algorithm.Length);
            offset += algorithm.Length;
            Buffer.BlockCopy(octetString, 0, content, offset, octetString.Length);

            return EncodeTagged(Asn1Tag.Sequence, content);
        }

        // AlgorithmIdentifier { rsaEncryption, NULL }
        private static byte[] EncodeAlgorithmIdentifier()
        {
            byte[] content = new byte[RsaEncryptionOid.Length + NullParameters.Length];
            int offset = 0;
            Buffer.BlockCopy(RsaEncryptionOid, 0, content, offset, RsaEncryptionOid.Length);
            offset += RsaEncryptionOid.Length;
            Buffer.BlockCopy(NullParameters, 0, content, offset, NullParameters.Length);
            return EncodeTagged(Asn1Tag.Sequence, content);
        }

        private static byte[] EncodeRsaPublicKey(RsaKey key)
        {
            // RSAPublicKey is read by position, so the modulus must come before the public
            // exponent.
            byte[] modulus = EncodeInteger(Asn1Tag.Integer, key.Modulus, true);
            byte[] exponent = EncodeInteger(Asn1Tag.Integer, key.Exponent, true);

            byte[] content = new byte[modulus.Length + exponent.Length];
            int offset = 0;
            Buffer.BlockCopy(modulus, 0, content, 0, modulus.Length);
            offset += modulus.Length;
            Buffer.BlockCopy(exponent, 0, content, offset, exponent.Length);

            return EncodeTagged(Asn1Tag.Sequence, content);
        }

        private static byte[] EncodeRsaPrivateKey(RsaKey key)
        {
            List<byte[]> parts = new List<byte[]>();
            // A reader maps RSAPrivateKey fields by position, so this order is fixed: version,
            // modulus, public exponent, private exponent, the two primes, the two CRT exponents,
            // then the coefficient.
            parts.Add(VersionZero);
            parts.Add(EncodeInteger(Asn1Tag.Integer, key.Modulus, true));
            parts.Add(EncodeInteger(Asn1Tag.Integer, key.Exponent, true));
            parts.Add(EncodeInteger(Asn1Tag.Integer, key.D, true));
            parts.Add(EncodeInteger(Asn1Tag.Integer, key.P, true));
            parts.Add(EncodeInteger(Asn1Tag.Integer, key.Q, true));
            parts.Add(EncodeInteger(Asn1Tag.Integer, key.DP, true));
            parts.Add(EncodeInteger(Asn1Tag.Integer, key.DQ, true));
            parts.Add(EncodeInteger(Asn1Tag.Integer, key.InverseQ, true));

            // The first pass sums the part lengths so the content array is allocated once, and the
            // second pass copies each part at its running offset.
            int total = 0;
            for (int i = 0; i < parts.Count; i++)
            {
                total += parts[i].Length;
            }

            byte[] content = new byte[total];
            int offset = 0;
            for (int i = 0; i < parts.Count; i++)
            {
                byte[] part = parts[i];
                Buffer.BlockCopy(part, 0, content, offset, part.Length);
                offset += part.Length;
            }

            return EncodeTagged(Asn1Tag.Sequence, content);
        }

        // Tag and DER length
        private static byte[] EncodeHeader(Asn1Tag tag, int length)
        {
            // In short form the length fits in one byte, so a length of 5 gives just the tag
            // followed by 0x05.
            if (length < 128)
            {
                return new byte[] { (byte)tag, (byte)length };
            }

            // In long form, the first length byte is 0x80 plus the count of length bytes that
            // follow. 132 is 0x84, so 132 - start equals 0x80 + (4 - start). For example, 300 is
            // 0x012C, which fills the buffer as 00 00 01 2C with start 2. That gives a 4-byte
            // header: tag, 0x82, 0x01, 0x2C.
            byte[] lengthBytes = new byte[4];
            int start = ToBigEndian(length, lengthBytes);

            byte[] header = new byte[6 - start];
            int pos = 0;
            header[pos++] = (byte)tag;
            header[pos++] = (byte)(132 - start);
            for (int i = start; i < lengthBytes.Length; i++)
            {
                header[pos++] = lengthBytes[i];
            }
            return header;
        }

        // Prepends a zero byte so that an unsigned value is not read as negative
        private static byte[] EncodeInteger(Asn1Tag tag, byte[] value, bool unsigned)
        {
            // The first byte is treated as the most significant. For example, {0x80, 0x01} becomes
            // {0x00, 0x80, 0x01}, an INTEGER of length 3. Empty values and values whose top bit is
            // clear pass through unchanged, and leading zeros are never removed.
            if (unsigned && value.Length != 0 && value[0] >= 128)
            {
                byte[] padded = new byte[value.Length + 1];
                padded[0] = 0;
                Buffer.BlockCopy(value, 0, padded, 1, value.Length);
                return EncodeTagged(tag, padded);
            }
            return EncodeTagged(tag, value);
        }

        private static byte[] EncodeTagged(Asn1Tag tag, byte[] content)
        {
            // The header depends on the content length, so the content must be complete before it
            // is wrapped.
            byte[] header = EncodeHeader(tag, content.Length);
            byte[] result = new byte[header.Length + content.Length];
            Buffer.BlockCopy(header, 0, result, 0, header.Length);
            Buffer.BlockCopy(content, 0, result, header.Length, content.Length);
            return result;
        }

        // Writes the value into four bytes and returns the index of the first non-zero byte
        private static int ToBigEndian(int value, byte[] buffer)
        {
            if (BitConverter.IsLittleEndian)
            {
                // Masks and shifts work on the numeric value, so buffer[0] receives the most
                // significant byte and buffer[3] the least significant.
                buffer[3] = (byte)(value & 0xFF);
                buffer[2] = (byte)((value & 0xFF00) >> 8);
                buffer[1] = (byte)((value & 0xFF0000) >> 16);
                buffer[0] = (byte)((value & 0xFF000000L) >> 24);
            }
            else
            {
                buffer[3] = (byte)(value & 0xFF);
                buffer[2] = (byte)((value & 0xFF00) >> 8);
                buffer[1] = (byte)((value & 0xFF0000) >> 16);
                buffer[0] = (byte)((value & 0xFF000000L) >> 24);
            }

            // Leading zero bytes are skipped so the long-form length uses as few bytes as
            // possible. EncodeHeader calls this only with lengths of 128 or more, so some byte is
            // non-zero and the final return of 0 is not reached from there.
            for (int i = 0; i < 4; i++)
            {
                if (buffer[i] != 0)
                {
                    return i;
                }
            }
            return 0;
        }
    }
}
