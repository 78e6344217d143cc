/*
 * Decodes S/MIME data with the platform CMS classes: enveloped content is decrypted, and signed
 * content is decoded and optionally verified, either detached (the Content-Type contains
 * multipart/signed) or opaque. Each path writes algorithm names, OIDs and the signer certificate
 * into the shared AlgorithmInformation object, which callers read after the call. Decrypted
 * content and opaque signed content get selected outer headers of the mail prepended by
 * PrependOuterHeaders. Read paths never call CheckSignature; Verify paths do, and it throws when
 * verification fails.
 */
using IxneVexMail;
using System;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;

internal class SmimeMessageDecoder
{
	private static byte[] s_emptySequence = new byte[2]
	{
		48,
		0
	};

	private static byte[] s_oaepSha256Parameters = new byte[49]
	{
		48,
		47,
		160,
		15,
		48,
		13,
		6,
		9,
		96,
		134,
		72,
		1,
		101,
		3,
		4,
		2,
		1,
		5,
		0,
		161,
		28,
		48,
		26,
		6,
		9,
		42,
		134,
		72,
		134,
		247,
		13,
		1,
		1,
		8,
		48,
		13,
		6,
		9,
		96,
		134,
		72,
		1,
		101,
		3,
		4,
		2,
		1,
		5,
		0
	};

	private static byte[] s_oaepSha384Parameters = new byte[49]
	{
		48,
		47,
		160,
		15,
		48,
		13,
		6,
		9,
		96,
		134,
		72,
		1,
		101,
		3,
		4,
		2,
		2,
		5,
		0,
		161,
		28,
		48,
		26,
		6,
		9,
		42,
		134,
		72,
		134,
		247,
		13,
		1,
		1,
		8,
		48,
		13,
		6,
		9,
		96,
		134,
		72,
		1,
		101,
		3,
		4,
		2,
		2,
		5,
		0
	};

	private static byte[] s_oaepSha512Parameters = new byte[49]
	{
		48,
		47,
		160,
		15,
		48,
		13,
		6,
		9,
		96,
		134,
		72,
		1,
		101,
		3,
		4,
		2,
		3,
		5,
		0,
		161,
		28,
		48,
		26,
		6,
		9,
		42,
		134,
		72,
		134,
		247,
		13,
		1,
		1,
		8,
		48,
		13,
		6,
		9,
		96,
		134,
		72,
		1,
		101,
		3,
		4,
		2,
		3,
		5,
		0
	};

	/// <summary>
	/// Created once per decoder and changed in place by each decode path, so a field a later call
	/// does not overwrite keeps its earlier value; assigning the property changes which object
	/// later calls write into.
	/// </summary>
	private SmimeAlgorithmInformation m_algorithmInfo = new SmimeAlgorithmInformation();

	public SmimeAlgorithmInformation AlgorithmInformation
	{
		get
		{
			return m_algorithmInfo;
		}
		set
		{
			m_algorithmInfo = value;
		}
	}

	/// <summary>
	/// A null certificate is passed through to DecryptEnveloped, which then lets the platform find
	/// a matching recipient certificate itself.
	/// </summary>
	public byte[] Decrypt(Mail mail, X509Certificate2 certificate, byte[] data)
	{
		return DecryptEnveloped(mail, certificate, data);
	}

	/// <summary>
	/// The handle is wrapped in a new X509Certificate2 that this method does not dispose.
	/// </summary>
	public byte[] Decrypt(Mail mail, nint certificateHandle, byte[] data)
	{
		return Decrypt(mail, new X509Certificate2(certificateHandle), data);
	}

	/// <summary>
	/// Only the two recognised byte layouts change the OAEP fields; any other parameters leave the
	/// values from an earlier call in place.
	/// </summary>
	private void ParseOaepParameters(byte[] parameters)
	{
		// A 2-byte parameter block whose first byte is 48 is recorded as sha1 without reading
		// further.
		if (parameters.Length == 2 && parameters[0] == 48)
		{
			AlgorithmInformation.EncryptionKeyOaepAlgorithm = "sha1";
			AlgorithmInformation.EncryptionKeyOaepOid = "1.3.14.3.2.26";
			return;
		}
		// The hash is read from byte 46 only when bytes 42 to 45 match (the MGF1 hash of the
		// encodings above); values other than 1, 2 or 3 leave both OAEP fields unchanged.
		if (parameters.Length >= 47 && parameters[42] == 101 && parameters[43] == 3 && parameters[44] == 4 && parameters[45] == 2)
		{
			switch (parameters[46])
			{
			default:
				return;
			case 1:
				AlgorithmInformation.EncryptionKeyOaepAlgorithm = "sha256";
				AlgorithmInformation.EncryptionKeyOaepOid = "2.16.840.1.101.3.4.2.1";
				return;
			case 2:
				AlgorithmInformation.EncryptionKeyOaepAlgorithm = "sha384";
				AlgorithmInformation.EncryptionKeyOaepOid = "2.16.840.1.101.3.4.2.2";
				return;
			case 3:
				break;
			}
			AlgorithmInformation.EncryptionKeyOaepAlgorithm = "sha512";
			AlgorithmInformation.EncryptionKeyOaepOid = "2.16.840.1.101.3.4.2.3";
		}
	}

