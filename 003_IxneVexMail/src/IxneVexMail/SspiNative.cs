/*
 * Declares the Secur32 SSPI entry points, the constants passed to them and the structs they
 * marshal, as used for TLS through the Schannel provider and for other security packages. In the
 * usual flow, AcquireCredentialsHandle fills a credential SecHandle. InitializeSecurityContext is
 * then called repeatedly to build a context handle, and QueryContextAttributes with
 * AttrStreamSizes reports record sizes. EncryptMessage and DecryptMessage then work on
 * SecBufferDesc pointers such as SecBufferList builds, and DeleteSecurityContext and
 * FreeCredentialsHandle release the two handles. The constants are static readonly fields set once
 * in the static constructor.
 */
using System;
using System.Runtime.InteropServices;

namespace IxneVexMail
{
    internal class SspiNative
    {
        /// <summary>
        /// This is the security package name for the unified TLS/SSL provider, in the form the
        /// package argument of AcquireCredentialsHandle takes.
        /// </summary>
        public static readonly string UnispName;
        public static readonly uint AlgRsaKeyExchange;
        /// <summary>
        /// These are credentialUse values. CredBoth is assigned the literal 3, which equals
        /// CredInbound | CredOutbound, that is 1 | 2.
        /// </summary>
        public static readonly uint CredInbound;
        public static readonly uint CredOutbound;
        public static readonly uint CredBoth;
        /// <summary>
        /// SchannelCred.Version must hold this value, while SchCredentials takes
        /// SchCredentialsVersion (5) instead.
        /// </summary>
        public static readonly uint SchannelCredVersion;
        public static readonly uint HighFlagsMask;
        /// <summary>
        /// SchCred values are bits for the Flags field of SchannelCred or SchCredentials and can be
        /// ORed together.
        /// </summary>
        public static readonly uint SchCredNoDefaultCreds;
        public static readonly uint SchCredManualCredValidation;
        /// <summary>
        /// SpProt values are protocol bits for SchannelCred.EnabledProtocols. Each combined member
        /// is the OR of its server and client bits, so SpProtSsl3 is 16 | 32 = 48.
        /// </summary>
        public static readonly uint SpProtSsl3Server;
        public static readonly uint SpProtSsl3Client;
        public static readonly uint SpProtSsl3;
        public static readonly uint SchCredNoServerNameCheck;
        public static readonly uint SchCredentialsVersion;
        public static readonly uint SpProtTls1Server;
        public static readonly uint SpProtTls1Client;
        public static readonly uint SpProtTls1;
        public static readonly uint SpProtSsl2Server;
        public static readonly uint SpProtSsl2Client;
        public static readonly uint SpProtSsl2;
        /// <summary>
        /// Status codes are held as uint while the externs return int, so compare them against
        /// (uint)status. SecEUnknownCredentials, 2148074253, reads as -2146893043 in an int,
        /// whereas informational codes such as SecIContinueNeeded (590610) fit in either type.
        /// </summary>
        public static readonly uint SecEOk;
        public static readonly uint SecEUnknownCredentials;
        public static readonly uint SecIContinueNeeded;
        public static readonly uint SecICompleteAndContinue;
        public static readonly uint SecICompleteNeeded;
        public static readonly uint SecEIncompleteMessage;
        public static readonly uint SecIIncompleteCredentials;
        public static readonly uint SecIRenegotiate;
        /// <summary>
        /// This attribute asks QueryContextAttributes to fill a StreamSizes struct.
        /// </summary>
        public static readonly uint AttrStreamSizes;
        /// <summary>
        /// IscReq values are bits ORed into the contextRequest argument of
        /// InitializeSecurityContext. With IscReqAllocateMemory set, the package allocates output
        /// token buffers, which must then be released with FreeContextBuffer.
        /// </summary>
        public static readonly uint IscReqMutualAuth;
        public static readonly uint IscReqSequenceDetect;
        public static readonly uint IscReqReplayDetect;
        public static readonly uint IscReqConfidentiality;
        public static readonly uint IscReqAllocateMemory;
        public static readonly uint IscReqExtendedError;
        public static readonly uint IscReqStream;
        /// <summary>
        /// This value is passed as the targetDataRep argument of InitializeSecurityContext.
        /// </summary>
        public static readonly uint SecurityNativeDrep;
        /// <summary>
        /// This is the descriptor version that SecBufferList.Allocate writes into
        /// SecBufferDesc.Version.
        /// </summary>
        public static readonly uint SecBufferVersion;
        /// <summary>
        /// These are values for SecBuffer.BufferType. SecBufferExtra marks trailing input bytes
        /// that a handshake step or DecryptMessage did not consume, and those bytes must be kept
        /// for the next call.
        /// </summary>
        public static readonly uint SecBufferEmpty;
        public static readonly uint SecBufferData;
        public static readonly uint SecBufferToken;
        public static readonly uint SecBufferExtra;
        public static readonly uint SecBufferStreamTrailer;
        public static readonly uint SecBufferStreamHeader;
        /// <summary>
        /// This attribute's result has the IssuerListInfoEx layout.
        /// </summary>
        public static readonly uint AttrIssuerListEx;
        /// <summary>
        /// This is the value for SecWinntAuthIdentity.Flags when User, Domain and Password point at
        /// UTF-16 text; the Length fields then count characters, not bytes.
        /// </summary>
        public static readonly int SecWinntAuthIdentityUnicode;

