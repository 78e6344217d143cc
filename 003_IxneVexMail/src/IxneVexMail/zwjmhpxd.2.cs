/*
 * Wraps mail operations sent as HTTP-style requests. Both listing methods share zcyaioyr and
 * differ only by its flag. Each change builds a URL under zserjuwh, calls zcyaioyn, then zcyaioyl
 * with a verb and JSON type, sends a body through zvpyqcpm.zuuhwrdh and awaits zuuhwrdk.
 */
using System;
using System.Threading.Tasks;

namespace IxneVexMail
{
    internal partial class zwjmhpxd : zwjmhpxt
    {
        #region Public Methods

        public async Task<MailInfo[]> zmmcawvd(GetMailInfosParamType o)
        {
            var infoObjs = await zcyaioyr(o, false);
            return infoObjs;
        }

        public async Task<MailInfo[]> zmmcawve(GetMailInfosParamType o)
        {
            var infoObjs = await zcyaioyr(o, true);
            return infoObjs;
        }

        public async Task zfpjnslp()
        {
            await Task.Delay(0);
            zssihxjq();
            zvpyqcpn.zqajbycu();
        }

        public async Task zornxlgm(MailInfo info, bool read)
        {
            var url = $"{zserjuwh}messages/{info.UIDL}/";
            // Sends nothing when the flag already matches, so repeating a call with the same value
            // costs no request.
            if (info.Read != read)
            {
                zcyaioyn();
                zcyaioyl(url, "PATCH", "application/json");
                await zvpyqcpm.zuuhwrdh(zwjmhpxg.zmlgrasu(read));

                await zvpyqcpm.zuuhwrdk();
                // Set only after zuuhwrdk returns, so an exception leaves the local flag
                // unchanged.
                info.Read = read;
            }
        }

        public async Task zmqlfidk(MailInfo info, Imap4Folder folder)
        {
            var url = $"{zserjuwh}messages/{info.UIDL}/move";
            zcyaioyn();

            zcyaioyl(url, "POST", "application/json");
            await zvpyqcpm.zuuhwrdh(zwjmhpxg.zmlgrast(folder.UID));

            await zvpyqcpm.zuuhwrdk();
        }

        public async Task zechuqva(Imap4Folder folder, string name)
        {
            var url = string.Format("{0}mailFolders/{1}", zserjuwh, folder.UID);

            zcyaioyn();
            zcyaioyl(url, "PATCH", "application/json");
            await zvpyqcpm.zuuhwrdh(zwjmhpxe.zkbjawde(name));

            await zvpyqcpm.zuuhwrdk();
            // The local folder name changes only after the request completes.
            folder.zwicaeeg(name);
        }
        #endregion
    }
}
