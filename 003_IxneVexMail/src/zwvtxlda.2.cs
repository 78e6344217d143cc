/*
 * Async mail-client operations, each written as a small async state machine that keeps its
 * arguments and progress across awaits. Every public or private wrapper copies its inputs into a
 * fresh state-machine struct, sets the state to -1, starts it, and returns the builder's task. One
 * machine sets up a session: it stores the server, awaits the folder list from zsmtwozc, and
 * caches that list in zeorvqdr. The other machine hands out that cached list once and clears it,
 * and fetches a fresh list on later calls. Both machines use the same state codes: -1 while
 * running, 0 while suspended at the await, and -2 once done.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using IxneVexMail;

internal partial class zwvtxlda : zwvtxldz
{
	/// <summary>
	/// Every wrapper below follows this pattern: it fills the struct, sets the state to -1, and
	/// calls Start, which runs MoveNext at once on the caller's thread until the first incomplete
	/// await. The returned task completes when MoveNext calls SetResult or SetException.
	/// </summary>
	[AsyncStateMachine(typeof(zwvtxlda.zxboiyul))]
	public Task zssvwazm(MailInfo mailInfo, string value)
	{
		zwvtxlda.zxboiyul stateMachine = default(zwvtxlda.zxboiyul);
		stateMachine.zhjjtwxj = AsyncTaskMethodBuilder.Create();
		stateMachine.zhjjtwxk = this;
		stateMachine.zhjjtwxl = value;
		stateMachine.zhjjtwxm = mailInfo;
		stateMachine.zhjjtwxi = -1;
		stateMachine.zhjjtwxj.Start<zwvtxlda.zxboiyul>(ref stateMachine);
		return stateMachine.zhjjtwxj.Task;
	}

	[AsyncStateMachine(typeof(zwvtxlda.zxboiyum))]
	public Task<string> zssvwazn(MailInfo mailInfo)
	{
		zwvtxlda.zxboiyum stateMachine = default(zwvtxlda.zxboiyum);
		stateMachine.zvonblds = AsyncTaskMethodBuilder<string>.Create();
		stateMachine.zvonbldt = this;
		stateMachine.zvonbldu = mailInfo;
		stateMachine.zvonbldr = -1;
		stateMachine.zvonblds.Start<zwvtxlda.zxboiyum>(ref stateMachine);
		return stateMachine.zvonblds.Task;
	}

	[AsyncStateMachine(typeof(zwvtxlda.zxboiyun))]
	public Task zssvwazo(MailInfo mailInfo)
	{
		zwvtxlda.zxboiyun stateMachine = default(zwvtxlda.zxboiyun);
		stateMachine.znwtadar = AsyncTaskMethodBuilder.Create();
		stateMachine.znwtadas = this;
		stateMachine.znwtadat = mailInfo;
		stateMachine.znwtadaq = -1;
		stateMachine.znwtadar.Start<zwvtxlda.zxboiyun>(ref stateMachine);
		return stateMachine.znwtadar.Task;
	}

	[AsyncStateMachine(typeof(zwvtxlda.zxboiyuo))]
	public Task zssvwazp(MailInfo mailInfo, string value)
	{
		zwvtxlda.zxboiyuo stateMachine = default(zwvtxlda.zxboiyuo);
		stateMachine.zlnkasxe = AsyncTaskMethodBuilder.Create();
		stateMachine.zlnkasxd = -1;
		stateMachine.zlnkasxe.Start<zwvtxlda.zxboiyuo>(ref stateMachine);
		return stateMachine.zlnkasxe.Task;
	}

	[AsyncStateMachine(typeof(zwvtxlda.zxboiyup))]
	public Task<CategoryCollection> zssvwazk(MailInfo mailInfo)
	{
		zwvtxlda.zxboiyup stateMachine = default(zwvtxlda.zxboiyup);
		stateMachine.zjcvunmo = AsyncTaskMethodBuilder<CategoryCollection>.Create();
		stateMachine.zjcvunmp = this;
		stateMachine.zjcvunmq = mailInfo;
		stateMachine.zjcvunmn = -1;
		stateMachine.zjcvunmo.Start<zwvtxlda.zxboiyup>(ref stateMachine);
		return stateMachine.zjcvunmo.Task;
	}

	[AsyncStateMachine(typeof(zwvtxlda.zxboiyuq))]
	public Task zssvwazl(MailInfo mailInfo, CategoryCollection categories)
	{
		zwvtxlda.zxboiyuq stateMachine = default(zwvtxlda.zxboiyuq);
		stateMachine.zxrxdvdl = AsyncTaskMethodBuilder.Create();
		stateMachine.zxrxdvdm = this;
		stateMachine.zxrxdvdn = mailInfo;
		stateMachine.zxrxdvdo = categories;
		stateMachine.zxrxdvdk = -1;
		stateMachine.zxrxdvdl.Start<zwvtxlda.zxboiyuq>(ref stateMachine);
		return stateMachine.zxrxdvdl.Task;
	}

	[AsyncStateMachine(typeof(zwvtxlda.zxboiyur))]
	public Task zssvwazq(Imap4Folder folder)
	{
		zwvtxlda.zxboiyur stateMachine = default(zwvtxlda.zxboiyur);
		stateMachine.zdbyrjpn = AsyncTaskMethodBuilder.Create();
		stateMachine.zdbyrjpm = -1;
		stateMachine.zdbyrjpn.Start<zwvtxlda.zxboiyur>(ref stateMachine);
		return stateMachine.zdbyrjpn.Task;
	}

	[AsyncStateMachine(typeof(zwvtxlda.zxboiyus))]
	public Task zssvwazr(Imap4Folder folder)
	{
		zwvtxlda.zxboiyus stateMachine = default(zwvtxlda.zxboiyus);
		stateMachine.zvtdsljg = AsyncTaskMethodBuilder.Create();
		stateMachine.zvtdsljf = -1;
		stateMachine.zvtdsljg.Start<zwvtxlda.zxboiyus>(ref stateMachine);
		return stateMachine.zvtdsljg.Task;
	}

	[AsyncStateMachine(typeof(zwvtxlda.zxboiyut))]
	public Task<MailInfo[]> zssvwazs(string value)
	{
		zwvtxlda.zxboiyut stateMachine = default(zwvtxlda.zxboiyut);
		stateMachine.ziedexxu = AsyncTaskMethodBuilder<MailInfo[]>.Create();
		stateMachine.ziedexxt = -1;
		stateMachine.ziedexxu.Start<zwvtxlda.zxboiyut>(ref stateMachine);
		return stateMachine.ziedexxu.Task;
	}

	[AsyncStateMachine(typeof(zwvtxlda.zxboiyuu))]
	public Task<string> zssvwazt(string value)
	{
		zwvtxlda.zxboiyuu stateMachine = default(zwvtxlda.zxboiyuu);
		stateMachine.zgkxiinf = AsyncTaskMethodBuilder<string>.Create();
		stateMachine.zgkxiine = -1;
		stateMachine.zgkxiinf.Start<zwvtxlda.zxboiyuu>(ref stateMachine);
		return stateMachine.zgkxiinf.Task;
	}

	[AsyncStateMachine(typeof(zwvtxlda.zxboiyuv))]
	public Task<string> zssvwazu(Imap4Folder folder)
	{
		zwvtxlda.zxboiyuv stateMachine = default(zwvtxlda.zxboiyuv);
		stateMachine.zrfuiafu = AsyncTaskMethodBuilder<string>.Create();
		stateMachine.zrfuiaft = -1;
		stateMachine.zrfuiafu.Start<zwvtxlda.zxboiyuv>(ref stateMachine);
		return stateMachine.zrfuiafu.Task;
	}

	[AsyncStateMachine(typeof(zwvtxlda.zxboiyuw))]
	public Task<MailInfo[]> zssvwazv(GetMailInfosParamType parameters)
	{
		zwvtxlda.zxboiyuw stateMachine = default(zwvtxlda.zxboiyuw);
		stateMachine.zixbujsh = AsyncTaskMethodBuilder<MailInfo[]>.Create();
		stateMachine.zixbujsi = this;
		stateMachine.zixbujsj = parameters;
		stateMachine.zixbujsg = -1;
		stateMachine.zixbujsh.Start<zwvtxlda.zxboiyuw>(ref stateMachine);
		return stateMachine.zixbujsh.Task;
	}

	/// <summary>
	/// Private helper that resolves a List of Imap4Folder from a single string argument. Its state
	/// machine receives both this instance and the value.
	/// </summary>
	[AsyncStateMachine(typeof(zwvtxlda.zxboiyux))]
	private Task<List<Imap4Folder>> zsmtwozb(string value)
	{
		zwvtxlda.zxboiyux stateMachine = default(zwvtxlda.zxboiyux);
		stateMachine.zmokwlps = AsyncTaskMethodBuilder<List<Imap4Folder>>.Create();
		stateMachine.zmokwlpt = this;
		stateMachine.zmokwlpu = value;
		stateMachine.zmokwlpr = -1;
		stateMachine.zmokwlps.Start<zwvtxlda.zxboiyux>(ref stateMachine);
		return stateMachine.zmokwlps.Task;
	}

	/// <summary>
	/// Private helper that produces the folder array. Both state machines in this file await it.
	/// </summary>
	[AsyncStateMachine(typeof(zwvtxlda.zxboiyuy))]
	private Task<Imap4Folder[]> zsmtwozc()
	{
		zwvtxlda.zxboiyuy stateMachine = default(zwvtxlda.zxboiyuy);
		stateMachine.zikrodul = AsyncTaskMethodBuilder<Imap4Folder[]>.Create();
		stateMachine.zikrodum = this;
		stateMachine.zikroduk = -1;
		stateMachine.zikrodul.Start<zwvtxlda.zxboiyuy>(ref stateMachine);
		return stateMachine.zikrodul.Task;
	}

	/// <summary>
	/// Session-setup machine. It runs a fixed sequence of client calls, awaits the folder list,
	/// then stores the result on the client.
	/// </summary>
	[StructLayout(LayoutKind.Auto)]
	private struct zxboiytm : IAsyncStateMachine
	{
		/// <summary>
		/// State code: -1 means running or not yet started, 0 means suspended waiting for the
		/// folder list, and -2 means finished, whether by success or failure.
		/// </summary>
		public int ztivlbeb;

		public AsyncTaskMethodBuilder ztivlbec;

		public zwvtxlda ztivlbed;

		public MailServer ztivlbee;

		/// <summary>
		/// Holds the pending awaiter across a suspension so that the resumed MoveNext can read the
		/// result from it.
		/// </summary>
		private TaskAwaiter<Imap4Folder[]> awaiter;

		void IAsyncStateMachine.MoveNext()
		{
			int state = ztivlbeb;
			zwvtxlda client = ztivlbed;
			try
			{
				TaskAwaiter<Imap4Folder[]> folderAwaiter;
				// Any state other than 0 is the first entry, so the setup steps run. State 0 means
				// the machine is resuming after the folder fetch.
				if (state != 0)
				{
					// These steps run in order before the fetch. zeorvqdp is built from zeorvqdq
					// and the server before zeorvqdo records the server, and only then is the
					// folder list requested.
					client.zssvwaxc();
					client.zeorvqdp = new zwvtxldy(client.zeorvqdq, ztivlbee);
					client.zeorvqdo = ztivlbee;
					folderAwaiter = client.zsmtwozc().GetAwaiter();
					// If the fetch has already finished, the machine skips suspending and goes
					// straight to GetResult.
					if (!folderAwaiter.IsCompleted)
					{
						state = 0;
						ztivlbeb = 0;
						awaiter = folderAwaiter;
						ztivlbec.AwaitUnsafeOnCompleted<TaskAwaiter<Imap4Folder[]>, zwvtxlda.zxboiytm>(ref folderAwaiter, ref this);
						return;
					}
				}
				else
				{
					// On resume the machine takes back the saved awaiter and clears the field,
					// then returns the state to -1 before reading the result.
					folderAwaiter = awaiter;
					awaiter = default(TaskAwaiter<Imap4Folder[]>);
					state = -1;
					ztivlbeb = -1;
				}
				Imap4Folder[] folders = folderAwaiter.GetResult();
				// The list is cached for zxboiytn, which returns it once without fetching again.
				// The flag is set only after the fetch has succeeded.
				client.zeorvqdr = folders;
				client.zxbqnety = true;
				client.zeorvqdq.zytyldue();
				client.zeorvqdq.zytylduf();
			}
			catch (Exception exception)
			{
				// Any exception, including one thrown by the fetch through GetResult, ends the
				// machine in state -2 and faults the returned task. In that case the cache and the
				// flag stay unset.
				ztivlbeb = -2;
				ztivlbec.SetException(exception);
				return;
			}
			ztivlbeb = -2;
			ztivlbec.SetResult();
		}

		[DebuggerHidden]
		void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
		{
			ztivlbec.SetStateMachine(stateMachine);
		}
	}

	/// <summary>
	/// Folder-list machine: it returns the list cached by session setup if there is one, and
	/// otherwise fetches a new list.
	/// </summary>
	[StructLayout(LayoutKind.Auto)]
	private struct zxboiytn : IAsyncStateMachine
	{
		public int zyaeituk;

		public AsyncTaskMethodBuilder<Imap4Folder[]> zyaeitul;

		public zwvtxlda zyaeitum;

		private TaskAwaiter<Imap4Folder[]> awaiter;

		void IAsyncStateMachine.MoveNext()
		{
			Imap4Folder[] result;
			int state = zyaeituk;
			zwvtxlda client = zyaeitum;
			try
			{
				TaskAwaiter<Imap4Folder[]> folderAwaiter;
				if (state != 0)
				{
					// A non-null cache is returned without any await. Clearing it first means only
					// the first call after setup gets the cached array, and later calls fetch
					// again. For example, after setup stores five folders, the first call returns
					// those five and the second call goes through zsmtwoyv and zsmtwozc.
					if (client.zeorvqdr != null)
					{
						Imap4Folder[] cached = client.zeorvqdr;
						client.zeorvqdr = null;
						result = cached;
						goto Done;
					}
					// This step runs only on the fetch path, never when the cache is served.
					client.zsmtwoyv();
					folderAwaiter = client.zsmtwozc().GetAwaiter();
					if (!folderAwaiter.IsCompleted)
					{
						state = 0;
						zyaeituk = 0;
						awaiter = folderAwaiter;
						zyaeitul.AwaitUnsafeOnCompleted<TaskAwaiter<Imap4Folder[]>, zwvtxlda.zxboiytn>(ref folderAwaiter, ref this);
						return;
					}
				}
				else
				{
					folderAwaiter = awaiter;
					awaiter = default(TaskAwaiter<Imap4Folder[]>);
					state = -1;
					zyaeituk = -1;
				}
				// This point is reached either straight through or after a resume from state 0.
				// GetResult throws again any exception from the fetch, and the catch below handles
				// it.
				result = folderAwaiter.GetResult();
			}
			catch (Exception exception)
			{
				zyaeituk = -2;
				zyaeitul.SetException(exception);
				return;
			}
			// Both the cached path and the fetched path meet here, mark the machine finished, and
			// complete the task with the array.
			Done:
			zyaeituk = -2;
			zyaeitul.SetResult(result);
		}

		[DebuggerHidden]
		void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
		{
			zyaeitul.SetStateMachine(stateMachine);
		}
	}
}
