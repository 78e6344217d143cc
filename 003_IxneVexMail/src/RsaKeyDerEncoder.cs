/*
 * Builds DER encodings of an RSA key object: bare public and private key structures, and the same
 * structures wrapped with an algorithm identifier in subject-public-key-info and private-key-info
 * containers. Each element passes through EncodeItem, which puts a header from EncodeHeader in
 * front of its content, and EncodeInteger adds a sign byte first where one is needed. Inner parts
 * are encoded first and copied byte for byte into the outer content, because a parent's header
 * needs the finished length of its children.
 */
using System;
using System.Collections.Generic;

internal class RsaKeyDerEncoder
{
    /// <summary>
    /// These three arrays are already complete tag-length-value items, so they are copied into
    /// content as they are and never passed through EncodeItem.
    /// </summary>
    public static readonly byte[] VersionZero = new byte[] { 2, 1, 0 };
    public static readonly byte[] RsaEncryptionOid = new byte[] { 6, 9, 42, 134, 72, 134, 247, 13, 1, 1, 1 };
    public static readonly byte[] NullParameters = new byte[] { 5, 0 };

    public static byte[] GetRsaPrivateKey(zwjmhpyp key)
    {
        return EncodeRsaPrivateKey(key);
    }

    public static byte[] GetRsaPublicKey(zwjmhpyp key)
    {
        return EncodeRsaPublicKey(key);
    }

    public static byte[] GetSubjectPublicKeyInfo(zwjmhpyp key)
    {
        byte[] header = EncodeAlgorithmIdentifier();
        byte[] publicKey = EncodeRsaPublicKey(key);
        // The public key structure sits after one zero byte, which is why bits is one byte longer
        // than publicKey.
        byte[] bits = new byte[publicKey.Length + 1];
        bits[0] = (byte)0;
        Buffer.BlockCopy(publicKey, 0, bits, 1, publicKey.Length);
        byte[] data = EncodeItem(zwjmhpyn.zpuaqvnt, bits);
        byte[] content = new byte[header.Length + data.Length];

        int pos = 0;
        Buffer.BlockCopy(header, 0, content, pos, header.Length);
        pos += header.Length;
        Buffer.BlockCopy(data, 0, content, pos, data.Length);
        return EncodeItem(zwjmhpyn.zpuaqvnx, content);
    }

    public static byte[] GetPrivateKeyInfo(zwjmhpyp key)
    {
        byte[] header = EncodeAlgorithmIdentifier();
        byte[] privateKey = EncodeRsaPrivateKey(key);
        byte[] data = EncodeItem(zwjmhpyn.zpuaqvnu, privateKey);

        // The content order is the version item, then the algorithm identifier, then the wrapped
        // private key.
        byte[] content = new byte[VersionZero.Length + header.Length + data.Length];

        int pos = 0;
        Buffer.BlockCopy(VersionZero, 0, content, pos, VersionZero.Length);
        pos += VersionZero.Length;
        Buffer.BlockCopy(header, 0, content, pos, header.Length);
        pos += header.Length;
        Buffer.BlockCopy(data, 0, content, pos, data.Length);
        pos += data.Length;

        return EncodeItem(zwjmhpyn.zpuaqvnx, content);
    }

    private static byte[] EncodeAlgorithmIdentifier()
    {
        int pos = 0;
        byte[] header = new byte[RsaEncryptionOid.Length + NullParameters.Length];
        Buffer.BlockCopy(RsaEncryptionOid, 0, header, pos, RsaEncryptionOid.Length);
        pos += RsaEncryptionOid.Length;
        Buffer.BlockCopy(NullParameters, 0, header, pos, NullParameters.Length);
        return EncodeItem(zwjmhpyn.zpuaqvnx, header);
    }

    private static byte[] EncodeRsaPublicKey(zwjmhpyp key)
    {
        byte[] tempItem;

        // The first integer comes from key.zuktnbjw and the second from key.zuktnbjx. tempInt is
        // the offset where the second starts, which equals the first item's length.
        byte[] item = EncodeInteger(zwjmhpyn.zpuaqvns, key.zuktnbjw, true);
        int tempInt = 0;

        tempInt += item.Length;
        tempItem = EncodeInteger(zwjmhpyn.zpuaqvns, key.zuktnbjx, true);

        byte[] content = new byte[item.Length + tempItem.Length];
        Buffer.BlockCopy(item, 0, content, 0, item.Length);
        Buffer.BlockCopy(tempItem, 0, content, tempInt, tempItem.Length);
        return EncodeItem(zwjmhpyn.zpuaqvnx, content);
    }

