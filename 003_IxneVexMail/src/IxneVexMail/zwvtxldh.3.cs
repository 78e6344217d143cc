/*
 * Async methods that list mail, fetch whole messages or headers, and handle folders and flags. The
 * fetch methods first call a per-operation method with the MailInfo, then get the message text
 * from zmcvlxeh and turn it into bytes with GmailApiResponse.
 */
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Pkcs;
using System.Threading.Tasks;
				
namespace IxneVexMail
{
	internal partial class zwvtxldh : zwvtxldz
	{
		public async Task<MailInfo[]> x1(GetMailInfosParamType param)
		{
			MailInfo[] list = await this.zmcvlxeg(param);

			return list;
		}

		public async Task SendRequestAsync(MailInfo info)
		{
			this.zlyptgzg(info);
			await this.zmcvlxeh.zuyfhmnw();
		}

		public async Task<Mail> pu2(MailInfo info)
		{
			this.zlyptgzh(info);
			string message = await this.zmcvlxeh.zuyfhmny(info);

			byte[] buffer = GmailApiResponse.ParseGetMail(message);
			Mail omail = this.zmcvlxei.zytylduq(buffer);
			// Size is set from the parsed byte buffer, not from the response text, so a 2048-byte
			// buffer records 2048.
			info.Size = buffer.Length;

			return omail;
		}

		public async Task<byte[]> t5(MailInfo info)
		{
			this.zlyptgzi(info);
			string message = await this.zmcvlxeh.zuyfhmny(info);

			return GmailApiResponse.ParseGetMailHeader(message);
		}

		public async Task a4(int folderid)
		{
			// Task.Delay(0) is already complete, so this method runs to its end synchronously.
			await Task.Delay(0);
			this.zssvwaxc();
			this.zmcvlxei.zytylduh();
		}

		public async Task y3(string folderName)
		{
			await Task.Delay(0);
			this.zssvwaxc();
			this.zmcvlxei.zytylduh();
		}

		public async Task a6(Imap4Folder folder)
		{
			this.zssvwaxx(folder);
			await Task.Delay(0); 
		}

		public async Task k2()
		{
			await Task.Delay(0);
		}

		public async Task l3()
		{
			await Task.Delay(0);
		}

		public async Task n3(MailInfo info)
		{
			// Peek is true only when the Seen flag is clear, so unread mail passes true to
			// zssvwayx.
			bool peek = (info.Flags & MailFlagsType.Seen) != MailFlagsType.Seen;
			await this.zssvwayx(info, peek);
		}
	}
}
