using System;
using System.Text;

namespace IxneVexMail
{
    /// <summary>
    /// MD5 Class
    /// </summary>
    internal class MD5
    {
        // MD5’s processing of input blocks takes place in units of 512 bits. Since 512 bits is equal to 64 bytes
        // 1 byte = 8 bit
        private const UInt32 CONSTANT_A = 0x67452301;
        private const UInt32 CONSTANT_B = 0xefcdab89;
        private const UInt32 CONSTANT_C = 0x98badcfe;
        private const UInt32 CONSTANT_D = 0x10325476;

        /// <summary>
        /// Computes the MD5 hash for the input data.
        /// </summary>
        /// <param name="input">The input to compute the hash code for.</param>
        /// <returns>The computed hash code.</returns>
        public static string ComputeHash(string input)
        {
            // A null string hashes the same as an empty one, so it gives the MD5 of zero bytes.
            if (String.IsNullOrEmpty(input))
                input = String.Empty;

            // Text is hashed as UTF-8. Any other encoding gives a different digest for non-ASCII
            // text.
            byte[] inputBytes = Encoding.UTF8.GetBytes(input);
            byte[] bytes = ComputeHash(inputBytes);
            StringBuilder builder = new StringBuilder();

            foreach (byte b in bytes)
                builder.Append(b.ToString("x2"));

            return builder.ToString();
        }


        /// <summary>
        /// Computes the MD5 hash for the input data.
        /// </summary>
        /// <param name="inputBytes">The input to compute the hash code for.</param>
        /// <returns>The computed hash code.</returns>
        public static byte[] ComputeHash(byte[] inputBytes)
        {
            // Intializing variables
            if (null == inputBytes)
            {
                inputBytes = new byte[0];
            }
            // Every call starts from the fixed MD5 initial state.
            UInt32 A = CONSTANT_A;
            UInt32 B = CONSTANT_B;
            UInt32 C = CONSTANT_C;
            UInt32 D = CONSTANT_D;
            byte[] bytes = PreProcess(inputBytes);
            UInt32[] temp = new UInt32[16];
            UInt32 AA, BB, CC, DD;
            // PreProcess always returns a multiple of 64 bytes, so every block here is complete.
            for (int j = 0; j < bytes.Length; j += 64)
            {
                for (int i = 0; i < 16; i++)
                {
                    // Each 32-bit word is assembled little-endian: the first byte is lowest. MD5
                    // requires this order, so the bytes must not be read as big-endian.
                    temp[i] = (UInt32)(bytes[j + i * 4] | bytes[j + i * 4 + 1] << 8 | bytes[j + i * 4 + 2] << 16 | bytes[j + i * 4 + 3] << 24);
                }
                AA = A;
                BB = B;
                CC = C;
                DD = D;


                int k = 0;

                while (k < 64)
                {
                    UInt32 F;
                    UInt32 g;
                    // There are four rounds of 16 steps each, and each round has its own mixing
                    // function and word order.
                    if (k < 16)
                    {
                        F = (B & C) | ((~B) & D);
                        g = (UInt32)k;
                    }
                    else if (k < 32)
                    {
                        F = (D & B) | ((~D) & C);
                        // Word index for round 2. For example, k = 16 picks word 1, and k = 17
                        // picks word 6.
                        g = (UInt32)((5 * k + 1) % 16);
                    }
                    else if (k < 48)
                    {
                        F = B ^ C ^ D;
                        // Round 3 word order, where k = 32 picks word 5.
                        g = (UInt32)((3 * k + 5) % 16);
                    }
                    else
                    {
                        F = C ^ (B | (~D));
                        // Round 4 word order, where k = 48 picks word 0.
                        g = (UInt32)((7 * k) % 16);
                    }
                    // rotate the registers
                    UInt32 t = D;
                    D = C;
                    C = B;
                    // Additions wrap modulo 2^32 because UInt32 arithmetic in the default
                    // unchecked context drops overflow. MD5 depends on that wraparound.
                    B = B + lshift(A + F + X[k] + temp[g], s[k]);
                    A = t;
                    k++;
                }
                // Adding the saved values back chains one 64-byte block into the next.
                A += AA;
                B += BB;
                C += CC;
                D += DD;
            }

            byte[] result = new byte[16];
            // BitConverter follows the machine's byte order. The digest is only correct MD5 on
            // little-endian hosts, where A's low byte comes out first.
            Buffer.BlockCopy(BitConverter.GetBytes(A), 0, result, 0, 4);
            Buffer.BlockCopy(BitConverter.GetBytes(B), 0, result, 4, 4);
            Buffer.BlockCopy(BitConverter.GetBytes(C), 0, result, 8, 4);
            Buffer.BlockCopy(BitConverter.GetBytes(D), 0, result, 12, 4);
            return result;
        }