        /// <summary>
        /// packageInfo receives a pointer to a package-allocated SecPkgInfo. Read it with
        /// Marshal.PtrToStructure and then release it with FreeContextBuffer. A zero return means
        /// success.
        /// </summary>
        [DllImport("Secur32.dll", EntryPoint = "QuerySecurityPackageInfoW", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern int QuerySecurityPackageInfo(string packageName, ref IntPtr packageInfo);

        [DllImport("Secur32.dll", EntryPoint = "FreeContextBuffer", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern int FreeContextBuffer(IntPtr buffer);

        /// <summary>
        /// The three overloads differ only in how authData is marshalled: as a raw pointer, such as
        /// a SecWinntAuthIdentity block, as a SchannelCred, or as a SchCredentials. The struct's
        /// Version must match the overload chosen. The handle returned in credential must later go
        /// to FreeCredentialsHandle.
        /// </summary>
        [DllImport("Secur32.dll", EntryPoint = "AcquireCredentialsHandleW", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern int AcquireCredentialsHandle(string principal, string package, uint credentialUse, IntPtr logonId, IntPtr authData, IntPtr getKeyFunction, IntPtr getKeyArgument, ref SspiNative.SecHandle credential, IntPtr expiry);

        [DllImport("Secur32.dll", EntryPoint = "AcquireCredentialsHandleW", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern int AcquireCredentialsHandle(string principal, string package, uint credentialUse, IntPtr logonId, ref SspiNative.SchannelCred authData, IntPtr getKeyFunction, IntPtr getKeyArgument, ref SspiNative.SecHandle credential, IntPtr expiry);

        [DllImport("Secur32.dll", EntryPoint = "AcquireCredentialsHandleW", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern int AcquireCredentialsHandle(string principal, string package, uint credentialUse, IntPtr logonId, ref SspiNative.SchCredentials authData, IntPtr getKeyFunction, IntPtr getKeyArgument, ref SspiNative.SecHandle credential, IntPtr expiry);

        /// <summary>
        /// The first handshake call passes context as IntPtr.Zero, with targetName as a string or a
        /// pointer. Later calls use the ref-context overload with the same handle. While the status
        /// is SecIContinueNeeded, output tokens are sent to the peer and its reply is fed back in
        /// as input. Both input and output are SecBufferDesc pointers.
        /// </summary>
        [DllImport("Secur32.dll", EntryPoint = "InitializeSecurityContextW", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern int InitializeSecurityContext(ref SspiNative.SecHandle credential, IntPtr context, string targetName, uint contextRequest, uint reserved1, uint targetDataRep, IntPtr input, uint reserved2, ref SspiNative.SecHandle newContext, IntPtr output, ref uint contextAttributes, IntPtr expiry);

        [DllImport("Secur32.dll", EntryPoint = "InitializeSecurityContextW", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern int InitializeSecurityContext(ref SspiNative.SecHandle credential, IntPtr context, IntPtr targetName, uint contextRequest, uint reserved1, uint targetDataRep, IntPtr input, uint reserved2, ref SspiNative.SecHandle newContext, IntPtr output, ref uint contextAttributes, IntPtr expiry);

        [DllImport("Secur32.dll", EntryPoint = "InitializeSecurityContextW", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern int InitializeSecurityContext(ref SspiNative.SecHandle credential, ref SspiNative.SecHandle context, IntPtr targetName, uint contextRequest, uint reserved1, uint targetDataRep, IntPtr input, uint reserved2, ref SspiNative.SecHandle newContext, IntPtr output, ref uint contextAttributes, IntPtr expiry);

        /// <summary>
        /// This is called when InitializeSecurityContext returns SecICompleteNeeded or
        /// SecICompleteAndContinue.
        /// </summary>
        [DllImport("Secur32.dll", EntryPoint = "CompleteAuthToken", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern int CompleteAuthToken(ref SspiNative.SecHandle context, IntPtr token);

        [DllImport("Secur32.dll", EntryPoint = "DeleteSecurityContext", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern int DeleteSecurityContext(ref SspiNative.SecHandle context);

        [DllImport("Secur32.dll", EntryPoint = "FreeCredentialsHandle", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern int FreeCredentialsHandle(ref SspiNative.SecHandle credential);

        /// <summary>
        /// Only the StreamSizes form is declared, so attribute should be AttrStreamSizes. Header
        /// and Trailer give the sizes that the header and trailer buffers of EncryptMessage need,
        /// and MaximumMessage caps the data buffer.
        /// </summary>
        [DllImport("Secur32.dll", EntryPoint = "QueryContextAttributes", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern int QueryContextAttributes(ref SspiNative.SecHandle context, uint attribute, ref SspiNative.StreamSizes buffer);

        /// <summary>
        /// The message pointer must be a descriptor from SecBufferList.Allocate, with
        /// header, data and trailer buffers sized from StreamSizes.
        /// </summary>
        [DllImport("Secur32.dll", EntryPoint = "EncryptMessage", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern int EncryptMessage(ref SspiNative.SecHandle context, uint qualityOfProtection, IntPtr message, uint sequenceNumber);

        /// <summary>
        /// Decrypts in place within the descriptor's buffers. SecEIncompleteMessage means more
        /// bytes must be read before retrying, and an entry of type SecBufferExtra holds bytes that
        /// belong to the next record.
        /// </summary>
        [DllImport("Secur32.dll", EntryPoint = "DecryptMessage", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern int DecryptMessage(ref SspiNative.SecHandle context, IntPtr message, uint sequenceNumber, ref uint qualityOfProtection);

        static SspiNative()
        {
            UnispName = "Microsoft Unified Security Protocol Provider";
            AlgRsaKeyExchange = 41984U;
            CredInbound = 1U;
            CredOutbound = 2U;
            CredBoth = 3U;
            SchannelCredVersion = 4U;
            HighFlagsMask = 4026531840U;
            SchCredNoDefaultCreds = 16U;
            SchCredManualCredValidation = 8U;
            SpProtSsl3Server = 16U;
            SpProtSsl3Client = 32U;
            SpProtSsl3 = SpProtSsl3Server | SpProtSsl3Client;
            SchCredNoServerNameCheck = 4U;
            SchCredentialsVersion = 5U;
            SpProtTls1Server = 64U;
            SpProtTls1Client = 128U;
            SpProtTls1 = SpProtTls1Server | SpProtTls1Client;
            SpProtSsl2Server = 4U;
            SpProtSsl2Client = 8U;
            SpProtSsl2 = SpProtSsl2Server | SpProtSsl2Client;
            SecEOk = 0U;
            SecEUnknownCredentials = 2148074253U;
            SecIContinueNeeded = 590610U;
            SecICompleteAndContinue = 590612U;
            SecICompleteNeeded = 590611U;
            SecEIncompleteMessage = 2148074264U;
            SecIIncompleteCredentials = 590624U;
            SecIRenegotiate = 590625U;
            AttrStreamSizes = 4U;
            IscReqMutualAuth = 2U;
            IscReqSequenceDetect = 8U;
            IscReqReplayDetect = 4U;
            IscReqConfidentiality = 16U;
            IscReqAllocateMemory = 256U;
            IscReqExtendedError = 16384U;
            IscReqStream = 32768U;
            SecurityNativeDrep = 16U;
            SecBufferVersion = 0U;
            SecBufferEmpty = 0U;
            SecBufferData = 1U;
            SecBufferToken = 2U;
            SecBufferExtra = 5U;
            SecBufferStreamTrailer = 6U;
            SecBufferStreamHeader = 7U;
            AttrIssuerListEx = 89U;
            SecWinntAuthIdentityUnicode = 2;
        }

        /// <summary>
        /// MaxToken is the largest token size the package produces and suits sizing output buffers.
        /// Name and Comment point at UTF-16 strings inside the package-allocated block, so copy
        /// them before calling FreeContextBuffer.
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
        /// Issuers points at IssuerCount consecutive CertNameBlob entries.
        /// </summary>
        public struct IssuerListInfoEx
        {
            public IntPtr Issuers;

            public uint IssuerCount;
        }

        public struct CertNameBlob
        {
            public uint DataSize;

            public IntPtr Data;
        }

        /// <summary>
        /// Size must hold the marshalled size of this struct.
        /// </summary>
        public struct ChainFindParameters
        {
            public uint Size;

            public IntPtr UsageIdentifier;

            public uint KeySpec;

            public uint Flags;

            public uint IssuerCount;

            public IntPtr Issuers;

            public IntPtr FindCallback;

            public IntPtr FindArgument;

            public IntPtr IssuerChainIndex;

            public IntPtr IssuerElementIndex;
        }

        /// <summary>
        /// The fields follow the native order, since C# structs default to sequential layout.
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
        /// Flags takes SchCred bits and EnabledProtocols takes SpProt bits; an EnabledProtocols of
        /// zero leaves the protocol choice to the system defaults.
        /// </summary>
        public struct SchannelCred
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

        /// <summary>
        /// This credential layout pairs with SchCredentialsVersion. It has no EnabledProtocols
        /// field, so protocol limits go through TlsParameters.
        /// </summary>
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
        /// This block is passed through the IntPtr authData overload of AcquireCredentialsHandle.
        /// </summary>
        public struct SecWinntAuthIdentity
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
        /// Buffer points at unmanaged memory of BufferSize bytes, and BufferType takes the
        /// SecBuffer constants.
        /// </summary>
        public struct SecBuffer
        {
            public uint BufferSize;

            public uint BufferType;

            public IntPtr Buffer;
        }

        /// <summary>
        /// Buffers points at BufferCount consecutive SecBuffer structs, which is the layout
        /// SecBufferList builds and reads.
        /// </summary>
        public struct SecBufferDesc
        {
            public uint Version;

            public uint BufferCount;

            public IntPtr Buffers;
        }

        /// <summary>
        /// The handle is two pointer-sized words and is passed by ref so the native call can fill
        /// it.
        /// </summary>
        public struct SecHandle
        {
            public IntPtr Lower;

            public IntPtr Upper;
        }

        public struct TimeStampInfo
        {
            private uint lowPart;

            private int highPart;

            private IntPtr handle;
        }
    }
}
