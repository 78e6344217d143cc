/*
 * Resets the session by sending a request built by zwjmhpwy from zjqgccvo over zjqgccvp, between
 * calls to zrrnuueb and zrrnuuec.
 */
using System;
using System.Threading.Tasks;
namespace IxneVexMail
{
    internal partial class zwjmhpwu
    {
        public async Task ResetSessionAsync()
        {
            zrrnuueb();
            try
            {
                string soapv = zwjmhpwy.zwjgsmto(zjqgccvo);
                await this.zjqgccvp.zuuhwrdh(soapv);
                // This runs only if the send completes without throwing.
                zrrnuuec();
            }
            catch (System.Exception ep)
            {
                throw ep;
            }
        }
    }
}
