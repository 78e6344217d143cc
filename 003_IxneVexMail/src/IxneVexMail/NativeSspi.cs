/*
 * Declares P/Invoke signatures for the SSPI functions in Secur32.dll, the Schannel credential and
 * buffer structures they take, and the flag and status constants passed to or returned by them. A
 * usual sequence acquires a credential handle and calls InitializeSecurityContext repeatedly while
 * it asks to continue. It then queries stream sizes, calls EncryptMessage and DecryptMessage, and
 * finally releases the context and credential handles. Buffers cross the boundary as IntPtr
 * pointers to SecBufferDesc blocks, which SecurityBufferList builds, reads back and frees.
 */
using System;
using System.Runtime.InteropServices;

namespace IxneVexMail
{
    internal class NativeSspi
    {
        /// <summary>
        /// Package name passed to AcquireCredentialsHandle or QuerySecurityPackageInfo to select
        /// the Schannel provider.
        /// </summary>
        public static readonly string UNISP_NAME = "Microsoft Unified Security Protocol Provider";

        public static readonly UInt32 CalgRsaKeyExchange = 41984;
        /// <summary>
        /// Credential-use values for AcquireCredentialsHandle; CredentialsBoth is 3, the OR of
        /// inbound 1 and outbound 2.
        /// </summary>
        public static readonly UInt32 CredentialsInbound = 1;
        public static readonly UInt32 SECPKG_CRED_OUTBOUND = 2;
        public static readonly UInt32 CredentialsBoth = 3;
        /// <summary>
        /// Version stamp that must match the structure passed as authData: 4 for SchannelCred,
        /// while SchCredentials takes SCH_CREDENTIALS_VERSION, which is 5.
        /// </summary>
        public static readonly UInt32 SCHANNEL_CRED_VERSION = 4;
        public static readonly UInt32 ProtocolMaskHigh = 4026531840;
        /// <summary>
        /// Flags for the dwFlags field of the credential structures, combined with bitwise OR.
        /// </summary>
        public static readonly UInt32 SCH_CRED_NO_DEFAULT_CREDS = 16;
        public static readonly UInt32 SCH_USE_STRONG_CRYPTO = 4194304;
        public static readonly UInt32 ManualCredentialValidation = 8;
        /// <summary>
        /// Protocol bits for grbitEnabledProtocols; each pair joins a server bit and a client bit,
        /// so Ssl3 is 16 | 32 = 48, Tls1 is 64 | 128 = 192 and Ssl2 is 4 | 8 = 12.
        /// </summary>
        public static readonly UInt32 Ssl3Server = 16;
        public static readonly UInt32 Ssl3Client = 32;
        public static readonly UInt32 Ssl3 = Ssl3Server | Ssl3Client;
        /// <summary>
        /// Shares the value 4 with Ssl2Server and SECPKG_ATTR_STREAM_SIZES, so each of these
        /// constants only has its meaning in the field or parameter it is passed to.
        /// </summary>
        public static readonly UInt32 NoServerNameCheck = 4;
        public static readonly UInt32 SCH_CREDENTIALS_VERSION = 5;
        public static readonly UInt32 Tls1Server = 64;
        public static readonly UInt32 Tls1Client = 128;
        public static readonly UInt32 Tls1 = Tls1Server | Tls1Client;
        public static readonly UInt32 Ssl2Server = 4;
        public static readonly UInt32 Ssl2Client = 8;
        public static readonly UInt32 Ssl2 = Ssl2Server | Ssl2Client;
        /// <summary>
        /// The SEC_E codes here are above int.MaxValue while the imports return int, so a returned
        /// status must be compared after an unchecked cast to one type; 2148074264, for example,
        /// reads as -2146893032 when held in an int.
        /// </summary>
        public static readonly UInt32 SEC_E_OK = 0;
        public static readonly UInt32 SecUnknownCredentials = 2148074253;
        /// <summary>
        /// Informational codes during a handshake: SEC_I_CONTINUE_NEEDED means the output token has
        /// to be sent and InitializeSecurityContext called again with the server's reply.
        /// </summary>
        public static readonly UInt32 SEC_I_CONTINUE_NEEDED = 590610;
        public static readonly UInt32 SecCompleteAndContinue = 590612;

