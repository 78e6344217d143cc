/*
 * Deletes and undeletes messages for a mail client over POP3, IMAP and Exchange transports. Two
 * struct state machines step through RunUndeleteAsync and RunDeleteAsync. Each one parks on the
 * awaiter when the task is unfinished and resumes when the continuation runs. A closure stores a
 * cancellation token on the client before starting DeleteMailAsync. The protocol methods write
 * each request into the shared command field, send it, read the reply and throw MailException on
 * failure, then copy the server's change into the local MailInfo flags. On IMAP, unless selection
 * is disabled, the current folder is selected once before the first STORE, tracked by
 * folderSelected.
 */
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace IxneVexMail
{
    internal sealed partial class MailClient2 : IMailClient
    {
        private partial struct PendingStateMachine : IAsyncStateMachine
        {
            /// <summary>
            /// Any State other than 0 starts RunUndeleteAsync; 0 means the machine is resuming
            /// after a parked await. If the task has already finished, control falls straight to
            /// GetResult without suspending.
            /// </summary>
            void IAsyncStateMachine.MoveNext()
            {
                try
                {
                    TaskAwaiter awaiter;
                    if (State != 0)
                    {
                        awaiter = Owner.RunUndeleteAsync().GetAwaiter();
                        if (!awaiter.IsCompleted)
                        {
                            // The resume point and the awaiter are stored in fields before the
                            // continuation is registered, because the local awaiter is lost once
                            // this call returns.
                            State = 0;
                            pendingAwaiter = awaiter;
                            Builder.AwaitUnsafeOnCompleted(ref awaiter, ref this);
                            return;
                        }
                    }
                    else
                    {
                        awaiter = pendingAwaiter;
                        // Clearing the stored awaiter drops its task reference once it is read
                        // back; -1 marks the machine as running again.
                        pendingAwaiter = default(TaskAwaiter);
                        State = -1;
                    }
                    // GetResult rethrows any failure of the awaited task, which the catch below
                    // turns into a faulted result task.
                    awaiter.GetResult();
                }
                catch (Exception exception)
                {
                    // -2 marks the machine finished on both the faulted and the successful path.
                    State = -2;
                    Builder.SetException(exception);
                    return;
                }
                State = -2;
                Builder.SetResult();
            }

            [DebuggerHidden]
            void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
            {
                // Hands the builder the boxed instance so later continuations run against that
                // copy and not a stale struct value.
                Builder.SetStateMachine(stateMachine);
            }
        }

        [StructLayout(LayoutKind.Auto)]
        private struct DeleteMessageStateMachine : IAsyncStateMachine
        {
            /// <summary>
            /// 0 while suspended on the delete task, -1 while running, -2 once finished.
            /// </summary>
            public int State;

            public AsyncTaskMethodBuilder Builder;

            public MailClient2 Owner;

            public MailInfo Message;

            /// <summary>
            /// Keeps the delete awaiter across a suspension so MoveNext can read its result on
            /// resume.
            /// </summary>
            private TaskAwaiter sendAwaiter;

            private TaskAwaiter<CommandResponse> responseAwaiter;

            private string commandTag;

            /// <summary>
            /// Follows the same flow as the undelete machine, but awaits RunDeleteAsync for
            /// Message.
            /// </summary>
            void IAsyncStateMachine.MoveNext()
            {
                try
                {
                    TaskAwaiter awaiter;
                    if (State != 0)
                    {
                        awaiter = Owner.RunDeleteAsync(Message).GetAwaiter();
                        if (!awaiter.IsCompleted)
                        {
                            State = 0;
                            sendAwaiter = awaiter;
                            Builder.AwaitUnsafeOnCompleted(ref awaiter, ref this);
                            return;
                        }
                    }
                    else
                    {
                        awaiter = sendAwaiter;
                        sendAwaiter = default(TaskAwaiter);
                        State = -1;
                    }
                    awaiter.GetResult();
                }
                catch (Exception exception)
                {
                    State = -2;
                    Builder.SetException(exception);
                    return;
                }
                State = -2;
                Builder.SetResult();
            }

            [DebuggerHidden]
            void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
            {
                Builder.SetStateMachine(stateMachine);
            }
        }

        private sealed class DeleteMessageClosure
        {
            public MailClient2 Owner;

            public MailInfo Message;

            /// <summary>
            /// The token is written onto the shared client field, replacing any earlier one, before
            /// DeleteMailAsync is started.
            /// </summary>
            internal Task RunDelete(CancellationToken token)
            {
                Owner.cancellationToken = token;
                return Owner.DeleteMailAsync(Message);
            }
        }

        [StructLayout(LayoutKind.Auto)]
        private partial struct FetchStateMachine : IAsyncStateMachine
        {
            public int State;

            public AsyncTaskMethodBuilder<byte[]> Builder;

            public MailClient2 Client;

            public MailInfo Item;

            public bool HeaderOnly;

            private byte[] ReceiveBuffer;

            private TaskAwaiter<byte[]> ByteAwaiter;

            private int ReadCount;

            private int TotalBytes;

            private int ChunkLimit;

            private int BufferLength;

            private byte[] Chunk;

            private bool InStream;

            private int TerminatorIndex;

            private TaskAwaiter Awaiter;

            private int HeaderEnd;

            private int Remaining;

            private string CommandTag;

            private TaskAwaiter<CommandResponse> ResultAwaiter;
        }

        private async Task RunUndeleteAsync()
        {
            CommandResponse response = null;
            if (Server.Protocol == ServerProtocol2.Pop3)
            {
                // RSET asks the POP3 server to drop every deletion mark of the session; POP3
                // replies are untagged, so an empty tag is passed to ReadResponseAsync.
                command = string.Format("RSET\r\n", new object[0]);
                await SendCommandAsync(command);
                response = await ReadResponseAsync("");
                // A POP3 success reply begins with '+', as in +OK; a reply such as -ERR raises
                // MailException carrying the full reply.
                if (response.Text[0] != '+')
                {
                    throw new MailException("0", response.FullText);
                }
                // Local Deleted flags are cleared only after the server accepts RSET, so the list
                // matches the server.
                for (int j = 0; j < mailInfoList.Count; j++)
                {
                    mailInfoList[j].Deleted = false;
                }
                return;
            }

            if (Server.Protocol != ServerProtocol2.Imap4)
            {
                return;
            }

            // With no listed messages, nothing is sent to the server.
            if (mailInfoList.Count == 0)
            {
                return;
            }

            // Tag numbers are zero-padded to four digits, so number 7 gives A0007; every command
            // takes a fresh number.
            string tag = string.Format("A{0}", NextTagNumber().ToString("d4"));
            if (!selectDisabled && !folderSelected)
            {
                string folder = currentFolderPath;
                // With escaping on, each backslash in the path is doubled inside the quoted name,
                // so Inbox\Sub is sent as Inbox\\Sub.
                if (escapeBackslash)
                {
                    command = string.Format("{0} SELECT \"{1}\"\r\n", tag, folder.Replace("\\", "\\\\"));
                }
                else
                {
                    command = string.Format("{0} SELECT \"{1}\"\r\n", tag, folder);
                }
                await SendCommandAsync(command);
                response = await ReadResponseAsync(tag);
                // Only the first two characters of the tagged reply are compared, ignoring case,
                // so "ok [READ-WRITE]" passes and NO or BAD fails.
                if (string.Compare(response.Text, 0, "OK", 0, "OK".Length, StringComparison.OrdinalIgnoreCase) != 0)
                {
                    throw new MailException("0", response.FullText);
                }
                // Cached so later calls skip the SELECT while the flag stays set.
                folderSelected = true;
            }

            tag = string.Format("A{0}", NextTagNumber().ToString("d4"));
            // 1:* covers every message in the selected mailbox, and SILENT suppresses per-message
            // FETCH replies, so only the tagged reply needs reading.
            command = string.Format("{0} STORE 1:* -FLAGS.SILENT (\\Deleted)\r\n", tag);
            await SendCommandAsync(command);
            response = await ReadResponseAsync(tag);
            if (string.Compare(response.Text, 0, "OK", 0, "OK".Length, StringComparison.OrdinalIgnoreCase) != 0)
            {
                throw new MailException("0", response.FullText);
            }

            int count = mailInfoList.Count;
            for (int i = 0; i < count; i++)
            {
                MailInfo info = mailInfoList[i];
                // After the server's OK, \Deleted is removed from each listed message's flag
                // string and its Deleted property is reset.
                info.Flags = RemoveFlag(info.Flags, "\\Deleted", null, null);
                info.Deleted = false;
            }
        }

        private async Task RunDeleteAsync(MailInfo info)
        {
            // Exchange transports use their own helpers and set only the Deleted property; the
            // Flags string is left unchanged.
            if (Server.Protocol == ServerProtocol2.ExchangeEWS)
            {
                await DeleteEwsMessageAsync(info);
                info.Deleted = true;
                return;
            }

            if (Server.Protocol == ServerProtocol2.ExchangeWebDAV)
            {
                await DeleteWebDavMessageAsync(info);
                info.Deleted = true;
                return;
            }

            CommandResponse response = null;
            if (Server.Protocol == ServerProtocol2.Pop3)
            {
                // POP3 addresses the message by its session index, not by UIDL.
                command = string.Format("DELE {0}\r\n", info.Index);
                await SendCommandAsync(command);
                response = await ReadResponseAsync("");
                if (response.Text[0] != '+')
                {
                    throw new MailException("0", response.FullText);
                }
                info.Deleted = true;
                return;
            }

            // Any protocol other than EWS, WebDAV or POP3 falls through to this IMAP command path.
            string tag = string.Format("A{0}", NextTagNumber().ToString("d4"));
            if (!selectDisabled && !folderSelected)
            {
                string folder = currentFolderPath;
                if (escapeBackslash)
                {
                    command = string.Format("{0} SELECT \"{1}\"\r\n", tag, folder.Replace("\\", "\\\\"));
                }
                else
                {
                    command = string.Format("{0} SELECT \"{1}\"\r\n", tag, folder);
                }
                await SendCommandAsync(command);
                response = await ReadResponseAsync(tag);
                if (string.Compare(response.Text, 0, "OK", 0, "OK".Length, StringComparison.OrdinalIgnoreCase) != 0)
                {
                    throw new MailException("0", response.FullText);
                }
                folderSelected = true;
            }

            tag = string.Format("A{0}", NextTagNumber().ToString("d4"));
            // UID STORE addresses the message by UIDL, so the target stays fixed even if sequence
            // numbers shift. Under IMAP, the \Deleted flag only marks the message; it stays in the
            // mailbox until an expunge.
            command = string.Format("{0} UID STORE {1} +FLAGS.SILENT (\\Deleted)\r\n", tag, info.UIDL);
            await SendCommandAsync(command);
            response = await ReadResponseAsync(tag);
            if (string.Compare(response.Text, 0, "OK", 0, "OK".Length, StringComparison.OrdinalIgnoreCase) != 0)
            {
                throw new MailException("0", response.FullText);
            }
            // Copies the server's change into the local flag string and the Deleted property.
            info.Flags = AddFlag(info.Flags, "\\Deleted", null, null);
            info.Deleted = true;
        }
    }
}
