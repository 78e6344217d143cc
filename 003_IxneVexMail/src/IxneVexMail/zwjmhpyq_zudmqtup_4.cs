/*
 * Adds POP3 commands to a partial mail client: NOOP, QUIT and RSET each write a CRLF-terminated
 * command through zvgvqdnf and then await zaqhpiph(true), while operations POP3 lacks fail with a
 * MailServerException. A listing method decodes bytes fetched per message into its Envelope text.
 */
using System;
using System.Text;
using System.Threading.Tasks;

namespace IxneVexMail
{
    internal partial class zwjmhpyq : zwjmhpxt
    {
        async Task<MailInfo[]> zssihxlf(GetMailInfosParamType options)
        {
            MailInfo[] mailInfos = await base.zssihxlf(options);
            int index;
            // Entries are fetched one at a time, and each is updated in place in the array that is
            // returned.
            for (index=0;index<mailInfos.Length;index++)
            {
                MailInfo info = mailInfos[index];
                byte[] data = await zssihxlh(info);
                // The whole buffer is decoded as UTF-8, so an empty buffer yields an empty
                // envelope.
                info.Envelope = Encoding.UTF8.GetString(data, 0, data.Length);
            }
            return mailInfos;
        }

        private async Task zssihxkl()
        {
            await Task.Delay(0);
            // Because the method is async, this exception is stored in the returned task and
            // surfaces when the caller awaits it.
            throw new MailServerException("-ERR", "-ERR POP3 protocol doesn't support the operation!");
        }

        private async Task zssihxkn()
        {
            await Task.Delay(0);
            throw new MailServerException("-ERR", "-ERR POP3 protocol doesn't support the operation!");
        }

        private async Task zssihxkp()
        {
            await Task.Delay(0);
            throw new MailServerException("-ERR", "-ERR POP3 protocol doesn't support the operation!");
        }

        private async Task zssihxjq()
        {
            zgxduyjo();

            // The command is kept in the shared zvgvqdng field before it is written out.
            zvgvqdng = "NOOP\r\n";
            await zvgvqdnf.zaqhpipf(zvgvqdng);
            await zvgvqdnf.zaqhpiph(true);
        }

        private async Task zssihxjl()
        {
            zgxduyjo();

            zvgvqdng = "QUIT\r\n";
            await zvgvqdnf.zaqhpipf(zvgvqdng);
            await zvgvqdnf.zaqhpiph(true);
            zvgvqdnd.zqajbycu();
            zssihxjq();
        }

        private async Task zssihxjw()
        {
            await Task.Delay(0);
            throw new MailServerException("-ERR", "-ERR POP3 protocol doesn't support the operation!");
        }

        internal async Task zssihxjv()
        {
            zgxduyjo();

            zvgvqdng = string.Format("RSET\r\n");
            await zvgvqdnf.zaqhpipf(zvgvqdng);
            await zvgvqdnf.zaqhpiph(true);
        }
    }
}
