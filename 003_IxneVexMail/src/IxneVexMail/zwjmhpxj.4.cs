using System.Threading.Tasks;
#if NETCORE
using NotNullWhenAttribute = System.Diagnostics.CodeAnalysis.NotNullWhenAttribute;
#endif

namespace IxneVexMail
{
    internal partial class zwjmhpxj : zwjmhpxt
    {
        #region Processing MailRetriever

        private async Task<Mail> RetrieveMailAsync(MailInfo info)
        {
            zwjmhpxm token;
            byte[]? data = null;

            zlajxwum();
            await zlajxwur();

            data = null;

            await zlajxwvj("UID FETCH " + info.UIDL + " (UID BODY.PEEK[])");
            zwjmhpxn parser = new zwjmhpxn(await zkygkugu.ReadLineBinAsync(2048));

            parser.zblbflyf();
            parser.zblbflyg();
            parser.zblbflyg();
            parser.zblbflyj();

            for (token = parser.zblbflym(); token.zdhodhjc != zwjmhpxl.zwmrnxxr; token = parser.zblbflym())
            {
                if (token.zdhodhjc == zwjmhpxl.zwmrnxxm)
                {
                    await zlajxwvl();
                    throw new MailServerException("BAD", "BAD unexpected FETCH response!");
                }
            }

            data = new byte[(int)token.zdhodhjd];

            zkygkugu.ClearInputBuffer();
            await zkygkugu.ReadWithBufferAsync(info, data, 0, data.Length);

            await zkygkugu.ReadLineBinAsync(2048);

            await zlajxwvl();

            Mail mail = zkygkugs.zqajbydd(data);
            info.Size = data.Length;

            return mail;
        }

        private async Task<byte[]> RetrieveMailHeaderAsync(MailInfo info)
        {
            zwjmhpxm token;
            byte[]? data = null;

            zlajxwum();
            await zlajxwur();

            data = null;

            await zlajxwvj("UID FETCH " + info.UIDL + " (UID BODY.PEEK[HEADER])");
            zwjmhpxn parser = new zwjmhpxn(await zkygkugu.ReadLineBinAsync(2048));

            parser.zblbflyf();
            parser.zblbflyg();
            parser.zblbflyg();
            parser.zblbflyj();

            for (token = parser.zblbflym(); token.zdhodhjc != zwjmhpxl.zwmrnxxr; token = parser.zblbflym())
            {
                if (token.zdhodhjc == zwjmhpxl.zwmrnxxm)
                {
                    await zlajxwvl();
                    throw new MailServerException("BAD", "BAD unexpected FETCH response!");
                }
            }

            data = new byte[(int)token.zdhodhjd];

            zkygkugu.ClearInputBuffer();
            await zkygkugu.ReadAsync(data, 0, data.Length, true);

            await zkygkugu.ReadLineBinAsync(2048);
            await zlajxwvl();


            return data;
        }

        private async Task<MailInfo[]> GetMailInfosAsync(GetMailInfosParamType param)
        {
            return await zlajxwus(param, false);
        }

        private async Task<MailInfo[]> GetMailInfosExAsync(GetMailInfosParamType param)
        {
            return await zlajxwus(param, true);
        }
        #endregion


        #region Basic protocol functions
        private async Task<int> SelectFolderAsync()
        {
            int messageCount = 0;
            string? command;
            zwjmhpwc[] responses;

            zlajxwum();

            command = string.Format("SELECT \"{0}\"", zwjmhpxo.zdmejxbi(zuhmuned));
            await zlajxwvj(command);

            responses = await zlajxwvl();

            zkygkugy = true;

            for (int i = 0; i < responses.Length; i++)
            {
                string line = responses[i].ToString().ToUpper();
                int pos = line.IndexOf(" EXISTS");
                if (pos != -1)
                {
                    line = line.Substring(0, pos).Trim();
                    pos = line.IndexOf(' ');
                    if (pos != -1)
                    {
                        line = line.Substring(pos + 1);
                        if (ParseUtil.TryParseInt32(line, out messageCount))
                        {
                            break;
                        }
                    }
                }
            }

            return messageCount;
        }


        private async Task SendNoopAsync()
        {
            zlajxwum();
            await zlajxwur();

            await zlajxwvj("NOOP");
            zwjmhpwc[] responses = await zlajxwvl();
        }

        #endregion
    }
}
