/*
 * Declares the native Windows interop surface used for certificate, signing, hashing and DNS work:
 * flag and algorithm constants, P/Invoke signatures into crypt32, advapi32 and Dnsapi, and managed
 * structs that mirror the native memory layouts. The pieces chain through raw handles. A store
 * handle from CertOpenStore, CertOpenSystemStoreW or PFXImportCertStore feeds
 * CertFindCertificateInStore. The CERT_CONTEXT pointer it returns can be read into CERT_CONTEXT,
 * then CERT_INFO, or passed to signing and key calls. Every import sets SetLastError, so failures
 * are read through GetLastError right after the failing call. Each handle a caller gets must be
 * released with its matching free, close or destroy call.
 */
using System;
using System.Runtime.InteropServices;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Pkcs;
using IxneVexMail.Extension.DsnUtility;


namespace IxneVexMail.Extension.DsnUtility
{
    /// <summary>
    /// Static holder with no instance state. Its public members are thin declarations whose
    /// behaviour comes entirely from the Windows DLLs they bind to.
    /// </summary>
    internal class CRYPT32
    {
        /// <summary>
        /// The other constants are readonly fields rather than const, so they are read at run time
        /// and cannot be used in attribute arguments or switch labels.
        /// </summary>
        public static readonly uint CERT_INFO_SUBJECT_FLAG = 7;
        public static readonly uint AT_KEYEXCHANGE = 1;
        public static readonly uint AT_SIGNATURE = 2;
        /// <summary>
        /// The keyset flags are bit flags passed as dwFlags to the CryptAcquireContext overloads
        /// and can be ORed together. For example, CRYPT_NEWKEYSET | CRYPT_MACHINE_KEYSET gives
        /// 0x28.
        /// </summary>
        public static readonly uint CRYPT_NEWKEYSET = 0x00000008;
        public static readonly uint CRYPT_MACHINE_KEYSET = 0x00000020;
        public static readonly uint CRYPT_USER_KEYSET = 0x00001000;
        /// <summary>
        /// 0xF0000000 does not fit in a signed int, which is one reason these flags are uint.
        /// </summary>
        public static readonly uint CRYPT_VERIFYCONTEXT = 0xF0000000;
        public static readonly uint CRYPT_EXPORTABLE = 0x00000001;
        public static readonly uint CRYPT_USER_PROTECTED = 0x00000002;
        public static readonly uint PRIVATEKEYBLOB = 0x00000007;
        /// <summary>
        /// The two encoding constants are usually ORed for calls that take both certificate and
        /// message encodings: 0x00000001 | 0x00010000 gives 0x00010001.
        /// </summary>
        public static readonly uint X509_ASN_ENCODING = 0x00000001;
        public static readonly uint PKCS_7_ASN_ENCODING = 0x00010000;
        public static string szOID_RSA_MD5 = "1.2.840.113549.2.5";
        public static readonly uint PKCS_RSA_MD5 = 1;
        public static readonly string MS_DEF_PROV = "Microsoft Base Cryptographic Provider v1.0";
        public static readonly uint MS_DEF_PROV_TYPE = 24;
        public static readonly string MS_ENHANCED_PROV = "Microsoft Enhanced RSA and AES Cryptographic Provider";
        public static readonly uint MS_ENHANCED_PROV_TYPE = 0;
        /// <summary>
        /// The find types pack a compare selector in the high word and an info selector in the low
        /// word. In 0x00080007 and 0x00020007 the low word 7 equals CERT_INFO_SUBJECT_FLAG, while
        /// the high words 8 and 2 choose the comparison.
        /// </summary>
        public static readonly uint CERT_FIND_SUBJECT_STR = 0x00080007;
        public static readonly uint CERT_FIND_SHA1_HASH = 0x00010000;
        public static readonly uint CERT_FIND_SUBJECT_NAME = 0x00020007;
        public static readonly int CERT_STORE_OPEN_EXISTING_FLAG = 0x00004000;
        public static readonly uint CRYPT_DECODE_ALLOC_FLAG = 0x00008000;
        public static readonly uint CERT_STORE_PROV_MEMORY = 2;
        public static readonly uint CRYPT_DELETEKEYSET = 0x00000010;
        /// <summary>
        /// This is an HRESULT-style code above int.MaxValue. To compare it with GetLastError, which
        /// returns int, cast that result to uint first.
        /// </summary>
        public static readonly uint CRYPT_E_NOT_FOUND = 0x80092004;
        public static readonly uint CALG_SHA_256 = 32780;
        public static readonly uint CALG_MD5 = 32771;