        public static readonly UInt32 SecCompleteNeeded = 590611;
        /// <summary>
        /// Returned when the input holds less than one complete record; more bytes must be read and
        /// the call repeated with the enlarged input.
        /// </summary>
        public static readonly UInt32 SEC_E_INCOMPLETE_MESSAGE = 2148074264;
        public static readonly UInt32 SEC_I_INCOMPLETE_CREDENTIALS = 590624;
        public static readonly UInt32 SEC_I_RENEGOTIATE = 590625;
        public static readonly UInt32 SECPKG_ATTR_STREAM_SIZES = 4;
        /// <summary>
        /// Request flags ORed into contextRequest of InitializeSecurityContext; with
        /// ISC_REQ_ALLOCATE_MEMORY the package allocates the output token, which must later be
        /// released with FreeContextBuffer.
        /// </summary>
        public static readonly UInt32 RequestMutualAuth = 2;
        public static readonly UInt32 ISC_REQ_SEQUENCE_DETECT = 8;
        public static readonly UInt32 ISC_REQ_REPLAY_DETECT = 4;
        public static readonly UInt32 ISC_REQ_CONFIDENTIALITY = 16;
        public static readonly UInt32 ISC_REQ_ALLOCATE_MEMORY = 256;
        public static readonly UInt32 ISC_REQ_EXTENDED_ERROR = 16384;
        public static readonly UInt32 ISC_REQ_STREAM = 32768;

        /// <summary>
        /// Value passed as targetDataRep.
        /// </summary>
        public static readonly UInt32 SECURITY_NATIVE_DREP = 16;
        /// <summary>
        /// Codes for SecBuffer.BufferType; SECBUFFER_VERSION and SECBUFFER_EMPTY are both 0 but
        /// belong to different fields.
        /// </summary>
        public static readonly UInt32 SECBUFFER_VERSION = 0;
        public static readonly UInt32 SECBUFFER_EMPTY = 0;
        public static readonly UInt32 SECBUFFER_DATA = 1;
        public static readonly UInt32 SECBUFFER_TOKEN = 2;
        public static readonly UInt32 SECBUFFER_EXTRA = 5;
        public static readonly UInt32 SECBUFFER_STREAM_TRAILER = 6;
        public static readonly UInt32 SECBUFFER_STREAM_HEADER = 7;

        public static readonly UInt32 ReservedValue = 89;
        public static readonly int DefaultBufferCount = 2;

