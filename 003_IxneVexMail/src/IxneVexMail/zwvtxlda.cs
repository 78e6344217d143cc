/*
 * Overrides seven members inherited from zwvtxldz so that every call on a zwvtxlda throws a plain
 * Exception whose message says the EWS protocol doesn't support it. None of them reads its
 * arguments or changes any state.
 */
using System;
using System.Security.Cryptography;


namespace IxneVexMail
{
	internal partial class zwvtxlda : zwvtxldz
	{
		public override void zssvwayc(MailInfo info)
		{
			throw new Exception("EWS protocol doesn't support this method!");
		}
		public override void zssvwayd(MailInfo info, string value)
		{
			throw new Exception("EWS protocol doesn't support this method!");
		}
		public override void zssvwaye(Imap4Folder folder)
		{
			throw new Exception("EWS protocol doesn't support this method!");
		}
		public override void zssvwayf(Imap4Folder folder)
		{
			throw new Exception("EWS protocol doesn't support this method!");
		}
		/// <summary>
		/// Callers never get a MailInfo array back, not even an empty one.
		/// </summary>
		public override MailInfo[] zssvwayg(string value)
		{
			throw new Exception("EWS protocol doesn't support this method!");
		}
		public override string zssvwayh(string value)
		{
			throw new Exception("EWS protocol doesn't support this method!");
		}
		public override string zssvwayi(Imap4Folder folder)
		{
			throw new Exception("EWS protocol doesn't support this method!");
		}
	}
}
