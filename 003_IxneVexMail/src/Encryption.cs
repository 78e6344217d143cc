/*
 * Declares five internal enums that give names to fixed numeric codes: property value types,
 * storage entry kinds, a large table of property identifiers, ASN.1 tag bytes and a three-way mode
 * switch. The file holds no logic, so each value matters only as it is written or read elsewhere,
 * and changing a number changes the meaning of any data already encoded with it. Every member has
 * an explicit value, so reordering declarations never shifts a value, while adding, renaming or
 * renumbering one does.
 */
using System;
using System.Security.Cryptography;

/// <summary>
/// Unspecified is 0, so default(MapiPropertyType) and any zeroed field read as Unspecified. The
/// values are decimal, so matching hex dumps needs converting: Unicode 31 is 0x1F, SysTime 64 is
/// 0x40, Clsid 72 is 0x48 and Binary 258 is 0x0102, which needs two bytes.
/// </summary>
internal enum MapiPropertyType { Unspecified = 0, Null = 1, Short = 2, Long = 3, Float = 4, Double = 5, Currency = 6, AppTime = 7, Error = 10, Boolean = 11, Object = 13, LongLong = 20, String8 = 30, Unicode = 31, SysTime = 64, Clsid = 72, Binary = 258 };
/// <summary>
/// Numbering starts at 1, so default(StorageEntryType) is 0 and matches no named member;
/// Enum.IsDefined returns false for it, and a zero read from data will not equal any case here.
/// </summary>
internal enum StorageEntryType { Storage = 1, Stream = 2, LockBytes = 3, Property = 4, Root = 5 };
/// <summary>
/// Each member name is the hex spelling of its own value, so ToString on a defined value gives
/// names like Prop0037. The list has gaps, and a cast from any other int still succeeds but is not
/// defined: IsDefined returns false and ToString returns the plain number. The underlying type is
/// int, so values above 0x7FFF still fit.
/// </summary>
internal enum MapiPropertyId
{
    Prop0001 = 0x0001, Prop0002 = 0x0002, Prop0003 = 0x0003, Prop0004 = 0x0004, Prop0005 = 0x0005, Prop0006 = 0x0006, Prop0007 = 0x0007, Prop0008 = 0x0008,
    Prop0009 = 0x0009, Prop000A = 0x000A, Prop000B = 0x000B, Prop000C = 0x000C, Prop000D = 0x000D, Prop000E = 0x000E, Prop000F = 0x000F, Prop0010 = 0x0010,
    Prop0011 = 0x0011, Prop0012 = 0x0012, Prop0013 = 0x0013, Prop0014 = 0x0014, Prop0015 = 0x0015, Prop0016 = 0x0016, Prop0017 = 0x0017, Prop0018 = 0x0018,
    Prop0019 = 0x0019, Prop001A = 0x001A, Prop001B = 0x001B,
    Prop001E = 0x001E, Prop001F = 0x001F, Prop0020 = 0x0020, Prop0021 = 0x0021, Prop0022 = 0x0022, Prop0023 = 0x0023, Prop0024 = 0x0024, Prop0025 = 0x0025,
    Prop0026 = 0x0026, Prop0027 = 0x0027, Prop0028 = 0x0028, Prop0029 = 0x0029, Prop002A = 0x002A, Prop002B = 0x002B, Prop002C = 0x002C, Prop002D = 0x002D,
    Prop002E = 0x002E, Prop002F = 0x002F, Prop0030 = 0x0030, Prop0031 = 0x0031, Prop0032 = 0x0032, Prop0033 = 0x0033, Prop0034 = 0x0034, Prop0035 = 0x0035,
    Prop0036 = 0x0036, Prop0037 = 0x0037, Prop0038 = 0x0038, Prop0039 = 0x0039, Prop003A = 0x003A, Prop003B = 0x003B, Prop003C = 0x003C, Prop003D = 0x003D,
    Prop003E = 0x003E, Prop003F = 0x003F, Prop0040 = 0x0040, Prop0041 = 0x0041, Prop0042 = 0x0042, Prop0043 = 0x0043, Prop0044 = 0x0044, Prop0045 = 0x0045,
    Prop0046 = 0x0046, Prop0047 = 0x0047, Prop0048 = 0x0048, Prop0049 = 0x0049, Prop004A = 0x004A, Prop004B = 0x004B, Prop004C = 0x004C, Prop004D = 0x004D,
    Prop004E = 0x004E, Prop004F = 0x004F, Prop0050 = 0x0050, Prop0051 = 0x0051, Prop0052 = 0x0052, Prop0053 = 0x0053, Prop0054 = 0x0054, Prop0055 = 0x0055,
    Prop0056 = 0x0056, Prop0057 = 0x0057, Prop0058 = 0x0058, Prop0059 = 0x0059, Prop005A = 0x005A, Prop005B = 0x005B, Prop005C = 0x005C, Prop005D = 0x005D,
    Prop005E = 0x005E, Prop005F = 0x005F, Prop0060 = 0x0060, Prop0061 = 0x0061, Prop0062 = 0x0062, Prop0063 = 0x0063, Prop0064 = 0x0064, Prop0065 = 0x0065,
    Prop0066 = 0x0066, Prop0067 = 0x0067, Prop0068 = 0x0068, Prop0069 = 0x0069,
    /// <summary>
    /// 0x006A through 0x006F are absent, so the block jumps from 0x0069 to 0x0070.
    /// </summary>
    Prop0070 = 0x0070, Prop0071 = 0x0071, Prop0072 = 0x0072, Prop0073 = 0x0073, Prop0074 = 0x0074, Prop0075 = 0x0075, Prop0076 = 0x0076, Prop0077 = 0x0077,
    Prop0078 = 0x0078, Prop0079 = 0x0079, Prop007A = 0x007A, Prop007B = 0x007B, Prop007C = 0x007C, Prop007D = 0x007D, Prop007E = 0x007E, Prop007F = 0x007F,
    /// <summary>
    /// Declared ahead of the 0x0C00 block, but Enum.GetValues sorts by value, so this 0x1000 block
    /// comes after the 0x0C00, 0x0E00 and 0x0FF4 blocks in that list, and declaration order here
    /// has no effect.
    /// </summary>
    Prop1000 = 0x1000, Prop1001 = 0x1001, Prop1002 = 0x1002, Prop1003 = 0x1003, Prop1004 = 0x1004, Prop1006 = 0x1006, Prop1007 = 0x1007, Prop1008 = 0x1008,
    Prop1009 = 0x1009, Prop1010 = 0x1010, Prop1011 = 0x1011, Prop1012 = 0x1012, Prop1013 = 0x1013, Prop1035 = 0x1035, Prop1039 = 0x1039, Prop1042 = 0x1042,
    Prop1046 = 0x1046,
    /// <summary>
    /// 0x0C00 through 0x0C1F is complete, thirty-two values with no gaps.
    /// </summary>
    Prop0C00 = 0x0C00, Prop0C01 = 0x0C01, Prop0C02 = 0x0C02, Prop0C03 = 0x0C03, Prop0C04 = 0x0C04, Prop0C05 = 0x0C05, Prop0C06 = 0x0C06, Prop0C07 = 0x0C07,
    Prop0C08 = 0x0C08, Prop0C09 = 0x0C09, Prop0C0A = 0x0C0A, Prop0C0B = 0x0C0B, Prop0C0C = 0x0C0C, Prop0C0D = 0x0C0D, Prop0C0E = 0x0C0E, Prop0C0F = 0x0C0F,
    Prop0C10 = 0x0C10, Prop0C11 = 0x0C11, Prop0C12 = 0x0C12, Prop0C13 = 0x0C13, Prop0C14 = 0x0C14, Prop0C15 = 0x0C15, Prop0C16 = 0x0C16, Prop0C17 = 0x0C17,
    Prop0C18 = 0x0C18, Prop0C19 = 0x0C19, Prop0C1A = 0x0C1A, Prop0C1B = 0x0C1B, Prop0C1C = 0x0C1C, Prop0C1D = 0x0C1D, Prop0C1E = 0x0C1E, Prop0C1F = 0x0C1F,
    /// <summary>
    /// This block skips 0x0E0B, 0x0E1E, 0x0E23, 0x0E24 and 0x0E27, so those codes are not defined.
    /// </summary>
    Prop0E00 = 0x0E00, Prop0E01 = 0x0E01, Prop0E02 = 0x0E02, Prop0E03 = 0x0E03, Prop0E04 = 0x0E04, Prop0E05 = 0x0E05, Prop0E06 = 0x0E06, Prop0E07 = 0x0E07,
    Prop0E08 = 0x0E08, Prop0E09 = 0x0E09, Prop0E0A = 0x0E0A, Prop0E0C = 0x0E0C, Prop0E0D = 0x0E0D, Prop0E0E = 0x0E0E, Prop0E0F = 0x0E0F, Prop0E10 = 0x0E10,
    Prop0E11 = 0x0E11, Prop0E12 = 0x0E12, Prop0E13 = 0x0E13, Prop0E14 = 0x0E14, Prop0E15 = 0x0E15, Prop0E16 = 0x0E16, Prop0E17 = 0x0E17, Prop0E18 = 0x0E18,
    Prop0E19 = 0x0E19, Prop0E1A = 0x0E1A, Prop0E1B = 0x0E1B, Prop0E1C = 0x0E1C, Prop0E1D = 0x0E1D, Prop0E1F = 0x0E1F, Prop0E20 = 0x0E20, Prop0E21 = 0x0E21,
    Prop0E22 = 0x0E22, Prop0E25 = 0x0E25, Prop0E26 = 0x0E26, Prop0E28 = 0x0E28, Prop0E29 = 0x0E29,
    /// <summary>
    /// Written in descending order from 0x0FFF to 0x0FF4. Only the explicit values count, so adding
    /// a member here cannot renumber its neighbours.
    /// </summary>
    Prop0FFF = 0x0FFF, Prop0FFE = 0x0FFE, Prop0FFD = 0x0FFD, Prop0FFC = 0x0FFC, Prop0FFB = 0x0FFB, Prop0FFA = 0x0FFA, Prop0FF9 = 0x0FF9, Prop0FF8 = 0x0FF8,
    Prop0FF7 = 0x0FF7, Prop0FF6 = 0x0FF6, Prop0FF5 = 0x0FF5, Prop0FF4 = 0x0FF4,
    Prop3000 = 0x3000, Prop3001 = 0x3001, Prop3002 = 0x3002, Prop3003 = 0x3003, Prop3004 = 0x3004, Prop3005 = 0x3005, Prop3006 = 0x3006, Prop3007 = 0x3007,
    Prop3008 = 0x3008, Prop3009 = 0x3009, Prop300A = 0x300A, Prop300B = 0x300B, Prop300C = 0x300C, Prop300D = 0x300D, Prop3013 = 0x3013,
    Prop3301 = 0x3301, Prop3302 = 0x3302, Prop3303 = 0x3303, Prop3304 = 0x3304, Prop3305 = 0x3305, Prop3306 = 0x3306, Prop3307 = 0x3307, Prop3308 = 0x3308,
    Prop3309 = 0x3309, Prop330A = 0x330A,
    Prop3400 = 0x3400, Prop340D = 0x340D, Prop340E = 0x340E, Prop3410 = 0x3410, Prop3411 = 0x3411, Prop3412 = 0x3412, Prop3413 = 0x3413, Prop3414 = 0x3414,
    Prop3415 = 0x3415,
    Prop35DF = 0x35DF, Prop35E0 = 0x35E0, Prop35E2 = 0x35E2, Prop35E3 = 0x35E3, Prop35E4 = 0x35E4, Prop35E5 = 0x35E5, Prop35E6 = 0x35E6, Prop35E7 = 0x35E7,
    Prop3600 = 0x3600, Prop3601 = 0x3601, Prop3602 = 0x3602, Prop3603 = 0x3603, Prop3604 = 0x3604, Prop3605 = 0x3605, Prop3607 = 0x3607, Prop3609 = 0x3609,
    Prop360A = 0x360A, Prop360B = 0x360B, Prop360C = 0x360C, Prop360D = 0x360D, Prop360E = 0x360E, Prop360F = 0x360F, Prop3610 = 0x3610, Prop3611 = 0x3611,
    Prop3612 = 0x3612, Prop3613 = 0x3613, Prop3614 = 0x3614, Prop3615 = 0x3615, Prop3616 = 0x3616, Prop3617 = 0x3617,
    Prop3700 = 0x3700, Prop3701 = 0x3701, Prop3702 = 0x3702, Prop3703 = 0x3703, Prop3704 = 0x3704, Prop3705 = 0x3705, Prop3707 = 0x3707, Prop3708 = 0x3708,
    Prop3709 = 0x3709, Prop370A = 0x370A, Prop370B = 0x370B, Prop370C = 0x370C, Prop370D = 0x370D, Prop370E = 0x370E, Prop370F = 0x370F, Prop3712 = 0x3712,
    Prop3714 = 0x3714,
    Prop3900 = 0x3900, Prop3902 = 0x3902, Prop3904 = 0x3904,
    Prop39FE = 0x39FE, Prop39FF = 0x39FF, Prop3A00 = 0x3A00, Prop3A01 = 0x3A01, Prop3A02 = 0x3A02, Prop3A03 = 0x3A03, Prop3A04 = 0x3A04, Prop3A05 = 0x3A05,
    Prop3A06 = 0x3A06, Prop3A07 = 0x3A07, Prop3A08 = 0x3A08, Prop3A09 = 0x3A09, Prop3A0A = 0x3A0A, Prop3A0B = 0x3A0B, Prop3A0C = 0x3A0C, Prop3A0D = 0x3A0D,
    Prop3A0E = 0x3A0E, Prop3A0F = 0x3A0F, Prop3A10 = 0x3A10, Prop3A11 = 0x3A11, Prop3A12 = 0x3A12, Prop3A13 = 0x3A13, Prop3A14 = 0x3A14, Prop3A15 = 0x3A15,
    Prop3A16 = 0x3A16, Prop3A17 = 0x3A17, Prop3A18 = 0x3A18, Prop3A19 = 0x3A19, Prop3A1A = 0x3A1A, Prop3A1B = 0x3A1B, Prop3A1C = 0x3A1C, Prop3A1D = 0x3A1D,
    Prop3A1E = 0x3A1E, Prop3A1F = 0x3A1F, Prop3A20 = 0x3A20, Prop3A21 = 0x3A21, Prop3A22 = 0x3A22, Prop3A23 = 0x3A23, Prop3A24 = 0x3A24, Prop3A25 = 0x3A25,
    Prop3A26 = 0x3A26, Prop3A27 = 0x3A27, Prop3A28 = 0x3A28, Prop3A29 = 0x3A29, Prop3A2A = 0x3A2A, Prop3A2B = 0x3A2B, Prop3A2C = 0x3A2C, Prop3A2D = 0x3A2D,
    Prop3A2E = 0x3A2E, Prop3A2F = 0x3A2F, Prop3A30 = 0x3A30,
    Prop3A40 = 0x3A40, Prop3A41 = 0x3A41, Prop3A42 = 0x3A42, Prop3A43 = 0x3A43, Prop3A44 = 0x3A44, Prop3A45 = 0x3A45, Prop3A46 = 0x3A46, Prop3A47 = 0x3A47,
    Prop3A48 = 0x3A48, Prop3A49 = 0x3A49, Prop3A4A = 0x3A4A, Prop3A4B = 0x3A4B, Prop3A4C = 0x3A4C, Prop3A4D = 0x3A4D, Prop3A4E = 0x3A4E, Prop3A4F = 0x3A4F,
    Prop3A50 = 0x3A50, Prop3A51 = 0x3A51, Prop3A52 = 0x3A52, Prop3A53 = 0x3A53, Prop3A54 = 0x3A54, Prop3A55 = 0x3A55, Prop3A56 = 0x3A56, Prop3A57 = 0x3A57,
    Prop3A58 = 0x3A58, Prop3A59 = 0x3A59, Prop3A5A = 0x3A5A, Prop3A5B = 0x3A5B, Prop3A5C = 0x3A5C, Prop3A5D = 0x3A5D, Prop3A5E = 0x3A5E, Prop3A5F = 0x3A5F,
    Prop3A60 = 0x3A60, Prop3A61 = 0x3A61, Prop3A62 = 0x3A62, Prop3A63 = 0x3A63, Prop3A64 = 0x3A64,
    Prop3D00 = 0x3D00, Prop3D01 = 0x3D01, Prop3D02 = 0x3D02, Prop3D04 = 0x3D04, Prop3D05 = 0x3D05, Prop3D06 = 0x3D06, Prop3D07 = 0x3D07, Prop3D08 = 0x3D08,
    Prop3D09 = 0x3D09, Prop3D0A = 0x3D0A, Prop3D0B = 0x3D0B, Prop3D0C = 0x3D0C, Prop3D0D = 0x3D0D, Prop3D0E = 0x3D0E, Prop3D0F = 0x3D0F, Prop3D10 = 0x3D10,
    Prop3D11 = 0x3D11, Prop3D12 = 0x3D12,
    Prop3E00 = 0x3E00, Prop3E01 = 0x3E01, Prop3E02 = 0x3E02, Prop3E03 = 0x3E03, Prop3E04 = 0x3E04, Prop3E05 = 0x3E05, Prop3E06 = 0x3E06, Prop3E07 = 0x3E07,
    Prop3E08 = 0x3E08, Prop3E09 = 0x3E09, Prop3E0A = 0x3E0A, Prop3E0B = 0x3E0B, Prop3E0C = 0x3E0C, Prop3E0D = 0x3E0D,
    Prop3F00 = 0x3F00, Prop3F01 = 0x3F01, Prop3F02 = 0x3F02, Prop3F03 = 0x3F03, Prop3F04 = 0x3F04, Prop3F05 = 0x3F05, Prop3F06 = 0x3F06, Prop3F07 = 0x3F07,
    Prop3F08 = 0x3F08,
    /// <summary>
    /// Mixed order: 0x3FDE comes after 0x3FFA and 0x5FF6 after 0x67FF. Lookups by value are
    /// unaffected; only a reader scanning for a number must search the whole line.
    /// </summary>
    Prop3FFA = 0x3FFA, Prop3FDE = 0x3FDE, Prop3FFD = 0x3FFD, Prop67F0 = 0x67F0, Prop67FF = 0x67FF, Prop5FF6 = 0x5FF6, Prop6001 = 0x6001, Prop5FFD = 0x5FFD,
    /// <summary>
    /// 0x8002 is 32770, the largest value here. It fits in int, but a cast to short wraps to 32770
    /// - 65536 = -32766, so callers that narrow to 16 bits must treat it as unsigned.
    /// </summary>
    Prop8002 = 0x8002
};
/// <summary>
/// The byte base type keeps each member to one tag byte. Integer through ObjectIdentifier are
/// decimal 2 to 6, the same in hex. Sequence is 0x30, which is universal tag 16 (0x10) with the
/// constructed bit 0x20 set. No member is 0, so default(Asn1Tag) is unnamed.
/// </summary>
internal enum Asn1Tag : byte { Integer = 2, BitString = 3, OctetString = 4, Null = 5, ObjectIdentifier = 6, Sequence = 0x30 };
/// <summary>
/// Default is 0, so an unset field or default(InternalMode) selects Default. Any int cast to this
/// type is accepted even if it is not 0, 1 or 2.
/// </summary>
internal enum InternalMode { Default = 0, Alternate = 1, Extended = 2 };
