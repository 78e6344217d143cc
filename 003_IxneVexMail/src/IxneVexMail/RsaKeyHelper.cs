using System;
using System.Text;
using System.Runtime.InteropServices;
using System.IO;
using System.Security.Cryptography;

namespace IxneVexMail
{
  class RsaKeyHelper
  {
    public static void PrintKey(RsaKey key)
    {
      Console.WriteLine((key.D != null) ? "Has Private Key" : "Public Key");
      Console.Write("Modulus: {0}: {{", key.Modulus.Length);
      PrintBytes(key.Modulus);
      Console.WriteLine("}\n");
      Console.Write("Exponent: {0}: {{", key.Exponent.Length);
      PrintBytes(key.Exponent);
      Console.WriteLine("}\n");
      // A public key has no D. An empty D also means there are no private fields to print.
      if (key.D == null) return;
      if (key.D.Length == 0) return;
      Console.Write("D: {0}: {{", key.D.Length);
      PrintBytes(key.D);
      Console.WriteLine("}\n");
      Console.Write("P: {0}: {{", key.P.Length);
      PrintBytes(key.P);
      Console.WriteLine("}\n");
      Console.Write("Q: {0}: {{", key.Q.Length);
      PrintBytes(key.Q);
      Console.WriteLine("}\n");
      Console.Write("DP: {0}: {{", key.DP.Length);
      PrintBytes(key.DP);
      Console.WriteLine("}\n");
      Console.Write("DQ: {0}: {{", key.DQ.Length);
      PrintBytes(key.DQ);
      Console.WriteLine("}\n");
      Console.Write("InverseQ: {0}: {{", key.InverseQ.Length);
      PrintBytes(key.InverseQ);
      Console.WriteLine("}\n");
    }
    private static void PrintBytes(byte[] data)
    {
      for (int i = 0; i < data.Length; i++)
      {
        Console.Write("0x{0:x2}", data[i]);
        if (i < data.Length - 1)
          Console.Write(" ");
      }
    }
    public static RsaKey ParseKey(string text)
    {
      // Null, empty and unrecognised input all throw InvalidDataException.
      if (String.IsNullOrEmpty(text))
        throw new System.IO.InvalidDataException();

      string body = text.Trim();

      // The header match ignores case. The label ends at the next run of five dashes, and the body
      // ends at the following run, so anything after the END line is dropped.
      if (String.Compare(body, 0, "-----BEGIN ", 0,
        "-----BEGIN ".Length, true) == 0)
      {
        body = body.Substring("-----BEGIN ".Length);
        int pos = body.IndexOf("-----");
        if (pos == -1)
          throw new System.IO.InvalidDataException();
        string label = body.Substring(0, pos).Trim();
        body = body.Substring(pos + "-----".Length).Trim();
        pos = body.IndexOf("-----");
        if (pos != -1)
          body = body.Substring(0, pos);

        byte[] encoded = Encoding.UTF8.GetBytes(body);
        byte[] der = LicenseChecker.DecodeBase64Segment(encoded, 0, encoded.Length).Bytes;

        // Each label is compared only over the length of the expected text. A label that merely
        // starts with that text, followed by any extra words, still matches.
        if (String.Compare(label, 0, "PRIVATE KEY", 0,
          "PRIVATE KEY".Length, true) == 0)
          return ParsePkcs8PrivateKey(der);
        else if (String.Compare(label, 0, "RSA PRIVATE KEY", 0,
          "RSA PRIVATE KEY".Length, true) == 0)
          return ParsePkcs1PrivateKey(der);
        else if (String.Compare(label, 0, "PUBLIC KEY", 0,
          "PUBLIC KEY".Length, true) == 0)
          return ParsePublicKeyInfo(der);
        else if (String.Compare(label, 0, "RSA PUBLIC KEY", 0,
          "RSA PUBLIC KEY".Length, true) == 0)
          return ParsePkcs1PublicKey(der);
        else
          throw new System.IO.InvalidDataException();
      }
      else
      {
        byte[] encoded = Encoding.UTF8.GetBytes(body);
        byte[] der = LicenseChecker.DecodeBase64Segment(encoded, 0, encoded.Length).Bytes;
        // Bare base64 carries no label, so the layout is guessed from the decoded length alone.
        // Each layout has three length windows, one for each common key size, and the windows do
        // not overlap, so the order of the checks does not change the outcome. A length outside
        // every window is rejected.
        int length = der.Length;
        if ((length <= 2351 && length >= 2344) ||
          (length <= 1194 && length >= 1187) ||
          (length <= 611 && length >= 604))
        {
          return ParsePkcs1PrivateKey(der);
        }

        if ((length >= 139 && length <= 140) ||
          (length >= 269 && length <= 270) ||
          (length >= 525 && length <= 526))
        {
          return ParsePkcs1PublicKey(der);
        }

        if ((length >= 630 && length <= 637) ||
          (length >= 1213 && length <= 1220) ||
          (length >= 2370 && length <= 2377))
        {
          return ParsePkcs8PrivateKey(der);
        }

        if ((length >= 161 && length <= 162) ||
          (length >= 293 && length <= 294) ||
          (length >= 549 && length <= 550))
        {
          return ParsePublicKeyInfo(der);
        }

        throw new System.IO.InvalidDataException();
      }
    }
    public static RsaKey ParsePkcs8PrivateKey(byte[] data)
    {
      DerIntegerReader reader = new DerIntegerReader();

      // The PKCS#8 layout holds the version and then the RSA fields, which gives ten integers in
      // all. Index 2 is the modulus, and the private fields follow in PKCS#1 order.
      reader.Read(data, 10);
      if (reader.Integers.Count < 10)
        throw new System.IO.InvalidDataException();

      return new RsaKey()
      {
        Modulus = reader.Integers[2],
        Exponent = reader.Integers[3],
        D = reader.Integers[4],
        P = reader.Integers[5],
        Q = reader.Integers[6],
        DP = reader.Integers[7],
        DQ = reader.Integers[8],
        InverseQ = reader.Integers[9]
      };
    }
    public static RsaKey ParsePublicKeyInfo(byte[] data)
    {
      DerIntegerReader reader = new DerIntegerReader();

      // The reader collects only INTEGER values, so the algorithm identifier is passed over. The
      // first two integers found are the modulus and the exponent.
      reader.Read(data, 2);
      if (reader.Integers.Count < 2)
        throw new System.IO.InvalidDataException();

      return new RsaKey()
      {
        Modulus = reader.Integers[0],
        Exponent = reader.Integers[1]
      };
    }
    public static RsaKey ParsePkcs1PrivateKey(byte[] data)
    {
      DerIntegerReader reader = new DerIntegerReader();

      // The first of the nine integers is the version, so the modulus is at index 1.
      reader.Read(data, 9);
      if (reader.Integers.Count < 9)
        throw new System.IO.InvalidDataException();

      return new RsaKey()
      {
        Modulus = reader.Integers[1],
        Exponent = reader.Integers[2],
        D = reader.Integers[3],
        P = reader.Integers[4],
        Q = reader.Integers[5],
        DP = reader.Integers[6],
        DQ = reader.Integers[7],
        InverseQ = reader.Integers[8]
      };
    }
    public static RsaKey ParsePkcs1PublicKey(byte[] data)
    {
      DerIntegerReader reader = new DerIntegerReader();

      reader.Read(data, 2);
      if (reader.Integers.Count < 2)
        throw new System.IO.InvalidDataException();

      return new RsaKey()
      {
        Modulus = reader.Integers[0],
        Exponent = reader.Integers[1]
      };
    }

