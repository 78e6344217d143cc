/*
 * Converts RSA keys between text, RsaKeyInfo objects and binary key blobs, and can print a key to
 * the console. ParseKey accepts PEM-armored or bare Base64 text and decodes it through
 * Base64Codec. It then picks one of four Asn1Parser-based readers, either from the PEM label or
 * from the decoded length, and each reader copies positional parser items into an RsaKeyInfo. The
 * Export methods hand an RsaKeyInfo to RsaKeyEncoder. ToPrivateKeyBlob and ToPublicKeyBlob build a
 * binary layout from two marshalled header structs followed by the key integers. Every method is
 * static and no state is kept between calls.
 */
using System;
using System.IO;
using System.Text;
using System.Runtime.InteropServices;

class RsaKeyConverter
{
    /// <summary>
    /// Marshalled with default sequential layout into the first 8 bytes of each blob: Type,
    /// Version, two Reserved bytes, then AlgId.
    /// </summary>
    struct BlobHeader
    {
        public byte Type;
        public byte Version;
        public UInt16 Reserved;
        public UInt32 AlgId;
    }

    /// <summary>
    /// Three 32-bit fields marshalled into 12 bytes placed right after BlobHeader; BitLength and
    /// PublicExponent are derived from the key.
    /// </summary>
    struct RsaPubKey
    {
        public UInt32 Magic;
        public UInt32 BitLength;
        public UInt32 PublicExponent;
    }

