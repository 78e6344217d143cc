/*
 * Synchronous wrappers over the class's async mail operations: each starts the matching task and
 * blocks the caller with GetAwaiter().GetResult(), so exceptions come out unwrapped.
 */
namespace IxneVexMail
{
    internal partial class zwjmhpwu
    {
        public string GetEmailAsString(MailInfo info)
        {
            return GetEmailAsStringAsync(info).GetAwaiter().GetResult();
        }

        public byte[] GetEmailAsByteArray(MailInfo info)
        {
            return GetEmailAsByteArrayAsync(info).GetAwaiter().GetResult();
        }

        public Mail GetMail(MailInfo info)
        {
            return GetMailAsync(info).GetAwaiter().GetResult();
        }

        public int GetMailCount()
        {
            return GetMailCountAsync().GetAwaiter().GetResult();
        }

        public MailInfo[] GetMailInfos()
        {
            // This delegates to zssihxld, not to a public async method.
            return zssihxld().GetAwaiter().GetResult();
        }

        public MailInfo[] GetMailInfosEx(GetMailInfosParamType oItem)
        {
            // Paging and filtering come from oItem.
            return GetMailInfosPagedAsync(oItem).GetAwaiter().GetResult();
        }
    }
}
