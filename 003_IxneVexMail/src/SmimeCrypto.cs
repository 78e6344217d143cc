/*
 * Wraps Windows CryptoAPI calls that verify, decrypt, encrypt and sign PKCS#7 message blobs for
 * mail objects. Verification takes a detached path when the Content-Type header contains
 * multipart/signed and an opaque path otherwise, and both take the signature blob from the mail's
 * last attachment. The FromStore variants route signer lookup through OnGetSignerCertificate,
 * which records SignerCertificate on the instance. Most native calls run twice: first with a null
 * output pointer to learn the size, then with a buffer of that size. After verifying or
 * decrypting, "Name:value\r\n" lines built from the outer mail are placed before the recovered
 * content. DecryptStream shares decodedBuffer, decodedCapacity and decodedLength with
 * OnStreamOutput, which fills them while the streaming decoder runs.
 */
using System;
using System.Text;
using System.Security;
using System.Security.Permissions;
using System.ComponentModel;
using System.Resources;
using System.Runtime.InteropServices;
using System.Runtime.ConstrainedExecution;
using IxneVexMail;
using Microsoft.Win32;

/// <summary>
/// Holds the native bindings and the marshalling structs, plus static and instance helpers. The
/// instance methods VerifySignatureFromStore, VerifyDetachedSignatureFromStore and DecryptStream
/// write instance fields through callbacks. Calls made on one instance therefore share that state.
/// </summary>
internal class SmimeCrypto
{

    /// <summary>
    /// Every binding is declared with SetLastError = true. Marshal.GetLastWin32Error then returns
    /// the error saved after the most recent such call, which is why the code reads it straight
    /// after a failing call and before any other binding runs.
    /// </summary>
    [DllImport("crypt32.dll", CharSet = CharSet.Auto, SetLastError = true, EntryPoint = "CertGetCertificateContextProperty")]
    public static extern bool CertGetCertificateContextProperty(IntPtr certContext, uint propId, IntPtr data, ref UInt32 dataSize);

    [DllImport("crypt32.dll", CharSet = CharSet.Auto, SetLastError = true, EntryPoint = "CertSetCertificateContextProperty")]
    public static extern bool CertSetCertificateContextProperty(IntPtr certContext, uint propId, uint flags, IntPtr data);

    [DllImport("crypt32.dll", CharSet = CharSet.Auto, SetLastError = true, EntryPoint = "PFXImportCertStore")]
    public static extern IntPtr PFXImportCertStore(ref CryptDataBlob pfx, IntPtr password, uint flags);

    [DllImport("crypt32.dll", CharSet = CharSet.Auto, SetLastError = true, EntryPoint = "CertCloseStore")]
    public static extern bool CertCloseStore(IntPtr certStore, uint flags);

    [DllImport("crypt32.dll", CharSet = CharSet.Auto, SetLastError = true, EntryPoint = "CertCreateCertificateContext")]
    public static extern IntPtr CertCreateCertificateContext(uint encodingType, IntPtr certEncoded, uint certEncodedSize);

    [DllImport("crypt32.dll", CharSet = CharSet.Auto, SetLastError = true, EntryPoint = "CertFindCertificateInStore")]
    public static extern IntPtr CertFindCertificateInStore(IntPtr certStore, uint encodingType, uint findFlags, uint findType, IntPtr findPara, IntPtr prevCertContext);

    [DllImport("crypt32.dll", CharSet = CharSet.Auto, SetLastError = true, EntryPoint = "CertFreeCertificateContext")]
    public static extern bool CertFreeCertificateContext(IntPtr certContext);

