/*
 * Answers mail-client calls over a POP3 connection held in zvgvqdnf, while operations POP3 lacks
 * (folders, flags, categories, moves, searches) throw at once without touching the connection.
 * Each method that sends a command first calls zgxduyjo, then stores the CRLF-terminated text in
 * zvgvqdng, passes it to zvgvqdnf.zaqhpiod and reads the reply with zaqhpiof(true). Listing sends
 * LIST and then UIDL, pairing their lines by position, and zssihxkx builds on that list to fill
 * each message's Envelope.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Text;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using IxneVexMail;

internal partial class zwjmhpyq  : zwjmhpxt
    {
        /// <summary>
        /// Builds the message list in two passes: LIST supplies number and size, then UIDL supplies
        /// the unique id for the entries already collected.
        /// </summary>
        public IxneVexMail.MailInfo[] zssihxkd(IxneVexMail.GetMailInfosParamType kghdebi)
            
        {
			bool bb = default;
			List<MailInfo> list = default;

			zgxduyjo();
			list = new List<MailInfo>();
			zvgvqdng = "LIST\r\n";
			zvgvqdnf.zaqhpiod(zvgvqdng);
			zvgvqdnf.zaqhpiof(true);
			bb = false;
			while (!bb)
			{
				// Lines arrive in batches from zaqhpion(8192), so the outer loop keeps reading
				// until the dot terminator appears in some batch.
				zwjmhpwc[] array = zvgvqdnf.zaqhpion(8192);
				for (int i = 0; i < array.Length; i++)
				{
					zwjmhpwc response = array[i];
					zvgvqdnd.zqajbycp(response.zbfehenk);
					// A line starting with '.' ends the multi-line reply, and nothing after it in
					// this batch is read.
					if (response[0] == '.')
					{
						bb = true;
						break;
					}
					// 32 is the space separating message number from size; a line without one
					// makes the whole listing fail with an exception.
					int n = response.zlxbovis(32);
					if (n == -1)
					{
						throw new MailServerException("-ERR", response.ToString());
					}
					MailInfo mailInfo = new MailInfo();
					// For a LIST line "3 1200", n is 1, so Size becomes 1200 and Index becomes 3.
					mailInfo.Size = int.Parse(response.zlxbovjd(n + 1).ToString().Trim());
					// Index is the message number before the first space, as the server gave it.
					mailInfo.Index = int.Parse(response.ToString().Substring(0, n).Trim());
					list.Add(mailInfo);
				}
			}

			// With no messages, UIDL is skipped and an empty array is returned.
			if (list.Count <= 0)
			{
				return list.ToArray();
			}
			zvgvqdng = "UIDL\r\n";
			zvgvqdnf.zaqhpiod(zvgvqdng);
			zvgvqdnf.zaqhpiof(true);
			int x = 0;
			bb = false;
			while (!bb)
			{
				zwjmhpwc[] array2 = zvgvqdnf.zaqhpion(8192);
				for (int j = 0; j < array2.Length; j++)
				{
					zwjmhpwc uidlResponse = array2[j];
					zvgvqdnd.zqajbycp(uidlResponse.zbfehenk);
					if (uidlResponse[0] == '.')
					{
						bb = true;
						break;
					}
					// UIDL lines are matched to LIST entries by order, not by message number, so
					// reading stops once every entry has an id.
					if (x == list.Count)
					{
						bb = true;
						break;
					}
					int n2 = uidlResponse.zlxbovis(32);
					if (n2 == -1)
					{
						throw new MailServerException("-ERR", uidlResponse.ToString());
					}
					// For a UIDL line "3 ab12", the text after the first space, "ab12", goes to
					// the entry at position x.
					list[x].UIDL = uidlResponse.zlxbovjd(n2 + 1).ToString().Trim();
					x++;
				}
			}

			return list.ToArray();
		}
	
		//not work
		public void zssihxke()
		{
			throw new MailServerException("-ERR", "-ERR POP3 protocol doesn't support the operation!");
		}

		//not work
		public void zssihxkf(IxneVexMail.MailInfo kghdebi, bool kghdebj)
		{
			throw new MailServerException("-ERR", "-ERR POP3 protocol doesn't support the operation!");
		}

		//not work
		public void zssihxkg(IxneVexMail.MailInfo kghdebi, IxneVexMail.Imap4Folder kghdebj)
		{
			throw new MailServerException("-ERR", "-ERR POP3 protocol doesn't support the operation!");
		}

		/// <summary>
		/// Sends NOOP, which asks nothing of the mailbox and only gets a reply from the server.
		/// </summary>
		public void zssihxkh()
		{
			zgxduyjo();

			zvgvqdng = "NOOP\r\n";
			zvgvqdnf.zaqhpiod(zvgvqdng);
			zvgvqdnf.zaqhpiof(true);
		}
		

		/// <summary>
		/// QUIT is sent and its reply read before zqajbycu and zssihxjq run, so the server sees the
		/// goodbye while the connection still exists.
		/// </summary>
		public void zssihxki()
		{
			zgxduyjo();

			zvgvqdng = "QUIT\r\n";
			zvgvqdnf.zaqhpiod(zvgvqdng);
			zvgvqdnf.zaqhpiof(true);
			zvgvqdnd.zqajbycu();
			zssihxjq();
		}
		

		//not work
		public void zssihxkj(IxneVexMail.Imap4Folder kghdebi, string kghdebj)
		{
			throw new MailServerException("-ERR", "-ERR POP3 protocol doesn't support the operation!");
		}

		/// <summary>
		/// RSET asks the server to undo deletion marks made in this session.
		/// </summary>
		public void zssihxkk()
		{
			zgxduyjo();
			zvgvqdng = string.Format("RSET\r\n");
			zvgvqdnf.zaqhpiod(zvgvqdng);
			zvgvqdnf.zaqhpiof(true);
		}
		//not work
		public void zssihxkl(IxneVexMail.Imap4Folder kghdebi)
		{
			throw new MailServerException("-ERR", "-ERR POP3 protocol doesn't support the operation!");
		}

		//not work
		public void zssihxkm(IxneVexMail.MailInfo kghdebi, IxneVexMail.CategoryCollection kghdebj)
		{
			throw new MailServerException("-ERR", "-ERR POP3 protocol doesn't support the operation!");
		}

		//not work
		public void zssihxkn(IxneVexMail.MailInfo kghdebi, string kghdebj)
		{
			throw new System.Exception("POP3 protocol doesn't support this method!");
		}

		//not work
		public string zssihxko(IxneVexMail.MailInfo kghdebi)
		{
			throw new System.Exception("POP3 protocol doesn't support this method!");
		}

		//not work
		public void zssihxkp(IxneVexMail.MailInfo kghdebi)
		{
			throw new MailServerException("-ERR", "-ERR POP3 protocol doesn't support the operation!");
		}

		public void zssihxkq(IxneVexMail.MailInfo kghdebi)
		{
			throw new MailServerException("-ERR", "-ERR POP3 protocol doesn't support this method!");
		}

		/// <summary>
		/// Throws SocketException with NotConnected when zvgvqdnf is null, which stops each command
		/// before anything is sent.
		/// </summary>
		private void zgxduyjo()
		{
			if (zvgvqdnf == null)
				throw new SocketException((int)SocketError.NotConnected);
		}

		//not work
		public void zssihxkr(IxneVexMail.MailInfo kghdebi, string kghdebj)
		{
			throw new MailServerException("-ERR", "-ERR POP3 protocol doesn't support the operation!");
		}

		//not work
		public void zssihxks(IxneVexMail.Imap4Folder kghdebi)
		{
			throw new MailServerException("-ERR", "-ERR POP3 protocol doesn't support the operation!");
		}

		//not work
		public void zssihxkt(IxneVexMail.Imap4Folder kghdebi)
		{
			throw new MailServerException("-ERR", "-ERR POP3 protocol doesn't support the operation!");
		}

		//not work
		public IxneVexMail.MailInfo[] zssihxku(string kghdebi)
		{
			throw new MailServerException("-ERR", "-ERR POP3 protocol doesn't support the operation!");
		}

		/// <summary>
		/// Sends caller text as a raw command after trimming it and appending CRLF, and returns
		/// whatever string zaqhpiof(true) gives back.
		/// </summary>
		public string zssihxkv(string kghdebi)
		{
			zgxduyjo();
			zvgvqdng = string.Format("{0}\r\n", kghdebi.Trim());
			zvgvqdnf.zaqhpiod(zvgvqdng);

			return zvgvqdnf.zaqhpiof(true);
		}

		//not work
		public string zssihxkw(IxneVexMail.Imap4Folder kghdebi)
		{
			throw new MailServerException("-ERR", "-ERR POP3 protocol doesn't support the operation!");
		}

		/// <summary>
		/// Costs one extra round trip per message on top of LIST and UIDL, because zssihxkc is
		/// called for each entry in turn.
		/// </summary>
		public MailInfo[] zssihxkx(IxneVexMail.GetMailInfosParamType kghdebi)
		{
			IxneVexMail.MailInfo[] mailInfos = zssihxkd(kghdebi);

			foreach (IxneVexMail.MailInfo mailInfo in mailInfos)
			{
				byte[] data = zssihxkc(mailInfo);
				// The bytes are decoded as UTF-8 regardless of the charset the message declares.
				mailInfo.Envelope = System.Text.Encoding.UTF8.GetString(data, 0, data.Length);
			}
			return mailInfos;
		}

		//POP3 not work
		public bool zgxduyjp(int kghdebi)
		{
			throw new MailServerException("-ERR", "-ERR POP3 protocol doesn't support the operation!");
		}

		//not work
		public void zgxduyjq()
		{
			throw new MailServerException("-ERR", "-ERR POP3 protocol doesn't support the operation!");
		}

		//not work
		public bool zgxduyjr()
		{
			throw new MailServerException("-ERR", "-ERR POP3 protocol doesn't support the operation!");
		}

		//not work		
		public bool zssihxky(int kghdebi)
		{
			throw new MailServerException("-ERR", "-ERR POP3 protocol doesn't support the operation!");
		}
	}
