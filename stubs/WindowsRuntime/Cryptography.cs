// Stand-in for the Windows Runtime cryptography types that IxneVexMail calls (Windows.Security.Cryptography
// CryptographicBuffer; Windows.Security.Cryptography.Core HashAlgorithmProvider, HashAlgorithmNames, CryptographicHash);
// runs on System.Security.Cryptography.
using System;
using System.Security.Cryptography;
using Windows.Storage.Streams;

namespace Windows.Security.Cryptography
{
    /// <summary>Converts between byte arrays and buffers.</summary>
    public static class CryptographicBuffer
    {
        public static IBuffer CreateFromByteArray(byte[] value)
        {
            return new ByteBuffer((byte[])value.Clone());
        }

        public static void CopyToByteArray(IBuffer buffer, out byte[] value)
        {
            value = (byte[])((ByteBuffer)buffer).Bytes.Clone();
        }
    }
}

namespace Windows.Security.Cryptography.Core
{
    public static class HashAlgorithmNames
    {
        public static string Md5
        {
            get { return "MD5"; }
        }
    }

    /// <summary>A hash algorithm, by name.</summary>
    public sealed class HashAlgorithmProvider
    {
        private readonly HashAlgorithmName name;

        private HashAlgorithmProvider(HashAlgorithmName name)
        {
            this.name = name;
        }

        public static HashAlgorithmProvider OpenAlgorithm(string algorithm)
        {
            if (!string.Equals(algorithm, HashAlgorithmNames.Md5, StringComparison.OrdinalIgnoreCase))
            {
                throw new ArgumentException("The algorithm is not supported: " + algorithm, "algorithm");
            }
            return new HashAlgorithmProvider(HashAlgorithmName.MD5);
        }

        public CryptographicHash CreateHash()
        {
            return new CryptographicHash(IncrementalHash.CreateHash(name));
        }
    }

    /// <summary>A hash that data is appended to, piece by piece.</summary>
    public sealed class CryptographicHash
    {
        private readonly IncrementalHash hash;

        internal CryptographicHash(IncrementalHash hash)
        {
            this.hash = hash;
        }

        public void Append(IBuffer data)
        {
            hash.AppendData(((ByteBuffer)data).Bytes);
        }

        /// <summary>The hash of all data appended since the last reset; starts again empty.</summary>
        public IBuffer GetValueAndReset()
        {
            return new ByteBuffer(hash.GetHashAndReset());
        }
    }
}
