/*
 * Signs, encrypts, verifies and decrypts PKCS #7 mail content by calling the Windows CryptoAPI in
 * crypt32.dll and advapi32.dll. Signing and encryption take raw bytes and return the encoded blob.
 * Verification and decryption take a Mail and mostly call the native API twice, once to learn the
 * output size and once to fill a buffer. They then rebuild a message by placing in front of the
 * decoded bytes any of eight routing headers the inner content lacks, with values from the outer
 * mail. Instance methods share fields: VerifyMessage and VerifyDetachedMessage set m_cert through
 * a callback, and DecodeMessage gathers streamed plaintext in m_buffer.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;

namespace IxneVexMail
{
	/// <summary>
	/// This SecurityHelper class provides functions to sign, verify, encrypt and decrypt messages
	/// </summary>
	internal class SecurityHelper
	{
		/// <summary>
		/// Holds the plaintext that StreamOutput receives during DecodeMessage. DecodeMessage sizes
		/// it to twice the encoded input plus one byte and clears it to null after building the
		/// result.
		/// </summary>
		private byte[] m_buffer;
		/// <summary>
		/// Bound checked by StreamOutput, set to twice the encoded input length. An input of 1000
		/// bytes gives 2000.
		/// </summary>
		private uint m_bufferSize;
		/// <summary>
		/// Count of bytes stored so far in m_buffer. DecodeMessage copies exactly this many bytes
		/// into its result.
		/// </summary>
		private uint m_bufferCount;

		// Contains certificate after it is loaded from message
		public Certificate m_cert;
		/// <summary>
		/// Flag values named after the matching CryptoAPI constants, passed to native calls as
		/// plain unsigned integers.
		/// </summary>
		public static readonly uint CRYPT_EXPORTABLE = 1;
		public static readonly uint CRYPT_USER_PROTECTED = 2;
		public static readonly uint CRYPT_MACHINE_KEYSET = 0x20;
		public static readonly uint CRYPT_USER_KEYSET = 0x1000;
		public static readonly uint AT_KEYEXCHANGE = 1;
		public static readonly uint AT_SIGNATURE = 2;
		/// <summary>
		/// The two encoding types are OR-ed to 0x10001 wherever a combined message and certificate
		/// encoding is needed.
		/// </summary>
		public static readonly uint X509_ASN_ENCODING = 1;
		public static readonly uint PKCS_7_ASN_ENCODING = 0x10000;

		/// <summary>
		/// This field is not readonly, so it can be changed at runtime. It is an OID string of the
		/// kind SignMessage accepts as hashOid.
		/// </summary>
		public static String szOID_RSA_MD5 = "1.2.840.113549.2.5";

		/// <summary>
		/// Error codes in HRESULT form. DecodeMessage throws a Win32Exception with
		/// CRYPT_E_NO_DECRYPT_CERT when no recipient has a local certificate.
		/// </summary>
		public static readonly uint CRYPT_E_UNKNOWN_ALGO = 0x80091004;
		public static readonly uint CRYPT_E_NO_DECRYPT_CERT = 0x8009100C;
		/// <summary>
		/// Parameter selectors for CryptMsgGetParam and the control code for CryptMsgControl.
		/// Within this class only DecodeMessage uses them.
		/// </summary>
		public static readonly uint CMSG_RECIPIENT_COUNT_PARAM = 17;
		public static readonly uint CMSG_RECIPIENT_INFO_PARAM = 19;
		public static readonly uint CMSG_CTRL_DECRYPT = 2;

		/// <summary>
		/// Every import here sets SetLastError = true, so GetLastError and a parameterless
		/// Win32Exception can see the native error after a failed call.
		/// </summary>
		[DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Auto)]
		public static extern bool CertGetCertificateContextProperty(IntPtr pCertContext, uint dwPropId, IntPtr pvData, ref uint cbData);

		[DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Auto)]
		public static extern bool CertSetCertificateContextProperty(IntPtr pCertContext, uint dwPropId, uint dwFlags, IntPtr pvData);

		/// <summary>
		/// Sequential layout matching the native length-and-pointer blob. PFXImportCertStore takes
		/// it as input, and CERT_EXTENSION embeds it.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
		public struct DATA_BLOB
		{
			public uint cbData;
			public IntPtr pbData;
		}

		[DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Auto)]
		public static extern IntPtr PFXImportCertStore(
			ref DATA_BLOB pPFX,
			IntPtr szPassword,
			uint dwFlags
			);

		[DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Auto)]
		public static extern bool CertCloseStore(
			IntPtr hCertStore,
			uint dwFlags);

		[DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Auto)]
		public static extern IntPtr CertCreateCertificateContext(
			uint dwCertEncodingType,
			IntPtr pbCertEncoded,
			uint cbCertEncoded
			);
		[DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Auto)]
		public static extern IntPtr CertFindCertificateInStore(
			IntPtr hCertStore,
			uint dwCertEncodingType,
			uint dwFlags,
			uint dwType,
			IntPtr pvPara,
			IntPtr pPrevCertContext
			);

		[DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Auto)]
		public static extern bool CertFreeCertificateContext(
			IntPtr pCertContext);

		[DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Auto)]
		public static extern IntPtr CertDuplicateCertificateContext(IntPtr pCertContext);

		[DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Auto)]
		public static extern IntPtr CertOpenStore(
			IntPtr lpszStoreProvider,
			uint dwEncodingType,
			IntPtr hCryptProv,
			uint dwFlags,
			IntPtr pvPara
			);

		[DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Auto)]
		public static extern bool CertAddCertificateContextToStore(
			IntPtr hCertStore,
			IntPtr pCertContext,
			uint dwAddDisposition,
			ref IntPtr ppStoreContext
			);

		/// <summary>
		/// SignMessage calls this twice: first with a null output pointer to get the size, then
		/// with a buffer of that size.
		/// </summary>
		[DllImport("Crypt32.dll", SetLastError = true, CharSet = CharSet.Auto)]
		public static extern bool CryptSignMessage(
			ref SIGN_MESSAGE_PARA pSignPara,
			bool fDetachedSignature,
			uint cToBeSigned,
			IntPtr[] rgpbToBeSigned,
			uint[] rgcbToBeSigned,
			IntPtr pbSignedBlob,
			ref uint pcbSignedBlob
			);

		[DllImport("Crypt32.dll", SetLastError = true, CharSet = CharSet.Auto)]
		public static extern bool CryptEncryptMessage(
			ref ENCRYPT_MESSAGE_PARA pEncryptPara,
			uint cRecipientCert,
			IntPtr[] rgpRecipientCert,
			IntPtr pbToBeEncrypted,
			uint cbToBeEncrypted,
			IntPtr pbEncryptedBlob,
			ref uint pcbEncryptedBlob
			);

		/// <summary>
		/// DecryptMessage passes IntPtr.Zero as the last argument, so no key-exchange certificate
		/// comes back.
		/// </summary>
		[DllImport("Crypt32.dll", SetLastError = true, CharSet = CharSet.Auto)]
		public static extern bool CryptDecryptMessage(
			ref DECRYPT_MESSAGE_PARA pDecryptPara,
			IntPtr pbEncryptedBlob,
			uint cbEncryptedBlob,
			IntPtr pbDecrypted,
			ref uint pcbDecrypted,
			IntPtr ppXchgCert
			);

		/// <summary>
		/// The overloads differ only in the parameter struct. One holds a raw function pointer,
		/// which the static methods leave zero; the other holds a delegate the marshaler turns into
		/// a callback.
		/// </summary>
		[DllImport("Crypt32.dll", SetLastError = true, CharSet = CharSet.Auto)]
		public static extern bool CryptVerifyMessageSignature(
			ref VERIFY_MESSAGE_PARA pVerifyPara,
			uint dwSignerIndex,
			IntPtr pbSignedBlob,
			uint cbSignedBlob,
			IntPtr pbDecoded,
			ref uint pcbDecoded,
			ref IntPtr ppSignerCert
			);

		[DllImport("Crypt32.dll", SetLastError = true, CharSet = CharSet.Auto)]
		public static extern bool CryptVerifyMessageSignature(
			ref VERIFY_MESSAGE_CALLBACK_PARA pVerifyPara,
			uint dwSignerIndex,
			IntPtr pbSignedBlob,
			uint cbSignedBlob,
			IntPtr pbDecoded,
			ref uint pcbDecoded,
			ref IntPtr ppSignerCert
			);

		/// <summary>
		/// rgpbToBeSigned and pcbToBeSigned point to unmanaged arrays prepared by the caller. The
		/// verify methods here each pass a single entry.
		/// </summary>
		[DllImport("Crypt32.dll", SetLastError = true, CharSet = CharSet.Auto)]
		public static extern bool CryptVerifyDetachedMessageSignature(
			ref VERIFY_MESSAGE_PARA pVerifyPara,
			uint dwSignerIndex,
			IntPtr pbDetachedSignBlob,
			uint cbDetachedSignBlob,
			uint cToBeSigned,
			IntPtr rgpbToBeSigned,
			IntPtr pcbToBeSigned,
			ref IntPtr ppSignerCert
			);

		[DllImport("Crypt32.dll", SetLastError = true, CharSet = CharSet.Auto)]
		public static extern bool CryptVerifyDetachedMessageSignature(
			ref VERIFY_MESSAGE_CALLBACK_PARA pVerifyPara,
			uint dwSignerIndex,
			IntPtr pbDetachedSignBlob,
			uint cbDetachedSignBlob,
			uint cToBeSigned,
			IntPtr rgpbToBeSigned,
			IntPtr pcbToBeSigned,
			ref IntPtr ppSignerCert
			);

		/// <summary>
		/// Ansi marshaling. EncryptMessage passes null names, which selects the default container
		/// for the provider type.
		/// </summary>
		[DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Ansi)]
		public static extern bool CryptAcquireContext(ref IntPtr hProv,
			string pszContainer,
			string pszProvider,
			uint dwProvType,
			uint dwFlags
			);
		[DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Auto)]
		public static extern bool CryptReleaseContext(IntPtr hProv,
			uint dwFlags
			);


		[DllImport("Crypt32.dll", SetLastError = true, CharSet = CharSet.Auto)]
		public static extern bool CryptEncodeObject(
			uint dwCertEncodingType,
			IntPtr lpszStructType,
			IntPtr pvStructInfo,
			IntPtr pbEncoded,
			ref uint pcbEncoded
			);

		[DllImport("Crypt32.dll", SetLastError = true, CharSet = CharSet.Auto)]
		public static extern bool CryptDecodeObject(
			uint dwCertEncodingType,
			IntPtr lpszStructType,
			IntPtr pbEncoded,
			uint cbEncoded,
			uint dwFlags,
			IntPtr pvStructInfo,
			ref uint pcbStructInfo
		   );

		[DllImport("Crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
		public static extern uint CertNameToStrW(
						uint dwCertEncodingType,
						IntPtr pName,
						uint dwStrType,
						IntPtr psz,
						uint csz
						);

		/// <summary>
		/// DecodeMessage opens the handle in streaming mode, so decoded content is delivered
		/// through the CMSG_STREAM_INFO callback.
		/// </summary>
		[DllImport("Crypt32.dll", SetLastError = true, CharSet = CharSet.Auto)]
		public static extern IntPtr CryptMsgOpenToDecode(
						uint dwMsgEncodingType,
						uint dwFlags,
						uint dwMsgType,
						IntPtr hCryptProv,
						IntPtr pRecipientInfo,
						ref CMSG_STREAM_INFO pStreamInfo
						);

		[DllImport("Crypt32.dll", SetLastError = true, CharSet = CharSet.Auto)]
		public static extern bool CryptMsgClose(
			IntPtr hCryptMsg
			);

		[DllImport("Crypt32.dll", SetLastError = true, CharSet = CharSet.Auto)]
		public static extern bool CryptMsgUpdate(
			IntPtr hCryptMsg,
			byte[] pbData,
			uint cbData,
			bool fFinal);

		[DllImport("Crypt32.dll", SetLastError = true, CharSet = CharSet.Auto)]
		public static extern bool CryptMsgGetParam(
			IntPtr hCryptMsg,
			uint dwParamType,
			uint dwIndex,
			IntPtr pvData,
			ref uint pcbData);

		[DllImport("Crypt32.dll", SetLastError = true, CharSet = CharSet.Auto)]
		public static extern bool CryptMsgControl(
						IntPtr hCryptMsg,
						uint dwFlags,
						uint dwCtrlType,
						IntPtr pvCtrlPara
						);

		/// <summary>
		/// pfCallerFreeProv tells DecodeMessage whether it must release the provider handle it
		/// receives.
		/// </summary>
		[DllImport("Crypt32.dll", SetLastError = true, CharSet = CharSet.Auto)]
		public static extern bool CryptAcquireCertificatePrivateKey(
			IntPtr pCert,
			uint dwFlags,
			IntPtr pvReserved,
			ref IntPtr phCryptProv,
			ref uint pdwKeySpec,
			ref bool pfCallerFreeProv
			);

		/// <summary>
		/// GetSignerCertificate uses this to find the signer among the certificates inside the
		/// message.
		/// </summary>
		[DllImport("Crypt32.dll", SetLastError = true, CharSet = CharSet.Auto)]
		public static extern IntPtr CertGetSubjectCertificateFromStore(
			IntPtr hCertStore,
			uint dwCertEncodingType,
			IntPtr pCertId
			);

		[DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Auto)]
		public static extern bool CryptCreateHash(
			IntPtr hProv,
			uint Algid,
			IntPtr hKey,
			uint dwFlags,
			ref IntPtr phHash
			);

		[DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Auto)]
		public static extern bool CryptHashData(
			IntPtr hHash,
			byte[] pbData,
			uint dwDataLen,
			uint dwFlags
			);

		[DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Auto)]
		public static extern bool CryptDestroyHash(
			IntPtr hHash
			);

		[DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Auto)]
		public static extern bool CryptGetHashParam(
			IntPtr hHash,
			uint dwParam,
			byte[] pbData,
			ref uint pdwDataLen,
			uint dwFlags
			);

		//
		// receives the decoded content while the message is streamed
		//
		private bool StreamOutput(IntPtr pvArg, IntPtr pbData, int cbData, bool fFinal)
		{
			// A chunk that would bring the count to m_bufferSize - 1 or more is not stored, yet
			// true is still returned so decoding continues. With size 2000 and count 1990, for
			// example, a 9-byte chunk (1999) is skipped and an 8-byte chunk (1998) is copied.
			if ((long)m_bufferCount + cbData >= (long)(m_bufferSize - 1u)) return true;
			// A zero-length chunk, such as a final call without data, needs no copy.
			if (cbData == 0) return true;

			// Each chunk is written at the current count, so chunks lie end to end in m_buffer.
			Marshal.Copy(pbData, m_buffer, (int)m_bufferCount, cbData);
			m_bufferCount += (uint)cbData;
			return true;
		}

		//
		// looks up the signer certificate and keeps it in m_cert
		//
		private IntPtr GetSignerCertificate(IntPtr pvGetArg, uint dwCertEncodingType, IntPtr pSignerId, IntPtr hMsgCertStore)
		{
			// The native verifier calls this with the signer identifier and the message's own
			// certificate store. The context found is kept in m_cert and also returned for
			// verification. A zero lookup result is wrapped and returned in the same way.
			IntPtr certContext = CertGetSubjectCertificateFromStore(hMsgCertStore, dwCertEncodingType, pSignerId);
			m_cert = new Certificate();
			m_cert.Context = certContext;
			return certContext;
		}

		/// <summary>
		/// Verifies an opaque signed message stored in the last attachment, and passes
		/// multipart/signed mail to VerifyDetachedSignature. No callback is set, so the API's
		/// default lookup finds the signer in the message's own certificates. reload controls
		/// whether the mail is reloaded from the decoded content.
		/// </summary>
		protected internal static Certificate VerifySignature(Mail mail, bool reload)
		{
			// Lower-cased substring match on Content-Type: any value containing multipart/signed
			// goes to the detached path.
			if (mail.Headers.GetValueOfKey("Content-Type").ToLower().IndexOf("multipart/signed") != -1)
				return VerifyDetachedSignature(mail);

			Attachment[] attachments = mail.Attachments;
			// With no attachments there is no signed blob, so the message is rejected before any
			// native call.
			if (attachments.Length == 0)
				throw new Exception("Invalid message signature");

			// The last attachment is treated as the PKCS #7 blob.
			Attachment signature = attachments[attachments.Length - 1];
			IntPtr signedBlob = IntPtr.Zero;
			uint signedSize = 0;
			IntPtr signerCert = IntPtr.Zero;
			IntPtr decoded = IntPtr.Zero;
			try
			{
				byte[] data = signature.Content;
				signedSize = (uint)data.Length;
				signedBlob = Marshal.AllocHGlobal(data.Length);
				Marshal.Copy(data, 0, signedBlob, data.Length);

				VERIFY_MESSAGE_PARA para = new VERIFY_MESSAGE_PARA();
				para.cbSize = (uint)Marshal.SizeOf(typeof(VERIFY_MESSAGE_PARA));
				para.dwMsgAndCertEncodingType = PKCS_7_ASN_ENCODING | X509_ASN_ENCODING;
				para.hCryptProv = IntPtr.Zero;
				para.pfnGetSignerCertificate = IntPtr.Zero;
				para.pvGetArg = IntPtr.Zero;
				uint decodedSize = 0;

				// Size probe. decoded is still IntPtr.Zero, so the call checks the signature and
				// only reports the needed length in decodedSize.
				bool verified = CryptVerifyMessageSignature(ref para, 0, signedBlob, signedSize, decoded, ref decodedSize, ref signerCert);
				// The probe also returns a signer context. It is freed here so that only the
				// second call's context is kept.
				if (signerCert != IntPtr.Zero)
				{
					CertFreeCertificateContext(signerCert);
					signerCert = IntPtr.Zero;
				}
				if (!verified)
					throw new Win32Exception();

				// decodedSize now holds the probe's length, for example 4096, and the buffer is
				// allocated to that size.
				decoded = Marshal.AllocHGlobal((int)decodedSize);
				if (!CryptVerifyMessageSignature(ref para, 0, signedBlob, signedSize, decoded, ref decodedSize, ref signerCert))
					throw new Win32Exception();

				byte[] decodedData = new byte[(int)decodedSize];
				Marshal.Copy(decoded, decodedData, 0, decodedData.Length);

				StringBuilder headers = new StringBuilder();
				MimeBuffer content = (MimeBuffer)decodedData;
				int start = 0;
				int end = 0;
				string value = "";
				// Routing headers that are copied from the outer mail when the signed content
				// lacks them.
				string[] names = { "Received", "Reply-To", "Message-ID", "From", "To", "Cc", "Date", "Subject" };
				HeaderCollection mailHeaders = mail.Headers;
				for (int index = 0; index < names.Length; index++)
				{
					// A header already present in the decoded content takes priority, and the
					// outer value is skipped.
					if (HeaderParser.FindField(content, names[index], ref value, ref start, ref end))
						continue;

					// Outer values are trimmed of spaces, tabs and line breaks. An empty or
					// missing header contributes nothing.
					value = mailHeaders.GetValueOfKey(names[index]).Trim(" \r\n\t".ToCharArray());
					if (value.Length > 0)
					{
						// Each copied header becomes one line. For example, Subject with the value
						// Hi gives Subject:Hi and CRLF.
						headers.Append(names[index]);
						headers.Append(":");
						headers.Append(value);
						headers.Append("\r\n");
					}
				}

				// The result holds the prepended header text first and the decoded bytes after it.
				byte[] result = new byte[headers.Length + (long)decodedSize];
				if (headers.Length > 0)
				{
					byte[] headerBytes = Encoding.Default.GetBytes(headers.ToString());
					Buffer.BlockCopy(headerBytes, 0, result, 0, headerBytes.Length);
				}
				Marshal.Copy(decoded, result, headers.Length, (int)decodedSize);

				// With reload false, the mail is left untouched and only the signer is returned.
				if (reload)
					mail.Load(result);

				// The signer context from the second call now belongs to the returned Certificate;
				// it is not freed here.
				Certificate cert = new Certificate();
				cert.m_hCertContext = signerCert;
				return cert;
			}
			finally
			{
				// Runs on success and on any exception, and frees both unmanaged buffers.
				if (signedBlob != IntPtr.Zero)
				{
					Marshal.FreeHGlobal(signedBlob);
					signedBlob = IntPtr.Zero;
				}
				if (decoded != IntPtr.Zero)
				{
					Marshal.FreeHGlobal(decoded);
					decoded = IntPtr.Zero;
				}
			}
		}

		/// <summary>
		/// Adds a byte offset to a pointer, using 32-bit arithmetic for 4-byte pointers and 64-bit
		/// arithmetic otherwise. For example, 0x1000 plus 8 gives 0x1008. DecryptMessage uses it to
		/// fill its array of store handles.
		/// </summary>
		private static IntPtr OffsetPointer(IntPtr pointer, int offset)
		{
			if (Marshal.SizeOf(typeof(IntPtr)) == Marshal.SizeOf(typeof(int)))
				return new IntPtr(pointer.ToInt32() + offset);

			return new IntPtr(pointer.ToInt64() + offset);
		}

		/// <summary>
		/// Checks a multipart/signed message. The signed bytes are the first body part of
		/// mail.Content, and the detached signature is the last attachment. The default lookup
		/// finds the signer. A failed check throws a Win32Exception from the last error; success
		/// returns a Certificate that owns the signer context.
		/// </summary>
		protected internal static Certificate VerifyDetachedSignature(Mail mail)
		{
			Attachment[] attachments = mail.Attachments;
			if (attachments.Length == 0)
				throw new Exception("Invalid message signature");

			Attachment signature = attachments[attachments.Length - 1];
			// Moves past the boundary mark. The first body part starts on the next line.
			MimeBuffer content = (MimeBuffer)mail.Content;
			content += mail.BoundaryMark;
			int start = content.Position;
			// If there is no next line, start stays just after the boundary mark.
			if ((content = content.NextLine()) != null)
				start = content.Position;

			// The signed span reaches up to the start of the signature part, less two bytes when
			// more than two remain. For example, start 120 and m_startIndex 900 give 780, trimmed
			// to 778.
			int length = signature.m_startIndex - start;
			if (length > 2)
				length -= 2;

			// Unmanaged arrays of one pointer and one length describe the single signed block,
			// each with room for two pointer-sized entries.
			IntPtr toBeSigned = Marshal.AllocHGlobal(2 * IntPtr.Size);
			IntPtr toBeSignedSize = Marshal.AllocHGlobal(2 * IntPtr.Size);
			IntPtr signedContent = Marshal.AllocHGlobal(length);
			Marshal.Copy(mail.Content, start, signedContent, length);
			Marshal.WriteIntPtr(toBeSigned, signedContent);
			// The length is stored in the first slot as a 32-bit value.
			Marshal.WriteInt32(toBeSignedSize, length);

			byte[] data = signature.Content;
			uint signatureSize = (uint)data.Length;
			IntPtr signatureBlob = Marshal.AllocHGlobal(data.Length);
			Marshal.Copy(data, 0, signatureBlob, data.Length);
			uint count = 1;
			IntPtr signerCert = IntPtr.Zero;

			VERIFY_MESSAGE_PARA para = new VERIFY_MESSAGE_PARA();
			para.cbSize = (uint)Marshal.SizeOf(typeof(VERIFY_MESSAGE_PARA));
			para.dwMsgAndCertEncodingType = PKCS_7_ASN_ENCODING | X509_ASN_ENCODING;
			para.hCryptProv = IntPtr.Zero;
			para.pfnGetSignerCertificate = IntPtr.Zero;
			para.pvGetArg = IntPtr.Zero;

			// Signer index 0 selects the first signer. The native buffers are released right after
			// the call, before the result is checked.
			bool verified = CryptVerifyDetachedMessageSignature(ref para, 0, signatureBlob, signatureSize, count, toBeSigned, toBeSignedSize, ref signerCert);
			Marshal.FreeHGlobal(signatureBlob);
			Marshal.FreeHGlobal(toBeSigned);
			Marshal.FreeHGlobal(toBeSignedSize);
			Marshal.FreeHGlobal(signedContent);
			// The parameterless Win32Exception takes its code from the last recorded native error.
			if (!verified)
				throw new Win32Exception();

			return new Certificate() { m_hCertContext = signerCert };
		}

		/// <summary>
		/// Instance version of VerifySignature. It always reloads the mail and installs
		/// GetSignerCertificate as the lookup callback, so m_cert is set during verification. It
		/// needs an instance because the delegate is bound to this object.
		/// </summary>
		protected internal Certificate VerifyMessage(Mail mail)
		{
			if (mail.Headers.GetValueOfKey("Content-Type").ToLower().IndexOf("multipart/signed") != -1)
				return VerifyDetachedMessage(mail);

			Attachment[] attachments = mail.Attachments;
			if (attachments.Length == 0)
				throw new Exception("Invalid message signature");

			Attachment signature = attachments[attachments.Length - 1];
			IntPtr signedBlob = IntPtr.Zero;
			uint signedSize = 0;
			IntPtr signerCert = IntPtr.Zero;
			IntPtr decoded = IntPtr.Zero;
			try
			{
				byte[] data = signature.Content;
				signedSize = (uint)data.Length;
				signedBlob = Marshal.AllocHGlobal(data.Length);
				Marshal.Copy(data, 0, signedBlob, data.Length);

				// This struct marshals its delegate field as a function pointer, and para keeps
				// the delegate referenced while the calls run.
				VERIFY_MESSAGE_CALLBACK_PARA para = new VERIFY_MESSAGE_CALLBACK_PARA();
				para.cbSize = (uint)Marshal.SizeOf(typeof(VERIFY_MESSAGE_CALLBACK_PARA));
				para.dwMsgAndCertEncodingType = PKCS_7_ASN_ENCODING | X509_ASN_ENCODING;
				para.hCryptProv = IntPtr.Zero;
				// Each verification call may invoke the callback, and each invocation replaces
				// m_cert with a new Certificate for the context it found.
				para.pfnGetSignerCertificate = new GetSignerCertificateCallback(GetSignerCertificate);
				para.pvGetArg = IntPtr.Zero;
				uint decodedSize = 0;

				// Size probe with a null output buffer, as in VerifySignature.
				bool verified = CryptVerifyMessageSignature(ref para, 0, signedBlob, signedSize, decoded, ref decodedSize, ref signerCert);
				// The probe's signer context is released so that the second call's context is the
				// one returned.
				if (signerCert != IntPtr.Zero)
				{
					CertFreeCertificateContext(signerCert);
					signerCert = IntPtr.Zero;
				}
				if (!verified)
					throw new Win32Exception();

				// The size reported by the probe sets the size of the output buffer.
				decoded = Marshal.AllocHGlobal((int)decodedSize);
				if (!CryptVerifyMessageSignature(ref para, 0, signedBlob, signedSize, decoded, ref decodedSize, ref signerCert))
					throw new Win32Exception();

				byte[] decodedData = new byte[(int)decodedSize];
				Marshal.Copy(decoded, decodedData, 0, decodedData.Length);

				StringBuilder headers = new StringBuilder();
				MimeBuffer content = (MimeBuffer)decodedData;
				int start = 0;
				int end = 0;
				string value = "";
				string[] names = { "Received", "Reply-To", "Message-ID", "From", "To", "Cc", "Date", "Subject" };
				HeaderCollection mailHeaders = mail.Headers;
				for (int index = 0; index < names.Length; index++)
				{
					// An outer header is added only when the decoded content lacks that field.
					if (HeaderParser.FindField(content, names[index], ref value, ref start, ref end))
						continue;

					value = mailHeaders.GetValueOfKey(names[index]).Trim(" \r\n\t".ToCharArray());
					if (value.Length > 0)
					{
						headers.Append(names[index]);
						headers.Append(":");
						headers.Append(value);
						headers.Append("\r\n");
					}
				}

				byte[] result = new byte[headers.Length + (long)decodedSize];
				if (headers.Length > 0)
				{
					byte[] headerBytes = Encoding.Default.GetBytes(headers.ToString());
					Buffer.BlockCopy(headerBytes, 0, result, 0, headerBytes.Length);
				}
				Marshal.Copy(decoded, result, headers.Length, (int)decodedSize);
				// Unlike VerifySignature, this always replaces the mail's loaded state with the
				// decoded content.
				mail.Load(result);

				Certificate cert = new Certificate();
				cert.m_hCertContext = signerCert;
				return cert;
			}
			finally
			{
				if (signedBlob != IntPtr.Zero)
				{
					Marshal.FreeHGlobal(signedBlob);
					signedBlob = IntPtr.Zero;
				}
				if (decoded != IntPtr.Zero)
				{
					Marshal.FreeHGlobal(decoded);
					decoded = IntPtr.Zero;
				}
			}
		}

		/// <summary>
		/// Same span computation and native arrays as VerifyDetachedSignature, but the signer is
		/// looked up through GetSignerCertificate, which updates m_cert.
		/// </summary>
		protected internal Certificate VerifyDetachedMessage(Mail mail)
		{
			Attachment[] attachments = mail.Attachments;
			if (attachments.Length == 0)
				throw new Exception("Invalid message signature");

			Attachment signature = attachments[attachments.Length - 1];
			MimeBuffer content = (MimeBuffer)mail.Content;
			content += mail.BoundaryMark;
			int start = content.Position;
			if ((content = content.NextLine()) != null)
				start = content.Position;

			// Example: start 64 and m_startIndex 1064 give 1000, trimmed to 998 bytes of signed
			// content.
			int length = signature.m_startIndex - start;
			if (length > 2)
				length -= 2;

			IntPtr toBeSigned = Marshal.AllocHGlobal(2 * IntPtr.Size);
			IntPtr toBeSignedSize = Marshal.AllocHGlobal(2 * IntPtr.Size);
			IntPtr signedContent = Marshal.AllocHGlobal(length);
			Marshal.Copy(mail.Content, start, signedContent, length);
			Marshal.WriteIntPtr(toBeSigned, signedContent);
			Marshal.WriteInt32(toBeSignedSize, length);

			byte[] data = signature.Content;
			uint signatureSize = (uint)data.Length;
			IntPtr signatureBlob = Marshal.AllocHGlobal(data.Length);
			Marshal.Copy(data, 0, signatureBlob, data.Length);
			uint count = 1;
			IntPtr signerCert = IntPtr.Zero;

			VERIFY_MESSAGE_CALLBACK_PARA para = new VERIFY_MESSAGE_CALLBACK_PARA();
			para.cbSize = (uint)Marshal.SizeOf(typeof(VERIFY_MESSAGE_CALLBACK_PARA));
			para.dwMsgAndCertEncodingType = PKCS_7_ASN_ENCODING | X509_ASN_ENCODING;
			para.hCryptProv = IntPtr.Zero;
			// The callback fires inside the native call and records the signer in m_cert.
			para.pfnGetSignerCertificate = new GetSignerCertificateCallback(GetSignerCertificate);
			para.pvGetArg = IntPtr.Zero;

			bool verified = CryptVerifyDetachedMessageSignature(ref para, 0, signatureBlob, signatureSize, count, toBeSigned, toBeSignedSize, ref signerCert);
			Marshal.FreeHGlobal(signatureBlob);
			Marshal.FreeHGlobal(toBeSigned);
			Marshal.FreeHGlobal(toBeSignedSize);
			Marshal.FreeHGlobal(signedContent);
			if (!verified)
				throw new Win32Exception();

			return new Certificate() { m_hCertContext = signerCert };
		}

		/// <summary>
		/// Decrypts an enveloped message by streaming it through a low-level message handle. It
		/// uses the first recipient whose certificate can be found locally and decrypts with that
		/// certificate's private key. With cert null, it searches the current user's my store and
		/// then the local machine's, and unloads the certificate it made; a supplied cert is
		/// matched with its own lookup. Plaintext reaches m_buffer through StreamOutput, and
		/// missing outer headers are then prepended.
		/// </summary>
		protected internal byte[] DecodeMessage(Mail mail, Certificate cert, byte[] data)
		{
			// releaseCert marks that this method created the Certificate and must unload it.
			bool releaseCert = false;
			if (cert == null)
				releaseCert = true;

			CMSG_STREAM_INFO streamInfo = new CMSG_STREAM_INFO();
			// Tells the decoder the total encoded length, which arrives in a single CryptMsgUpdate
			// call.
			streamInfo.cbContent = data.Length;
			// The delegate stored here is marshaled as the streaming callback. GC.KeepAlive in the
			// finally block keeps it reachable until the handle is closed.
			streamInfo.pfnStreamOutput = new StreamOutputCallback(StreamOutput);

			IntPtr buffer = IntPtr.Zero;
			IntPtr hProv = IntPtr.Zero;
			bool freeProv = false;
			IntPtr hMsg = IntPtr.Zero;
			try
			{
				// Capacity is set to twice the encoded length. For example, 1500 bytes give a
				// 3000-byte bound and a 3001-byte array.
				m_bufferSize = (uint)(data.Length * 2);
				m_bufferCount = 0;
				m_buffer = new byte[(int)m_bufferSize + 1];

				// A message type of 0 makes the decoder read the type from the data.
				hMsg = CryptMsgOpenToDecode(PKCS_7_ASN_ENCODING | X509_ASN_ENCODING, 0, 0, IntPtr.Zero, IntPtr.Zero, ref streamInfo);
				if (hMsg == IntPtr.Zero)
					throw new Win32Exception();

				// fFinal is true because the whole message is supplied at once, so recipient
				// information can be queried right away.
				if (!CryptMsgUpdate(hMsg, data, (uint)data.Length, true))
					throw new Win32Exception();

				uint size = 0;
				// The first call passes a null buffer and only reports the needed size.
				if (!CryptMsgGetParam(hMsg, CMSG_RECIPIENT_COUNT_PARAM, 0, buffer, ref size))
					throw new Win32Exception();

				// One byte more than the reported size is allocated. The recipient count is then
				// read as a 32-bit integer.
				buffer = Marshal.AllocHGlobal((int)size + 1);
				if (!CryptMsgGetParam(hMsg, CMSG_RECIPIENT_COUNT_PARAM, 0, buffer, ref size))
					throw new Win32Exception();

				int recipientCount = Marshal.ReadInt32(buffer);
				// The buffer is freed and zeroed straight away so the finally block does not free
				// it twice.
				Marshal.FreeHGlobal(buffer);
				buffer = IntPtr.Zero;

				bool found = false;
				int recipientIndex = 0;
				// Recipients are tried in order. The loop stops at the first whose certificate
				// lookup succeeds, and recipientIndex keeps that index for the decrypt control.
				for (int index = 0; index < recipientCount; index++)
				{
					recipientIndex = index;
					// size still holds the previous value; this probe replaces it with the size
					// for the current recipient.
					if (!CryptMsgGetParam(hMsg, CMSG_RECIPIENT_INFO_PARAM, (uint)index, buffer, ref size))
						throw new Win32Exception();

					buffer = Marshal.AllocHGlobal((int)size + 1);
					if (!CryptMsgGetParam(hMsg, CMSG_RECIPIENT_INFO_PARAM, (uint)index, buffer, ref size))
						throw new Win32Exception();

					try
					{
						// A Certificate created here searches the current user store first and
						// falls back to the local machine store if that lookup throws.
						if (releaseCert)
						{
							cert = new Certificate();
							try
							{
								cert.FindCertId(buffer, Certificate.CertificateStoreLocation.CERT_SYSTEM_STORE_CURRENT_USER, "my");
							}
							catch
							{
								cert.FindCertId(buffer, Certificate.CertificateStoreLocation.CERT_SYSTEM_STORE_LOCAL_MACHINE, "my");
							}
						}
						else
						{
							// A caller-supplied certificate is matched against this recipient's
							// identifier with the one-argument FindCertId.
							cert.FindCertId(buffer);
						}
						// This line is reached only if the lookup did not throw. An exception from
						// either lookup leaves found false and moves on to the next recipient.
						found = true;
					}
					catch
					{
					}

					Marshal.FreeHGlobal(buffer);
					buffer = IntPtr.Zero;
					if (found)
						break;
				}

				// Thrown when no recipient matched, for example a message for two recipients
				// neither of whose certificates is installed.
				if (!found)
					throw new Win32Exception((int)CRYPT_E_NO_DECRYPT_CERT);

				uint keySpec = 0;
				// The matched certificate's private key supplies the provider handle and key spec.
				// freeProv says whether that handle must be released here.
				if (!CryptAcquireCertificatePrivateKey(cert.Context, 0, IntPtr.Zero, ref hProv, ref keySpec, ref freeProv))
					throw new Win32Exception();

				CMSG_CTRL_DECRYPT_PARA decryptPara = new CMSG_CTRL_DECRYPT_PARA();
				decryptPara.dwKeySpec = keySpec;
				// This is the index of the matched recipient, because the loop breaks as soon as
				// one matches.
				decryptPara.dwRecipientIndex = (uint)recipientIndex;
				decryptPara.hCryptProv = hProv;
				decryptPara.cbSize = (uint)Marshal.SizeOf(typeof(CMSG_CTRL_DECRYPT_PARA));
				// The control call takes a pointer, so the parameter struct is copied into
				// unmanaged memory.
				IntPtr decryptParaPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(CMSG_CTRL_DECRYPT_PARA)));
				Marshal.StructureToPtr(decryptPara, decryptParaPtr, true);

				// Decryption drives the streaming callback, which fills m_buffer and advances
				// m_bufferCount.
				bool decrypted = CryptMsgControl(hMsg, 0, CMSG_CTRL_DECRYPT, decryptParaPtr);
				// The error code is read immediately after the control call, before any other
				// step.
				int error = GetLastError();
				Marshal.FreeHGlobal(decryptParaPtr);
				if (!decrypted)
					throw new Win32Exception(error);

				StringBuilder headers = new StringBuilder();
				MimeBuffer content = (MimeBuffer)m_buffer;
				int start = 0;
				int end = 0;
				string value = "";
				string[] names = { "Received", "Reply-To", "Message-ID", "From", "To", "Cc", "Date", "Subject" };
				HeaderCollection mailHeaders = mail.Headers;
				for (int index = 0; index < names.Length; index++)
				{
					// Each routing header is searched for in the decrypted content; only the
					// missing ones come from the outer mail.
					if (HeaderParser.FindField(content, names[index], ref value, ref start, ref end))
						continue;

					value = mailHeaders.GetValueOfKey(names[index]).Trim(" \r\n\t".ToCharArray());
					if (value.Length > 0)
					{
						headers.Append(names[index]);
						headers.Append(":");
						headers.Append(value);
						headers.Append("\r\n");
					}
				}

				// The result length uses m_bufferCount, the bytes actually received, rather than
				// the capacity.
				byte[] result = new byte[headers.Length + (long)m_bufferCount];
				if (headers.Length > 0)
				{
					byte[] headerBytes = Encoding.Default.GetBytes(headers.ToString());
					Buffer.BlockCopy(headerBytes, 0, result, 0, headerBytes.Length);
				}
				Buffer.BlockCopy(m_buffer, 0, result, headers.Length, (int)m_bufferCount);

				// The shared streaming state is reset so a later call starts empty and the array
				// can be collected.
				m_bufferCount = 0;
				m_bufferSize = 0;
				m_buffer = null;

				// The handle is closed and zeroed here so the finally block skips it.
				CryptMsgClose(hMsg);
				hMsg = IntPtr.Zero;

				if (hProv != IntPtr.Zero && freeProv)
				{
					CryptReleaseContext(hProv, 0);
					hProv = IntPtr.Zero;
				}

				if (cert != null && releaseCert)
					cert.Unload();

				return result;
			}
			finally
			{
				if (buffer != IntPtr.Zero)
				{
					Marshal.FreeHGlobal(buffer);
					buffer = IntPtr.Zero;
				}

				if (hProv != IntPtr.Zero && freeProv)
				{
					CryptReleaseContext(hProv, 0);
					hProv = IntPtr.Zero;
				}

				if (cert != null && releaseCert)
					cert.Unload();

				if (hMsg != IntPtr.Zero)
				{
					CryptMsgClose(hMsg);
					hMsg = IntPtr.Zero;
				}

				// Keeps the streaming delegate alive until the message handle is closed, so native
				// code never calls a delegate that has been collected.
				GC.KeepAlive(streamInfo.pfnStreamOutput);
			}
		}

		/// <summary>
		/// Decrypts an enveloped message with the high-level API. The API finds the recipient key
		/// in the given store or, when certStore is zero, in the current user's and local machine's
		/// My stores. Only the first 256 decrypted bytes are searched for routing headers before
		/// outer values are prepended. Stores opened here are closed in finally; a caller's store
		/// is left open.
		/// </summary>
		protected internal static byte[] DecryptMessage(Mail mail, IntPtr certStore, byte[] data)
		{
			// The array defaults to the caller's store and is replaced below only when certStore
			// is zero.
			IntPtr[] stores = new IntPtr[1];
			stores[0] = certStore;
			IntPtr userStore = IntPtr.Zero;
			IntPtr machineStore = IntPtr.Zero;

			if (certStore == IntPtr.Zero)
			{
				uint flags = 0x10000; // CERT_SYSTEM_STORE_CURRENT_USER
				flags |= 0x4000; // CERT_STORE_OPEN_EXISTING_FLAG
				flags |= 0x8000; // CERT_STORE_READONLY_FLAG
				// The system store provider expects a wide-character name, and the BSTR provides a
				// pointer to one.
				IntPtr storeName = Marshal.StringToBSTR("My");
				IntPtr provider = new IntPtr(10); // CERT_STORE_PROV_SYSTEM_W
				userStore = CertOpenStore(provider, 0, IntPtr.Zero, flags, storeName);
				// Each open records its own error. The user-store error is kept unless it is zero,
				// in which case the machine-store error is used.
				int error = GetLastError();

				flags = 0x20000; // CERT_SYSTEM_STORE_LOCAL_MACHINE
				flags |= 0x4000;
				flags |= 0x8000;
				machineStore = CertOpenStore(provider, 0, IntPtr.Zero, flags, storeName);
				int machineError = GetLastError();
				if (error == 0)
					error = machineError;

				Marshal.FreeBSTR(storeName);
				// This throws only when neither store opens; one open store is enough.
				if (machineStore == IntPtr.Zero && userStore == IntPtr.Zero)
					throw new Win32Exception(error);

				// With both stores open, the machine store comes first, then the user store.
				if (machineStore != IntPtr.Zero && userStore != IntPtr.Zero)
				{
					stores = new IntPtr[2];
					stores[0] = machineStore;
					stores[1] = userStore;
				}
				else
				{
					// With one store open, the single entry holds whichever one succeeded.
					stores[0] = machineStore != IntPtr.Zero ? machineStore : userStore;
				}
			}

			DECRYPT_MESSAGE_PARA para = new DECRYPT_MESSAGE_PARA();
			para.cbSize = (uint)Marshal.SizeOf(typeof(DECRYPT_MESSAGE_PARA));
			para.dwMsgAndCertEncodingType = PKCS_7_ASN_ENCODING | X509_ASN_ENCODING;
			// rghCertStore is an unmanaged array with one pointer-sized slot per store. For
			// example, two stores in a 64-bit process use 16 bytes, at offsets 0 and 8.
			para.cCertStore = (uint)stores.Length;
			para.rghCertStore = Marshal.AllocHGlobal(IntPtr.Size * stores.Length);
			for (int index = 0; index < stores.Length; index++)
				Marshal.WriteIntPtr(OffsetPointer(para.rghCertStore, index * IntPtr.Size), stores[index]);

			// One spare byte is allocated past the ciphertext, but only data.Length bytes are
			// passed.
			IntPtr encrypted = Marshal.AllocHGlobal(data.Length + 1);
			Marshal.Copy(data, 0, encrypted, data.Length);
			IntPtr decrypted = IntPtr.Zero;
			try
			{
				uint size = 0;
				// Size probe with a null output pointer.
				if (!CryptDecryptMessage(ref para, encrypted, (uint)data.Length, decrypted, ref size, IntPtr.Zero))
					throw new Win32Exception();

				decrypted = Marshal.AllocHGlobal((int)size);
				if (!CryptDecryptMessage(ref para, encrypted, (uint)data.Length, decrypted, ref size, IntPtr.Zero))
					throw new Win32Exception();

				uint headSize = size;
				// Header search is limited to the first 256 bytes, so a 10000-byte plaintext is
				// searched only in its opening 256 bytes.
				if (headSize > 256)
					headSize = 256;

				byte[] head = new byte[(int)headSize];
				Marshal.Copy(decrypted, head, 0, head.Length);

				StringBuilder headers = new StringBuilder();
				MimeBuffer content = (MimeBuffer)head;
				int start = 0;
				int end = 0;
				string value = "";
				string[] names = { "Received", "Reply-To", "Message-ID", "From", "To", "Cc", "Date", "Subject" };
				HeaderCollection mailHeaders = mail.Headers;
				for (int index = 0; index < names.Length; index++)
				{
					if (HeaderParser.FindField(content, names[index], ref value, ref start, ref end))
						continue;

					value = mailHeaders.GetValueOfKey(names[index]).Trim(" \r\n\t".ToCharArray());
					if (value.Length > 0)
					{
						headers.Append(names[index]);
						headers.Append(":");
						headers.Append(value);
						headers.Append("\r\n");
					}
				}

				// The result holds the header text followed by all size decrypted bytes, not just
				// the searched part.
				byte[] result = new byte[headers.Length + (long)size];
				if (headers.Length > 0)
				{
					byte[] headerBytes = Encoding.Default.GetBytes(headers.ToString());
					Buffer.BlockCopy(headerBytes, 0, result, 0, headerBytes.Length);
				}
				Marshal.Copy(decrypted, result, headers.Length, (int)size);
				return result;
			}
			finally
			{
				if (encrypted != IntPtr.Zero)
				{
					Marshal.FreeHGlobal(encrypted);
					encrypted = IntPtr.Zero;
				}
				if (decrypted != IntPtr.Zero)
				{
					Marshal.FreeHGlobal(decrypted);
					decrypted = IntPtr.Zero;
				}
				if (para.rghCertStore != IntPtr.Zero)
				{
					Marshal.FreeHGlobal(para.rghCertStore);
					para.rghCertStore = IntPtr.Zero;
				}
				// Only stores opened here are closed. Both are zero when the caller supplied
				// certStore.
				if (userStore != IntPtr.Zero)
				{
					CertCloseStore(userStore, 0);
					userStore = IntPtr.Zero;
				}
				if (machineStore != IntPtr.Zero)
				{
					CertCloseStore(machineStore, 0);
					machineStore = IntPtr.Zero;
				}
			}
		}

		/// <summary>
		/// Encrypts data for every recipient certificate context, using the content cipher named by
		/// cipherOid, and returns the encoded envelope. A default RSA provider context is acquired
		/// for the duration and released on both the success and failure paths once encryption is
		/// done.
		/// </summary>
		protected internal static byte[] EncryptMessage(IntPtr[] recipientCerts, byte[] data, string cipherOid)
		{
			uint provType = 1; // PROV_RSA_FULL
			uint newKeySet = 8; // CRYPT_NEWKEYSET
			IntPtr hProv = new IntPtr(0);
			// Opens the default key container first. If that fails, it creates the container with
			// CRYPT_NEWKEYSET and throws only if that also fails.
			if (!CryptAcquireContext(ref hProv, null, null, provType, 0))
			{
				if (!CryptAcquireContext(ref hProv, null, null, provType, newKeySet))
					throw new Win32Exception();
			}

			ENCRYPT_MESSAGE_PARA para = new ENCRYPT_MESSAGE_PARA();
			para.cbSize = (uint)Marshal.SizeOf(typeof(ENCRYPT_MESSAGE_PARA));
			para.dwMsgEncodingType = PKCS_7_ASN_ENCODING | X509_ASN_ENCODING;
			para.hCryptProv = hProv;
			// The OID string is marshaled into the struct, and no algorithm parameters are given.
			para.ContentEncryptionAlgorithm.pszObjId = cipherOid;
			para.ContentEncryptionAlgorithm.Parameters.cbData = 0;
			para.ContentEncryptionAlgorithm.Parameters.pbData = IntPtr.Zero;
			para.dwFlags = 0;
			para.dwInnerContentType = 0;
			para.pvEncryptionAuxInfo = IntPtr.Zero;

			IntPtr toBeEncrypted = Marshal.AllocHGlobal(data.Length);
			Marshal.Copy(data, 0, toBeEncrypted, data.Length);
			uint toBeEncryptedSize = (uint)data.Length;
			uint encryptedSize = 0;

			// Size probe with a null output pointer. On failure the error is read before anything
			// is freed, so it is the code that is thrown.
			if (!CryptEncryptMessage(ref para, (uint)recipientCerts.Length, recipientCerts, toBeEncrypted, toBeEncryptedSize, IntPtr.Zero, ref encryptedSize))
			{
				int error = GetLastError();
				Marshal.FreeHGlobal(toBeEncrypted);
				CryptReleaseContext(hProv, 0);
				throw new Win32Exception(error);
			}

			IntPtr encrypted = Marshal.AllocHGlobal((int)encryptedSize);
			// The second call fills the buffer and leaves the written length in encryptedSize,
			// which then sizes the result.
			bool done = CryptEncryptMessage(ref para, (uint)recipientCerts.Length, recipientCerts, toBeEncrypted, toBeEncryptedSize, encrypted, ref encryptedSize);
			int lastError = GetLastError();
			Marshal.FreeHGlobal(toBeEncrypted);
			CryptReleaseContext(hProv, 0);
			if (!done)
			{
				Marshal.FreeHGlobal(encrypted);
				throw new Win32Exception(lastError);
			}

			byte[] result = new byte[(int)encryptedSize];
			Marshal.Copy(encrypted, result, 0, (int)encryptedSize);
			Marshal.FreeHGlobal(encrypted);
			return result;
		}

		/// <summary>
		/// Creates a detached PKCS #7 signature over data using the given certificate and hash OID,
		/// and embeds that certificate in it. The returned blob contains only the signature, not
		/// the data.
		/// </summary>
		public static byte[] SignMessage(IntPtr certContext, byte[] data, string hashOid)
		{
			// A zero context is rejected at once with a NullReferenceException.
			if (certContext == IntPtr.Zero)
				throw new NullReferenceException("Invalid certificate context!");

			SIGN_MESSAGE_PARA para = new SIGN_MESSAGE_PARA();
			para.cbSize = (uint)Marshal.SizeOf(typeof(SIGN_MESSAGE_PARA));
			para.dwMsgEncodingType = PKCS_7_ASN_ENCODING | X509_ASN_ENCODING;
			para.pSigningCert = certContext;
			para.HashAlgorithm.pszObjId = hashOid;
			para.HashAlgorithm.Parameters.cbData = 0;
			para.HashAlgorithm.Parameters.pbData = IntPtr.Zero;
			// Exactly one certificate is embedded: the signer's own context, held in an unmanaged
			// array with one entry.
			para.cMsgCert = 1;
			IntPtr msgCerts = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(IntPtr)));
			Marshal.WriteIntPtr(msgCerts, certContext);
			para.rgpMsgCert = msgCerts;
			para.cAuthAttr = 0;
			para.dwInnerContentType = 0;
			para.cMsgCrl = 0;
			para.cUnauthAttr = 0;
			para.dwFlags = 0;
			para.pvHashAuxInfo = IntPtr.Zero;
			para.rgAuthAttr = IntPtr.Zero;

			IntPtr content = Marshal.AllocHGlobal(data.Length);
			Marshal.Copy(data, 0, content, data.Length);
			IntPtr[] toBeSigned = new IntPtr[] { content };
			uint[] toBeSignedSize = new uint[] { (uint)data.Length };
			uint signedSize = 0;

			// Size probe. fDetachedSignature is true, so the content stays out of the output.
			if (!CryptSignMessage(ref para, true, 1, toBeSigned, toBeSignedSize, IntPtr.Zero, ref signedSize))
			{
				int error = GetLastError();
				Marshal.FreeHGlobal(content);
				Marshal.FreeHGlobal(msgCerts);
				throw new Win32Exception(error);
			}

			IntPtr signedBlob = Marshal.AllocHGlobal((int)signedSize);
			// The second call writes the signature. The content and certificate arrays are freed
			// before the result is checked.
			bool signed = CryptSignMessage(ref para, true, 1, toBeSigned, toBeSignedSize, signedBlob, ref signedSize);
			Marshal.FreeHGlobal(content);
			Marshal.FreeHGlobal(msgCerts);
			if (!signed)
			{
				int error = GetLastError();
				Marshal.FreeHGlobal(signedBlob);
				throw new Win32Exception(error);
			}

			// signedSize from the second call gives the exact number of bytes copied out.
			byte[] result = new byte[(int)signedSize];
			Marshal.Copy(signedBlob, result, 0, (int)signedSize);
			Marshal.FreeHGlobal(signedBlob);
			return result;
		}

		//
		// what's the last error?
		//
		public static Int32 GetLastError()
		{
			// Returns the error the runtime saved after the latest import declared with
			// SetLastError = true.
			return Marshal.GetLastWin32Error();
		}

		/// <summary>
		/// Length-and-pointer blob. EncryptMessage and SignMessage leave it at zero length with a
		/// null pointer because no algorithm parameters are used.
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
		/// pszObjId is a managed string, marshaled by default as a pointer to an ANSI string,
		/// matching the native OID string field.
		/// </summary>
		public struct CRYPT_ALGORITHM_IDENTIFIER
		{
			public String pszObjId;
			public CRYPT_OBJID_BLOB Parameters;
		}

		/// <summary>
		/// Field order must follow the native sign parameters, because cbSize comes from
		/// Marshal.SizeOf. SignMessage leaves the hash encryption fields at their defaults.
		/// </summary>
		public struct SIGN_MESSAGE_PARA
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

		public struct ENCRYPT_MESSAGE_PARA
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
		/// rghCertStore points to an unmanaged array of cCertStore handles, which DecryptMessage
		/// builds.
		/// </summary>
		public struct DECRYPT_MESSAGE_PARA
		{
			public uint cbSize;
			public uint dwMsgAndCertEncodingType;
			public uint cCertStore;
			public IntPtr rghCertStore;
			public uint dwFlags;
		}

		/// <summary>
		/// In this variant the callback field is a raw pointer, which the static verify methods
		/// leave zero.
		/// </summary>
		public struct VERIFY_MESSAGE_PARA
		{
			public uint cbSize;
			public uint dwMsgAndCertEncodingType;
			public IntPtr hCryptProv;
			public IntPtr pfnGetSignerCertificate;
			public IntPtr pvGetArg;
		}

		/// <summary>
		/// In this variant the callback field is a delegate, marshaled as a function pointer. The
		/// instance verify methods use it with GetSignerCertificate.
		/// </summary>
		public struct VERIFY_MESSAGE_CALLBACK_PARA
		{
			public uint cbSize;
			public uint dwMsgAndCertEncodingType;
			public IntPtr hCryptProv;
			public GetSignerCertificateCallback pfnGetSignerCertificate;
			public IntPtr pvGetArg;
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
		/// DecodeMessage copies this into unmanaged memory before calling CryptMsgControl.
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
		/// Shape of the streaming output callback. StreamOutput matches it and always returns true.
		/// </summary>
		public delegate bool StreamOutputCallback(IntPtr pvArg, IntPtr pbData, int cbData, bool fFinal);

		/// <summary>
		/// Shape of the signer lookup callback, which GetSignerCertificate implements.
		/// </summary>
		public delegate IntPtr GetSignerCertificateCallback(IntPtr pvGetArg, uint dwCertEncodingType, IntPtr pSignerId, IntPtr hMsgCertStore);

		/// <summary>
		/// pvArg stays zero because StreamOutput reads its state from instance fields.
		/// </summary>
		public struct CMSG_STREAM_INFO
		{
			public int cbContent;
			public StreamOutputCallback pfnStreamOutput;
			public IntPtr pvArg;
		}

		public struct CERT_EXTENSION
		{
			public String pszObjId;
			public bool fCritical;
			public DATA_BLOB Value;
		}
	};
}
