namespace IxneVexMail
{
    internal class HashUtil
    {
        /// <summary>
        /// Create the hash
        /// </summary>
        /// <param name="data">Data to hash</param>
        /// <param name="key">Optional bytes hashed after the data</param>
        /// <returns>MD5 Hash</returns>
        public static byte[] ComputeMd5(byte[] data, byte[] key)
        {
            return ComputeMd5Core(data, key);
        }

        /// <summary>
        ///     Create the MD5 hash using the UWP APIs for cryptography.
        /// </summary>
        /// <param name="data">Data to hash</param>
        /// <param name="key">Optional bytes hashed after the data</param>
        /// <returns>MD5 Hash</returns>
        private static byte[] ComputeMd5Core(byte[] data, byte[] key)
        {
            Windows.Security.Cryptography.Core.HashAlgorithmProvider algo = Windows.Security.Cryptography.Core.HashAlgorithmProvider.OpenAlgorithm(Windows.Security.Cryptography.Core.HashAlgorithmNames.Md5);
            Windows.Security.Cryptography.Core.CryptographicHash hasher = algo.CreateHash();
            hasher.Append(Windows.Security.Cryptography.CryptographicBuffer.CreateFromByteArray(data));
            if (key != null)
            {
                if (key.Length > 0)
                {
                    hasher.Append(Windows.Security.Cryptography.CryptographicBuffer.CreateFromByteArray(key));
                }
            }
            byte[] output = null;
            Windows.Security.Cryptography.CryptographicBuffer.CopyToByteArray(hasher.GetValueAndReset(), out output);
            return output;
        }
    }
}