    /// <summary>
    /// D decides both the heading and whether the six private fields are printed, so a key with D
    /// set but P, Q, DP, DQ or InverseQ null throws NullReferenceException at the first missing
    /// field. A non-null but empty D prints "Has Private Key" and then stops after Exponent.
    /// </summary>
    public static void PrintKey(RsaKeyInfo key)
    {
        Console.WriteLine(key.D != null ? "Has Private Key" : "Public Key");

        // The doubled braces print literal braces, giving output such as "Exponent: 3: {0x01 0x00
        // 0x01}".
        Console.Write("Modulus: {0}: {{", key.Modulus.Length);
        PrintBytes(key.Modulus);

        Console.WriteLine("}\n");

        Console.Write("Exponent: {0}: {{", key.Exponent.Length);
        PrintBytes(key.Exponent);

        Console.WriteLine("}\n");

        if (key.D == null || key.D.Length == 0)
        {
            return;
        }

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

    /// <summary>
    /// Writes each byte as 0x plus two lowercase hex digits, separated by single spaces with none
    /// after the last; an empty array writes nothing.
    /// </summary>
    static void PrintBytes(byte[] data)
    {
        for (int index = 0; index < data.Length; index++)
        {
            Console.Write("0x{0:x2}", data[index]);

            if (index < data.Length - 1)
            {
                Console.Write(" ");
            }
        }
    }

    public static RsaKeyInfo ParseKey(string text)
    {
        // Null or empty input is rejected before any trimming, but whitespace-only text passes
        // this check and reaches the decoder as an empty string.
        if (String.IsNullOrEmpty(text))
        {
            throw new InvalidDataException();
        }

        int index;
        string body = text.Trim();

        // Case-insensitive test for PEM armor at the start of the trimmed text.
        if (string.Compare(body, 0, "-----BEGIN ", 0, "-----BEGIN ".Length, true) == 0)
        {
            body = body.Substring("-----BEGIN ".Length);

            // The label ends at the first "-----" after BEGIN; text without one is rejected.
            if ((index = body.IndexOf("-----")) == -1)
                throw new InvalidDataException();

            string label = body.Substring(0, index).Trim();

            body = body.Substring(index + "-----".Length).Trim();
            // Everything from the next "-----" onward, normally the END line, is dropped; if none
            // is found, the whole remainder is decoded.
            if ((index = body.IndexOf("-----")) != -1)
            {
                body = body.Substring(0, index);
            }

            byte[] encoded = Encoding.UTF8.GetBytes(body);
            byte[] der = Base64Codec.Decode(encoded, 0, encoded.Length);

            // Each test checks, ignoring case, whether the label begins with the given text; a
            // label shorter than that text never matches, so "RSA PRIVATE KEY" fails the first
            // test and matches the second. Unknown labels throw.
            if (string.Compare(label, 0, "PRIVATE KEY", 0, "PRIVATE KEY".Length, true) == 0)
            {
                return ParsePrivateKeyInfo(der);
            }
            else if (string.Compare(label, 0, "RSA PRIVATE KEY", 0, "RSA PRIVATE KEY".Length, true) == 0)
            {
                return ParseRsaPrivateKey(der);
            }
            else if (string.Compare(label, 0, "PUBLIC KEY", 0, "PUBLIC KEY".Length, true) == 0)
            {
                return ParsePublicKeyInfo(der);
            }
            else if (string.Compare(label, 0, "RSA PUBLIC KEY", 0, "RSA PUBLIC KEY".Length, true) == 0)
            {
                return ParseRsaPublicKey(der);
            }
            else
            {
                throw new InvalidDataException();
            }
        }
        else
        {
            // Without armor, the format is inferred only from the decoded byte count.
            byte[] encoded = Encoding.UTF8.GetBytes(body);
            byte[] der = Base64Codec.Decode(encoded, 0, encoded.Length);

            int length = der.Length;
            // Each reader has three length windows, and the ParseRsaPrivateKey windows are tested
            // first. For example, 1190 bytes goes to ParseRsaPrivateKey and 294 bytes to
            // ParsePublicKeyInfo; a length outside all twelve windows throws.
            if (((length >= 604) && (length <= 611)) || ((length >= 1187) && (length <= 1194)) || ((length >= 2344) && (length <= 2351)))
            {
                return ParseRsaPrivateKey(der);
            }

            if (((length >= 139) && (length <= 140)) || ((length >= 269) && (length <= 270)) || ((length >= 525) && (length <= 526)))
            {
                return ParseRsaPublicKey(der);
            }
            else if (((length >= 630) && (length <= 637)) || ((length >= 1213) && (length <= 1220)) || ((length >= 2370) && (length <= 2377)))
            {
                return ParsePrivateKeyInfo(der);
            }
            else if (((length >= 161) && (length <= 162)) || ((length >= 293) && (length <= 294)) || ((length >= 549) && (length <= 550)))
            {
                return ParsePublicKeyInfo(der);
            }
            else
            {
                throw new InvalidDataException();
            }
        }
    }
    /// <summary>
    /// Passes 10 to Asn1Parser.Parse and requires at least 10 items. Items 2 through 9 become the
    /// eight key fields in order; items 0 and 1 are not used.
    /// </summary>
    public static RsaKeyInfo ParsePrivateKeyInfo(byte[] data)
    {
        Asn1Parser parser = new Asn1Parser();

        parser.Parse(data, 10);

        if (parser.Items.Count < 10)
            throw new InvalidDataException();

        RsaKeyInfo key = new RsaKeyInfo();

        key.Modulus = parser.Items[2];
        key.Exponent = parser.Items[3];
        key.D = parser.Items[4];
        key.P = parser.Items[5];
        key.Q = parser.Items[6];
        key.DP = parser.Items[7];
        key.DQ = parser.Items[8];
        key.InverseQ = parser.Items[9];

        return key;
    }

    /// <summary>
    /// Requires at least two parser items, taking the first as modulus and the second as exponent;
    /// D is not assigned.
    /// </summary>
    public static RsaKeyInfo ParsePublicKeyInfo(byte[] data)
    {
        Asn1Parser parser = new Asn1Parser();

        parser.Parse(data, 2);

        if (parser.Items.Count < 2)
            throw new InvalidDataException();

        RsaKeyInfo key = new RsaKeyInfo();

        key.Modulus = parser.Items[0];
        key.Exponent = parser.Items[1];

        return key;
    }

    /// <summary>
    /// Like ParsePrivateKeyInfo but with 9 items: item 0 is unused and items 1 through 8 fill the
    /// key fields.
    /// </summary>
    public static RsaKeyInfo ParseRsaPrivateKey(byte[] data)
    {
        Asn1Parser parser = new Asn1Parser();

        parser.Parse(data, 9);

        if (parser.Items.Count < 9)
            throw new InvalidDataException();

        RsaKeyInfo key = new RsaKeyInfo();

        key.Modulus = parser.Items[1];
        key.Exponent = parser.Items[2];
        key.D = parser.Items[3];
        key.P = parser.Items[4];
        key.Q = parser.Items[5];
        key.DP = parser.Items[6];
        key.DQ = parser.Items[7];
        key.InverseQ = parser.Items[8];

        return key;
    }

    /// <summary>
    /// Same steps as ParsePublicKeyInfo: items 0 and 1 become modulus and exponent.
    /// </summary>
    public static RsaKeyInfo ParseRsaPublicKey(byte[] data)
    {
        Asn1Parser parser = new Asn1Parser();

        parser.Parse(data, 2);

        if (parser.Items.Count < 2)
            throw new InvalidDataException();

        RsaKeyInfo key = new RsaKeyInfo();

        key.Modulus = parser.Items[0];
        key.Exponent = parser.Items[1];

        return key;
    }

    /// <summary>
    /// The Export methods only forward to RsaKeyEncoder; ExportRsaPrivateKey and ExportRsaPublicKey
    /// make the same EncodeRsaKey call.
    /// </summary>
    public static byte[] ExportPrivateKeyInfo(RsaKeyInfo key)
    {
        return RsaKeyEncoder.EncodePrivateKeyInfo(key);
    }

    public static byte[] ExportRsaPrivateKey(RsaKeyInfo key)
    {
        return RsaKeyEncoder.EncodeRsaKey(key);
    }

    public static byte[] ExportPublicKeyInfo(RsaKeyInfo key)
    {
        return RsaKeyEncoder.EncodePublicKeyInfo(key);
    }

    public static byte[] ExportRsaPublicKey(RsaKeyInfo key)
    {
        return RsaKeyEncoder.EncodeRsaKey(key);
    }

    /// <summary>
    /// Builds an 8-byte header and a 12-byte RSA header, followed by modulus, P, Q, DP, DQ,
    /// InverseQ and D. D and the modulus take the trimmed modulus length and the other five take
    /// halfLength. A 256-byte modulus gives 20 + 256 + 5×128 + 256 = 1172 bytes. Every private
    /// field must be non-null.
    /// </summary>
    public static byte[] ToPrivateKeyBlob(RsaKeyInfo key)
    {
        BlobHeader header;
        RsaPubKey rsaHeader;
        int offset = 0;
        byte[] modulus;
        byte[] prime1;
        byte[] prime2;
        byte[] exponent1;
        byte[] exponent2;
        byte[] coefficient;
        byte[] privateExponent;
        byte[] blob;

        header = new BlobHeader();

        header.Type = 7;
        header.Version = 2;
        header.Reserved = 0;
        header.AlgId = 0xA400;

        rsaHeader = new RsaPubKey();

        rsaHeader.Magic = 0x32415352;
        // The bit length comes from the modulus byte count. A 256-byte modulus gives 2048; a
        // leading zero byte, if present, is not counted.
        int modulusLength = key.Modulus.Length;
        // The loop stops with one byte left, so a modulus made only of zeros keeps length 1.
        while (modulusLength > 1 && key.Modulus[key.Modulus.Length - modulusLength] == 0)
        {
            modulusLength--;
        }
        // Rounds up, so both 256 and 255 bytes give 128; P, Q, DP, DQ and InverseQ are all sized
        // to this.
        int halfLength = (modulusLength + 1) / 2;
        rsaHeader.BitLength = (UInt32)(modulusLength * 8);
        // For the usual exponent bytes {0x01,0x00,0x01}, this yields 65537 on a little-endian
        // host.
        rsaHeader.PublicExponent = ToUInt32(key.Exponent);

        byte[] headerBytes = StructToBytes(header);
        byte[] rsaHeaderBytes = StructToBytes(rsaHeader);

        // ToFixedLength returns new arrays, so the in-place reversals below leave the key's own
        // arrays untouched.
        modulus = ToFixedLength(key.Modulus, modulusLength);

        prime1 = ToFixedLength(key.P, halfLength);

        prime2 = ToFixedLength(key.Q, halfLength);

        exponent1 = ToFixedLength(key.DP, halfLength);

        exponent2 = ToFixedLength(key.DQ, halfLength);

        coefficient = ToFixedLength(key.InverseQ, halfLength);

        privateExponent = ToFixedLength(key.D, modulusLength);

        // Key integers arrive most significant byte first; reversing puts the least significant
        // byte first. This matches the header fields, which are marshalled in host byte order.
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

        // The blob size is the plain sum of the part lengths; each part is padded to its fixed
        // size.
        blob = new byte[headerBytes.Length + rsaHeaderBytes.Length + modulus.Length + prime1.Length + prime2.Length + exponent1.Length + exponent2.Length + coefficient.Length + privateExponent.Length];

        Buffer.BlockCopy(headerBytes, 0, blob, offset, headerBytes.Length);
        offset += headerBytes.Length;

        Buffer.BlockCopy(rsaHeaderBytes, 0, blob, offset, rsaHeaderBytes.Length);
        offset += rsaHeaderBytes.Length;

        Buffer.BlockCopy(modulus, 0, blob, offset, modulus.Length);
        offset += modulus.Length;

        Buffer.BlockCopy(prime1, 0, blob, offset, prime1.Length);
        offset += prime1.Length;

        Buffer.BlockCopy(prime2, 0, blob, offset, prime2.Length);
        offset += prime2.Length;

        Buffer.BlockCopy(exponent1, 0, blob, offset, exponent1.Length);
        offset += exponent1.Length;

        Buffer.BlockCopy(exponent2, 0, blob, offset, exponent2.Length);
        offset += exponent2.Length;

        Buffer.BlockCopy(coefficient, 0, blob, offset, coefficient.Length);
        offset += coefficient.Length;

        Buffer.BlockCopy(privateExponent, 0, blob, offset, privateExponent.Length);

        return blob;
    }

    /// <summary>
    /// Drops leading zero bytes and right-aligns the rest in a zeroed array of the given length, so
    /// {0x00,0x01,0x02} with length 4 gives {0x00,0x00,0x01,0x02}. Empty or all-zero input gives
    /// all zeros. If more significant bytes remain than length allows, the destination offset goes
    /// negative and BlockCopy throws.
    /// </summary>
    static byte[] ToFixedLength(byte[] data, int length)
    {
        int start = 0;
        while (start < data.Length && data[start] == 0)
        {
            start++;
        }
        int count = data.Length - start;
        byte[] result = new byte[length];
        Buffer.BlockCopy(data, start, result, length - count, count);
        return result;
    }

    /// <summary>
    /// Uses the same two headers with a different Type and Magic, followed only by the modulus.
    /// Here the modulus is neither trimmed nor padded, and BitLength counts every byte, leading
    /// zeros included. A 256-byte modulus gives a 276-byte blob.
    /// </summary>
    public static byte[] ToPublicKeyBlob(RsaKeyInfo key)
    {
        BlobHeader header;
        RsaPubKey rsaHeader;
        int offset = 0;

        header = new BlobHeader();

        header.Type = 6;
        header.Version = 2;
        header.Reserved = 0;
        header.AlgId = 0xA400;

        rsaHeader = new RsaPubKey();

        rsaHeader.Magic = 0x31415352;
        rsaHeader.BitLength = (UInt32)(key.Modulus.Length * 8);
        rsaHeader.PublicExponent = ToUInt32(key.Exponent);

        byte[] headerBytes = StructToBytes(header);
        byte[] rsaHeaderBytes = StructToBytes(rsaHeader);
        // Copying first keeps Array.Reverse from changing key.Modulus.
        byte[] modulus = new byte[key.Modulus.Length];
        Buffer.BlockCopy(key.Modulus, 0, modulus, 0, modulus.Length);

        if (BitConverter.IsLittleEndian)
        {
            Array.Reverse(modulus);
        }

        byte[] blob = new byte[headerBytes.Length + rsaHeaderBytes.Length + modulus.Length];

        Buffer.BlockCopy(headerBytes, 0, blob, offset, headerBytes.Length);
        offset += headerBytes.Length;

        Buffer.BlockCopy(rsaHeaderBytes, 0, blob, offset, rsaHeaderBytes.Length);
        offset += rsaHeaderBytes.Length;

        Buffer.BlockCopy(modulus, 0, blob, offset, modulus.Length);

        return blob;
    }

    /// <summary>
    /// On little-endian hosts every byte is read with the last byte as least significant, so
    /// {0x01,0x00,0x01} gives 65537. On big-endian hosts at most the first four bytes are read,
    /// with the first byte as least significant.
    /// </summary>
    static UInt32 ToUInt32(byte[] data)
    {
        int shift = 0;
        UInt32 value = 0;

        if (BitConverter.IsLittleEndian)
        {
            for (int index = data.Length - 1; index >= 0; index--)
            {
                value += (uint)(data[index] << shift);
                shift += 8;
            }
        }
        else
        {
            for (int index = 0; (index < 4) && (index < data.Length); index++)
            {
                value += (uint)(data[index] << shift);
                shift += 8;
            }
        }

        return value;
    }

    /// <summary>
    /// Marshals the boxed struct into unmanaged memory and copies it back into a managed array,
    /// giving its unmanaged layout in host byte order; Marshal.SizeOf gives 8 bytes for BlobHeader
    /// and 12 for RsaPubKey.
    /// </summary>
    static byte[] StructToBytes(object structure)
    {
        IntPtr buffer = IntPtr.Zero;
        byte[] bytes = new byte[Marshal.SizeOf(structure)];
        buffer = Marshal.AllocHGlobal(bytes.Length);
        Marshal.StructureToPtr(structure, buffer, true);
        Marshal.Copy(buffer, bytes, 0, bytes.Length);
        Marshal.FreeHGlobal(buffer);
        return bytes;
    }
}
