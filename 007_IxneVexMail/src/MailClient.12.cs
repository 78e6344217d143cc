/*
 * Builds the mailbox listing and changes per-message state on a mail server, choosing the wire
 * format from currentServer.Protocol. For POP3, GetMailInfosAsync clears mailboxItems and runs
 * StartNoop, which reads a LIST reply into new MailInfo entries and then fills in their UIDs from
 * a UIDL reply. IMAP requests are tagged lines sent through LoginAsync, and each reply is read
 * with ExecuteCommandAsync under the same tag. Exchange EWS requests are SOAP envelopes, and
 * WebDAV requests are PROPPATCH bodies. Shared fields such as autoLogin, isClosing and lastCommand
 * carry state between calls.
 */
using System;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Foundation;

namespace IxneVexMail
{
	partial class MailClient
	{
		async System.Threading.Tasks.Task StartNoop()
		{
			// Each command is stored in lastCommand before LoginAsync is awaited, and the same
			// pattern is used for every command in this class.
			lastCommand = "LIST\r\n";

			await LoginAsync(lastCommand);
			String v = await ReadLineAsync("\n");
			
			// Only the first character is checked, so any reply that does not begin with '+' is
			// rejected.
			if(v[0] != '+')
				throw new IxneVexMail.ServerException("0",v);

			// Anything after the first newline belongs to the listing itself and is handed on as
			// strLeave, so it is still parsed.
			int n = v.IndexOf('\n');
			string strLeave = "";
			if(n != -1 && n != v.Length - 1)
				strLeave = v.Substring(n + 1);

			v = await SendCommandAsync(".\r\n", strLeave);
			string [] szTemp = v.Split("\n".ToCharArray());
			// The last split piece is skipped because it is whatever follows the final newline.
			int nCount = szTemp.Length - 1;
			for(int  i = 0; i < nCount; i ++)
			{				
				string szLine = (String) szTemp[i];
				if(szLine.Length == 0)
					continue;

				if(szLine[0] == '.')
					break;

				// Each listing line is a message number, then whitespace, then a value; only the
				// text after the first space or tab is used.
				int nIndex = szLine.IndexOfAny(" \t".ToCharArray());
				if(nIndex == -1)
					throw new IxneVexMail.ServerException("", v);

				string sSize = szLine.Substring(nIndex + 1).Trim(" \t\r\n".ToCharArray());
				int nNewSize;

				try
				{
                    // A non-numeric size is rethrown as a ServerException that carries the whole
                    // reply.
                    nNewSize = int.Parse(sSize);
				}
				catch(Exception)
				{
					throw new IxneVexMail.ServerException("", v);
				}

				IxneVexMail.MailInfo ems = new IxneVexMail.MailInfo();
				ems.Size = nNewSize;
				//save the Index of the email
				ems.Index = i + 1;
				// mailboxItems must start empty, because the UIDL pass below pairs reply line i
				// with mailboxItems[i].
				mailboxItems.Add(ems);
			} 



			lastCommand = "UIDL\r\n";
			await LoginAsync(lastCommand);

			//get response++++++++++++++++++++++++++++++++++++++++++++++

			v = await ReadLineAsync("\n");					
			if(v[0] != '+')
				throw new IxneVexMail.ServerException("0",v);

			n = v.IndexOf('\n');
			strLeave = "";
			if(n != -1 && n != v.Length - 1)
				strLeave = v.Substring(n + 1);

			v = await SendCommandAsync(".\r\n", strLeave);
			szTemp = v.Split("\n".ToCharArray());
			nCount = szTemp.Length - 1;
			int nMailCount = mailboxItems.Count;
			for(int  i = 0; i < nCount; i ++)
			{				
				string szLine = (String) szTemp[i];
				if(szLine.Length == 0)
					continue;

				if(szLine[0] == '.')
					break;

				// A UIDL line whose position has no matching LIST entry makes the two replies
				// inconsistent, so the method throws.
				if(i >= nMailCount)
					throw new IxneVexMail.ServerException("0", v);

				int nIndex = szLine.IndexOfAny(" \t".ToCharArray());
				if(nIndex == -1)
					throw new IxneVexMail.ServerException("", v);

				// For a line such as "2 abc123", szUID becomes "abc123".
				string	szUID = szLine.Substring(nIndex + 1).Trim(" \t\r\n".ToCharArray());
				
				IxneVexMail.MailInfo ems = mailboxItems[i];
				//give the initialized value
				ems.Read = true;
				ems.Deleted = false;
				ems.UIDL = szUID;
            } 
        }
#region Public Functions
	