        /// <summary>
        /// Sets packageInfo to a package-allocated SecPkgInfo block, which is read with
        /// Marshal.PtrToStructure and released with FreeContextBuffer.
        /// </summary>
        [DllImport("Secur32.dll", EntryPoint = "QuerySecurityPackageInfoW", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern int QuerySecurityPackageInfo(
            string packageName,
            ref IntPtr packageInfo);

        [DllImport("Secur32.dll", EntryPoint = "FreeContextBuffer", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern int FreeContextBuffer(
            IntPtr buffer);

        /// <summary>
        /// The three overloads differ only in authData: a raw pointer such as IntPtr.Zero, a
        /// SchannelCred or a SchCredentials, and the struct's dwVersion must match the layout
        /// actually passed.
        /// </summary>
        [DllImport("Secur32.dll", EntryPoint = "AcquireCredentialsHandleW", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern int AcquireCredentialsHandle(
            string principal,
            string package,
            UInt32 credentialUse,
            IntPtr logonId,
            IntPtr authData,
            IntPtr getKeyFunction,
            IntPtr getKeyArgument,
            ref SecHandle credential,
            IntPtr expiry);

        [DllImport("Secur32.dll", EntryPoint = "AcquireCredentialsHandleW", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern int AcquireCredentialsHandle(
            string principal,
            string package,
            UInt32 credentialUse,
            IntPtr logonId,
            ref SchannelCred authData,
            IntPtr getKeyFunction,
            IntPtr getKeyArgument,
            ref SecHandle credential,
            IntPtr expiry);

        [DllImport("Secur32.dll", EntryPoint = "AcquireCredentialsHandleW", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern int AcquireCredentialsHandle(
            string principal,
            string package,
            UInt32 credentialUse,
            IntPtr logonId,
            ref SchCredentials authData,
            IntPtr getKeyFunction,
            IntPtr getKeyArgument,
            ref SecHandle credential,
            IntPtr expiry);

        /// <summary>
        /// First-call form: context is a pointer, IntPtr.Zero when no context exists yet, and
        /// targetName is the server name marshaled as a Unicode string.
        /// </summary>
        [DllImport("Secur32.dll", EntryPoint = "InitializeSecurityContextW", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern int InitializeSecurityContext(
            ref SecHandle credential,
            IntPtr context,
            string targetName,
            UInt32 contextRequest,
            UInt32 reserved1,
            UInt32 targetDataRep,
            IntPtr input,
            UInt32 reserved2,
            ref SecHandle newContext,
            IntPtr output,
            ref UInt32 contextAttributes,
            IntPtr expiry);

        /// <summary>
        /// Same entry point with targetName as a raw pointer, for callers that pass IntPtr.Zero or
        /// a string they marshaled themselves.
        /// </summary>
        [DllImport("Secur32.dll", EntryPoint = "InitializeSecurityContextW", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern int InitializeSecurityContext(
            ref SecHandle credential,
            IntPtr context,
            IntPtr targetName,
            UInt32 contextRequest,
            UInt32 reserved1,
            UInt32 targetDataRep,
            IntPtr input,
            UInt32 reserved2,
            ref SecHandle newContext,
            IntPtr output,
            ref UInt32 contextAttributes,
            IntPtr expiry);

        /// <summary>
        /// Continuation form: context is the SecHandle that the previous call wrote into
        /// newContext, and input and output point to SecBufferDesc blocks for the received and
        /// outgoing tokens.
        /// </summary>
        [DllImport("Secur32.dll", EntryPoint = "InitializeSecurityContextW", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern int InitializeSecurityContext(
            ref SecHandle credential,
            ref SecHandle context,
            IntPtr targetName,
            UInt32 contextRequest,
            UInt32 reserved1,
            UInt32 targetDataRep,
            IntPtr input,
            UInt32 reserved2,
            ref SecHandle newContext,
            IntPtr output,
            ref UInt32 contextAttributes,
            IntPtr expiry);

        /// <summary>
        /// Applied to the output token when InitializeSecurityContext returns SecCompleteNeeded or
        /// SecCompleteAndContinue, before that token is sent.
        /// </summary>
        [DllImport("Secur32.dll", EntryPoint = "CompleteAuthToken", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern int CompleteAuthToken(
            ref SecHandle context,
            IntPtr token);

        /// <summary>
        /// Releases the handle that InitializeSecurityContext wrote; FreeCredentialsHandle below
        /// does the same for the handle from AcquireCredentialsHandle.
        /// </summary>
        [DllImport("Secur32.dll", EntryPoint = "DeleteSecurityContext", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern int DeleteSecurityContext(
            ref SecHandle context);

        [DllImport("Secur32.dll", EntryPoint = "FreeCredentialsHandle", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern int FreeCredentialsHandle(
            ref SecHandle credential);

        /// <summary>
        /// With SECPKG_ATTR_STREAM_SIZES this fills StreamSizes, whose values size the buffers
        /// given to EncryptMessage.
        /// </summary>
        [DllImport("Secur32.dll", EntryPoint = "QueryContextAttributes", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern int QueryContextAttributes(
            ref SecHandle context,
            UInt32 attribute,
            ref StreamSizes buffer);

        /// <summary>
        /// message points to a SecBufferDesc of stream header, data, stream trailer and empty
        /// buffers; the data is encrypted in place and the header and trailer are filled in.
        /// </summary>
        [DllImport("Secur32.dll", EntryPoint = "EncryptMessage", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern int EncryptMessage(
            ref SecHandle context,
            UInt32 qualityOfProtection,
            IntPtr message,
            UInt32 sequenceNumber);

        /// <summary>
        /// Decryption happens in place. The buffers are rewritten by type, and any SECBUFFER_EXTRA
        /// holds bytes left over for the next call.
        /// </summary>
        [DllImport("Secur32.dll", EntryPoint = "DecryptMessage", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern int DecryptMessage(
            ref SecHandle context,
            IntPtr message,
            UInt32 sequenceNumber,
            ref UInt32 qualityOfProtection);

        /// <summary>
        /// These structs use the default sequential layout, so their fields must stay in the native
        /// order; this one is read from the pointer QuerySecurityPackageInfo returns, and Name and
        /// Comment point to Unicode strings inside that block.
        /// </summary>
        public struct SecPkgInfo
        {
            public UInt32 fCapabilities;
            public UInt16 wVersion;
            public UInt16 wRPCID;
            public UInt32 cbMaxToken;
            public IntPtr Name;
            public IntPtr Comment;
        }
        public struct BufferPointer
        {
            public IntPtr Data;
            public UInt32 Length;
        }
        public struct CryptBlob
        {
            public UInt32 cbData;
            public IntPtr pbData;
        }
        public struct ChainContextInfo
        {
            public UInt32 Size;
            public UInt32 Flags;
            public UInt32 Type;
            public IntPtr Data;
            public UInt32 DataLength;
            public IntPtr Reserved1;
            public IntPtr Reserved2;
            public IntPtr Reserved3;
            public IntPtr Reserved4;
            public IntPtr Reserved5;
        }
        /// <summary>
        /// For a message of n bytes, n at most cbMaximumMessage, the encryption buffers need
        /// cbHeader + n + cbTrailer bytes in all.
        /// </summary>
        public struct StreamSizes
        {
            public UInt32 cbHeader;
            public UInt32 cbTrailer;
            public UInt32 cbMaximumMessage;
            public UInt32 cBuffers;
            public UInt32 cbBlockSize;
        }
        /// <summary>
        /// Credential layout for SCHANNEL_CRED_VERSION; grbitEnabledProtocols takes the protocol
        /// bits above and dwFlags the credential flags.
        /// </summary>
        public struct SchannelCred
        {
            public UInt32 dwVersion;
            public UInt32 cCreds;

            public IntPtr paCred;
            public IntPtr hRootStore;

            public UInt32 cMappers;
            public IntPtr aphMappers;
            public UInt32 cSupportedAlgs;
            public IntPtr palgSupportedAlgs;

            public UInt32 grbitEnabledProtocols;
            public UInt32 dwMinimumCipherStrength;
            public UInt32 dwMaximumCipherStrength;
            public UInt32 dwSessionLifespan;
            public UInt32 dwFlags;
            public UInt32 dwCredFormat;
        }
        /// <summary>
        /// Layout for SCH_CREDENTIALS_VERSION; dwCredFormat comes second here but last in
        /// SchannelCred, so the two structs are not interchangeable.
        /// </summary>
        public struct SchCredentials
        {
            public UInt32 dwVersion;
            public UInt32 dwCredFormat;
            public UInt32 cCreds;
            public IntPtr paCred;
            public IntPtr hRootStore;
            public UInt32 cMappers;
            public IntPtr aphMappers;
            public UInt32 dwSessionLifespan;
            public UInt32 dwFlags;
            public UInt32 cTlsParameters;
            public IntPtr pTlsParameters;
        }
        public struct AuthIdentity
        {
            public IntPtr User;
            public UInt32 UserLength;
            public IntPtr Domain;
            public UInt32 DomainLength;
            public IntPtr Password;
            public UInt32 PasswordLength;
            public UInt32 Flags;
        }
        /// <summary>
        /// One buffer entry: cbBuffer is the byte length, BufferType a SECBUFFER code and pvBuffer
        /// the data pointer.
        /// </summary>
        public struct SecBuffer
        {
            public UInt32 cbBuffer;
            public UInt32 BufferType;
            public IntPtr pvBuffer;
        }
        /// <summary>
        /// Header for an array of cBuffers SecBuffer entries at pBuffers; SecurityBufferList builds
        /// and reads these.
        /// </summary>
        public struct SecBufferDesc
        {
            public UInt32 ulVersion;
            public UInt32 cBuffers;
            public IntPtr pBuffers;
        }
        /// <summary>
        /// Opaque two-word handle written by the native calls, which is why it is always passed by
        /// ref.
        /// </summary>
        public struct SecHandle
        {
            public IntPtr dwLower;
            public IntPtr dwUpper;
        }
        public struct SecurityInteger
        {
            private UInt32 LowPart;
            private Int32 HighPart;
            private IntPtr Pointer;
        }
    }
}
