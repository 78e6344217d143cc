/*
 * Each member is a single distinct bit, from 1 for Option0 to 512 for Option9, so members combine
 * with bitwise OR.
 */
namespace IxneVexMail
{
    internal enum ProtocolOptions
    {
        Option0 = 1 << 0,
        Option1 = 1 << 1,
        Option2 = 1 << 2,
        Option3 = 1 << 3,
        Option4 = 1 << 4,
        Option5 = 1 << 5,
        Option6 = 1 << 6,
        Option7 = 1 << 7,
        Option8 = 1 << 8,
        Option9 = 1 << 9,
    }
}