    [DllImport("crypt32.dll", CharSet = CharSet.Auto, SetLastError = true, EntryPoint = "CertDuplicateCertificateContext")]
    public static extern IntPtr CertDuplicateCertificateContext(IntPtr certContext);

    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Auto, EntryPoint = "CertOpenStore")]
    public static extern IntPtr CertOpenStore(IntPtr storeProvider, uint encodingType, IntPtr cryptProv, uint flags, IntPtr para);

    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Auto, EntryPoint = "CertAddCertificateContextToStore")]
    public static extern bool CertAddCertificateContextToStore(IntPtr certStore, IntPtr certContext, uint addDisposition, ref IntPtr storeContext);

    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Auto, EntryPoint="CryptSignMessage")]
    public static extern bool CryptSignMessage(ref CryptSignMessagePara pSignPara, bool fDetachedSignature, uint cToBeSigned, IntPtr[] rgpbToBeSigned, uint[]rgcbToBeSigned, IntPtr pbSignedBlob, ref uint pcbSignedBlob);

    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Auto, EntryPoint="CryptEncryptMessage")]
    public static extern bool CryptEncryptMessage(ref CryptEncryptMessagePara pEncryptPara, uint cRecipCert, IntPtr[] rgpRecipientCert, IntPtr pbToBeEncrypted, uint cbToBeEncrypted, IntPtr pbEncryptedBlob, ref uint pcbEncryptedBlob);

    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Auto, EntryPoint="CryptDecryptMessage")]
    public static extern bool CryptDecryptMessage(ref CryptDecryptMessagePara pDecryptPara, IntPtr pbEncryptedBlob, uint cbEncryptedBlob, IntPtr pbDecrypted, ref uint pcbDecrypted, IntPtr ppXchgCert);

    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Auto, EntryPoint="CryptVerifyMessageSignature")]
    public static extern bool CryptVerifyMessageSignature(ref CryptVerifyMessagePara pVerifyPara, uint dwSignerIndex, IntPtr pbSignedBlob, uint cbSignedBlob, IntPtr pbDecoded, ref uint pcbDecoded, ref IntPtr ppSignerCert);

    /// <summary>
    /// Binds the same native entry point as CryptVerifyMessageSignature, but takes the callback
    /// form of the parameter struct. The marshaller can then turn the managed delegate in
    /// GetSignerCertificate into a function pointer for the native side.
    /// </summary>
    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Auto, EntryPoint="CryptVerifyMessageSignature")]
    public static extern bool CryptVerifyMessageSignatureWithCallback(ref CryptVerifyMessageCallbackPara pVerifyPara, uint dwSignerIndex, IntPtr pbSignedBlob, uint cbSignedBlob, IntPtr pbDecoded, ref uint pcbDecoded, ref IntPtr ppSignerCert);

    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Auto, EntryPoint="CryptVerifyDetachedMessageSignature")]
    public static extern bool CryptVerifyDetachedMessageSignature(ref CryptVerifyMessagePara pVerifyPara, uint dwSignerIndex, IntPtr pbDetachedSignBlob, uint cbDetachedSignBlob, uint cToBeSigned, IntPtr rgpbToBeSigned, IntPtr rgcbToBeSigned, ref IntPtr ppSignerCert);

    /// <summary>
    /// Binds the same entry point as CryptVerifyDetachedMessageSignature, using the callback
    /// parameter struct for the same reason as the opaque variant.
    /// </summary>
    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Auto, EntryPoint="CryptVerifyDetachedMessageSignature")]
    public static extern bool CryptVerifyDetachedMessageSignatureWithCallback(ref CryptVerifyMessageCallbackPara pVerifyPara, uint dwSignerIndex, IntPtr pbDetachedSignBlob, uint cbDetachedSignBlob, uint cToBeSigned, IntPtr rgpbToBeSigned, IntPtr rgcbToBeSigned, ref IntPtr ppSignerCert);

    /// <summary>
    /// Binds the ANSI export explicitly, so the container and provider name strings marshal as
    /// single-byte strings. EncryptMessage passes null for both names, which selects the default
    /// container and provider.
    /// </summary>
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Ansi, EntryPoint="CryptAcquireContextA")]
    public static extern bool CryptAcquireContext(ref IntPtr phProv, string pszContainer, string pszProvider, uint dwProvType, uint dwFlags);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Auto, EntryPoint="CryptReleaseContext")]
    public static extern bool CryptReleaseContext(IntPtr hProv, uint dwFlags);

    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Auto, EntryPoint="CryptEncodeObject")]
    public static extern bool CryptEncodeObject(uint dwCertEncodingType, IntPtr lpszStructType, IntPtr pvStructInfo, IntPtr pbEncoded, ref uint pcbEncoded);

    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Auto, EntryPoint="CryptDecodeObject")]
    public static extern bool CryptDecodeObject(uint dwCertEncodingType, IntPtr lpszStructType, IntPtr pbEncoded, uint cbEncoded, uint dwFlags, IntPtr pvStructInfo, ref uint pcbEncoded);

    /// <summary>
    /// Binds the wide-character export, so the psz buffer receives UTF-16 text and cchSize counts
    /// characters rather than bytes.
    /// </summary>
    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint="CertNameToStrW")]
    public static extern uint CertNameToStr(uint encodingType, IntPtr name, uint strType, IntPtr psz, uint cchSize);

    [DllImport("Crypt32.dll", CharSet = CharSet.Auto, SetLastError = true, EntryPoint = "CryptMsgOpenToDecode")]
    public static extern IntPtr CryptMsgOpenToDecode(uint encodingType, uint flags, uint msgType, IntPtr cryptProv, IntPtr recipientInfo, ref CmsgStreamInfo streamInfo);

    [DllImport("Crypt32.dll", CharSet = CharSet.Auto, SetLastError = true, EntryPoint = "CryptMsgClose")]
    public static extern bool CryptMsgClose(IntPtr cryptMsg);

    [DllImport("Crypt32.dll", CharSet = CharSet.Auto, SetLastError = true, EntryPoint="CryptMsgUpdate")]
    public static extern bool CryptMsgUpdate(IntPtr cryptMsg, byte[] data, uint dataSize, bool final);

    [DllImport("Crypt32.dll", CharSet = CharSet.Auto, SetLastError = true, EntryPoint="CryptMsgGetParam")]
    public static extern bool CryptMsgGetParam(IntPtr cryptMsg, uint paramType, uint index, IntPtr data, ref uint dataSize);

    [DllImport("Crypt32.dll", CharSet = CharSet.Auto, SetLastError = true, EntryPoint="CryptMsgControl")]
    public static extern bool CryptMsgControl(IntPtr cryptMsg, uint flags, uint ctrlType, IntPtr ctrlPara);

    [DllImport("Crypt32.dll", CharSet = CharSet.Auto, SetLastError = true, EntryPoint = "CryptAcquireCertificatePrivateKey")]
    public static extern bool CryptAcquireCertificatePrivateKey(IntPtr certContext, uint flags, IntPtr reserved, ref IntPtr cryptProv, ref uint keySpec, ref bool callerFreeProv);

    [DllImport("Crypt32.dll", CharSet = CharSet.Auto, SetLastError = true, EntryPoint = "CertGetSubjectCertificateFromStore")]
    public static extern IntPtr CertGetSubjectCertificateFromStore(IntPtr certStore, uint encodingType, IntPtr certId);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Auto, EntryPoint = "CryptCreateHash")]
    public static extern bool CryptCreateHash(IntPtr cryptProv, uint algId, IntPtr key, uint flags, ref IntPtr hash);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Auto, EntryPoint = "CryptHashData")]
    public static extern bool CryptHashData(IntPtr hash, byte[] data, uint dataSize, uint flags);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Auto, EntryPoint = "CryptDestroyHash")]
    public static extern bool CryptDestroyHash(IntPtr hash);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Auto, EntryPoint = "CryptGetHashParam")]
    public static extern bool CryptGetHashParam(IntPtr hash, uint paramType, byte[] data, ref uint dataSize, uint flags);

    public static readonly uint ProvRsaFull = 1;
    public static readonly uint ProvRsaSig = 2;
    public static readonly uint CryptMachineKeySet = 32;
    public static readonly uint ProviderFlag4096 = 4096;
    public static readonly uint KeySpecExchange = 1;
    public static readonly uint KeySpecSignature = 2;
    /// <summary>
    /// ORed with Pkcs7AsnEncoding into the encoding argument of every message call in this class,
    /// giving 1 | 65536 = 65537.
    /// </summary>
    public static readonly uint X509AsnEncoding = 1;
    public static readonly uint Pkcs7AsnEncoding = 65536;
    public static string Md5Oid = "1.2.840.113549.2.5";
    public static readonly uint CryptENotFound = (uint)0x80092004;
    /// <summary>
    /// DecryptStream throws a Win32Exception with this code when no recipient entry of the message
    /// matches a certificate it can find.
    /// </summary>
    public static readonly uint CryptENoDecryptCert = (uint)0x8009200C;
    /// <summary>
    /// Used as paramType for CryptMsgGetParam in DecryptStream to read the recipient count, which
    /// the code reads back as a 32-bit integer.
    /// </summary>
    public static readonly uint CmsgRecipientCountParam = (uint)17;
    /// <summary>
    /// Used as paramType to read the recipient info at a given index, which DecryptStream passes to
    /// Certificate.FindCertId.
    /// </summary>
    public static readonly uint CmsgRecipientInfoParam = (uint)19;
    /// <summary>
    /// The ctrlType DecryptStream passes to CryptMsgControl, together with a CmsgCtrlDecryptPara
    /// naming the private key and the recipient index.
    /// </summary>
    public static readonly uint CmsgCtrlDecrypt = (uint)2;
    /// <summary>
    /// Output buffer of the streaming decoder. DecryptStream allocates it with decodedCapacity + 1
    /// bytes, OnStreamOutput appends to it, and DecryptStream sets it back to null after copying
    /// the result out.
    /// </summary>
    private byte[] decodedBuffer;
    private uint decodedCapacity = 0;
    /// <summary>
    /// Number of bytes OnStreamOutput has stored so far. DecryptStream resets it to 0 both before
    /// decoding and after copying the result out.
    /// </summary>
    private uint decodedLength = 0;
    /// <summary>
    /// Set by OnGetSignerCertificate during the FromStore verifications. It wraps the handle
    /// returned to CryptoAPI, and a later callback replaces it.
    /// </summary>
    public Certificate SignerCertificate;

    /// <summary>
    /// Stream callback handed to CryptMsgOpenToDecode through CmsgStreamInfo. It appends each chunk
    /// of decoder output to decodedBuffer at decodedLength. It returns true on every path, so the
    /// decoder is never told to stop.
    /// </summary>
    private bool OnStreamOutput(
        IntPtr arg,
        IntPtr data,
        int size,
        bool final
        )
    {
        // A chunk is not stored when the running total would reach capacity - 1 or more. Example:
        // 100 input bytes give capacity 200, so with 150 bytes stored, a 49-byte chunk gives 199
        // >= 199 and is skipped. The comparison mixes uint and int, so C# evaluates it as long.
        if (decodedLength + size >= (decodedCapacity - 1))
            return true;
        if (size == 0)
            return true;

        // Copies the native chunk into the managed buffer at the current end, then advances
        // decodedLength by the chunk size.
        Marshal.Copy(data, decodedBuffer, (int)decodedLength, size);
        decodedLength += (uint)size;
        return true;
    }

    /// <summary>
    /// Groups a PFX password and an exportable flag with the PFX bytes, which are held as a
    /// native-style data blob.
    /// </summary>
    public struct PfxImportData
    {
        public string Password;
        public bool Exportable;
        public SmimeCrypto.CryptDataBlob Blob;
    }

    /// <summary>
    /// Signer-lookup callback used by the FromStore verifications. CryptoAPI passes the signer
    /// identifier and a store, and the method looks up the matching certificate in that store. It
    /// wraps the resulting handle in a new Certificate stored in SignerCertificate and returns the
    /// same handle to CryptoAPI. A failed lookup yields IntPtr.Zero, which is stored and returned
    /// as well.
    /// </summary>
    private IntPtr OnGetSignerCertificate(
        IntPtr arg,
        uint encodingType,
        IntPtr signerId,
        IntPtr certStore)
    {
        IntPtr hCertContext = CertGetSubjectCertificateFromStore(certStore, encodingType, signerId);
        SignerCertificate = new Certificate();
        SignerCertificate.Context = hCertContext;
        return hCertContext;
    }

    /// <summary>
    /// Mirrors the native count-then-pointer blob layout. Field order in these structs must match
    /// the native structs, because they are marshalled sequentially by ref or through
    /// StructureToPtr; reordering fields would break the calls.
    /// </summary>
    public struct CryptDataBlob
    {
        public uint Size;
        public IntPtr Data;
    }

    /// <summary>
    /// Same layout as CryptDataBlob, with a signed size field of the same width.
    /// </summary>
    public struct CryptBlob
    {
        public Int32 Size;
        public IntPtr Data;
    }

    public struct CryptAttribute
    {
        public IntPtr ObjId;
        public uint ValueCount;
        public IntPtr Values;
    }

    /// <summary>
    /// ObjId is a string field, so the default struct marshalling passes it as a pointer to an ANSI
    /// string holding the dotted OID, such as the hashOid or algorithmOid arguments.
    /// </summary>
    public struct CryptAlgorithmIdentifier
    {
        public string ObjId;
        public CryptBlob Parameters;
    }

    /// <summary>
    /// Parameter block for CryptSignMessage. SignMessage fills Size from Marshal.SizeOf, so the
    /// native side can tell from Size which fields are present, including the trailing
    /// HashEncryption fields.
    /// </summary>
    public struct CryptSignMessagePara
    {
        public uint Size;
        public uint MsgEncodingType;
        public IntPtr SigningCert;
        public CryptAlgorithmIdentifier HashAlgorithm;
        public IntPtr HashAuxInfo;
        public uint MsgCertCount;
        public IntPtr MsgCerts;
        public uint CrlCount;
        public IntPtr Crls;
        public uint AuthAttrCount;
        public IntPtr AuthAttrs;
        public uint UnauthAttrCount;
        public IntPtr UnauthAttrs;
        public uint Flags;
        public uint InnerContentType;
        public CryptAlgorithmIdentifier HashEncryptionAlgorithm;
        public IntPtr HashEncryptionAuxInfo;
    }

    /// <summary>
    /// Parameter block for CryptEncryptMessage. EncryptMessage sets the provider, the content
    /// algorithm OID with empty parameters, and zero for the flags and inner content type.
    /// </summary>
    public struct CryptEncryptMessagePara
    {
        public uint Size;
        public uint MsgEncodingType;
        public IntPtr CryptProv;
        public CryptAlgorithmIdentifier ContentEncryptionAlgorithm;
        public IntPtr EncryptionAuxInfo;
        public uint Flags;
        public uint InnerContentType;
    }

    /// <summary>
    /// Parameter block for CryptDecryptMessage. CertStores points to an unmanaged array of
    /// CertStoreCount store handles that DecryptMessage builds and frees.
    /// </summary>
    public struct CryptDecryptMessagePara
    {
        public uint Size;
        public uint MsgAndCertEncodingType;
        public uint CertStoreCount;
        public IntPtr CertStores;
        public uint Flags;
    }

    /// <summary>
    /// Verification parameters with GetSignerCertificate left as IntPtr.Zero. With no lookup
    /// callback, CryptoAPI looks for the signer among the certificates carried in the message.
    /// </summary>
    public struct CryptVerifyMessagePara
    {
        public uint Size;
        public uint MsgAndCertEncodingType;
        public IntPtr CryptProv;
        public IntPtr GetSignerCertificate;
        public IntPtr GetArg;
    }

    /// <summary>
    /// Identical layout to CryptVerifyMessagePara, except that GetSignerCertificate is a delegate,
    /// which is marshalled as a function pointer for the duration of the call.
    /// </summary>
    public struct CryptVerifyMessageCallbackPara
    {
        public uint Size;
        public uint MsgAndCertEncodingType;
        public IntPtr CryptProv;
        public GetSignerCertificateCallback GetSignerCertificate;
        public IntPtr GetArg;
    }

    /// <summary>
    /// Mirrors the native key-provider info layout: container and provider name pointers, provider
    /// type and flags, an optional provider parameter array, and the key spec.
    /// </summary>
    public struct CryptKeyProvInfo
    {
        public IntPtr ContainerName;
        public IntPtr ProvName;
        public uint ProvType;
        public uint Flags;
        public uint ProvParamCount;
        public IntPtr ProvParams;
        public uint KeySpec;
    }

    /// <summary>
    /// A bit-string blob. UnusedBits counts the padding bits in the last byte of Data.
    /// </summary>
    public struct CryptBitBlob
    {
        public Int32 Size;
        public IntPtr Data;
        public uint UnusedBits;
    }

    public struct FileTime
    {
        public uint LowDateTime;
        public uint HighDateTime;
    }

    public struct CertPublicKeyInfo
    {
        public CryptAlgorithmIdentifier Algorithm;
        public CryptBitBlob PublicKey;
    }

    /// <summary>
    /// Mirrors the native certificate context layout: encoding type, the encoded bytes and their
    /// size, a pointer to the parsed CertInfo, and the owning store.
    /// </summary>
    public struct CertContext
    {
        public uint CertEncodingType;
        public IntPtr CertEncoded;
        public uint CertEncodedSize;
        public IntPtr CertInfo;
        public IntPtr CertStore;
    }

    /// <summary>
    /// Passed to CryptMsgControl for decryption. DecryptStream copies it into unmanaged memory,
    /// because the binding takes a raw pointer.
    /// </summary>
    public struct CmsgCtrlDecryptPara
    {
        public uint Size;
        public IntPtr CryptProv;
        public uint KeySpec;
        public uint RecipientIndex;
    }

    /// <summary>
    /// Mirrors the parsed certificate fields in native order. Validity times are FileTime pairs,
    /// and Extensions points to ExtensionCount native entries.
    /// </summary>
    public struct CertInfo
    {
        public uint Version;
        public CryptBlob SerialNumber;
        public CryptAlgorithmIdentifier SignatureAlgorithm;
        public CryptBlob Issuer;
        public FileTime NotBefore;
        public FileTime NotAfter;
        public CryptBlob Subject;
        public CertPublicKeyInfo SubjectPublicKeyInfo;
        public CryptBitBlob IssuerUniqueId;
        public CryptBitBlob SubjectUniqueId;
        public uint ExtensionCount;
        public IntPtr Extensions;
    }

    /// <summary>
    /// Signature of the native stream-output callback. It must match OnStreamOutput, and returning
    /// false would ask the decoder to stop.
    /// </summary>
    public delegate bool StreamOutputCallback(
        IntPtr arg,
        IntPtr data,
        int size,
        bool final
        );

    /// <summary>
    /// Signature of the native get-signer-certificate callback. The returned handle is the
    /// certificate CryptoAPI uses to check the signature.
    /// </summary>
    public delegate IntPtr GetSignerCertificateCallback(
        IntPtr arg,
        uint encodingType,
        IntPtr signerId,
        IntPtr certStore);

    /// <summary>
    /// Stream settings for CryptMsgOpenToDecode. DecryptStream sets ContentSize to the input length
    /// and StreamOutput to OnStreamOutput, and leaves Arg as zero.
    /// </summary>
    public struct CmsgStreamInfo
    {
        public int ContentSize;
        public StreamOutputCallback StreamOutput;
        public IntPtr Arg;
    }



    /// <summary>
    /// Verifies a signed mail and returns its signer. A multipart/signed Content-Type goes to
    /// VerifyDetachedSignature. Otherwise the last attachment is treated as an opaque signed blob,
    /// verified twice to size and then fill the decoded content, and the content gains missing
    /// outer headers. The mail is reloaded from the result when reloadMail is true. The returned
    /// Certificate wraps the signer handle from the second call.
    /// </summary>
    protected internal static Certificate VerifySignature(Mail mail, bool reloadMail)
    {
        // ToLower makes the multipart/signed match case-insensitive, and it may appear anywhere in
        // the header value.
        if (mail.Headers.GetValueOfKey("Content-Type").ToLower().IndexOf("multipart/signed") != -1)
        {
            return VerifyDetachedSignature(mail);
        }
        Attachment[] attachments = mail.Attachments;
        // A mail with no attachments has no signature blob, so verification stops here with a
        // generic exception.
        if (attachments.Length == 0)
            throw new Exception("Invalid message signature");

        // The signed blob is assumed to be the final attachment.
        Attachment attachment1 = attachments[attachments.Length - 1];
        IntPtr pSignedBlob = IntPtr.Zero;
        UInt32 cbSignedBlob = 0;
        IntPtr ppSignerCert = IntPtr.Zero;
        IntPtr pDecrypted = IntPtr.Zero;
        try
        {
            byte[] data = attachment1.Content;

            CryptVerifyMessagePara para =
                new CryptVerifyMessagePara();
            para.MsgAndCertEncodingType = Pkcs7AsnEncoding | X509AsnEncoding;
            para.Size = (uint)Marshal.SizeOf(typeof(CryptVerifyMessagePara));
            para.CryptProv = IntPtr.Zero;
            para.GetSignerCertificate = IntPtr.Zero;
            para.GetArg = IntPtr.Zero;

            cbSignedBlob = (uint)data.Length;
            uint cbDecoded = 0;
            pSignedBlob = Marshal.AllocHGlobal(data.Length);
            Marshal.Copy(data, 0, pSignedBlob, data.Length);

            // First pass with pDecrypted still IntPtr.Zero: cbDecoded receives the decoded size
            // and no content is written.
            bool bSuccess = CryptVerifyMessageSignature(ref para,
                0,
                pSignedBlob,
                cbSignedBlob,
                pDecrypted,
                ref cbDecoded,
                ref ppSignerCert);

            // Frees the signer context returned by the sizing pass, so that only the handle from
            // the second pass survives into the returned Certificate.
            if (ppSignerCert != IntPtr.Zero)
            {
                CertFreeCertificateContext(ppSignerCert);
                ppSignerCert = IntPtr.Zero;
            }

            if (!bSuccess)
                throw new Win32Exception(Marshal.GetLastWin32Error());

            // Allocates exactly the size reported by the first pass, which the second pass fills.
            pDecrypted = Marshal.AllocHGlobal((int)cbDecoded);

            if (!CryptVerifyMessageSignature(ref para,
                0,
                pSignedBlob,
                cbSignedBlob,
                pDecrypted,
                ref cbDecoded,
                ref ppSignerCert))
                throw new Win32Exception(Marshal.GetLastWin32Error());

            byte[] decoded = new byte[cbDecoded];
            Marshal.Copy(pDecrypted, decoded, 0, decoded.Length);

            string strValue = "";
            int nIndex = 0;
            int nHeader = 0;
            // The decoded bytes are converted to zqwrltmp so that zqwrltpo.zjjmxivm can be asked
            // about each listed header name.
            zqwrltmp d = (zqwrltmp)decoded;

            // Fixed list of header names carried over from the outer mail, in this order, when
            // zjjmxivm returns false for them.
            string[] headerMatch = { "Received", "Reply-To", "Message-ID", "From", "To", "Cc",
                                       "Date", "Subject" };

            StringBuilder hdrBuilder = new StringBuilder();
            // For each name where zjjmxivm returns false, the outer mail's value is trimmed of
            // spaces, CR, LF and tabs and, if non-empty, appended as "Name:value\r\n". Example:
            // outer "Subject:  Hi\r\n" gives "Subject:Hi\r\n". strValue, nIndex and nHeader go by
            // ref and are not reset between names.
            foreach (string strHeader in headerMatch)
            {

                if (!zqwrltpo.zjjmxivm(d, strHeader, ref strValue, ref nIndex,
                        ref nHeader))
                {

                    strValue = mail.Headers.GetValueOfKey(strHeader).Trim(" \r\n\t".ToCharArray());

                    if (strValue.Length > 0)
                    {
                        hdrBuilder.Append(strHeader);
                        hdrBuilder.Append(":");
                        hdrBuilder.Append(strValue);
                        hdrBuilder.Append("\r\n");
                    }
                }
            }

            // Sized as the header's byte count in Encoding.Default plus the decoded length.
            // Example: 30 header bytes and cbDecoded 500 give 530 bytes, with the headers at 0..29
            // and the content at 30..529.
            decoded = new byte[System.Text.Encoding.Default.GetByteCount(hdrBuilder.ToString()) + cbDecoded];
            if (hdrBuilder.Length > 0)
            {
                byte[] header = System.Text.Encoding.Default.GetBytes(hdrBuilder.ToString());
                Buffer.BlockCopy(header, 0, decoded, 0, header.Length);
            }

            // The destination offset is decoded.Length - cbDecoded, so the content sits directly
            // after the header bytes whether or not any headers were added.
            Marshal.Copy(pDecrypted, decoded, decoded.Length - (int)cbDecoded, (int)cbDecoded);

            if (reloadMail)
            {
                mail.Load(decoded);
            }

            // The signer handle from the second pass is not freed here; it is handed to the
            // returned Certificate.
            Certificate cert = new Certificate();
            cert.m_hCertContext = ppSignerCert;

            // Frees and zeroes on the success path, so the finally block below sees zero and does
            // not free the same memory again.
            if (pSignedBlob != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(pSignedBlob);
                pSignedBlob = IntPtr.Zero;
            }
            if (pDecrypted != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(pDecrypted);
                pDecrypted = IntPtr.Zero;
            }
            return cert;
        }
        finally
        {
            // Runs when an exception leaves the try block. The zero checks skip buffers that were
            // never allocated or were already freed.
            if (pSignedBlob != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(pSignedBlob);
                pSignedBlob = IntPtr.Zero;
            }
            if (pDecrypted != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(pDecrypted);
                pDecrypted = IntPtr.Zero;
            }
        }
    }

    /// <summary>
    /// Adds a byte offset to a pointer using 32- or 64-bit arithmetic to match the process pointer
    /// size. Example: slot 1 of a handle array is offset 4 on 32-bit and 8 on 64-bit.
    /// </summary>
    private static IntPtr OffsetPointer(IntPtr pointer, int offset)
    {
        if (Marshal.SizeOf(typeof(IntPtr)) == Marshal.SizeOf(typeof(Int32)))
            return new IntPtr(pointer.ToInt32() + offset);
        else
            return new IntPtr(pointer.ToInt64() + offset);
    }

    /// <summary>
    /// Verifies a multipart/signed mail. The signed content is a single byte range of mail.Content,
    /// and the signature is the last attachment's content. Both go to
    /// CryptVerifyDetachedMessageSignature, and the signer handle is returned in a Certificate. No
    /// header rebuilding or reload happens on this path.
    /// </summary>
    protected internal static Certificate VerifyDetachedSignature(Mail mail)
    {
        Attachment[] attachments = mail.Attachments;
        if (attachments.Length == 0)
            throw new Exception("Invalid message signature");

        Attachment attachment1 = attachments[attachments.Length - 1];
        // g, the start offset of the signed bytes, comes from zynhifbx of the content combined
        // with mail.zaaqnqdt. When zuwegxhy returns a non-null value, that value's zynhifbx is
        // used instead.
        zqwrltmp message1 = (zqwrltmp)mail.Content;
        message1 += mail.zaaqnqdt;

        int g = message1.zynhifbx;

        zqwrltmp message2 = message1.zuwegxhy();

        if (message2 != null)
        {
            g = message2.zynhifbx;
        }

        // The range runs from g up to the signature attachment's start index, and the two bytes
        // just before that start are excluded when the length exceeds 2. Example: start 1200 and g
        // 200 give 1000, then 998 bytes copied from offset 200.
        int nHeaderSize = attachment1.m_startIndex - g;

        if (nHeaderSize > 2)
            nHeaderSize -= 2;

        // Both arrays get room for two entries, but only the first is written, and nSigner = 1
        // tells the native call to read one pointer and one size.
        IntPtr rgpbToBeSigned = Marshal.AllocHGlobal(2 * IntPtr.Size);
        IntPtr rgcbToBeSigned = Marshal.AllocHGlobal(2 * IntPtr.Size);
        IntPtr pbToBeSigned = Marshal.AllocHGlobal(nHeaderSize);

        Marshal.Copy(mail.Content, g, pbToBeSigned, nHeaderSize);

        Marshal.WriteIntPtr(rgpbToBeSigned, pbToBeSigned);
        // The size entry is written as a 32-bit value to match the native unsigned-int element
        // type.
        Marshal.WriteInt32(rgcbToBeSigned, nHeaderSize);

        byte[] data = attachment1.Content;

        CryptVerifyMessagePara para =
            new CryptVerifyMessagePara();
        para.MsgAndCertEncodingType = Pkcs7AsnEncoding | X509AsnEncoding;
        para.Size = (uint)Marshal.SizeOf(typeof(CryptVerifyMessagePara));
        para.CryptProv = IntPtr.Zero;
        para.GetSignerCertificate = IntPtr.Zero;
        para.GetArg = IntPtr.Zero;

        uint cbToBeSigned = (uint)data.Length;
        IntPtr pBlob = Marshal.AllocHGlobal(data.Length);
        Marshal.Copy(data, 0, pBlob, data.Length);

        uint nSigner = 1;
        IntPtr ppSignerCert = IntPtr.Zero;
        bool bSuccess = CryptVerifyDetachedMessageSignature(ref para,
            0,
            pBlob,
            cbToBeSigned,
            nSigner,
            rgpbToBeSigned,
            rgcbToBeSigned,
            ref ppSignerCert);

        // The four unmanaged buffers are freed right after the call, before the result is checked,
        // so the failure path below has nothing left to release.
        Marshal.FreeHGlobal(pBlob);
        Marshal.FreeHGlobal(rgpbToBeSigned);
        Marshal.FreeHGlobal(rgcbToBeSigned);
        Marshal.FreeHGlobal(pbToBeSigned);

        if (!bSuccess)
            throw new Win32Exception(Marshal.GetLastWin32Error());

        // The handle returned by the verification goes into the Certificate without being freed
        // here.
        Certificate cert = new Certificate();
        cert.m_hCertContext = ppSignerCert;
        return cert;
    }

    /// <summary>
    /// Instance counterpart of VerifySignature. It passes OnGetSignerCertificate as the
    /// signer-lookup callback, so SignerCertificate is set as a side effect. It reloads the mail
    /// from the decoded content with the headers prepended, without a reload flag.
    /// </summary>
    protected internal Certificate VerifySignatureFromStore(Mail mail)
    {
        if (mail.Headers.GetValueOfKey("Content-Type").ToLower().IndexOf("multipart/signed") != -1)
        {
            return VerifyDetachedSignatureFromStore(mail);
        }
        Attachment[] attachments = mail.Attachments;
        if (attachments.Length == 0)
            throw new Exception("Invalid message signature");

        Attachment attachment1 = attachments[attachments.Length - 1];
        IntPtr pSignedBlob = IntPtr.Zero;
        UInt32 cbSignedBlob = 0;
        IntPtr ppSignerCert = IntPtr.Zero;
        IntPtr pDecrypted = IntPtr.Zero;
        try
        {
            byte[] data = attachment1.Content;

            CryptVerifyMessageCallbackPara para =
                new CryptVerifyMessageCallbackPara();
            para.MsgAndCertEncodingType = Pkcs7AsnEncoding | X509AsnEncoding;
            para.Size = (uint)Marshal.SizeOf(typeof(CryptVerifyMessageCallbackPara));
            para.CryptProv = IntPtr.Zero;
            // The delegate stays referenced by para, a local that remains in use across both
            // native calls below.
            para.GetSignerCertificate = new GetSignerCertificateCallback(OnGetSignerCertificate);
            para.GetArg = IntPtr.Zero;

            cbSignedBlob = (uint)data.Length;
            uint cbDecoded = 0;
            pSignedBlob = Marshal.AllocHGlobal(data.Length);
            Marshal.Copy(data, 0, pSignedBlob, data.Length);

            // Sizing pass through the callback binding. SignerCertificate holds whatever the most
            // recent callback invocation produced.
            bool bSuccess = CryptVerifyMessageSignatureWithCallback(ref para,
                0,
                pSignedBlob,
                cbSignedBlob,
                pDecrypted,
                ref cbDecoded,
                ref ppSignerCert);

            if (ppSignerCert != IntPtr.Zero)
            {
                CertFreeCertificateContext(ppSignerCert);
                ppSignerCert = IntPtr.Zero;
            }

            if (!bSuccess)
                throw new Win32Exception(Marshal.GetLastWin32Error());

            pDecrypted = Marshal.AllocHGlobal((int)cbDecoded);

            if (!CryptVerifyMessageSignatureWithCallback(ref para,
                0,
                pSignedBlob,
                cbSignedBlob,
                pDecrypted,
                ref cbDecoded,
                ref ppSignerCert))
                throw new Win32Exception(Marshal.GetLastWin32Error());

            byte[] decoded = new byte[cbDecoded];
            Marshal.Copy(pDecrypted, decoded, 0, decoded.Length);

            string strValue = "";
            int nIndex = 0;
            int nHeader = 0;
            zqwrltmp d = (zqwrltmp)decoded;

            string[] headerMatch = { "Received", "Reply-To", "Message-ID", "From", "To", "Cc",
                                       "Date", "Subject" };

            StringBuilder hdrBuilder = new StringBuilder();
            foreach (string strHeader in headerMatch)
            {

                if (!zqwrltpo.zjjmxivm(d, strHeader, ref strValue, ref nIndex,
                        ref nHeader))
                {

                    strValue = mail.Headers.GetValueOfKey(strHeader).Trim(" \r\n\t".ToCharArray());

                    if (strValue.Length > 0)
                    {
                        hdrBuilder.Append(strHeader);
                        hdrBuilder.Append(":");
                        hdrBuilder.Append(strValue);
                        hdrBuilder.Append("\r\n");
                    }
                }
            }

            // Sized from hdrBuilder.Length, the header's character count. The Encoding.Default
            // bytes go first, and the content is copied starting at offset hdrBuilder.Length.
            decoded = new byte[hdrBuilder.Length + cbDecoded];
            if (hdrBuilder.Length > 0)
            {
                byte[] header = System.Text.Encoding.Default.GetBytes(hdrBuilder.ToString());
                Buffer.BlockCopy(header, 0, decoded, 0, header.Length);
            }

            Marshal.Copy(pDecrypted, decoded, hdrBuilder.Length, (int)cbDecoded);

            // Unlike VerifySignature, the mail is reloaded here unconditionally.
            mail.Load(decoded);

            Certificate cert = new Certificate();
            cert.m_hCertContext = ppSignerCert;

            if (pSignedBlob != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(pSignedBlob);
                pSignedBlob = IntPtr.Zero;
            }
            if (pDecrypted != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(pDecrypted);
                pDecrypted = IntPtr.Zero;
            }
            return cert;
        }
        finally
        {
            if (pSignedBlob != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(pSignedBlob);
                pSignedBlob = IntPtr.Zero;
            }
            if (pDecrypted != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(pDecrypted);
                pDecrypted = IntPtr.Zero;
            }
        }
    }

    /// <summary>
    /// Detached verification like VerifyDetachedSignature, except that the signer is resolved
    /// through OnGetSignerCertificate. SignerCertificate is therefore updated on this instance as
    /// well.
    /// </summary>
    protected internal Certificate VerifyDetachedSignatureFromStore(Mail mail)
    {
        Attachment[] attachments = mail.Attachments;
        if (attachments.Length == 0)
            throw new Exception("Invalid message signature");

        Attachment attachment1 = attachments[attachments.Length - 1];
        zqwrltmp message1 = (zqwrltmp)mail.Content;
        message1 += mail.zaaqnqdt;

        int g = message1.zynhifbx;

        zqwrltmp message2 = message1.zuwegxhy();

        if (message2 != null)
        {
            g = message2.zynhifbx;
        }

        // Same range computation as VerifyDetachedSignature: from g to the attachment start, less
        // two bytes when the length exceeds 2.
        int nHeaderSize = attachment1.m_startIndex - g;

        if (nHeaderSize > 2)
            nHeaderSize -= 2;

        IntPtr rgpbToBeSigned = Marshal.AllocHGlobal(2 * IntPtr.Size);
        IntPtr rgcbToBeSigned = Marshal.AllocHGlobal(2 * IntPtr.Size);
        IntPtr pbToBeSigned = Marshal.AllocHGlobal(nHeaderSize);

        Marshal.Copy(mail.Content, g, pbToBeSigned, nHeaderSize);

        Marshal.WriteIntPtr(rgpbToBeSigned, pbToBeSigned);
        Marshal.WriteInt32(rgcbToBeSigned, nHeaderSize);

        byte[] data = attachment1.Content;

        CryptVerifyMessageCallbackPara para =
            new CryptVerifyMessageCallbackPara();
        para.MsgAndCertEncodingType = Pkcs7AsnEncoding | X509AsnEncoding;
        para.Size = (uint)Marshal.SizeOf(typeof(CryptVerifyMessageCallbackPara));
        para.CryptProv = IntPtr.Zero;
        para.GetSignerCertificate = new GetSignerCertificateCallback(OnGetSignerCertificate);
        para.GetArg = IntPtr.Zero;

        uint cbToBeSigned = (uint)data.Length;
        IntPtr pBlob = Marshal.AllocHGlobal(data.Length);
        Marshal.Copy(data, 0, pBlob, data.Length);

        uint nSigner = 1;
        IntPtr ppSignerCert = IntPtr.Zero;
        bool bSuccess = CryptVerifyDetachedMessageSignatureWithCallback(ref para,
            0,
            pBlob,
            cbToBeSigned,
            nSigner,
            rgpbToBeSigned,
            rgcbToBeSigned,
            ref ppSignerCert);

        // Native buffers are released before the result is checked, leaving nothing to free when
        // the exception is thrown.
        Marshal.FreeHGlobal(pBlob);
        Marshal.FreeHGlobal(rgpbToBeSigned);
        Marshal.FreeHGlobal(rgcbToBeSigned);
        Marshal.FreeHGlobal(pbToBeSigned);

        if (!bSuccess)
            throw new Win32Exception(Marshal.GetLastWin32Error());

        Certificate cert = new Certificate();
        cert.m_hCertContext = ppSignerCert;
        return cert;
    }

    /// <summary>
    /// Decrypts an enveloped blob with the low-level message API. Decoded output is collected
    /// through OnStreamOutput, and a recipient with a locatable certificate is searched for. That
    /// certificate's private key is acquired, and decryption is requested for that recipient's
    /// index. The missing outer headers are prepended, as in the verify paths.
    /// </summary>
    protected internal byte[] DecryptStream(
        Mail mail,
        Certificate certificate,
        byte[] data)
    {
        // Records whether this method creates the Certificate itself, so that only a certificate
        // it created is unloaded.
        bool bCertificateAllocated = false;
        if (certificate == null)
            bCertificateAllocated = true;

        CmsgStreamInfo para = new CmsgStreamInfo();
        para.ContentSize = data.Length;
        para.StreamOutput = new StreamOutputCallback(OnStreamOutput);

        IntPtr pbDecoded = IntPtr.Zero;
        IntPtr hCryptProv = IntPtr.Zero;
        bool bCallerFreeProv = false;
        IntPtr hMsg = IntPtr.Zero;
        try
        {
            // Capacity is twice the input length, and the array is one byte larger. Example: 1000
            // input bytes give capacity 2000 and a 2001-byte array, and OnStreamOutput stores
            // chunks while the total stays below 1999.
            decodedCapacity = (uint)(data.Length * 2);
            decodedLength = 0;
            decodedBuffer = new byte[decodedCapacity + 1];

            // Message type 0 and null recipient info leave the type to the decoder. Passing stream
            // info makes output arrive through OnStreamOutput, which is why decodedBuffer holds
            // the plaintext afterwards.
            hMsg = CryptMsgOpenToDecode(Pkcs7AsnEncoding | X509AsnEncoding, 0, 0, IntPtr.Zero, IntPtr.Zero, ref para);
            if (hMsg == IntPtr.Zero)
                throw new Win32Exception(Marshal.GetLastWin32Error());

            // The whole blob is supplied in one update, so final is true.
            if (!CryptMsgUpdate(hMsg, data, (uint)data.Length, true))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }

            uint cbData = 0;
            // Sizing query for the recipient count, because pbDecoded is still IntPtr.Zero; the
            // allocation below adds one spare byte.
            if (!CryptMsgGetParam(hMsg, CmsgRecipientCountParam, 0,
                pbDecoded, ref cbData))
                throw new Win32Exception(Marshal.GetLastWin32Error());

            pbDecoded = Marshal.AllocHGlobal((int)cbData + 1);
            if (!CryptMsgGetParam(hMsg, CmsgRecipientCountParam, 0,
                pbDecoded, ref cbData))
                throw new Win32Exception(Marshal.GetLastWin32Error());

            // The count is read as a 32-bit integer from the start of the parameter buffer, which
            // is freed at once because only the number is kept.
            Int32 count = Marshal.ReadInt32(pbDecoded);
            Marshal.FreeHGlobal(pbDecoded);
            pbDecoded = IntPtr.Zero;

            bool bFind = false;

            int nRecipient = 0;
            // Tries recipients in index order and stops at the first one whose certificate is
            // found. cbData carries over from the previous query, but pbDecoded is zero again, so
            // each first call only re-queries the size.
            for (int i = 0; i < count; i++)
            {
                nRecipient = i;
                if (!CryptMsgGetParam(hMsg, CmsgRecipientInfoParam, (uint)i,
                        pbDecoded, ref cbData))
                    throw new Win32Exception(Marshal.GetLastWin32Error());

                pbDecoded = Marshal.AllocHGlobal((int)cbData + 1);
                if (!CryptMsgGetParam(hMsg, CmsgRecipientInfoParam, (uint)i,
                        pbDecoded, ref cbData))
                    throw new Win32Exception(Marshal.GetLastWin32Error());

                try
                {
                    // Without a caller certificate, a new Certificate is created and searched for
                    // in the current-user "my" store, falling back to the local-machine "my" store
                    // if that throws. Once created, certificate is no longer null, so later
                    // recipients take the single-argument FindCertId branch.
                    if (certificate == null)
                    {
                        certificate = new Certificate();
                        try
                        {
                            certificate.FindCertId(pbDecoded, Certificate.CertificateStoreLocation.CERT_SYSTEM_STORE_CURRENT_USER, "my");
                        }
                        catch
                        {
                            certificate.FindCertId(pbDecoded, Certificate.CertificateStoreLocation.CERT_SYSTEM_STORE_LOCAL_MACHINE, "my");
                        }
                    }
                    else
                    {
                        certificate.FindCertId(pbDecoded);
                    }

                    // Reached only if FindCertId did not throw. The empty catch below turns a
                    // failed lookup into "try the next recipient".
                    bFind = true;
                }
                catch
                {
                }

                Marshal.FreeHGlobal(pbDecoded);
                pbDecoded = IntPtr.Zero;
                // Recipient found
                if (bFind == true)
                    break;

            }

            // Zero recipients, or no match among them, ends here with the CryptENoDecryptCert
            // code.
            if (bFind == false)
                throw new Win32Exception((int)CryptENoDecryptCert);

            uint dwKeySpec = 0;
            // Acquires the private key of the matched certificate. bCallerFreeProv reports whether
            // the provider handle must be released by this method, which the cleanup checks.
            if (!CryptAcquireCertificatePrivateKey(certificate.Context, 0, IntPtr.Zero,
                ref hCryptProv, ref dwKeySpec, ref bCallerFreeProv))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }

            CmsgCtrlDecryptPara para2 = new CmsgCtrlDecryptPara();
            para2.Size = (uint)Marshal.SizeOf(typeof(CmsgCtrlDecryptPara));
            para2.CryptProv = hCryptProv;
            para2.KeySpec = dwKeySpec;
            // nRecipient still holds the index at which the loop broke, tying decryption to the
            // recipient whose certificate was found.
            para2.RecipientIndex = (uint)nRecipient;

            IntPtr pPara2 = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(CmsgCtrlDecryptPara)));

            Marshal.StructureToPtr(para2, pPara2, true);

            bool bDecrypted = CryptMsgControl(hMsg, 0, CmsgCtrlDecrypt, pPara2);
            // The error is captured before FreeHGlobal, so the exception reports the
            // CryptMsgControl failure.
            int nError = GetLastError();
            Marshal.FreeHGlobal(pPara2);
            if (!bDecrypted)
                throw new Win32Exception(nError);

            StringBuilder hdrBuilder = new StringBuilder();

            string strValue = "";
            int nIndex = 0;
            int nHeader = 0;

            // The header search runs over the whole decodedBuffer array, including the unused
            // capacity beyond decodedLength.
            zqwrltmp d = (zqwrltmp)decodedBuffer;

            string[] headerMatch = { "Received", "Reply-To", "Message-ID", "From", "To", "Cc", 
                                       "Date", "Subject" };

            foreach (string strHeader in headerMatch)
            {
                if (!zqwrltpo.zjjmxivm(d, strHeader, ref strValue, ref nIndex,
                        ref nHeader))
                {

                    strValue = mail.Headers.GetValueOfKey(strHeader).Trim(" \r\n\t".ToCharArray());

                    if (strValue.Length > 0)
                    {
                        hdrBuilder.Append(strHeader);
                        hdrBuilder.Append(":");
                        hdrBuilder.Append(strValue);
                        hdrBuilder.Append("\r\n");
                    }
                }
            }

            // Headers first, then exactly decodedLength bytes of plaintext copied from the stream
            // buffer at offset hdrBuilder.Length.
            byte[] decoded = new byte[hdrBuilder.Length + decodedLength];
            if (hdrBuilder.Length > 0)
            {
                byte[] header = System.Text.Encoding.Default.GetBytes(hdrBuilder.ToString());
                Buffer.BlockCopy(header, 0, decoded, 0, header.Length);
            }

            Buffer.BlockCopy(decodedBuffer, 0, decoded, hdrBuilder.Length, (int)decodedLength);

            // Clears the shared stream state so the buffer can be collected and a later call on
            // this instance starts empty.
            decodedLength = 0;
            decodedCapacity = 0;
            decodedBuffer = null;

            // Closing and zeroing hMsg here keeps the finally block from closing it a second time.
            CryptMsgClose(hMsg);
            hMsg = IntPtr.Zero;

            // The provider is released only when CryptAcquireCertificatePrivateKey said the caller
            // owns it, and is zeroed so the finally block skips it.
            if (hCryptProv != IntPtr.Zero & bCallerFreeProv)
            {
                CryptReleaseContext(hCryptProv, 0);
                hCryptProv = IntPtr.Zero;
            }

            if (certificate != null & bCertificateAllocated)
                certificate.Unload();

            return decoded;
        }
        finally
        {
            if (pbDecoded != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(pbDecoded);
                pbDecoded = IntPtr.Zero;
            }

            if (hCryptProv != IntPtr.Zero & bCallerFreeProv)
            {
                CryptReleaseContext(hCryptProv, 0);
                hCryptProv = IntPtr.Zero;
            }

            if (certificate != null & bCertificateAllocated)
                certificate.Unload();

            if (hMsg != IntPtr.Zero)
            {
                CryptMsgClose(hMsg);
                hMsg = IntPtr.Zero;
            }

            // Keeps the stream delegate reachable until every native call on hMsg is done, since
            // the decoder holds its function pointer from open to close.
            GC.KeepAlive(para.StreamOutput);
        }
    }

    /// <summary>
    /// Decrypts with the simplified message API. When certStore is zero, the "My" store is opened
    /// with two flag sets, and the opened handles form the store list the API searches. The
    /// plaintext is sized and fetched in two calls and gets the missing outer headers. Stores
    /// opened here are closed in the finally block; a caller-supplied store is not.
    /// </summary>
    protected internal static byte[] DecryptMessage(Mail mail, IntPtr certStore, byte[] data)
    {

        IntPtr[] ppXchgCert = new IntPtr[1];
        ppXchgCert[0] = certStore;

        IntPtr hMyStore = IntPtr.Zero;
        IntPtr hMachineStore = IntPtr.Zero;

        // Two opens of the same store name differ only in their first flag, giving hMyStore and
        // hMachineStore. Their errors are read right after each open.
        if (certStore == IntPtr.Zero)
        {
            uint flags = 0x00010000;
            flags |= 0x00004000;
            flags |= 0x00008000;
            // A BSTR serves as a wide-character store name for the pointer parameter; it is freed
            // once both opens are done.
            IntPtr szStore = Marshal.StringToBSTR("My");
            IntPtr hProv = new IntPtr(10);

            hMyStore = CertOpenStore(hProv, 0, IntPtr.Zero, flags, szStore);
            int iFail = Marshal.GetLastWin32Error();

            flags = 0x00020000;
            flags |= 0x00004000;
            flags |= 0x00008000;

            hMachineStore = CertOpenStore(hProv, 0, IntPtr.Zero, flags, szStore);
            int iMachineFail = Marshal.GetLastWin32Error();
            // Reports the first open's error unless it was zero, in which case the second open's
            // error is used; the exception below is thrown only when both handles are zero.
            if (iFail == 0)
                iFail = iMachineFail;
            Marshal.FreeBSTR(szStore);

            if (hMachineStore == IntPtr.Zero && hMyStore == IntPtr.Zero)
                throw new Win32Exception(iFail);

            // Order of the store list: with both handles open it is [hMachineStore, hMyStore].
            // With only hMyStore open, the else branch puts it in slot 0 of the one-slot array.
            if (hMachineStore != IntPtr.Zero)
            {
                if (hMyStore != IntPtr.Zero)
                    ppXchgCert = new IntPtr[2] { hMachineStore, hMyStore };
                else
                    ppXchgCert = new IntPtr[1] { hMachineStore };
            }
            else
                ppXchgCert[0] = (hMachineStore != IntPtr.Zero) ? hMachineStore : hMyStore;
        }

        CryptDecryptMessagePara para =
            new CryptDecryptMessagePara();
        para.Size = (uint)Marshal.SizeOf(typeof(CryptDecryptMessagePara));
        para.MsgAndCertEncodingType = Pkcs7AsnEncoding | X509AsnEncoding;
        para.CertStoreCount = (uint)ppXchgCert.Length;
        // Builds the unmanaged handle array that CryptDecryptMessage reads, one pointer per store,
        // addressed through OffsetPointer.
        para.CertStores = Marshal.AllocHGlobal(IntPtr.Size * ppXchgCert.Length);

        for (int i = 0; i < ppXchgCert.Length; i++)
        {
            Marshal.WriteIntPtr(OffsetPointer(para.CertStores, i * IntPtr.Size), ppXchgCert[i]);
        }

        IntPtr pbEncrypted = Marshal.AllocHGlobal(data.Length + 1);
        Marshal.Copy(data, 0, pbEncrypted, data.Length);
        IntPtr pbDecrypted = IntPtr.Zero;
        try
        {
            UInt32 cbDecrypted = 0;

            // Sizing pass with pbDecrypted zero; cbDecrypted receives the plaintext size.
            if (!CryptDecryptMessage(ref para,
                pbEncrypted,
                (uint)data.Length,
                pbDecrypted,
                ref cbDecrypted,
                IntPtr.Zero))
                throw new Win32Exception(Marshal.GetLastWin32Error());

            pbDecrypted = Marshal.AllocHGlobal((int)cbDecrypted);
            if (!CryptDecryptMessage(ref para,
                pbEncrypted,
                (uint)data.Length,
                pbDecrypted,
                ref cbDecrypted,
                IntPtr.Zero))
                throw new Win32Exception(Marshal.GetLastWin32Error());

            uint dwDecoded = cbDecrypted;

            // Only the first 256 bytes at most are searched for headers. Example: 4000 decrypted
            // bytes give a 256-byte search buffer, while all 4000 are still copied into the result
            // below.
            if (dwDecoded > 256)
            {
                dwDecoded = 256;
            }

            byte[] decoded = new byte[dwDecoded];
            Marshal.Copy(pbDecrypted, decoded, 0, decoded.Length);

            zqwrltmp d = (zqwrltmp)decoded;

            string strValue = "";
            int nIndex = 0;
            int nHeader = 0;

            string[] headerMatch = { "Received", "Reply-To", "Message-ID", "From", "To", "Cc", 
                                       "Date", "Subject" };

            StringBuilder hdrBuilder = new StringBuilder();
            foreach (string strHeader in headerMatch)
            {

                if (!zqwrltpo.zjjmxivm(d, strHeader, ref strValue, ref nIndex,
                        ref nHeader))
                {

                    strValue = mail.Headers.GetValueOfKey(strHeader).Trim(" \r\n\t".ToCharArray());

                    if (strValue.Length > 0)
                    {
                        hdrBuilder.Append(strHeader);
                        hdrBuilder.Append(":");
                        hdrBuilder.Append(strValue);
                        hdrBuilder.Append("\r\n");
                    }
                }
            }
            // Sized as hdrBuilder.Length plus cbDecrypted. The header bytes go first, and the
            // plaintext starts at offset hdrBuilder.Length.
            byte[] decrypted = new byte[hdrBuilder.Length + cbDecrypted];
            if (hdrBuilder.Length > 0)
            {
                byte[] header = System.Text.Encoding.Default.GetBytes(hdrBuilder.ToString());
                Buffer.BlockCopy(header, 0, decrypted, 0, header.Length);
            }

            Marshal.Copy(pbDecrypted, decrypted, hdrBuilder.Length, (int)cbDecrypted);

            return decrypted;
        }
        finally
        {
            // Frees the input and output buffers and the store-handle array, then closes the
            // stores opened by this method; each pointer is checked so nothing unallocated is
            // freed.
            if (pbEncrypted != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(pbEncrypted);
                pbEncrypted = IntPtr.Zero;
            }

            if (pbDecrypted != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(pbDecrypted);
                pbDecrypted = IntPtr.Zero;
            }
            if (para.CertStores != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(para.CertStores);
                para.CertStores = IntPtr.Zero;
            }
            if (hMyStore != IntPtr.Zero)
            {
                CertCloseStore(hMyStore, 0);
                hMyStore = IntPtr.Zero;
            }
            if (hMachineStore != IntPtr.Zero)
            {
                CertCloseStore(hMachineStore, 0);
                hMachineStore = IntPtr.Zero;
            }
        }
    }

    /// <summary>
    /// Encrypts data to the given recipient certificate contexts using the content algorithm OID.
    /// It acquires a default RSA provider and retries with dwNewKeySet if the first acquisition
    /// fails. The output is sized and filled in two calls, and the provider and input buffer are
    /// released on every exit.
    /// </summary>
    protected internal static byte[] EncryptMessage(
        IntPtr[] recipientCerts,
        byte[] data,
        string algorithmOid)
    {
        uint dwProvType = ProvRsaFull;
        uint dwNewKeySet = 0x00000008;

        IntPtr hCryptProv = new IntPtr(0);
        if (!CryptAcquireContext(ref hCryptProv,
            null,
            null,
            dwProvType,
            0))
        {
            if (!CryptAcquireContext(ref hCryptProv,
                null,
                null,
                dwProvType,
                dwNewKeySet))
                throw new Win32Exception(Marshal.GetLastWin32Error());

        }
        CryptEncryptMessagePara para =
            new CryptEncryptMessagePara();
        para.Size = (uint)Marshal.SizeOf(typeof(CryptEncryptMessagePara));
        para.MsgEncodingType = Pkcs7AsnEncoding | X509AsnEncoding;
        para.CryptProv = hCryptProv;
        para.ContentEncryptionAlgorithm = new CryptAlgorithmIdentifier();
        para.ContentEncryptionAlgorithm.ObjId = algorithmOid;
        para.ContentEncryptionAlgorithm.Parameters.Size = 0;
        para.ContentEncryptionAlgorithm.Parameters.Data = IntPtr.Zero;
        para.EncryptionAuxInfo = IntPtr.Zero;
        para.Flags = 0;
        para.InnerContentType = 0;

        IntPtr pbToBeEncrypted = Marshal.AllocHGlobal(data.Length);

        Marshal.Copy(data, 0, pbToBeEncrypted, data.Length);

        uint cbEncryptedBlob = 0;
        // Sizing pass with a null output pointer. The recipientCerts array is marshalled as a
        // native array of certificate context pointers.
        if (!CryptEncryptMessage(ref para,
            (uint)recipientCerts.Length,
            recipientCerts,
            pbToBeEncrypted,
            (uint)data.Length,
            IntPtr.Zero,
            ref cbEncryptedBlob))
        {
            // The error is read before CryptReleaseContext runs, because that binding also sets
            // the saved last error and would replace the value.
            int err;
            err = Marshal.GetLastWin32Error();
            Marshal.FreeHGlobal(pbToBeEncrypted);
            CryptReleaseContext(hCryptProv, 0);
            throw new Win32Exception(err);
        }

        IntPtr pbEncryptedBlob = Marshal.AllocHGlobal((int)cbEncryptedBlob);


        if (!CryptEncryptMessage(ref para,
            (uint)recipientCerts.Length,
            recipientCerts,
            pbToBeEncrypted,
            (uint)data.Length,
            pbEncryptedBlob,
            ref cbEncryptedBlob))
        {
            int err;
            err = Marshal.GetLastWin32Error();
            Marshal.FreeHGlobal(pbEncryptedBlob);
            Marshal.FreeHGlobal(pbToBeEncrypted);
            CryptReleaseContext(hCryptProv, 0);
            throw new Win32Exception(err);
        }


        // Once the blob is produced, the input buffer and provider are released; the blob is
        // copied to a managed array and its native buffer freed before returning.
        Marshal.FreeHGlobal(pbToBeEncrypted);
        CryptReleaseContext(hCryptProv, 0);

        byte[] blob = new byte[cbEncryptedBlob];
        Marshal.Copy(pbEncryptedBlob, blob, 0, (int)cbEncryptedBlob);

        Marshal.FreeHGlobal(pbEncryptedBlob);

        return blob;
    }

    /// <summary>
    /// Produces a detached signature over data using the given certificate context and hash OID.
    /// The signing certificate is also embedded in the message, since MsgCerts points to a
    /// one-entry array holding certContext. A zero context throws NullReferenceException before any
    /// allocation.
    /// </summary>
    public static byte[] SignMessage(
        IntPtr certContext,
        byte[] data,
        string hashOid
        )
    {
        if (certContext == IntPtr.Zero)
            throw new NullReferenceException("Invalid certificate context!");

        CryptSignMessagePara para =
            new CryptSignMessagePara();

        para.Size = (uint)Marshal.SizeOf(typeof(CryptSignMessagePara));
        para.MsgEncodingType = Pkcs7AsnEncoding | X509AsnEncoding;
        para.SigningCert = certContext;
        para.HashAlgorithm = new CryptAlgorithmIdentifier();
        para.HashAlgorithm.ObjId = hashOid;
        para.HashAlgorithm.Parameters.Size = 0;
        para.HashAlgorithm.Parameters.Data = IntPtr.Zero;
        para.MsgCertCount = 1;
        // A one-slot unmanaged array holding the certificate context pointer, matching
        // MsgCertCount = 1.
        IntPtr pbMsgCert = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(IntPtr)));
        Marshal.WriteIntPtr(pbMsgCert, certContext);
        para.MsgCerts = pbMsgCert;
        para.AuthAttrCount = 0;
        para.InnerContentType = 0;
        para.CrlCount = 0;
        para.UnauthAttrCount = 0;
        para.Flags = 0;
        para.HashAuxInfo = IntPtr.Zero;
        para.AuthAttrs = IntPtr.Zero;

        IntPtr pbToBeSigned = Marshal.AllocHGlobal(data.Length);
        Marshal.Copy(data, 0, pbToBeSigned, data.Length);
        IntPtr[] rgpbToBeSigned = new IntPtr[] { pbToBeSigned };
        uint[] rgcbToBeSigned = new uint[] { (uint)data.Length };
        UInt32 cbSignedBlob = 0;

        // Sizing pass: true asks for a detached signature over one buffer, and the null output
        // pointer makes cbSignedBlob receive the needed size.
        if (!CryptSignMessage(ref para,
            true,
            1,
            rgpbToBeSigned,
            rgcbToBeSigned,
            IntPtr.Zero,
            ref cbSignedBlob))
        {
            int err;
            err = Marshal.GetLastWin32Error();
            Marshal.FreeHGlobal(pbToBeSigned);
            Marshal.FreeHGlobal(pbMsgCert);
            throw new Win32Exception(err);
        }

        IntPtr pSignedBlob = Marshal.AllocHGlobal((int)cbSignedBlob);


        bool bSigned = CryptSignMessage(ref para,
            true,
            1,
            rgpbToBeSigned,
            rgcbToBeSigned,
            pSignedBlob,
            ref cbSignedBlob);

        // Input and certificate array are freed before the result is checked, since neither is
        // needed afterwards; only the output blob remains to free on failure.
        Marshal.FreeHGlobal(pbToBeSigned);
        Marshal.FreeHGlobal(pbMsgCert);

        if (!bSigned)
        {
            int err;
            err = Marshal.GetLastWin32Error();
            Marshal.FreeHGlobal(pSignedBlob);
            throw new Win32Exception(err);
        }

        byte[] blob = new byte[cbSignedBlob];
        Marshal.Copy(pSignedBlob, blob, 0, (int)cbSignedBlob);

        Marshal.FreeHGlobal(pSignedBlob);

        return blob;
    }

    /// <summary>
    /// Returns the error saved after the most recent call to a binding declared with SetLastError,
    /// which is the value DecryptStream captures after CryptMsgControl.
    /// </summary>
    public static int GetLastError()
    {
        return Marshal.GetLastWin32Error();
    }
}
