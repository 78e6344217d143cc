/// <summary>
/// Returns a Base64 SHA-256 signature over a byte range in one of two ways: zhnntyci forwards a
/// native certificate context to zwjmhpys, and zhnntycj builds an RSA key from fields parsed out of
/// a key string.
/// </summary>
internal class zwjmhpyt
{
    
    public static string zhnntyci(nint context, byte[] data, int offset, int count)
    {
        return zwjmhpys.zhfmqlqn(context, data, offset, count);
    }

    
    /// <summary>
    /// Each parsed field is copied into RSAParameters before import; the signature uses SHA-256
    /// with PKCS#1 padding.
    /// </summary>
    public static string zhnntycj(string key, byte[] data, int offset, int count)
    {
        zwjmhpyp keyInfo = zwjmhpyo.zkbhkeey(key);
        System.Security.Cryptography.RSAParameters parameters = default(System.Security.Cryptography.RSAParameters);
        parameters.Modulus = keyInfo.zuktnbjw;
        parameters.Exponent = keyInfo.zuktnbjx;
        parameters.D = keyInfo.zuktnbjy;
        parameters.P = keyInfo.zuktnbjz;
        parameters.Q = keyInfo.zuktnbka;
        parameters.DP = keyInfo.zuktnbkb;
        parameters.DQ = keyInfo.zuktnbkc;
        parameters.InverseQ = keyInfo.zuktnbkd;
        System.Security.Cryptography.RSA rsa = System.Security.Cryptography.RSA.Create();
        rsa.ImportParameters(parameters);
        return System.Convert.ToBase64String(rsa.SignData(data, offset, count, System.Security.Cryptography.HashAlgorithmName.SHA256, System.Security.Cryptography.RSASignaturePadding.Pkcs1));
    }
}
