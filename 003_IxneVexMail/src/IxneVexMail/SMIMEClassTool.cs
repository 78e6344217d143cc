/*
 * Reads S/MIME data with the .NET Pkcs classes: it decodes and decrypts enveloped messages, reads
 * and optionally verifies signed ones, and records the algorithms it finds in one
 * SmimeAlgorithmInformation object held by the instance. Decryption records the content and key
 * encryption algorithms, decrypts, then puts selected headers copied from the outer mail in front
 * of the plaintext. Header parsing chooses by the outer Content-Type: a multipart/signed body is
 * checked as a detached signature over bytes cut from the raw mail, and anything else is decoded
 * as a signature carrying its own content, which gets headers and is loaded back into the mail.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Security.Cryptography.Pkcs;

namespace IxneVexMail
{
    internal class SMIMEClassTool
    {
        private static byte[] m_oaepSha1Parameters = new byte[] { 48, 0 };

        private static byte[] m_oaepSha256Parameters = new byte[] { 48, 47, 160, 15, 48, 13, 6, 9, 96, 134, 72, 1, 101, 3, 4, 2, 1, 5, 0, 161, 28, 48, 26, 6, 9, 42, 134, 72, 134, 247, 13, 1, 1, 8, 48, 13, 6, 9, 96, 134, 72, 1, 101, 3, 4, 2, 1, 5, 0 };

        private static byte[] m_oaepSha384Parameters = new byte[] { 48, 47, 160, 15, 48, 13, 6, 9, 96, 134, 72, 1, 101, 3, 4, 2, 2, 5, 0, 161, 28, 48, 26, 6, 9, 42, 134, 72, 134, 247, 13, 1, 1, 8, 48, 13, 6, 9, 96, 134, 72, 1, 101, 3, 4, 2, 2, 5, 0 };

        private static byte[] m_oaepSha512Parameters = new byte[] { 48, 47, 160, 15, 48, 13, 6, 9, 96, 134, 72, 1, 101, 3, 4, 2, 3, 5, 0, 161, 28, 48, 26, 6, 9, 42, 134, 72, 134, 247, 13, 1, 1, 8, 48, 13, 6, 9, 96, 134, 72, 1, 101, 3, 4, 2, 3, 5, 0 };

        /// <summary>
        /// One object shared by every call on this instance; each method overwrites only the fields
        /// it sets, so values from an earlier message stay until replaced.
        /// </summary>
        private SmimeAlgorithmInformation m_AlgorithmInformation = new SmimeAlgorithmInformation();

        /// <summary>
        /// set output smime algorithm information
        /// </summary>
        public SmimeAlgorithmInformation AlgorithmInformation
        {
            get { return m_AlgorithmInformation; }
            // Replacing the object sends all later writes to the new one; the old object keeps
            // whatever was already recorded.
            set { m_AlgorithmInformation = value; }
        }

        /// <summary>
        /// decrypt smime message
        /// </summary>
        /// <param name="mail">email object</param>
        /// <param name="pCert">certificate</param>
        /// <param name="content">byte array of smime message content</param>
        /// <returns>message content</returns>
        /// <exception cref="Exception"></exception>
        public byte[] DecryptMessage(Mail mail, X509Certificate2 pCert, byte[] content)
        {
            return DecryptSMIMEMessage(mail, pCert, content);
        }        

        /// <summary>
        /// decrypt smime message
        /// </summary>
        /// <param name="mail">email object</param>
        /// <param name="pCert">certificate</param>
        /// <param name="content">byte array of smime message content</param>
        /// <returns>message content</returns>
        /// <exception cref="Exception"></exception>
        public byte[] DecryptMessage(Mail mail, IntPtr pCert, byte[] content)
        {
            // The handle is wrapped in a new X509Certificate2, so pCert is non-null in the call
            // below and decryption always uses that one certificate.
            return DecryptMessage(mail, new X509Certificate2(pCert), content);
        }

        /// <summary>
        /// Sets the OAEP hash fields from the raw key-encryption parameters of the first recipient,
        /// by checking the length and fixed byte positions rather than parsing the structure.
        /// </summary>
        private void DetectEncryptAlgID(byte[] keyEncryptionOaepParameters)
        {
            // A two-byte block counts as sha1 only when it starts with 0x30; with any other first
            // byte nothing is set and the earlier values stay.
            if (keyEncryptionOaepParameters.Length == 2)
            {
                // default is sha1
                if (keyEncryptionOaepParameters[0] == 0x30)
                {
                    AlgorithmInformation.EncryptionKeyOaepOid = "1.3.14.3.2.26";
                    AlgorithmInformation.EncryptionKeyOaepAlgorithm = "sha1";
                }

                return;
            }

            // Blocks of 3 to 46 bytes fall through untouched; longer ones must match a fixed
            // four-byte sequence at offsets 42 to 45.
            if (keyEncryptionOaepParameters.Length >= 47)
            {
                if (keyEncryptionOaepParameters[42] == 0x65
                    && keyEncryptionOaepParameters[43] == 0x03
                    && keyEncryptionOaepParameters[44] == 0x04
                    && keyEncryptionOaepParameters[45] == 0x02)
                {
                    // Byte 46 selects the hash: 1 gives sha256, 2 gives sha384, 3 gives sha512,
                    // and any other value leaves the fields as they were.
                    switch (keyEncryptionOaepParameters[46])
                    {
                        case 1:
                            AlgorithmInformation.EncryptionKeyOaepAlgorithm = "sha256";
                            AlgorithmInformation.EncryptionKeyOaepOid = "2.16.840.1.101.3.4.2.1";
                            break;
                        case 2:
                            AlgorithmInformation.EncryptionKeyOaepAlgorithm = "sha384";
                            AlgorithmInformation.EncryptionKeyOaepOid = "2.16.840.1.101.3.4.2.2";
                            break;
                        case 3:
                            AlgorithmInformation.EncryptionKeyOaepAlgorithm = "sha512";
                            AlgorithmInformation.EncryptionKeyOaepOid = "2.16.840.1.101.3.4.2.3";
                            break;
                        default:
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Decodes the envelope, records its algorithms before decrypting so they are kept even if
        /// decryption throws, then decrypts and adds the outer headers to the plaintext.
        /// </summary>
        private byte[] DecryptSMIMEMessage(Mail mail, X509Certificate2 pCert, byte[] content)
        {
            EnvelopedCms ecms = new EnvelopedCms();

            //decode envelope message
            ecms.Decode(content);

            //get content type oid
            AlgorithmInformation.EncryptionContentType = ecms.ContentInfo.ContentType.FriendlyName;

            //get encryption algorithm oid
            AlgorithmInformation.EncryptionOid = ecms.ContentEncryptionAlgorithm.Oid.Value;

            //get encryption algorithm friendly name
            AlgorithmInformation.EncryptionAlgorithm = ecms.ContentEncryptionAlgorithm.Oid.FriendlyName;

            //get content type oid
            AlgorithmInformation.EncryptionContentOid = ecms.ContentInfo.ContentType.Value;
                
            // Only the first recipient's key-encryption algorithm is recorded; with no recipients
            // these fields keep their earlier values.
            if (ecms.RecipientInfos.Count > 0)
            {                
                //get encryption key encryption oid
                AlgorithmInformation.EncryptionKeyEncryptionOid = ecms.RecipientInfos[0].KeyEncryptionAlgorithm.Oid.Value;

                //get encryption key encryption algorithm
                AlgorithmInformation.EncryptionKeyEncryptionAlgorithm = ecms.RecipientInfos[0].KeyEncryptionAlgorithm.Oid.FriendlyName;
                     
                //detect data encryption SHA256, SHA384, SHA512                
                DetectEncryptAlgID(ecms.RecipientInfos[0].KeyEncryptionAlgorithm.Parameters);
            }
            
            // Strength is derived from the mail's own SmimeAlgorithm value after the fields above
            // are filled.
            AlgorithmInformation.SetEncryptionStrength(mail.SmimeAlgorithm);

            // Without a certificate the library searches its certificate stores for one matching a
            // recipient.
            if (pCert == null)
            {
                ecms.Decrypt();
            }
            else
            {
                // Only the given certificate is offered, so decryption fails if it does not match
                // a recipient or lacks a usable private key.
                X509Certificate2Collection col = new X509Certificate2Collection(pCert);
                ecms.Decrypt(col);
            }            

            byte[] pEnvelopedData = ecms.ContentInfo.Content;
            // After Decrypt, ContentInfo.Content holds the plaintext, not the encrypted bytes.
            byte[] oData = DecryptSMIMEContent(pEnvelopedData, ref mail);
            return oData;
        }

        /// <summary>
        /// Returns UTF-8 header lines for up to eight header names followed by the whole content,
        /// leaving out names that LMI reports as true within the first 512 bytes.
        /// </summary>
        private byte[] DecryptSMIMEContent(byte[] content, ref Mail mail)
        {
            int nLen = content.Length;
            // Only the first 512 bytes are searched, so a header starting further in is not seen
            // and may be added a second time.
            if (content.Length > 512)
                nLen = 512;

            byte[] p = new byte[nLen];
            System.Buffer.BlockCopy(content, 0, p, 0, nLen);

            ByteArrayWrapper wrapper = (ByteArrayWrapper)p;

            string s = "";
            int i = 0, j = 0;

            // Lines are added in this order, each as "Name:value" with no space after the colon.
            string[] headers = new string[] { "Received", "Reply-To", "Message-ID", "From", "To", "Cc", "Date", "Subject" };

            int nCount = headers.Length;

            HeaderCollection pCol = mail.Headers;

            StringBuilder str = new StringBuilder();

            for (int n = 0; n < nCount; n++)
            {
                // s, i and j are passed by reference and carry over from one name to the next.
                if (ParserUtility.LMI(wrapper, headers[n], ref s, ref i, ref j) == true)
                    continue;

                // For example an outer Subject value of "  Hello\r\n" is trimmed to "Hello" and
                // becomes "Subject:Hello\r\n"; a value that trims to empty adds no line.
                s = pCol.GetValueOfKey(headers[n]).Trim(new char[] { ' ', '\r', '\n', '\t' });

                if (s.Length > 0)
                {
                    str.Append(headers[n]);
                    str.Append(":");
                    str.Append(s);
                    str.Append("\r\n");
                }

            }

            byte[] ret = System.Text.Encoding.UTF8.GetBytes(str.ToString());

            // The added lines come directly before the content's first byte with no blank line
            // between; with no lines added the result is a plain copy of content.
            byte[] tt = new byte[ret.Length + content.Length];

            if (ret.Length > 0)
                System.Buffer.BlockCopy(ret, 0, tt, 0, ret.Length);
            System.Buffer.BlockCopy(content, 0, tt, ret.Length, content.Length);

            return tt;

        }

        /// <summary>
        /// parse smime headers
        /// </summary>
        /// <param name="mail">email object</param>
        /// <exception cref="Exception"></exception>
        public void ParseSMIMEHeaders(Mail mail)
        {
            // Content-Type is lowercased, so "Multipart/Signed" takes the detached branch as well;
            // this version records details without calling CheckSignature.
            if (mail.Headers.GetValueOfKey("Content-Type").ToLower().IndexOf("multipart/signed") != -1)
            {
                GetSignInfoOpaque(mail);
            }
            else
            {
                GetSignInfoTransparent(mail);
            }
        }

        /// <summary>
        /// parse smime headers
        /// </summary>
        /// <param name="mail">email object</param>
        /// <exception cref="Exception"></exception>
        public void ParseSMIMEHeaders2(Mail mail)
        {
            // Same branching as ParseSMIMEHeaders, but both branches also run CheckSignature,
            // which throws when the signature does not verify.
            if (mail.Headers.GetValueOfKey("Content-Type").ToLower().IndexOf("multipart/signed") != -1)
            {
                GetSignInfoOpaque2(mail);
            }
            else
            {
                GetSignInfoTransparent2(mail);
            }
        }        

        private void GetSignInfoOpaque(Mail mail)
        {
            GetSignInfoOpaqueClassic(mail);
        }

        private void GetSignInfoTransparent(Mail mail)
        {            
            GetSignInfoTransparentClassic(mail);
        }

        private void GetSignInfoOpaque2(Mail mail)
        {
            GetSignInfoOpaqueNew(mail);
        }

        private void GetSignInfoTransparent2(Mail mail)
        {
            GetSignInfoTransparentNew(mail);
        }

        /// <summary>
        /// Rebuilds the signed bytes from the raw mail and decodes the last attachment as a
        /// detached signature over them, recording algorithms and the signer certificate without
        /// verifying.
        /// </summary>
        private void GetSignInfoOpaqueClassic(Mail mail)
        {
            ByteArrayWrapper w = (ByteArrayWrapper)mail.Content;
            int dataOffset = w.m_startIndex;

            // When adding SignData and taking the parent gives a non-null wrapper, its start index
            // replaces the mail's own start as the beginning of the signed bytes.
            w += mail.SignData;
            w = w.GetParent();
            if (w != null)
            {
                dataOffset = w.m_startIndex;
            }

            Attachment[] atts = mail.Attachments;
                
            // A multipart/signed mail must have at least one attachment; the last one is taken as
            // the signature.
            if (atts.Length == 0)
                throw new Exception("Invalid message signature");

            Attachment last = atts[atts.Length - 1];

            // Example: data starting at 100 and a last attachment starting at 900 give 800, and
            // after dropping two bytes 798 are copied; a start below dataOffset gives a negative
            // length and new byte[] throws OverflowException.
            int nLen = last.m_startIndex - dataOffset;

            if (nLen > 2)
                nLen = nLen - 2;

            byte[] content = new byte[nLen];            

            System.Buffer.BlockCopy(mail.Content, dataOffset, content, 0, nLen);

            // Passing true marks the content as detached, so Decode takes only the signature from
            // the attachment and keeps these bytes as the signed data.
            SignedCms ssc = new SignedCms(new ContentInfo(content), true);
            ssc.Decode(last.Content);
                
            AlgorithmInformation.SignerContentType = ssc.ContentInfo.ContentType.FriendlyName;
            AlgorithmInformation.SignerHashAlgorithm = ssc.SignerInfos[0].DigestAlgorithm.FriendlyName;
            AlgorithmInformation.SignerHashOid = ssc.SignerInfos[0].DigestAlgorithm.Value;
            AlgorithmInformation.SignerContentOid = ssc.ContentInfo.ContentType.Value;

            // The certificate is null when the signature does not embed the signer's certificate.
            if (ssc.SignerInfos.Count > 0 && ssc.SignerInfos[0].Certificate != null)
                AlgorithmInformation.SignerCertificate = ssc.SignerInfos[0].Certificate;
            else
                AlgorithmInformation.SignerCertificate = null;

            AlgorithmInformation.SetIntegrityStrength(mail.SmimeAlgorithm);
        }

        /// <summary>
        /// Same extraction and recording as the classic path, with verification as the last step so
        /// every field is filled even when verification throws.
        /// </summary>
        private void GetSignInfoOpaqueNew(Mail mail)
        {
            ByteArrayWrapper w = (ByteArrayWrapper)mail.Content;
            int dataOffset = w.m_startIndex;

            w += mail.SignData;
            w = w.GetParent();
            if (w != null)
            {
                dataOffset = w.m_startIndex;
            }

            Attachment[] atts = mail.Attachments;

            if (atts.Length == 0)
                throw new Exception("Invalid message signature");

            Attachment last = atts[atts.Length - 1];

            int nLen = last.m_startIndex - dataOffset;

            if (nLen > 2)
                nLen = nLen - 2;

            byte[] content = new byte[nLen];

            System.Buffer.BlockCopy(mail.Content, dataOffset, content, 0, nLen);

            SignedCms ssc = new SignedCms(new ContentInfo(content), true);
            ssc.Decode(last.Content);

            AlgorithmInformation.SignerContentType = ssc.ContentInfo.ContentType.FriendlyName;
            AlgorithmInformation.SignerHashAlgorithm = ssc.SignerInfos[0].DigestAlgorithm.FriendlyName;
            AlgorithmInformation.SignerHashOid = ssc.SignerInfos[0].DigestAlgorithm.Value;
            AlgorithmInformation.SignerContentOid = ssc.ContentInfo.ContentType.Value;

            if (ssc.SignerInfos.Count > 0 && ssc.SignerInfos[0].Certificate != null)
                AlgorithmInformation.SignerCertificate = ssc.SignerInfos[0].Certificate;
            else
                AlgorithmInformation.SignerCertificate = null;

            AlgorithmInformation.SetIntegrityStrength(mail.SmimeAlgorithm);

            // With false, both the signature and the signer certificate's chain are checked, and
            // any failure throws.
            ssc.CheckSignature(false);
        }

        /// <summary>
        /// Decodes the last attachment as a signature that carries its content, adds the outer
        /// headers to that content and reloads the mail with it; no algorithm fields are recorded
        /// and nothing is verified.
        /// </summary>
        private void GetSignInfoTransparentClassic(Mail mail)
        {
            Attachment[] atts = mail.Attachments;

            if (atts.Length == 0)
                throw new Exception("Invalid message signature");

            Attachment last = atts[atts.Length - 1];

            SignedCms ssc = new SignedCms();

            ssc.Decode(last.Content);

            // 'data' content not add to headers first
            byte[] content = ssc.ContentInfo.Content;

            // add headers
            byte[] data = DecryptSMIMEContent(content, ref mail);

            // load with executed mail content
            mail.Load(data);

            // This runs after mail.Load, so if loading throws the certificate from an earlier
            // message stays.
            if (ssc.SignerInfos.Count > 0 && ssc.SignerInfos[0].Certificate != null)
                AlgorithmInformation.SignerCertificate = ssc.SignerInfos[0].Certificate;
            else
                AlgorithmInformation.SignerCertificate = null;
        }

        /// <summary>
        /// Like the classic path but records the hash and content type fields and verifies before
        /// loading.
        /// </summary>
        private void GetSignInfoTransparentNew(Mail mail)
        {
            Attachment[] atts = mail.Attachments;

            if (atts.Length == 0)
                throw new Exception("Invalid message signature");

            Attachment last = atts[atts.Length - 1];

            SignedCms ssc = new SignedCms();

            ssc.Decode(last.Content);

            AlgorithmInformation.SignerContentType = ssc.ContentInfo.ContentType.FriendlyName;

            AlgorithmInformation.SignerHashOid = ssc.SignerInfos[0].DigestAlgorithm.Value;
            AlgorithmInformation.SignerHashAlgorithm = ssc.SignerInfos[0].DigestAlgorithm.FriendlyName;

            AlgorithmInformation.SignerContentOid = ssc.ContentInfo.ContentType.Value;

            if (ssc.SignerInfos.Count > 0 && ssc.SignerInfos[0].Certificate != null)
                AlgorithmInformation.SignerCertificate = ssc.SignerInfos[0].Certificate;
            else
                AlgorithmInformation.SignerCertificate = null;

            // Recording happens before verification, so these fields are filled even when
            // verification throws.
            AlgorithmInformation.SetIntegrityStrength(mail.SmimeAlgorithm);

            // 'data' content not add to headers first
            byte[] content = ssc.ContentInfo.Content;

            // add headers
            byte[] data = DecryptSMIMEContent(content, ref mail);

            // Verifying before mail.Load means a failed check leaves the mail in its previous
            // state.
            ssc.CheckSignature(false);

            // load with executed mail content
            mail.Load(data);
        }
    }
}
