/*
 * Connects and logs in to a mail server, with one path for each protocol. For EWS and WebDAV it
 * fetches the folder list through uz or ux. WebDAV retries once after calling vu when the server
 * answers HTTP 440. For other protocols it opens a connection with sq and may switch it to TLS,
 * either at once or after the plain-text steps rz and sc. It then authenticates with rv and,
 * unless the protocol is POP3, calls rs. The config is kept in qb and each command is written to
 * qc before sg sends it; ty and rw use tags built from ru for tagged commands.
 */
using Windows.Foundation.Metadata;
using Windows.Storage.Streams;
using Windows.Networking.Sockets;
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Net;
using System.Runtime.InteropServices.WindowsRuntime;

namespace IxneVexMail
{
	internal sealed partial class MailClient2 : global::IxneVexMail.IMailClient
	{
		public async Task wr(global::IxneVexMail.EwsConnectionSettings config)
		{
			// Connection flags are cleared before any protocol work, so a failure part way through
			// leaves pk false.
			this.qi = false;
			this.qb = config.Copy();
			this.po = false;
			this.pp = false;
			this.pk = false;
			this.rc = null;
			if (config.Protocol == global::IxneVexMail.ServerProtocol2.ExchangeEWS)
			{
				// qf stays false while the folder fetch runs and becomes true only after uz
				// returns; if uz throws, qf and pk remain false.
				this.qf = false;
				this.qh = await this.uz(config, "", null, FetchMode.Folders);
				this.qf = true;
				this.pk = true;
			}
			else if (config.Protocol == global::IxneVexMail.ServerProtocol2.ExchangeWebDAV)
			{
				// flag records an HTTP 440 answer so the vu call and the second fetch run after
				// the catch block has ended.
				bool flag = false;
				try
				{
					this.qf = false;
					this.qh = await this.ux(config, "", null, FetchMode.Folders);
					this.qf = true;
					this.pk = true;
				}
				catch (WebException ex)
				{
					// Only an HTTP response with status 440 leads to a retry; a missing response
					// or any other status rethrows the original exception.
					HttpWebResponse httpWebResponse = (HttpWebResponse)ex.Response;
					if (httpWebResponse == null)
					{
						throw ex;
					}
					if ((int)httpWebResponse.StatusCode != 440)
					{
						throw ex;
					}
					flag = true;
				}
				if (flag)
				{
					await this.vu(config);
					this.qf = false;
					this.qh = await this.ux(config, "", null, FetchMode.Folders);
					this.qf = true;
					this.pk = true;
				}
			}
			else
			{
				await this.sq(config);
				if (config.SSLConnection)
				{
					// flag2 true means TLS starts straight after the socket opens; false means rz
					// and sc run in plain text first. For example, ConnectAuto with POP3 on port
					// 110 or IMAP on port 143 picks the later upgrade, while ConnectAuto on port
					// 993 upgrades at once.
					bool flag2 = true;
					if (config.SSLType == global::IxneVexMail.SslConnectionType.ConnectTLS)
					{
						flag2 = false;
					}
					else if (config.SSLType == global::IxneVexMail.SslConnectionType.ConnectAuto && ((config.Protocol == global::IxneVexMail.ServerProtocol2.Pop3 && config.Port == 110) || (config.Protocol == global::IxneVexMail.ServerProtocol2.Imap4 && config.Port == 143)))
					{
						flag2 = false;
					}
					// The handler is read into a local first, so it cannot become null between the
					// check and the call.
					EventHandler<global::IxneVexMail.SendStatus> invocationList = this.pc;
					if (invocationList != null)
					{
						invocationList(this, new global::IxneVexMail.SendStatus
						{
							Status = "Securing"
						});
					}
					if (flag2)
					{
						CancellationTokenSource cts = new CancellationTokenSource();
						try
						{
							// ph is taken as seconds; ph = 30 gives a 30000 ms limit on the TLS
							// upgrade.
							cts.CancelAfter(this.ph * 1000);
							if (this.rd == CancellationToken.None)
							{
								await this.pu.UpgradeToSslAsync(SocketProtectionLevel.Ssl, new Windows.Networking.HostName(this.qb.Server)).AsTask(cts.Token);
							}
							else
							{
								// The linked token lets either the caller's token rd or the
								// timeout stop the upgrade.
								CancellationTokenSource linkedCts = CancellationTokenSource.CreateLinkedTokenSource(this.rd, cts.Token);
								await this.pu.UpgradeToSslAsync(SocketProtectionLevel.Ssl, new Windows.Networking.HostName(this.qb.Server)).AsTask(linkedCts.Token);
							}
						}
						catch (TaskCanceledException)
						{
							// If the timeout source fired, the error is reported as a connection
							// timeout; otherwise rd caused the cancellation.
							if (cts.IsCancellationRequested)
							{
								throw new Exception("A connection attempt failed because the connected party did not properly respond after a period of time, or established connection failed because connected host has failed to respond. (Exception from HRESULT: 0x8007274c)");
							}
							throw new Exception("Operation was cancelled!");
						}
						await this.rz(null, "", null);
						cts = null;
					}
					else
					{
						// Here rz and sc run on the unencrypted connection, and the TLS upgrade
						// follows them.
						await this.rz(null, "", null);
						await this.sc(null, null, null, "");
						CancellationTokenSource cts = new CancellationTokenSource();
						try
						{
							cts.CancelAfter(this.ph * 1000);
							if (this.rd == CancellationToken.None)
							{
								await this.pu.UpgradeToSslAsync(SocketProtectionLevel.Ssl, new Windows.Networking.HostName(this.qb.Server)).AsTask(cts.Token);
							}
							else
							{
								CancellationTokenSource linkedCts = CancellationTokenSource.CreateLinkedTokenSource(this.rd, cts.Token);
								await this.pu.UpgradeToSslAsync(SocketProtectionLevel.Ssl, new Windows.Networking.HostName(this.qb.Server)).AsTask(linkedCts.Token);
							}
						}
						catch (TaskCanceledException)
						{
							if (cts.IsCancellationRequested)
							{
								throw new Exception("A connection attempt failed because the connected party did not properly respond after a period of time, or established connection failed because connected host has failed to respond. (Exception from HRESULT: 0x8007274c)");
							}
							throw new Exception("Operation was cancelled!");
						}
						cts = null;
					}
				}
				else
				{
					await this.rz(null, "", null);
				}
				await this.rv(config, null);
				EventHandler<global::IxneVexMail.SendStatus> invocationList2 = this.pd;
				if (invocationList2 != null)
				{
					invocationList2(this, new global::IxneVexMail.SendStatus
					{
						Status = "Authorized"
					});
				}
				// POP3 connections skip rs.
				if (this.qb.Protocol != global::IxneVexMail.ServerProtocol2.Pop3)
				{
					await this.rs(null, null, null, null);
				}
			}
		}

