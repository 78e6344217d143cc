/*
 * Wraps internal async work as Windows Runtime actions and operations, scans byte buffers for line
 * feeds, strips dot-stuffing from received message bytes, and builds Exchange Web Services SOAP
 * headers and server or mailbox URLs from AccountSettings. The URL and header builders read only
 * the passed config, while RemoveDotStuffing depends on the shared removeDoubleDot field.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text;
using Windows.Foundation;

namespace IxneVexMail
{
	internal sealed partial class MailClient2 : IMailClient
	{
		public IAsyncAction DeleteAsync(MailInfo info)
		{
			// The cancellation token supplied by AsyncInfo.Run is not passed on;
			// DeleteInternalAsync receives only info.
			return AsyncInfo.Run(token => DeleteInternalAsync(info));
		}

		/// <summary>
		/// Returns the index of the first byte 10 (LF) in the range start up to but not including
		/// length, or -1 if there is none; length is an end index, not a count. For example,
		/// "ab\ncd" with start 0 and length 5 gives 2.
		/// </summary>
		private int FindLineFeedForward(byte[] buffer, int start, int length, Exception ex)
		{
			int num = -1;
			int result;
			while (true)
			{
				int num2 = start;
				while (true)
				{
					if (num2 >= length)
					{
						result = num;
						break;
					}
					if (buffer[num2] == 10)
					{
						result = num2;
						break;
					}
					num2++;
				}
				break;
			}
			return result;
		}

		private int FindFirstLineFeed(byte[] buffer, int start, Exception ex)
		{
			// The search runs from 0, so the start argument acts as the exclusive end of the
			// range.
			return FindLineFeedForward(buffer, 0, start, ex);
		}

		/// <summary>
		/// Walks backward from start - 1 down to 0 and returns the last LF index before start, or
		/// -1.
		/// </summary>
		private int FindLastLineFeed(byte[] buffer, int start, Exception ex, Exception ex2)
		{
			int num = -1;
			int result;
			while (true)
			{
				int num2 = start - 1;
				while (true)
				{
					if (num2 < 0)
					{
						result = num;
						break;
					}
					if (buffer[num2] == 10)
					{
						result = num2;
						break;
					}
					num2--;
				}
				break;
			}
			return result;
		}

		/// <summary>
		/// Returns a copy of length bytes from offset. When removeDoubleDot is set, it drops the
		/// first dot of every ".." that directly follows an LF. A first pass sizes the output and a
		/// second pass fills it. For example, "a\n..b" (5 bytes) counts 4 and yields "a\n.b".
		/// </summary>
		private byte[] RemoveDotStuffing(byte[] buffer, int offset, int length)
		{
			byte[] array = new byte[length];
			Buffer.BlockCopy(buffer, offset, array, 0, array.Length);
			if (!removeDoubleDot)
			{
				return array;
			}
			int num = 0;
			int i = 0;
			while (i < length)
			{
				byte b = array[i];
				i++;
				num++;
				// The check i <= length - 2 keeps array[i + 1] inside the buffer.
				if (b == 10 && i <= length - 2 && array[i] == 46 && array[i + 1] == 46)
				{
					i++;
				}
			}
			// If nothing was skipped, the plain copy is returned without a second allocation.
			if (num == length)
			{
				return array;
			}
			byte[] array2 = new byte[num];
			num = 0;
			int j = 0;
			while (j < length)
			{
				byte b2 = array[j];
				j++;
				array2[num] = b2;
				num++;
				// This test must match the counting pass exactly, or array2 would be too small or
				// left partly unfilled.
				if (b2 != 10 || j > length - 2 || array[j] != 46)
				{
					continue;
				}
				if (array[j + 1] == 46)
				{
					j++;
				}
			}
			return array2;
		}

		public IAsyncOperation<MailMessage> GetMailAsync(MailInfo info)
		{
			return AsyncInfo.Run<MailMessage>(token => FetchMailAsync(info));
		}

		public IAsyncAction NOOPAsync()
		{
			return AsyncInfo.Run(token => NoOperationAsync());
		}

		public IAsyncOperation<MailMessage> GetMailHeader(MailInfo info)
		{
			return AsyncInfo.Run<MailMessage>(token => GetMailHeaderAsync(info));
		}

		[SpecialName]
		public string get_PreviousCommand()
		{
			return lastCommand;
		}

		[SpecialName]
		public void put_PreviousCommand(string value)
		{
			lastCommand = value;
		}

		/// <summary>
		/// Builds a SOAP header that always carries RequestServerVersion. The ref parameter
		/// receives the impersonated user name. With XOAUTH2 and no configured name, config.User is
		/// used only when the token payload has neither a upn nor a unique_name value.
		/// </summary>
		private string BuildImpersonationHeader(AccountSettings config, ref string impersonateUser)
		{
			StringBuilder stringBuilder = new StringBuilder();
			stringBuilder.Append("<s:Header><t:RequestServerVersion Version=\"Exchange2007_SP1\"/>");
			impersonateUser = config.EWSImpersonatedUser;
			if (impersonateUser.Length == 0)
			{
				if (config.AuthType == AuthType.AuthXOAUTH2)
				{
					string jsonValue = TokenHelper.DecodeJwtPayload(config.Password);
					string jsonValue2 = TokenHelper.GetJsonValue(jsonValue, "upn");
					char[] trimChars = "\" \t\n".ToCharArray();
					string text = jsonValue2.Trim(trimChars);
					string jsonValue3 = TokenHelper.GetJsonValue(jsonValue, "unique_name");
					char[] trimChars2 = "\" \t\n".ToCharArray();
					string text2 = jsonValue3.Trim(trimChars2);
					if (text.Length == 0 && text2.Length == 0)
					{
						impersonateUser = config.User;
					}
				}
			}
			if (impersonateUser.Length > 0)
			{
				stringBuilder.Append("<t:ExchangeImpersonation>");
				stringBuilder.Append("<t:ConnectingSID>");
				// Surrounding spaces, tabs and angle brackets are trimmed from the principal name.
				stringBuilder.Append(string.Format("<t:PrincipalName>{0}</t:PrincipalName>", impersonateUser.Trim(" \t<>".ToCharArray())));
				stringBuilder.Append("</t:ConnectingSID>");
				stringBuilder.Append("</t:ExchangeImpersonation>");
			}
			stringBuilder.Append("</s:Header>");
			return stringBuilder.ToString();
		}

		/// <summary>
		/// Bytes 48–122 are copied as characters, except 58–64, which are percent-encoded in
		/// uppercase hex. Bytes 91–96 stay literal. For example, a space becomes "%20", "@" becomes
		/// "%40", and "_" is kept.
		/// </summary>
		private string UrlEncodeBytes(byte[] data)
		{
			StringBuilder stringBuilder = new StringBuilder();
			for (int i = 0; i < data.Length; i++)
			{
				byte b = data[i];
				bool encode = true;
				if (b >= 48 && b <= 122)
				{
					encode = false;
					if (b >= 58 && b <= 64)
					{
						encode = true;
					}
					else if (b >= 91 && b <= 96)
					{
						encode = false;
					}
				}
				if (encode)
				{
					stringBuilder.Append('%');
					stringBuilder.Append(b.ToString("X2"));
				}
				else
				{
					stringBuilder.Append(Convert.ToChar(b));
				}
			}
			return stringBuilder.ToString();
		}

		private static string BuildResponsePath(string responseName, string elementPath)
		{
			// For example, "GetItem" with "m:Items" yields
			// "s:Body/m:GetItemResponse/m:ResponseMessages/m:GetItemResponseMessage/m:Items".
			return "s:Body/m:" + responseName + "Response/m:ResponseMessages/m:" + responseName + "ResponseMessage/" + elementPath;
		}

		private static string BuildServerUrl(AccountSettings config)
		{
			string text = config.Server;
			int num = text.IndexOf("/");
			if (num == -1)
			{
				string str = $"{text}/ews/exchange.asmx";
				text = str;
			}
			if (string.Compare(text, 0, "http", 0, "http".Length, StringComparison.OrdinalIgnoreCase) != 0)
			{
				text = ((!config.SSLConnection) ? ("http://" + text) : ("https://" + text));
			}
			return text;
		}

		private static string BuildMailboxUrl(AccountSettings config)
		{
			string url = config.Server;
			int num = url.IndexOf("/");
			if (num == -1)
			{
				url += "/exchange/";
			}
			if (string.Compare(url, 0, "http", 0, "http".Length, StringComparison.OrdinalIgnoreCase) != 0)
			{
				url = ((!config.SSLConnection) ? ("http://" + url) : ("https://" + url));
			}
			string text = config.Alias;
			if (text.Length == 0)
			{
				text = config.User;
			}
			int num2 = text.IndexOf("\\");
			if (num2 != -1)
			{
				text = text.Substring(num2 + 1);
			}
			return url + text;
		}
	}
}
