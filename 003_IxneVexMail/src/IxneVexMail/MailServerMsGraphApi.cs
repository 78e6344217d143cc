/*
 * Implements follow-up flag and read-state operations for messages addressed by their UIDL, and
 * rejects several mailbox operations this protocol cannot perform. Each request follows the same
 * order on the shared request object: reset it, send the method and URL built from m_apiUrl, write
 * any body, then read the response.
 */
using System;
using System.Threading.Tasks;
using System.Runtime.CompilerServices;

namespace IxneVexMail
{
    partial class MailServerMsGraphApi : Microsoft365
    {
        public async Task SetFlagAsync(MailInfo info, string flagStatus)
        {
            string url = string.Format("{0}messages/{1}", m_apiUrl, info.UIDL);
            ResetRequest();
            SendRequest(url, "PATCH", "application/json");
            // Doubled braces are string.Format escapes, so "flagged" yields {"flag": {flagStatus:
            // "flagged"}}.
            string body = string.Format("{{\"flag\": {{flagStatus: \"{0}\"}}}}", flagStatus);
            await m_request.WriteRequestAsync(body);
            await m_request.ReadResponseAsync();
            // This runs only after both awaits finish, so if either throws, info keeps its old
            // flag.
            info.FollowUpFlag = flagStatus;
        }

        public async Task<string> GetFollowUpFlagAsync(MailInfo info)
        {
            string url = string.Format("{0}messages/{1}/?$select=flag", m_apiUrl, info.UIDL);
            ResetRequest();
            SendRequest(url, "GET", null);
            string flag = MsGraphJsonParser.ParseFollowUpFlag(await m_request.ReadResponseAsync());
            // A null or empty parsed flag is stored and returned as "notFlagged".
            info.FollowUpFlag = string.IsNullOrEmpty(flag) ? "notFlagged" : flag;
            return info.FollowUpFlag;
        }

        public async Task SetUnReadAsync(MailInfo info)
        {
            // True when the Seen bit is clear. For example, Flags without Seen gives true, which
            // is passed on as the status to set.
            bool isUnRead = !((info.Flags & MailFlagsType.Seen) == MailFlagsType.Seen);
            await SetReadStatusAsync(info, isUnRead);
        }

        public async Task ExpungeAsync()
        {
            await Task.Delay(0);
            // Because the method is async, this exception is stored on the returned Task and
            // surfaces when the caller awaits it.
            throw new Exception("MsGraphApi protocol doesn't support this method!");
        }

        public async Task UndeleteAsync()
        {
            await Task.Delay(0);
            throw new Exception("MsGraphApi protocol doesn't support this method!");
        }

        public async Task PurgeAsync()
        {
            await Task.Delay(0);
            throw new Exception("MsGraphApi protocol doesn't support this method!");
        }

        public async Task<MailInfo[]> GetMailInfosExAsync(GetMailInfosParamType param)
        {
            await Task.Delay(0);
            throw new Exception("MsGraphApi protocol doesn't support this method!");
        }

        public async Task<string> GetUIDListAsync(EmailSyncType type, DateTime syncTime, string lastMailId)
        {
            await Task.Delay(0);
            throw new Exception("MsGraphApi protocol doesn't support this method!");
        }

        public async Task<string> GetUIDListAsync(EmailSyncType type, DateTime syncTime, string lastMailId, string folder)
        {
            await Task.Delay(0);
            throw new Exception("MsGraphApi protocol doesn't support this method!");
        }

    }
}
