/*
 * Offers two ways to get a Base64 RSA signature over a byte range: CryptoApi with a certificate
 * context, or an RSA key parsed from a string.
 */
using System;
using System.Security.Cryptography;

namespace IxneVexMail
{
    internal class CspUtils
    {
        public static string ComputeHash(IntPtr provider, byte[] data, int offset, int dataSize)
        {
            return CryptoApi.ComputeHash(provider, data, offset, dataSize);
        }

        // Sign Data
        public static string SignData(string pwd, byte[] data, int offset, int dataSize)
        {
            // Every private-key component is copied, because signing with ImportParameters needs
            // the full private key and not only the modulus and exponent.
            RsaKey key = RsaKeyHelper.ParseKey(pwd);
            RSAParameters p = new RSAParameters();
            p.Modulus = key.Modulus;
            p.Exponent = key.Exponent;
            p.D = key.D;
            p.P = key.P;
            p.Q = key.Q;
            p.DP = key.DP;
            p.DQ = key.DQ;
            p.InverseQ = key.InverseQ;

            RSACryptoServiceProvider csp = new RSACryptoServiceProvider();
            csp.ImportParameters(p);
            SHA256 sha256 = SHA256.Create();
            // This hashes the range with SHA-256 and signs it. The result is already big-endian,
            // so it needs no reversal, unlike the CryptoApi path.
            byte[] rgbSignature = csp.SignData(data, offset, dataSize, sha256);

            return Convert.ToBase64String(rgbSignature);
        }
    }
}
