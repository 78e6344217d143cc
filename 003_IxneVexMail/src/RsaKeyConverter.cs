/// <summary>
/// Converts RSA keys between text, DER and binary blob forms, and prints them to the console.
/// ParseKey takes PEM text, or bare encoded text with no PEM armour. It turns the text into bytes
/// with zwvtxlcv.ztnrgynv, then picks one of four parsers by the PEM label, or else by the decoded
/// length. Each parser reads components from a zwvtxler reader by position into a zwvtxlev. The
/// export methods go the other way, either by handing off to zwvtxles or by building DER or a
/// little-endian blob (two marshalled header structs followed by the key integers).
/// </summary>
internal class RsaKeyConverter
{
    /// <summary>
    /// Writes the Modulus and Exponent fields, and the five CRT fields and D only when D is present
    /// and non-empty. Each line shows the array length and then its bytes in braces.
    /// </summary>
    public static void PrintKey(
zwvtxlev key)
{
        System.Console.WriteLine(key.zlfkubmn != null ? "Has Private Key" : "Public Key");
        System.Console.Write("Modulus: {0}: {{", key.zlfkubml.Length);
        PrintBytes(key.zlfkubml);
        System.Console.WriteLine("}\n");
        System.Console.Write("Exponent: {0}: {{", key.zlfkubmm.Length);
        PrintBytes(key.zlfkubmm);
        System.Console.WriteLine("}\n");
        if (key.zlfkubmn != null && key.zlfkubmn.Length > 0)
        {
            System.Console.Write("D: {0}: {{", key.zlfkubmn.Length);
            PrintBytes(key.zlfkubmn);
            System.Console.WriteLine("}\n");
            System.Console.Write("P: {0}: {{", key.zlfkubmo.Length);
            PrintBytes(key.zlfkubmo);
            System.Console.WriteLine("}\n");
            System.Console.Write("Q: {0}: {{", key.zlfkubmp.Length);
            PrintBytes(key.zlfkubmp);
            System.Console.WriteLine("}\n");
            System.Console.Write("DP: {0}: {{", key.zlfkubmq.Length);
            PrintBytes(key.zlfkubmq);
            System.Console.WriteLine("}\n");
            System.Console.Write("DQ: {0}: {{", key.zlfkubmr.Length);
            PrintBytes(key.zlfkubmr);
            System.Console.WriteLine("}\n");
            System.Console.Write("InverseQ: {0}: {{", key.zlfkubms.Length);
            PrintBytes(key.zlfkubms);
            System.Console.WriteLine("}\n");
        }
    }
    private static void PrintBytes(
byte[] data)
{
        // Bytes are written as "0x.." separated by single spaces, with none after the last, so an
        // empty array prints nothing between the braces.
        for (var i = 0; i < data.Length; i++)
        {
            System.Console.Write("0x{0:x2}", data[i]);
            if (i >= data.Length - 1)
                continue;
            System.Console.Write(" ");
        }
    }
    public static zwvtxlev ParseKey(
string keyText)
{
        // Null or empty input fails at once. Leading and trailing whitespace is trimmed before the
        // BEGIN prefix is tested, and that test ignores case.
        if (string.IsNullOrEmpty(keyText))
            throw new System.IO.InvalidDataException();
        var text = keyText.Trim();
        int pos;
        string label;
        if (string.Compare(text, 0, "-----BEGIN ", 0, "-----BEGIN ".Length, true) == 0)
        {
            text = text.Substring("-----BEGIN ".Length);
            // The label runs up to the first "-----" after BEGIN. For "-----BEGIN RSA PUBLIC
            // KEY-----\nAB\n-----END ...", the label becomes "RSA PUBLIC KEY" and the body becomes
            // "AB\n".
            pos = text.IndexOf("-----");
            if (pos == -1)
                throw new System.IO.InvalidDataException();
            label = text.Substring(0, pos).Trim();
            text = text.Substring(pos + "-----".Length).Trim();
            // The next "-----" marks the END line, which is cut off. If there is none, the rest of
            // the text is taken as the body.
            pos = text.IndexOf("-----");
            if (pos != -1)
            {
                text = text.Substring(0, pos);
            }
            var pemBytes = System.Text.Encoding.UTF8.GetBytes(text);
            var pemDer = zwvtxlcv.ztnrgynv(pemBytes, 0, pemBytes.Length);
            // Labels are matched case-insensitively on their leading characters. The RSA labels
            // start with "RSA", so they never match the plain ones, and the order of the checks
            // does not matter. Any other label, such as an encrypted one, throws.
            if (string.Compare(label, 0, "PRIVATE KEY", 0, "PRIVATE KEY".Length, true) == 0)
                return ParsePkcs8PrivateKey(pemDer);
            if (string.Compare(label, 0, "RSA PRIVATE KEY", 0, "RSA PRIVATE KEY".Length, true) == 0)
                return ParsePkcs1PrivateKey(pemDer);
            if (string.Compare(label, 0, "PUBLIC KEY", 0, "PUBLIC KEY".Length, true) == 0)
                return ParseX509PublicKey(pemDer);
            if (string.Compare(label, 0, "RSA PUBLIC KEY", 0, "RSA PUBLIC KEY".Length, true) == 0)
                return ParsePkcs1PublicKey(pemDer);
            throw new System.IO.InvalidDataException();
        }
        // Without PEM armour, the format is inferred only from the decoded byte count, matched
        // against fixed ranges. A 1190-byte result falls in 1187–1194 and is read as PKCS#1
        // private, while 162 bytes goes to the X.509 public parser. A length in no range throws.
        var bytes = System.Text.Encoding.UTF8.GetBytes(text);
        var der = zwvtxlcv.ztnrgynv(bytes, 0, bytes.Length);
        var length = der.Length;
        if(length >= 604 && length <= 611 || length >= 1187 && length <= 1194)
            return ParsePkcs1PrivateKey(der);
        if (length >= 2344 && length <= 2351)
        {
            return ParsePkcs1PrivateKey(der);
        }
        if (length >= 139 && length <= 140 || length >= 269 && length <= 270 || length >= 525 && length <= 526)
        {
            return ParsePkcs1PublicKey(der);
        }
        if (length >= 630 && length <= 637 || length >= 1213 && length <= 1220 || length >= 2370 && length <= 2377)
        {
            return ParsePkcs8PrivateKey(der);
        }
        if (length >= 161 && length <= 162 || length >= 293 && length <= 294 || length >= 549 && length <= 550)
        {
            return ParseX509PublicKey(der);
        }
        throw new System.IO.InvalidDataException();
    }
    public static zwvtxlev ParsePkcs8PrivateKey(
byte[] der)
{
        // zomikhqt is asked for 10 items, and at least 10 are required. Items 2 through 9 fill the
        // key in the same order PrintKey labels them (Modulus through InverseQ), and items 0 and 1
        // are not used.
        zwvtxler reader = new zwvtxler();
        reader.zomikhqt(
der, 10);
        if (reader.zaobvkfm.Count < 10)
            throw new System.IO.InvalidDataException();
        return new zwvtxlev()
        {
            zlfkubml = reader.zaobvkfm[2],
            zlfkubmm = reader.zaobvkfm[3],
            zlfkubmn = reader.zaobvkfm[4],
            zlfkubmo = reader.zaobvkfm[5],
            zlfkubmp = reader.zaobvkfm[6],
            zlfkubmq = reader.zaobvkfm[7],
            zlfkubmr = reader.zaobvkfm[8],
            zlfkubms = reader.zaobvkfm[9]
        };
    }
    public static zwvtxlev ParseX509PublicKey(
byte[] der)
{
        zwvtxler reader = new zwvtxler();
        // Only two items are read. Item 0 becomes the modulus and item 1 the exponent, and the
        // private fields stay null.
        reader.zomikhqt(
der, 2);
        if (reader.zaobvkfm.Count < 2)
            throw new System.IO.InvalidDataException();
        return new zwvtxlev()
        {
            zlfkubml = reader.zaobvkfm[0],
            zlfkubmm = reader.zaobvkfm[1]
        };
    }
    public static zwvtxlev ParsePkcs1PrivateKey(
byte[] der)
{
        zwvtxler reader = new zwvtxler();
        // Nine items are required. Items 1 through 8 map to the key fields, and item 0 is skipped,
        // which is one position earlier than the PKCS#8 layout.
        reader.zomikhqt(
der, 9);
        if (reader.zaobvkfm.Count < 9)
            throw new System.IO.InvalidDataException();
        return new zwvtxlev()
        {
            zlfkubml = reader.zaobvkfm[1],
            zlfkubmm = reader.zaobvkfm[2],
            zlfkubmn = reader.zaobvkfm[3],
            zlfkubmo = reader.zaobvkfm[4],
            zlfkubmp = reader.zaobvkfm[5],
            zlfkubmq = reader.zaobvkfm[6],
            zlfkubmr = reader.zaobvkfm[7],
            zlfkubms = reader.zaobvkfm[8]
        };
    }
    public static zwvtxlev ParsePkcs1PublicKey(
byte[] der)
{
        zwvtxler reader = new zwvtxler();
        // The layout is the same as in ParseX509PublicKey: item 0 is the modulus and item 1 the
        // exponent.
        reader.zomikhqt(
der, 2);
        if (reader.zaobvkfm.Count < 2)
            throw new System.IO.InvalidDataException();
        return new zwvtxlev()
        {
            zlfkubml = reader.zaobvkfm[0],
            zlfkubmm = reader.zaobvkfm[1]
        };
    }
    public static byte[] ExportPkcs8PrivateKey(
zwvtxlev key)
{
        return zwvtxles.zgseundg(key);
    }
    public static byte[] ExportX509PublicKey(
zwvtxlev key)
{
        return zwvtxles.zgseundf(key);
    }
    public static byte[] ExportPkcs1PrivateKey(
zwvtxlev key)
{
        return zwvtxles.zgseundd(key);
    }
    public static byte[] ExportPkcs1PublicKey(
zwvtxlev key)
{
        // The PKCS#1 public form is built here as a DER SEQUENCE (tag 0x30) holding two INTEGERs,
        // modulus and then exponent, with no algorithm wrapper.
        var modulus = DerInteger(key.zlfkubml);
        var exponent = DerInteger(key.zlfkubmm);
        var body = new byte[modulus.Length + exponent.Length];
        System.Buffer.BlockCopy(modulus, 0, body, 0, modulus.Length);
        System.Buffer.BlockCopy(exponent, 0, body, modulus.Length, exponent.Length);
        return DerTlv(0x30, body);
    }
    /// <summary>
    /// Encodes an unsigned big-endian value as a DER INTEGER.
    /// </summary>
    private static byte[] DerInteger(
byte[] value)
{
        // Leading zero bytes are skipped, but the last byte is always kept, so {0,0,0} shrinks to
        // {0}.
        var start = 0;
        while (start < value.Length - 1 && value[start] == 0)
            start++;
        // A 0x00 pad byte is added when the top bit is set, so the value stays positive. For
        // example, {0x00,0x00,0x80} gives start=2 and pad=1, and the result is 02 02 00 80. An
        // empty input gives a single zero content byte, which is 02 01 00.
        var pad = value.Length > 0 && value[start] >= 0x80 ? 1 : 0;
        var content = new byte[System.Math.Max(1, value.Length - start + pad)];
        System.Buffer.BlockCopy(value, start, content, pad, value.Length - start);
        return DerTlv(0x02, content);
    }
    /// <summary>
    /// Writes a tag, a DER length and the content.
    /// </summary>
    private static byte[] DerTlv(
byte tag, byte[] content)
{
        var n = content.Length;
        var lengthBytes = new System.Collections.Generic.List<byte>();
        // Lengths below 0x80 use one short-form byte. Longer lengths use long form: the big-endian
        // length bytes preceded by 0x80 plus their count. For example, 300 becomes 82 01 2C, and
        // 128 becomes 81 80.
        if (n < 0x80)
        {
            lengthBytes.Add((byte)n);
        }
        else
        {
            while (n > 0)
            {
                lengthBytes.Insert(0, (byte)(n & 0xff));
                n >>= 8;
            }
            lengthBytes.Insert(0, (byte)(0x80 | lengthBytes.Count));
        }
        var result = new byte[1 + lengthBytes.Count + content.Length];
        result[0] = tag;
        lengthBytes.CopyTo(result, 1);
        System.Buffer.BlockCopy(content, 0, result, 1 + lengthBytes.Count, content.Length);
        return result;
    }
    public static byte[] ToPrivateKeyBlob(
zwvtxlev key)
{
        // Needs every private field non-null, since each one is copied and its Length is read.
        var header = new BlobHeader
        {
            Type = 7,
            Version = 2,
            Reserved = 0,
            KeyAlgorithm = 41984U
        };
        // BitLength comes from the modulus byte count, so a 256-byte modulus gives 2048.
        // PublicExponent is read from the exponent bytes by ToUInt32.
        var rsaHeader = new RsaPubKey
        {
            Magic = 843141970U,
            BitLength = (uint)(key.zlfkubml.Length * 8),
            PublicExponent = ToUInt32(key.zlfkubmm)
        };
        var headerBytes = StructToBytes(header);
        var rsaHeaderBytes = StructToBytes(rsaHeader);
        // Each component is copied before it is reversed, so the arrays held by the key keep their
        // big-endian order.
        var modulus = new byte[key.zlfkubml.Length];
        System.Buffer.BlockCopy(key.zlfkubml, 0, modulus, 0, modulus.Length);
        var prime1 = new byte[key.zlfkubmo.Length];
        System.Buffer.BlockCopy(key.zlfkubmo, 0, prime1, 0, prime1.Length);
        var prime2 = new byte[key.zlfkubmp.Length];
        System.Buffer.BlockCopy(key.zlfkubmp, 0, prime2, 0, prime2.Length);
        var exponent1 = new byte[key.zlfkubmq.Length];
        System.Buffer.BlockCopy(key.zlfkubmq, 0, exponent1, 0, exponent1.Length);
        var exponent2 = new byte[key.zlfkubmr.Length];
        System.Buffer.BlockCopy(key.zlfkubmr, 0, exponent2, 0, exponent2.Length);
        var coefficient = new byte[key.zlfkubms.Length];
        System.Buffer.BlockCopy(key.zlfkubms, 0, coefficient, 0, coefficient.Length);
        var privateExponent = new byte[key.zlfkubmn.Length];
        System.Buffer.BlockCopy(key.zlfkubmn, 0, privateExponent, 0, privateExponent.Length);
        // On little-endian hosts the big-endian integers are reversed into the
        // least-significant-byte-first order the blob uses.
        if (System.BitConverter.IsLittleEndian)
        {
            System.Array.Reverse(modulus);
            System.Array.Reverse(prime1);
            System.Array.Reverse(prime2);
            System.Array.Reverse(exponent1);
            System.Array.Reverse(exponent2);
            System.Array.Reverse(coefficient);
            System.Array.Reverse(privateExponent);
        }
        // The blob holds the 8-byte header, the 12-byte RSA header, the modulus, P, Q, DP, DQ and
        // InverseQ, and finally D. Each offset is advanced inside the copy call by the size of the
        // part written just before it.
        var blob = new byte[headerBytes.Length + rsaHeaderBytes.Length + modulus.Length + prime1.Length + prime2.Length + exponent1.Length + exponent2.Length + coefficient.Length + privateExponent.Length];
        var offset = 0;
        System.Buffer.BlockCopy(headerBytes, 0, blob, offset, headerBytes.Length);
        System.Buffer.BlockCopy(rsaHeaderBytes, 0, blob, offset += headerBytes.Length, rsaHeaderBytes.Length);
        System.Buffer.BlockCopy(modulus, 0, blob, offset += rsaHeaderBytes.Length, modulus.Length);
        System.Buffer.BlockCopy(prime1, 0, blob, offset += modulus.Length, prime1.Length);
        System.Buffer.BlockCopy(prime2, 0, blob, offset += prime1.Length, prime2.Length);
        System.Buffer.BlockCopy(exponent1, 0, blob, offset += prime2.Length, exponent1.Length);
        System.Buffer.BlockCopy(exponent2, 0, blob, offset += exponent1.Length, exponent2.Length);
        System.Buffer.BlockCopy(coefficient, 0, blob, offset += exponent2.Length, coefficient.Length);
        System.Buffer.BlockCopy(privateExponent, 0, blob, offset += coefficient.Length, privateExponent.Length);
        return blob;
    }
    public static byte[] ToPublicKeyBlob(
zwvtxlev key)
{
        var header = new BlobHeader
        {
            Type = 6,
            Version = 2,
            Reserved = 0,
            KeyAlgorithm = 41984U
        };
        // The structure matches ToPrivateKeyBlob but with a different type and magic value, and
        // the modulus is the only integer that follows the headers.
        var rsaHeader = new RsaPubKey
        {
            Magic = 826364754U,
            BitLength = (uint)(key.zlfkubml.Length * 8),
            PublicExponent = ToUInt32(key.zlfkubmm)
        };
        var headerBytes = StructToBytes(header);
        var rsaHeaderBytes = StructToBytes(rsaHeader);
        var modulus = new byte[key.zlfkubml.Length];
        System.Buffer.BlockCopy(key.zlfkubml, 0, modulus, 0, modulus.Length);
        if (System.BitConverter.IsLittleEndian)
            System.Array.Reverse(modulus);
        var blob = new byte[headerBytes.Length + rsaHeaderBytes.Length + key.zlfkubml.Length];
        var offset = 0;
        System.Buffer.BlockCopy(headerBytes, 0, blob, offset, headerBytes.Length);
        System.Buffer.BlockCopy(rsaHeaderBytes, 0, blob, offset += headerBytes.Length, rsaHeaderBytes.Length);
        System.Buffer.BlockCopy(modulus, 0, blob, offset += rsaHeaderBytes.Length, modulus.Length);
        return blob;
    }
    private static uint ToUInt32(
byte[] data)
{
        var shift = 0;
        var value = 0;
        if (System.BitConverter.IsLittleEndian)
        {
            // On little-endian hosts the last byte is the least significant, so the array is read
            // as big-endian. For example, {0x01,0x00,0x01} gives 1 + (0 << 8) + (1 << 16) = 65537.
            for (var i = data.Length - 1; i >= 0; i--)
            {
                value += data[i] << shift;
                shift += 8;
            }
        }
        else
        {
            // On other hosts the bytes are summed with the first byte as the least significant,
            // and at most four are used.
            for (var i = 0;
i < 4 && i < data.Length; i++)
            {
                value += data[i] << shift;
                shift += 8;
            }
        }
        return (uint)value;
    }
    private static byte[] StructToBytes(
object structure)
{
        // Marshal.SizeOf uses the default sequential layout. That gives 8 bytes for BlobHeader
        // (1+1+2+4) and 12 for RsaPubKey, which match the blob offsets used above.
        var bytes = new byte[System.Runtime.InteropServices.Marshal.SizeOf(
structure)];
        // The unmanaged buffer is only a staging area for the marshalled struct and is freed right
        // after its bytes are copied out.
        var buffer = System.Runtime.InteropServices.Marshal.AllocHGlobal(bytes.Length);
        System.Runtime.InteropServices.Marshal.StructureToPtr(structure, buffer, true);
        System.Runtime.InteropServices.Marshal.Copy(buffer, bytes, 0, bytes.Length);
        System.Runtime.InteropServices.Marshal.FreeHGlobal(buffer);
        return bytes;
    }
    /// <summary>
    /// The field order and widths make up the first 8 bytes of every blob, so reordering or
    /// resizing any field changes the output format.
    /// </summary>
    private struct BlobHeader
    {
        public byte Type;

        public byte Version;

        public ushort Reserved;

        public uint KeyAlgorithm;
    }
    /// <summary>
    /// Follows BlobHeader in each blob: a magic value, the key size in bits, and the public
    /// exponent as a 32-bit value.
    /// </summary>
    private struct RsaPubKey
    {
        public uint Magic;

        public uint BitLength;

        public uint PublicExponent;
    }
}