    public static byte[] ExportPrivateKeyInfo(RsaKey key)
    {
      return RsaKeyEncoder.EncodePrivateKeyInfo(key);
    }

    public static byte[] ExportRsaPrivateKey(RsaKey key)
    {
      return RsaKeyEncoder.EncodePkcs1PrivateKey(key);
    }
    public static byte[] ExportPublicKeyInfo(RsaKey key)
    {
      return RsaKeyEncoder.EncodeSubjectPublicKeyInfo(key);
    }
    public static byte[] ExportRsaPublicKey(RsaKey key)
    {
      return RsaKeyEncoder.EncodePkcs1PublicKey(key);
    }

    public static byte[] ToPrivateKeyBlob(RsaKey key)
    {
      BlobHeader header = new BlobHeader();

      // Type 0x07 marks a private key blob and type 0x06 marks a public one. The algorithm id
      // 0xa400 is the RSA key exchange algorithm.
      header.Type = 0x07;
      header.Version = 0x02;
      header.Reserved = 0;
      header.AlgorithmId = 0x0000a400;
      RsaPubKey rsaPubKey = new RsaPubKey();

      // The bit length is taken from the byte count of the modulus without its leading zero
      // bytes, so a DER modulus of 257 bytes gives 2048. Each part is written at its fixed size.
      int modulusLength = key.Modulus.Length;
      while (modulusLength > 1 && key.Modulus[key.Modulus.Length - modulusLength] == 0)
        modulusLength--;
      int halfLength = (modulusLength + 1) / 2;
      rsaPubKey.BitLength = (uint)(modulusLength * 8);
      rsaPubKey.PublicExponent = ToUInt32(key.Exponent);
      // This magic value marks a private key blob; the public blob uses a different value.
      rsaPubKey.Magic = 0x32415352;
      BlobHeader headerCopy = header;
      RsaPubKey rsaPubKeyCopy = rsaPubKey;

      byte[] headerBytes;
      byte[] rsaPubKeyBytes;
      byte[] modulus;
      byte[] prime1;
      byte[] prime2;
      byte[] exponent1;
      byte[] exponent2;
      byte[] coefficient;
      byte[] privateExponent;
      int totalLength = 0;

      headerBytes = StructToBytes(headerCopy);
      totalLength += headerBytes.Length;
      rsaPubKeyBytes = StructToBytes(rsaPubKeyCopy);
      totalLength += rsaPubKeyBytes.Length;

      modulus = ToFixedLength(key.Modulus, modulusLength);
      totalLength += modulus.Length;

      prime1 = ToFixedLength(key.P, halfLength);
      totalLength += prime1.Length;

      prime2 = ToFixedLength(key.Q, halfLength);
      totalLength += prime2.Length;

      exponent1 = ToFixedLength(key.DP, halfLength);
      totalLength += exponent1.Length;

      exponent2 = ToFixedLength(key.DQ, halfLength);
      totalLength += exponent2.Length;

      coefficient = ToFixedLength(key.InverseQ, halfLength);
      totalLength += coefficient.Length;

      privateExponent = ToFixedLength(key.D, modulusLength);
      totalLength += privateExponent.Length;

      // DER integers are big-endian, while the blob stores them least significant byte first, so
      // on little-endian hosts every field is reversed. The reversal works on copies, so the
      // arrays in the key are left untouched.
      if (BitConverter.IsLittleEndian)
      {
        Array.Reverse(modulus);
        Array.Reverse(prime1);
        Array.Reverse(prime2);
        Array.Reverse(exponent1);
        Array.Reverse(exponent2);
        Array.Reverse(coefficient);
        Array.Reverse(privateExponent);
      }

      byte[] blob = new byte[totalLength];

      int offset = 0;

      // The blob holds the header, the RSA public key header, the modulus, P, Q, DP, DQ, InverseQ
      // and then D. The fields are read back by position, so this order must not change.
      System.Buffer.BlockCopy(headerBytes, 0, blob, offset, headerBytes.Length);
      offset += headerBytes.Length;

      System.Buffer.BlockCopy(rsaPubKeyBytes, 0, blob, offset, rsaPubKeyBytes.Length);
      offset += rsaPubKeyBytes.Length;

      System.Buffer.BlockCopy(modulus, 0, blob, offset, modulus.Length);
      offset += modulus.Length;

      System.Buffer.BlockCopy(prime1, 0, blob, offset, prime1.Length);
      offset += prime1.Length;

      System.Buffer.BlockCopy(prime2, 0, blob, offset, prime2.Length);
      offset += prime2.Length;

      System.Buffer.BlockCopy(exponent1, 0,  blob, offset, exponent1.Length);
      offset += exponent1.Length;

      System.Buffer.BlockCopy(exponent2, 0, blob, offset, exponent2.Length);
      offset += exponent2.Length;

      System.Buffer.BlockCopy(coefficient, 0, blob, offset, coefficient.Length);
      offset += coefficient.Length;

      System.Buffer.BlockCopy(privateExponent, 0, blob, offset, privateExponent.Length);
      offset += privateExponent.Length;

      return blob;
    }

