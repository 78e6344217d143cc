/*
 * Declares the Windows SSPI interop used with Schannel and other security packages: struct layouts
 * matching the native ones, flag and status constants, and Secur32.dll entry points. A client
 * acquires a credential handle, calls InitializeSecurityContext again while the status asks to
 * continue, then queries stream sizes and uses EncryptMessage and DecryptMessage with the
 * resulting context. Buffer descriptors passed as IntPtr can be built with SecurityBufferList.
 * Handles from AcquireCredentialsHandle and InitializeSecurityContext are released with
 * FreeCredentialsHandle and DeleteSecurityContext.
 */
using System;
using System.Runtime.InteropServices;
using System.Security;
internal class Sspi
{
    /// <summary>
    /// Filled by the package, not the caller: QuerySecurityPackageInfo returns a pointer to it.
    /// Name and Comment point to Unicode strings, read with Marshal.PtrToStringUni, and MaxToken
    /// bounds the size of one token.
    /// </summary>
    public struct SecPkgInfo
    {
        public uint Capabilities;
        public ushort Version;
        public ushort RpcId;
        public uint MaxToken;
        public IntPtr Name;
        public IntPtr Comment;
    }
    /// <summary>
    /// Issuers points to IssuerCount CryptDataBlob entries, each a size and a pointer to one issuer
    /// name.
    /// </summary>
    public struct IssuerListInfo
    {
        public IntPtr Issuers;
        public uint IssuerCount;
    }
    public struct CryptDataBlob
    {
        public uint Size;
        public IntPtr Data;
    }
    /// <summary>
    /// Size must hold Marshal.SizeOf of this struct before it is passed to native code.
    /// </summary>
    public struct ChainFindByIssuerParameters
    {
        public uint Size;
        public IntPtr UsageIdentifier;
        public uint KeySpec;
        public uint AcquirePrivateKeyFlags;
        public uint IssuerCount;
        public IntPtr Issuers;
        public IntPtr FindCallback;
        public IntPtr FindArgument;
        public IntPtr IssuerChainIndex;
        public IntPtr IssuerElementIndex;
    }
    /// <summary>
    /// Filled by QueryContextAttributes with AttributeStreamSizes; Header, Trailer and
    /// MaximumMessage size the header, data and trailer buffers around each encrypted record.
    /// </summary>
    public struct StreamSizes
    {
        public uint Header;
        public uint Trailer;
        public uint MaximumMessage;
        public uint BufferCount;
        public uint BlockSize;
    }
    /// <summary>
    /// Field order matters in all these structs: C# lays out structs sequentially by default, so
    /// reordering, adding or removing a field breaks the native layout. Version here goes with
    /// SchannelCredVersion.
    /// </summary>
    public struct SchannelCredential
    {
        public uint Version;
        public uint CredentialCount;
        public IntPtr Credentials;
        public IntPtr RootStore;
        public uint MapperCount;
        public IntPtr Mappers;
        public uint SupportedAlgorithmCount;
        public IntPtr SupportedAlgorithms;
        public uint EnabledProtocols;
        public uint MinimumCipherStrength;
        public uint MaximumCipherStrength;
        public uint SessionLifespan;
        public uint Flags;
        public uint CredentialFormat;
    }
    public struct SchCredentials
    {
        public uint Version;
        public uint CredentialFormat;
        public uint CredentialCount;
        public IntPtr Credentials;
        public IntPtr RootStore;
        public uint MapperCount;
        public IntPtr Mappers;
        public uint SessionLifespan;
        public uint Flags;
        public uint TlsParameterCount;
        public IntPtr TlsParameters;
    }
    /// <summary>
    /// Flags takes AuthIdentityUnicode when User, Domain and Password point to UTF-16 strings.
    /// </summary>
    public struct AuthIdentity
    {
        public IntPtr User;
        public uint UserLength;
        public IntPtr Domain;
        public uint DomainLength;
        public IntPtr Password;
        public uint PasswordLength;
        public uint Flags;
    }
    /// <summary>
    /// BufferType may carry attribute bits in its top four bits; mask them off with
    /// BufferAttributeMask before comparing with BufferData, BufferToken or the other buffer type
    /// constants.
    /// </summary>
    public struct SecBuffer
    {
        public uint Size;
        public uint BufferType;
        public IntPtr Buffer;
    }
    public struct SecBufferDesc
    {
        public uint Version;
        public uint Count;
        public IntPtr Buffers;
    }
    /// <summary>
    /// Two pointer-sized fields, so the handle takes 8 bytes in a 32-bit process and 16 in a 64-bit
    /// one.
    /// </summary>
    public struct SecHandle
    {
        public IntPtr Lower;
        public IntPtr Upper;
    }
    /// <summary>
    /// All fields are private, so code can pass this value along but not read it.
    /// </summary>
    public struct OpaqueInfo
    {
        private uint lowPart;
        private int highPart;
        private IntPtr extra;
    }
    /// <summary>
    /// Package name passed to AcquireCredentialsHandle to select Schannel.
    /// </summary>
    public static readonly string UnispName = "Microsoft Unified Security Protocol Provider";
    public static readonly uint RsaKeyExchangeAlgorithm = 41984u;
    public static readonly uint CredentialsInbound = 1u;
    public static readonly uint CredentialsOutbound = 2u;
    /// <summary>
    /// CredentialsBoth is the OR of the inbound and outbound bits, 1 | 2 = 3; the protocol masks
    /// below combine the same way, for example Tls1 = 64 | 128 = 192.
    /// </summary>
    public static readonly uint CredentialsBoth = 3u;
    public static readonly uint SchannelCredVersion = 4u;
    public static readonly uint BufferAttributeMask = 4026531840u;
    public static readonly uint CredNoDefaultCreds = 16u;
    /// <summary>
    /// Values for SchannelCredential.Flags; CredManualValidation leaves checking the server
    /// certificate to the caller rather than Schannel.
    /// </summary>
    public static readonly uint CredManualValidation = 8u;
    public static readonly uint Ssl3Server = 16u;
    public static readonly uint Ssl3Client = 32u;
    public static readonly uint Ssl3 = Ssl3Server | Ssl3Client;
    public static readonly uint AttributeStreamSizes = 4u;
    public static readonly uint AttributeKeyInfo = 5u;
    public static readonly uint Tls1Server = 64u;
    public static readonly uint Tls1Client = 128u;
    public static readonly uint Tls1 = Tls1Server | Tls1Client;
    public static readonly uint Ssl2Server = 4u;
    public static readonly uint Ssl2Client = 8u;
    public static readonly uint Ssl2 = Ssl2Server | Ssl2Client;
    /// <summary>
    /// The extern methods return int, so cast before comparing: StatusUnknownCredentials,
    /// 2148074253 as uint, reads as -2146893043 from an int. Values with the top bit set, that one
    /// and StatusIncompleteMessage, are failures; the other status values here are success codes.
    /// </summary>
    public static readonly uint StatusOk = 0u;
    public static readonly uint StatusUnknownCredentials = 2148074253u;
    /// <summary>
    /// Means another InitializeSecurityContext round is needed with the next token from the peer.
    /// </summary>
    public static readonly uint StatusContinueNeeded = 590610u;
    public static readonly uint StatusCompleteAndContinue = 590612u;
    public static readonly uint StatusCompleteNeeded = 590611u;
    /// <summary>
    /// During decryption this means more received bytes are needed before a whole record can be
    /// processed.
    /// </summary>
    public static readonly uint StatusIncompleteMessage = 2148074264u;
    public static readonly uint StatusIncompleteCredentials = 590624u;
    public static readonly uint StatusRenegotiate = 590625u;
    public static readonly uint RequestReplayDetect = 4u;
    public static readonly uint RequestMutualAuth = 2u;
    public static readonly uint RequestSequenceDetect = 8u;
    /// <summary>
    /// Request and Return flags share bit values, 4 in both, because one goes in through
    /// contextRequirements and the other comes back in contextAttributes.
    /// </summary>
    public static readonly uint ReturnReplayDetect = 4u;
    public static readonly uint RequestConfidentiality = 16u;
    /// <summary>
    /// With this flag the package allocates output token memory itself, and that memory must then
    /// be freed with FreeContextBuffer.
    /// </summary>
    public static readonly uint RequestAllocateMemory = 256u;
    public static readonly uint RequestExtendedError = 16384u;
    public static readonly uint RequestStream = 32768u;
    public static readonly uint NativeDataRepresentation = 16u;
    public static readonly uint SecBufferVersion = 0u;
    public static readonly uint BufferEmpty = 0u;
    public static readonly uint BufferData = 1u;
    public static readonly uint BufferToken = 2u;
    /// <summary>
    /// Marks input bytes left unprocessed, which must be kept and fed into the next call.
    /// </summary>
    public static readonly uint BufferExtra = 5u;
    public static readonly uint BufferStreamTrailer = 6u;
    public static readonly uint BufferStreamHeader = 7u;
    public static readonly uint AttributeIssuerListEx = 89u;
    public static readonly int AuthIdentityUnicode = 2;
    /// <summary>
    /// Writes a package-allocated SecPkgInfo pointer into packageInfo; release it with
    /// FreeContextBuffer.
    /// </summary>
    [DllImport("Secur32.dll", CharSet = CharSet.Unicode, EntryPoint = "QuerySecurityPackageInfoW", SetLastError = true)]
    public static extern int QuerySecurityPackageInfo([MarshalAs(UnmanagedType.LPWStr)] string packageName, ref IntPtr packageInfo);
    [DllImport("Secur32.dll", CharSet = CharSet.Auto, EntryPoint = "FreeContextBuffer", SetLastError = true)]
    public static extern int FreeContextBuffer(IntPtr buffer);
    /// <summary>
    /// The overloads differ only in how authData is passed: a raw pointer, or a SchannelCredential
    /// or SchCredentials struct marshalled by reference.
    /// </summary>
    [DllImport("Secur32.dll", CharSet = CharSet.Unicode, EntryPoint = "AcquireCredentialsHandleW", SetLastError = true)]
    public static extern int AcquireCredentialsHandle([MarshalAs(UnmanagedType.LPWStr)] string principal, [MarshalAs(UnmanagedType.LPWStr)] string packageName, uint credentialUse, IntPtr logonId, IntPtr authData, IntPtr getKeyFunction, IntPtr getKeyArgument, ref Sspi.SecHandle credential, IntPtr expiry);
    [DllImport("Secur32.dll", CharSet = CharSet.Unicode, EntryPoint = "AcquireCredentialsHandleW", SetLastError = true)]
    public static extern int AcquireCredentialsHandle([MarshalAs(UnmanagedType.LPWStr)] string principal, [MarshalAs(UnmanagedType.LPWStr)] string packageName, uint credentialUse, IntPtr logonId, ref Sspi.SchannelCredential authData, IntPtr getKeyFunction, IntPtr getKeyArgument, ref Sspi.SecHandle credential, IntPtr expiry);
    [DllImport("Secur32.dll", CharSet = CharSet.Unicode, EntryPoint = "AcquireCredentialsHandleW", SetLastError = true)]
    public static extern int AcquireCredentialsHandle([MarshalAs(UnmanagedType.LPWStr)] string principal, [MarshalAs(UnmanagedType.LPWStr)] string packageName, uint credentialUse, IntPtr logonId, ref Sspi.SchCredentials authData, IntPtr getKeyFunction, IntPtr getKeyArgument, ref Sspi.SecHandle credential, IntPtr expiry);
    /// <summary>
    /// The first-call overloads pass the context as IntPtr (IntPtr.Zero when none exists) with the
    /// target as a string or raw pointer; the ref SecHandle overload continues an existing context.
    /// input and output point to SecBufferDesc blocks, such as those from
    /// SecurityBufferList.ToUnmanaged.
    /// </summary>
    [DllImport("Secur32.dll", CharSet = CharSet.Unicode, EntryPoint = "InitializeSecurityContextW", SetLastError = true)]
    public static extern int InitializeSecurityContext(ref Sspi.SecHandle credential, IntPtr context, [MarshalAs(UnmanagedType.LPWStr)] string targetName, uint contextRequirements, uint reserved1, uint dataRepresentation, IntPtr input, uint reserved2, ref Sspi.SecHandle newContext, IntPtr output, ref uint contextAttributes, IntPtr expiry);
    [DllImport("Secur32.dll", CharSet = CharSet.Unicode, EntryPoint = "InitializeSecurityContextW", SetLastError = true)]
    public static extern int InitializeSecurityContext(ref Sspi.SecHandle credential, IntPtr context, IntPtr targetName, uint contextRequirements, uint reserved1, uint dataRepresentation, IntPtr input, uint reserved2, ref Sspi.SecHandle newContext, IntPtr output, ref uint contextAttributes, IntPtr expiry);
    [DllImport("Secur32.dll", CharSet = CharSet.Unicode, EntryPoint = "InitializeSecurityContextW", SetLastError = true)]
    public static extern int InitializeSecurityContext(ref Sspi.SecHandle credential, ref Sspi.SecHandle context, IntPtr targetName, uint contextRequirements, uint reserved1, uint dataRepresentation, IntPtr input, uint reserved2, ref Sspi.SecHandle newContext, IntPtr output, ref uint contextAttributes, IntPtr expiry);
    [DllImport("Secur32.dll", CharSet = CharSet.Unicode, EntryPoint = "CompleteAuthToken", SetLastError = true)]
    public static extern int CompleteAuthToken(ref Sspi.SecHandle context, IntPtr token);
    [DllImport("Secur32.dll", CharSet = CharSet.Unicode, EntryPoint = "DeleteSecurityContext", SetLastError = true)]
    public static extern int DeleteSecurityContext(ref Sspi.SecHandle context);
    [DllImport("Secur32.dll", CharSet = CharSet.Unicode, EntryPoint = "FreeCredentialsHandle", SetLastError = true)]
    public static extern int FreeCredentialsHandle(ref Sspi.SecHandle credential);
    /// <summary>
    /// With AttributeStreamSizes this fills a StreamSizes, the only output type this declaration
    /// accepts.
    /// </summary>
    [DllImport("Secur32.dll", CharSet = CharSet.Unicode, EntryPoint = "QueryContextAttributes", SetLastError = true)]
    public static extern int QueryContextAttributes(ref Sspi.SecHandle context, uint attribute, ref Sspi.StreamSizes buffer);
    /// <summary>
    /// Encrypts in place within the header, data and trailer buffers of the descriptor that message
    /// points to.
    /// </summary>
    [DllImport("Secur32.dll", CharSet = CharSet.Unicode, EntryPoint = "EncryptMessage", SetLastError = true)]
    public static extern int EncryptMessage(ref Sspi.SecHandle context, uint qualityOfProtection, IntPtr message, uint sequenceNumber);
    /// <summary>
    /// Decrypts in place; the buffers afterwards show where the plaintext lies and whether
    /// BufferExtra bytes remain.
    /// </summary>
    [DllImport("Secur32.dll", CharSet = CharSet.Unicode, EntryPoint = "DecryptMessage", SetLastError = true)]
    public static extern int DecryptMessage(ref Sspi.SecHandle context, IntPtr message, uint sequenceNumber, ref uint qualityOfProtection);
}
