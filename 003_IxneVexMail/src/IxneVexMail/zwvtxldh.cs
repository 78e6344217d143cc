/*
 * Sends commands to a connected mail server and reads the replies, collecting message summaries
 * into a list that several calls share. Each working operation first checks the connected flag
 * zwmordyl, then sends a command under a tag from zwvtxld.zcwknegy. A reply is accepted if its
 * upper-cased text contains an expected piece, or if it equals an expected string exactly.
 * zssvwazi and zlyptgzw read reply lines in chunks, parse each chunk into MailInfo objects, append
 * them to zumohprk and add to the running total zxmlpnzk, stopping once zwmordyt.zslacwlz is
 * reached. Eleven of the operations throw NotSupportedException instead.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Security.Authentication;
using System.Net.Sockets;
using System.Net.Mail;

using System.Runtime.CompilerServices;

namespace IxneVexMail
{
	internal partial class zwvtxldh : zwvtxldz
	{
		/// <summary>
		/// Awaits zqmwjcio, calls zssvwazr for each folder in zxmlpnzu except the one named
		/// Folder.zhmcdzzj, then reads summaries and raises OnFetchMailInfos if any are held.
		/// </summary>
		public async Task zssvwazi()
		{
			try
			{
				// Both tests read the same flag, so the call throws before any traffic whenever
				// zwmordyl is false.
				if (this.zwmordyl != true)
					if (!this.zwmordyl) throw new Exception("You should connect to server first");
				string tag;
				await this.zqmwjcio();

				foreach (Imap4Folder fd in this.zxmlpnzu)
				{
					// The comparison ignores case, so a folder whose name differs from
					// Folder.zhmcdzzj only in letter case is also skipped.
					if (string.Compare(fd.FullName, Folder.zhmcdzzj, true) == 0) continue;
					await zssvwazr(fd);
				}

				// The loop has an empty body: it keeps drawing new tags while zdlfzycw returns
				// true, and ends holding the first tag for which it returns false.
				for(tag = zwvtxld.zcwknegy(); this.zdlfzycw(tag);tag=zwvtxld.zcwknegy())
				{
					;
				}

				string resp;
				resp = this.zutuogyo(tag);
				// Lines are read only when zutuogyo gives null for the tag; any other result skips
				// the reading and the event.
				if (resp == null)
				{
					string response;
					StringBuilder respBuilder = new StringBuilder();

					// Lines are joined with CRLF restored; an empty line closes a chunk, and a
					// null line ends the reading early.
					while (this.zyjrowko)
					{
						response = this.zbegmvqp();
						if (response == null)
							break;

						respBuilder.Append(response);
						respBuilder.Append("\r\n");

						if (response == "")
						{
							string fetchchunk;
							fetchchunk = respBuilder.ToString();

							// The parse limit is zslacwlz once the total has reached it, otherwise
							// zslacwlc; for example, with zslacwlc 10, zslacwlz 50 and a total of
							// 20, each chunk yields at most 10 summaries.
							int maxInfosToReceive = this.zwmordyt.zslacwlc;

							if (this.zxmlpnzk >= this.zwmordyt.zslacwlz)
							{
								maxInfosToReceive = this.zwmordyt.zslacwlz;
							}
							else
							{
								maxInfosToReceive = this.zwmordyt.zslacwlc;
							}

							MailInfo[] infos = MailInfo.zbhwigse(fetchchunk, this.zfaicqdd(Folder.zhmcdzzj), maxInfosToReceive);
							foreach (MailInfo info in infos)
								this.zumohprk.Add(info);

							// The total grows by the number actually parsed, and the builder is
							// replaced so the next chunk starts empty.
							this.zxmlpnzk += infos.Length;
							respBuilder = new StringBuilder();

							if (this.zxmlpnzk >= this.zwmordyt.zslacwlz)
								break;
						}
					}

					if (this.zumohprk.Count > 0)
					{
						if (this.OnFetchMailInfos != null)
						{
							// Only the newest summary is passed, together with the list size and a
							// start position of total minus size plus one; with 5 items held and a
							// total of 12 the position is 8.
							GetMailInfosEventArgs oPop3EventArgs = new GetMailInfosEventArgs(
								new MailInfo[] { (MailInfo)this.zumohprk[this.zumohprk.Count - 1] },
								this.zumohprk.Count, this.zxmlpnzk - this.zumohprk.Count + 1);
							this.OnFetchMailInfos(this, oPop3EventArgs);
						}
					}
				}
			}
			catch 
			{
				// A bare throw rethrows with the original stack trace.
				throw;
			}
		}

		public async Task zssvwazf()
		{
			throw new NotSupportedException();
		}

		/// <summary>
		/// Runs two separate branch chains, so one call can send up to two commands for
		/// info.zshwietf. In each chain only the first value accepted by zwvtxld.zshhhkrl is acted
		/// on, and then only when its setting passes ziafdpel (the first branch of the second chain
		/// has no such check) and the matching flag on info is false.
		/// </summary>
		public async Task zssvwazo(MailInfo info)
		{
            if (this.zwmordyl != true)
                if (!this.zwmordyl) throw new Exception("You should connect to server first");

            if (zwvtxld.zshhhkrl(zwmordyf.zaydqzrk(5063)))
            {
                if (zwvtxld.ziafdpel(this.zwmordye))
                {
                    if (!info.zslqhbrp)
                    {
                        string resp;
                        resp = await this.zlqhbrqs(zwvtxld.zcwknegy(), this.zxaaoifu(this.zakdbqey(1055), info.zshwietf, zwmordyk.zavynidk(6840)));
                        // The reply is upper-cased before the search, so the expected text only
                        // matches if it is itself upper case.
                        if (resp.ToUpper().IndexOf(zwmordyk.zavynidk(361)) < 0)
                            throw new Exception(zwmordyj.zhnnkytq(4214));
                    }
                }
            }
            else if (zwvtxld.zshhhkrl(zwmordyf.zapdqedz(5083)))
            {
                if (zwvtxld.ziafdpel(this.zlvhukuw))
                {
                    if (!info.zepmznzd)
                    {
                        string resp;
                        resp = await this.zlqhbrqs(zwvtxld.zcwknegy(), this.zxbkqeel(this.zmpkgsiq(3), info.zshwietf, zwmordyq.zkkuqenk(2967)));
                        if (resp.ToUpper().IndexOf(zwmordyp.zpfroakl(5233)) < 0)
                            throw new Exception(zwmordys.zusvpncj(886));
                    }
                }
            }
            else if (zwvtxld.zshhhkrl(zwmordyf.zaydqzrs(4226)))
            {
                if (zwvtxld.ziafdpel(this.zjdtizmr))
                {
                    if (!info.zdhduhjq)
                    {
                        string resp;
                        resp = await this.zlqhbrqs(zwvtxld.zcwknegy(), this.zxaaoifx(this.zakdbqey(1050), info.zshwietf, zwmordyu.zhladhcp(6253)));
                        if (resp.ToUpper().IndexOf(zwmordyf.zgnpnteq(2976)) < 0)
                            throw new Exception(zwmordyt.zvhjkvek(5512));
                    }
                }
            }
            else if (zwvtxld.zshhhkrl(zwmordyh.zrdwwsnf(3241)))
            {
                if (zwvtxld.ziafdpel(this.zhyntynz))
                {
                    if (!info.zesriwda)
                    {
                        string resp;
                        resp = await this.zlqhbrqs(zwvtxld.zcwknegy(), this.zxbkqeew(this.zmpkgsiq(5), info.zshwietf, zwmordyj.zhnnkytq(6893)));
                        // This branch compares the whole reply exactly and with case, unlike the
                        // substring checks in the other branches.
                        if (string.Compare(resp, zwvtxlb.zilmsbon(zwmordyf.zgirmyek(4240))) != 0)
                            throw new Exception(zwmordyk.zavynidk(2585));
                    }
                }
            }

            // This chain is checked whatever the first chain did.
            if (zwvtxld.zshhhkrl(zwmordyy.zocoyqba(1490)))
            {
                if (!info.zcarjbln)
                {
                    string resp = await this.zlqhbrqs(zwvtxld.zcwknegy(), this.zxaaoifx(this.zakdbqey(1071), info.zshwietf, zwmordys.zusvpncj(6414)));
                    if (resp.ToUpper().IndexOf(zwmordyv.zdjovqfq(5803)) < 0)
                        throw new Exception(zwmordys.zusvpncj(3937));
                }
            }
			else if (zwvtxld.zshhhkrl(zwmordyx.zyluzpip(3058)))
            {
                if (zwvtxld.ziafdpel(this.zzjeqywo))
                {
                    if (!info.zdeuwyqg)
                    {
                        string resp;
                        resp = await this.zlqhbrqs(zwvtxld.zcwknegy(), this.zxaaoifx(this.zakdbqey(1047), info.zshwietf, zwmordyz.zsfuehda(4941)));
                        if (resp.ToUpper().IndexOf(zwmordyo.zgdhcfmi(5378)) < 0)
                            throw new Exception(zwmordys.zusvpncj(2542));
                    }
                }
            }
        }
			
		public async Task zssvwazd(Imap4Folder folder)
		{
			if (this.zwmordyl != true)
                if (!this.zwmordyl) throw new Exception(zwmordyf.zgirmyek(5783));
			string resp;
			// Uses zlqhbrps rather than zlqhbrqs, and the reply check is an upper-cased substring
			// search.
			resp = await zlqhbrps(zwvtxld.zcwknegy(), this.zfhdoiyh(folder));

			if (resp.ToUpper().IndexOf(zwmordyz.zsfuehda(5001)) < 0)
                throw new Exception(zwmordyr.zzlbisoh(6508));
        }

		public async Task<MailInfo[]> zssvwayr(GetMailInfosParamType paramType)
		{
			// Differs from zssvwazv only in passing false for loadAllHeaders.
			return await this.zlyptgzw(paramType, false);
		}

		public async Task<MailInfo[]> zssvwazv(GetMailInfosParamType paramType)
		{
			return await this.zlyptgzw(paramType, true);
		}

		/// <summary>
		/// Builds the request from paramType through zylympph and zsupqnoe, then sends one of two
		/// command forms depending on loadAllHeaders. It reads chunks the same way as zssvwazi and
		/// returns every entry in zumohprk, including entries added by earlier calls.
		/// </summary>
		private async Task<MailInfo[]> zlyptgzw(GetMailInfosParamType paramType, bool loadAllHeaders)
		{
			try
			{
				if (this.zwmordyl != true)
					if (!this.zwmordyl) throw new Exception(zwmordyf.zgirmyek(5783));
				// With no folders known, yuyvdfik must return a folder or the call fails; the
				// returned folder is not used further here.
				if (this.zxmlpnzu.Count == 0)
				{
					Imap4Folder folder = this.yuyvdfik(zwvtxld.zcwknegy(), zwmordyh.zrdwwsnf(5239));
					if (folder == null)
                        throw new Exception(zwmordyl.zedlizyv(6294));
				}

				MailInfo[] infos = null;
				string resp, tag;
				string shelper;
				shelper = this.zsupqnoe(" ", "(", this.zylympph(paramType), ")");
				tag = zwvtxld.zcwknegy();
				if (!loadAllHeaders)
				{
                    resp = await this.zdzwksej(tag, this.zkvdhisd(zwmordyp.zpfroakl(2005), shelper));
					if (resp.ToUpper().IndexOf(zwmordys.zusvpncj(1571)) < 0)
                        throw new Exception(zwmordyv.zdjovqfq(2564));
				}
				else
				{
                    resp = await this.zdzwksej(tag, this.zurspldo(this.zaqdrpns(6), shelper, zwmordys.zusvpncj(3427)));
					if (resp.ToUpper().IndexOf(zwmordyh.zrdwwsnf(5702)) < 0)
                        throw new Exception(zwmordyw.zpvmjxai(4817));
				}

				// This advances past tags for which zdlfzycw returns true, the same as in
				// zssvwazi, so the reading below keys on a fresh tag.
				for (tag = zwvtxld.zcwknegy(); this.zdlfzycw(tag); tag = zwvtxld.zcwknegy())
				{
					;
				}

				resp = this.zutuogyo(tag);
				if (resp == null)
				{
					string response;
					StringBuilder respBuilder = new StringBuilder();
					while (this.zyjrowko)
					{
						response = this.zbegmvqp();
						if (response == null)
							break;
						respBuilder.Append(response);
						respBuilder.Append("\r\n");
						if (response == "")
						{
							string fetchchunk;
							fetchchunk = respBuilder.ToString();


							int maxInfosToReceive = this.zwmordyt.zslacwlc;

							if (this.zxmlpnzk >= this.zwmordyt.zslacwlz)
							{
								maxInfosToReceive = this.zwmordyt.zslacwlz;
							}
							else
							{
								maxInfosToReceive = this.zwmordyt.zslacwlc;
							}
							infos = MailInfo.zbhwigse(fetchchunk, this.zfaicqdd(Folder.zhmcdzzj), maxInfosToReceive);
							foreach (MailInfo info in infos)
							{
								this.zumohprk.Add(info);
							}
							this.zxmlpnzk += infos.Length;
							respBuilder = new StringBuilder();

							if (this.zxmlpnzk >= this.zwmordyt.zslacwlz)
								break;
						}
					}

					// Both branches return the whole shared list, so a reply that zutuogyo answers
					// directly still returns the summaries collected so far.
					return (MailInfo[])this.zumohprk.ToArray(typeof (MailInfo));
				}
				else
				{
					return (MailInfo[])this.zumohprk.ToArray(typeof (MailInfo));
				}
			}
			catch 
			{
				throw;
			}
		}

		public async Task<Imap4Folder[]> zssvwayn()
		{
			throw new NotSupportedException();
		}

		/// <summary>
		/// Sends a request for info.zshwietf and extracts the first bracketed group after a marker.
		/// The reply is scanned from the first '(' after that marker until the parentheses balance,
		/// and the group is passed to yyrdfpii.
		/// </summary>
		public async Task<CategoryCollection> zssvwazk(MailInfo info)
		{
			if (this.zwmordyl != true)
                if (!this.zwmordyl) throw new Exception(zwmordyi.zpzyqkmm(2453));
            string response;
			response = await this.zlqhbrqs(zwvtxld.zcwknegy(), this.zpklgmkg(info.zshwietf, zwmordyj.zhnnkytq(3055)));

			// A null reply is checked before ToUpper, which would otherwise throw
			// NullReferenceException.
			if (response == null)
                throw new Exception(zwmordyw.zpvmjxai(3909));

			if (response.ToUpper().IndexOf(zwmordyu.zhladhcp(4118)) < 0)
                throw new Exception(zwmordyk.zavynidk(121));

			int start = response.ToUpper().IndexOf(zwmordyt.zvhjkvek(3523));
			start = response.IndexOf("(", start);

			int nFind = 0;
			int i;
			// Depth rises on '(' and falls on ')'; for "(a (b) c) x" it goes 1, 2, 1, 0 and stops
			// at the ')' after c, keeping "(a (b) c)".
			for (i = start; i < response.Length; i++)
			{
				if (response[i] == '(') nFind++;
				if (response[i] == ')') nFind--;

				if (nFind == 0)
				{
					break;
				}
			}

			// If the reply ends with parentheses still open, the depth is never zero and the call
			// fails.
			if (nFind != 0) throw new Exception(zwmordys.zusvpncj(3888));
			response = response.Substring(start, i - start + 1);

			return this.yyrdfpii(response);
		}

		/// <summary>
		/// Sends the categories as turned into text by zmightkr and requires a reply exactly equal
		/// to the expected string; any other reply, including null, throws.
		/// </summary>
		public async Task zssvwazl(MailInfo info, CategoryCollection categories)
		{
			if (this.zwmordyl != true)
                if (!this.zwmordyl) throw new Exception(zwmordyw.zpvmjxai(6868));
            string response;
			response = await this.zlqhbrqs(zwvtxld.zcwknegy(), this.zpklgmiv(info.zshwietf, zwmordyl.zedlizyv(6993), this.zmightkr(categories)));
			if (response == null)
                throw new Exception(zwmordyt.zvhjkvek(3905));
			if (string.Compare(response, zwmordyh.zrdwwsnf(4190)) != 0)
                throw new Exception(zwmordyg.zaiygtor(5118));
		}

		/// <summary>
		/// Accepts info and mailbox but does nothing with them; every call throws
		/// NotSupportedException.
		/// </summary>
		public async Task zssvwazm(MailInfo info, string mailbox)
		{
			throw new NotSupportedException();
		}		

		public async Task<string> zssvwazn(MailInfo info)
		{
			throw new NotSupportedException();
		}

		public async Task zssvwayw(MailInfo info)
		{
			throw new NotSupportedException();
        }

		public async Task zssvwazp(MailInfo info, string mailbox)
		{
			throw new NotSupportedException();
		}

		public async Task zssvwazq(Imap4Folder folder)
		{
			throw new NotSupportedException();
        }

		/// <summary>
		/// Throws NotSupportedException for any folder; zssvwazi calls it once per folder it does
		/// not skip.
		/// </summary>
		public async Task zssvwazr(Imap4Folder folder)
		{
			throw new NotSupportedException();
        }

		/// <summary>
		/// Every query is rejected with NotSupportedException.
		/// </summary>
		public async Task<MailInfo[]> zssvwazs(string query)
		{
			throw new NotSupportedException();
		}

		public async Task<string> zssvwazt(string value)
		{
			throw new NotSupportedException();
		}

		public async Task<string> zssvwazu(Imap4Folder folder)
		{
			throw new NotSupportedException();
		}
	}
}
