/*
 * Wraps the Windows crypt32 and advapi32 message APIs to sign, encrypt, decrypt and check the
 * signature of S/MIME mail held in Mail objects. Most native calls run twice: once with a null
 * output buffer to learn the size, then with unmanaged memory of that size, and the result is
 * copied back to a managed byte array. After verifying or decrypting, any of eight common headers
 * that the inner content lacks is copied from the outer mail's headers and put in front of the
 * content. The stream decode in DecryptMessage and the callback-based checks keep state in
 * instance fields, so those run on an instance. The remaining entry points are static.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.ComponentModel;

namespace IxneVexMail
{
    /// <summary>
    /// The static entry points share no state. Only the stream output callback and the
    /// signer-certificate callback read or write instance fields, so one instance should run one
    /// DecryptMessage or callback check at a time.
    /// </summary>
    internal class SmimeCrypt
    {
        /// <summary>
        /// Collects the decrypted bytes that OnStreamOutput receives during DecryptMessage. It is
        /// allocated one byte larger than m_decodedCapacity and set back to null once the result
        /// has been copied out.
        /// </summary>
        private byte[] m_decodedBuffer;
        /// <summary>
        /// Usable size that OnStreamOutput checks each incoming chunk against. DecryptMessage sets
        /// it to twice the encrypted input length.
        /// </summary>
        private uint m_decodedCapacity;
        /// <summary>
        /// Count of bytes written into m_decodedBuffer so far. DecryptMessage resets it to zero
        /// before decoding and again after copying the result.
        /// </summary>
        private uint m_decodedLength;
        /// <summary>
        /// Set by OnGetSignerCertificate each time crypt32 asks for the signer during a callback
        /// check, so it holds the certificate from the most recent lookup on this instance.
        /// </summary>
        public Certificate SignerCertificate;

        /// <summary>
        /// The encoding values are OR-ed when passed to crypt32. PKCS_7_ASN_ENCODING |
        /// X509_ASN_ENCODING gives 65536 + 1 = 65537, which marks both the message and its
        /// certificates as ASN.1 encoded.
        /// </summary>
        public static readonly uint CRYPT_ASN_ENCODING = 1;
        public static readonly uint CERT_STORE_PROV_MEMORY = 2;
        public static readonly uint CRYPT_MACHINE_KEYSET = 32;
        public static readonly uint CRYPT_USER_KEYSET = 4096;
        public static readonly uint PROV_RSA_FULL = 1;
        public static readonly uint PROV_RSA_SIG = 2;
        public static readonly uint X509_ASN_ENCODING = 1;
        public static readonly uint PKCS_7_ASN_ENCODING = 65536;
        public static string szOID_RSA_MD5 = "1.2.840.113549.2.5";
        public static readonly uint CRYPT_E_NOT_FOUND = 0x80092004;
        /// <summary>
        /// Raised by DecryptMessage as a Win32Exception when no recipient listed in the message
        /// maps to a certificate that can be found.
        /// </summary>
        public static readonly uint CRYPT_E_NO_DECRYPT_CERT = 0x8009200C;
        /// <summary>
        /// Parameter and control codes used by DecryptMessage with CryptMsgGetParam and
        /// CryptMsgControl to read the recipient count, read each recipient's info and start
        /// decryption.
        /// </summary>
        public static readonly uint CMSG_RECIPIENT_COUNT_PARAM = 17;
        public static readonly uint CMSG_RECIPIENT_INFO_PARAM = 19;
        public static readonly uint CMSG_CTRL_DECRYPT = 2;

        /// <summary>
        /// Every import sets SetLastError = true, so Marshal.GetLastWin32Error and a parameterless
        /// Win32Exception report the code left by the failing native call.
        /// </summary>
        [DllImport("crypt32.dll", EntryPoint = "CertGetCertificateContextProperty", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern bool CertGetCertificateContextProperty(
            IntPtr pCertContext,
            uint dwPropId,
            IntPtr pvData,
            ref uint pcbData
        );

        [DllImport("crypt32.dll", EntryPoint = "CertSetCertificateContextProperty", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern bool CertSetCertificateContextProperty(
            IntPtr pCertContext,
            uint dwPropId,
            uint dwFlags,
            IntPtr pvData
        );

        [DllImport("crypt32.dll", EntryPoint = "PFXImportCertStore", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern IntPtr PFXImportCertStore(
            ref CRYPT_DATA_BLOB pPFX,
            IntPtr szPassword,
            uint dwFlags
        );

        [DllImport("crypt32.dll", EntryPoint = "CertCloseStore", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern bool CertCloseStore(IntPtr hCertStore, uint dwFlags);

        [DllImport("crypt32.dll", EntryPoint = "CertCreateCertificateContext", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern IntPtr CertCreateCertificateContext(
            uint dwCertEncodingType,
            IntPtr pbCertEncoded,
            uint cbCertEncoded
        );

        [DllImport("crypt32.dll", EntryPoint = "CertFindCertificateInStore", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern IntPtr CertFindCertificateInStore(
            IntPtr hCertStore,
            uint dwCertEncodingType,
            uint dwFindFlags,
            uint dwFindType,
            IntPtr pvFindPara,
            IntPtr pPrevCertContext
        );

        [DllImport("crypt32.dll", EntryPoint = "CertFreeCertificateContext", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern bool CertFreeCertificateContext(IntPtr pCertContext);

        [DllImport("crypt32.dll", EntryPoint = "CertDuplicateCertificateContext", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern IntPtr CertDuplicateCertificateContext(IntPtr pCertContext);

        [DllImport("crypt32.dll", EntryPoint = "CertOpenStore", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern IntPtr CertOpenStore(
            IntPtr lpszStoreProvider,
            uint dwEncodingType,
            IntPtr hCryptProv,
            uint dwFlags,
            IntPtr pvPara
        );

        [DllImport("crypt32.dll", EntryPoint = "CertAddCertificateContextToStore", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern bool CertAddCertificateContextToStore(
            IntPtr hCertStore,
            IntPtr pCertContext,
            uint dwAddDisposition,
            ref IntPtr ppStoreContext
        );

        /// <summary>
        /// The sign, encrypt, decrypt and verify calls here are made twice by this class. The first
        /// call passes a zero output pointer so the API writes the needed size into the ref length.
        /// The second call passes a buffer of that size.
        /// </summary>
        [DllImport("crypt32.dll", EntryPoint = "CryptSignMessage", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern bool CryptSignMessage(
            ref CRYPT_SIGN_MESSAGE_PARA pSignPara,
            bool fDetachedSignature,
            uint cToBeSigned,
            IntPtr[] rgpbToBeSigned,
            uint[] rgcbToBeSigned,
            IntPtr pbSignedBlob,
            ref uint pcbSignedBlob
        );

        [DllImport("crypt32.dll", EntryPoint = "CryptEncryptMessage", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern bool CryptEncryptMessage(
            ref CRYPT_ENCRYPT_MESSAGE_PARA pEncryptPara,
            uint cRecipientCert,
            IntPtr[] rgpRecipientCert,
            IntPtr pbToBeEncrypted,
            uint cbToBeEncrypted,
            IntPtr pbEncryptedBlob,
            ref uint pcbEncryptedBlob
        );

        [DllImport("crypt32.dll", EntryPoint = "CryptDecryptMessage", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern bool CryptDecryptMessage(
            ref CRYPT_DECRYPT_MESSAGE_PARA pDecryptPara,
            IntPtr pbEncryptedBlob,
            uint cbEncryptedBlob,
            IntPtr pbDecrypted,
            ref uint pcbDecrypted,
            IntPtr ppXchgCert
        );

        /// <summary>
        /// Bound with a raw IntPtr for the signer callback, so passing IntPtr.Zero lets crypt32 use
        /// its default lookup in the message's own certificates.
        /// </summary>
        [DllImport("crypt32.dll", EntryPoint = "CryptVerifyMessageSignature", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern bool CryptVerifyMessageSignature(
            ref CRYPT_VERIFY_MESSAGE_PARA pVerifyPara,
            uint dwSignerIndex,
            IntPtr pbSignedBlob,
            uint cbSignedBlob,
            IntPtr pbDecoded,
            ref uint pcbDecoded,
            ref IntPtr ppSignerCert
        );

        /// <summary>
        /// Same entry point as the overload above, but the parameter struct carries a managed
        /// delegate that the marshaler turns into a native function pointer for the duration of the
        /// call.
        /// </summary>
        [DllImport("crypt32.dll", EntryPoint = "CryptVerifyMessageSignature", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern bool CryptVerifyMessageSignature(
            ref CRYPT_VERIFY_MESSAGE_PARA_EX pVerifyPara,
            uint dwSignerIndex,
            IntPtr pbSignedBlob,
            uint cbSignedBlob,
            IntPtr pbDecoded,
            ref uint pcbDecoded,
            ref IntPtr ppSignerCert
        );

        /// <summary>
        /// rgpbToBeSigned and rgcbToBeSigned are raw pointers to native arrays the caller builds,
        /// one content pointer and one byte length per signed block.
        /// </summary>
        [DllImport("crypt32.dll", EntryPoint = "CryptVerifyDetachedMessageSignature", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern bool CryptVerifyDetachedMessageSignature(
            ref CRYPT_VERIFY_MESSAGE_PARA pVerifyPara,
            uint dwSignerIndex,
            IntPtr pbDetachedSignBlob,
            uint cbDetachedSignBlob,
            uint cToBeSigned,
            IntPtr rgpbToBeSigned,
            IntPtr rgcbToBeSigned,
            ref IntPtr ppSignerCert
        );

        [DllImport("crypt32.dll", EntryPoint = "CryptVerifyDetachedMessageSignature", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern bool CryptVerifyDetachedMessageSignature(
            ref CRYPT_VERIFY_MESSAGE_PARA_EX pVerifyPara,
            uint dwSignerIndex,
            IntPtr pbDetachedSignBlob,
            uint cbDetachedSignBlob,
            uint cToBeSigned,
            IntPtr rgpbToBeSigned,
            IntPtr rgcbToBeSigned,
            ref IntPtr ppSignerCert
        );

        /// <summary>
        /// Bound to the ANSI entry point, so container and provider names are marshaled as
        /// single-byte strings. A null string marshals as a null pointer.
        /// </summary>
        [DllImport("advapi32.dll", EntryPoint = "CryptAcquireContextA", CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern bool CryptAcquireContext(
            ref IntPtr phProv,
            string szContainer,
            string szProvider,
            uint dwProvType,
            uint dwFlags
        );

        [DllImport("advapi32.dll", EntryPoint = "CryptReleaseContext", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern bool CryptReleaseContext(IntPtr hProv, uint dwFlags);

        [DllImport("crypt32.dll", EntryPoint = "CryptEncodeObject", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern bool CryptEncodeObject(
            uint dwCertEncodingType,
            IntPtr lpszStructType,
            IntPtr pvStructInfo,
            IntPtr pbEncoded,
            ref uint pcbEncoded
        );
        [DllImport("crypt32.dll", EntryPoint = "CryptDecodeObject", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern bool CryptDecodeObject(
            uint dwCertEncodingType,
            IntPtr lpszStructType,
            IntPtr pbEncoded,
            uint cbEncoded,
            uint dwFlags,
            IntPtr pvStructInfo,
            ref uint pcbStructInfo
        );
        [DllImport("crypt32.dll", EntryPoint = "CertNameToStrW", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern uint CertNameToStr(
            uint dwCertEncodingType,
            IntPtr pName,
            uint dwStrType,
            IntPtr psz,
            uint csz
        );

        /// <summary>
        /// Managed form of the streaming output callback. crypt32 calls it with each decoded chunk
        /// and sets fFinal on the last one. A false return signals failure to the decoder, which is
        /// why OnStreamOutput always returns true.
        /// </summary>
        public delegate bool StreamOutputCallback(
            IntPtr pvArg,
            IntPtr pbData,
            int cbData,
            bool fFinal
        );

        /// <summary>
        /// Managed form of the signer-certificate lookup. It receives the signer's identifier and
        /// the message's embedded certificate store, and returns a certificate context or zero.
        /// </summary>
        public delegate IntPtr GetSignerCertificateCallback(
            IntPtr pvGetArg,
            uint dwCertEncodingType,
            IntPtr pSignerId,
            IntPtr hMsgCertStore
        );

        /// <summary>
        /// C# structs default to sequential layout, so field order here must match the native
        /// struct: byte count first, then the data pointer.
        /// </summary>
        public struct CRYPT_DATA_BLOB
        {
            public uint cbData;
            public IntPtr pbData;
        }

        /// <summary>
        /// Uses an int count where CRYPT_DATA_BLOB uses uint. Both are four bytes, so the layout is
        /// the same.
        /// </summary>
        public struct CRYPT_OBJID_BLOB
        {
            public int cbData;
            public IntPtr pbData;
        }

        public struct CRYPT_ATTRIBUTE
        {
            public IntPtr pszObjId;
            public uint cValue;
            public IntPtr rgValue;
        }

        /// <summary>
        /// A string field in a struct marshals by default as a pointer to an ANSI string, which is
        /// the form crypt32 expects for an OID such as szOID_RSA_MD5.
        /// </summary>
        public struct CRYPT_ALGORITHM_IDENTIFIER
        {
            public string pszObjId;
            public CRYPT_OBJID_BLOB Parameters;
        }

        /// <summary>
        /// cbSize is filled from Marshal.SizeOf of this struct, so every field, including the
        /// trailing hash-encryption fields, must stay in native order and size for the API to read
        /// the right offsets.
        /// </summary>
        public struct CRYPT_SIGN_MESSAGE_PARA
        {
            public uint cbSize;
            public uint dwMsgEncodingType;
            public IntPtr pSigningCert;
            public CRYPT_ALGORITHM_IDENTIFIER HashAlgorithm;
            public IntPtr pvHashAuxInfo;
            public uint cMsgCert;
            public IntPtr rgpMsgCert;
            public uint cMsgCrl;
            public IntPtr rgpMsgCrl;
            public uint cAuthAttr;
            public IntPtr rgAuthAttr;
            public uint cUnauthAttr;
            public IntPtr rgUnauthAttr;
            public uint dwFlags;
            public uint dwInnerContentType;
            public CRYPT_ALGORITHM_IDENTIFIER HashEncryptionAlgorithm;
            public IntPtr pvHashEncryptionAuxInfo;
        }

        public struct CRYPT_ENCRYPT_MESSAGE_PARA
        {
            public uint cbSize;
            public uint dwMsgEncodingType;
            public IntPtr hCryptProv;
            public CRYPT_ALGORITHM_IDENTIFIER ContentEncryptionAlgorithm;
            public IntPtr pvEncryptionAuxInfo;
            public uint dwFlags;
            public uint dwInnerContentType;
        }

        /// <summary>
        /// rghCertStore points to an unmanaged array of cCertStore store handles. DecryptWithStore
        /// builds it with OffsetPointer and WriteIntPtr.
        /// </summary>
        public struct CRYPT_DECRYPT_MESSAGE_PARA
        {
            public uint cbSize;
            public uint dwMsgAndCertEncodingType;
            public uint cCertStore;
            public IntPtr rghCertStore;
            public uint dwFlags;
        }

        /// <summary>
        /// Identical in layout to CRYPT_VERIFY_MESSAGE_PARA_EX. The only difference is whether the
        /// signer callback is given as a raw pointer or as a delegate.
        /// </summary>
        public struct CRYPT_VERIFY_MESSAGE_PARA
        {
            public uint cbSize;
            public uint dwMsgAndCertEncodingType;
            public IntPtr hCryptProv;
            public IntPtr pfnGetSignerCertificate;
            public IntPtr pvGetArg;
        }

        public struct CRYPT_VERIFY_MESSAGE_PARA_EX
        {
            public uint cbSize;
            public uint dwMsgAndCertEncodingType;
            public IntPtr hCryptProv;
            public GetSignerCertificateCallback pfnGetSignerCertificate;
            public IntPtr pvGetArg;
        }

        /// <summary>
        /// Opens a message for decoding with a stream info block. Decoded content is then handed to
        /// the stream callback instead of being buffered inside crypt32, and a zero message type
        /// lets the API detect the type from the data.
        /// </summary>
        [DllImport("Crypt32.dll", EntryPoint = "CryptMsgOpenToDecode", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern IntPtr CryptMsgOpenToDecode(
            uint dwMsgEncodingType,
            uint dwFlags,
            uint dwMsgType,
            IntPtr hCryptProv,
            IntPtr pRecipientInfo,
            ref CMSG_STREAM_INFO pStreamInfo
        );

        public struct CRYPT_KEY_PROV_INFO
        {
            public IntPtr pwszContainerName;
            public IntPtr pwszProvName;
            public uint dwProvType;
            public uint dwFlags;
            public uint cProvParam;
            public IntPtr rgProvParam;
            public uint dwKeySpec;
        }

        public struct CRYPT_BIT_BLOB
        {
            public int cbData;
            public IntPtr pbData;
            public uint cUnusedBits;
        }

        public struct FILETIME
        {
            public uint dwLowDateTime;
            public uint dwHighDateTime;
        }

        public struct CERT_PUBLIC_KEY_INFO
        {
            public CRYPT_ALGORITHM_IDENTIFIER Algorithm;
            public CRYPT_BIT_BLOB PublicKey;
        }

        public struct CERT_CONTEXT
        {
            public uint dwCertEncodingType;
            public IntPtr pbCertEncoded;
            public uint cbCertEncoded;
            public IntPtr pCertInfo;
            public IntPtr hCertStore;
        }

        /// <summary>
        /// DecryptMessage copies this to unmanaged memory before CMSG_CTRL_DECRYPT.
        /// dwRecipientIndex picks which recipient entry the private key in hCryptProv is used for.
        /// </summary>
        public struct CMSG_CTRL_DECRYPT_PARA
        {
            public uint cbSize;
            public IntPtr hCryptProv;
            public uint dwKeySpec;
            public uint dwRecipientIndex;
        }

        public struct CERT_INFO
        {
            public uint dwVersion;
            public CRYPT_OBJID_BLOB SerialNumber;
            public CRYPT_ALGORITHM_IDENTIFIER SignatureAlgorithm;
            public CRYPT_OBJID_BLOB Issuer;
            public FILETIME NotBefore;
            public FILETIME NotAfter;
            public CRYPT_OBJID_BLOB Subject;
            public CERT_PUBLIC_KEY_INFO SubjectPublicKeyInfo;
            public CRYPT_BIT_BLOB IssuerUniqueId;
            public CRYPT_BIT_BLOB SubjectUniqueId;
            public uint cExtension;
            public IntPtr rgExtension;
        }

        /// <summary>
        /// The delegate in pfnStreamOutput is marshaled to a function pointer that the open message
        /// keeps using. It must stay reachable until the message is closed, which DecryptMessage
        /// ensures with GC.KeepAlive.
        /// </summary>
        public struct CMSG_STREAM_INFO
        {
            public int cbContent;
            public StreamOutputCallback pfnStreamOutput;
            public IntPtr pvArg;
        }

        [DllImport("Crypt32.dll", EntryPoint = "CryptMsgClose", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern bool CryptMsgClose(IntPtr hCryptMsg);

        /// <summary>
        /// The managed array is pinned only for this call. The full input is passed in one call
        /// with fFinal true in this class.
        /// </summary>
        [DllImport("Crypt32.dll", EntryPoint = "CryptMsgUpdate", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern bool CryptMsgUpdate(
            IntPtr hCryptMsg,
            byte[] pbData,
            uint cbData,
            bool fFinal
        );

        [DllImport("Crypt32.dll", EntryPoint = "CryptMsgGetParam", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern bool CryptMsgGetParam(
            IntPtr hCryptMsg,
            uint dwParamType,
            uint dwIndex,
            IntPtr pvData,
            ref uint pcbData
        );

        [DllImport("Crypt32.dll", EntryPoint = "CryptMsgControl", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern bool CryptMsgControl(
            IntPtr hCryptMsg,
            uint dwFlags,
            uint dwCtrlType,
            IntPtr pvCtrlPara
        );

        public struct CERT_EXTENSION
        {
            public string pszObjId;
            public bool fCritical;
            public CRYPT_DATA_BLOB Value;
        }

        /// <summary>
        /// The last ref parameter reports whether the caller must release the returned provider.
        /// DecryptMessage checks it before calling CryptReleaseContext.
        /// </summary>
        [DllImport("Crypt32.dll", EntryPoint = "CryptAcquireCertificatePrivateKey", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern bool CryptAcquireCertificatePrivateKey(
            IntPtr pCert,
            uint dwFlags,
            IntPtr pvParameters,
            ref IntPtr phCryptProvOrNCryptKey,
            ref uint pdwKeySpec,
            ref bool pfCallerFreeProvOrNCryptKey
        );

        [DllImport("Crypt32.dll", EntryPoint = "CertGetSubjectCertificateFromStore", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern IntPtr CertGetSubjectCertificateFromStore(
            IntPtr hCertStore,
            uint dwCertEncodingType,
            IntPtr pCertId
        );

        [DllImport("advapi32.dll", EntryPoint = "CryptCreateHash", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern bool CryptCreateHash(
            IntPtr hProv,
            uint Algid,
            IntPtr hKey,
            uint dwFlags,
            ref IntPtr phHash
        );

        [DllImport("advapi32.dll", EntryPoint = "CryptHashData", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern bool CryptHashData(
            IntPtr hHash,
            byte[] pbData,
            uint dwDataLen,
            uint dwFlags
        );

        [DllImport("advapi32.dll", EntryPoint = "CryptDestroyHash", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern bool CryptDestroyHash(
            IntPtr hHash
        );

        [DllImport("advapi32.dll", EntryPoint = "CryptGetHashParam", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern bool CryptGetHashParam(
            IntPtr hHash,
            uint dwParam,
            byte[] pbData,
            ref uint pdwDataLen,
            uint dwFlags
        );

        /// <summary>
        /// Appends each decoded chunk to m_decodedBuffer at m_decodedLength. The capacity test runs
        /// first. With a 1000-byte input, capacity is 2000, and a chunk is copied only while length
        /// plus cbData stays below 1999. A chunk that would reach that point is not copied, but
        /// true is still returned so decoding goes on.
        /// </summary>
        private bool OnStreamOutput(IntPtr pvArg, IntPtr pbData, int cbData, bool fFinal)
        {
            if (m_decodedLength + cbData >= m_decodedCapacity - 1)
            {
                return true;
            }

            // Zero-length chunks, such as a final call that carries no data, leave the buffer
            // unchanged.
            if (cbData == 0)
            {
                return true;
            }

            Marshal.Copy(pbData, m_decodedBuffer, (int)m_decodedLength, cbData);
            m_decodedLength += (uint)cbData;
            return true;
        }

        /// <summary>
        /// Looks up the certificate matching the signer identifier in the message's own store. The
        /// same pointer is stored in SignerCertificate and returned to crypt32 for the check. A
        /// zero result from the lookup is passed through.
        /// </summary>
        private IntPtr OnGetSignerCertificate(IntPtr pvGetArg, 
			uint dwCertEncodingType, 
			IntPtr pSignerId, 
			IntPtr hMsgCertStore)
        {
            IntPtr lPtr = CertGetSubjectCertificateFromStore(hMsgCertStore, dwCertEncodingType, pSignerId);
            SignerCertificate = new Certificate();
            SignerCertificate.Context = lPtr;

            return lPtr;
        }

        /// <summary>
        /// Checks a signed mail. A multipart/signed Content-Type goes to VerifyDetachedSignature.
        /// Otherwise the last attachment is treated as a PKCS #7 signed blob whose embedded content
        /// is extracted, prefixed with missing outer headers and, when loadContent is true, loaded
        /// back into the mail. The signer's certificate context is returned inside a Certificate.
        /// </summary>
        protected internal static Certificate VerifySignature(
            Mail mail,
            bool loadContent
        )
        {
            // ToLower plus IndexOf makes this a case-insensitive substring match, so parameters
            // after the media type do not affect it.
            if (mail.Headers.GetValueOfKey("Content-Type").ToLower().IndexOf("multipart/signed") != -1) {
                return VerifyDetachedSignature(mail);
            }

            Attachment[] lArray = mail.Attachments;

            // With no attachments there is no signature blob to read, so a plain Exception is
            // thrown before any unmanaged memory is allocated.
            if (lArray.Length <= 0)
            {
                throw new Exception("Invalid message signature");
            }

            // Only the last attachment is read as the signed blob. Any earlier attachments are
            // ignored here.
            Attachment lAttachment = lArray[lArray.Length - 1];
            IntPtr lPtr1 = IntPtr.Zero;
            uint lUint1 = 0;
            IntPtr lPtr2 = IntPtr.Zero;
            IntPtr lPtr3 = IntPtr.Zero;

            try
            {

                // The native API takes a raw pointer, so the blob is copied to unmanaged memory.
                // The finally block frees that copy.
                byte[] lArray1 = lAttachment.Content;
                lPtr1 = Marshal.AllocHGlobal(lArray1.Length);
                Marshal.Copy(lArray1, 0, lPtr1, lArray1.Length);

                // A zero provider and a null callback make crypt32 use its default provider and
                // find the signer among the certificates carried in the message.
                CRYPT_VERIFY_MESSAGE_PARA lMessageParam = new CRYPT_VERIFY_MESSAGE_PARA();
                lMessageParam.dwMsgAndCertEncodingType = PKCS_7_ASN_ENCODING | X509_ASN_ENCODING;
                lMessageParam.cbSize = (uint)Marshal.SizeOf(typeof(CRYPT_VERIFY_MESSAGE_PARA));
                lMessageParam.pvGetArg = IntPtr.Zero;
                lMessageParam.pfnGetSignerCertificate = IntPtr.Zero;
                lMessageParam.hCryptProv = IntPtr.Zero;
                uint lUint2 = 0;

                lUint1 = (uint)lArray1.Length;
                // Size query: lPtr3 is still zero, so on success only lUint2 is filled with the
                // length of the embedded content.
                bool lVerified = CryptVerifyMessageSignature(ref lMessageParam, 0, lPtr1, lUint1, lPtr3, ref lUint2, ref lPtr2);
                // The size query can already hand back a signer context. It is freed here so that
                // only the context from the second call is returned.
                if (lPtr2 != IntPtr.Zero)
                {
                    CertFreeCertificateContext(lPtr2);
                    lPtr2 = IntPtr.Zero;
                }

                if (!lVerified)
                {
                    throw new Win32Exception();
                }

                // Second call into a buffer of the reported size. lUint2 is rewritten with the
                // exact byte count used below.
                lPtr3 = Marshal.AllocHGlobal((int)lUint2);
                if (!CryptVerifyMessageSignature(ref lMessageParam, 0, lPtr1, lUint1, lPtr3, ref lUint2, ref lPtr2))
                {
                    throw new Win32Exception();
                }

                lArray1 = new byte[(int)lUint2];
                Marshal.Copy(lPtr3, lArray1, 0, lArray1.Length);

                // Wraps the decoded content so MimeHeaderReader can search its header block.
                MimeBuffer zEmlResult = (MimeBuffer)lArray1;

                // Header merge: each of these eight names that is missing from the inner content
                // but present and non-blank on the outer mail is written as a "Name:value" line
                // with CRLF ahead of the content.
                string[] lHeaders = new string[8] {"Received", "Reply-To", "Message-ID",
                    "From", "To", "Cc", "Date", "Subject" };

                StringBuilder lStringBuilder = new StringBuilder();
                int StartPos = 0;
                int EndPos = 0;
                string val = "";
                int hLen = lHeaders.Length;
                HeaderCollection emlHeader = mail.Headers;
                for(int hIndex = 0; hIndex < hLen; hIndex++)
                {
                    // A true result means the inner content already has the header. Its value is
                    // kept and the outer one is not copied.
                    bool res = MimeHeaderReader.FindHeader(zEmlResult, lHeaders[hIndex], ref val, ref StartPos, ref EndPos);
                    if (res)
                    {
                        continue;
                    }

                    // Surrounding spaces, tabs and line breaks are trimmed, so an outer header
                    // holding only whitespace counts as empty and is skipped.
                    val = emlHeader.GetValueOfKey(lHeaders[hIndex]).Trim(" \r\n\t".ToCharArray());
                    if(val.Length <= 0)
                    {
                        continue;
                    }

                    lStringBuilder.Append(lHeaders[hIndex]);
                    lStringBuilder.Append(":");
                    lStringBuilder.Append(val);
                    lStringBuilder.Append("\r\n");
                }

                // Result size is prefix length plus content length. If only Subject "Hi" is
                // copied, the prefix "Subject:Hi\r\n" is 12 characters, so the array is 12 +
                // lUint2 bytes.
                lArray1 = new byte[lStringBuilder.Length + lUint2];
                if (lStringBuilder.Length > 0)
                {
                    byte[] lHeaderBytes = System.Text.Encoding.Default.GetBytes(lStringBuilder.ToString());
                    Buffer.BlockCopy(lHeaderBytes, 0, lArray1, 0, lHeaderBytes.Length);
                }

                // The decoded content goes right after the prefix, so the merged array reads as
                // one message with the added headers at the top.
                Marshal.Copy(lPtr3, lArray1, lStringBuilder.Length, (int)lUint2);

                // When loadContent is false the mail is left unchanged and only the signer
                // certificate is returned.
                if (loadContent)
                {
                    mail.Load(lArray1);
                }

                Certificate lCert = new Certificate();
                // The signer context from the second call is not freed in this method. It is
                // handed to the returned Certificate.
                lCert.m_hCertContext = lPtr2;
                return lCert;
            }
            finally
            {
                // Runs on success and on any exception, releasing both unmanaged buffers. A zero
                // pointer means the buffer was never allocated.
                if (lPtr1 != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(lPtr1);
                    lPtr1 = IntPtr.Zero;
                }

                if (lPtr3 != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(lPtr3);
                    lPtr3 = IntPtr.Zero;
                }
            }
        }

		
		/// <summary>
		/// Adds a byte offset to a pointer using 32-bit arithmetic when pointers are four bytes and
		/// 64-bit otherwise. DecryptWithStore uses it to reach slot i of a handle array at i *
		/// IntPtr.Size, for example 16 bytes for slot 2 on a 64-bit process.
		/// </summary>
		private static IntPtr OffsetPointer(
            IntPtr ptr, int offset)
        {
            if(
                Marshal.SizeOf(typeof(IntPtr))
                ==
                Marshal.SizeOf(typeof(int))
                )
            {
                return new IntPtr(ptr.ToInt32() + offset);
            }
            else
            {
                return new IntPtr(ptr.ToInt64() + offset);
            }
        }

        /// <summary>
        /// Checks a multipart/signed mail. The last attachment is the detached signature. The
        /// signed bytes are the first part of the mail's raw content, from the start of the part
        /// after the boundary up to just before the signature attachment. Both are passed to
        /// CryptVerifyDetachedMessageSignature as one block.
        /// </summary>
        protected internal static Certificate VerifyDetachedSignature(
            Mail mail)
        {
			Attachment[] lArray = mail.Attachments;

            if (lArray.Length <= 0)
            {
                throw new Exception("Invalid message signature");
            }

            Attachment lAttachment = lArray[lArray.Length - 1];
			// The boundary marker is applied to the raw content. When NextSegment finds a segment,
			// its offset becomes the start of the signed bytes; otherwise the buffer's own offset
			// is used.
			MimeBuffer zMsg = (MimeBuffer)mail.Content;
			zMsg += mail.BoundaryMarker;
			int EmlHeaderIndex = zMsg.Offset;
			MimeBuffer zAttachment;
			if((zAttachment = zMsg.NextSegment()) != null)
            {
				EmlHeaderIndex = zAttachment.Offset;
			}
			// Length of the signed bytes. With a start of 100 and a signature attachment starting
			// at 540, this is 440.
			int signedDataPriorIndex = lAttachment.m_startIndex - EmlHeaderIndex;

            // Drops the two line-break bytes before the boundary line that opens the signature
            // part, so 440 becomes 438. Lengths of 2 or less are kept as they are.
            if (signedDataPriorIndex > 2)
            {
                //skip \r\n
                signedDataPriorIndex = signedDataPriorIndex - 2;
            }

            // pdata holds the native array of one content pointer and pcount the native array of
            // one 32-bit length. Each allocation has room for two pointers.
            IntPtr pdata = Marshal.AllocHGlobal(2 * IntPtr.Size);
            IntPtr pcount = Marshal.AllocHGlobal(2 * IntPtr.Size);
            IntPtr lHeadersPtr = Marshal.AllocHGlobal(signedDataPriorIndex);
            // The signed bytes are copied straight from the mail's raw content starting at the
            // computed start offset.
            Marshal.Copy(mail.Content, EmlHeaderIndex, lHeadersPtr, signedDataPriorIndex);

            Marshal.WriteIntPtr(pdata, lHeadersPtr);
            Marshal.WriteInt32(pcount, signedDataPriorIndex);

            //dependent detached signature
            byte[] pbtdax_content = lAttachment.Content;
            IntPtr lPtr1 = Marshal.AllocHGlobal(pbtdax_content.Length);
            uint lUint1 = (uint)pbtdax_content.Length;
            // Passed as the number of to-be-signed blocks, which matches the single entry written
            // to pdata and pcount.
            uint cCerts = 1;
            IntPtr certContext = IntPtr.Zero;

            Marshal.Copy(pbtdax_content, 0, lPtr1, pbtdax_content.Length);
            CRYPT_VERIFY_MESSAGE_PARA lMessageParam = new CRYPT_VERIFY_MESSAGE_PARA();
            lMessageParam.dwMsgAndCertEncodingType = PKCS_7_ASN_ENCODING | X509_ASN_ENCODING;
            lMessageParam.cbSize = (uint)Marshal.SizeOf(typeof(CRYPT_VERIFY_MESSAGE_PARA));
            lMessageParam.pvGetArg = IntPtr.Zero;
            lMessageParam.pfnGetSignerCertificate = IntPtr.Zero;
            lMessageParam.hCryptProv = IntPtr.Zero;
            // On failure all four unmanaged blocks are freed before throwing, so the
            // Win32Exception built afterwards still reads the error left by the verify call.
            if (!CryptVerifyDetachedMessageSignature(ref lMessageParam, 0, lPtr1, lUint1, cCerts, pdata, pcount, ref certContext))
            {
                Marshal.FreeHGlobal(lPtr1);
                Marshal.FreeHGlobal(pdata);
                Marshal.FreeHGlobal(pcount);
                Marshal.FreeHGlobal(lHeadersPtr);
                throw new Win32Exception();
            }

            Marshal.FreeHGlobal(lPtr1);
            Marshal.FreeHGlobal(pdata);
            Marshal.FreeHGlobal(pcount);
            Marshal.FreeHGlobal(lHeadersPtr);
            
            // The signer context returned by crypt32 is handed to the caller inside a new
            // Certificate.
            Certificate cert = new Certificate();
            cert.m_hCertContext = certContext;
            return cert;
        }

        /// <summary>
        /// Same flow as VerifySignature, but crypt32 asks OnGetSignerCertificate for the signer,
        /// which records it in SignerCertificate on this instance. The mail is always reloaded with
        /// the merged content because there is no loadContent switch.
        /// </summary>
        protected internal Certificate VerifySignatureByCallback(Mail mail)
        {
            if (mail.Headers.GetValueOfKey("Content-Type").ToLower().IndexOf("multipart/signed") != -1)
            {
                return VerifyDetachedSignatureByCallback(mail);
            }

            Attachment[] lArray = mail.Attachments;

            if (lArray.Length <= 0)
            {
                throw new Exception("Invalid message signature");
            }

            Attachment lAttachment = lArray[lArray.Length - 1];

            IntPtr lPtr1 = IntPtr.Zero;
            uint lUint1 = 0;
            IntPtr lPtr2 = IntPtr.Zero;
            IntPtr lPtr3 = IntPtr.Zero;

            try
            {
                byte[] lArray1 = lAttachment.Content;
                lPtr1 = Marshal.AllocHGlobal(lArray1.Length);

                Marshal.Copy(lArray1, 0, lPtr1, lArray1.Length);

                CRYPT_VERIFY_MESSAGE_PARA_EX lMessageParam = new CRYPT_VERIFY_MESSAGE_PARA_EX();

                lMessageParam.dwMsgAndCertEncodingType = PKCS_7_ASN_ENCODING | X509_ASN_ENCODING;
                lMessageParam.cbSize = (uint)Marshal.SizeOf(typeof(CRYPT_VERIFY_MESSAGE_PARA_EX));
                lMessageParam.hCryptProv = IntPtr.Zero;
                // The delegate lives in a local struct that stays in scope across both verify
                // calls, so it stays reachable while native code may call it.
                lMessageParam.pfnGetSignerCertificate = new GetSignerCertificateCallback(OnGetSignerCertificate);
                lMessageParam.pvGetArg = IntPtr.Zero;
                uint lUint2 = 0;

                lUint1 = (uint)lArray1.Length;
                // Both this size query and the second call invoke the callback, so
                // SignerCertificate ends up holding the lookup from the second call.
                bool lVerified = CryptVerifyMessageSignature(ref lMessageParam, 0, lPtr1, lUint1, lPtr3, ref lUint2, ref lPtr2);
                if (lPtr2 != IntPtr.Zero)
                {
                    CertFreeCertificateContext(lPtr2);
                    lPtr2 = IntPtr.Zero;
                }

                if (!lVerified)
                {
                    throw new Win32Exception();
                }

                lPtr3 = Marshal.AllocHGlobal((int)lUint2);
                if (!CryptVerifyMessageSignature(ref lMessageParam, 0, lPtr1, lUint1, lPtr3, ref lUint2, ref lPtr2))
                {
                    throw new Win32Exception();
                }

                lArray1 = new byte[(int)lUint2];
                Marshal.Copy(lPtr3, lArray1, 0, lArray1.Length);

                MimeBuffer zEmlResult = (MimeBuffer)lArray1;

                string[] lHeaders = new string[8] {"Received", "Reply-To", "Message-ID",
                    "From", "To", "Cc", "Date", "Subject" };

                StringBuilder lStringBuilder = new StringBuilder();
                int StartPos = 0;
                int EndPos = 0;
                string val = "";
                int hLen = lHeaders.Length;
                HeaderCollection emlHeader = mail.Headers;
                for (int hIndex = 0; hIndex < hLen; hIndex++)
                {
                    bool res = MimeHeaderReader.FindHeader(zEmlResult, lHeaders[hIndex], ref val, ref StartPos, ref EndPos);
                    if (res)
                    {
                        continue;
                    }

                    val = emlHeader.GetValueOfKey(lHeaders[hIndex]).Trim(" \r\n\t".ToCharArray());
                    if (val.Length <= 0)
                    {
                        continue;
                    }

                    lStringBuilder.Append(lHeaders[hIndex]);
                    lStringBuilder.Append(":");
                    lStringBuilder.Append(val);
                    lStringBuilder.Append("\r\n");
                }

                lArray1 = new byte[lStringBuilder.Length + lUint2];
                if (lStringBuilder.Length > 0)
                {
                    byte[] lHeaderBytes = System.Text.Encoding.Default.GetBytes(lStringBuilder.ToString());
                    Buffer.BlockCopy(lHeaderBytes, 0, lArray1, 0, lHeaderBytes.Length);
                }

                Marshal.Copy(lPtr3, lArray1, lStringBuilder.Length, (int)lUint2);

                // Unlike VerifySignature, the mail is always replaced with the header-merged
                // content on success.
                mail.Load(lArray1);

                Certificate lCert = new Certificate();
                lCert.m_hCertContext = lPtr2;
                return lCert;

            }
            finally
            {
                if (lPtr1 != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(lPtr1);
                    lPtr1 = IntPtr.Zero;
                }

                if (lPtr3 != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(lPtr3);
                    lPtr3 = IntPtr.Zero;
                }
            }
        }

        //verify detached signature
        protected internal Certificate VerifyDetachedSignatureByCallback(Mail mail)
        {
            // Detached-signature check that routes the signer lookup through
            // OnGetSignerCertificate. The signed byte range is computed exactly as in
            // VerifyDetachedSignature.
            Attachment[] lArray = mail.Attachments;

            if (lArray.Length <= 0)
            {
                throw new Exception("Invalid message signature");
            }

            Attachment lAttachment = lArray[lArray.Length - 1];
			MimeBuffer zMsg = (MimeBuffer)mail.Content;
			zMsg += mail.BoundaryMarker;
			int EmlHeaderIndex = zMsg.Offset;
			MimeBuffer zAttachment;
			if((zAttachment = zMsg.NextSegment()) != null)
            {
				EmlHeaderIndex = zAttachment.Offset;
			}
			int signedDataPriorIndex = lAttachment.m_startIndex - EmlHeaderIndex;


            if (signedDataPriorIndex > 2)
            {
                //skip \r\n
                signedDataPriorIndex = signedDataPriorIndex - 2;
            }

            IntPtr pdata = Marshal.AllocHGlobal(2 * IntPtr.Size);
            IntPtr pcount = Marshal.AllocHGlobal(2 * IntPtr.Size);
            IntPtr lHeadersPtr = Marshal.AllocHGlobal(signedDataPriorIndex);
            Marshal.Copy(mail.Content, EmlHeaderIndex, lHeadersPtr, signedDataPriorIndex);

            Marshal.WriteIntPtr(pdata, lHeadersPtr);
            Marshal.WriteInt32(pcount, signedDataPriorIndex);

            //dependent detached signature
            byte[] pbtdax_content = lAttachment.Content;
            IntPtr lPtr1 = Marshal.AllocHGlobal(pbtdax_content.Length);
            uint lUint1 = (uint)pbtdax_content.Length;
            uint cCerts = 1;
            IntPtr certContext = IntPtr.Zero;

            Marshal.Copy(pbtdax_content, 0, lPtr1, pbtdax_content.Length);
            CRYPT_VERIFY_MESSAGE_PARA_EX lMessageParam = new CRYPT_VERIFY_MESSAGE_PARA_EX();
            lMessageParam.dwMsgAndCertEncodingType = PKCS_7_ASN_ENCODING | X509_ASN_ENCODING;
            lMessageParam.cbSize = (uint)Marshal.SizeOf(typeof(CRYPT_VERIFY_MESSAGE_PARA_EX));
            lMessageParam.hCryptProv = IntPtr.Zero;
            // The callback is the only difference from the static detached check. It records the
            // signer in SignerCertificate during the call.
            lMessageParam.pfnGetSignerCertificate = new GetSignerCertificateCallback(OnGetSignerCertificate);
            lMessageParam.pvGetArg = IntPtr.Zero;
            if (!CryptVerifyDetachedMessageSignature(ref lMessageParam, 0, lPtr1, lUint1, cCerts, pdata, pcount, ref certContext))
            {
                Marshal.FreeHGlobal(lPtr1);
                Marshal.FreeHGlobal(pdata);
                Marshal.FreeHGlobal(pcount);
                Marshal.FreeHGlobal(lHeadersPtr);
                throw new Win32Exception();
            }

            Marshal.FreeHGlobal(lPtr1);
            Marshal.FreeHGlobal(pdata);
            Marshal.FreeHGlobal(pcount);
            Marshal.FreeHGlobal(lHeadersPtr);

            Certificate cert = new Certificate();
            cert.m_hCertContext = certContext;
            return cert;
        }

        /// <summary>
        /// Decrypts an enveloped message by streaming it through crypt32. A recipient entry is
        /// matched to a certificate with a private key, decryption for that entry is triggered, and
        /// the callback collects the plaintext. Missing outer headers are then prefixed as in the
        /// verify methods. With no certificate given, the "my" stores of the current user and then
        /// the local machine are searched, and the certificate found there is unloaded at the end.
        /// </summary>
        protected internal byte[] DecryptMessage(
            Mail mail, Certificate certificate, byte[] data)
        {
            bool localSignCert = false;
            if (certificate == null)
            {
                localSignCert = true;
            }

            CMSG_STREAM_INFO lParams1;
            lParams1 = new CMSG_STREAM_INFO();
            // The stream info tells crypt32 the full input size up front and supplies the callback
            // that receives decoded chunks.
            lParams1.cbContent = data.Length;
            lParams1.pfnStreamOutput = new StreamOutputCallback(OnStreamOutput);

            IntPtr lPtr1 = IntPtr.Zero;
            IntPtr lPtr2 = IntPtr.Zero;

            bool lbool1 = false;
            IntPtr lPtr3 = IntPtr.Zero;

            try
            {
                // Plaintext is assumed to fit in twice the ciphertext length. A 3000-byte input
                // gives a 6000-byte capacity and a 6001-byte buffer.
                m_decodedCapacity = (uint)(data.Length * 2);
                m_decodedLength = 0;

                m_decodedBuffer = new byte[m_decodedCapacity + 1];

                // Message type zero with no recipient info lets crypt32 detect the enveloped type
                // from the data. A zero handle means the open failed.
                lPtr3 = CryptMsgOpenToDecode(PKCS_7_ASN_ENCODING | X509_ASN_ENCODING, 0, 0, IntPtr.Zero, IntPtr.Zero, ref lParams1);
                if (lPtr3 == IntPtr.Zero)
                {
                    throw new Win32Exception();
                }

                // The whole input is passed at once with fFinal true, so the envelope header,
                // including recipient entries, is parsed before the queries below.
                if (!CryptMsgUpdate(lPtr3, data, (uint)data.Length, true))
                {
                    throw new Win32Exception();
                }

                uint bufLen = (uint)0;
                // Size query for the recipient count. The second call reads it into a buffer one
                // byte larger than reported.
                if (!CryptMsgGetParam(lPtr3, CMSG_RECIPIENT_COUNT_PARAM, 0, lPtr1, ref bufLen))
                {
                    throw new Win32Exception();
                }

                lPtr1 = Marshal.AllocHGlobal((int)bufLen + 1);
                if (!CryptMsgGetParam(lPtr3, CMSG_RECIPIENT_COUNT_PARAM, 0, lPtr1, ref bufLen))
                {
                    throw new Win32Exception();
                }

                // The count is a 32-bit value at the start of the returned buffer.
                int certCount = Marshal.ReadInt32(lPtr1);

                Marshal.FreeHGlobal(lPtr1);
                lPtr1 = IntPtr.Zero;

                bool lbool2 = false;
                int lInt1 = 0;

                // Walks the recipient entries in order and stops at the first one whose
                // certificate can be found. lInt1 keeps that index for the decrypt control.
                for (int i = 0; i < certCount; i++)
                {
                    lInt1 = i;
                    // Each recipient's info has its own size, so the same query-then-allocate
                    // pattern repeats per entry, reusing bufLen.
                    if (!CryptMsgGetParam(lPtr3, CMSG_RECIPIENT_INFO_PARAM, (uint)i, lPtr1, ref bufLen))
                    {
                        throw new Win32Exception();
                    }

                    lPtr1 = Marshal.AllocHGlobal((int)bufLen + 1);
                    if (!CryptMsgGetParam(lPtr3, CMSG_RECIPIENT_INFO_PARAM, (uint)i, lPtr1, ref bufLen))
                    {
                        throw new Win32Exception();
                    }

                    try
                    {
                        // Without a caller-supplied certificate, a lookup failure in the current
                        // user's store falls back to the local machine's store. An exception from
                        // both leaves lbool2 false and the loop goes on to the next recipient.
                        if (localSignCert)
                        {
                            certificate = new Certificate();
                            try
                            {
                                certificate.FindCertId(lPtr1, Certificate.CertificateStoreLocation.CERT_SYSTEM_STORE_CURRENT_USER, "my");
                            }
                            catch
                            {
                                certificate.FindCertId(lPtr1, Certificate.CertificateStoreLocation.CERT_SYSTEM_STORE_LOCAL_MACHINE, "my");

                            }
                        } else {
                            // A caller-supplied certificate is checked against the recipient
                            // entry. Any exception means this entry is not a match.
                            certificate.FindCertId(lPtr1);
                        }

                        lbool2 = true;
                    }
                    catch
                    {
                    }

                    // The recipient info buffer is freed on every pass, found or not. Zeroing it
                    // keeps the finally block from freeing it again.
                    Marshal.FreeHGlobal(lPtr1);
                    lPtr1 = IntPtr.Zero;

                    if (lbool2)
                    {
                        break;
                    }
                }

                // Every recipient was tried and none matched, so decryption cannot go on.
                if (!lbool2)
                {
                    throw new Win32Exception((int)CRYPT_E_NO_DECRYPT_CERT);
                }

                uint dwKeySpec = 0;
                // Gets the matched certificate's private key provider and key spec. lbool1 records
                // whether this method must release the provider afterwards.
                if (!CryptAcquireCertificatePrivateKey(certificate.Context, 0, IntPtr.Zero, ref lPtr2, ref dwKeySpec, ref lbool1))
                {
                    throw new Win32Exception();
                }

                CMSG_CTRL_DECRYPT_PARA signParam = new CMSG_CTRL_DECRYPT_PARA();
                signParam.cbSize = (uint)Marshal.SizeOf(typeof(CMSG_CTRL_DECRYPT_PARA));
                signParam.hCryptProv = lPtr2;
                signParam.dwKeySpec = dwKeySpec;
                // The index of the matched recipient tells crypt32 which encrypted key to unwrap
                // with this private key.
                signParam.dwRecipientIndex = (uint)lInt1;

                // The control call takes a raw pointer, so the struct is copied to unmanaged
                // memory first and freed on both outcomes.
                IntPtr pPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(CMSG_CTRL_DECRYPT_PARA)));
                Marshal.StructureToPtr(signParam, pPtr, true);

                // Decryption runs inside this call, and OnStreamOutput receives the plaintext
                // chunks, filling m_decodedBuffer and m_decodedLength.
                if (!CryptMsgControl(lPtr3, 0, CMSG_CTRL_DECRYPT, pPtr))
                {
                    // The error code is read before FreeHGlobal so that no later call can replace
                    // it.
                    int err = GetLastWin32Error();
                    Marshal.FreeHGlobal(pPtr);
                    throw new Win32Exception(err);
                }
                Marshal.FreeHGlobal(pPtr);

                StringBuilder lStringBuilder = new StringBuilder();
                string[] lHeaders = new string[8] {"Received", "Reply-To", "Message-ID",
                    "From", "To", "Cc", "Date", "Subject" };

                int StartPos = 0;
                int EndPos = 0;
                string val = "";
                int hLen = lHeaders.Length;
                HeaderCollection emlHeader = mail.Headers;
                // Header lookup runs over the whole decoded buffer object, while only the first
                // m_decodedLength bytes are copied into the result.
                MimeBuffer emlMsg = (MimeBuffer)m_decodedBuffer;
                for (int hIndex = 0; hIndex < hLen; hIndex++)
                {
                    bool res = MimeHeaderReader.FindHeader(emlMsg, lHeaders[hIndex], ref val, ref StartPos, ref EndPos);
                    if (res)
                    {
                        continue;
                    }

                    val = emlHeader.GetValueOfKey(lHeaders[hIndex]).Trim(" \r\n\t".ToCharArray());
                    if (val.Length <= 0)
                    {
                        continue;
                    }

                    lStringBuilder.Append(lHeaders[hIndex]);
                    lStringBuilder.Append(":");
                    lStringBuilder.Append(val);
                    lStringBuilder.Append("\r\n");
                }

                // Result size is the header prefix plus the bytes the callback actually wrote, not
                // the buffer's capacity.
                byte[] lArray1 = new byte[lStringBuilder.Length + m_decodedLength];
                if (lStringBuilder.Length > 0)
                {
                    byte[] lArray = System.Text.Encoding.Default.GetBytes(lStringBuilder.ToString());
                    Buffer.BlockCopy(lArray, 0, lArray1, 0, lArray.Length);
                }

                Buffer.BlockCopy(m_decodedBuffer, 0, lArray1, lStringBuilder.Length, (int)m_decodedLength);

                // The decode buffer is released and the counters reset, so a later call on this
                // instance starts empty.
                m_decodedLength = 0;
                m_decodedCapacity = 0;
                m_decodedBuffer = null;

                // Closing the message here and zeroing the handle keeps the finally block from
                // closing it again. The same applies to the provider released next.
                CryptMsgClose(lPtr3);
                lPtr3 = IntPtr.Zero;

                if (lPtr2 != IntPtr.Zero && lbool1)
                {
                    CryptReleaseContext(lPtr2, 0);

                    lPtr2 = IntPtr.Zero;
                }

                if (certificate != null && localSignCert)
                {
                    certificate.Unload();
                }

                return lArray1;
            }
            finally
            {
                if (lPtr1 != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(lPtr1);
                    lPtr1 = IntPtr.Zero;
                }

                if (lPtr2 != IntPtr.Zero && lbool1)
                {
                    CryptReleaseContext(lPtr2, 0);

                    lPtr2 = IntPtr.Zero;
                }

                if (certificate != null && localSignCert)
                {
                    certificate.Unload();
                }

                if (lPtr3 != IntPtr.Zero)
                {
                    CryptMsgClose(lPtr3);
                    lPtr3 = IntPtr.Zero;
                }

                // Keeps the stream callback delegate alive until after the message handle is
                // closed, because crypt32 holds a native pointer to it while the message is open.
                GC.KeepAlive(lParams1.pfnStreamOutput);
            }
        }

        /// <summary>
        /// Decrypts with CryptDecryptMessage, which finds the recipient's private key through the
        /// given certificate stores. If certStore is zero, two system stores named "My" are opened
        /// and searched instead. The plaintext then gets the same missing-header prefix as the
        /// other methods.
        /// </summary>
        protected internal static byte[] DecryptWithStore(
            Mail mail, IntPtr certStore, byte[] data)
        {
            // A caller-supplied store is used alone and is not closed by this method.
            IntPtr[] pcerts = new IntPtr[1];
            pcerts[0] = certStore;

            IntPtr lPtr1 = IntPtr.Zero;
            IntPtr lPtr2 = IntPtr.Zero;

            // Opens two stores named "My" with different flag sets. The decrypt call searches
            // whichever of them open.
            if (certStore == IntPtr.Zero) {
                uint lUint2 = 65536;
                lUint2 |= 16384;
                lUint2 |= 32768;

                IntPtr lStoreName = Marshal.StringToBSTR("My");
                IntPtr lProvider = new IntPtr(10);
                lPtr1 = CertOpenStore(lProvider, 0, IntPtr.Zero, lUint2, lStoreName);

                // Each open's error is captured right away, because later calls can overwrite the
                // last-error value.
                int lErr = GetLastWin32Error();

                lUint2 = 131072;
                lUint2 |= 16384;
                lUint2 |= 32768;

                lPtr2 = CertOpenStore(lProvider, 0, IntPtr.Zero, lUint2, lStoreName);

                int lErr2 = GetLastWin32Error();
                // The first open's error is kept when it is non-zero. The second open's error is
                // used only when the first reported none.
                if (lErr == 0)
                {
                    lErr = lErr2;
                }

                // The store name string is needed only by the two open calls, so it is freed once
                // both have run.
                Marshal.FreeBSTR(lStoreName);

                // An exception is thrown only when both opens fail. One open store is enough to
                // try decryption.
                if (lPtr2 == IntPtr.Zero)
                {
                    if (lPtr1 == IntPtr.Zero)
                    {
                        throw new Win32Exception(lErr);
                    }
                }

                // With both stores open, the second-opened store is placed first in the search
                // array.
                if (lPtr2 != IntPtr.Zero && lPtr1 != IntPtr.Zero)
                {
                    pcerts = new IntPtr[2];

                    pcerts[0] = lPtr2;
                    pcerts[1] = lPtr1;
                } else {
                    pcerts[0] = (lPtr2 != IntPtr.Zero) ? lPtr2 : lPtr1;
                }
            }

            CRYPT_DECRYPT_MESSAGE_PARA lMsg = new CRYPT_DECRYPT_MESSAGE_PARA();
            lMsg.cbSize = (uint)Marshal.SizeOf(typeof(CRYPT_DECRYPT_MESSAGE_PARA));
            lMsg.dwMsgAndCertEncodingType = PKCS_7_ASN_ENCODING | X509_ASN_ENCODING;
            // The store handles go into a native array because the parameter struct takes a
            // pointer plus a count.
            lMsg.cCertStore = (uint)pcerts.Length;
            lMsg.rghCertStore = Marshal.AllocHGlobal(IntPtr.Size * pcerts.Length);

            for (int i = 0; i < pcerts.Length; i++)
            {
                Marshal.WriteIntPtr(OffsetPointer(lMsg.rghCertStore, i * IntPtr.Size), pcerts[i]);
            }

            // The ciphertext is copied to unmanaged memory, allocated one byte larger than the
            // data.
            IntPtr pMsg = Marshal.AllocHGlobal(data.Length + 1);

            Marshal.Copy(data, 0, pMsg, data.Length);

            IntPtr pDecrypted = IntPtr.Zero;
            try
            {
                uint pbDecryptedLen = 0;
                // Size query: pDecrypted is zero, so only pbDecryptedLen is filled.
                if (!CryptDecryptMessage(ref lMsg, pMsg, (uint)data.Length, pDecrypted, ref pbDecryptedLen, IntPtr.Zero))
                {
                    throw new Win32Exception();
                }

                pDecrypted = Marshal.AllocHGlobal((int)pbDecryptedLen);
                if (!CryptDecryptMessage(ref lMsg, pMsg, (uint)data.Length, pDecrypted, ref pbDecryptedLen, IntPtr.Zero))
                {
                    throw new Win32Exception();
                }

                // Only the first 256 plaintext bytes are searched for headers. A 10,000-byte
                // result is searched in its first 256 bytes; a 100-byte result is searched whole.
                uint BERLength = pbDecryptedLen;
                if (BERLength > 256) BERLength = 256;

                byte[] aheaderBytes = new byte[BERLength];
                Marshal.Copy(pDecrypted, aheaderBytes, 0, aheaderBytes.Length);


                string[] lHeaders = new string[8] {"Received", "Reply-To", "Message-ID",
                    "From", "To", "Cc", "Date", "Subject" };

                StringBuilder lStringBuilder = new StringBuilder();
                int StartPos = 0;
                int EndPos = 0;
                string val = "";
                int hLen = lHeaders.Length;
                HeaderCollection emlHeader = mail.Headers;
                MimeBuffer emlMsg = (MimeBuffer)aheaderBytes;
                for (int hIndex = 0; hIndex < hLen; hIndex++)
                {
                    bool res = MimeHeaderReader.FindHeader(emlMsg, lHeaders[hIndex], ref val, ref StartPos, ref EndPos);
                    if (res)
                    {
                        continue;
                    }

                    val = emlHeader.GetValueOfKey(lHeaders[hIndex]).Trim(" \r\n\t".ToCharArray());
                    if (val.Length <= 0)
                    {
                        continue;
                    }

                    lStringBuilder.Append(lHeaders[hIndex]);
                    lStringBuilder.Append(":");
                    lStringBuilder.Append(val);
                    lStringBuilder.Append("\r\n");
                }

                // Final size is the header prefix plus the full plaintext length, not just the
                // 256-byte search window.
                byte[] lArray1 = new byte[lStringBuilder.Length + pbDecryptedLen];
                if (lStringBuilder.Length > 0)
                {
                    byte[] lArray = System.Text.Encoding.Default.GetBytes(lStringBuilder.ToString());
                    Buffer.BlockCopy(lArray, 0, lArray1, 0, lArray.Length);
                }

                Marshal.Copy(pDecrypted, lArray1, lStringBuilder.Length, (int)pbDecryptedLen);

                return lArray1;

            }
            finally
            {
                if (pMsg != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(pMsg);
                    pMsg = IntPtr.Zero;
                }

                if (pDecrypted != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(pDecrypted);
                    pDecrypted = IntPtr.Zero;
                }

                // Frees the unmanaged handle array. The stores it listed are closed separately
                // below.
                if (lMsg.rghCertStore != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(lMsg.rghCertStore);
                    lMsg.rghCertStore = IntPtr.Zero;
                }

                // Only stores opened by this method are closed. A caller's certStore is left for
                // the caller.
                if (lPtr1 != IntPtr.Zero)
                {
                    CertCloseStore(lPtr1, (uint)0);
                    lPtr1 = IntPtr.Zero;
                }

                if (lPtr2 != IntPtr.Zero)
                {
                    CertCloseStore(lPtr2, (uint)0);
                    lPtr2 = IntPtr.Zero;
                }
            }
        }

        /// <summary>
        /// Encrypts data for every certificate context in recipientCerts using the cipher named by
        /// algorithmOid. It acquires a temporary provider, sizes and fills the output, and returns
        /// it as a managed array. The provider is released on every path after it is acquired.
        /// </summary>
        protected internal static byte[] EncryptMessage(IntPtr[] recipientCerts, byte[] data, string algorithmOid)
        {
            // Provider type 1, the same value as this class's PROV_RSA_FULL.
            uint lUint1 = (uint)1;
            IntPtr hprov = IntPtr.Zero;
            uint dwAcqContextFlags = 8;

            // The first attempt uses no flags. If it fails, a second attempt passes flag value 8,
            // and only a failure of that attempt throws.
            if (!CryptAcquireContext(ref hprov, null, null, lUint1, 0))
            {
                if (!CryptAcquireContext(ref hprov, null, null, lUint1, dwAcqContextFlags))
                {
                    throw new Win32Exception();
                }
            }

            CRYPT_ENCRYPT_MESSAGE_PARA param;
            param = new CRYPT_ENCRYPT_MESSAGE_PARA();
            param.cbSize = (uint)Marshal.SizeOf(typeof(CRYPT_ENCRYPT_MESSAGE_PARA));
            param.dwMsgEncodingType = PKCS_7_ASN_ENCODING | X509_ASN_ENCODING;
            param.hCryptProv = hprov;
            // Only the algorithm OID is set. Its parameters stay empty, so crypt32 chooses the
            // cipher parameters.
            param.ContentEncryptionAlgorithm.pszObjId = algorithmOid;
            param.ContentEncryptionAlgorithm.Parameters.pbData = IntPtr.Zero;
            param.ContentEncryptionAlgorithm.Parameters.cbData = 0;
            param.pvEncryptionAuxInfo = IntPtr.Zero;
            param.dwFlags = 0;
            param.dwInnerContentType = 0;
            IntPtr pReceipt = Marshal.AllocHGlobal(data.Length);
            Marshal.Copy(data, 0, pReceipt, data.Length);
            uint pReceiptLen = (uint)data.Length;

            uint outPayload = 0;
            // Size query: a zero output pointer makes the API write the envelope length into
            // outPayload.
            if (!CryptEncryptMessage(ref param, (uint)recipientCerts.Length, recipientCerts, pReceipt, pReceiptLen, IntPtr.Zero, ref outPayload))
            {
                int err = GetLastWin32Error();
                Marshal.FreeHGlobal(pReceipt);
                CryptReleaseContext(hprov, 0);
                throw new Win32Exception(err);
            }

            IntPtr pOutPayload = Marshal.AllocHGlobal((int)outPayload);

            bool lbool1 = CryptEncryptMessage(
                ref param, (uint)recipientCerts.Length, recipientCerts, pReceipt, pReceiptLen, pOutPayload, ref outPayload
                );

            // The input copy and provider are released before the second call's result is checked,
            // so success and failure both free them.
            Marshal.FreeHGlobal(pReceipt);
            CryptReleaseContext(hprov, 0);

            if (!lbool1)
            {
                int err = GetLastWin32Error();
                Marshal.FreeHGlobal(pOutPayload);
                throw new Win32Exception(err);
            }

            // outPayload now holds the exact length written, which can be less than the size first
            // reported.
            byte[] mbs = new byte[(int)outPayload];
            Marshal.Copy(pOutPayload, mbs, 0, (int)outPayload);
            Marshal.FreeHGlobal(pOutPayload);

            return mbs;
        }

        /// <summary>
        /// Produces a detached PKCS #7 signature over data with the certificate context and hash
        /// OID given. The signing certificate is embedded in the output, and the signature bytes
        /// are returned without the data.
        /// </summary>
        public static byte[] SignMessage(IntPtr certContext, byte[] data, string hashAlgorithmOid)
        {
            // A zero context cannot be signed with, so this fails before any unmanaged memory is
            // allocated.
            if (certContext == IntPtr.Zero)
            {
                throw new NullReferenceException("Invalid certificate context!");
            }

            CRYPT_SIGN_MESSAGE_PARA param;
            param = new CRYPT_SIGN_MESSAGE_PARA();

            param.cbSize = (uint)Marshal.SizeOf(typeof(CRYPT_SIGN_MESSAGE_PARA));
            param.dwMsgEncodingType = PKCS_7_ASN_ENCODING | X509_ASN_ENCODING;
            param.pSigningCert = certContext;
            param.HashAlgorithm.pszObjId = hashAlgorithmOid;
            param.HashAlgorithm.Parameters.cbData = 0;
            param.HashAlgorithm.Parameters.pbData = IntPtr.Zero;
            param.pvHashAuxInfo = IntPtr.Zero;
            // One message certificate, read through rgpMsgCert below, puts the signer's
            // certificate into the signature so a verifier can find it.
            param.cMsgCert = 1;
            param.cMsgCrl = 0;
            param.rgpMsgCrl = IntPtr.Zero;
            param.cAuthAttr = 0;
            param.rgAuthAttr = IntPtr.Zero;
            param.cUnauthAttr = 0;
            param.rgUnauthAttr = IntPtr.Zero;
            param.dwFlags = 0;
            param.dwInnerContentType = 0;
            // A null OID marshals as a null pointer, leaving crypt32 to pick the signature
            // algorithm from the certificate's key.
            param.HashEncryptionAlgorithm.pszObjId = null;
            param.HashEncryptionAlgorithm.Parameters.pbData = IntPtr.Zero;
            param.HashEncryptionAlgorithm.Parameters.cbData = 0;
            param.pvHashEncryptionAuxInfo = IntPtr.Zero;

            // rgpMsgCert must point to an array of context pointers, so a one-slot native array
            // holding certContext is built.
            IntPtr pcert = Marshal.AllocHGlobal(IntPtr.Size);
            Marshal.WriteIntPtr(pcert, certContext);
            param.rgpMsgCert = pcert;

            IntPtr pData = Marshal.AllocHGlobal(data.Length);
            Marshal.Copy(data, 0, pData, data.Length);

            // The data is signed as one block: a single pointer and its matching length.
            IntPtr[] lppCert = new IntPtr[] { pData };
            uint[] l_pcbSize = new uint[] { (uint)data.Length };
            uint ldwLen = 0;
            // fDetachedSignature true keeps the data out of the output, so only the signature is
            // returned. This first call only reports the size.
            if (!CryptSignMessage(ref param, true, 1, lppCert, l_pcbSize, IntPtr.Zero, ref ldwLen))
            {
                int err = GetLastWin32Error();
                Marshal.FreeHGlobal(pData);
                Marshal.FreeHGlobal(pcert);
                throw new Win32Exception(err);
            }

            IntPtr pSign = Marshal.AllocHGlobal((int)ldwLen);
            bool lbool1 = CryptSignMessage(ref param, true, 1, lppCert, l_pcbSize, pSign, ref ldwLen);

            // Input buffers are freed before the second result is checked, so they are released on
            // both outcomes.
            Marshal.FreeHGlobal(pData);
            Marshal.FreeHGlobal(pcert);

            if (!lbool1)
            {
                int err = GetLastWin32Error();
                Marshal.FreeHGlobal(pSign);
                throw new Win32Exception(err);
            }

            // ldwLen now holds the exact signature length from the second call.
            byte[] lArray1 = new byte[(int)ldwLen];

            Marshal.Copy(pSign, lArray1, 0, (int)ldwLen);
            Marshal.FreeHGlobal(pSign);

            return lArray1;
        }

        /// <summary>
        /// Returns the error saved by the most recent P/Invoke call declared with SetLastError,
        /// which is every import in this class.
        /// </summary>
        public static int GetLastWin32Error()
        {
            return Marshal.GetLastWin32Error();
        }
    }
}
