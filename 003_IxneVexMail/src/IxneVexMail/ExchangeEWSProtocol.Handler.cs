using System;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace IxneVexMail
{
    /// <summary>
    /// The members of IMailProtocolHandler that the EWS engine (ExchangeEWSProtocol, the class of
    /// EwsProtocolClient.cs) holds in no first-commit file. The follow-up flag, category, header and
    /// new-mail members are the bodies of EwsClient.cs (the second copy of this engine), over the
    /// request builders and parsers the engine calls; its async forms are the interface's, which run
    /// the engine's sync bodies, as the first commit's async state machines for this engine are lost.
    /// </summary>
    internal partial class ExchangeEWSProtocol
    {
        public string DefaultFolderName
        {
            get { return "Inbox"; }
        }

        public CategoryCollection GetMailCategories(MailInfo info)
        {
            return GetCategories(info);
        }

        public void SetMailCategories(MailInfo info, CategoryCollection categories)
        {
            EnsureConnected();
            PrepareRequest();
            _request.zuuhwrcl(EwsRequestBuilder.BuildSetCategories(_server, info, categories));
            EwsItemHandler.SetCategories(_request.zuuhwrcp(), ref categories, ref info);
        }

        /// <summary>
        /// Sets the follow-up flag status; the first letter is upper-cased before sending, so
        /// "complete" is sent and stored as "Complete".
        /// </summary>
        public void SetMailFlags(MailInfo info, string flags)
        {
            EnsureConnected();
            PrepareRequest();
            string flagText = flags;
            if (!string.IsNullOrEmpty(flagText) && char.IsLower(flagText[0]))
            {
                char first = char.ToUpper(flagText[0]);
                flagText = string.Concat(first.ToString(), flagText.Substring(1));
            }

            _request.zuuhwrcl(EwsRequestBuilder.BuildSetFollowUpFlag(_server, info, flagText));
            EwsItemHandler.SetFollowUpFlag(_request.zuuhwrcp(), ref info);
            info.FollowUpFlag = flagText;
        }

        public string GetMailFlags(MailInfo info)
        {
            EnsureConnected();
            PrepareRequest();
            _request.zuuhwrcl(EwsRequestBuilder.BuildGetFollowUpFlag(_server, info));
            return EwsItemHandler.GetFollowUpFlag(_request.zuuhwrcp(), ref info);
        }

        /// <summary>
        /// Writes the item's read, answered/forwarded and flagged state from info.Flags.
        /// </summary>
        public void ClearMailFlags(MailInfo info)
        {
            EnsureConnected();
            PrepareRequest();
            _request.zuuhwrcl(EwsRequestBuilder.BuildUpdateFlags(_server, info));
            EwsItemHandler.SetItemProperties(_request.zuuhwrcp());
        }

        public void ChangeMailFlags(MailInfo info, string flags)
        {
            throw new Exception("EWS protocol doesn't support this method!");
        }

        public void Undelete(MailInfo info)
        {
            throw new Exception("EWS protocol doesn't support this method!");
        }

        public void SubscribeFolder(Imap4Folder folder)
        {
            throw new Exception("EWS protocol doesn't support this method!");
        }

        public void UnsubscribeFolder(Imap4Folder folder)
        {
            throw new Exception("EWS protocol doesn't support this method!");
        }

        public MailInfo[] SearchMail(string query)
        {
            throw new Exception("EWS protocol doesn't support this method!");
        }

        public string SendCommand(string command)
        {
            throw new Exception("EWS protocol doesn't support this method!");
        }

        public string GetFolderStatus(Imap4Folder folder)
        {
            throw new Exception("EWS protocol doesn't support this method!");
        }

        /// <summary>
        /// The mailbox folders (a deep FindFolder from the message root).
        /// </summary>
        public Imap4Folder[] GetSubscribedFolders()
        {
            return GetRootFolders();
        }

        public MailInfo[] GetMailInfosEx(GetMailInfosParamType param)
        {
            MailInfo[] infos = GetMailInfos(param);
            for (int i = 0; i < infos.Length; i++)
            {
                MailInfo info = infos[i];
                byte[] header = GetMailHeader(info);
                info.Envelope = Encoding.UTF8.GetString(header, 0, header.Length);
            }

            return infos;
        }

        /// <summary>
        /// Waits for a new-mail event in slices of at most 60 seconds.
        /// </summary>
        public bool WaitNewMail(int timeout)
        {
            int remaining = timeout;
            int maxSlice = 60;
            while (remaining > 0)
            {
                int slice = remaining <= maxSlice ? remaining : maxSlice;
                if (WaitForEvents(slice))
                {
                    return true;
                }

                remaining -= slice;
            }

            return false;
        }

        // Subscribes, polls GetEvents every 3 seconds until an event or the deadline, then
        // unsubscribes. _reservedValue1/_reservedValue2 hold the subscription id and watermark.
        private bool WaitForEvents(int seconds)
        {
            EnsureConnected();
            PrepareRequest();
            _request.zuuhwrcl(EwsRequestBuilder.BuildSubscribe(_server, _selectedFolderId, seconds / 60 + 5));
            EwsResponseHandler.ParseSubscribe(_request.zuuhwrcp(), ref _reservedValue1, ref _reservedValue2);

            DateTime deadline = DateTime.Now.AddSeconds((double)seconds);
            DateTime nextPoll = DateTime.Now.AddSeconds(-30d);
            bool found = false;
            bool timedOut = false;
            while (!found && !timedOut)
            {
                if (DateTime.Now > nextPoll)
                {
                    PrepareRequest();
                    _request.zuuhwrcl(EwsRequestBuilder.BuildGetEvents(_server, _reservedValue1, _reservedValue2));
                    found = EwsResponseHandler.ParseGetEvents(_request.zuuhwrcp(), ref _reservedValue2);
                    nextPoll = DateTime.Now.AddSeconds(3d);
                }

                _client.zqajbycq();
                Thread.Sleep(100);
                timedOut = DateTime.Now >= deadline;
            }

            PrepareRequest();
            _request.zuuhwrcl(EwsRequestBuilder.BuildUnsubscribe(_server, _reservedValue1));
            EwsResponseHandler.ParseUnsubscribe(_request.zuuhwrcp());
            return found;
        }

    }
}
