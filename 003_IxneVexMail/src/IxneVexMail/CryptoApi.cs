/*
 * Signs a range of bytes with the private key behind a certificate context, using the native
 * CryptoAPI, and returns the signature as Base64. ComputeHash creates one CryptoApi instance and
 * runs Initialize, then UpdateHash, then GetHash, with UnLoadProvider in a finally block.
 * Initialize fills the hProv and hHash handles and the keySpec value that the later steps read.
 * For SHA-256, it copies the certificate's private key into a second provider context and swaps
 * hProv over to it. GetHash reverses the signature bytes before encoding them.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using NativeMethods = IxneVexMail.Extension.DsnUtility.CRYPT32;


namespace IxneVexMail
{
    /// <summary>
    /// Each instance holds the native handles for one signing call and is created only inside
    /// ComputeHash.
    /// </summary>
    internal class CryptoApi
    {
        private IntPtr provider = IntPtr.Zero;
        private IntPtr hProv = IntPtr.Zero;
        private IntPtr hHash = IntPtr.Zero;

        /// <summary>
        /// CryptAcquireCertificatePrivateKey overwrites this through its ref argument, and
        /// CryptGetUserKey and CryptSignHash later read the result.
        /// </summary>
        private uint keySpec = 2;

        private CryptoApi(IntPtr provider)
        {
            this.provider = provider;
        }

        // Sign the SHA256 hash of data with the certificate's private key
        static public string ComputeHash(IntPtr provider, byte[] data,int offset, int dataSize)
        {
            string ret = null;

            CryptoApi csp = new CryptoApi(provider);

            try
            {
                // The order is fixed: UpdateHash needs the hHash created here, and GetHash signs
                // whatever UpdateHash fed into it.
                csp.Initialize(CALG_SHA_256);
                csp.UpdateHash(data, offset, dataSize);

                ret = csp.GetHash();
            }
            finally
            {
                // This runs even when a step throws, so any hash or provider handle acquired so
                // far is released.
                csp.UnLoadProvider();
            }

            return ret;
        }

        /// <summary>
        /// The hash is destroyed before the context it was created from is released, and each
        /// handle is zeroed, so a second call does nothing.
        /// </summary>
        private void UnLoadProvider()
        {
            // Destroy hash object
            if (hHash != IntPtr.Zero)
            {
                NativeMethods.CryptDestroyHash(hHash);
                hHash = IntPtr.Zero;
            }

            // Release provider context
            if (hProv != IntPtr.Zero)
            {
                NativeMethods.CryptReleaseContext(hProv, 0);
                hProv = IntPtr.Zero;
            }
        }

        private void Initialize(uint algId)
        {
            // Releases a context left over from an earlier call, so that initializing again does
            // not hold two contexts.
            if (hProv != IntPtr.Zero)
            {
                NativeMethods.CryptReleaseContext(hProv, 0);
                hProv = IntPtr.Zero;
            }

            // Get the private key of the certificate
            if (!NativeMethods.CryptAcquireCertificatePrivateKey(
                provider,           // Certificate context
                0,                  // Flags
                IntPtr.Zero,        // Reserved
                ref hProv,          // Address of the provider
                ref keySpec,        // Key specification
                IntPtr.Zero)        // Caller free flag
               )
            {
                throw new Win32Exception(NativeMethods.GetLastError());
            }

            // Only SHA-256 takes this branch. Afterwards hProv points to the new provider, so the
            // hash and the signature are both made there.
            if (algId == CALG_SHA_256)
            {
                // Move the key to a provider that supports SHA256
                UIntPtr hUserKey = UIntPtr.Zero;
                if (!NativeMethods.CryptGetUserKey(hProv, keySpec, ref hUserKey))
                {
                    throw new Win32Exception();
                }

                byte[] keyBlob = null;
                uint blobSize = 0;
                // The buffer is null on this first call, so CryptExportKey only writes the needed
                // size into blobSize. The second call fills a buffer of exactly that size.
                if (!NativeMethods.CryptExportKey(hUserKey, UIntPtr.Zero, NativeMethods.PRIVATEKEYBLOB, 0, keyBlob, ref blobSize))
                {
                    throw new Win32Exception();
                }

                keyBlob = new byte[blobSize];
                if (!NativeMethods.CryptExportKey(hUserKey, UIntPtr.Zero, NativeMethods.PRIVATEKEYBLOB, 0, keyBlob, ref blobSize))
                {
                    throw new Win32Exception();
                }

                string providerName = "Microsoft Enhanced RSA and AES Cryptographic Provider";
                IntPtr hAesProv = IntPtr.Zero;
                uint provType = 24;
                uint newKeySet = 8;
                uint verifyContext = 0xF0000000;

                // If the first acquire fails, it is retried once with newKeySet added. If the
                // retry also fails, an exception is thrown.
                if (!NativeMethods.CryptAcquireContextW(ref hAesProv, null, providerName, provType, verifyContext))
                {
                    if (!NativeMethods.CryptAcquireContextW(ref hAesProv, null, providerName, provType, verifyContext | newKeySet))
                    {
                        throw new Win32Exception();
                    }
                }

                UIntPtr hImportedKey = UIntPtr.Zero;
                if (!NativeMethods.CryptImportKey(hAesProv, keyBlob, blobSize, UIntPtr.Zero, 0, ref hImportedKey))
                {
                    throw new Win32Exception();
                }

                // Only the key handles are freed here. The later signing step locates its key
                // through keySpec on the hash created from hAesProv, not through these handles.
                NativeMethods.CryptDestroyKey(hImportedKey);
                NativeMethods.CryptDestroyKey(hUserKey);

                // The certificate's own context is released before the swap, so UnLoadProvider
                // later has only the new context to release.
                if (hProv != IntPtr.Zero)
                {
                    NativeMethods.CryptReleaseContext(hProv, 0);
                    hProv = IntPtr.Zero;
                }

                hProv = hAesProv;
            }

            // A hash left from an earlier call is destroyed before a new one is stored in the same
            // field.
            if (hHash != IntPtr.Zero)
            {
                NativeMethods.CryptDestroyHash(hHash);
                hHash = IntPtr.Zero;
            }

            // Create hash object
            if (!NativeMethods.CryptCreateHash(
                hProv,              // Handle of the CSP
                algId,              // Algorithm ID
                IntPtr.Zero,        // Key for MAC
                0,                  // Reserved
                ref hHash)          // Address of the hash
               )
            {
                throw new Win32Exception(NativeMethods.GetLastError());
            }
        }

        private void UpdateHash(byte[] data, int offset, int dataSize)
        {
            // Zero-length input adds nothing to the hash, and returning early avoids the native
            // call.
            if (dataSize == 0)
            {
                return;
            }

            IntPtr pbData = Marshal.AllocHGlobal(dataSize + 1);
            Marshal.Copy(data, offset, pbData, dataSize);
            bool bFinal = NativeMethods.CryptHashData(
                hHash,              // Handle of the hash object
                pbData,             // Address of data to add
                (uint)dataSize,     // Size of the buffer.
                0);                 // Flags

            // The error code is read before FreeHGlobal, so the exception reports the
            // CryptHashData failure.
            int lastErr = NativeMethods.GetLastError();
            Marshal.FreeHGlobal(pbData);

            if (!bFinal)
            {
                throw new Win32Exception(lastErr);
            }
        }

        private string GetHash()
        {
            byte[] pbHash;
            int j;

            // Find the size of the signature.
            uint signatureSize = 0;

            // This first call passes no buffer, so it only writes the required length into
            // signatureSize.
            if (!NativeMethods.CryptSignHash(
                hHash,                  // Handle of the hash object
                keySpec,                // Key specification
                IntPtr.Zero,            // Description
                0,                      // Flags
                IntPtr.Zero,            // No buffer, query the size
                ref signatureSize))     // Size of the signature
            {
                throw new Win32Exception(NativeMethods.GetLastError());
            }

            IntPtr hashBuffer = Marshal.AllocHGlobal((int)signatureSize + 1);

            if (!NativeMethods.CryptSignHash(
                hHash,                  // Handle of the hash object
                keySpec,                // Key specification
                IntPtr.Zero,            // Description
                0,                      // Flags
                hashBuffer,             // Signature buffer
                ref signatureSize))     // Size of the signature
            {
                // The error code is captured before the buffer is freed, so the thrown exception
                // carries the signing error.
                int lastErr = NativeMethods.GetLastError();
                Marshal.FreeHGlobal(hashBuffer);
                throw new Win32Exception(lastErr);
            }

            byte[] signature = new byte[signatureSize];
            pbHash = new byte[signatureSize];
            Marshal.Copy(hashBuffer, signature, 0, (int)signatureSize);
            Marshal.FreeHGlobal(hashBuffer);

            // The signature is returned in little-endian order
            j = 0;

            // Example: for a 256-byte signature, pbHash[0] receives signature[255] and pbHash[255]
            // receives signature[0], which gives big-endian order.
            while (j < pbHash.Length)
            {
                pbHash[j] = signature[pbHash.Length - j - 1];
                j++;
            }

            return Convert.ToBase64String(pbHash);
        }

        static private readonly uint CALG_SHA1 = 32772;

        /// <summary>
        /// Initialize compares its argument against this value to decide whether the key is moved
        /// to a second provider.
        /// </summary>
        static private readonly uint CALG_SHA_256 = 32780;
    }
}
