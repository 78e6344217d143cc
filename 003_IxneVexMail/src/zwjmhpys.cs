/// <summary>
/// Produces a Base64 signature over a byte range with the private key behind a native certificate
/// context, by calling zwjmhpzf members in a fixed order. zhfmqlqn builds one signer per call:
/// CreateHash sets up a provider handle and a hash handle, HashData feeds the bytes into the hash,
/// and GetSignature reads back the signed result. Release runs in a finally block and frees
/// whichever handles are still set. The provider, hash and keySpec fields are shared state between
/// these steps, so the steps must run in that order on a single instance.
/// </summary>
internal class zwjmhpys
{
    private static readonly uint CalgSha1 = 32772u;
    private static readonly uint CalgSha256 = 32780u;
    private nint certificateContext = System.IntPtr.Zero;
    private nint provider = System.IntPtr.Zero;
    private nint hash = System.IntPtr.Zero;
    /// <summary>
    /// Starts at 2 but is passed by ref when the provider is acquired, so GetSignature uses
    /// whatever value that call wrote back.
    /// </summary>
    private uint keySpec = 2u;
    private zwjmhpys(nint context)
    {
        certificateContext = context;
    }
    
    /// <summary>
    /// Always passes CalgSha256, so CreateHash takes its key re-import branch on every call; an
    /// exception from any step propagates only after Release has run.
    /// </summary>
    public static string zhfmqlqn(nint context, byte[] data, int offset, int count)
    {
        string signature = default;
        zwjmhpys signer = new zwjmhpys(context);
        try
        {
            signer.CreateHash(CalgSha256);
            signer.HashData(data, offset, count);
            signature = signer.GetSignature();
        }
        finally
        {
            signer.Release();
        }
        
        return signature;
    }
    
    /// <summary>
    /// The hash handle is freed before the provider handle, and each field is reset to zero, so
    /// calling this again does nothing.
    /// </summary>
    private void Release()
    {
        if (hash != System.IntPtr.Zero)
        {
            zwjmhpzf.zewgghed(hash);
            hash = System.IntPtr.Zero;
        }
        
        if (provider != System.IntPtr.Zero)
        {
            zwjmhpzf.zewgghdy(provider, 0u);
            provider = System.IntPtr.Zero;
        }
    }
    
    private void CreateHash(uint algorithm)
    {
        // Any earlier provider is released first, because the ref call below overwrites the field.
        if (provider != System.IntPtr.Zero)
        {
            zwjmhpzf.zewgghdy(provider, 0u);
            provider = System.IntPtr.Zero;
        }
        
        if (!zwjmhpzf.zewgghdq(certificateContext, 0u, System.IntPtr.Zero, ref provider, ref keySpec, System.IntPtr.Zero))
        {
            throw new System.ComponentModel.Win32Exception(zwjmhpzf.zewgghdi());
        }
        
        // For SHA-256, the key is exported from the certificate's provider and imported into a
        // separately named provider. That provider then replaces the original as the one the hash
        // is created on.
        if (algorithm == CalgSha256)
        {
            nuint userKey = System.UIntPtr.Zero;
            if (!zwjmhpzf.zewggheh(provider, keySpec, ref userKey))
            {
                throw new System.ComponentModel.Win32Exception();
            }
            
            byte[] keyBlob = null;
            uint blobLength = 0u;
            // The first call passes a null array and only fills blobLength; the second call, with
            // an array of that size, receives the blob.
            if (!zwjmhpzf.zewgghei(userKey, System.UIntPtr.Zero, zwjmhpzf.zcabjmvc, 0u, keyBlob, ref blobLength))
            {
                throw new System.ComponentModel.Win32Exception();
            }
            
            keyBlob = new byte[(int)blobLength];
            if (!zwjmhpzf.zewgghei(userKey, System.UIntPtr.Zero, zwjmhpzf.zcabjmvc, 0u, keyBlob, ref blobLength))
            {
                throw new System.ComponentModel.Win32Exception();
            }
            
            string providerName = "Microsoft Enhanced RSA and AES Cryptographic Provider";
            nint aesProvider = System.IntPtr.Zero;
            uint providerType = 24u;
            uint verifyContext = 4026531840u;
            uint newKeySet = 8u;
            // If opening the provider with the first flags fails, a second attempt adds newKeySet
            // before throwing.
            if (!zwjmhpzf.zewgghej(ref aesProvider, null, providerName, providerType, verifyContext))
            {
                if (!zwjmhpzf.zewgghej(ref aesProvider, null, providerName, providerType, verifyContext | newKeySet))
                {
                    throw new System.ComponentModel.Win32Exception();
                }
            }
            
            nuint importedKey = System.UIntPtr.Zero;
            if (!zwjmhpzf.zewggheg(aesProvider, keyBlob, blobLength, System.UIntPtr.Zero, 0u, ref importedKey))
            {
                throw new System.ComponentModel.Win32Exception();
            }
            
            // Once the import succeeds, both key handles are released; only the new provider
            // handle is kept.
            zwjmhpzf.zewgghef(importedKey);
            zwjmhpzf.zewgghef(userKey);
            if (provider != System.IntPtr.Zero)
            {
                zwjmhpzf.zewgghdy(provider, 0u);
                provider = System.IntPtr.Zero;
            }
            
            provider = aesProvider;
        }
        
        if (hash != System.IntPtr.Zero)
        {
            zwjmhpzf.zewgghed(hash);
            hash = System.IntPtr.Zero;
        }
        
        if (!zwjmhpzf.zewgghdz(provider, algorithm, System.IntPtr.Zero, 0u, ref hash))
        {
            throw new System.ComponentModel.Win32Exception(zwjmhpzf.zewgghdi());
        }
    }
    