        /// <summary>
        /// PFX import needs a CRYPTOAPI_BLOB whose pbData points at pinned or unmanaged bytes for
        /// the whole call. The password is a raw pointer, so the caller must marshal it to a native
        /// string. The returned store handle is released with CertCloseStore.
        /// </summary>
        [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        public static extern IntPtr PFXImportCertStore(ref CRYPTOAPI_BLOB pPFX, IntPtr szPassword, uint dwFlags);

        /// <summary>
        /// Closes a handle from CertOpenStore, CertOpenSystemStoreW, PFXImportCertStore or
        /// CertDuplicateStore. Contexts taken from the store still need their own
        /// CertFreeCertificateContext.
        /// </summary>
        [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        public static extern bool CertCloseStore(IntPtr hCertStore, uint dwFlags);

        /// <summary>
        /// Builds a context from encoded certificate bytes in unmanaged memory. A non-zero result
        /// can be read with Marshal.PtrToStructure into CERT_CONTEXT and must later be freed with
        /// CertFreeCertificateContext.
        /// </summary>
        [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        public static extern IntPtr CertCreateCertificateContext(uint dwCertEncodingType, IntPtr pbCertEncoded, uint cbCertEncoded);

        /// <summary>
        /// Enumerates matches. Pass IntPtr.Zero as pPrevCertContext for the first hit, then pass
        /// the previous result to get the next one. Under the Win32 convention the context passed
        /// in is freed by the call, so it must not also be freed by the caller. A zero return ends
        /// the walk, and GetLastError then reports CRYPT_E_NOT_FOUND.
        /// </summary>
        [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        public static extern IntPtr CertFindCertificateInStore(IntPtr hCertStore, uint dwCertEncodingType, uint dwFindFlags, uint dwFindType, IntPtr pvFindPara, IntPtr pPrevCertContext);

        [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        public static extern IntPtr CertFindCertificateInStore(IntPtr hCertStore, uint dwCertEncodingType, uint dwFindFlags, uint dwFindType, CRYPTOAPI_BLOB pvFindPara, IntPtr pPrevCertContext);

        [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        public static extern IntPtr CertFindChainInStore(IntPtr hCertStore, uint dwCertEncodingType, uint dwFindFlags, uint dwFindType, IntPtr pvFindPara, IntPtr pPrevCertContext);

        [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        public static extern bool CertCompareCertificate(uint dwCertEncodingType, IntPtr pCertId1, IntPtr pCertId2);

        [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        public static extern bool CertFreeCertificateContext(IntPtr pCertContext);

        [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        public static extern IntPtr CertDuplicateCertificateContext(IntPtr pCertContext);

        [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        public static extern IntPtr CertDuplicateStore(IntPtr hCertStore);

        /// <summary>
        /// lpszStoreProvider is a pointer, so a numeric provider such as CERT_STORE_PROV_MEMORY (2)
        /// is passed as new IntPtr(2). CERT_STORE_OPEN_EXISTING_FLAG is an int and needs a cast to
        /// uint for dwFlags.
        /// </summary>
        [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        public static extern IntPtr CertOpenStore(IntPtr lpszStoreProvider, uint dwEncodingType, IntPtr hCryptProv, uint dwFlags, IntPtr pvPara);

        /// <summary>
        /// Two-call size pattern. First call with pvData zero to get the length in pcbData. Then
        /// allocate that many bytes and call again. pcbData is updated to the bytes actually
        /// written.
        /// </summary>
        [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        public static extern bool CertGetCertificateContextProperty(IntPtr pCertContext, uint dwPropId, IntPtr pvData, ref uint pcbData);

        /// <summary>
        /// Only the W entry point is bound, so szSubsystemProtocol must point at a UTF-16 string
        /// such as one made by Marshal.StringToHGlobalUni. The caller frees that string after the
        /// call.
        /// </summary>
        [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern IntPtr CertOpenSystemStoreW(IntPtr hProv, IntPtr szSubsystemProtocol);

        [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        public static extern IntPtr CertGetIssuerCertificateFromStore(IntPtr hCertStore, IntPtr pSubjectContext, IntPtr pPrevIssuerContext, ref uint pdwFlags);

        /// <summary>
        /// On success phCryptProv and pdwKeySpec receive the provider handle and key spec, which is
        /// AT_KEYEXCHANGE (1) or AT_SIGNATURE (2). These can then feed CryptCreateHash and
        /// CryptSignHash.
        /// </summary>
        [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        public static extern bool CryptAcquireCertificatePrivateKey(IntPtr pCert, uint dwFlags, IntPtr pvReserved, ref IntPtr phCryptProv, ref uint pdwKeySpec, IntPtr pfCallerFreeProv);

        [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        public static extern bool CryptEncodeObject(uint dwCertEncodingType, IntPtr lpszStructType, IntPtr pvStructInfo, IntPtr pbEncoded, ref uint pcbEncoded);

        [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        public static extern bool CryptDecodeObject(uint dwCertEncodingType, IntPtr lpszStructType, IntPtr pbEncoded, uint cbEncoded, uint dwFlags, IntPtr pvStructInfo, ref uint pcbStructInfo);

        /// <summary>
        /// csz counts UTF-16 characters, not bytes. The return value is the needed count including
        /// the terminator, so a first call with psz zero and csz 0 sizes the buffer.
        /// </summary>
        [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern uint CertNameToStrW(uint dwCertEncodingType, IntPtr pName, uint dwStrType, IntPtr psz, uint csz);

        /// <summary>
        /// pSignPara.cbSize must hold Marshal.SizeOf of the struct. Calling with pbSignedBlob null
        /// first returns the required length in pcbSignedBlob. The second call fills the array and
        /// shrinks pcbSignedBlob to the real size. rgpbToBeSigned and rgcbToBeSigned must both hold
        /// cToBeSigned entries.
        /// </summary>
        [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        public static extern bool CryptSignMessage(ref CRYPT_SIGN_MESSAGE_PARA pSignPara, bool fDetachedSignature, uint cToBeSigned, IntPtr[] rgpbToBeSigned, uint[] rgcbToBeSigned, [In, Out] byte[] pbSignedBlob, ref uint pcbSignedBlob);

        /// <summary>
        /// Uses the same sizing pattern as CryptSignMessage: a null output array first, then a
        /// buffer of pcbEncryptedBlob bytes. rgpRecipientCert holds CERT_CONTEXT pointers,
        /// cRecipientCert of them.
        /// </summary>
        [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        public static extern bool CryptEncryptMessage(ref CRYPT_ENCRYPT_MESSAGE_PARA pEncryptPara, uint cRecipientCert, IntPtr[] rgpRecipientCert, byte[] pbToBeEncrypted, uint cbToBeEncrypted, [In, Out] byte[] pbEncryptedBlob, ref uint pcbEncryptedBlob);

        /// <summary>
        /// The ANSI variant marshals container and provider names as narrow strings. The overloads
        /// below pass UTF-16 instead.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Ansi)]
        public static extern bool CryptAcquireContextA(ref IntPtr phProv, string pszContainer, string pszProvider, uint dwProvType, uint dwFlags);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern bool CryptAcquireContextW(ref IntPtr phProv, IntPtr pszContainer, IntPtr pszProvider, uint dwProvType, uint dwFlags);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        public static extern bool CryptReleaseContext(IntPtr hProv, uint dwFlags);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        public static extern bool CryptCreateHash(IntPtr hProv, uint Algid, IntPtr hKey, uint dwFlags, ref IntPtr phHash);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        public static extern bool CryptHashData(IntPtr hHash, IntPtr pbData, uint dwDataLen, uint dwFlags);

        /// <summary>
        /// Overload for managed data. The byte array is pinned only for the duration of the call,
        /// and dwDataLen may be smaller than its length to hash a prefix.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        public static extern bool CryptHashData(IntPtr hHash, byte[] pbData, uint dwDataLen, uint dwFlags);

        /// <summary>
        /// Signature length follows the sizing pattern: pbSignature zero returns the size in
        /// pdwSigLen. dwKeySpec must match the key spec of the acquired key.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        public static extern bool CryptSignHash(IntPtr hHash, uint dwKeySpec, IntPtr szDescription, uint dwFlags, IntPtr pbSignature, ref uint pdwSigLen);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        public static extern bool CryptDestroyHash(IntPtr hHash);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        public static extern bool CryptGetHashParam(IntPtr hHash, uint dwParam, byte[] pbData, ref uint pdwDataLen, uint dwFlags);

        /// <summary>
        /// Key handles in this group are UIntPtr while provider and hash handles are IntPtr. Values
        /// from CryptImportKey or CryptGetUserKey must be passed back with the same type.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        public static extern bool CryptDestroyKey(UIntPtr hKey);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        public static extern bool CryptImportKey(IntPtr hProv, byte[] pbData, uint dwDataLen, UIntPtr hPubKey, uint dwFlags, ref UIntPtr phKey);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        public static extern bool CryptGetUserKey(IntPtr hProv, uint dwKeySpec, ref UIntPtr phUserKey);

        /// <summary>
        /// Exporting with PRIVATEKEYBLOB (7) only succeeds for keys created or imported with
        /// CRYPT_EXPORTABLE. Pass pbData null first to learn pdwDataLen.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        public static extern bool CryptExportKey(UIntPtr hKey, UIntPtr hExpKey, uint dwBlobType, uint dwFlags, [In, Out] byte[] pbData, ref uint pdwDataLen);

        /// <summary>
        /// EntryPoint maps this managed string overload onto the same W export as the IntPtr
        /// overload above. On Windows, CharSet.Auto marshals the strings as UTF-16.
        /// </summary>
        [DllImport("advapi32.dll", EntryPoint = "CryptAcquireContextW", SetLastError = true, CharSet = CharSet.Auto)]
        public static extern bool CryptAcquireContextW(ref IntPtr phProv, string pszContainer, string pszProvider, uint dwProvType, uint dwFlags);

        /// <summary>
        /// pszName must point at a UTF-16 name, because the W export is bound. On ERROR_SUCCESS,
        /// ppQueryResults receives the head of a native linked list of records chained by pNext,
        /// which stays valid until DnsRecordListFree is called. The return value is a DNS_STATUS
        /// code.
        /// </summary>
        [DllImport("Dnsapi", EntryPoint = "DnsQuery_W", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern int DnsQuery(IntPtr pszName, DNS_TYPE wType, DNS_QUERY_OPTIONS Options, IntPtr aipServers, ref IntPtr ppQueryResults, IntPtr pReserved);

        /// <summary>
        /// Releases the whole list from DnsQuery in one call. Record fields read from it, such as
        /// pNameHost strings, must be copied out before this runs.
        /// </summary>
        [DllImport("Dnsapi", EntryPoint = "DnsRecordListFree", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern void DnsRecordListFree(IntPtr pRecordList, int freetype);

        /// <summary>
        /// Returns the error code the marshaller saved because SetLastError is true on the imports.
        /// It must be read right after the failing call, since any later interop call can overwrite
        /// it.
        /// </summary>
        public static int GetLastError()
        {
            return Marshal.GetLastWin32Error();
        }

        /// <summary>
        /// Generic length-plus-pointer blob. The pointed-to memory is owned by whoever allocated
        /// it, not by this struct.
        /// </summary>
        public struct CRYPTOAPI_BLOB
        {
            public uint cbData;
            public IntPtr pbData;
        }

        /// <summary>
        /// Same layout as CRYPTOAPI_BLOB. The signed int length works for any blob under
        /// int.MaxValue bytes.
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
        /// pszObjId is marshaled as an ANSI string, which suits dotted OIDs such as szOID_RSA_MD5.
        /// Parameters may be left zeroed when the algorithm has none.
        /// </summary>
        public struct CRYPT_ALGORITHM_IDENTIFIER
        {
            public string pszObjId;
            public CRYPT_OBJID_BLOB Parameters;
        }

        /// <summary>
        /// Field order and types must match the native structure exactly, because cbSize and the
        /// offsets are read by crypt32. The count fields, cMsgCert, cAuthAttr and the others, say
        /// how many entries the paired rg pointers hold. A zero count allows a zero pointer.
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

        /// <summary>
        /// Read from a context pointer with Marshal.PtrToStructure. pCertInfo can then be read the
        /// same way into CERT_INFO. The memory stays owned by crypt32 until the context is freed.
        /// </summary>
        public struct CERT_CONTEXT
        {
            public uint dwCertEncodingType;
            public IntPtr pbCertEncoded;
            public uint cbCertEncoded;
            public IntPtr pCertInfo;
            public IntPtr hCertStore;
        }

        /// <summary>
        /// Issuer and Subject are encoded names that CertNameToStrW can turn into text. rgExtension
        /// points at cExtension native extension entries, which are not modelled here.
        /// </summary>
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
        /// cUnusedBits counts padding bits in the last byte. For example, 0 means all cbData * 8
        /// bits are used.
        /// </summary>
        public struct CRYPT_BIT_BLOB
        {
            public int cbData;
            public IntPtr pbData;
            public uint cUnusedBits;
        }

        /// <summary>
        /// A 64-bit count of 100-nanosecond intervals split in two. ((long)dwHighDateTime &lt;&lt;
        /// 32) | dwLowDateTime rebuilds it for DateTime.FromFileTimeUtc.
        /// </summary>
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

        /// <summary>
        /// Minimal views of a record's common prefix, with only the pointers and type. They let a
        /// list be walked through pNext and each record's type checked before the full layout is
        /// read.
        /// </summary>
        [StructLayout(LayoutKind.Explicit)]
        private struct DNS_RECORD_HEADER64
        {
            [FieldOffset(0)]
            public IntPtr pNext;
            [FieldOffset(8)]
            public IntPtr pName;
            [FieldOffset(16)]
            public short wType;
        }

        [StructLayout(LayoutKind.Explicit)]
        private struct DNS_RECORD_HEADER32
        {
            [FieldOffset(0)]
            public IntPtr pNext;
            [FieldOffset(4)]
            public IntPtr pName;
            [FieldOffset(8)]
            public short wType;
        }

        /// <summary>
        /// The 64-bit layout has 8-byte pointers, so pNext takes 0 and pName takes 8. wType (16),
        /// wDataLength (18), flags (20), dwTtl (24) and dwReserved (28) follow, and the
        /// type-specific data union starts at 32. Fields sharing an offset are alternative views.
        /// Read only the one matching wType.
        /// </summary>
        [StructLayout(LayoutKind.Explicit)]
        private struct DNS_RECORD64
        {
            [FieldOffset(0)]
            public IntPtr pNext;
            [FieldOffset(8)]
            public IntPtr pName;
            [FieldOffset(16)]
            public short wType;
            [FieldOffset(18)]
            public short wDataLength;
            [FieldOffset(20)]
            public uint flags;
            [FieldOffset(24)]
            public uint dwTtl;
            [FieldOffset(28)]
            public uint dwReserved;
            /// <summary>
            /// In the A record view, the IPv4 address sits in these four bytes in network byte
            /// order.
            /// </summary>
            [FieldOffset(32)]
            public uint IpAddress;
            [FieldOffset(32)]
            public IntPtr pNameHost;
            [FieldOffset(32)]
            public uint dwStringCount;
            /// <summary>
            /// pStringArray follows the 4-byte count at the next 8-byte boundary, 40, because
            /// pointers are 8-byte aligned in this layout.
            /// </summary>
            [FieldOffset(40)]
            public IntPtr pStringArray;
            /// <summary>
            /// In the MX view, the exchange name pointer fills 32 to 39, and the preference follows
            /// at 40 with two bytes of padding.
            /// </summary>
            [FieldOffset(32)]
            public IntPtr pNameExchange;
            [FieldOffset(40)]
            public ushort wPreference;
            [FieldOffset(42)]
            public ushort Pad;
            /// <summary>
            /// In the SRV view, the target pointer fills 32 to 39, and priority, weight and port
            /// are packed as shorts at 40, 42 and 44. Ports above 32767 read as negative values, so
            /// cast to ushort.
            /// </summary>
            [FieldOffset(32)]
            public IntPtr pNameTarget;
            [FieldOffset(40)]
            public short wPriority;
            [FieldOffset(42)]
            public short wWeight;
            [FieldOffset(44)]
            public short wPort;
            [FieldOffset(46)]
            public short SrvPad;
        }

        /// <summary>
        /// The 32-bit layout has 4-byte pointers, which moves the header fields down. wType is at 8
        /// and the data union starts at 24 instead of 32.
        /// </summary>
        [StructLayout(LayoutKind.Explicit)]
        private struct DNS_RECORD32
        {
            [FieldOffset(0)]
            public IntPtr pNext;
            [FieldOffset(4)]
            public IntPtr pName;
            [FieldOffset(8)]
            public short wType;
            [FieldOffset(10)]
            public short wDataLength;
            [FieldOffset(12)]
            public uint flags;
            [FieldOffset(16)]
            public uint dwTtl;
            [FieldOffset(20)]
            public uint dwReserved;
            [FieldOffset(24)]
            public uint IpAddress;
            [FieldOffset(24)]
            public IntPtr pNameHost;
            [FieldOffset(24)]
            public uint dwStringCount;
            /// <summary>
            /// With 4-byte pointers the string array follows the count directly at 28, with no
            /// alignment gap.
            /// </summary>
            [FieldOffset(28)]
            public IntPtr pStringArray;
            [FieldOffset(24)]
            public IntPtr pNameExchange;
            [FieldOffset(28)]
            public ushort wPreference;
            [FieldOffset(30)]
            public ushort Pad;
            [FieldOffset(24)]
            public IntPtr pNameTarget;
            [FieldOffset(28)]
            public short wPriority;
            [FieldOffset(30)]
            public short wWeight;
            [FieldOffset(32)]
            public short wPort;
            [FieldOffset(34)]
            public short SrvPad;
        }

        /// <summary>
        /// Each RCODE error is 9000 plus the DNS response code. For example, a name error (RCODE 3)
        /// arrives as 9003. Values between 9010 and 9016 are not named, so a cast may yield an
        /// undefined member.
        /// </summary>
        private enum DNS_STATUS : int
        {
            ERROR_SUCCESS = 0,
            DNS_ERROR_RCODE_FORMAT_ERROR = 9001,
            DNS_ERROR_RCODE_SERVER_FAILURE = 9002,
            DNS_ERROR_RCODE_NAME_ERROR = 9003,
            DNS_ERROR_RCODE_NOT_IMPLEMENTED = 9004,
            DNS_ERROR_RCODE_REFUSED = 9005,
            DNS_ERROR_RCODE_YXDOMAIN = 9006,
            DNS_ERROR_RCODE_YXRRSET = 9007,
            DNS_ERROR_RCODE_NXRRSET = 9008,
            DNS_ERROR_RCODE_NOTAUTH = 9009,
            DNS_ERROR_RCODE_NOTZONE = 9010,
            DNS_ERROR_RCODE_BADSIG = 9016,
            DNS_ERROR_RCODE_BADKEY = 9017,
            DNS_ERROR_RCODE_BADTIME = 9018,
        }

        /// <summary>
        /// Option values are bit flags ORed into one int. For example, BYPASS_CACHE | NO_HOSTS_FILE
        /// gives 72.
        /// </summary>
        private enum DNS_QUERY_OPTIONS : int
        {
            DNS_QUERY_ACCEPT_TRUNCATED_RESPONSE = 1,
            DNS_QUERY_BYPASS_CACHE = 8,
            DNS_QUERY_DONT_RESET_TTL_VALUES = 1048576,
            DNS_QUERY_NO_HOSTS_FILE = 64,
            DNS_QUERY_NO_LOCAL_NAME = 32,
            DNS_QUERY_NO_NETBT = 128,
            DNS_QUERY_NO_RECURSION = 4,
            DNS_QUERY_NO_WIRE_QUERY = 16,
            /// <summary>
            /// -16777216 is 0xFF000000 seen as a signed int, the top eight bits.
            /// </summary>
            DNS_QUERY_RESERVED = -16777216,
            DNS_QUERY_RETURN_MESSAGE = 512,
            DNS_QUERY_STANDARD = 0,
            DNS_QUERY_TREAT_AS_FQDN = 4096,
            DNS_QUERY_USE_TCP_ONLY = 2,
            DNS_QUERY_WIRE_ONLY = 256,
        }

        /// <summary>
        /// Values are the DNS resource record type numbers. They are passed to DnsQuery and
        /// compared with a record's wType.
        /// </summary>
        private enum DNS_TYPE : int
        {
            DNS_TYPE_A = 1,
            DNS_TYPE_CNAME = 5,
            DNS_TYPE_MX = 15,
            DNS_TYPE_SRV = 33,
        }
    }
}
