/*
 * Carries out mail operations as HTTP requests with WebDAV verbs. Most request methods first call
 * zssihxje, then zssihxjb with a target, verb and content type, send an XML body built by zwjmhpwm
 * through zemhxkaq.zuuhwrdh, and read the reply with zuuhwrdk for zwjmhpwn to parse. CloseAsync
 * and QuitAsync run the same two closing calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Security;
using System.Threading.Tasks;
using IxneVexMail;

internal partial class zwjmhpwj : zwjmhpxt
{

	public async Task<byte[]> GetEnvelopeAsync(MailInfo info)
	{
		zssihxje();

		// 定义 PROPFIND 请求
		zssihxjb(info.UIDL, "PROPFIND", "text/xml");

		// 发送 PROPFIND 请求并接收响应
		await this.zemhxkaq.zuuhwrdh(zwjmhpwm.zvjmeqcv());

		string response = await this.zemhxkaq.zuuhwrdk();

		return zwjmhpwn.zyywqhpl(response);
	}

	public async Task<MailInfo[]> SearchMailInfosAsync(GetMailInfosParamType param)
	{
		zssihxje();

		// 定义 SEARCH 请求
		zssihxjb(this.zemhxkat, "SEARCH", "text/xml");

		// 添加 Range 请求头部
		int firstMsgSeqToSearch = param.zwotxjyh ? param.zblywpgo() : 0;
		// When zwotxjyh is false, the values are 0 and -1, so no Range header is added. For
		// example, 10 and 5 give a "rows" range from 10 to 5, and a non-positive second value with
		// 10 gives an open range from 10.
		int MessagestoSearch = param.zwotxjyh ? param.zblywpgp() : -1;

		if (MessagestoSearch > 0)
			this.zemhxkaq.zormakjl.AddRange("rows", firstMsgSeqToSearch, MessagestoSearch);
		else if (firstMsgSeqToSearch > 0)
			this.zemhxkaq.zormakjl.AddRange("rows", firstMsgSeqToSearch);

		// 发送 SEARCH 请求并接收响应
		await this.zemhxkaq.zuuhwrdh(zwjmhpwm.zvjmeqcu(this.zemhxkat, param));
		string response = await this.zemhxkaq.zuuhwrdk();

		// 解析响应
		return zwjmhpwn.zyywqhpm(response).ToArray();
	}

	public async Task<MailInfo[]> GetMailInfosWithEnvelopeAsync(GetMailInfosParamType param)
	{
		// 搜出全部邮件头
		MailInfo[] infos = await this.zssihxlf(param);

		// 逐个邮件读取 Envelope
		foreach (MailInfo info in infos)
		{
			// Each message costs one awaited request, and they run in turn.
			byte[] data = await this.zssihxlh(info);
			info.Envelope = System.Text.Encoding.UTF8.GetString(data, 0, data.Length);
		}

		return infos;
	}

	public async Task CloseAsync()
	{
		await Task.Delay(0);

		zssihxjq();

		this.zemhxkar.zqajbycu();
	}

	public async Task SetReadFlagAsync(MailInfo info, bool read)
	{
		// The Read flag is set only after the reply is read, so a failed request leaves it
		// unchanged.
		if (info.Read == read)
			return;

		zssihxje();

		// 定义 PROPPATCH 请求
		zssihxjb(info.UIDL, "PROPPATCH", "text/xml");

		// 发送 PROPPATCH 请求并接收响应
		await this.zemhxkaq.zuuhwrdh(zwjmhpwm.zvjmeqcw(read));
		await this.zemhxkaq.zuuhwrdk();

		info.Read = read;
	}

	public async Task MoveAsync(MailInfo info, Imap4Folder folder)
	{
		zssihxje();

		// 定义 MOVE 请求
		zssihxjb(info.UIDL, "MOVE", null);

		// The destination is the folder UID followed by zssihxiw's result.
		string destination = string.Format("{0}{1}", folder.UID, zssihxiw());
		zssihxjc(destination);

		// 发送 MOVE 请求并接收响应
		await this.zemhxkaq.zuuhwrdk();
	}

	public async Task NoopAsync()
	{
		// An awaited zero delay lets the method stay async without doing any work.
		await Task.Delay(0);
	}

	public async Task QuitAsync()
	{
		await Task.Delay(0);

		zssihxjq();
		this.zemhxkar.zqajbycu();
	}
}