		/// <summary>
		/// List mails on server
		/// </summary>
		public async System.Threading.Tasks.Task GetMailInfosAsync()
		{ 
			// A parameter change forces the listing to be rebuilt on this call, even if it was
			// loaded before.
			if(getMailInfosParam.ValueChanged)
			{
				autoLogin = false;
				getMailInfosParam.ValueChanged = false;
			}

			// When autoLogin is already true the call does nothing, so repeated calls reuse the
			// current mailboxItems.
			if(!autoLogin)
			{
				mailboxItems.Clear();
				switch(currentServer.Protocol)
				{
					case IxneVexMail.ProtocolType.ExchangeEWS:
						await DisposeCoreAsync();
						break;
					case IxneVexMail.ProtocolType.ExchangeWebDAV:
						await DisconnectAsync();
						break;
					case IxneVexMail.ProtocolType.Pop3:
						await StartNoop();
						break;
					default:
						await StartDisconnect();
						break;
				}

				// autoLogin is set only after the protocol step succeeds, so a call that throws
				// leaves it false and the next call tries again.
				autoLogin = true;
			}
		}

        async System.Threading.Tasks.Task _QuitAsync()
		{
			if(currentServer.Protocol == IxneVexMail.ProtocolType.Pop3)
				throw new IxneVexMail.ServerException("0", "-ERR POP3 protocol doesn't support the operation!");

			// The handler list is read once and used by both the Exchange path and the IMAP path
			// below.
			EventHandler<IxneVexMail.ConnectedEventArgs> eh = EventRegistrationTokenTable<EventHandler<IxneVexMail.ConnectedEventArgs>>.GetOrCreateEventRegistrationTokenTable(ref disconnectingTokens).InvocationList;

			// Exchange protocols send nothing to the server here; they only raise the
			// disconnecting event and return.
			if(currentServer.Protocol == IxneVexMail.ProtocolType.ExchangeWebDAV || currentServer.Protocol == IxneVexMail.ProtocolType.ExchangeEWS)
			{
				if( eh != null)
				{
					IxneVexMail.ConnectedEventArgs args = new IxneVexMail.ConnectedEventArgs();
					args.Status = "Disconnecting ...";
					eh(this, args);
				}
				return;
			}

			// The tag is "A" followed by the counter padded to four digits, so a counter of 7
			// gives "A0007".
			string sTag = "A" + NextCommandTag().ToString("d4");
			lastCommand = string.Format("{0} LOGOUT\r\n", sTag);
			
			await LoginAsync(lastCommand);

			ImapResponse eaResponse = await ExecuteCommandAsync(sTag);
			// Only the first two characters of the response name are compared with "OK", and this
			// comparison is case-sensitive.
			if(string.Compare(eaResponse.Name, 0, "OK", 0, "OK".Length) != 0)
				throw new ServerException("0", eaResponse.Value);

			// The disconnecting event fires only after the server has accepted LOGOUT.
			if( eh != null)
			{
				IxneVexMail.ConnectedEventArgs args2 = new IxneVexMail.ConnectedEventArgs();
				args2.Status = "Disconnecting ...";
				eh(this, args2);
			}
		}