    private void HashData(byte[] data, int offset, int count)
    {
        // An empty range returns at once and leaves the hash unchanged.
        if (count == 0)
        {
            return ;
        }
        
        // The bytes are copied into unmanaged memory because the native call takes a pointer. The
        // error code is read before FreeHGlobal runs, so freeing the buffer can't replace it.
        nint buffer = System.Runtime.InteropServices.Marshal.AllocHGlobal(count + 1);
        System.Runtime.InteropServices.Marshal.Copy(data, offset, buffer, count);
        bool succeeded = zwjmhpzf.zewgghea(hash, buffer, (uint)count, 0u);
        int error = zwjmhpzf.zewgghdi();
        System.Runtime.InteropServices.Marshal.FreeHGlobal(buffer);
        if (!succeeded)
        {
            throw new System.ComponentModel.Win32Exception(error);
        }
    }
    
    private string GetSignature()
    {
        uint length = 0u;
        // This uses the same two-call pattern: the first call, with a zero buffer, reports the
        // needed length, and the second writes into a buffer of that size.
        if (!zwjmhpzf.zewgghec(hash, keySpec, System.IntPtr.Zero, 0u, System.IntPtr.Zero, ref length))
        {
            throw new System.ComponentModel.Win32Exception(zwjmhpzf.zewgghdi());
        }
        
        nint buffer = System.Runtime.InteropServices.Marshal.AllocHGlobal((int)length + 1);
        if (!zwjmhpzf.zewgghec(hash, keySpec, System.IntPtr.Zero, 0u, buffer, ref length))
        {
            int error = zwjmhpzf.zewgghdi();
            System.Runtime.InteropServices.Marshal.FreeHGlobal(buffer);
            throw new System.ComponentModel.Win32Exception(error);
        }
        
        byte[] signed = new byte[(int)length];
        System.Runtime.InteropServices.Marshal.Copy(buffer, signed, 0, (int)length);
        System.Runtime.InteropServices.Marshal.FreeHGlobal(buffer);
        // The bytes are reversed end to end before encoding; for example, 01 02 03 becomes 03 02
        // 01.
        byte[] reversed = new byte[(int)length];
        for (int index = 0; index < length; index++)
        {
            reversed[index] = signed[(int)length - 1 - index];
        }
        
        return System.Convert.ToBase64String(reversed);
    }
}
