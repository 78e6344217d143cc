/*
 * Computes MD5 digests and HMAC-MD5 values with its own MD5 core instead of calling
 * System.Security.Cryptography. The public methods encode strings as UTF-8, treating null as
 * empty, and pass the bytes to _hash. _hash pads the input with _pad and then runs 64 mixing steps
 * over each 64-byte block, driven by the T and S tables. CalculateHMAC_MD5 calls _hash twice,
 * first for the inner hash and then for the outer one, and the string and hex variants turn the
 * 16-byte result into 32 lowercase hex characters. All members are static and the tables are
 * read-only, so calls share no changing state.
 */
namespace BP2_IxneVexMail
{
    using System;
    using System.Text;
    using System.Security.Cryptography;
    
    /// <summary>
    /// Support CRAM-MD5 login
    /// </summary>
    internal class CRAM_MD5
    {
        // Derived from RFC 1321 - MD5 Message-Digest Algorithm
        // https://www.ietf.org/rfc/rfc1321.txt

        private const uint A = 0x67452301;
        private const uint B = 0xefcdab89;
        private const uint C = 0x98badcfe;
        private const uint D = 0x10325476;

        public static string GetMD5HashString(string value)
        {
            // Null and empty both hash as the empty byte sequence.
            if (string.IsNullOrEmpty(value))
                value = string.Empty;

            byte[] md5Result = _hash(Encoding.UTF8.GetBytes(value));

            StringBuilder resultBuilder = new StringBuilder();
            foreach (byte b in md5Result)
            {
                // Each byte becomes two lowercase hex digits, e.g. 0x0A gives "0a", so a 16-byte
                // digest always yields 32 characters.
                resultBuilder.Append(b.ToString("x2"));
            }

            return resultBuilder.ToString();
        }

        public static byte[] GetMD5Hash(byte[] binary)
        {
            // A null array is hashed as an empty one inside _hash.
            return _hash(binary);
        }

        public static string CalculateHMAC_MD5(string pkey, string pvalue)
        {
            System.Text.Encoding encoding = System.Text.Encoding.UTF8;

            // A null key or value is treated as empty, and both are UTF-8 encoded before the byte
            // overload computes the 16-byte result.
            if (pkey == null)
                pkey = string.Empty;

            byte[] key = encoding.GetBytes(pkey);

            if (pvalue == null)
                pvalue = string.Empty;

            byte[] value = encoding.GetBytes(pvalue);

            byte[] md5Result = CalculateHMAC_MD5(key, value);

            StringBuilder resultBuilder = new StringBuilder();
            foreach (byte b in md5Result)
            {
                resultBuilder.Append(b.ToString("x2"));
            }

            return resultBuilder.ToString();
        }

        public static string CalculateHMAC_MD5Hex(byte[] pkey, byte[] pvalue)
        {
            // Uses the same hex formatting as the string overload, but takes the key and the
            // message as raw bytes.
            byte[] md5Result = CalculateHMAC_MD5(pkey, pvalue);

            StringBuilder resultBuilder = new StringBuilder();
            foreach (byte b in md5Result)
            {
                resultBuilder.Append(b.ToString("x2"));
            }

            return resultBuilder.ToString();
        }

