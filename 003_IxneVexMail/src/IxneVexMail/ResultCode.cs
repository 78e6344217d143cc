/*
 * Numeric result codes with explicit, non-contiguous values, so each member keeps its number even
 * if members are reordered.
 */
namespace IxneVexMail
{
    internal enum ResultCode
    {
        Code0 = 0,
        Code1 = 1,
        Code2 = 2,
        Code3 = 3,
        Code4 = 4,
        Code5 = 5,
        Code6 = 6,
        Code7 = 7,

        Code10 = 10,
        Code11 = 11,
        Code13 = 13,

        Code20 = 20,
        Code30 = 30,
        Code31 = 31,

        Code64 = 64,
        Code72 = 72,
        Code258 = 258,
    }
}
