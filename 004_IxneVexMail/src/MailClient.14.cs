/*
 * Holds the step logic for several asynchronous MailClient operations. Each is a struct
 * implementing IAsyncStateMachine whose MoveNext runs until an awaited operation is still pending,
 * stores State and the awaiter in fields, and returns so that the builder can call it again later.
 * One machine sends LIST and then UIDL and fills client.attachments from the two listings. Another
 * reloads messages when the client is not authenticated; others end the session, set a message's
 * read flag over EWS or WebDAV, or clear a message's \Deleted flag with IMAP-style tagged
 * commands. They share MailClient state (previousCommand, authenticated, disposing, attachments,
 * mailServer), and two small closure classes adapt captured arguments into Task-returning
 * callbacks.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading;
using System.Threading.Tasks;
using Windows.Data.Xml.Dom;
using Windows.Foundation.Collections;

namespace IxneVexMail
{
  internal sealed partial class MailClient : MailClientBase
    {
      // Types
        private partial struct DisposeSessionStateMachine : System.Runtime.CompilerServices.IAsyncStateMachine
        {
          // Methods
            void System.Runtime.CompilerServices.IAsyncStateMachine.MoveNext()
            {
                // State is read once. Each block below tests resumeAt, so a fresh run (-1) falls
                // through every step in order. A resumed run skips to the block that restores its
                // saved awaiter and carries on from there.
                int resumeAt = this.State;
                IxneVexMail.MailClient client = this.Owner;
                try
                {
                    // These locals are not kept when the method suspends. That is why each phase
                    // takes response again from the awaiter instead of relying on earlier values.
                    TaskAwaiter commandAwaiter = default(TaskAwaiter);
                    TaskAwaiter<string> responseAwaiter = default(TaskAwaiter<string>);
                    string response;
                    string body;
                    int position;
                    string[] lines;
                    int lineCount;

                    if (resumeAt < 0)
                    {
                        // The command text is recorded in previousCommand before it is sent; the
                        // LIST status line is read in the next step.
                        client.previousCommand = "LIST\r\n";
                        // ConnectAsync3 returns a Windows Runtime async action, and
                        // WindowsRuntimeSystemExtensions.GetAwaiter adapts it to a TaskAwaiter so
                        // it can be awaited like a Task.
                        commandAwaiter = System.WindowsRuntimeSystemExtensions.GetAwaiter(client.ConnectAsync3(client.previousCommand));
                        // While the send is still pending, state 0 and the awaiter go into fields,
                        // and the builder schedules MoveNext to run again on completion. Returning
                        // here leaves the remaining steps for that later call.
                        if (!commandAwaiter.IsCompleted)
                        {
                            this.State = 0;
                            this.listAwaiter = commandAwaiter;
                            this.Builder.AwaitUnsafeOnCompleted<TaskAwaiter, IxneVexMail.MailClient.DisposeSessionStateMachine>(ref commandAwaiter, ref this);
                            return;
                        }
                    }
                    if (resumeAt == 0)
                    {
                        // On resuming at state 0, the awaiter is taken back from its field and the
                        // field is reset so it no longer refers to the finished operation. State
                        // goes back to -1 (running).
                        commandAwaiter = this.listAwaiter;
                        this.listAwaiter = default(TaskAwaiter);
                        this.State = -1;
                    }
                    if (resumeAt <= 0)
                    {
                        // GetResult rethrows any failure of the send; the catch below turns it
                        // into a faulted task.
                        commandAwaiter.GetResult();
                        // Reads the status line of the LIST reply, up to the first "\n".
                        responseAwaiter = client.ReadLineAsync("\n").GetAwaiter();
                        if (!responseAwaiter.IsCompleted)
                        {
                            this.State = 1;
                            this.textAwaiter = responseAwaiter;
                            this.Builder.AwaitUnsafeOnCompleted<TaskAwaiter<string>, IxneVexMail.MailClient.DisposeSessionStateMachine>(ref responseAwaiter, ref this);
                            return;
                        }
                    }
                    if (resumeAt == 1)
                    {
                        responseAwaiter = this.textAwaiter;
                        this.textAwaiter = default(TaskAwaiter<string>);
                        this.State = -1;
                    }
                    if (resumeAt <= 1)
                    {
                        response = responseAwaiter.GetResult();
                        // A status line that does not start with '+' is an error, and the whole
                        // line is carried in MailException. An empty reply makes response[0] throw
                        // IndexOutOfRangeException, which the catch also turns into a faulted
                        // task.
                        if (response[0] != '+')
                        {
                            throw new IxneVexMail.MailException("0", response);
                        }
                        // Text after the first newline came in together with the status line, so
                        // it is kept as body; if the newline is the last character, body stays
                        // empty. Example: "+OK\r\n1 120\r\n" gives position 4 and body "1
                        // 120\r\n".
                        position = response.IndexOf('\n');
                        body = "";
                        if ((position != -1) && (position != (response.Length - 1)))
                        {
                            body = response.Substring(position + 1);
                        }
                        // ExecuteCommandAsync receives the ".\r\n" terminator and the leftover
                        // body, and the string it returns is parsed below as the listing.
                        responseAwaiter = client.ExecuteCommandAsync(".\r\n", body).GetAwaiter();
                        if (!responseAwaiter.IsCompleted)
                        {
                            this.State = 2;
                            this.textAwaiter = responseAwaiter;
                            this.Builder.AwaitUnsafeOnCompleted<TaskAwaiter<string>, IxneVexMail.MailClient.DisposeSessionStateMachine>(ref responseAwaiter, ref this);
                            return;
                        }
                    }
                    if (resumeAt == 2)
                    {
                        responseAwaiter = this.textAwaiter;
                        this.textAwaiter = default(TaskAwaiter<string>);
                        this.State = -1;
                    }
                    if (resumeAt <= 2)
                    {
                        response = responseAwaiter.GetResult();
                        // Splitting on '\n' leaves the text after the last newline as a final
                        // element, and the loop bound lineCount - 1 skips it. Example: "1 120\r\n2
                        // 340\r\n.\r\n" splits into "1 120\r", "2 340\r", ".\r" and "", and only
                        // the first three are visited.
                        lines = response.Split("\n".ToCharArray());
                        lineCount = lines.Length;
                        for (int index = 0; index < (lineCount - 1); index++)
                        {
                            string line = lines[index];
                            // Empty lines are skipped but still advance index, so Index below
                            // counts split lines, not only non-empty ones.
                            if (line.Length != 0)
                            {
                                // A line starting with '.' ends the listing, and nothing after it
                                // is read.
                                if (line[0] == '.')
                                {
                                    break;
                                }
                                // The size is whatever follows the first space or tab. A line with
                                // neither cannot be split, and the whole operation fails.
                                int separator = line.IndexOfAny(" \t".ToCharArray());
                                if (separator == -1)
                                {
                                    throw new IxneVexMail.MailException("", response);
                                }
                                // Trim removes the '\r' left over from the split, so "1 120\r"
                                // yields "120" and int.Parse gives 120. Any parse failure, such as
                                // an empty or out-of-range value, becomes MailException carrying
                                // the full response.
                                string sizeText = line.Substring(separator + 1).Trim(" \t\r\n".ToCharArray());
                                int size = 0;
                                try
                                {
                                    size = int.Parse(sizeText);
                                }
                                catch (System.Exception)
                                {
                                    throw new IxneVexMail.MailException("", response);
                                }
                                // Each listed line becomes one MailInfo whose Index is its 1-based
                                // position in the split listing, so the first line gets Index 1.
                                // Entries are appended; this machine does not clear
                                // client.attachments first.
                                IxneVexMail.MailInfo item = new IxneVexMail.MailInfo();
                                item.Size = size;
                                item.Index = index + 1;
                                client.attachments.Add(item);
                            }
                        }
                        // UIDL is sent only after the LIST lines are all parsed, because its lines
                        // are matched against the entries just added.
                        client.previousCommand = "UIDL\r\n";
                        commandAwaiter = System.WindowsRuntimeSystemExtensions.GetAwaiter(client.ConnectAsync3(client.previousCommand));
                        if (!commandAwaiter.IsCompleted)
                        {
                            this.State = 3;
                            this.listAwaiter = commandAwaiter;
                            this.Builder.AwaitUnsafeOnCompleted<TaskAwaiter, IxneVexMail.MailClient.DisposeSessionStateMachine>(ref commandAwaiter, ref this);
                            return;
                        }
                    }
                    if (resumeAt == 3)
                    {
                        commandAwaiter = this.listAwaiter;
                        this.listAwaiter = default(TaskAwaiter);
                        this.State = -1;
                    }
                    if (resumeAt <= 3)
                    {
                        commandAwaiter.GetResult();
                        // The UIDL status line is read the same way as for LIST, and the same '+'
                        // check and body split follow.
                        responseAwaiter = client.ReadLineAsync("\n").GetAwaiter();
                        if (!responseAwaiter.IsCompleted)
                        {
                            this.State = 4;
                            this.textAwaiter = responseAwaiter;
                            this.Builder.AwaitUnsafeOnCompleted<TaskAwaiter<string>, IxneVexMail.MailClient.DisposeSessionStateMachine>(ref responseAwaiter, ref this);
                            return;
                        }
                    }
                    if (resumeAt == 4)
                    {
                        responseAwaiter = this.textAwaiter;
                        this.textAwaiter = default(TaskAwaiter<string>);
                        this.State = -1;
                    }
                    if (resumeAt <= 4)
                    {
                        response = responseAwaiter.GetResult();
                        // As with LIST, a status line not starting with '+' fails the operation
                        // with the line as its text.
                        if (response[0] != '+')
                        {
                            throw new IxneVexMail.MailException("0", response);
                        }
                        position = response.IndexOf('\n');
                        body = "";
                        if ((position != -1) && (position != (response.Length - 1)))
                        {
                            body = response.Substring(position + 1);
                        }
                        // The leftover text after the UIDL status line goes to ExecuteCommandAsync
                        // with the ".\r\n" terminator, just as for LIST.
                        responseAwaiter = client.ExecuteCommandAsync(".\r\n", body).GetAwaiter();
                        if (!responseAwaiter.IsCompleted)
                        {
                            this.State = 5;
                            this.textAwaiter = responseAwaiter;
                            this.Builder.AwaitUnsafeOnCompleted<TaskAwaiter<string>, IxneVexMail.MailClient.DisposeSessionStateMachine>(ref responseAwaiter, ref this);
                            return;
                        }
                    }
                    if (resumeAt == 5)
                    {
                        responseAwaiter = this.textAwaiter;
                        this.textAwaiter = default(TaskAwaiter<string>);
                        this.State = -1;
                    }
                    response = responseAwaiter.GetResult();
                    lines = response.Split("\n".ToCharArray());
                    lineCount = lines.Length;
                    // itemCount is taken before the loop. UIDL lines are matched to existing
                    // entries of client.attachments by their position in the split listing, the
                    // same index the LIST loop used.
                    int itemCount = client.attachments.Count;
                    for (int index = 0; index < (lineCount - 1); index++)
                    {
                        string line = lines[index];
                        if (line.Length != 0)
                        {
                            if (line[0] == '.')
                            {
                                break;
                            }
                            // A UIDL line whose position has no entry fails the operation, so UIDL
                            // may not list more lines than LIST did.
                            if (index >= itemCount)
                            {
                                throw new IxneVexMail.MailException("0", response);
                            }
                            int separator = line.IndexOfAny(" \t".ToCharArray());
                            if (separator == -1)
                            {
                                throw new IxneVexMail.MailException("", response);
                            }
                            // The id is the trimmed text after the first space or tab. For "1
                            // abc\r" at index 0 it is "abc" and is stored on attachments[0]. That
                            // entry is also marked Read and not Deleted.
                            string uidl = line.Substring(separator + 1).Trim(" \t\r\n".ToCharArray());
                            IxneVexMail.MailInfo info = client.attachments[index];
                            info.Read = true;
                            info.Deleted = false;
                            info.UIDL = uidl;
                        }
                    }
                }
                catch (System.Exception exception)
                {
                    // An exception from any step moves to the final state -2 and faults the task.
                    // No step is retried, and entries already added to attachments stay there.
                    this.State = -2;
                    this.Builder.SetException(exception);
                    return;
                }
                this.State = -2;
                this.Builder.SetResult();
            }

            /// <summary>
            /// Forwards to the builder, so it is associated with the given state machine instance.
            /// </summary>
            [System.Diagnostics.DebuggerHidden]
            void System.Runtime.CompilerServices.IAsyncStateMachine.SetStateMachine(System.Runtime.CompilerServices.IAsyncStateMachine s)
            {
                this.Builder.SetStateMachine(s);
            }
        }

        /// <summary>
        /// Reloads the message list when the client is not authenticated, or when mailInfosParam
        /// reports a changed value. It clears attachments, awaits the loader chosen by the
        /// configured protocol, and then sets authenticated so later calls skip the reload.
        /// </summary>
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto)]
        private struct HandleFaultStateMachine : System.Runtime.CompilerServices.IAsyncStateMachine
        {
          // Fields
            public int State;
            public System.Runtime.CompilerServices.AsyncTaskMethodBuilder Builder;
            public IxneVexMail.MailClient Owner;
            /// <summary>
            /// Holds the pending loader's awaiter while suspended; all four resume states share
            /// this one field.
            /// </summary>
            private System.Runtime.CompilerServices.TaskAwaiter loadAwaiter;

          // Methods
            void System.Runtime.CompilerServices.IAsyncStateMachine.MoveNext()
            {
                int resumeAt = this.State;
                IxneVexMail.MailClient client = this.Owner;
                try
                {
                    TaskAwaiter awaiter;
                    // Any non-negative State is a resumption. States 0 to 3 differ only in which
                    // loader was pending, and all of them finish the same way.
                    if (resumeAt >= 0)
                    {
                        awaiter = this.loadAwaiter;
                        this.loadAwaiter = default(TaskAwaiter);
                        this.State = -1;
                        awaiter.GetResult();
                        // authenticated is set only after the loader's GetResult returns without
                        // throwing. A failed load leaves it false, so the next call runs the
                        // reload again.
                        client.authenticated = true;
                    }
                    else
                    {
                        // A changed mailInfosParam forces a reload by clearing authenticated. Its
                        // ValueChanged flag is reset, so one change triggers only one reload.
                        if (client.mailInfosParam.ValueChanged)
                        {
                            client.authenticated = false;
                            client.mailInfosParam.ValueChanged = false;
                        }
                        if (!client.authenticated)
                        {
                            // The list is emptied before any loader runs, so the reload starts
                            // from an empty client.attachments.
                            client.attachments.Clear();
                            int nextState;
                            // The protocol picks the loader, and any value other than the three
                            // listed goes to ReconnectAsync.
                            switch (client.mailServer.Protocol)
                            {
                                case Protocol.ExchangeEWS:
                                    awaiter = client.DisconnectCoreAsync().GetAwaiter();
                                    nextState = 1;
                                    break;

                                case Protocol.ExchangeWebDAV:
                                    awaiter = client.CloseCoreAsync().GetAwaiter();
                                    nextState = 2;
                                    break;

                                case Protocol.Pop3:
                                    awaiter = client.DisposeSessionAsync().GetAwaiter();
                                    nextState = 0;
                                    break;

                                default:
                                    awaiter = client.ReconnectAsync().GetAwaiter();
                                    nextState = 3;
                                    break;
                            }
                            // nextState matters only when the loader is still running. A loader
                            // that has already finished is completed inline, without suspending.
                            if (!awaiter.IsCompleted)
                            {
                                this.State = nextState;
                                this.loadAwaiter = awaiter;
                                this.Builder.AwaitUnsafeOnCompleted<TaskAwaiter, IxneVexMail.MailClient.HandleFaultStateMachine>(ref awaiter, ref this);
                                return;
                            }
                            awaiter.GetResult();
                            client.authenticated = true;
                        }
                    }
                }
                catch (System.Exception exception)
                {
                    this.State = -2;
                    this.Builder.SetException(exception);
                    return;
                }
                this.State = -2;
                this.Builder.SetResult();
            }

            [System.Diagnostics.DebuggerHidden]
            void System.Runtime.CompilerServices.IAsyncStateMachine.SetStateMachine(System.Runtime.CompilerServices.IAsyncStateMachine s)
            {
                this.Builder.SetStateMachine(s);
            }
        }

        /// <summary>
        /// Ends the session. POP3 is refused with MailException, and the two Exchange protocols
        /// only raise the disconnecting event. Every other protocol sends a tagged LOGOUT, requires
        /// an OK reply, and then raises the same event.
        /// </summary>
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto)]
        private struct LogoutStateMachine : System.Runtime.CompilerServices.IAsyncStateMachine
        {
          // Fields
            public int State;
            public System.Runtime.CompilerServices.AsyncTaskMethodBuilder Builder;
            public IxneVexMail.MailClient Owner;
            /// <summary>
            /// Stored in a field because it is invoked after the awaits, when locals no longer hold
            /// their values.
            /// </summary>
            private System.EventHandler<IxneVexMail.DeliveryStatus> statusHandler;
            /// <summary>
            /// Tag of the LOGOUT command, kept so the reply can be read for that tag after
            /// resuming.
            /// </summary>
            private string sessionTag;
            private System.Runtime.CompilerServices.TaskAwaiter sendAwaiter;
            private System.Runtime.CompilerServices.TaskAwaiter<IxneVexMail.MailClient.CommandResponse> responseAwaiter;

          // Methods
            void System.Runtime.CompilerServices.IAsyncStateMachine.MoveNext()
            {
                int resumeAt = this.State;
                IxneVexMail.MailClient client = this.Owner;
                try
                {
                    // finished lets the Exchange path skip the send and reply steps and still
                    // reach SetResult.
                    bool finished = false;
                    TaskAwaiter awaiter = default(TaskAwaiter);
                    TaskAwaiter<IxneVexMail.MailClient.CommandResponse> awaiter2 = default(TaskAwaiter<IxneVexMail.MailClient.CommandResponse>);
                    if (resumeAt < 0)
                    {
                        if (client.mailServer.Protocol == Protocol.Pop3)
                        {
                            throw new IxneVexMail.MailException("0", "-ERR POP3 protocol doesn't support the operation!");
                        }
                        // Reads the invocation list of the handlers registered through
                        // disconnectingTokens. It is read once here, so handlers added while
                        // LOGOUT is pending are not called by this run.
                        this.statusHandler = EventRegistrationTokenTable<System.EventHandler<IxneVexMail.DeliveryStatus>>.GetOrCreateEventRegistrationTokenTable(ref client.disconnectingTokens).InvocationList;
                        if ((client.mailServer.Protocol == Protocol.ExchangeWebDAV) || (client.mailServer.Protocol == Protocol.ExchangeEWS))
                        {
                            // The event fires only when a handler is registered, with client as
                            // sender and a DeliveryStatus whose Status is "Disconnecting ...".
                            if (this.statusHandler != null)
                            {
                                this.statusHandler(client, new IxneVexMail.DeliveryStatus { Status = "Disconnecting ..." });
                            }
                            finished = true;
                        }
                        else
                        {
                            // Tags are "A" plus the next counter value padded to four digits. For
                            // example, NextCommandTag() returning 7 gives "A0007" and the command
                            // "A0007 LOGOUT\r\n"; values above 9999 just get more digits.
                            this.sessionTag = string.Format("A{0}", client.NextCommandTag().ToString("d4"));
                            client.previousCommand = string.Format("{0} LOGOUT\r\n", this.sessionTag);
                            awaiter = System.WindowsRuntimeSystemExtensions.GetAwaiter(client.ConnectAsync3(client.previousCommand));
                            if (!awaiter.IsCompleted)
                            {
                                this.State = 0;
                                this.sendAwaiter = awaiter;
                                this.Builder.AwaitUnsafeOnCompleted<TaskAwaiter, IxneVexMail.MailClient.LogoutStateMachine>(ref awaiter, ref this);
                                return;
                            }
                        }
                    }
                    if (!finished)
                    {
                        if (resumeAt == 0)
                        {
                            awaiter = this.sendAwaiter;
                            this.sendAwaiter = default(TaskAwaiter);
                            this.State = -1;
                        }
                        if (resumeAt <= 0)
                        {
                            awaiter.GetResult();
                            // SendCommandAsync is given the tag and returns a CommandResponse with
                            // Name and Value for the reply.
                            awaiter2 = client.SendCommandAsync(this.sessionTag).GetAwaiter();
                            if (!awaiter2.IsCompleted)
                            {
                                this.State = 1;
                                this.responseAwaiter = awaiter2;
                                this.Builder.AwaitUnsafeOnCompleted<TaskAwaiter<IxneVexMail.MailClient.CommandResponse>, IxneVexMail.MailClient.LogoutStateMachine>(ref awaiter2, ref this);
                                return;
                            }
                        }
                        if (resumeAt == 1)
                        {
                            awaiter2 = this.responseAwaiter;
                            this.responseAwaiter = default(TaskAwaiter<IxneVexMail.MailClient.CommandResponse>);
                            this.State = -1;
                        }
                        IxneVexMail.MailClient.CommandResponse response = awaiter2.GetResult();
                        // Only the first two characters of Name are compared with "OK", using the
                        // current culture and case-sensitive. So "OK" passes, while "NO" fails
                        // with Value as the exception text.
                        if (string.Compare(response.Name, 0, "OK", 0, "OK".Length) != 0)
                        {
                            throw new IxneVexMail.MailException("0", response.Value);
                        }
                        // The event is raised only after an OK reply; a failed LOGOUT throws
                        // before reaching it.
                        if (this.statusHandler != null)
                        {
                            this.statusHandler(client, new IxneVexMail.DeliveryStatus { Status = "Disconnecting ..." });
                        }
                    }
                }
                catch (System.Exception exception)
                {
                    this.State = -2;
                    this.Builder.SetException(exception);
                    return;
                }
                this.State = -2;
                this.Builder.SetResult();
            }

            [System.Diagnostics.DebuggerHidden]
            void System.Runtime.CompilerServices.IAsyncStateMachine.SetStateMachine(System.Runtime.CompilerServices.IAsyncStateMachine s)
            {
                this.Builder.SetStateMachine(s);
            }
        }

        /// <summary>
        /// Sets the read flag of one Exchange item by posting an EWS UpdateItem SOAP request. It
        /// then checks the ResponseCode in the reply and throws MailException when that code is not
        /// NoError.
        /// </summary>
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto)]
        private struct MarkReadCoreStateMachine : System.Runtime.CompilerServices.IAsyncStateMachine
        {
          // Fields
            public int State;
            public System.Runtime.CompilerServices.AsyncTaskMethodBuilder Builder;
            public IxneVexMail.MailClient Owner;
            /// <summary>
            /// The item to change. UIDL is used as the EWS ItemId and ChangeKey is sent alongside
            /// it.
            /// </summary>
            public IxneVexMail.MailInfo Message;
            public bool MarkRead;
            private System.Runtime.CompilerServices.TaskAwaiter<string> sendAwaiter;

          // Methods
            void System.Runtime.CompilerServices.IAsyncStateMachine.MoveNext()
            {
                int resumeAt = this.State;
                IxneVexMail.MailClient client = this.Owner;
                try
                {
                    TaskAwaiter<string> awaiter;
                    // The POST is the only await, so only state 0 is a resumption and every other
                    // value starts the request.
                    if (resumeAt != 0)
                    {
                        // The settings returned by Copy supply the service URL, the SOAP header
                        // and the credentials used below.
                        IxneVexMail.ClientSettings info = client.mailServer.Copy();
                        string str = string.Format("<t:ItemId Id=\"{0}\" ChangeKey=\"{1}\" />", this.Message.UIDL, this.Message.ChangeKey);
                        string str2 = this.MarkRead ? "<t:IsRead>true</t:IsRead>" : "<t:IsRead>false</t:IsRead>";
                        string str3 = IxneVexMail.MailClient.BuildServiceUrl(info);
                        string str4 = "<?xml version=\"1.0\" encoding=\"utf-8\"?><s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:t=\"http://schemas.microsoft.com/exchange/services/2006/types\">";
                        string headers = "";
                        // BuildSoapHeader returns header XML for the envelope and also fills
                        // headers through ref. That string is passed on as the last argument of
                        // PostRequestAsync.
                        string str6 = str4 + client.BuildSoapHeader(info, ref headers);
                        // UpdateItem with SaveOnly and AutoResolve changes only the message:IsRead
                        // field, setting it to true or false according to MarkRead.
                        str6 = str6 + "<s:Body><UpdateItem MessageDisposition=\"SaveOnly\" ConflictResolution=\"AutoResolve\"  xmlns=\"http://schemas.microsoft.com/exchange/services/2006/messages\"> <ItemChanges><t:ItemChange>" + str + "<t:Updates><t:SetItemField><t:FieldURI FieldURI=\"message:IsRead\"/><t:Message>" + str2 + "</t:Message></t:SetItemField></t:Updates></t:ItemChange></ItemChanges></UpdateItem></s:Body></s:Envelope>";
                        // The body is encoded as UTF-8, matching the encoding declared in the XML
                        // prolog.
                        byte[] content = System.Text.Encoding.UTF8.GetBytes(str6);
                        awaiter = client.PostRequestAsync(str3, info.User, info.Password, info.AuthType, content, headers).GetAwaiter();
                        if (!awaiter.IsCompleted)
                        {
                            this.State = 0;
                            this.sendAwaiter = awaiter;
                            this.Builder.AwaitUnsafeOnCompleted<TaskAwaiter<string>, IxneVexMail.MailClient.MarkReadCoreStateMachine>(ref awaiter, ref this);
                            return;
                        }
                    }
                    else
                    {
                        awaiter = this.sendAwaiter;
                        this.sendAwaiter = default(TaskAwaiter<string>);
                        this.State = -1;
                    }
                    string xml = awaiter.GetResult();
                    XmlDocument document = new XmlDocument();
                    // The reply must be well-formed XML; LoadXml throws otherwise and the task
                    // faults.
                    document.LoadXml(xml);
                    PropertySet set = new PropertySet();
                    // Binding the s, t and m prefixes lets the XPath from BuildXPath name envelope
                    // and EWS elements by prefix.
                    set.Add("s", "http://schemas.xmlsoap.org/soap/envelope/");
                    set.Add("t", "http://schemas.microsoft.com/exchange/services/2006/types");
                    set.Add("m", "http://schemas.microsoft.com/exchange/services/2006/messages");
                    var  element = document.DocumentElement;
                    var  node = element.SelectSingleNodeNS(IxneVexMail.MailClient.BuildXPath("UpdateItem", "m:ResponseCode"), set);
                    // A missing ResponseCode counts as success. Otherwise its trimmed text is
                    // compared with "NoError" over the first seven characters, ignoring case, so
                    // "NoError" passes and "ErrorItemNotFound" fails.
                    string text = "NoError";
                    if (node != null)
                    {
                        text = node.InnerText.Trim("\r\n \t".ToCharArray());
                    }
                    if (string.Compare(text, 0, "NoError", 0, "NoError".Length, System.StringComparison.OrdinalIgnoreCase) != 0)
                    {
                        // On failure, the MessageText (or "Server Error" when it is absent)
                        // becomes the exception text, and the response code becomes its code.
                        node = element.SelectSingleNodeNS(IxneVexMail.MailClient.BuildXPath("UpdateItem", "m:MessageText"), set);
                        string description = "Server Error";
                        if (node != null)
                        {
                            description = node.InnerText;
                        }
                        throw new IxneVexMail.MailException(text, description);
                    }
                }
                catch (System.Exception exception)
                {
                    this.State = -2;
                    this.Builder.SetException(exception);
                    return;
                }
                this.State = -2;
                this.Builder.SetResult();
            }

            [System.Diagnostics.DebuggerHidden]
            void System.Runtime.CompilerServices.IAsyncStateMachine.SetStateMachine(System.Runtime.CompilerServices.IAsyncStateMachine s)
            {
                this.Builder.SetStateMachine(s);
            }
        }

        /// <summary>
        /// Sets the read flag of an item over WebDAV. It builds a propertyupdate body with m:read
        /// set to 1 or 0, awaits AuthenticateAsync with that body, and then sends the same body as
        /// a PROPPATCH to the item address held in Message.UIDL. The reply text is not inspected,
        /// so only an exception from either call fails the task.
        /// </summary>
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto)]
        private struct MarkFlaggedCoreStateMachine : System.Runtime.CompilerServices.IAsyncStateMachine
        {
          // Fields
            public int State;
            public System.Runtime.CompilerServices.AsyncTaskMethodBuilder Builder;
            public bool MarkRead;
            public IxneVexMail.MailClient Owner;
            public IxneVexMail.MailInfo Message;
            /// <summary>
            /// Kept in a field because the body is needed again after the first await.
            /// </summary>
            private string requestBody;
            private System.Runtime.CompilerServices.TaskAwaiter proppatchAwaiter;
            private System.Runtime.CompilerServices.TaskAwaiter<string> sendAwaiter;

          // Methods
            void System.Runtime.CompilerServices.IAsyncStateMachine.MoveNext()
            {
                int resumeAt = this.State;
                IxneVexMail.MailClient client = this.Owner;
                try
                {
                    TaskAwaiter awaiter = default(TaskAwaiter);
                    TaskAwaiter<string> awaiter2 = default(TaskAwaiter<string>);
                    if (resumeAt < 0)
                    {
                        string str = this.MarkRead ? "<m:read>1</m:read>" : "<m:read>0</m:read>";
                        this.requestBody = "<?xml version=\"1.0\"?><d:propertyupdate xmlns:d=\"DAV:\" xmlns:m=\"urn:schemas:httpmail:\" ><d:set><d:prop>" + str + "</d:prop></d:set></d:propertyupdate>";
                        // AuthenticateAsync must complete before the PROPPATCH is sent; a failure
                        // there ends the method without sending it.
                        awaiter = client.AuthenticateAsync(this.requestBody).GetAwaiter();
                        if (!awaiter.IsCompleted)
                        {
                            this.State = 0;
                            this.proppatchAwaiter = awaiter;
                            this.Builder.AwaitUnsafeOnCompleted<TaskAwaiter, IxneVexMail.MailClient.MarkFlaggedCoreStateMachine>(ref awaiter, ref this);
                            return;
                        }
                    }
                    if (resumeAt == 0)
                    {
                        awaiter = this.proppatchAwaiter;
                        this.proppatchAwaiter = default(TaskAwaiter);
                        this.State = -1;
                    }
                    if (resumeAt <= 0)
                    {
                        awaiter.GetResult();
                        byte[] content = System.Text.Encoding.UTF8.GetBytes(this.requestBody);
                        // Message.UIDL is the request target, and mailServer supplies the user and
                        // password; the final argument is null.
                        awaiter2 = client.SendRequestAsync(this.Message.UIDL, "PROPPATCH", "text/xml", client.mailServer.User, client.mailServer.Password, content, null).GetAwaiter();
                        if (!awaiter2.IsCompleted)
                        {
                            this.State = 1;
                            this.sendAwaiter = awaiter2;
                            this.Builder.AwaitUnsafeOnCompleted<TaskAwaiter<string>, IxneVexMail.MailClient.MarkFlaggedCoreStateMachine>(ref awaiter2, ref this);
                            return;
                        }
                    }
                    if (resumeAt == 1)
                    {
                        awaiter2 = this.sendAwaiter;
                        this.sendAwaiter = default(TaskAwaiter<string>);
                        this.State = -1;
                    }
                    // GetResult is called only to surface a failure of the PROPPATCH; the returned
                    // string is discarded.
                    awaiter2.GetResult();
                }
                catch (System.Exception exception)
                {
                    this.State = -2;
                    this.Builder.SetException(exception);
                    return;
                }
                this.State = -2;
                this.Builder.SetResult();
            }

            [System.Diagnostics.DebuggerHidden]
            void System.Runtime.CompilerServices.IAsyncStateMachine.SetStateMachine(System.Runtime.CompilerServices.IAsyncStateMachine s)
            {
                this.Builder.SetStateMachine(s);
            }
        }

        /// <summary>
        /// Carries Owner and Message into a Task-returning callback that takes a CancellationToken.
        /// Run calls Owner.UndeleteCoreAsync for Message and returns that task.
        /// </summary>
        private sealed class RetrieveClosure
        {
          // Fields
            public IxneVexMail.MailClient Owner;
            public IxneVexMail.MailInfo Message;

          // Methods
            internal Task Run(CancellationToken s)
            {
                return this.Owner.UndeleteCoreAsync(this.Message);
            }
        }
        
        /// <summary>
        /// Clears the \Deleted flag of one message with UID STORE -FLAGS.SILENT, first selecting
        /// the default folder when the client is neither authenticated nor disposing. POP3 and both
        /// Exchange protocols are refused, and a message whose Deleted is false is left alone with
        /// no command sent. After an OK reply the flag is removed from Flags and Deleted becomes
        /// false.
        /// </summary>
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto)]
        private struct DeleteMessageStateMachine : System.Runtime.CompilerServices.IAsyncStateMachine
        {
          // Fields
            public int State;
            public System.Runtime.CompilerServices.AsyncTaskMethodBuilder Builder;
            public IxneVexMail.MailClient Owner;
            public IxneVexMail.MailInfo Message;
            /// <summary>
            /// Tag of the command in flight, held across awaits. A fresh tag is taken for the STORE
            /// after the SELECT.
            /// </summary>
            private string tag;
            private System.Runtime.CompilerServices.TaskAwaiter commandAwaiter;
            private System.Runtime.CompilerServices.TaskAwaiter<IxneVexMail.MailClient.CommandResponse> responseAwaiter;

          // Methods
            void System.Runtime.CompilerServices.IAsyncStateMachine.MoveNext()
            {
                int resumeAt = this.State;
                IxneVexMail.MailClient client = this.Owner;
                try
                {
                    IxneVexMail.MailClient.CommandResponse response;
                    TaskAwaiter awaiter = default(TaskAwaiter);
                    TaskAwaiter<IxneVexMail.MailClient.CommandResponse> awaiter2 = default(TaskAwaiter<IxneVexMail.MailClient.CommandResponse>);
                    bool finished = false;
                    // selectFolder is true when resuming inside the SELECT steps (states 0 and 1),
                    // so that block is entered again. On a fresh run it is set below only when a
                    // SELECT is actually sent.
                    bool selectFolder = (resumeAt == 0) || (resumeAt == 1);
                    if (resumeAt < 0)
                    {
                        if (client.mailServer.Protocol == Protocol.Pop3)
                        {
                            throw new IxneVexMail.MailException("0", "-ERR POP3 protocol doesn't support the operation!");
                        }
                        if ((client.mailServer.Protocol == Protocol.ExchangeEWS) || (client.mailServer.Protocol == Protocol.ExchangeWebDAV))
                        {
                            throw new IxneVexMail.MailException("0", "-ERR Exchange EWS/WebDAV protocol doesn't support the operation!");
                        }
                        // No command is sent for a message that is not marked Deleted, and the
                        // task completes at once.
                        if (!this.Message.Deleted)
                        {
                            finished = true;
                        }
                        else
                        {
                            this.tag = string.Format("A{0}", client.NextCommandTag().ToString("d4"));
                            // A SELECT is sent only when authenticated and disposing are both
                            // false. disposing is set after its OK reply, so later calls skip the
                            // SELECT while it stays set.
                            if (!client.authenticated && !client.disposing)
                            {
                                selectFolder = true;
                                string folder = client.defaultFolder;
                                // When isSecure is set, each backslash in the folder name is
                                // doubled inside the quotes, so a name a\b is sent as "a\\b".
                                // Otherwise the name is sent unchanged.
                                if (client.isSecure)
                                {
                                    client.previousCommand = string.Format("{0} SELECT \"{1}\"\r\n", this.tag, folder.Replace("\\", "\\\\"));
                                }
                                else
                                {
                                    client.previousCommand = string.Format("{0} SELECT \"{1}\"\r\n", this.tag, folder);
                                }
                                awaiter = System.WindowsRuntimeSystemExtensions.GetAwaiter(client.ConnectAsync3(client.previousCommand));
                                if (!awaiter.IsCompleted)
                                {
                                    this.State = 0;
                                    this.commandAwaiter = awaiter;
                                    this.Builder.AwaitUnsafeOnCompleted<TaskAwaiter, IxneVexMail.MailClient.DeleteMessageStateMachine>(ref awaiter, ref this);
                                    return;
                                }
                            }
                        }
                    }
                    if (!finished)
                    {
                        if (selectFolder)
                        {
                            if (resumeAt == 0)
                            {
                                awaiter = this.commandAwaiter;
                                this.commandAwaiter = default(TaskAwaiter);
                                this.State = -1;
                            }
                            if (resumeAt <= 0)
                            {
                                awaiter.GetResult();
                                awaiter2 = client.SendCommandAsync(this.tag).GetAwaiter();
                                if (!awaiter2.IsCompleted)
                                {
                                    this.State = 1;
                                    this.responseAwaiter = awaiter2;
                                    this.Builder.AwaitUnsafeOnCompleted<TaskAwaiter<IxneVexMail.MailClient.CommandResponse>, IxneVexMail.MailClient.DeleteMessageStateMachine>(ref awaiter2, ref this);
                                    return;
                                }
                            }
                            if (resumeAt == 1)
                            {
                                awaiter2 = this.responseAwaiter;
                                this.responseAwaiter = default(TaskAwaiter<IxneVexMail.MailClient.CommandResponse>);
                                this.State = -1;
                            }
                            response = awaiter2.GetResult();
                            // Unlike the LOGOUT check, this one compares the first two characters
                            // with "OK" ordinally and ignores case.
                            if (string.Compare(response.Name, 0, "OK", 0, "OK".Length, System.StringComparison.OrdinalIgnoreCase) != 0)
                            {
                                throw new IxneVexMail.MailException("0", response.Value);
                            }
                            client.disposing = true;
                        }
                        // This step runs on a fresh run with or without a SELECT, and after
                        // resuming from the SELECT reply.
                        if (resumeAt <= 1)
                        {
                            this.tag = string.Format("A{0}", client.NextCommandTag().ToString("d4"));
                            // Example: tag "A0012" and UIDL "345" give "A0012 UID STORE 345
                            // -FLAGS.SILENT (\Deleted)\r\n", which removes the flag by UID;
                            // .SILENT asks the server not to echo the new flags.
                            client.previousCommand = string.Format("{0} UID STORE {1} -FLAGS.SILENT (\\Deleted)\r\n", this.tag, this.Message.UIDL);
                            awaiter = System.WindowsRuntimeSystemExtensions.GetAwaiter(client.ConnectAsync3(client.previousCommand));
                            if (!awaiter.IsCompleted)
                            {
                                this.State = 2;
                                this.commandAwaiter = awaiter;
                                this.Builder.AwaitUnsafeOnCompleted<TaskAwaiter, IxneVexMail.MailClient.DeleteMessageStateMachine>(ref awaiter, ref this);
                                return;
                            }
                        }
                        if (resumeAt == 2)
                        {
                            awaiter = this.commandAwaiter;
                            this.commandAwaiter = default(TaskAwaiter);
                            this.State = -1;
                        }
                        if (resumeAt <= 2)
                        {
                            awaiter.GetResult();
                            awaiter2 = client.SendCommandAsync(this.tag).GetAwaiter();
                            if (!awaiter2.IsCompleted)
                            {
                                this.State = 3;
                                this.responseAwaiter = awaiter2;
                                this.Builder.AwaitUnsafeOnCompleted<TaskAwaiter<IxneVexMail.MailClient.CommandResponse>, IxneVexMail.MailClient.DeleteMessageStateMachine>(ref awaiter2, ref this);
                                return;
                            }
                        }
                        if (resumeAt == 3)
                        {
                            awaiter2 = this.responseAwaiter;
                            this.responseAwaiter = default(TaskAwaiter<IxneVexMail.MailClient.CommandResponse>);
                            this.State = -1;
                        }
                        // The STORE reply gets the same ordinal, case-insensitive OK check as the
                        // SELECT reply.
                        response = awaiter2.GetResult();
                        if (string.Compare(response.Name, 0, "OK", 0, "OK".Length, System.StringComparison.OrdinalIgnoreCase) != 0)
                        {
                            throw new IxneVexMail.MailException("0", response.Value);
                        }
                        // Local state follows the server only after an OK: RemoveToken drops
                        // "\Deleted" from Flags and Deleted is cleared. A failed reply throws
                        // before this and leaves both unchanged.
                        this.Message.Flags = IxneVexMail.MailClient.RemoveToken(this.Message.Flags, "\\Deleted", null, null);
                        this.Message.Deleted = false;
                    }
                }
                catch (System.Exception exception)
                {
                    this.State = -2;
                    this.Builder.SetException(exception);
                    return;
                }
                this.State = -2;
                this.Builder.SetResult();
            }

            [System.Diagnostics.DebuggerHidden]
            void System.Runtime.CompilerServices.IAsyncStateMachine.SetStateMachine(System.Runtime.CompilerServices.IAsyncStateMachine s)
            {
                this.Builder.SetStateMachine(s);
            }
        }

        /// <summary>
        /// Carries Owner, Message and MarkRead into a Task-returning callback. Execute forwards
        /// them to Owner.MarkAsReadCoreAsync and returns that task.
        /// </summary>
        private sealed class SetReadClosure
        {
          // Fields
            public IxneVexMail.MailClient Owner;
            public IxneVexMail.MailInfo Message;
            public bool MarkRead;

          // Methods
            internal Task Execute(CancellationToken s)
            {
                return this.Owner.MarkAsReadCoreAsync(this.Message, this.MarkRead);
            }
        }

        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto)]
        private partial struct MarkReadStateMachine : System.Runtime.CompilerServices.IAsyncStateMachine
        {
          // Fields
            public int State;
            public System.Runtime.CompilerServices.AsyncTaskMethodBuilder Builder;
            /// <summary>
            /// Client, Item and MarkRead are the inputs of this machine and are set before it
            /// starts.
            /// </summary>
            public IxneVexMail.MailClient Client;
            public IxneVexMail.MailInfo Item;
            public bool MarkRead;
            /// <summary>
            /// commandTag and the two awaiter fields hold the command tag and the pending send or
            /// reply while the machine is suspended.
            /// </summary>
            private string commandTag;
            private System.Runtime.CompilerServices.TaskAwaiter commandAwaiter;
            private System.Runtime.CompilerServices.TaskAwaiter<IxneVexMail.MailClient.CommandResponse> pendingResponseAwaiter;
        }
    }
}