        public static byte[] CalculateHMAC_MD5(byte[] pkey, byte[] pvalue)
        {
            if (pkey == null)
                pkey = new byte[0];

            if (pvalue == null)
                pvalue = new byte[0];

            byte[] keyBytes = new byte[64];
            // Keys longer than the 64-byte block are first reduced to their 16-byte digest.
            // Shorter keys are copied as they are and the rest of keyBytes stays zero, e.g. a
            // 3-byte key fills bytes 0-2 and leaves bytes 3-63 at 0.
            if (pkey.Length > 64)
                pkey = _hash(pkey);

            Buffer.BlockCopy(pkey, 0, keyBytes, 0, pkey.Length);

            byte[] ipad_init = new byte[64];
            byte[] opad_init = new byte[64];

            // All 64 positions are XORed, including the zero fill, so both pads always cover the
            // full block.
            for (int i = 0; i < 64; i++)
            {
                ipad_init[i] = (byte)(keyBytes[i] ^ 0x36);
                opad_init[i] = (byte)(keyBytes[i] ^ 0x5c);
            }

            // The inner hash is the digest of the ipad block followed by the message.
            byte[] finalvalue = new byte[64 + pvalue.Length];
            Buffer.BlockCopy(ipad_init, 0, finalvalue, 0, 64);
            Buffer.BlockCopy(pvalue, 0, finalvalue, 64, pvalue.Length);
            byte[] ipad_final = _hash(finalvalue);

            // The outer hash is the digest of the opad block followed by the 16-byte inner digest,
            // which makes an 80-byte input.
            byte[] eventvalue = new byte[64 + ipad_final.Length];
            Buffer.BlockCopy(opad_init, 0, eventvalue, 0, 64);
            Buffer.BlockCopy(ipad_final, 0, eventvalue, 64, ipad_final.Length);

            return _hash(eventvalue);
        }

        private static byte[] _hash(byte[] binary)
        {
            if (binary == null)
                binary = new byte[0];

            // append padding
            byte[] input = _pad(binary);

            // transform

            uint A0 = A;
            // The chaining state starts from the four constants on every call and is carried from
            // one block to the next.
            uint B0 = B;
            uint C0 = C;
            uint D0 = D;

            for (int i = 0; i < input.Length; i += 64)
            {
                // Each 64-byte block is read as sixteen 32-bit words, least significant byte
                // first.
                uint[] words = new uint[16];

                for (int j = 0; j < 16; ++j)
                {
                    words[j] = (uint)input[i + j * 4] |
                                (uint)input[i + j * 4 + 1] << 8 |
                                (uint)input[i + j * 4 + 2] << 16 |
                                (uint)input[i + j * 4 + 3] << 24;
                }

                // The working copies start from the chaining state and are added back after 64
                // steps, so each block builds on the ones before it.
                uint a = A0;
                uint b = B0;
                uint c = C0;
                uint d = D0;

                for (int r = 0; r < 64; ++r)
                {
                    uint f;
                    int index;

                    // The four rounds of 16 steps differ in their mixing function and in which
                    // word they read, e.g. r=16 reads word (5*16+1)%16=1, r=32 reads (3*32+5)%16=5
                    // and r=48 reads (7*48)%16=0.
                    if (r < 16)
                    {
                        // F (b, c, d) = (((b) & (c)) | ((~b) & (d)))
                        f = (b & c) | (~b & d);
                        index = r;
                    }
                    else if (r < 32)
                    {
                        // G(b, c, d) = (((b) & (d)) | ((c) & (~d)))
                        f = (d & b) | (~d & c);
                        index = (5 * r + 1) % 16;
                    }
                    else if (r < 48)
                    {
                        // H(b, c, d) = ((b) ^ (c) ^ (d))
                        f = b ^ c ^ d;
                        index = (3 * r + 5) % 16;
                    }
                    else
                    {
                        // I (b, c, d) = ((c) ^ ((b) | (~d)))
                        f = c ^ (b | ~d);
                        index = (7 * r) % 16;
                    }

                    // The registers shift one place each step: the old d moves to a, and b gets
                    // the rotated sum of a, the mix value, T[r] and the chosen word. uint
                    // arithmetic wraps modulo 2^32.
                    uint temp = d;
                    d = c;
                    c = b;
                    b += ROTATE_LEFT(a + f + T[r] + words[index], S[r]);
                    a = temp;
                }

                A0 += a;
                B0 += b;
                C0 += c;
                D0 += d;
            }

            // The digest is the four state words laid out in BitConverter byte order, 16 bytes in
            // total.
            byte[] result = new byte[16];
            Buffer.BlockCopy(BitConverter.GetBytes(A0), 0, result, 0, 4);
            Buffer.BlockCopy(BitConverter.GetBytes(B0), 0, result, 4, 4);
            Buffer.BlockCopy(BitConverter.GetBytes(C0), 0, result, 8, 4);
            Buffer.BlockCopy(BitConverter.GetBytes(D0), 0, result, 12, 4);

            return result;
        }