	/// <summary>
	/// Algorithm details are read after Decode and before Decrypt, so they are recorded even when
	/// decryption then throws, for example when no recipient matches the certificate.
	/// </summary>
	private byte[] DecryptEnveloped(Mail mail, X509Certificate2 certificate, byte[] data)
	{
		EnvelopedCms envelope = new EnvelopedCms();
		envelope.Decode(data);
		AlgorithmInformation.EncryptionAlgorithm = envelope.ContentEncryptionAlgorithm.Oid.FriendlyName;
		AlgorithmInformation.EncryptionOid = envelope.ContentEncryptionAlgorithm.Oid.Value;
		AlgorithmInformation.EncryptionContentType = envelope.ContentInfo.ContentType.FriendlyName;
		AlgorithmInformation.EncryptionContentOid = envelope.ContentInfo.ContentType.Value;
		// Only the first recipient's key encryption algorithm is recorded, even when the message
		// lists several recipients.
		if (envelope.RecipientInfos.Count > 0)
		{
			AlgorithmInformation.EncryptionKeyEncryptionAlgorithm = envelope.RecipientInfos[0].KeyEncryptionAlgorithm.Oid.FriendlyName;
			AlgorithmInformation.EncryptionKeyEncryptionOid = envelope.RecipientInfos[0].KeyEncryptionAlgorithm.Oid.Value;
			ParseOaepParameters(envelope.RecipientInfos[0].KeyEncryptionAlgorithm.Parameters);
		}
		AlgorithmInformation.zocaykhh(mail.SmimeAlgorithm);
		// Without a certificate, the parameterless Decrypt makes the platform search its
		// certificate stores for a recipient with a private key.
		if (certificate == null)
		{
			envelope.Decrypt();
		}
		else
		{
			X509Certificate2Collection certificates = new X509Certificate2Collection(certificate);
			envelope.Decrypt(certificates);
		}
		// After Decrypt, ContentInfo.Content holds the decrypted bytes rather than the encrypted
		// ones.
		byte[] content = envelope.ContentInfo.Content;
		return PrependOuterHeaders(content, ref mail);
	}

	/// <summary>
	/// Builds a header block from the outer mail and puts it in front of the content bytes. Only
	/// the first 512 bytes of content are handed to the scan. For example, 2000 bytes of content
	/// give a 512-byte head, while 300 bytes give a 300-byte head. The mail is passed by ref but
	/// never reassigned here.
	/// </summary>
	private byte[] PrependOuterHeaders(byte[] content, ref Mail mail)
	{
		int scanLength = (content.Length > 512) ? 512 : content.Length;
		byte[] head = new byte[scanLength];
		Buffer.BlockCopy(content, 0, head, 0, scanLength);
		zwvtxlcl reader = (zwvtxlcl)head;
		int headerStart = 0;
		int headerEnd = 0;
		string value = "";
		// The order of this array is the order in which the headers are written into the prefix.
		string[] names = new string[8] { "Received", "Reply-To", "Message-ID", "From", "To", "Cc", "Date", "Subject" };
		int count = names.Length;
		HeaderCollection headers = mail.Headers;
		StringBuilder builder = new StringBuilder();
		for (int index = 0; index < count; index++)
		{
			// When this call returns true for a name, that name is skipped and no outer value is
			// added for it.
			if (zwvtxlfk.znmnpynm(reader, names[index], ref value, ref headerStart, ref headerEnd))
			{
				continue;
			}
			// The outer value is trimmed of spaces, CR, LF and tab. For example, "  x \r\n"
			// becomes "x" and is written as "Name:x\r\n"; an empty result adds nothing.
			value = headers.GetValueOfKey(names[index]).Trim(" \r\n\t".ToCharArray());
			if (value.Length > 0)
			{
				builder.Append(names[index]);
				builder.Append(":");
				builder.Append(value);
				builder.Append("\r\n");
			}
		}
		// The prefix is encoded as UTF-8. When it is empty, the result is only a copy of the
		// content.
		byte[] prefix = Encoding.UTF8.GetBytes(builder.ToString());
		byte[] result = new byte[prefix.Length + content.Length];
		if (prefix.Length != 0)
		{
			Buffer.BlockCopy(prefix, 0, result, 0, prefix.Length);
		}
		Buffer.BlockCopy(content, 0, result, prefix.Length, content.Length);
		return result;
	}

