/*
 * Implements zwjmhpxt as an adapter in which no mail operation can succeed. Apart from two
 * constant-valued properties and one empty method, every synchronous and asynchronous member
 * raises InvalidOperationException. The two members that take an IxneVexMail.MailServer report an
 * unusable protocol, and all others report that the server is not connected, so a caller cannot
 * get past connecting and every later call fails the same way. The class keeps no fields and no
 * state, so the order of calls makes no difference and repeated calls behave the same.
 * Asynchronous members hand their exception back inside the returned Task instead of throwing at
 * the call site.
 */
using System;
using System.Net.Sockets;
using System.Reflection.Emit;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

/// <summary>
/// ImapAdapter
/// </summary>
internal class zwjmhpxu : zwjmhpxt
{
	/// <summary>
	/// Always yields the fixed string "Inbox" without any server lookup, so this getter is one of
	/// the few members that can be read without an exception.
	/// </summary>
	public string zuhmuned
    {
        get
        {
			return "Inbox";
		}
    }
	/// <summary>
	/// Always reports false. Like zuhmuned, it needs no connection and never throws, so callers can
	/// query it before connecting or instead of connecting.
	/// </summary>
	public bool zuhmunec
	{
		get
		{
			return false;
		}
	}

	/// <summary>
	/// Each of the three zssihxjp overloads fails before looking at folder, content, flags or
	/// internalDate, so passing null or an empty array makes no difference to the outcome.
	/// </summary>
	public void zssihxjp(IxneVexMail.Imap4Folder folder, byte[] content)
	{
		throw new InvalidOperationException("Server is not connected!");
	}

	public void zssihxjp(IxneVexMail.Imap4Folder folder, byte[] content, string flags)
	{
		throw new InvalidOperationException("Server is not connected!");
	}

	public void zssihxjp(IxneVexMail.Imap4Folder folder, byte[] content, string flags, System.DateTime internalDate)
	{
		throw new InvalidOperationException("Server is not connected!");
	}

	public void zssihxkr(IxneVexMail.MailInfo info, string value)
	{
		throw new InvalidOperationException("Server is not connected!");
	}

	/// <summary>
	/// The only method with neither an effect nor an exception. It returns at once, so it can be
	/// called any number of times, in any order, whether or not other calls have failed.
	/// </summary>
	public void zssihxjq()
    {
    }

	/// <summary>
	/// Fails with the protocol message rather than the connection message, and does so for any
	/// server argument, including null. Because no member ever records a connection, every later
	/// call still reports that the server is not connected.
	/// </summary>
	public void zssihxjm(IxneVexMail.MailServer server)
	{
		throw new InvalidOperationException("Invalid protocol to use!");
	}
	public void zssihxjr(IxneVexMail.MailInfo info, IxneVexMail.Imap4Folder folder)
	{
		throw new InvalidOperationException("Server is not connected!");
	}
	
	/// <summary>
	/// No folder is created under parent and no Imap4Folder is returned, whatever parent and name
	/// hold.
	/// </summary>
	public IxneVexMail.Imap4Folder zssihxjs(IxneVexMail.Imap4Folder parent, string name)
	{
		throw new InvalidOperationException("Server is not connected!");
	}

	public void zssihxjt(IxneVexMail.MailInfo info)
	{
		throw new InvalidOperationException("Server is not connected!");
	}
	public void zssihxju(IxneVexMail.Imap4Folder folder)
	{
		throw new InvalidOperationException("Server is not connected!");
	}

	/// <summary>
	/// Whatever command text is passed, including null or empty, nothing is sent and the caller
	/// receives the connection exception instead of a string.
	/// </summary>
	public string zssihxkv(string command)
	{
		throw new InvalidOperationException("Server is not connected!");
	}

	/// <summary>
	/// Never returns a bool. The exception is the only outcome, so code that branches on the result
	/// reaches neither branch.
	/// </summary>
	public bool zssihxjv(IxneVexMail.Imap4Folder folder)
	{
		throw new InvalidOperationException("Server is not connected!");
	}

	public void zssihxjw()
	{
		throw new InvalidOperationException("Server is not connected!");
	}

	/// <summary>
	/// zssihxjx would return a CategoryCollection and zssihxkm takes one. Neither inspects the
	/// MailInfo, and both end in the same connection exception.
	/// </summary>
	public IxneVexMail.CategoryCollection zssihxjx(IxneVexMail.MailInfo info)
	{
		throw new InvalidOperationException("Server is not connected!");
	}

	public IxneVexMail.Imap4Folder[] zssihxjy()
	{
		throw new InvalidOperationException("Server is not connected!");
	}

	public IxneVexMail.Imap4Folder[] zssihxjz()
	{
		throw new InvalidOperationException("Server is not connected!");
	}

