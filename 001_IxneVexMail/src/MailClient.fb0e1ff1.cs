/*
 * Runs mail-server operations chosen by the account's protocol. LoginAsync calls one of four
 * connect routines, LogoutAsync sends an IMAP LOGOUT or only raises an event for Exchange, and the
 * private helpers build EWS SOAP, WebDAV PROPPATCH or IMAP STORE requests. isDisposed gates
 * LoginAsync from running twice, and isFetching records that a folder SELECT has already
 * succeeded. Each IMAP command gets a fresh tag from NextCommandTag and is stored in lastCommand
 * before sending. ConnectAsync3 then reads the tagged reply, whose Response must start with OK.
 */
using System;
using System.Text;
using System.Threading.Tasks;
using Windows.Data.Xml.Dom;
using Windows.Foundation.Collections;

namespace IxneVexMail
{
	internal sealed partial class MailClient2 : IMailClient
	{
		public async Task LoginAsync()
		{
			// A change to fetchOptions clears isDisposed so the connect steps below run again.
			// ValueChanged is reset so each change forces only one rerun.
			if (this.fetchOptions.ValueChanged)
			{
				this.isDisposed = false;
				this.fetchOptions.ValueChanged = false;
			}
			bool extInit = this.isDisposed;
			if (!extInit)
			{
				this.mailAddresses.Clear();
				ServerProtocol2 protocol = this.connectionSettings.Protocol;
				ServerProtocol2 mailProtocol = protocol;
				// EWS calls LogoutAsync2, WebDAV calls DisconnectAsync, POP3 calls
				// RetryConnectAsync, and any other protocol calls DisposeInternalAsync.
				if (mailProtocol != ServerProtocol2.ExchangeEWS)
				{
					if (mailProtocol != ServerProtocol2.ExchangeWebDAV)
					{
						if (mailProtocol == ServerProtocol2.Pop3)
						{
							await this.RetryConnectAsync();
						}
						else
						{
							await this.DisposeInternalAsync();
						}
					}
					else
					{
						await this.DisconnectAsync();
					}
				}
				else
				{
					await this.LogoutAsync2();
				}
				// This is set only after the awaited routine returns. If that routine throws, the
				// flag stays false and a later call retries.
				this.isDisposed = true;
			}
		}

		public async Task LogoutAsync()
		{
			bool flag = this.connectionSettings.Protocol == ServerProtocol2.Pop3;
			if (flag)
			{
				// POP3 is rejected before anything is sent or any event is raised.
				throw new MailException("0", "-ERR POP3 protocol doesn't support the operation!");
			}
			EventHandler<ConnectionEventArgs> processStatusChange = this.disconnectingTokens;
			// For both Exchange protocols nothing is sent to the server; only the disconnecting
			// event is raised.
			bool flag2 = this.connectionSettings.Protocol == ServerProtocol2.ExchangeWebDAV || this.connectionSettings.Protocol == ServerProtocol2.ExchangeEWS;
			if (flag2)
			{
				bool flag3 = processStatusChange != null;
				if (flag3)
				{
					ConnectionEventArgs mailClientSpecialEvent = new ConnectionEventArgs();
					mailClientSpecialEvent.Status = "Disconnecting ...";
					processStatusChange(this, mailClientSpecialEvent);
				}
			}
			else
			{
				// The tag is "A" plus the counter padded to four digits, so 7 becomes "A0007".
				string tag = string.Format("A{0}", this.NextCommandTag().ToString("d4"));
				this.lastCommand = tag + " LOGOUT\r\n";
				await this.SendTextAsync(this.lastCommand);
				CommandResponse responseInfo = await this.ConnectAsync3(tag);
				// This is a case-sensitive check of the first two characters, unlike
				// UndeleteInternalAsync, which ignores case. The event below is raised only after
				// an OK reply.
				bool flag3 = string.Compare(responseInfo.Response, 0, "OK", 0, "OK".Length) != 0;
				if (flag3)
				{
					throw new MailException("0", responseInfo.ResponseText);
				}
				bool flag4 = processStatusChange != null;
				if (flag4)
				{
					ConnectionEventArgs mailClientSpecialEvent = new ConnectionEventArgs();
					mailClientSpecialEvent.Status = "Disconnecting ...";
					processStatusChange(this, mailClientSpecialEvent);
				}
			}
		}