	/// <summary>
	/// The match is a case-insensitive substring test, so any Content-Type without
	/// multipart/signed, including a missing one, takes the opaque path.
	/// </summary>
	public void ReadSignature(Mail mail)
	{
		if (mail.Headers.GetValueOfKey("Content-Type").ToLower().IndexOf("multipart/signed") != -1)
		{
			ReadDetachedSignature(mail);
		}
		else
		{
			ReadOpaqueSignature(mail);
		}
	}

	public void VerifySignature(Mail mail)
	{
		if (mail.Headers.GetValueOfKey("Content-Type").ToLower().IndexOf("multipart/signed") != -1)
		{
			VerifyDetachedSignature(mail);
		}
		else
		{
			VerifyOpaqueSignature(mail);
		}
	}

	private void ReadDetachedSignature(Mail mail)
	{
		LoadDetachedSignature(mail);
	}

	private void ReadOpaqueSignature(Mail mail)
	{
		LoadOpaqueSignature(mail);
	}

	private void VerifyOpaqueSignature(Mail mail)
	{
		CheckOpaqueSignature(mail);
	}

	private void VerifyDetachedSignature(Mail mail)
	{
		CheckDetachedSignature(mail);
	}

	/// <summary>
	/// The last attachment is taken as the signature. The signed bytes run from the computed start
	/// offset up to that attachment's m_startIndex.
	/// </summary>
	private void LoadDetachedSignature(Mail mail)
	{
		Attachment[] attachments = mail.Attachments;
		if (attachments.Length == 0)
		{
			throw new Exception("Invalid message signature");
		}
		Attachment signature = attachments[attachments.Length - 1];
		zwvtxlcl reader = (zwvtxlcl)mail.Content;
		reader += mail.zlqnpbey;
		int start = reader.zoqrimni;
		if ((reader = reader.zcfxumut()) != null)
		{
			start = reader.zoqrimni;
		}
		// When the span is longer than 2 bytes, the last two bytes are dropped. For example, start
		// 100 and m_startIndex 600 give 500, and 498 bytes are copied from offset 100.
		int length = signature.m_startIndex - start;
		if (length > 2)
		{
			length -= 2;
		}
		byte[] signedData = new byte[length];
		Buffer.BlockCopy(mail.Content, start, signedData, 0, length);
		// Because detached is true, the decoded signature carries no content of its own, and
		// signedData is used as the signed content.
		SignedCms signedCms = new SignedCms(new ContentInfo(signedData), detached: true);
		signedCms.Decode(signature.Content);
		AlgorithmInformation.SignerHashAlgorithm = signedCms.SignerInfos[0].DigestAlgorithm.FriendlyName;
		AlgorithmInformation.SignerHashOid = signedCms.SignerInfos[0].DigestAlgorithm.Value;
		AlgorithmInformation.SignerContentType = signedCms.ContentInfo.ContentType.FriendlyName;
		AlgorithmInformation.SignerContentOid = signedCms.ContentInfo.ContentType.Value;
		if (signedCms.SignerInfos.Count > 0 && signedCms.SignerInfos[0].Certificate != null)
		{
			AlgorithmInformation.SignerCertificate = signedCms.SignerInfos[0].Certificate;
		}
		else
		{
			AlgorithmInformation.SignerCertificate = null;
		}
		AlgorithmInformation.zocaykhi(mail.SmimeAlgorithm);
	}