        private static byte[] _pad(byte[] binary)
        {
            long length = (binary != null) ? binary.Length : 0;
            // The padding is one 0x80 byte plus zeros, so that data and padding end 8 bytes short
            // of a multiple of 64. For example, length 0 gives (55+64)%64+1=56 and a 64-byte
            // buffer, while length 56 gives 63+1=64 and a 128-byte buffer.
            long paddingLength = (55 - length % 64 + 64) % 64 + 1;

            byte[] input = new byte[length + paddingLength + 8];
            if (length > 0)
                Buffer.BlockCopy(binary, 0, input, 0, binary.Length);

            // The marker goes right after the data, and the other padding bytes are already zero
            // from allocation.
            input[length] = 0x80;

            // The last 8 bytes hold the message length in bits, e.g. a 3-byte message stores 24.
            byte[] lenBits = BitConverter.GetBytes((ulong)(length * 8));
            Buffer.BlockCopy(lenBits, 0, input, input.Length - 8, 8);

            return input;
        }

        // left-rotate
        private static uint ROTATE_LEFT(uint x, int n)
        {
            // n is always one of the S amounts, between 4 and 23, so both shifts stay within 0-31.
            return (x << n) | (x >> (32 - n));
        }

        /// <summary>
        /// T[r] is the constant added at step r, with one entry for each of the 64 steps.
        /// </summary>
        private static readonly uint[] T = new uint[]
        {
            /* Round 1 */
            0xd76aa478, 0xe8c7b756, 0x242070db, 0xc1bdceee,
            0xf57c0faf, 0x4787c62a, 0xa8304613, 0xfd469501,
            0x698098d8, 0x8b44f7af, 0xffff5bb1, 0x895cd7be,
            0x6b901122, 0xfd987193, 0xa679438e, 0x49b40821,

            /* Round 2 */
            0xf61e2562, 0xc040b340, 0x265e5a51, 0xe9b6c7aa,
            0xd62f105d, 0x2441453, 0xd8a1e681, 0xe7d3fbc8,
            0x21e1cde6, 0xc33707d6, 0xf4d50d87, 0x455a14ed,
            0xa9e3e905, 0xfcefa3f8, 0x676f02d9, 0x8d2a4c8a,

            /* Round 3 */
            0xfffa3942, 0x8771f681, 0x6d9d6122, 0xfde5380c,
            0xa4beea44, 0x4bdecfa9, 0xf6bb4b60, 0xbebfbc70,
            0x289b7ec6, 0xeaa127fa, 0xd4ef3085, 0x4881d05,
            0xd9d4d039, 0xe6db99e5, 0x1fa27cf8, 0xc4ac5665,

            /* Round 4 */
            0xf4292244, 0x432aff97, 0xab9423a7, 0xfc93a039,
            0x655b59c3, 0x8f0ccc92, 0xffeff47d, 0x85845dd1,
            0x6fa87e4f, 0xfe2ce6e0, 0xa3014314, 0x4e0811a1,
            0xf7537e82, 0xbd3af235, 0x2ad7d2bb, 0xeb86d391
        };

        /// <summary>
        /// S[r] is the rotate amount for step r, and each round repeats its own four amounts four
        /// times.
        /// </summary>
        private static readonly int[] S = new int[]
        {
            7, 12, 17, 22, 7, 12, 17, 22, 7, 12, 17, 22, 7, 12, 17, 22,
            5, 9, 14, 20, 5, 9, 14, 20, 5, 9, 14, 20, 5, 9, 14, 20,
            4, 11, 16, 23, 4, 11, 16, 23, 4, 11, 16, 23, 4, 11, 16, 23,
            6, 10, 15, 21, 6, 10, 15, 21, 6, 10, 15, 21, 6, 10, 15, 21
        };
    }
}