    static byte[] ToFixedLength(byte[] data, int length)
    {
      int start = 0;
      while (start < data.Length && data[start] == 0)
        start++;
      byte[] result = new byte[length];
      System.Buffer.BlockCopy(data, start, result, length - (data.Length - start), data.Length - start);
      return result;
    }

    public static byte[] ToPublicKeyBlob(RsaKey key)
    {
      BlobHeader header = new BlobHeader();

      header.Type = 0x06;
      header.Version = 0x02;
      header.Reserved = 0;
      header.AlgorithmId = 0x0000a400;
      RsaPubKey rsaPubKey = new RsaPubKey();

      rsaPubKey.BitLength = (uint)(key.Modulus.Length * 8);
      rsaPubKey.PublicExponent = ToUInt32(key.Exponent);
      rsaPubKey.Magic = 0x31415352;
      BlobHeader headerCopy = header;
      RsaPubKey rsaPubKeyCopy = rsaPubKey;

      byte[] headerBytes;
      byte[] rsaPubKeyBytes;
      byte[] modulus;

      headerBytes = StructToBytes(headerCopy);
      rsaPubKeyBytes = StructToBytes(rsaPubKeyCopy);

      modulus = new byte[key.Modulus.Length];
      System.Buffer.BlockCopy(key.Modulus, 0,
        modulus, 0, modulus.Length);

      if (BitConverter.IsLittleEndian)
        Array.Reverse(modulus);

      byte[] blob = new byte[headerBytes.Length +
        rsaPubKeyBytes.Length +
        key.Modulus.Length];

      int offset = 0;

      System.Buffer.BlockCopy(headerBytes, 0, blob, offset, headerBytes.Length);
      offset += headerBytes.Length;

      System.Buffer.BlockCopy(rsaPubKeyBytes, 0, blob, offset, rsaPubKeyBytes.Length);
      offset += rsaPubKeyBytes.Length;

      System.Buffer.BlockCopy(modulus, 0, blob, offset, modulus.Length);

      return blob;
    }

