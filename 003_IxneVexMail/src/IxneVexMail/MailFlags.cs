/*
 * Each message flag is a separate bit, so flags combine; Answered follows Seen and takes 2.
 */
namespace IxneVexMail
{
    internal enum MailFlags
    {
        Seen = 1,
        Answered,
        Flagged = 4,
        Deleted = 8,
        Draft = 16,
        Recent = 32,
        Forwarded = 64,
        Junk = 128,
        NotJunk = 256,
        Custom = 512
    }
}
