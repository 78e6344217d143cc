/*
 * Implements the zwjmhpxt mail operations over the channel held in zjqgccvp. Most operations call
 * zrrnuueb and zrrnuuec first. They then send a request that zwjmhpwy or zwjmhpwv builds from
 * zjqgccvo, read the reply, and decode it with zwjmhpwz or zwjmhpww. Listing fetches pages of up
 * to 500 items. The envelope variant then sends one extra request per listed item. Quitting resets
 * the session and then calls zqajbycu on zjqgccvq.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
namespace IxneVexMail
{
    internal partial class zwjmhpwu : zwjmhpxt
    {
        public async Task<string> GetMailInfosAsStringAsync(GetMailInfosParamType param)
        {
            await Task.Delay(0);
            // This always throws after the zero delay, so no string is ever returned.
            throw new Exception("EWS protocol doesn't support this method!");
        }

        public async Task<byte[]> GetEnvelopeDataAsync(MailInfo info)
        {
            zrrnuueb();
            zrrnuuec();
            await this.zjqgccvp.zuuhwrdh(zwjmhpwy.zwjgsmud(this.zjqgccvo, info));
            string response = await this.zjqgccvp.zuuhwrdk();
            return zwjmhpwz.zrlxghxy(response);
        }

        public async Task<Mail> GetMailAsync(MailInfo info)
        {
            zrrnuueb();
            zrrnuuec();
            await this.zjqgccvp.zuuhwrdh(zwjmhpwy.zwjgsmuc(this.zjqgccvo, info));

            byte[] data;
            // Unlike the other reads, the item reply is read with zuuhwrdm, which is passed info.
            string itemdata = await this.zjqgccvp.zuuhwrdm(info);
            data = zwjmhpwz.zrlxghxx(itemdata);
            Mail oMail = this.zjqgccvq.zqajbydd(data);
            // This changes the caller's info object: Size becomes the length of the decoded bytes.
            info.Size = data.Length;

            // The listing's conversation id replaces the parsed mail's value only when the listing
            // has one.
            if (info.MAPIConversationId != null)
                oMail.MAPIConversationId = info.MAPIConversationId;
            return oMail;
        }

        public async Task<int> GetMailCountAsync()
        {
            zrrnuueb();
            zrrnuuec();
            await this.zjqgccvp.zuuhwrdh(zwjmhpwv.zagywjov(this.zjqgccvo, this.zjqgccvs));
            string headers = await this.zjqgccvp.zuuhwrdk();

            int count = zwjmhpww.ztobrnbr(headers);

            return count;
        }

        public async Task<MailInfo[]> GetMailInfosPagedAsync(GetMailInfosParamType oItem)
        {
            zrrnuueb();

            // Without the zwotxjyh flag, reading starts at offset 0 with length -1, meaning no
            // upper bound.
            int offset = oItem.zwotxjyh ? oItem.zblywpgj() : 0;
            int length = oItem.zwotxjyh ? oItem.zblywpgk() : -1;

            int last_length = length;
            const int page_size = 500;

            List<MailInfo> oInfoList = new List<MailInfo>();

            while (last_length != 0)
            {
                // For example, a length of 1200 gives pages of 500, 500 and then 200, while -1
                // always asks for 500.
                int length2 = (last_length > 0 && last_length < page_size) ? last_length : page_size;

                zrrnuuec();
                this.zjqgccvp.zuuhwrcl(zwjmhpwy.zwjgsmui(zjqgccvo, zjqgccvs, oItem, offset, length2));
                int previousCount = oInfoList.Count;
                string response = await this.zjqgccvp.zuuhwrdk();

                // A false result from the parser ends paging. Items it already appended stay in
                // the list.
                if (!zwjmhpwz.zrlxghxr(response, ref oInfoList))
                    break;

                int count = oInfoList.Count - previousCount;

                // The offset moves forward by the number of items the page actually added.
                offset += count;
                // Only bounded requests count down, for example 1200 minus 500 leaves 700. With -1
                // the loop ends only through the break.
                if (last_length > 0 && length > 0)
                    last_length -= count;
            }

            for (int i = 0; i < oInfoList.Count; i++)
            {
                // Every returned item gets the zjqgccvu flag.
                oInfoList[i].IsInEWSPublicFolder = zjqgccvu;
            }

            return oInfoList.ToArray();
        }

        public async Task<MailInfo[]> GetMailInfosWithEnvelopeAsync(GetMailInfosParamType oItem)
        {
            MailInfo[] infos = await GetMailInfosPagedAsync(oItem);
            foreach (MailInfo info in infos)
            {
                // Each item costs one more round trip, and its envelope bytes are read as UTF-8.
                byte[] data = await GetEnvelopeDataAsync(info);
                info.Envelope = Encoding.UTF8.GetString(data, 0, data.Length);
            }
            return infos;
        }

        public async Task QuitAsync()
        {
            await Task.Delay(0);
            ResetSessionAsync();

            // zqajbycu is called after the reset has been started.
            zjqgccvq.zqajbycu();
        }
    }
}