    /// <summary>
    /// Turns a big-endian exponent into an integer. With the bytes {0x01, 0x00, 0x01}, the last
    /// byte is taken with shift 0, the middle one with shift 8 and the first with shift 16, which
    /// gives 65537. Bytes past the fourth shift beyond 32 bits, and the int can wrap before the
    /// cast.
    /// </summary>
    private static uint ToUInt32(byte[] data)
    {
      int shift = 0;
      int value = 0;
      if (BitConverter.IsLittleEndian)
      {
        for (int i = data.Length - 1;
          i >= 0; i--)
        {
          value += (data[i] << shift);
          shift += 8;
        }
      }
      else
      {
        for (int i = 0;
          (i < 4 && i < data.Length);
          i++)
        {
          value += (data[i] << shift);
          shift += 8;
        }
      }

      return (uint)value;
    }

    /// <summary>
    /// The field order and sizes set the unmanaged layout copied into the blob. BlobHeader is 8
    /// bytes and RsaPubKey is 12 bytes, so the fields must not be reordered or resized.
    /// </summary>
    private struct BlobHeader
    {
      public byte Type;
      public byte Version;
      public UInt16 Reserved;
      public uint AlgorithmId;
    }
    private struct RsaPubKey
    {
      public uint Magic;
      public uint BitLength;
      public uint PublicExponent;
    }

    /// <summary>
    /// Copies the struct's unmanaged layout into a managed array. The native buffer is freed once
    /// the bytes are copied.
    /// </summary>
    private static byte[] StructToBytes(object value)
    {
      IntPtr buffer = Marshal.AllocHGlobal(
        Marshal.SizeOf(value));
      byte[] bytes = new byte[Marshal.SizeOf(value)];
      Marshal.StructureToPtr(value, buffer, true);
      Marshal.Copy(buffer, bytes, 0, bytes.Length);
      Marshal.FreeHGlobal(buffer);
      return bytes;
    }
  }
}
