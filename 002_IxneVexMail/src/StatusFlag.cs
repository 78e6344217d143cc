/*
 * An internal enum without the Flags attribute; 3, 5, 6 and 7 share bits with smaller members, so
 * values are compared by equality, not combined as bits.
 */
namespace IxneVexMail
{
    internal enum StatusFlag
    {
        Flag0 = 0,
        Flag1 = 1,
        Flag2 = 2,
        Flag3 = 3,
        Flag4 = 4,
        Flag5 = 5,
        Flag6 = 6,
        Flag7 = 7,
        Flag10 = 10,
        Flag11 = 11,
        Flag13 = 13,
        Flag20 = 20,
        Flag30 = 30,
        Flag31 = 31,
        Flag64 = 64,
        Flag72 = 72,
        Flag258 = 258,
    };
}