		async System.Threading.Tasks.Task _MarkMailDAVAsync(IxneVexMail.MailInfo emi, bool read)
		{
			// A copy of the server settings supplies the URL and credentials for this request.
			IxneVexMail.MailServer f = this.currentServer.Copy();

			// The Exchange item is identified by the UIDL together with the change key stored on
			// the MailInfo.
			string headItem = string.Format("<t:ItemId Id=\"{0}\" ChangeKey=\"{1}\" />", emi.UIDL, emi.changeKeyValue);
			string propChange = "";
			if(read)
				propChange = "<t:IsRead>true</t:IsRead>";
			else
				propChange = "<t:IsRead>false</t:IsRead>";

			string strBodyUri = BuildServiceUrl(f);

			string strSoap =  "<?xml version=\"1.0\" encoding=\"utf-8\"?>";
			strSoap += "<s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:t=\"http://schemas.microsoft.com/exchange/services/2006/types\">";
			strSoap += "<s:Header><t:RequestServerVersion Version=\"Exchange2007_SP1\"/></s:Header>";
			strSoap += "<s:Body><UpdateItem MessageDisposition=\"SaveOnly\" ConflictResolution=\"AutoResolve\"  xmlns=\"http://schemas.microsoft.com/exchange/services/2006/messages\"> " +
				"<ItemChanges><t:ItemChange>" + headItem + "<t:Updates><t:SetItemField><t:FieldURI FieldURI=\"message:IsRead\"/>" +
				"<t:Message>" + propChange + "</t:Message></t:SetItemField></t:Updates></t:ItemChange></ItemChanges></UpdateItem></s:Body></s:Envelope>";

			byte[] reqHeader = System.Text.Encoding.UTF8.GetBytes(strSoap);

			// The UTF-8 SOAP body is posted with the server's user and password, and the reply
			// text is parsed as XML.
			string strReturn = await this.AuthenticateAsync(strBodyUri, f.User, f.Password, reqHeader);
			Windows.Data.Xml.Dom.XmlDocument xmlResponse = new Windows.Data.Xml.Dom.XmlDocument();
			xmlResponse.LoadXml(strReturn);

			Windows.Foundation.Collections.PropertySet xmlns = new Windows.Foundation.Collections.PropertySet();
			xmlns.Add("s", "http://schemas.xmlsoap.org/soap/envelope/");
			xmlns.Add("t", "http://schemas.microsoft.com/exchange/services/2006/types");
			xmlns.Add("m", "http://schemas.microsoft.com/exchange/services/2006/messages");

			Windows.Data.Xml.Dom.IXmlNode nodeRoot = xmlResponse.DocumentElement;
			Windows.Data.Xml.Dom.IXmlNode xmlnodeResult = nodeRoot.SelectSingleNodeNS(BuildSoapResponsePath("UpdateItem", "m:ResponseCode"), xmlns);
			
			string result = "NoError";

			// When no ResponseCode node is found, the update counts as successful.
			if(xmlnodeResult != null)
				result = xmlnodeResult.InnerText.Trim("\r\n \t".ToCharArray());

			// The first seven characters are compared with "NoError", ignoring case. Any other
			// code is thrown, together with MessageText or "Server Error".
			if(string.Compare(result, 0, "NoError", 0, "NoError".Length, StringComparison.OrdinalIgnoreCase) != 0)
			{
				xmlnodeResult = nodeRoot.SelectSingleNodeNS(BuildSoapResponsePath("UpdateItem","m:MessageText"), xmlns);
				string resultText = "Server Error";
				if(xmlnodeResult != null)
					resultText = xmlnodeResult.InnerText;
								
				throw new ServerException(result, resultText);
			}
		}