        /// <summary>
        /// HMAC-MD5 is a mechanism for message authentication using cryptographic hash functions.
        /// </summary>
        /// <param name="key"></param>
        /// <param name="text"></param>
        /// <returns></returns>
        public static string ComputeHMACMD5(string key, string text)
        {
            // A null key or text is treated as empty rather than rejected.
            byte[] keyBytes = Encoding.UTF8.GetBytes(key ?? String.Empty);
            byte[] textBytes = Encoding.UTF8.GetBytes(text ?? String.Empty);
            byte[] hmacBytes = ComputeHMACMD5(keyBytes, textBytes);

            StringBuilder builder = new StringBuilder();

            foreach (byte b in hmacBytes)
                builder.Append(b.ToString("x2"));

            return builder.ToString();

        }

        /// <summary>
        /// HMAC-MD5 as lowercase hexadecimal text.
        /// </summary>
        /// <param name="key"></param>
        /// <param name="text"></param>
        /// <returns></returns>
        public static string ComputeHMACMD5String(byte[] key, byte[] text)
        {
            byte[] hmacBytes = ComputeHMACMD5(key, text);

            StringBuilder builder = new StringBuilder();

            foreach (byte b in hmacBytes)
                builder.Append(b.ToString("x2"));

            return builder.ToString();
        }

        /// <summary>
        /// HMAC-MD5 is a mechanism for message authentication using cryptographic hash functions.
        /// </summary>
        /// <param name="key"></param>
        /// <param name="text"></param>
        /// <returns></returns>
        public static byte[] ComputeHMACMD5(byte[] key, byte[] text)
        {
            if (null == key)
                key = new byte[0];

            if (null == text)
                text = new byte[0];

            byte[] blockfied_key = new byte[64];

            // Keys longer than one 64-byte block are first reduced to their 16-byte digest, as
            // HMAC requires. Shorter keys are zero-filled to 64 bytes by the fresh array.
            if (key.Length > 64)
            {
                key = ComputeHash(key);
            }

            Buffer.BlockCopy(key, 0, blockfied_key, 0, key.Length);

            byte[] padcode = new byte[64];
            byte[] opocode = new byte[64];

            for (int j = 0; j < 64; j++)
            {
                // The inner pad is the key XOR 0x36 and the outer pad is the key XOR 0x5c. These
                // are the HMAC constants.
                padcode[j] = (byte)(blockfied_key[j] ^ 0x36);
            }

            for (int j = 0; j < 64; j++)
            {
                opocode[j] = (byte)(blockfied_key[j] ^ 0x5c);
            }

            byte[] value, temp;

            // Inner hash: MD5(ipad-key followed by the message).
            value = new byte[64 + text.Length];

            Buffer.BlockCopy(padcode, 0, value, 0, 64);

            Buffer.BlockCopy(text, 0, value, 64, text.Length);

            temp = ComputeHash(value);

            // Outer hash: MD5(opad-key followed by the 16-byte inner digest).
            value = new byte[64 + temp.Length];

            Buffer.BlockCopy(opocode, 0, value, 0, 64);

            Buffer.BlockCopy(temp, 0, value, 64, temp.Length);

            return ComputeHash(value);
        }

