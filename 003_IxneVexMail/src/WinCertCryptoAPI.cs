/*
 * Signs a byte range with the RSA private key of a Windows certificate context through CryptoAPI
 * and returns the signature as Base64. SignWithWinCert calls CreateHash, HashData and SignHash in
 * that order, because each step uses the provider and hash handles the step before it stored in
 * fields. For SHA-256 the private key is exported and imported into an ephemeral AES-capable
 * provider, which then replaces the certificate's provider. Release runs in a finally block, so
 * the handles are freed even when a step throws.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

/// <summary>
/// Windows CryptoAPI wrapper for RSA SHA256 signing (PKCS#1 v1.5)
/// with the private key of a certificate context
/// </summary>
internal class WinCertCryptoAPI {
    private static readonly uint PROV_RSA_AES = 24u;
    private static readonly uint CRYPT_VERIFYCONTEXT = 4026531840u;  // 0xF0000000
    private static readonly uint CRYPT_NEWKEYSET = 8u;
    private static readonly uint CALG_SHA1 = 32772u;      // 0x8004
    private static readonly uint CALG_SHA_256 = 32780u;   // 0x800C

    private IntPtr certContext = IntPtr.Zero;
    private IntPtr hProv = IntPtr.Zero;
    private IntPtr hHash = IntPtr.Zero;
    /// <summary>
    /// Starting value only; CryptAcquireCertificatePrivateKey overwrites it with the spec of the
    /// key it finds, and SignHash signs with that value.
    /// </summary>
    private uint keySpec = 2u;

    private WinCertCryptoAPI(IntPtr hKeyContext) {
        certContext = hKeyContext;
    }

    /// <summary>
    /// Sign data using the certificate's RSA key and return the signature as Base64
    /// </summary>
    public static string SignWithWinCert(IntPtr hKeyContext, byte[] dataToSign, int offset, int count) {
        string signature = null;
        var manager = new WinCertCryptoAPI(hKeyContext);
        try {
            manager.CreateHash(CALG_SHA_256);
            manager.HashData(dataToSign, offset, count);
            signature = manager.SignHash();
        } finally {
            // Runs on both success and failure, so the hash and provider handles acquired so far
            // are released.
            manager.Release();
        }
        return signature;
    }

    private void Release() {
        if (hHash != IntPtr.Zero) {
            CryptoNativeMethods.CryptDestroyHash(hHash);
            hHash = IntPtr.Zero;
        }
        if (hProv != IntPtr.Zero) {
            CryptoNativeMethods.CryptReleaseContext(hProv, 0u);
            hProv = IntPtr.Zero;
        }
    }

    /// <summary>
    /// Any existing provider or hash is released first, so calling this more than once does not
    /// leak handles.
    /// </summary>
    private void CreateHash(uint algId) {
        if (hProv != IntPtr.Zero) {
            CryptoNativeMethods.CryptReleaseContext(hProv, 0u);
            hProv = IntPtr.Zero;
        }
        if (!CryptoNativeMethods.CryptAcquireCertificatePrivateKey(certContext, 0u, IntPtr.Zero, ref hProv, ref keySpec, IntPtr.Zero)) {
            throw new Win32Exception(CryptoNativeMethods.GetLastError());
        }

        if (algId == CALG_SHA_256) {
            // The certificate's provider may not support SHA-256, so the key is moved into the AES provider
            UIntPtr userKey = UIntPtr.Zero;
            if (!CryptoNativeMethods.CryptGetUserKey(hProv, keySpec, ref userKey)) {
                throw new Win32Exception();
            }
            byte[] keyBlob = null;
            uint keyBlobLength = 0u;
            // A null buffer makes this call report only the blob size in keyBlobLength; the second
            // call fills the array sized from it.
            if (!CryptoNativeMethods.CryptExportKey(userKey, UIntPtr.Zero, CryptoNativeMethods.PRIVATEKEYBLOB, 0u, keyBlob, ref keyBlobLength)) {
                throw new Win32Exception();
            }
            keyBlob = new byte[(int)keyBlobLength];
            if (!CryptoNativeMethods.CryptExportKey(userKey, UIntPtr.Zero, CryptoNativeMethods.PRIVATEKEYBLOB, 0u, keyBlob, ref keyBlobLength)) {
                throw new Win32Exception();
            }

            string providerName = "Microsoft Enhanced RSA and AES Cryptographic Provider";
            IntPtr aesProv = IntPtr.Zero;
            // The second attempt adds CRYPT_NEWKEYSET for the case where the first acquire fails.
            if (!CryptoNativeMethods.CryptAcquireContext(ref aesProv, null, providerName, PROV_RSA_AES, CRYPT_VERIFYCONTEXT)) {
                if (!CryptoNativeMethods.CryptAcquireContext(ref aesProv, null, providerName, PROV_RSA_AES, CRYPT_VERIFYCONTEXT | CRYPT_NEWKEYSET)) {
                    throw new Win32Exception();
                }
            }

            UIntPtr importedKey = UIntPtr.Zero;
            if (!CryptoNativeMethods.CryptImportKey(aesProv, keyBlob, keyBlobLength, UIntPtr.Zero, 0u, ref importedKey)) {
                throw new Win32Exception();
            }
            // Only the key handles are freed here; the imported key stays in aesProv, so SignHash
            // can still sign there under keySpec.
            CryptoNativeMethods.CryptDestroyKey(importedKey);
            CryptoNativeMethods.CryptDestroyKey(userKey);

            if (hProv != IntPtr.Zero) {
                CryptoNativeMethods.CryptReleaseContext(hProv, 0u);
                hProv = IntPtr.Zero;
            }
            // From here on the hash is created in, and signed with, the AES provider instead of
            // the certificate's provider.
            hProv = aesProv;
        }

        if (hHash != IntPtr.Zero) {
            CryptoNativeMethods.CryptDestroyHash(hHash);
            hHash = IntPtr.Zero;
        }
        if (!CryptoNativeMethods.CryptCreateHash(hProv, algId, IntPtr.Zero, 0u, ref hHash)) {
            throw new Win32Exception(CryptoNativeMethods.GetLastError());
        }
    }

    private void HashData(byte[] data, int offset, int count) {
        // An empty range adds nothing to the hash, so the native call is skipped.
        if (count == 0) {
            return;
        }
        IntPtr buffer = Marshal.AllocHGlobal(count + 1);
        Marshal.Copy(data, offset, buffer, count);
        bool ok = CryptoNativeMethods.CryptHashData(hHash, buffer, (uint)count, 0u);
        // The error code is read before FreeHGlobal, so the later call cannot replace it.
        int error = CryptoNativeMethods.GetLastError();
        Marshal.FreeHGlobal(buffer);
        if (!ok) {
            throw new Win32Exception(error);
        }
    }

    private string SignHash() {
        uint length = 0u;
        // A null output buffer returns only the signature length, which sizes the buffer for the
        // second call.
        if (!CryptoNativeMethods.CryptSignHash(hHash, keySpec, IntPtr.Zero, 0u, IntPtr.Zero, ref length)) {
            throw new Win32Exception(CryptoNativeMethods.GetLastError());
        }
        IntPtr buffer = Marshal.AllocHGlobal((int)length + 1);
        if (!CryptoNativeMethods.CryptSignHash(hHash, keySpec, IntPtr.Zero, 0u, buffer, ref length)) {
            int error = CryptoNativeMethods.GetLastError();
            Marshal.FreeHGlobal(buffer);
            throw new Win32Exception(error);
        }
        byte[] signature = new byte[(int)length];
        Marshal.Copy(buffer, signature, 0, (int)length);
        Marshal.FreeHGlobal(buffer);

        // CryptoAPI returns the signature little-endian
        byte[] reversed = new byte[(int)length];
        // Reverses the byte order into the big-endian form that PKCS#1 uses; with a 256-byte
        // signature, output byte 0 is CryptoAPI byte 255 and output byte 255 is byte 0.
        for (int i = 0; i < (long)length; i++) {
            reversed[i] = signature[(long)length - 1 - i];
        }
        return Convert.ToBase64String(reversed);
    }
}
