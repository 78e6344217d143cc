using System;
using System.Security.Cryptography;

/// <summary>
/// RSA SHA256 signing (PKCS#1 v1.5) with a certificate key or a Base64-encoded private key
/// </summary>
internal class WinCertSignatureProvider {
    /// <summary>
    /// Sign data using certificate-based RSA key with SHA256/PKCS#1v1.5
    /// </summary>
    public static string SignData(IntPtr hKeyContext, byte[] dataToSign, int offset, int count) {
        return WinCertCryptoAPI.SignWithWinCert(hKeyContext, dataToSign, offset, count);
    }

    /// <summary>
    /// Alternative path: sign using Base64-encoded private key
    /// </summary>
    public static string SignFromBase64Key(string base64PrivateKey, byte[] dataToSign, int offset, int count) {
        var key = RsaPrivateKeyParser.Parse(base64PrivateKey);

        // All CRT parts are copied because ImportParameters needs the private values to sign.
        var rsaParams = new RSAParameters();
        rsaParams.Modulus = key.Modulus;
        rsaParams.Exponent = key.Exponent;
        rsaParams.D = key.D;
        rsaParams.P = key.P;
        rsaParams.Q = key.Q;
        rsaParams.DP = key.DP;
        rsaParams.DQ = key.DQ;
        rsaParams.InverseQ = key.InverseQ;

        using (var rsa = RSA.Create()) {
            rsa.ImportParameters(rsaParams);
            // The managed RSA API already returns big-endian bytes, so no reversal is needed here.
            var signature = rsa.SignData(dataToSign, offset, count, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            return Convert.ToBase64String(signature);
        }
    }
}
