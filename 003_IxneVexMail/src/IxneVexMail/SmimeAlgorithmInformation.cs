using System.Security.Cryptography.X509Certificates;

namespace IxneVexMail
{
    /// <summary>
    /// The algorithms of an S/MIME mail as SmimeClient reads them from the CMS structures: the
    /// content and key encryption of an enveloped mail, the digest and signer of a signed one.
    /// SmimeClient fills its own copy and hands the description on to the mail's SmimeAlgorithm.
    /// Written from its callers in SmimeClient; no copy of it is in the first commit.
    /// </summary>
    public sealed class SmimeAlgorithmInformation
    {
        public string EncryptionAlgorithm { get; set; } = "";
        public string EncryptionOid { get; set; } = "";
        public string EncryptionContentType { get; set; } = "";
        public string EncryptionContentOid { get; set; } = "";
        public string EncryptionKeyEncryptionAlgorithm { get; set; } = "";
        public string EncryptionKeyEncryptionOid { get; set; } = "";
        public string EncryptionKeyOaepAlgorithm { get; set; } = "";
        public string EncryptionKeyOaepOid { get; set; } = "";

        public string SignerHashAlgorithm { get; set; } = "";
        public string SignerHashOid { get; set; } = "";
        public string SignerContentType { get; set; } = "";
        public string SignerContentOid { get; set; } = "";
        public X509Certificate2 SignerCertificate { get; set; }

        /// <summary>
        /// Copies the encryption fields into target (the mail's description).
        /// </summary>
        internal void UpdateAlgorithmDescription(SmimeAlgorithmInformation target)
        {
            target.EncryptionAlgorithm = EncryptionAlgorithm;
            target.EncryptionOid = EncryptionOid;
            target.EncryptionContentType = EncryptionContentType;
            target.EncryptionContentOid = EncryptionContentOid;
            target.EncryptionKeyEncryptionAlgorithm = EncryptionKeyEncryptionAlgorithm;
            target.EncryptionKeyEncryptionOid = EncryptionKeyEncryptionOid;
            target.EncryptionKeyOaepAlgorithm = EncryptionKeyOaepAlgorithm;
            target.EncryptionKeyOaepOid = EncryptionKeyOaepOid;
        }

        /// <summary>
        /// Copies the signer fields into target (the mail's description).
        /// </summary>
        internal void UpdateSignerAlgorithmDescription(SmimeAlgorithmInformation target)
        {
            target.SignerHashAlgorithm = SignerHashAlgorithm;
            target.SignerHashOid = SignerHashOid;
            target.SignerContentType = SignerContentType;
            target.SignerContentOid = SignerContentOid;
            target.SignerCertificate = SignerCertificate;
        }
    }
}