	public string zssihxkw(IxneVexMail.Imap4Folder folder)
	{
		throw new InvalidOperationException("Server is not connected!");
	}

	public IxneVexMail.Mail zssihxka(IxneVexMail.MailInfo info)
	{
		throw new InvalidOperationException("Server is not connected!");
	}

	/// <summary>
	/// No int is ever returned, not even zero, so a caller cannot read a default value from this
	/// call; it always ends in the exception.
	/// </summary>
	public int zssihxkb()
	{
		throw new InvalidOperationException("Server is not connected!");
	}

	public byte[] zssihxkc(IxneVexMail.MailInfo info)
	{
		throw new InvalidOperationException("Server is not connected!");
	}

	/// <summary>
	/// zssihxkd and zssihxkx accept the same options type and fail identically, so choosing between
	/// them changes nothing for this adapter.
	/// </summary>
	public IxneVexMail.MailInfo[] zssihxkd(IxneVexMail.GetMailInfosParamType options)
	{
		throw new InvalidOperationException("Server is not connected!");
	}

	public IxneVexMail.MailInfo[] zssihxkx(IxneVexMail.GetMailInfosParamType options)
	{
		throw new InvalidOperationException("Server is not connected!");
	}

	public void zssihxke()
	{
		throw new InvalidOperationException("Server is not connected!");
	}

	/// <summary>
	/// The bool value is ignored; true and false lead to the same exception.
	/// </summary>
	public void zssihxkf(IxneVexMail.MailInfo info, bool value)
	{
		throw new InvalidOperationException("Server is not connected!");
	}

	public void zssihxkg(IxneVexMail.MailInfo info, IxneVexMail.Imap4Folder folder)
	{
		throw new InvalidOperationException("Server is not connected!");
	}

	public void zssihxkh()
	{
		throw new InvalidOperationException("Server is not connected!");
	}

	public void zssihxki()
	{
		throw new InvalidOperationException("Server is not connected!");
	}

	public void zssihxkj(IxneVexMail.Imap4Folder folder, string name)
	{
		throw new InvalidOperationException("Server is not connected!");
	}

	public void zssihxkk()
	{
		throw new InvalidOperationException("Server is not connected!");
	}

	/// <summary>
	/// The query string is neither parsed nor checked, so even an empty or malformed query yields
	/// the connection exception rather than an empty result array.
	/// </summary>
	public IxneVexMail.MailInfo[] zssihxku(string query)
	{
		throw new InvalidOperationException("Server is not connected!");
	}

	public void zssihxkl(IxneVexMail.Imap4Folder folder)
	{
		throw new InvalidOperationException("Server is not connected!");
	}

	public bool zssihxky(int value)
	{
		throw new InvalidOperationException("Server is not connected!");
	}

	public void zssihxks(IxneVexMail.Imap4Folder folder)
	{
		throw new InvalidOperationException("Server is not connected!");
	}

	public void zssihxkq(IxneVexMail.MailInfo info)
	{
		throw new InvalidOperationException("Server is not connected!");
	}

	public void zssihxkt(IxneVexMail.Imap4Folder folder)
	{
		throw new InvalidOperationException("Server is not connected!");
	}

	public void zssihxkm(IxneVexMail.MailInfo info, IxneVexMail.CategoryCollection categories)
	{
		throw new InvalidOperationException("Server is not connected!");
	}

	public void zssihxkn(IxneVexMail.MailInfo info, string value)
	{
		throw new InvalidOperationException("Server is not connected!");
	}
	public string zssihxko(IxneVexMail.MailInfo info)
	{
		throw new InvalidOperationException("Server is not connected!");
	}

	public void zssihxkp(IxneVexMail.MailInfo info)
	{
		throw new InvalidOperationException("Server is not connected!");
	}

	/// <summary>
	/// Async counterpart of zssihxjm, with the same protocol message. Because the method is async,
	/// the exception is stored in the returned Task and surfaces when the caller awaits it.
	/// Task.Delay(0) returns an already completed task, so the await continues straight on to the
	/// throw without yielding.
	/// </summary>
	public async System.Threading.Tasks.Task zssihxkz(IxneVexMail.MailServer server)
	{
		await System.Threading.Tasks.Task.Delay(0);
		throw new InvalidOperationException("Invalid protocol to use!");
	}
	/// <summary>
	/// Each async member from here on follows the same pattern: the completed delay, then the
	/// connection exception captured in a faulted Task. Callers must await or inspect the Task to
	/// observe the failure; discarding the Task hides the exception.
	/// </summary>
	public async System.Threading.Tasks.Task<IxneVexMail.Imap4Folder[]> zssihxla()
	{
		await System.Threading.Tasks.Task.Delay(0);
		throw new InvalidOperationException("Server is not connected!");
	}