	/// <summary>
	/// Repeats LoadDetachedSignature's extraction and recording step for step, then verifies the
	/// signature.
	/// </summary>
	private void CheckDetachedSignature(Mail mail)
	{
		Attachment[] attachments = mail.Attachments;
		if (attachments.Length == 0)
		{
			throw new Exception("Invalid message signature");
		}
		Attachment signature = attachments[attachments.Length - 1];
		zwvtxlcl reader = (zwvtxlcl)mail.Content;
		reader += mail.zlqnpbey;
		int start = reader.zoqrimni;
		if ((reader = reader.zcfxumut()) != null)
		{
			start = reader.zoqrimni;
		}
		int length = signature.m_startIndex - start;
		if (length > 2)
		{
			length -= 2;
		}
		byte[] signedData = new byte[length];
		Buffer.BlockCopy(mail.Content, start, signedData, 0, length);
		SignedCms signedCms = new SignedCms(new ContentInfo(signedData), detached: true);
		signedCms.Decode(signature.Content);
		AlgorithmInformation.SignerHashAlgorithm = signedCms.SignerInfos[0].DigestAlgorithm.FriendlyName;
		AlgorithmInformation.SignerHashOid = signedCms.SignerInfos[0].DigestAlgorithm.Value;
		AlgorithmInformation.SignerContentType = signedCms.ContentInfo.ContentType.FriendlyName;
		AlgorithmInformation.SignerContentOid = signedCms.ContentInfo.ContentType.Value;
		if (signedCms.SignerInfos.Count > 0 && signedCms.SignerInfos[0].Certificate != null)
		{
			AlgorithmInformation.SignerCertificate = signedCms.SignerInfos[0].Certificate;
		}
		else
		{
			AlgorithmInformation.SignerCertificate = null;
		}
		AlgorithmInformation.zocaykhi(mail.SmimeAlgorithm);
		// The signature value and the signer certificate chain are checked; the algorithm
		// fields are already set if this throws.
		signedCms.CheckSignature(verifySignatureOnly: false);
	}

	/// <summary>
	/// Opaque signed data carries its own content inside the CMS structure, so here the last
	/// attachment holds both the content and the signature.
	/// </summary>
	private void CheckOpaqueSignature(Mail mail)
	{
		Attachment[] attachments = mail.Attachments;
		if (attachments.Length == 0)
		{
			throw new Exception("Invalid message signature");
		}
		Attachment attachment = attachments[attachments.Length - 1];
		SignedCms signedCms = new SignedCms();
		signedCms.Decode(attachment.Content);
		AlgorithmInformation.SignerHashAlgorithm = signedCms.SignerInfos[0].DigestAlgorithm.FriendlyName;
		AlgorithmInformation.SignerHashOid = signedCms.SignerInfos[0].DigestAlgorithm.Value;
		AlgorithmInformation.SignerContentType = signedCms.ContentInfo.ContentType.FriendlyName;
		AlgorithmInformation.SignerContentOid = signedCms.ContentInfo.ContentType.Value;
		byte[] content = signedCms.ContentInfo.Content;
		if (signedCms.SignerInfos.Count > 0 && signedCms.SignerInfos[0].Certificate != null)
		{
			AlgorithmInformation.SignerCertificate = signedCms.SignerInfos[0].Certificate;
		}
		else
		{
			AlgorithmInformation.SignerCertificate = null;
		}
		AlgorithmInformation.zocaykhi(mail.SmimeAlgorithm);
		// The header prefix is built before the check, but mail.Load runs only after
		// CheckSignature succeeds, so a failed verification leaves the mail's content unchanged.
		byte[] message = PrependOuterHeaders(content, ref mail);
		signedCms.CheckSignature(verifySignatureOnly: false);
		mail.Load(message);
	}

	/// <summary>
	/// Unlike the verify path, this method records only the signer certificate and no hash or
	/// content-type fields, and it reloads the mail before recording the certificate.
	/// </summary>
	private void LoadOpaqueSignature(Mail mail)
	{
		Attachment[] attachments = mail.Attachments;
		if (attachments.Length == 0)
		{
			throw new Exception("Invalid message signature");
		}
		Attachment attachment = attachments[attachments.Length - 1];
		SignedCms signedCms = new SignedCms();
		signedCms.Decode(attachment.Content);
		byte[] content = signedCms.ContentInfo.Content;
		byte[] message = PrependOuterHeaders(content, ref mail);
		mail.Load(message);
		if (signedCms.SignerInfos.Count > 0 && signedCms.SignerInfos[0].Certificate != null)
		{
			AlgorithmInformation.SignerCertificate = signedCms.SignerInfos[0].Certificate;
			return;
		}
		AlgorithmInformation.SignerCertificate = null;
	}
}