		private async Task MarkAsReadEwsAsync(MailInfo info, bool Read)
		{
			AccountSettings s = this.connectionSettings.Copy();
			string mailItemId = string.Format("<t:ItemId Id=\"{0}\" ChangeKey=\"{1}\" />", info.UIDL, info.ChangeKey);
			string read = Read ? "<t:IsRead>true</t:IsRead>" : "<t:IsRead>false</t:IsRead>";
			string uri = MailClient2.BuildServerUrl(s);
			string action = "";
			// action starts empty and is passed by ref to BuildImpersonationHeader, so whatever it
			// holds afterwards is what SendEwsRequestAsync receives.
			string xml = "<?xml version=\"1.0\" encoding=\"utf-8\"?><s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:t=\"http://schemas.microsoft.com/exchange/services/2006/types\">" + this.BuildImpersonationHeader(s, ref action) + "<s:Body><UpdateItem MessageDisposition=\"SaveOnly\" ConflictResolution=\"AutoResolve\"  xmlns=\"http://schemas.microsoft.com/exchange/services/2006/messages\"> <ItemChanges><t:ItemChange>" + mailItemId + "<t:Updates><t:SetItemField><t:FieldURI FieldURI=\"message:IsRead\"/><t:Message>" + read + "</t:Message></t:SetItemField></t:Updates></t:ItemChange></ItemChanges></UpdateItem></s:Body></s:Envelope>";
			byte[] bytes = Encoding.UTF8.GetBytes(xml);
			string respText = await this.SendEwsRequestAsync(uri, s.User, s.Password, s.AuthType, bytes, action);
			XmlDocument respDoc = new XmlDocument();
			respDoc.LoadXml(respText);
			// These prefixes must match those used in the paths from BuildResponsePath for
			// SelectSingleNodeNS to find the nodes.
			PropertySet nsmngr = new PropertySet();
			nsmngr.Add("s", "http://schemas.xmlsoap.org/soap/envelope/");
			nsmngr.Add("t", "http://schemas.microsoft.com/exchange/services/2006/types");
			nsmngr.Add("m", "http://schemas.microsoft.com/exchange/services/2006/messages");
			IXmlNode respRootNode = respDoc.DocumentElement;
			IXmlNode respResponseCodeNode = respRootNode.SelectSingleNodeNS(MailClient2.BuildResponsePath("UpdateItem", "m:ResponseCode"), nsmngr);
			// If the reply has no ResponseCode node, it counts as success.
			string responseCode = "NoError";
			if (respResponseCodeNode != null)
			{
				responseCode = respResponseCodeNode.InnerText.Trim("\r\n \t".ToCharArray());
			}
			// The comparison ignores case and checks only a "NoError" prefix. Any other code
			// throws with the server's MessageText, or "Server Error" if none is given.
			bool flag4 = string.Compare(responseCode, 0, "NoError", 0, "NoError".Length, StringComparison.OrdinalIgnoreCase) != 0;
			if (flag4)
			{
				IXmlNode respMessageTextNode = respRootNode.SelectSingleNodeNS(MailClient2.BuildResponsePath("UpdateItem", "m:MessageText"), nsmngr);
				string messageText = "Server Error";
				if (respMessageTextNode != null)
				{
					messageText = respMessageTextNode.InnerText;
				}
				throw new MailException(responseCode, messageText);
			}
		}

		private async Task MarkAsReadWebDavAsync(MailInfo info, bool Read)
		{
			string read = Read ? "<m:read>1</m:read>" : "<m:read>0</m:read>";
			string xml = "<?xml version=\"1.0\"?><d:propertyupdate xmlns:d=\"DAV:\" xmlns:m=\"urn:schemas:httpmail:\" ><d:set><d:prop>" + read + "</d:prop></d:set></d:propertyupdate>";
			// The same XML body goes first to SetCurrentFolderAsync and then, as UTF-8 bytes, in a
			// PROPPATCH request addressed by info.UIDL.
			await this.SetCurrentFolderAsync(xml);
			byte[] bytes = Encoding.UTF8.GetBytes(xml);
			await this.SendWebDavRequestAsync(info.UIDL, "PROPPATCH", "text/xml", this.connectionSettings.User, this.connectionSettings.Password, bytes, null);
		}

		private async Task UndeleteInternalAsync(MailInfo info)
		{
			bool deleted = this.connectionSettings.Protocol == ServerProtocol2.Pop3;
			if (deleted)
			{
				throw new MailException("0", "-ERR POP3 protocol doesn't support the operation!");
			}
			bool flag = this.connectionSettings.Protocol == ServerProtocol2.ExchangeEWS || this.connectionSettings.Protocol == ServerProtocol2.ExchangeWebDAV;
			if (flag)
			{
				throw new MailException("0", "-ERR Exchange EWS/WebDAV protocol doesn't support the operation!");
			}
			// A message that is not marked deleted is left alone, and nothing is sent.
			bool flag2 = info.Deleted;
			if (flag2)
			{
				string tag = string.Format("A{0}", this.NextCommandTag().ToString("d4"));
				// SELECT of defaultFolder is sent only when both isDisposed and isFetching are
				// false. After it succeeds, isFetching is set so later calls skip it.
				bool flag3 = !this.isDisposed && !this.isFetching;
				if (flag3)
				{
					string szMailbox = this.defaultFolder;
					bool exchangeCompatible = this.isFolderSelected;
					if (exchangeCompatible)
					{
						// When isFolderSelected is true, backslashes are doubled inside the quoted
						// name, so a\b is sent as "a\\b".
						this.lastCommand = string.Format("{0} SELECT \"{1}\"\r\n", tag, szMailbox.Replace("\\", "\\\\"));
					}
					else
					{
						this.lastCommand = string.Format("{0} SELECT \"{1}\"\r\n", tag, szMailbox);
					}
					await this.SendTextAsync(this.lastCommand);
					CommandResponse responseInfo = await this.ConnectAsync3(tag);
					bool flag4 = string.Compare(responseInfo.Response, 0, "OK", 0, "OK".Length, StringComparison.OrdinalIgnoreCase) != 0;
					if (flag4)
					{
						throw new MailException("0", responseInfo.ResponseText);
					}
					this.isFetching = true;
				}
				tag = string.Format("A{0}", this.NextCommandTag().ToString("d4"));
				// -FLAGS.SILENT removes only the \Deleted flag by UID, and the server does not
				// echo the updated flags.
				this.lastCommand = string.Format("{0} UID STORE {1} -FLAGS.SILENT (\\Deleted)\r\n", tag, info.UIDL);
				await this.SendTextAsync(this.lastCommand);
				CommandResponse responseInfo2 = await this.ConnectAsync3(tag);
				bool flag5 = string.Compare(responseInfo2.Response, 0, "OK", 0, "OK".Length, StringComparison.OrdinalIgnoreCase) != 0;
				if (flag5)
				{
					throw new MailException("0", responseInfo2.ResponseText);
				}
				// The local flags and Deleted state change only after the server confirms with OK.
				info.Flags = MailClient2.RemoveListItem(info.Flags, "\\Deleted", null, null);
				info.Deleted = false;
			}
		}
	}
}
