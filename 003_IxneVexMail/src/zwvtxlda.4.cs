/*
 * Carries out per-message mail operations over a request and reply channel. The category,
 * follow-up and lookup methods share one sequence: call zsmtwoyv and zsmtwoyw, build a request
 * with zwvtxlde from zeorvqdo and the message, send it through zeorvqdp.zuyfhmnt, then await
 * zuyfhmnw and let zwvtxldf parse the reply. The folder rename method always throws.
 */
using System;
using System.Threading.Tasks;
using IxneVexMail;

internal partial class zwvtxlda : zwvtxldz
{
	public async Task zkjnlexy(MailInfo mailInfo)
	{
		// Task.Delay(0) returns an already completed task, so the method continues at once without
		// yielding.
		await Task.Delay(0);
		zssvwaxc();
		zeorvqdq.zytylduh();
	}

	public async Task zupoorrr(string[] folderList)
	{
		await Task.Delay(0);
		zssvwaxc();
		zeorvqdq.zytylduh();
	}

	public async Task zuzxxqrt(string folderPath, string newfolderPath)
	{
		await Task.Delay(0);
		// The exception is thrown after the await, so it surfaces through the returned task rather
		// than at the call.
		throw new Exception("EWS protocol doesn't support this method!");
	}

	public async Task zngtmxqr(MailInfo mailInfo, CategoryCollection categories)
	{
		zsmtwoyv();
		zsmtwoyw();
		await zeorvqdp.zuyfhmnt(zwvtxlde.zntfuvoj(zeorvqdo, mailInfo, categories));
		// Passing by ref lets the parser replace the caller-visible categories and message locals.
		zwvtxldf.zfgjaett(await zeorvqdp.zuyfhmnw(), ref categories, ref mailInfo);
	}

	public async Task<CategoryCollection> zvprelhc(MailInfo mailInfo)
	{
		zsmtwoyv();
		zsmtwoyw();
		await zeorvqdp.zuyfhmnt(zwvtxlde.zntfuvol(zeorvqdo, mailInfo));
		CategoryCollection result = zwvtxldf.zfgjaetu(await zeorvqdp.zuyfhmnw(), ref mailInfo);
		return result;
	}

	public async Task<string> zxsmqdeb(MailInfo mailInfo)
	{
		zsmtwoyv();
		zsmtwoyw();
		await zeorvqdp.zuyfhmnt(zwvtxlde.zntfuvok(zeorvqdo, mailInfo));
		string result = zwvtxldf.zfgjaetw(await zeorvqdp.zuyfhmnw(), ref mailInfo);
		return result;
	}

	public async Task zurwuhbh(MailInfo mailInfo, string category)
	{
		zsmtwoyv();
		zsmtwoyw();
		await zeorvqdp.zuyfhmnt(zwvtxlde.zntfuvoh(zeorvqdo, mailInfo));
		zwvtxldf.zfgjaets(await zeorvqdp.zuyfhmnw());
	}

	public async Task zurwujfv(MailInfo mailInfo, string followUp)
	{
		zsmtwoyv();
		zsmtwoyw();
		// Raises only the first letter, so "flagged" is sent as "Flagged". Null or empty values
		// pass through unchanged.
		if (!string.IsNullOrEmpty(followUp) && char.IsLower(followUp[0]))
		{
			followUp = char.ToUpper(followUp[0]) + followUp.Substring(1);
		}
		await zeorvqdp.zuyfhmnt(zwvtxlde.zntfuvoi(zeorvqdo, mailInfo, followUp));
		zwvtxldf.zfgjaetv(await zeorvqdp.zuyfhmnw(), ref mailInfo);
		// This runs only after the reply has been parsed, so an exception from zfgjaetv leaves
		// FollowUpFlag as it was.
		mailInfo.FollowUpFlag = followUp;
	}
}