		public async Task ty()
		{
			this.py = false;
			global::IxneVexMail.MailClient2.CommandResponse response = null;
			// The tag is "A" followed by ru's value in four digits, so 7 gives "A0007". sf uses it
			// to find the tagged reply.
			string text = "A" + this.ru().ToString("d4");
			// An IMAP LIST with empty reference and mailbox names asks the server only for its
			// hierarchy delimiter.
			this.qc = string.Format("{0} LIST \"\" \"\"\r\n", new object[]
			{
				text
			});
			await this.sg(this.qc);
			response = await this.sf(text);
			// Only the first two characters of the status are compared, ignoring case, so "ok"
			// also passes.
			if (string.Compare(response.wi, 0, "OK", 0, "OK".Length, StringComparison.OrdinalIgnoreCase) != 0)
			{
				throw new EwsServiceException("0", response.wj);
			}
			global::IxneVexMail.ResponseContext context = (global::IxneVexMail.ResponseContext)response.wj;
			string text2 = "";
			this.rt(context, ref text2);
			string[] array = MailClient2.sa(text2);
			if (array.Length < 4)
			{
				throw new EwsServiceException("0", response.wj);
			}
			// The fourth token is taken as the delimiter after quotes, spaces and tabs are
			// trimmed; an empty result is an error.
			string text3 = array[3];
			text3 = text3.Trim("\" \t".ToCharArray());
			if (text3.Length == 0)
			{
				throw new EwsServiceException("0", response.wj);
			}
			this.px = text3[0];
			// Two leading backslashes are the quoted form of a backslash delimiter, and this case
			// is recorded in py.
			if (text3.Length > 1 && text3[0] == '\\' && text3[1] == '\\')
			{
				this.py = true;
			}
		}

		public async Task wt(global::IxneVexMail.EwsConnectionSettings config)
		{
			// CRAM-MD5 goes to rx; every other auth type uses the plain login in rw.
			if (config.AuthType == global::IxneVexMail.ServerAuthType2.AuthCRAM5)
			{
				await this.rx(config, null, null);
			}
			else
			{
				await this.rw(config, null, false);
			}
		}

		public async Task rw(global::IxneVexMail.EwsConnectionSettings config, IRandomAccessStream stream, bool option)
		{
			global::IxneVexMail.MailClient2.CommandResponse response = null;
			if (config.Protocol == global::IxneVexMail.ServerProtocol2.Pop3)
			{
				this.qc = string.Format("USER {0}\r\n", new object[]
				{
					MailClient2.StripLineBreaks(config.User)
				});
				await this.sg(this.qc);
				response = await this.sf("");
				// POP3 replies start with '+' on success, so only the first character is checked,
				// after both USER and PASS.
				if (response.wi[0] != '+')
				{
					throw new EwsServiceException("0", response.wj);
				}
				this.qc = string.Format("PASS {0}\r\n", new object[]
				{
					MailClient2.StripLineBreaks(config.Password)
				});
				await this.sg(this.qc);
				response = await this.sf("");
				if (response.wi[0] != '+')
				{
					throw new EwsServiceException("0", response.wj);
				}
			}
			else
			{
				string text = "A" + this.ru().ToString("d4");
				this.qc = string.Format("{0} LOGIN {1} {2}\r\n", new object[]
				{
					text,
					MailClient2.StripLineBreaks(config.User),
					MailClient2.StripLineBreaks(config.Password)
				});
				await this.sg(this.qc);
				response = await this.sf(text);
				if (string.Compare(response.wi, 0, "OK", 0, "OK".Length, StringComparison.OrdinalIgnoreCase) != 0)
				{
					throw new EwsServiceException("0", response.wj);
				}
			}
		}

		private static string StripLineBreaks(string value)
		{
			// CR and LF are removed so that a user name or password cannot end the command line
			// early; null passes through unchanged.
			return value == null ? null : value.Replace("\r", "").Replace("\n", "");
		}
	}
}