    private static byte[] EncodeRsaPrivateKey(zwjmhpyp key)
    {
        // The output follows the list order: the version item, then eight integers from the key
        // fields in the order they are added. Reordering these lines changes the encoding.
        List<byte[]> items = new List<byte[]>();
        items.Add(VersionZero);
        items.Add(EncodeInteger(zwjmhpyn.zpuaqvns, key.zuktnbjw, true));
        items.Add(EncodeInteger(zwjmhpyn.zpuaqvns, key.zuktnbjx, true));
        items.Add(EncodeInteger(zwjmhpyn.zpuaqvns, key.zuktnbjy, true));
        items.Add(EncodeInteger(zwjmhpyn.zpuaqvns, key.zuktnbjz, true));
        items.Add(EncodeInteger(zwjmhpyn.zpuaqvns, key.zuktnbka, true));
        items.Add(EncodeInteger(zwjmhpyn.zpuaqvns, key.zuktnbkb, true));
        items.Add(EncodeInteger(zwjmhpyn.zpuaqvns, key.zuktnbkc, true));
        items.Add(EncodeInteger(zwjmhpyn.zpuaqvns, key.zuktnbkd, true));
        // locate content length
        int len = 0;
        for (int i = 0; i < items.Count; i++)
        {
            len += items[i].Length;
        }

        byte[] content = new byte[len];
        int pos = 0;
        for (int i = 0; i < items.Count; i++)
        {
            byte[] data = items[i];
            System.Buffer.BlockCopy(data, 0, content, pos, data.Length);
            pos += data.Length;
        }

        // construct the final array
        return EncodeItem(zwjmhpyn.zpuaqvnx, content);
    }

    private static byte[] EncodeHeader(zwjmhpyn tag, int length)
    {
        int len = 0;
        byte[] header;
        // A length up to 127 fits in one byte after the tag.
        if (length < 128)
        {
            return new byte[] { (byte)tag, (byte)length };
        }

        byte[] bytes = new byte[4];
        // len counts the leading zero bytes of the four-byte big-endian length. So 4 - len bytes
        // are kept, and 0x84 - len equals 0x80 plus that count. For example, 300 gives 00 00 01
        // 2C, len is 2, and the header is tag 82 01 2C.
        len = GetBigEndianBytes(length, bytes);

        int pos = 0;
        header = new byte[6 - len];
        header[pos++] = (byte)tag;
        header[pos++] = (byte)(0x84 - len);
        for (int i = len; i < bytes.Length; i++)
        {
            header[pos++] = bytes[i];
        }

        return header;
    }

    private static byte[] EncodeInteger(zwjmhpyn tag, byte[] value, bool unsigned)
    {
        // A first byte of 0x80 or more would read as negative, so a zero byte is put in front. For
        // example, a 128-byte value starting with 0xC5 becomes 129 content bytes. An empty value
        // is encoded as it is.
        if (unsigned && value.Length > 0 && value[0] >= 0x80)
        {
            byte[] tempItem = new byte[value.Length + 1];
            tempItem[0] = 0;
            Buffer.BlockCopy(value, 0, tempItem, 1, value.Length);
            return EncodeItem(tag, tempItem);
        }

        return EncodeItem(tag, value);
    }

    private static byte[] EncodeItem(zwjmhpyn tag, byte[] content)
    {
        // The header needs content.Length, so the content must be complete before it is wrapped.
        byte[] header = EncodeHeader(tag, content.Length);

        byte[] item = new byte[header.Length + content.Length];
        System.Buffer.BlockCopy(header, 0, item, 0, header.Length);
        System.Buffer.BlockCopy(content, 0, item, header.Length, content.Length);
        return item;
    }

    /// <summary>
    /// On little-endian hosts this writes value most significant byte first. It returns the index
    /// of the first non-zero byte, or 0 if all four bytes are zero. EncodeHeader calls it only for
    /// lengths of 128 or more.
    /// </summary>
    private static int GetBigEndianBytes(int value, byte[] bytes)
    {
        if (BitConverter.IsLittleEndian)
        {
            bytes[3] = (byte)(value & 0xFF);
            bytes[2] = (byte)((value & 0xFF00) >> 8);
            bytes[1] = (byte)((value & 0xFF0000) >> 16);
            bytes[0] = (byte)((value & 0xFF000000L) >> 24);
        }
        else
        {
            bytes[0] = (byte)(value & 0xFF);
            bytes[1] = (byte)((value & 0xFF00) >> 8);
            bytes[2] = (byte)((value & 0xFF0000) >> 16);
            bytes[3] = (byte)((value & 0xFF000000L) >> 24);
        }

        for (int i = 0; i < 4; i++)
        {
            if (bytes[i] != 0)
            {
                return i;
            }
        }

        return 0;
    }
}