        /// <summary>
        /// Processes the input data in 512-bit blocks.
        /// </summary>
        /// <param name="inputBytes">The data to process.</param>
        /// <returns>The block of data ready for processing.</returns>
        private static byte[] PreProcess(byte[] inputBytes)
        {
            if (null == inputBytes)
                inputBytes = new byte[0];

            long length = inputBytes.Length, bytesToAdd;

            // One 1 bit and up to 511 0 bits and 8 octets for length storage
            bytesToAdd = (56 - (length % 64) + 64) % 64;
            if (bytesToAdd == 0)
                bytesToAdd = 64;

            byte[] result = new byte[length + bytesToAdd + 8];

            if (length > 0)
            {
                Buffer.BlockCopy(inputBytes, 0, result, 0, inputBytes.Length);
            }

            // The marker sits right after the data. It is always inside the array because
            // bytesToAdd is at least 1.
            result[length] = 0x80; // One 1 bit

            // Append original length in bits as 64 bit little-endian
            Buffer.BlockCopy(BitConverter.GetBytes((ulong)(length * 8)), 0, result, (int)(result.Length - 8), 8);
            return result;
        }

        /// <summary>
        /// Rotates bits to the left
        /// </summary>
        /// <param name="x">The value to rotate left.</param>
        /// <param name="l">Rotational left shift count.</param>
        /// <returns>The rotated value.</returns>
        private static UInt32 lshift(UInt32 x, int l)
        {
            // Bit shifting w/o overflow
            // left shift
            return x << l | x >> (32 - l);
        }

        /// <summary>
        /// Constant values
        /// </summary>
        private static readonly UInt32[] X = new UInt32[] {
            // floor(abs(sin(i + 1)) * 2^32)
            0xd76aa478, 0xe8c7b756, 0x242070db, 0xc1bdceee,
            0xf57c0faf, 0x4787c62a, 0xa8304613, 0xfd469501,
            0x698098d8, 0x8b44f7af, 0xffff5bb1, 0x895cd7be,
            0x6b901122, 0xfd987193, 0xa679438e, 0x49b40821,
            0xf61e2562, 0xc040b340, 0x265e5a51, 0xe9b6c7aa,
            0xd62f105d, 0x02441453, 0xd8a1e681, 0xe7d3fbc8,
            0x21e1cde6, 0xc33707d6, 0xf4d50d87, 0x455a14ed,
            0xa9e3e905, 0xfcefa3f8, 0x676f02d9, 0x8d2a4c8a,
            0xfffa3942, 0x8771f681, 0x6d9d6122, 0xfde5380c,
            0xa4beea44, 0x4bdecfa9, 0xf6bb4b60, 0xbebfbc70,
            0x289b7ec6, 0xeaa127fa, 0xd4ef3085, 0x04881d05,
            0xd9d4d039, 0xe6db99e5, 0x1fa27cf8, 0xc4ac5665,
            0xf4292244, 0x432aff97, 0xab9423a7, 0xfc93a039,
            0x655b59c3, 0x8f0ccc92, 0xffeff47d, 0x85845dd1,
            0x6fa87e4f, 0xfe2ce6e0, 0xa3014314, 0x4e0811a1,
            0xf7537e82, 0xbd3af235, 0x2ad7d2bb, 0xeb86d391};
        /// <summary>
        /// Per-step left rotation amounts.
        /// </summary>
        private static readonly int[] s = new int[]
        {
            7, 12, 17, 22, 7, 12, 17, 22, 7, 12, 17, 22, 7, 12, 17, 22, 
            5,  9, 14, 20, 5,  9, 14, 20, 5,  9, 14, 20, 5,  9, 14, 20, 
            4, 11, 16, 23, 4, 11, 16, 23, 4, 11, 16, 23, 4, 11, 16, 23, 
            6, 10, 15, 21, 6, 10, 15, 21, 6, 10, 15, 21, 6, 10, 15, 21
        };
    }
}