	public async System.Threading.Tasks.Task<IxneVexMail.Imap4Folder[]> zssihxlb()
	{
		await System.Threading.Tasks.Task.Delay(0);
		throw new InvalidOperationException("Server is not connected!");
	}

	public async System.Threading.Tasks.Task<IxneVexMail.Imap4Folder> zssihxlc(IxneVexMail.Imap4Folder parent, string name)
	{
		await System.Threading.Tasks.Task.Delay(0);
		throw new InvalidOperationException("Server is not connected!");
	}

	public async System.Threading.Tasks.Task zssihxld(IxneVexMail.Imap4Folder folder)
	{
		await System.Threading.Tasks.Task.Delay(0);
		throw new InvalidOperationException("Server is not connected!");
	}

	public async System.Threading.Tasks.Task<bool> zssihxle(IxneVexMail.Imap4Folder folder)
	{
		await System.Threading.Tasks.Task.Delay(0);
		throw new InvalidOperationException("Server is not connected!");
	}

	/// <summary>
	/// The Task never completes with an array, empty or otherwise. Awaiting it rethrows the
	/// exception, just as the synchronous zssihxkd throws directly.
	/// </summary>
	public async System.Threading.Tasks.Task<IxneVexMail.MailInfo[]> zssihxlf(IxneVexMail.GetMailInfosParamType options)
	{
		await System.Threading.Tasks.Task.Delay(0);
		throw new InvalidOperationException("Server is not connected!");
	}

	public async System.Threading.Tasks.Task<IxneVexMail.Mail> zssihxlg(IxneVexMail.MailInfo info)
	{
		await System.Threading.Tasks.Task.Delay(0);
		throw new InvalidOperationException("Server is not connected!");
	}

	public async System.Threading.Tasks.Task<byte[]> zssihxlh(IxneVexMail.MailInfo info)
	{
		await System.Threading.Tasks.Task.Delay(0);
		throw new InvalidOperationException("Server is not connected!");
	}

	public async System.Threading.Tasks.Task<int> zssihxli()
	{
		await System.Threading.Tasks.Task.Delay(0);
		throw new InvalidOperationException("Server is not connected!");
	}

	public async System.Threading.Tasks.Task zssihxlj(IxneVexMail.MailInfo info)
	{
		await System.Threading.Tasks.Task.Delay(0);
		throw new InvalidOperationException("Server is not connected!");
	}

	public async System.Threading.Tasks.Task zssihxlk(IxneVexMail.MailInfo info)
	{
		await System.Threading.Tasks.Task.Delay(0);
		throw new InvalidOperationException("Server is not connected!");
	}

	public async System.Threading.Tasks.Task zssihxll(IxneVexMail.MailInfo info, bool value)
	{
		await System.Threading.Tasks.Task.Delay(0);
		throw new InvalidOperationException("Server is not connected!");
	}

	/// <summary>
	/// The three zssihxlo overloads mirror the synchronous zssihxjp overloads and, like them,
	/// ignore every argument, including internalDate.
	/// </summary>
	public async System.Threading.Tasks.Task zssihxlo(IxneVexMail.Imap4Folder folder, byte[] content)
	{
		await System.Threading.Tasks.Task.Delay(0);
		throw new InvalidOperationException("Server is not connected!");
	}

	public async System.Threading.Tasks.Task zssihxlo(IxneVexMail.Imap4Folder folder, byte[] content, string flags)
	{
		await System.Threading.Tasks.Task.Delay(0);
		throw new InvalidOperationException("Server is not connected!");
	}

	public async System.Threading.Tasks.Task zssihxlo(IxneVexMail.Imap4Folder folder, byte[] content, string flags, System.DateTime internalDate)
	{
		await System.Threading.Tasks.Task.Delay(0);
		throw new InvalidOperationException("Server is not connected!");
	}

	public async System.Threading.Tasks.Task zssihxlr(IxneVexMail.Imap4Folder folder)
	{
		await System.Threading.Tasks.Task.Delay(0);
		throw new InvalidOperationException("Server is not connected!");
	}

	/// <summary>
	/// zssihxlp and zssihxlq take the same parameters (a MailInfo and a folder) and produce the
	/// same faulted Task, as do their synchronous peers zssihxjr and zssihxkg.
	/// </summary>
	public async System.Threading.Tasks.Task zssihxlp(IxneVexMail.MailInfo info, IxneVexMail.Imap4Folder folder)
	{
		await System.Threading.Tasks.Task.Delay(0);
		throw new InvalidOperationException("Server is not connected!");
	}

