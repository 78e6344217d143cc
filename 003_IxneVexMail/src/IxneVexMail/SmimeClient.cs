namespace IxneVexMail
{
	using System;
	using System.Security.Cryptography.Pkcs;
	using System.Security.Cryptography.X509Certificates;
    using System.Text;

	class SmimeClient
	{
		/// <summary>
		/// Shared by every call on this instance. Each decrypt or signature parse overwrites only
		/// the fields it sets, so fields a call does not touch keep their values from an earlier
		/// message.
		/// </summary>
		private SmimeAlgorithmInformation _SmimeAlgorithm = new SmimeAlgorithmInformation();

		public SmimeAlgorithmInformation SmimeAlgorithm
		{
			get { return _SmimeAlgorithm; }
			set { _SmimeAlgorithm = value; }
		}

		public byte[] Decrypt(Mail mail, X509Certificate2 certificate, byte[] encryptedBuffer)
		{
			return DecryptInternal(mail, certificate, encryptedBuffer);
		}

		/// <summary>
		/// Wraps a native certificate context handle in an X509Certificate2 and uses the
		/// certificate overload.
		/// </summary>
		public byte[] Decrypt(Mail mail, IntPtr certContext, byte[] encryptedBuffer)
		{
			X509Certificate2 cert = new X509Certificate2(certContext);
			return Decrypt(mail, cert, encryptedBuffer);
		}

		/// <summary>
		/// Only the first byte of this table is read, as the marker tested for a two-byte parameter
		/// buffer in ParseRsaOaepAlgorithm.
		/// </summary>
		static byte[] rgbOaepSHA1AlgorithmData = {
				0x30,0x00
		};

		static byte[] rgbOaepSHA256AlgorithmData = {
		 0x30, 0x2F,
		 0xA0, 0x0F,
		   0x30, 0x0D,
				 0x06, 0x09,
				   0x60, 0x86,
					 0x48, 0x01,
					 0x65, 0x03,
					 0x04, 0x02,
					 0x01,
				 0x05, 0x00,
		 0xA1, 0x1C,
		   0x30, 0x1A,
				 0x06, 0x09,
				   0x2A, 0x86,
					 0x48, 0x86,
					 0xF7, 0x0D,
					 0x01, 0x01,
					 0x08,
				 0x30, 0x0D,
				   0x06, 0x09,
					 0x60, 0x86,
					 0x48, 0x01,
					 0x65, 0x03,
					 0x04, 0x02,
					 0x01,
				 0x05, 0x00};

		static byte[] rgbOaepSHA384AlgorithmData = {
		 0x30, 0x2F,
		 0xA0, 0x0F,
		   0x30, 0x0D,
				 0x06, 0x09,
				   0x60, 0x86,
					 0x48, 0x01,
					 0x65, 0x03,
					 0x04, 0x02,
					 0x02,
				 0x05, 0x00,
		 0xA1, 0x1C,
		   0x30, 0x1A,
				 0x06, 0x09,
				   0x2A, 0x86,
					 0x48, 0x86,
					 0xF7, 0x0D,
					 0x01, 0x01,
					 0x08,
				 0x30, 0x0D,
				   0x06, 0x09,
					 0x60, 0x86,
					 0x48, 0x01,
					 0x65, 0x03,
					 0x04, 0x02,
					 0x02,
				 0x05, 0x00};

		static byte[] rgbOaepSHA512AlgorithmData = {
		 0x30, 0x2F,
		 0xA0, 0x0F,
		   0x30, 0x0D,
				 0x06, 0x09,
				   0x60, 0x86,
					 0x48, 0x01,
					 0x65, 0x03,
					 0x04, 0x02,
					 0x03,
				 0x05, 0x00,
		 0xA1, 0x1C,
		   0x30, 0x1A,
				 0x06, 0x09,
				   0x2A, 0x86,
					 0x48, 0x86,
					 0xF7, 0x0D,
					 0x01, 0x01,
					 0x08,
				 0x30, 0x0D,
				   0x06, 0x09,
					 0x60, 0x86,
					 0x48, 0x01,
					 0x65, 0x03,
					 0x04, 0x02,
					 0x03,
				 0x05, 0x00};

		/// <summary>
		/// Sets the OAEP hash name and OID from the raw key-encryption parameters. A two-byte
		/// buffer whose first byte matches rgbOaepSHA1AlgorithmData[0] gives sha1. Otherwise, a
		/// buffer of at least 47 bytes whose bytes 42 to 45 equal 65 03 04 02 is decided by byte
		/// 46: 1 gives sha256, 2 gives sha384 and 3 gives sha512. Any other buffer leaves both
		/// fields unchanged.
		/// </summary>
		private void ParseRsaOaepAlgorithm(byte[] aBuffer)
		{
			if (aBuffer.Length == 2)
			{
				byte[] buff = aBuffer;
				if (buff[0] == rgbOaepSHA1AlgorithmData[0])
				{
					SmimeAlgorithm.EncryptionKeyOaepAlgorithm = "sha1";
					SmimeAlgorithm.EncryptionKeyOaepOid = "1.3.14.3.2.26";
					return;
				}
			}

			if (aBuffer.Length >= 47 && aBuffer[42] == 0x65 && aBuffer[43] == 0x03 &&
					aBuffer[44] == 0x04 && aBuffer[45] == 0x02)
			{
				byte b = aBuffer[46];

				switch (b)
				{
					case 0x01:
						SmimeAlgorithm.EncryptionKeyOaepAlgorithm = "sha256";
						SmimeAlgorithm.EncryptionKeyOaepOid = "2.16.840.1.101.3.4.2.1";
						return;
					case 0x02:
						SmimeAlgorithm.EncryptionKeyOaepAlgorithm = "sha384";
						SmimeAlgorithm.EncryptionKeyOaepOid = "2.16.840.1.101.3.4.2.2";
						return;
					case 0x03:
						SmimeAlgorithm.EncryptionKeyOaepAlgorithm = "sha512";
						SmimeAlgorithm.EncryptionKeyOaepOid = "2.16.840.1.101.3.4.2.3";
						return;
					default:
						break;
				}
			}
		}

		/// <summary>
		/// Algorithm information is recorded and passed to UpdateAlgorithmDescription before
		/// decryption, so it is filled in even when Decrypt throws.
		/// </summary>
		private byte[] DecryptInternal(Mail mail, X509Certificate2 certificate, byte[] encryptedBuffer)
		{
			EnvelopedCms envmsg = new EnvelopedCms();
			envmsg.Decode(encryptedBuffer);
			SmimeAlgorithm.EncryptionAlgorithm = envmsg.ContentEncryptionAlgorithm.Oid.FriendlyName;
			SmimeAlgorithm.EncryptionContentOid = envmsg.ContentInfo.ContentType.Value;

			SmimeAlgorithm.EncryptionOid = envmsg.ContentEncryptionAlgorithm.Oid.Value;
			SmimeAlgorithm.EncryptionKeyEncryptionOid = envmsg.RecipientInfos[0].KeyEncryptionAlgorithm.Oid.Value;

			SmimeAlgorithm.EncryptionKeyEncryptionAlgorithm = envmsg.RecipientInfos[0].KeyEncryptionAlgorithm.Oid.FriendlyName;
			SmimeAlgorithm.EncryptionContentType = envmsg.ContentInfo.ContentType.FriendlyName;

			if (envmsg.RecipientInfos.Count > 0)
				ParseRsaOaepAlgorithm(envmsg.RecipientInfos[0].KeyEncryptionAlgorithm.Parameters);

			SmimeAlgorithm.UpdateAlgorithmDescription(mail.SmimeAlgorithm);

			// With no certificate, EnvelopedCms.Decrypt() searches the certificate stores for a
			// matching recipient key; otherwise only the given certificate is offered.
			if (certificate == null)
				envmsg.Decrypt();
			else
			{
				X509Certificate2Collection certificates = new X509Certificate2Collection(certificate);
				envmsg.Decrypt(certificates);
			}

			// After Decrypt, ContentInfo.Content holds the decrypted MIME bytes rather than the
			// encrypted data.
			byte[] rawmessage = envmsg.ContentInfo.Content;
			return FixMessageHeader(rawmessage, ref mail);
		}

		/// <summary>
		/// Returns a new buffer made of the chosen outer headers followed by all of messageContent;
		/// the input array is only read.
		/// </summary>
		private byte[] FixMessageHeader(byte[] messageContent, ref Mail message)
		{
            // according to smime notice, we need to restore the headers
            // to verify the signature/decrypt the embedded data in the future
            // see example : https://msdn.microsoft.com/en-us/library/system.security.cryptography.pkcs.signedcms.checksignature(v=vs.110).aspx
            // I copied some headers from exchange server
            // Received
            // Reply-To
            // Message-ID
            // From
            // To
            // Cc
            // Date
            // Subject
            string[] copyHeaderKeys = new string[] { "Received", "Reply-To", "Message-ID", "From","To", "Cc","Date","Subject"};

            // Only the first 512 bytes are scanned for headers already present. For example, a
            // 2000-byte body is searched in bytes 0 to 511, and a 300-byte body is searched in
            // full.
            int length = messageContent.Length;
			if (length > 512)
				length = 512;

			byte[] buffer = new byte[length];
			Buffer.BlockCopy(messageContent, 0, buffer, 0, length);

			ByteCursor stream = (ByteCursor)buffer;

            // Process header
            int index = 0;
            string strLine = "";
            int keyStart = 0;
            int keyLength = 0;
            int count = copyHeaderKeys.Length;
            var headers = message.Headers;
            StringBuilder sb = new StringBuilder();
            while (index < count)
            {               
                // When GetHeaderValue returns true for this key in the scanned prefix, the content
                // already carries that header and the outer value is not added, which avoids a
                // duplicate.
                if (LicenseChecker.GetHeaderValue(stream, copyHeaderKeys[index], ref strLine, ref keyStart, ref keyLength))
                {
                    index++;
                    continue;
                }

                // Otherwise the outer mail's value is trimmed of spaces, CR, LF and tabs. For
                // example, a Subject of " Hi\r\n" becomes "Subject:Hi\r\n". Empty values are
                // skipped.
                strLine = headers.GetValueOfKey(copyHeaderKeys[index]).Trim(" \r\n\t".ToCharArray());
			    if (strLine.Length > 0)
                {
                    sb.Append(copyHeaderKeys[index]);
                    sb.Append(":");
					sb.Append(strLine);
                    sb.Append("\r\n");
                }

                index++;
            }

            // UTF-8 encoding content headers
            byte[] bufHeaders = Encoding.UTF8.GetBytes(sb.ToString());
			// When no header is added, bufHeaders is empty and the result is a plain copy of
			// messageContent.
			byte[] mergedBuffer = new byte[bufHeaders.Length + messageContent.Length];

            // content headers+message
			if (bufHeaders.Length > 0)
				Buffer.BlockCopy(bufHeaders, 0, mergedBuffer, 0, bufHeaders.Length);
			Buffer.BlockCopy(messageContent, 0, mergedBuffer, bufHeaders.Length, messageContent.Length);
			return mergedBuffer;
		}

		public void ParseSignedAlgorithm(Mail mail)
		{
			// The check is case-insensitive through ToLower. Any other Content-Type, including an
			// empty one, takes the opaque path.
			if (mail.Headers.GetValueOfKey("Content-Type").ToLower().IndexOf("multipart/signed") != -1)
			{
				ParseSignedAlgorithmV2(mail);
				return;			
			}

			ParseSignedAlgorithmV3(mail);

		}

		/// <summary>
		/// Same dispatch as ParseSignedAlgorithm, but the chosen path also verifies the signature.
		/// </summary>
		public void UpdateSignedAlgorithm(Mail mail)
		{
			if (mail.Headers.GetValueOfKey("Content-Type").ToLower().IndexOf("multipart/signed") != -1)
			{
				UpdateSignedAlgorithmV2(mail);
				return;
			}

			UpdateSignedAlgorithmV3(mail);

		}

		private void ParseSignedAlgorithmV2(Mail mail)
		{
			ParseDetachedSignature(mail);
		}

		private void ParseSignedAlgorithmV3(Mail mail)
		{
			ParseOpaqueSignature(mail);
		}

		private void UpdateSignedAlgorithmV3(Mail mail)
		{
			UpdateOpaqueSignature(mail);
		}

		private void UpdateSignedAlgorithmV2(Mail mail)
		{
			UpdateDetachedSignature(mail);
		}

		/// <summary>
		/// Treats the last attachment as the detached PKCS#7 signature and rebuilds the signed
		/// bytes from mail.Content so the SignedCms can be decoded against them. It records the
		/// algorithms and signer certificate but does not check the signature.
		/// </summary>
		private void ParseDetachedSignature(Mail mail)
		{
			Attachment[] atts = mail.Attachments;
			if (atts.Length == 0)
				throw new Exception("Invalid message signature");

			Attachment pkcs7att = atts[atts.Length - 1];

			ByteCursor infoPart = (ByteCursor)mail.Content;
			// Starts at SelectedPartIndex and moves to the end of that line when FindLineEnd finds
			// one, so the signed bytes begin on the following line.
			infoPart += mail.SelectedPartIndex;
			int signContentPos = infoPart.Position;
			//part.child can be null
			infoPart = infoPart.FindLineEnd();
			if (infoPart != null)
				signContentPos = infoPart.Position;

			// The signed span runs up to the signature attachment's DataOffset, minus 2 bytes when
			// more than 2 remain. For example, a start of 100 and a DataOffset of 500 give 398
			// bytes.
			int totalBytes = pkcs7att.DataOffset - signContentPos;
			if (totalBytes > 2)
				totalBytes = totalBytes - 2;

			byte[] signContent = new byte[totalBytes];
			Buffer.BlockCopy(mail.Content, signContentPos, signContent, 0, totalBytes);

			// Passing true marks the content as detached, so Decode pairs the signature with
			// signContent instead of expecting embedded data.
			SignedCms cms = new SignedCms(new ContentInfo(signContent), true);
			cms.Decode(pkcs7att.Content);
			SmimeAlgorithm.SignerHashAlgorithm = cms.SignerInfos[0].DigestAlgorithm.FriendlyName;
			SmimeAlgorithm.SignerContentType = cms.ContentInfo.ContentType.FriendlyName;

			SmimeAlgorithm.SignerHashOid = cms.SignerInfos[0].DigestAlgorithm.Value;
			SmimeAlgorithm.SignerContentOid = cms.ContentInfo.ContentType.Value;

			// The certificate is taken only when the signature carried one; otherwise
			// SignerCertificate is cleared rather than left over from an earlier message.
			if (cms.SignerInfos.Count > 0 && cms.SignerInfos[0].Certificate != null)
				SmimeAlgorithm.SignerCertificate = cms.SignerInfos[0].Certificate;
			else
				SmimeAlgorithm.SignerCertificate = null;

			SmimeAlgorithm.UpdateSignerAlgorithmDescription(mail.SmimeAlgorithm);
		}

		/// <summary>
		/// Builds the same detached content and records the same data as ParseDetachedSignature,
		/// then verifies the signature.
		/// </summary>
		private void UpdateDetachedSignature(Mail mail)
		{
			Attachment[] atts = mail.Attachments;
			if (atts.Length == 0)
				throw new Exception("Invalid message signature");

			Attachment pkcs7att = atts[atts.Length - 1];

			ByteCursor infoPart = (ByteCursor)mail.Content;
			infoPart += mail.SelectedPartIndex;
			int signContentPos = infoPart.Position;
			//part.child can be null
			infoPart = infoPart.FindLineEnd();
			if (infoPart != null)
				signContentPos = infoPart.Position;

			int totalBytes = pkcs7att.DataOffset - signContentPos;
			if (totalBytes > 2)
				totalBytes = totalBytes - 2;

			byte[] signContent = new byte[totalBytes];
			Buffer.BlockCopy(mail.Content, signContentPos, signContent, 0, totalBytes);

			SignedCms cms = new SignedCms(new ContentInfo(signContent), true);
			cms.Decode(pkcs7att.Content);
			SmimeAlgorithm.SignerHashAlgorithm = cms.SignerInfos[0].DigestAlgorithm.FriendlyName;
			SmimeAlgorithm.SignerContentType = cms.ContentInfo.ContentType.FriendlyName;

			SmimeAlgorithm.SignerHashOid = cms.SignerInfos[0].DigestAlgorithm.Value;
			SmimeAlgorithm.SignerContentOid = cms.ContentInfo.ContentType.Value;

			if (cms.SignerInfos.Count > 0 && cms.SignerInfos[0].Certificate != null)
				SmimeAlgorithm.SignerCertificate = cms.SignerInfos[0].Certificate;
			else
				SmimeAlgorithm.SignerCertificate = null;

			SmimeAlgorithm.UpdateSignerAlgorithmDescription(mail.SmimeAlgorithm);

			// CheckSignature(false) validates both the signature and the signer certificate chain
			// and throws when either fails. The algorithm fields are already set by this point.
			cms.CheckSignature(false);
		}

		/// <summary>
		/// Decodes the signature from the last attachment, whose SignedCms carries the content
		/// inside it. The embedded message gets the outer headers prepended and replaces the mail
		/// through Load. Only the signer certificate is recorded here, not the algorithms.
		/// </summary>
		private void ParseOpaqueSignature(Mail mail)
		{
			Attachment[] atts = mail.Attachments;
			if (atts.Length == 0)
				throw new Exception("Invalid message signature");

			Attachment pkcs7att = atts[atts.Length - 1];

			SignedCms cms = new SignedCms();
			cms.Decode(pkcs7att.Content);

			byte[] signedContent = cms.ContentInfo.Content;
			byte[] rawMessage = FixMessageHeader(signedContent, ref mail);
			mail.Load(rawMessage);

			if (cms.SignerInfos.Count > 0 && cms.SignerInfos[0].Certificate != null)
				SmimeAlgorithm.SignerCertificate = cms.SignerInfos[0].Certificate;
			else
				SmimeAlgorithm.SignerCertificate = null;
		}

		private void UpdateOpaqueSignature(Mail mail)
		{
			Attachment[] atts = mail.Attachments;
			if (atts.Length == 0)
				throw new Exception("Invalid message signature");

			Attachment pkcs7att = atts[atts.Length - 1];

			SignedCms cms = new SignedCms();
			cms.Decode(pkcs7att.Content);

			SmimeAlgorithm.SignerHashAlgorithm = cms.SignerInfos[0].DigestAlgorithm.FriendlyName;
			SmimeAlgorithm.SignerContentType = cms.ContentInfo.ContentType.FriendlyName;

			SmimeAlgorithm.SignerHashOid = cms.SignerInfos[0].DigestAlgorithm.Value;
			SmimeAlgorithm.SignerContentOid = cms.ContentInfo.ContentType.Value;

			byte[] signedContent = cms.ContentInfo.Content;

			if (cms.SignerInfos.Count > 0 && cms.SignerInfos[0].Certificate != null)
				SmimeAlgorithm.SignerCertificate = cms.SignerInfos[0].Certificate;
			else
				SmimeAlgorithm.SignerCertificate = null;

			SmimeAlgorithm.UpdateSignerAlgorithmDescription(mail.SmimeAlgorithm);

			// Headers are prepended and the signature is checked before Load, so a failed check
			// throws and leaves the mail unchanged.
			byte[] rawMessage = FixMessageHeader(signedContent, ref mail);
			cms.CheckSignature(false);
			mail.Load(rawMessage);
		}

	}
}
