/*
 * Sends requests over zeorvqdp for MailInfo and Imap4Folder callers. Each method except zmlaztrt
 * calls zsmtwoyv and then zsmtwoyw, sends a request built from zeorvqdo, awaits the reply from
 * zuyfhmnw and passes that reply to a parser. The local Deleted and Read flags change only after
 * the reply has been parsed.
 */
using System;
using System.Threading.Tasks;
using IxneVexMail;

internal partial class zwvtxlda : zwvtxldz
{
	public async Task<byte[]> zcqcqrzu(MailInfo info)
	{
		zsmtwoyv();
		zsmtwoyw();
		await zeorvqdp.zuyfhmnt(zwvtxlde.zntfuvoo(zeorvqdo, info));
		return zwvtxldf.zfgjaeue(await zeorvqdp.zuyfhmnw());
	}

	public async Task<int> ztyrgjmi()
	{
		zsmtwoyv();
		zsmtwoyw();
		await zeorvqdp.zuyfhmnt(zwvtxldb.zutckhay(zeorvqdo, zeorvqds));
		return zwvtxldc.zvtbrxxo(await zeorvqdp.zuyfhmnw());
	}

	public async Task zpvzfjuk(MailInfo info)
	{
		// An item already marked deleted returns without sending any request.
		if (info.Deleted)
		{
			return;
		}
		zsmtwoyv();
		zsmtwoyw();
		await zeorvqdp.zuyfhmnt(zwvtxlde.zntfuvom(zeorvqdo, info));
		zwvtxldf.zfgjaety(await zeorvqdp.zuyfhmnw());
		info.Deleted = true;
	}

	public async Task zllqbado(MailInfo info, bool bRead)
	{
		// No request is sent when the read state already matches bRead.
		if (info.Read == bRead)
		{
			return;
		}
		zsmtwoyv();
		zsmtwoyw();
		await zeorvqdp.zuyfhmnt(zwvtxlde.zntfuvos(zeorvqdo, info, bRead));
		zwvtxldf.zfgjaetz(await zeorvqdp.zuyfhmnw());
		info.Read = bRead;
	}

	public async Task zaimgdwa(Imap4Folder folder, byte[] fMsgFlags)
	{
		zsmtwoyv();
		zsmtwoyw();
		await zeorvqdp.zuyfhmnv(zwvtxlde.zntfuvoq(zeorvqdo, folder, fMsgFlags, false));
		zwvtxldf.zfgjaeub(await zeorvqdp.zuyfhmnw());
	}

	public async Task zbdgiofr(Imap4Folder folder, string sFlag, byte[] fMsgFlags)
	{
		zsmtwoyv();
		zsmtwoyw();
		// ToLower makes the match case-insensitive, so "\Seen \Flagged" gives true, and a null
		// sFlag gives false.
		bool bComplete = sFlag != null && sFlag.ToLower().IndexOf("\\seen") != -1;
		await zeorvqdp.zuyfhmnv(zwvtxlde.zntfuvoq(zeorvqdo, folder, fMsgFlags, bComplete));
		zwvtxldf.zfgjaeub(await zeorvqdp.zuyfhmnw());
	}

	public async Task zmlaztrt(Imap4Folder folder, byte[] fMsgFlags)
	{
		// This method always fails, and the awaited zero delay makes the exception surface through
		// the returned task rather than at the call.
		await Task.Delay(0);
		throw new Exception("EWS protocol doesn't support this method!");
	}
}