		async System.Threading.Tasks.Task _MarkMailWebDAVAsync(IxneVexMail.MailInfo emi, bool read)
		{
			string propChange = "<m:read>0</m:read>";
			if(read)
				propChange = "<m:read>1</m:read>";

			string propPatch = "<?xml version=\"1.0\"?><d:propertyupdate xmlns:d=\"DAV:\" xmlns:m=\"urn:schemas:httpmail:\" ><d:set><d:prop>" + propChange + "</d:prop></d:set></d:propertyupdate>";

			await this.SendLineAsync(propPatch);

			byte[] reqBody = System.Text.Encoding.UTF8.GetBytes(propPatch);

			// The PROPPATCH request targets the URL held in emi.UIDL, with the read flag set to 1
			// or 0.
			await this.SendSoapAsync(emi.UIDL, "PROPPATCH", "text/xml", this.currentServer.User, this.currentServer.Password, reqBody, null);
		}

		IAsyncAction UndeleteMailAsync(IxneVexMail.MailInfo emi)
		{
			// The cancellation token supplied by AsyncInfo.Run is not used.
			return AsyncInfo.Run(token => this.StartUndeleteCore(emi));
		}

		async System.Threading.Tasks.Task StartUndeleteCore(IxneVexMail.MailInfo emi)
		{
			if(this.currentServer.Protocol == IxneVexMail.ProtocolType.Pop3)
				throw new ServerException("0", "-ERR POP3 protocol doesn't support the operation!");

			if (this.currentServer.Protocol == IxneVexMail.ProtocolType.ExchangeEWS || 
				this.currentServer.Protocol == IxneVexMail.ProtocolType.ExchangeWebDAV)
			{
				throw new ServerException("0", "-ERR Exchange EWS/WebDAV protocol doesn't support the operation!");
			}

			// A message that is not marked deleted is left unchanged, and nothing is sent to the
			// server.
			if(emi.Deleted == true)
			{

				ImapResponse eaResponse;
				string tag = "A" + this.NextCommandTag().ToString("d4");
				// The default folder is selected only when neither autoLogin nor isClosing is set.
				if(!(this.autoLogin || this.isClosing))
				{
					string folderName = this.defaultFolder;
					if (this.isCancelled)
					{
						// When isCancelled is set, backslashes are doubled, so the folder name A\B
						// is sent as "A\\B".
						this.lastCommand = string.Format("{0} SELECT \"{1}\"\r\n", tag, folderName.Replace("\\", "\\\\"));
					}
					else
					{
						this.lastCommand = string.Format("{0} SELECT \"{1}\"\r\n", tag, folderName);
					}

					await this.LoginAsync(lastCommand);

					ImapResponse eaResponse2 = await this.ExecuteCommandAsync(tag);
					if(string.Compare(eaResponse2.Name, 0, "OK", 0, "OK".Length, StringComparison.OrdinalIgnoreCase) != 0)
						throw new ServerException("0", eaResponse2.Value);

					// isClosing is set once SELECT succeeds, so later undeletes skip the SELECT.
					this.isClosing = true;

				}

				tag = "A" + this.NextCommandTag().ToString("d4");

				// The store is silent, so the server removes the \Deleted flag without sending
				// back the new flag list.
				this.lastCommand = string.Format("{0} UID STORE {1} -FLAGS.SILENT (\\Deleted)\r\n", tag, emi.UIDL);

				await this.LoginAsync(lastCommand);

				eaResponse = await this.ExecuteCommandAsync(tag);
				if(string.Compare(eaResponse.Name, 0, "OK", 0, "OK".Length, StringComparison.OrdinalIgnoreCase) != 0)
					throw new ServerException("0", eaResponse.Value);

				// Local flags are changed only after the server replies OK, so a failed store
				// leaves the MailInfo as it was.
				emi.imap4Flags = RemoveListItem(emi.imap4Flags, @"\Deleted",null,null);
				emi.Deleted = false;	 			
			}
		}

		IAsyncAction MarkMailAsync(MailInfo emi, bool read)
		{
			// MarkAsReadCoreAsync is wrapped as a Windows Runtime action, and the cancellation
			// token is not passed to it.
			return AsyncInfo.Run(token => this.MarkAsReadCoreAsync(emi, read));
		}
#endregion

	}
}