	public async System.Threading.Tasks.Task zssihxlq(IxneVexMail.MailInfo info, IxneVexMail.Imap4Folder folder)
	{
		await System.Threading.Tasks.Task.Delay(0);
		throw new InvalidOperationException("Server is not connected!");
	}

	public async System.Threading.Tasks.Task zssihxls()
	{
		await System.Threading.Tasks.Task.Delay(0);
		throw new InvalidOperationException("Server is not connected!");
	}

	public async System.Threading.Tasks.Task zssihxlt()
	{
		await System.Threading.Tasks.Task.Delay(0);
		throw new InvalidOperationException("Server is not connected!");
	}

	public async System.Threading.Tasks.Task zssihxlu(IxneVexMail.Imap4Folder folder, string name)
	{
		await System.Threading.Tasks.Task.Delay(0);
		throw new InvalidOperationException("Server is not connected!");
	}

	public async System.Threading.Tasks.Task zssihxlv()
	{
		await System.Threading.Tasks.Task.Delay(0);
		throw new InvalidOperationException("Server is not connected!");
	}

	public async System.Threading.Tasks.Task zssihxlw()
	{
		await System.Threading.Tasks.Task.Delay(0);
		throw new InvalidOperationException("Server is not connected!");
	}

	public async System.Threading.Tasks.Task zssihxlx()
	{
		await System.Threading.Tasks.Task.Delay(0);
		throw new InvalidOperationException("Server is not connected!");
	}

	public async System.Threading.Tasks.Task<IxneVexMail.CategoryCollection> zssihxly(IxneVexMail.MailInfo info)
	{
		await System.Threading.Tasks.Task.Delay(0);
		throw new InvalidOperationException("Server is not connected!");
	}


	/// <summary>
	/// Async peer of zssihxkm. The categories collection is never enumerated or stored, so its
	/// contents never matter.
	/// </summary>
	public async System.Threading.Tasks.Task zssihxlz(IxneVexMail.MailInfo info, IxneVexMail.CategoryCollection categories)
	{
		await System.Threading.Tasks.Task.Delay(0);
		throw new InvalidOperationException("Server is not connected!");
	}

	public async System.Threading.Tasks.Task zssihxmc(IxneVexMail.MailInfo info)
	{
		await System.Threading.Tasks.Task.Delay(0);
		throw new InvalidOperationException("Server is not connected!");
	}

	public async System.Threading.Tasks.Task zssihxma(IxneVexMail.MailInfo info, string value)
	{
		await System.Threading.Tasks.Task.Delay(0);
		throw new InvalidOperationException("Server is not connected!");
	}
	public async System.Threading.Tasks.Task<string> zssihxmb(IxneVexMail.MailInfo info)
	{
		await System.Threading.Tasks.Task.Delay(0);
		throw new InvalidOperationException("Server is not connected!");
	}

	public async System.Threading.Tasks.Task zssihxmd(IxneVexMail.MailInfo info, string value)
	{
		await System.Threading.Tasks.Task.Delay(0);
		throw new InvalidOperationException("Server is not connected!");
	}

	public async System.Threading.Tasks.Task zssihxme(IxneVexMail.Imap4Folder folder)
	{
		await System.Threading.Tasks.Task.Delay(0);
		throw new InvalidOperationException("Server is not connected!");
	}

	public async System.Threading.Tasks.Task zssihxmf(IxneVexMail.Imap4Folder folder)
	{
		await System.Threading.Tasks.Task.Delay(0);
		throw new InvalidOperationException("Server is not connected!");
	}

	/// <summary>
	/// Async form of zssihxkv. The command is never sent, and awaiting the Task rethrows the
	/// exception instead of yielding a reply string.
	/// </summary>
	public async System.Threading.Tasks.Task<string> zssihxmh(string command)
	{
		await System.Threading.Tasks.Task.Delay(0);
		throw new InvalidOperationException("Server is not connected!");
	}

	public async System.Threading.Tasks.Task<string> zssihxmi(IxneVexMail.Imap4Folder folder)
	{
		await System.Threading.Tasks.Task.Delay(0);
		throw new InvalidOperationException("Server is not connected!");
	}

	public async System.Threading.Tasks.Task<IxneVexMail.MailInfo[]> zssihxmj(IxneVexMail.GetMailInfosParamType options)
	{
		await System.Threading.Tasks.Task.Delay(0);
		throw new InvalidOperationException("Server is not connected!");
	}

	/// <summary>
	/// The last async member: the query is ignored and awaiting yields the connection exception,
	/// matching the synchronous zssihxku.
	/// </summary>
	public async System.Threading.Tasks.Task<IxneVexMail.MailInfo[]> zssihxmg(string query)
	{
		await System.Threading.Tasks.Task.Delay(0);
		throw new InvalidOperationException("Server is not connected!");
	}
}
